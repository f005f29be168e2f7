// Part of the SQL Server Compact stand-in: the migration SQL generator of the SQL Server Compact
// provider, writing SQLite DDL for the operations Entity Framework's automatic migrations emit.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Data.SQLite.EF6;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.Data.SqlServerCe
{
    public class SqlCeMigrationSqlGenerator : MigrationSqlGenerator
    {
        private DbProviderServices _services;
        private DbProviderManifest _manifest;

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            _services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            _manifest = _services.GetProviderManifest(providerManifestToken);

            var operations = migrationOperations.ToList();
            // SQLite takes foreign keys only inside CREATE TABLE, so those of new tables go there.
            var foreignKeys = operations.OfType<AddForeignKeyOperation>().ToList();
            var created = new HashSet<string>(operations.OfType<CreateTableOperation>().Select(t => Name(t.Name)));

            var statements = new List<MigrationStatement>();
            foreach (var operation in operations)
            {
                switch (operation)
                {
                    case CreateTableOperation table:
                        statements.Add(Statement(CreateTable(table, foreignKeys.Where(f => Name(f.DependentTable) == Name(table.Name)))));
                        break;
                    case AddForeignKeyOperation foreignKey when created.Contains(Name(foreignKey.DependentTable)):
                        break;
                    case CreateIndexOperation index:
                        statements.Add(Statement(string.Format("CREATE {0}INDEX {1} ON {2} ({3})",
                            index.IsUnique ? "UNIQUE " : "", Quote(IndexName(index.Table, index.Name)),
                            Quote(Name(index.Table)), string.Join(", ", index.Columns.Select(Quote)))));
                        break;
                    case DropIndexOperation index:
                        statements.Add(Statement("DROP INDEX " + Quote(IndexName(index.Table, index.Name))));
                        break;
                    case DropTableOperation table:
                        statements.Add(Statement("DROP TABLE " + Quote(Name(table.Name))));
                        break;
                    case AddColumnOperation column:
                        statements.Add(Statement(string.Format("ALTER TABLE {0} ADD COLUMN {1}", Quote(Name(column.Table)), Column(column.Column, false))));
                        break;
                    case RenameTableOperation rename:
                        statements.Add(Statement(string.Format("ALTER TABLE {0} RENAME TO {1}", Quote(Name(rename.Name)), Quote(rename.NewName))));
                        break;
                    case RenameColumnOperation rename:
                        statements.Add(Statement(string.Format("ALTER TABLE {0} RENAME COLUMN {1} TO {2}", Quote(Name(rename.Table)), Quote(rename.Name), Quote(rename.NewName))));
                        break;
                    case HistoryOperation history:
                        statements.AddRange(history.CommandTrees.Select(tree => Statement(History(tree))));
                        break;
                    case SqlOperation sql:
                        statements.Add(new MigrationStatement { Sql = sql.Sql, SuppressTransaction = sql.SuppressTransaction });
                        break;
                    default:
                        throw new NotSupportedException("SQLite cannot carry out the migration operation " + operation.GetType().Name + ".");
                }
            }
            return statements;
        }

        private string CreateTable(CreateTableOperation table, IEnumerable<AddForeignKeyOperation> foreignKeys)
        {
            var keys = table.PrimaryKey?.Columns ?? new List<string>();
            // A single identity key becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT.
            bool rowIdKey = keys.Count == 1 && table.Columns.Any(c => c.Name == keys[0] && c.IsIdentity);

            var parts = table.Columns.Select(c => Column(c, rowIdKey && c.Name == keys[0])).ToList();
            if (keys.Count > 0 && !rowIdKey)
                parts.Add("PRIMARY KEY (" + string.Join(", ", keys.Select(Quote)) + ")");
            foreach (var foreignKey in foreignKeys)
                parts.Add(string.Format("FOREIGN KEY ({0}) REFERENCES {1} ({2}){3}",
                    string.Join(", ", foreignKey.DependentColumns.Select(Quote)), Quote(Name(foreignKey.PrincipalTable)),
                    string.Join(", ", foreignKey.PrincipalColumns.Select(Quote)), foreignKey.CascadeDelete ? " ON DELETE CASCADE" : ""));

            return "CREATE TABLE " + Quote(Name(table.Name)) + " (" + string.Join(", ", parts) + ")";
        }

        private string Column(ColumnModel column, bool rowIdKey)
        {
            if (rowIdKey)
                return Quote(column.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT";

            var sql = new StringBuilder(Quote(column.Name)).Append(' ').Append(StoreType(column));
            if (column.IsNullable == false)
                sql.Append(" NOT NULL");
            if (column.DefaultValueSql != null)
                sql.Append(" DEFAULT (").Append(column.DefaultValueSql).Append(')');
            else if (column.DefaultValue != null)
                sql.Append(" DEFAULT ").Append(Literal(column.DefaultValue));
            else if (column.IsNullable == false && column.ClrDefaultValue != null)
                sql.Append(" DEFAULT ").Append(Literal(column.ClrDefaultValue));
            return sql.ToString();
        }

        private string StoreType(ColumnModel column)
        {
            if (!string.IsNullOrEmpty(column.StoreType))
                return column.StoreType;
            return _manifest.GetStoreType(column.TypeUsage).EdmType.Name;
        }

        /// <summary>
        /// The migration history rows, written out as the SQLite provider writes them, with the values
        /// in the text (a migration statement carries no parameters).
        /// </summary>
        private string History(System.Data.Entity.Core.Common.CommandTrees.DbModificationCommandTree tree)
        {
            using (DbCommand command = _services.CreateCommandDefinition(tree).CreateCommand())
            {
                string sql = command.CommandText;
                foreach (DbParameter parameter in command.Parameters.Cast<DbParameter>().OrderByDescending(p => p.ParameterName.Length))
                {
                    string name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                    sql = sql.Replace(name, Literal(parameter.Value));
                }
                return sql;
            }
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case byte[] bytes:
                    return "X'" + string.Concat(bytes.Select(b => b.ToString("X2"))) + "'";
                case bool b:
                    return b ? "1" : "0";
                case Guid g:
                    return "X'" + string.Concat(g.ToByteArray().Select(b => b.ToString("X2"))) + "'";
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }

        private static MigrationStatement Statement(string sql) => new MigrationStatement { Sql = sql };

        private static string IndexName(string table, string index) => Name(table) + "_" + index;

        private static string Name(string name) => name.Substring(name.LastIndexOf('.') + 1);

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
