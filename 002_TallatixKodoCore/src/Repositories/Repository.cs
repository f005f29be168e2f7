using System.Data.Entity;
using Tallatix.Kodo.Core.Infrastructure.DataContext;

namespace Tallatix.Kodo.Core.Repositories
{
    /// <summary>
    /// Changes made through a repository are saved by the unit of work's Commit.
    /// </summary>
    public abstract class Repository
    {
        protected Repository(IUnitOfWork unitOfWork)
        {
            UnitOfWork = unitOfWork;
        }

        protected IUnitOfWork UnitOfWork { get; private set; }

        protected DbContext Context
        {
            get { return (DbContext)UnitOfWork.DataContext; }
        }

        public T AddEntity<T>(T entity) where T : class
        {
            Context.Set<T>().Add(entity);
            return entity;
        }

        /// <summary>
        /// Attaches an entity loaded by another unit of work, and marks it changed.
        /// </summary>
        public T UpdateEntity<T>(T entity) where T : class
        {
            if (Context.Entry(entity).State == EntityState.Detached)
            {
                Context.Set<T>().Attach(entity);
            }

            Context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public void DeleteEntity<T>(T entity) where T : class
        {
            if (Context.Entry(entity).State == EntityState.Detached)
            {
                Context.Set<T>().Attach(entity);
            }

            Context.Set<T>().Remove(entity);
        }
    }
}
