namespace Tallatix.Kodo.Core.Infrastructure.Model
{
    /// <summary>
    /// Marks an entity kept on its own in the settings database.
    /// </summary>
    public interface IPersistentDomainEntity
    {
    }
}
