/*
 * Looks up log records by their Guid column and upserts them in the unit of work's data context;
 * Get returns null when no record matches.
 */
using System.Data.Entity.Migrations;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Model.Storage;

namespace Tallatix.Kodo.Core.Repositories
{
    public class LogsDataRepository : Repository
    {
        public LogsDataRepository(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        public LogData Get(string guid)
        {
            return UnitOfWork.DataContext.LogsData.FirstOrDefault(l => l.Guid == guid);
        }

        public void AddOrUpdate(LogData logData)
        {
            UnitOfWork.DataContext.LogsData.AddOrUpdate(logData);
        }
    }
}
