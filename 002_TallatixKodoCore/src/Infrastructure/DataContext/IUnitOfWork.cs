using System;
using Tallatix.Kodo.Core.Model;

namespace Tallatix.Kodo.Core.Infrastructure.DataContext
{
    /// <summary>
    /// One data context shared by the repositories built on it; their changes are saved together
    /// by Commit.
    /// </summary>
    public interface IUnitOfWork : IDisposable
    {
        IKodoDataContext DataContext { get; }

        void Commit();
    }
}
