// Stand-in for dotConnect for Oracle and for the Oracle server behind it. The database is a local
// SQLite file (through Microsoft.Data.Sqlite) named by the connection string's Server; its owner is
// the User ID, upper-cased. Opening a connection computes, from the file's own tables, views and
// keys, the part of Oracle's data dictionary that the driver reads. It is not Oracle.
namespace Devart.Data.Oracle
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;
    using Microsoft.Data.Sqlite;

    /// <summary>Oracle's INTERVAL YEAR TO MONTH value.</summary>
    public struct OracleIntervalYM
    {
    }

    public class OracleProviderFactory : DbProviderFactory
    {
        public static readonly OracleProviderFactory Instance = new OracleProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new OracleConnection();
        }

        /// <summary>Registers the provider when this assembly loads, as its install does on a machine.</summary>
        [ModuleInitializer]
        internal static void Register()
        {
            DbProviderFactories.RegisterFactory("Devart.Data.Oracle", Instance);
        }
    }

    public class OracleConnection : DbConnection
    {
        // The dictionary: a primary key is named PK_table, a foreign key FK_table_id, and a
        // foreign key references its parent table's primary key.
        const string Dictionary = @"ATTACH DATABASE ':memory:' AS SYS;
CREATE TABLE SYS.ALL_CONSTRAINTS (OWNER, CONSTRAINT_NAME, CONSTRAINT_TYPE, TABLE_NAME, R_CONSTRAINT_NAME);
CREATE TABLE SYS.ALL_CONS_COLUMNS (OWNER, CONSTRAINT_NAME, TABLE_NAME, COLUMN_NAME, POSITION);
CREATE TABLE SYS.ALL_VIEWS (OWNER, VIEW_NAME);
INSERT INTO SYS.ALL_VIEWS SELECT $owner, name FROM main.sqlite_master WHERE type = 'view';
INSERT INTO SYS.ALL_CONS_COLUMNS SELECT $owner, 'PK_' || m.name, m.name, p.name, p.pk
  FROM main.sqlite_master m, pragma_table_info(m.name, 'main') p WHERE m.type = 'table' AND p.pk > 0;
INSERT INTO SYS.ALL_CONSTRAINTS SELECT DISTINCT OWNER, CONSTRAINT_NAME, 'P', TABLE_NAME, NULL FROM SYS.ALL_CONS_COLUMNS;
INSERT INTO SYS.ALL_CONS_COLUMNS SELECT $owner, 'FK_' || m.name || '_' || f.id, m.name, f.""from"", f.seq + 1
  FROM main.sqlite_master m, pragma_foreign_key_list(m.name, 'main') f WHERE m.type = 'table';
INSERT INTO SYS.ALL_CONSTRAINTS SELECT DISTINCT $owner, 'FK_' || m.name || '_' || f.id, 'R', m.name, 'PK_' || f.""table""
  FROM main.sqlite_master m, pragma_foreign_key_list(m.name, 'main') f WHERE m.type = 'table';";

        SqliteConnection _sqlite;
        string _file = "";
        string _owner = "";
        string _connectionString = "";

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                object server, user;
                _file = builder.TryGetValue("Server", out server) ? (string)server : "";
                _owner = builder.TryGetValue("User ID", out user) ? ((string)user).ToUpperInvariant() : "";
                _connectionString = value;
            }
        }

        public override string Database { get { return _owner; } }
        public override string DataSource { get { return _file; } }
        public override string ServerVersion { get { return _sqlite.ServerVersion; } }
        public override ConnectionState State { get { return _sqlite == null ? ConnectionState.Closed : _sqlite.State; } }

        /// <summary>Fails when the file does not exist.</summary>
        public override void Open()
        {
            var cs = new SqliteConnectionStringBuilder { DataSource = _file, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            _sqlite = new SqliteConnection(cs.ToString());
            try
            {
                _sqlite.Open();
                Execute(Dictionary, _owner, null);
            }
            catch
            {
                Close();
                throw;
            }
        }

        public override void Close()
        {
            if (_sqlite != null) _sqlite.Dispose();
            _sqlite = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        protected override DbCommand CreateDbCommand()
        {
            return _sqlite.CreateCommand();
        }

        /// <summary>
        /// Columns, PrimaryKeys and ForeignKeys of the owner given as the first restriction.
        /// </summary>
        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            string owner = restrictionValues[0];
            switch (collectionName)
            {
                case "PrimaryKeys":
                    return Execute("SELECT CONSTRAINT_NAME AS Name FROM SYS.ALL_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'P' AND OWNER = $owner", owner, collectionName);
                case "ForeignKeys":
                    return Execute("SELECT CONSTRAINT_NAME AS Name, OWNER AS ReferencedSchema, R_CONSTRAINT_NAME AS ReferencedKey FROM SYS.ALL_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'R' AND OWNER = $owner", owner, collectionName);
                case "Columns":
                    var table = Execute(@"SELECT m.name AS ""Table"", p.name AS Name, p.cid + 1 AS Position,
  CASE WHEN p.""notnull"" OR p.pk > 0 THEN 'N' ELSE 'Y' END AS Nullable, p.type AS DataType
FROM main.sqlite_master m, pragma_table_info(m.name, 'main') p
WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite\_%' ESCAPE '\' AND $owner = $user
ORDER BY m.name, p.cid", owner, collectionName);
                    table.Columns.Add("Precision", typeof(int));
                    table.Columns.Add("Scale", typeof(int));
                    table.Columns.Add("Length", typeof(int));
                    foreach (DataRow row in table.Rows)
                        SetDataType(row, (string)row["DataType"]);
                    return table;
                default:
                    throw new NotSupportedException(collectionName);
            }
        }

        /// <summary>
        /// As Oracle reports a declared type: NUMBER(p,s) gives precision p and scale s, NUMBER(p)
        /// scale 0, INTEGER is a NUMBER with scale 0 and no precision, another type's single number
        /// is its length, and the name drops the numbers.
        /// </summary>
        static void SetDataType(DataRow row, string declared)
        {
            var dataType = Regex.Replace(declared, @"\s*\([^)]*\)", "").Trim();
            row["DataType"] = dataType;
            if (dataType.ToUpperInvariant() == "INTEGER")
            {
                row["DataType"] = "NUMBER";
                row["Scale"] = 0;
            }

            var numbers = Regex.Match(declared, @"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)");
            if (!numbers.Success)
                return;
            if (dataType.ToUpperInvariant() == "NUMBER")
            {
                row["Precision"] = int.Parse(numbers.Groups[1].Value);
                row["Scale"] = numbers.Groups[2].Success ? int.Parse(numbers.Groups[2].Value) : 0;
            }
            else if (!numbers.Groups[2].Success)
                row["Length"] = int.Parse(numbers.Groups[1].Value);
        }

        /// <summary>
        /// Runs SQL with the owner asked for and this connection's owner as parameters; a name gives
        /// back the rows as a table of that name.
        /// </summary>
        DataTable Execute(string sql, string owner, string name)
        {
            using (var c = _sqlite.CreateCommand())
            {
                c.CommandText = sql;
                c.Parameters.AddWithValue("$owner", owner);
                c.Parameters.AddWithValue("$user", _owner);
                if (name == null)
                {
                    c.ExecuteNonQuery();
                    return null;
                }
                var table = new DataTable(name);
                using (var r = c.ExecuteReader())
                    table.Load(r);
                return table;
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }
    }
}
