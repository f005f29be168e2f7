using System;
using System.Runtime.Serialization;

namespace Tallatix.Kodo.Core.Infrastructure.Model
{
    /// <summary>
    /// Base of the stored entities. It carries no key and stays out of the model; it is a data
    /// contract so that derived entities can cross the local API.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class DomainEntity
    {
    }
}
