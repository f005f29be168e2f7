// Part of the SQL Server Compact stand-in: tells Entity Framework the provider factory of a
// connection, which Mono's DbConnection does not give for SQLite.
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public class SqlCeProviderFactoryResolver : IDbProviderFactoryResolver
    {
        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            if (connection is SQLiteConnection)
                return SQLiteFactory.Instance;
            return DbProviderFactories.GetFactory(connection);
        }
    }
}
