/*
 * Tests that read a schema end to end through IQDynamicDriver.GetSchema. Each test writes
 * Oracle-style DDL into a fresh SQLite file in the temp folder and points Server at that file in
 * Oracle direct mode. It then saves the connection with Update and checks the tables, column
 * types, keys and associations that come back. xUnit creates a new instance for each test, so
 * every test gets its own file, connection and properties, and Dispose deletes the file
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Devart.Data.Oracle;
using IQDriver;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using Microsoft.Data.Sqlite;
using Xunit;

namespace IQDriver.Tests
{
    public class OracleSchemaTests : IDisposable
    {
        /// <summary>
        /// A GUID name keeps the files of different tests from colliding.
        /// </summary>
        readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly ConnectionInfo _cx = new ConnectionInfo();
        readonly IQProperties _props;

        public OracleSchemaTests()
        {
            // Tests may change these properties before calling Read, which saves them through
            // Update afterwards.
            _props = new IQProperties(_cx) { IsOracle = true, UseDirectMode = true, Server = _file, Username = "scott", Password = "tiger" };
        }

        public void Dispose()
        {
            // File.Delete does nothing when the file does not exist, as in MissingDataFileFails.
            File.Delete(_file);
        }

        /// <summary>Makes the data file from DDL, saves the connection and reads its schema as the host does.</summary>
        Database Read(string ddl)
        {
            // With pooling off, disposing the connection really closes the file, so it is not held
            // open during the schema read or the delete in Dispose.
            using (var db = new SqliteConnection("Data Source=" + _file + ";Pooling=False"))
            {
                db.Open();
                var c = db.CreateCommand();
                // The whole DDL, with its several statements, runs as a single command.
                c.CommandText = ddl;
                c.ExecuteNonQuery();
            }
            // Update saves the settings, including the connection string, before the driver reads
            // them from the connection.
            _props.Update();
            return new IQDynamicDriver().GetSchema(_cx);
        }

        static Table Table(Database db, string name)
        {
            // Single throws when no table or more than one table has the name, so a missing or
            // duplicated table fails the test.
            return db.Tables.Single(t => t.Name == name);
        }

        static Type TypeOf(Table table, string column)
        {
            return table.Columns.Single(c => c.ColumnName == column).ClrType;
        }

        [Fact]
        public void SchemaHasTablesViewsKeysAndAssociations()
        {
            var db = Read(@"CREATE TABLE DEPT (DEPTNO NUMBER(2) PRIMARY KEY, DNAME VARCHAR2(14));
CREATE TABLE EMP (EMPNO NUMBER(4) PRIMARY KEY, ENAME VARCHAR2(10), DEPTNO NUMBER(2) REFERENCES DEPT (DEPTNO));
CREATE VIEW EMP_NAMES AS SELECT EMPNO, ENAME FROM EMP;");

            // Views come back in the same list as tables, and Kind tells them apart.
            Assert.Equal(new[] { "DEPT", "EMP", "EMP_NAMES" }, db.Tables.Select(t => t.Name));
            Assert.Equal(DbObjectKind.View, Table(db, "EMP_NAMES").Kind);
            Assert.Equal(new[] { "EMPNO" }, Table(db, "EMP").Columns.Where(c => c.IsKey).Select(c => c.ColumnName));
            var rel = Assert.Single(Table(db, "DEPT").ChildRelations);
            Assert.Equal("EMP", rel.ChildTable.Name);
            Assert.Equal("DEPTNO", Assert.Single(rel.ChildCols).ColumnName);
            // The relation's parent column is the same object as DEPT's first column, not a copy.
            Assert.Same(Table(db, "DEPT").Columns[0], Assert.Single(rel.ParentCols));
        }

        [Fact]
        public void ColumnTypesFollowOracleTypes()
        {
            var t = Table(Read(@"CREATE TABLE T (N9 NUMBER(9) NOT NULL, N10 NUMBER(10) NOT NULL, N10_2 NUMBER(10,2) NOT NULL, N NUMBER NOT NULL,
  NULL_N9 NUMBER(9), DS 'INTERVAL DAY(2) TO SECOND(6)', YM 'INTERVAL YEAR(2) TO MONTH', TS 'TIMESTAMP(6) WITH TIME ZONE' NOT NULL,
  NAME VARCHAR2(10), SHAPE SDO_GEOMETRY, I INTEGER NOT NULL);"), "T");

            // There are ten types for eleven columns because SHAPE is left out. NUMBER(9) NOT NULL
            // gives int and NUMBER(10) gives long, while NUMBER(10,2) and bare NUMBER give
            // decimal. Nullable NUMBER(9) gives int? and the nullable day-to-second interval gives
            // TimeSpan?. A non-null timestamp with time zone gives DateTime, and a non-null
            // INTEGER gives long.
            Assert.Equal(new[] { typeof(int), typeof(long), typeof(decimal), typeof(decimal), typeof(int?), typeof(TimeSpan?), typeof(OracleIntervalYM), typeof(DateTime), typeof(string), typeof(long) },
                         t.Columns.Select(c => c.ClrType));
            Assert.DoesNotContain(t.Columns, c => c.ColumnName == "SHAPE");
        }

        [Fact]
        public void AssociationsPairKeysByPositionAndWidenTypes()
        {
            var db = Read(@"CREATE TABLE PROJECT (DEPTNO NUMBER(2) NOT NULL, PROJNO NUMBER(4) NOT NULL, PRIMARY KEY (DEPTNO, PROJNO));
CREATE TABLE TASK (ID NUMBER(4) PRIMARY KEY, P_NO NUMBER(4), P_DEPT NUMBER(12),
  FOREIGN KEY (P_DEPT, P_NO) REFERENCES PROJECT (DEPTNO, PROJNO));");

            var rel = Assert.Single(Table(db, "PROJECT").ChildRelations);
            // ChildCols follow the foreign key's order (P_DEPT, P_NO), not the order of TASK's
            // columns, and are matched to parent columns by position.
            Assert.Equal(new[] { "P_DEPT", "P_NO" }, rel.ChildCols.Select(c => c.ColumnName));
            Assert.Equal(new[] { "DEPTNO", "PROJNO" }, rel.ParentCols.Select(c => c.ColumnName));
            // DEPTNO NUMBER(2) NOT NULL would be int, but its partner P_DEPT NUMBER(12) is long?,
            // so DEPTNO widens to long. P_NO stays int?.
            Assert.Equal(typeof(long), TypeOf(Table(db, "PROJECT"), "DEPTNO"));
            Assert.Equal(typeof(long?), TypeOf(Table(db, "TASK"), "P_DEPT"));
            Assert.Equal(typeof(int?), TypeOf(Table(db, "TASK"), "P_NO"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RecycledTablesAreLeftOutUnlessAskedFor(bool include)
        {
            _props.IncludeRecycledTables = include;

            var db = Read(@"CREATE TABLE ""BIN$X"" (ID NUMBER(4)); CREATE TABLE EMP (ID NUMBER(4));");

            // The table named BIN$X is left out unless IncludeRecycledTables is set.
            Assert.Equal(include ? new[] { "BIN$X", "EMP" } : new[] { "EMP" }, db.Tables.Select(t => t.Name));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BinaryAndXmlColumnsAreDroppedInDirectModeOnly(bool direct)
        {
            _props.UseDirectMode = direct;

            var t = Table(Read("CREATE TABLE T (ID NUMBER(4), D BINARY_DOUBLE, X XMLTYPE);"), "T");

            // BINARY_DOUBLE and XMLTYPE columns are dropped with UseDirectMode on and kept with it
            // off.
            Assert.Equal(direct ? new[] { "ID" } : new[] { "ID", "D", "X" }, t.Columns.Select(c => c.ColumnName));
        }

        [Theory]
        [InlineData(false, typeof(int), typeof(int?))]
        [InlineData(true, typeof(long), typeof(long?))]
        public void MapIntToLongWidensIntColumns(bool map, Type notNull, Type nullable)
        {
            _props.MapIntToLong = map;

            var t = Table(Read("CREATE TABLE T (A NUMBER(4) NOT NULL, B NUMBER(4), C NUMBER(4,1));"), "T");

            // NUMBER(4) NOT NULL and nullable NUMBER(4) become long and long? only with the flag
            // on, while NUMBER(4,1) stays decimal? either way.
            Assert.Equal(new[] { notNull, nullable, typeof(decimal?) }, t.Columns.Select(c => c.ClrType));
        }

        [Fact]
        public void AnotherSchemaNameReadsThatOwnersObjects()
        {
            _props.SchemaName = "hr";

            // The table created here is not listed when the schema name is "hr", so no tables come
            // back.
            Assert.Empty(Read("CREATE TABLE EMP (ID NUMBER(4) PRIMARY KEY);").Tables);
        }

        [Fact]
        public void MissingDataFileFails()
        {
            // No DDL runs, so the file is never made. Reading the schema then throws
            // SqliteException, and the read does not create the file either.
            _props.Update();

            Assert.Throws<SqliteException>(() => new IQDynamicDriver().GetSchema(_cx));
            Assert.False(File.Exists(_file));
        }
    }
}
