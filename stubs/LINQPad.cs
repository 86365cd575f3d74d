// Stand-in for LINQPad, the host that loads this driver: the part of its API that the driver uses
// and the host's own connection classes, written from the driver's calls. It is not LINQPad.
namespace LINQPad.Extensibility.DataContext
{
    using System.Data;
    using System.Data.Common;
    using System.Xml.Linq;

    public interface IConnectionInfo
    {
        bool Persist { get; set; }
        XElement DriverData { get; }
        IDatabaseInfo DatabaseInfo { get; }
        IDynamicSchemaOptions DynamicSchemaOptions { get; }
        string DisplayName { get; set; }
    }

    public interface IDatabaseInfo
    {
        string Provider { get; set; }
        string Server { get; set; }
        string Database { get; set; }
        string AttachFileName { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        bool EncryptCustomCxString { get; set; }
        string CustomCxString { get; set; }
        IDbConnection GetConnection();
    }

    public interface IDynamicSchemaOptions
    {
        bool NoCapitalization { get; }
        bool NoPluralization { get; }
    }

    /// <summary>
    /// One per connection, as the host makes it. Its own NoCapitalization and NoPluralization are
    /// the schema options it hands out.
    /// </summary>
    public class ConnectionInfo : IConnectionInfo, IDynamicSchemaOptions
    {
        readonly XElement _driverData = new XElement("DriverData");
        readonly DatabaseInfo _databaseInfo = new DatabaseInfo();

        public bool Persist { get; set; }
        public XElement DriverData { get { return _driverData; } }
        public IDatabaseInfo DatabaseInfo { get { return _databaseInfo; } }
        public IDynamicSchemaOptions DynamicSchemaOptions { get { return this; } }
        public string DisplayName { get; set; }
        public bool NoCapitalization { get; set; }
        public bool NoPluralization { get; set; }
    }

    public class DatabaseInfo : IDatabaseInfo
    {
        public string Provider { get; set; } = "";
        public string Server { get; set; } = "";
        public string Database { get; set; } = "";
        public string AttachFileName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public bool EncryptCustomCxString { get; set; }
        public string CustomCxString { get; set; } = "";

        /// <summary>
        /// A new, closed connection from the provider registered under Provider.
        /// </summary>
        public IDbConnection GetConnection()
        {
            var cx = DbProviderFactories.GetFactory(Provider).CreateConnection();
            cx.ConnectionString = CustomCxString;
            return cx;
        }
    }

    /// <summary>
    /// The base of a driver whose schema is read when a connection is opened.
    /// </summary>
    public abstract class DynamicDataContextDriver
    {
        public abstract string GetConnectionDescription(IConnectionInfo cxInfo);
        public abstract bool AreRepositoriesEquivalent(IConnectionInfo c1, IConnectionInfo c2);
        public abstract DbSchema.Database GetSchema(IConnectionInfo cxInfo);
    }
}

namespace LINQPad.Extensibility.DataContext.DbSchema
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum DbObjectKind { Table, View }

    public class DbTypeInfo
    {
        public DbTypeInfo(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Whether the type takes a precision and a scale is for the host's display, which this
        /// stand-in does not have.
        /// </summary>
        public DbTypeInfo(string name, Type type, bool hasPrecision, bool hasScale) : this(name, type)
        {
        }

        public string Name { get; private set; }
        public Type Type { get; private set; }
    }

    public class Column
    {
        public string ObjectName { get; set; }
        public DbObjectKind ObjectKind { get; set; }
        public string ColumnName { get; set; }
        public int ColumnOrdinal { get; set; }
        public bool IsNullable { get; set; }
        public bool IsKey { get; set; }
        public DbTypeInfo SqlType { get; set; }
        public Type ClrType { get; set; }
    }

    public class ColumnAssociation
    {
        public string RelationshipName { get; set; }
        public string ChildTable { get; set; }
        public string ChildColumn { get; set; }
        public string ParentTable { get; set; }
        public string ParentColumn { get; set; }
    }

    public class Table
    {
        public Table(string name, DbObjectKind kind, List<Column> columns)
        {
            Name = name;
            Kind = kind;
            Columns = columns;
            ChildRelations = new List<Relationship>();
        }

        public string Name { get; private set; }
        public DbObjectKind Kind { get; private set; }
        public List<Column> Columns { get; private set; }
        /// <summary>The relationships in which this table is the parent.</summary>
        public List<Relationship> ChildRelations { get; private set; }
    }

    public class Relationship
    {
        public Relationship(string name, Table parentTable, Table childTable)
        {
            Name = name;
            ParentTable = parentTable;
            ChildTable = childTable;
            ParentCols = new List<Column>();
            ChildCols = new List<Column>();
        }

        public string Name { get; private set; }
        public Table ParentTable { get; private set; }
        public Table ChildTable { get; private set; }
        /// <summary>Paired by index with ChildCols.</summary>
        public List<Column> ParentCols { get; private set; }
        public List<Column> ChildCols { get; private set; }
    }

    /// <summary>
    /// The schema model built from a driver's columns and associations. The options and the
    /// fifth argument shape names and extra objects in the host; this stand-in keeps the
    /// database's names and has no other objects, so it does not read them.
    /// </summary>
    public class Database
    {
        public Database(IDynamicSchemaOptions options, IEnumerable<Column> columns, IEnumerable<ColumnAssociation> associations, object other)
        {
            Tables = columns.GroupBy(c => c.ObjectName)
                .Select(g => new Table(g.Key, g.First().ObjectKind, g.ToList()))
                .ToList();

            var byName = Tables.ToDictionary(t => t.Name);
            foreach (var g in associations.GroupBy(a => a.RelationshipName))
            {
                Relationship rel = null;
                foreach (var a in g)
                {
                    Table child, parent;
                    if (!byName.TryGetValue(a.ChildTable, out child) || !byName.TryGetValue(a.ParentTable, out parent))
                        continue;
                    var childCol = child.Columns.FirstOrDefault(c => c.ColumnName == a.ChildColumn);
                    var parentCol = parent.Columns.FirstOrDefault(c => c.ColumnName == a.ParentColumn);
                    if (childCol == null || parentCol == null)
                        continue;
                    if (rel == null)
                        parent.ChildRelations.Add(rel = new Relationship(g.Key, parent, child));
                    rel.ChildCols.Add(childCol);
                    rel.ParentCols.Add(parentCol);
                }
            }
        }

        public List<Table> Tables { get; private set; }
    }
}
