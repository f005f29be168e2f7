/*
 * Reads and adds the client settings row. Get returns the first row, or null when the table is
 * empty.
 */
using System;
using System.Linq;
using Tallatix.Kodo.Core.Infrastructure.DataContext;
using Tallatix.Kodo.Core.Model.Configuration;

namespace Tallatix.Kodo.Core.Repositories
{
    public class ClientSettingsRepository : Repository
    {
        public ClientSettingsRepository(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        public ClientSettings Get()
        {
            return UnitOfWork.DataContext.ClientSettings.FirstOrDefault();
        }

        public ClientSettings AddEntity(ClientSettings clientSettings)
        {
            // An empty Id gets a new Guid before the row is added; an Id that is already set is
            // kept.
            if (clientSettings.Id == Guid.Empty)
            {
                clientSettings.Id = Guid.NewGuid();
            }

            return AddEntity<ClientSettings>(clientSettings);
        }
    }
}
