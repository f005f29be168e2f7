using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Data.SqlServerCe;
using System.Runtime.ExceptionServices;
using Tallatix.Kodo.Core.Infrastructure.DataContext;

namespace Tallatix.Kodo.Core.Model
{
    /// <summary>
    /// Opens its own KodoDataContext; dispose it to close the database connection.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        public UnitOfWork()
        {
            DataContext = new KodoDataContext();
        }

        public IKodoDataContext DataContext { get; private set; }

        /// <summary>
        /// Concurrency and database errors are raised as the OptimisticConcurrencyException and
        /// SqlCeException that Entity Framework wraps, which the callers catch.
        /// </summary>
        public void Commit()
        {
            try
            {
                ((DbContext)DataContext).SaveChanges();
            }
            catch (DbUpdateConcurrencyException e) when (e.InnerException is OptimisticConcurrencyException)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            catch (DbUpdateException e) when (e.GetBaseException() is SqlCeException)
            {
                ExceptionDispatchInfo.Capture(e.GetBaseException()).Throw();
            }
        }

        public void Dispose()
        {
            DataContext.Dispose();
        }
    }
}
