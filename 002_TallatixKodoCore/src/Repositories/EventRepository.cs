/*
 * Reads and writes server events and global shares through the data context of the unit of work
 * passed in. Event queries split on the Complited flag and sort by Date, so one query picks the
 * oldest pending event and another the newest completed one.
 */
using System.Collections.Generic;
using System.Data.Entity.Migrations;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Model.Storage;

namespace Tallatix.Kodo.Core.Repositories
{
    /// <summary>
    /// Server events and the global shares they announce.
    /// </summary>
    public class EventRepository : Repository
    {
        public EventRepository(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        public IQueryable<EventEntity> GetAll()
        {
            // Returns the query itself, not a list, so any Where or OrderBy a caller adds runs as
            // part of the same database query.
            return UnitOfWork.DataContext.EventEntitys;
        }

        public EventEntity Get(string guid)
        {
            // Find looks up by key value, checking entities this context already tracks before it
            // queries the database; it returns null when no row has that key.
            return UnitOfWork.DataContext.EventEntitys.Find(guid);
        }

        public void AddOrUpdate(EventEntity eventEntity)
        {
            // EF's AddOrUpdate matches on the key: it inserts when no row has that key and
            // otherwise overwrites the stored values.
            UnitOfWork.DataContext.EventEntitys.AddOrUpdate(eventEntity);
        }

        /// <summary>
        /// The oldest event not handled yet.
        /// </summary>
        public EventEntity GetFirstUncomplited()
        {
            // FirstOrDefault yields null when no events exist or every one is completed.
            return UnitOfWork.DataContext.EventEntitys.Where(e => !e.Complited).OrderBy(e => e.Date).FirstOrDefault();
        }

        /// <summary>
        /// The latest handled event, from which synchronization goes on.
        /// </summary>
        public EventEntity GetFirstComplited()
        {
            // Sorting by descending Date makes the first row the most recent completed event; null
            // when none is completed.
            return UnitOfWork.DataContext.EventEntitys.Where(e => e.Complited).OrderByDescending(e => e.Date).FirstOrDefault();
        }

        public GlobalShare GetGlobalShare(string guid)
        {
            return UnitOfWork.DataContext.GlobalShares.Find(guid);
        }

        public void AddGlobalShare(GlobalShare globalShare)
        {
            // Unlike AddOrUpdateGlobalShare, no check is made for an existing row with the same
            // key.
            UnitOfWork.DataContext.GlobalShares.Add(globalShare);
        }

        public void AddOrUpdateGlobalShare(GlobalShare globalShare)
        {
            UnitOfWork.DataContext.GlobalShares.AddOrUpdate(globalShare);
        }

        /// <summary>
        /// Takes a share loaded by any unit of work.
        /// </summary>
        public void RemoveGlobalShare(GlobalShare globalShare)
        {
            // The share is fetched again in this context because Remove needs an entity tracked
            // here; a share with no stored row is skipped.
            var stored = UnitOfWork.DataContext.GlobalShares.Find(globalShare.GUID);
            if (stored != null)
            {
                UnitOfWork.DataContext.GlobalShares.Remove(stored);
            }
        }

        public List<GlobalShare> GetAllGlobalShares()
        {
            // Loads the whole table into memory.
            return UnitOfWork.DataContext.GlobalShares.ToList();
        }
    }
}
