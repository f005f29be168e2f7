using System.Data.Entity.Core.Objects;

namespace Tallatix.Kodo.Core.Infrastructure.DataContext
{
    /// <summary>
    /// Members of an Entity Framework context that callers reach through a unit of work.
    /// </summary>
    public interface IEntityFrameworkDataContext
    {
        /// <summary>
        /// Reloads the entity (or the entity of an ObjectStateEntry) from the store.
        /// </summary>
        void Refresh(RefreshMode mode, object entity);
    }
}
