// Part of the SQL Server Compact stand-in: the Entity Framework 6 configuration that the SQL Server
// Compact provider would give, here over System.Data.SQLite. Named by codeConfigurationType in the
// entityFramework section of the App.config.
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace System.Data.SqlServerCe
{
    public class SqlCeDbConfiguration : DbConfiguration
    {
        public const string ProviderInvariantName = "System.Data.SQLite";

        public SqlCeDbConfiguration()
        {
            var services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderFactory(ProviderInvariantName, SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices(ProviderInvariantName, services);
            SetProviderServices("System.Data.SQLite.EF6", services);
            SetProviderFactoryResolver(new SqlCeProviderFactoryResolver());
            SetDefaultConnectionFactory(new SqlCeConnectionFactory());
            SetMigrationSqlGenerator(ProviderInvariantName, () => new SqlCeMigrationSqlGenerator());
            AddInterceptor(new SqlCeCommandInterceptor());
        }
    }
}
