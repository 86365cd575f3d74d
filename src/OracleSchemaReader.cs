/*
 * Builds a LINQPad schema model of one Oracle schema by reading constraints, columns and foreign
 * keys over an open connection. GetDatabase is the entry point: it stores the connection and
 * schema name in fields, which GetConstraints, GetColumns, GetViewNames and GetAssociations then
 * read, so those helpers work only during that call. The constraint rows are loaded once and
 * shared: GetColumns uses them to mark primary-key columns, and GetAssociations uses them to pair
 * foreign-key columns with the columns they reference. Column types come from GetDbTypeInfo, and
 * after the model is built, the types of related column pairs are widened so that they match.
 */
namespace IQDriver
{
    using LINQPad.Extensibility.DataContext;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data;
    using System.Data.Common;
    using DbSchema = LINQPad.Extensibility.DataContext.DbSchema;

    internal class OracleSchemaReader
    {
        class Constraint
        {
            public string ConstraintType;
            public string Name;
            public string ReferencedName;
            public string Schema;
            public string Table;
            public string Column;
            public int Position;
        }

        /// <summary>
        /// Being a struct with only value fields, two instances with the same table and column
        /// compare equal by default, which is what lets the primary-key HashSet in GetColumns match
        /// by value.
        /// </summary>
        struct TableColumn
        {
            public readonly string Table;
            public readonly string Column;

            public TableColumn(string table, string column)
            {
                Table = table;
                Column = column;
            }
        }

        /// <summary>
        /// Case-insensitive lookup of the fixed-name types in All, filled by the static
        /// constructor.
        /// </summary>
        static readonly 
            Dictionary<string, DbSchema.DbTypeInfo> ByName = 
            new Dictionary<string, DbSchema.DbTypeInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Types whose CLR mapping depends only on the name; NUMBER, INTERVAL and TIMESTAMP
        /// variants are handled in code by GetDbTypeInfo instead.
        /// </summary>
        static readonly DbSchema.DbTypeInfo[] All =
        {
            new DbSchema.DbTypeInfo("BINARY_DOUBLE", typeof (double)),
            new DbSchema.DbTypeInfo("BINARY_FLOAT", typeof (float)),
            new DbSchema.DbTypeInfo("BLOB", typeof (byte[])),
            new DbSchema.DbTypeInfo("CHAR", typeof (string)),
            new DbSchema.DbTypeInfo("CLOB", typeof (string)),
            new DbSchema.DbTypeInfo("DATE", typeof (DateTime)),
            new DbSchema.DbTypeInfo("FLOAT", typeof (decimal)),

            new DbSchema.DbTypeInfo("LONG", typeof (string)),
            new DbSchema.DbTypeInfo("LONG RAW", typeof (byte[])),
            new DbSchema.DbTypeInfo("NCHAR", typeof (string)),
            new DbSchema.DbTypeInfo("NCLOB", typeof (string)),
            new DbSchema.DbTypeInfo("NVARCHAR2", typeof (string)),
            new DbSchema.DbTypeInfo("RAW", typeof (byte[])),
            new DbSchema.DbTypeInfo("ROWID", typeof (string)),            
            new DbSchema.DbTypeInfo("UROWID", typeof (string)),
            new DbSchema.DbTypeInfo("VARCHAR2", typeof (string)),

            new DbSchema.DbTypeInfo("XMLTYPE", typeof (string))
        };

        static OracleSchemaReader()
        {
            // Add throws on a repeated name, so each entry in All must have a distinct name
            // ignoring case.
            foreach (var t in All) ByName.Add(t.Name, t);
        }

        /// <summary>
        /// Returns null for an unknown type name, and GetColumns drops any column for which this
        /// happens.
        /// </summary>
        public static DbSchema.DbTypeInfo GetDbTypeInfo(string dbTypeName, int precision, int scale, bool hasScale)
        {
            if (dbTypeName.ToUpperInvariant() == "NUMBER")
            {
                // A NUMBER with no scale, or a positive scale, maps to decimal; a whole-number
                // NUMBER maps to int when its precision is under 10 digits, else long, as it does
                // when no precision is reported (INTEGER). NUMBER(9,0) gives int, NUMBER(10,0) gives
                // long, NUMBER(10,2) gives decimal.
                var type = !hasScale || scale > 0
                    ? typeof(decimal)
                    : (precision > 0 && precision - scale < 10 ? typeof(int) : typeof(long));
                return new DbSchema.DbTypeInfo(dbTypeName, type, precision > 0, scale > 0);
            }

            // The INTERVAL and TIMESTAMP checks, unlike the NUMBER check, do not upper-case the
            // name. INTERVAL DAY TO SECOND maps to TimeSpan, INTERVAL YEAR TO MONTH to the Devart
            // year-month type, and any name starting with TIMESTAMP, including zone variants, to
            // DateTime.
            if (dbTypeName.StartsWith("INTERVAL") && dbTypeName.Contains("DAY") && dbTypeName.Contains("SECOND"))
                return new DbSchema.DbTypeInfo(dbTypeName, typeof(TimeSpan));

            if (dbTypeName.StartsWith("INTERVAL") && dbTypeName.Contains("YEAR") && dbTypeName.Contains("MONTH"))
                return new DbSchema.DbTypeInfo(dbTypeName, typeof(Devart.Data.Oracle.OracleIntervalYM));

            if (dbTypeName.StartsWith("TIMESTAMP"))
                return new DbSchema.DbTypeInfo(dbTypeName, typeof(DateTime));

            return !ByName.ContainsKey(dbTypeName) ? null : ByName[dbTypeName];
        }

        /// <summary>
        /// These three fields are set at the start of each GetDatabase call and read by the private
        /// helpers, so they hold per-call state.
        /// </summary>
        IQProperties _iqProps;

        DbConnection _cx;
        string _schemaName;

        public DbSchema.Database GetDatabase(IConnectionInfo cxInfo)
        {
            _iqProps = new IQProperties(cxInfo);
            _schemaName = _iqProps.ActualSchemaName;
                
            _cx = (DbConnection)cxInfo.DatabaseInfo.GetConnection();

            try
            {
                _cx.Open();

                // Constraints are materialized first because both GetColumns and GetAssociations
                // walk the array.
                var constraints = GetConstraints().ToArray();
                var columns = GetColumns(constraints).ToArray();
                var associations = GetAssociations(constraints).ToArray();

                var db = new OracleDatabase(cxInfo.DynamicSchemaOptions, _iqProps, columns ,associations, null);
                
                // Walks each child relation's column pairs by index. Where the underlying types
                // differ, both sides are widened to a common numeric type and each keeps its own
                // nullability. Example: child int? and parent long give long? and long. Pairs with
                // no decimal or long on either side are left unchanged.
                foreach (var t in db.Tables)
                {
                    foreach (var rel in t.ChildRelations)
                    {
                        for (int i = 0; i < rel.ChildCols.Count; i++)
                        {
                            // An exception on one pair is swallowed, and that pair keeps its types
                            // while the loop moves on.
                            try
                            {
                                var c1 = rel.ChildCols[i]; var c2 = rel.ParentCols[i];
                                if (c1.ClrType != c2.ClrType)
                                {
                                    bool nullable1 = c1.ClrType.IsGenericType && c1.ClrType.GetGenericTypeDefinition() == typeof(Nullable<>);
                                    bool nullable2 = c2.ClrType.IsGenericType && c2.ClrType.GetGenericTypeDefinition() == typeof(Nullable<>);

                                    var t1 = nullable1 ? c1.ClrType.GetGenericArguments()[0] : c1.ClrType;
                                    var t2 = nullable2 ? c2.ClrType.GetGenericArguments()[0] : c2.ClrType;

                                    if (t1 != t2)
                                    {
                                        var type = GetBiggestNumericType(t1, t2);
                                        if (type != null)
                                        {
                                            c1.ClrType = c2.ClrType = type;
                                            if (nullable1) c1.ClrType = typeof(Nullable<>).MakeGenericType(type);
                                            if (nullable2) c2.ClrType = typeof(Nullable<>).MakeGenericType(type);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                return db;
            }
            finally
            {
                // The connection closes even when reading the schema throws.
                if (_cx != null) _cx.Dispose();
            }
        }

        /// <summary>
        /// Widening prefers decimal over long. It returns null when neither type is decimal or
        /// long, for example int and string.
        /// </summary>
        Type GetBiggestNumericType(Type t1, Type t2)
        {	        
            if (t1 == typeof(decimal) || t2 == typeof(decimal)) return typeof(decimal);
            if (t1 == typeof(long) || t2 == typeof(long)) return typeof(long);
            return null;
        }

        IEnumerable<DbSchema.Column> GetColumns(Constraint[] constraints)
        {
            // The primary-key column set keeps constraints of type P whose name also appears in
            // the provider's PrimaryKeys collection.
            var pkConstraintNames = new HashSet<string>(_cx.GetSchema("PrimaryKeys", new[] { _schemaName }).AsEnumerable().Select(r => (string)r["Name"]));
            var pkcolumns = new HashSet<TableColumn>(constraints.Where(c => c.ConstraintType == "P" && pkConstraintNames.Contains(c.Name)).Select(c => new TableColumn(c.Table, c.Column)));

            var viewNames = new HashSet<string>(GetViewNames());

            // Both ColumnID and ColumnOrdinal are taken from the provider's Position value.
            foreach (DataRow dr in _cx.GetSchema("Columns", new[] { _schemaName }).Rows)
            {
                var col = new OracleColumn
                {
                    ObjectName = (string)dr["Table"],
                    ColumnID = int.Parse(dr["Position"].ToString()),
                    ColumnOrdinal = int.Parse(dr["Position"].ToString()),
                    ColumnName = (string)dr["Name"],
                    IsNullable = string.Equals((string)dr["Nullable"], "Y", StringComparison.OrdinalIgnoreCase),
                };

                // Unless recycled tables are requested, objects with these name prefixes, or
                // ending in PLAN_TABLE, are skipped.
                if (!_iqProps.IncludeRecycledTables)
                {
                    if (col.ObjectName.StartsWith("BIN$", StringComparison.InvariantCultureIgnoreCase) ||
                        col.ObjectName.StartsWith("AQ$", StringComparison.InvariantCultureIgnoreCase) ||
                        col.ObjectName.StartsWith("DR$", StringComparison.InvariantCultureIgnoreCase) ||
                        col.ObjectName.StartsWith("MLOG$", StringComparison.InvariantCultureIgnoreCase) ||
                        col.ObjectName.StartsWith("RUPD$", StringComparison.InvariantCultureIgnoreCase) ||
                        col.ObjectName.EndsWith("PLAN_TABLE", StringComparison.InvariantCultureIgnoreCase))
                        continue;
                }

                col.ObjectKind = viewNames.Contains(col.ObjectName) ? DbSchema.DbObjectKind.View : DbSchema.DbObjectKind.Table;

                if (pkcolumns.Contains(new TableColumn(col.ObjectName, col.ColumnName)))
                    col.IsKey = true;

                var dataTypeName = ((string)dr["DataType"]).Trim();

                // On a failed parse, TryParse leaves Precision at 0, which GetDbTypeInfo treats as
                // no precision.
                if (dr["Precision"] != DBNull.Value)
                    int.TryParse(dr["Precision"].ToString(), out col.Precision);

                // hasScale is set whenever the Scale value is present, even when it fails to
                // parse, and Length is read only when Scale is absent.
                bool hasScale = false;
                if (dr["Scale"] != DBNull.Value)
                {
                    int.TryParse(dr["Scale"].ToString(), out col.Scale);
                    hasScale = true;
                }
                else if (dr["Length"] != DBNull.Value)
                    int.TryParse(dr["Length"].ToString(), out col.Length);

                // In direct mode, BINARY_ and XMLTYPE columns are dropped before any type lookup.
                if (_iqProps.UseDirectMode)
                {
                    if (dataTypeName.ToUpperInvariant().StartsWith("BINARY_") || dataTypeName.ToUpperInvariant() == "XMLTYPE")
                        continue;
                }

                col.SqlType = GetDbTypeInfo(dataTypeName, col.Precision, col.Scale, hasScale);
                if (col.SqlType == null) continue;

                col.ClrType = col.SqlType.Type;
                
                // Nullable value types are wrapped in Nullable<>, except the Devart year-month
                // interval type, which keeps its plain type.
                if (col.IsNullable && col.ClrType.IsValueType && col.ClrType != typeof(Devart.Data.Oracle.OracleIntervalYM))
                    col.ClrType = typeof(Nullable<>).MakeGenericType(col.ClrType);

                yield return col;
            }
        }
        
        IEnumerable<DbSchema.ColumnAssociation> GetAssociations(Constraint[] constraints)
        {
            // Each foreign-key row whose referenced schema is this schema joins to every column
            // row of its constraint. A second join then matches the referenced key's column at the
            // same position. For a key on (A, B) referencing (X, Y), this gives A to X and B to Y,
            // one association per column under the constraint's name.
            return
                from fk in (
                        from dr in (_cx.GetSchema("ForeignKeys", new[] { _schemaName }).Rows).Cast<DataRow>()
                        where (string)dr["ReferencedSchema"] == _schemaName
                        join childConstraint in constraints on (string)dr["Name"] equals childConstraint.Name
                        select new { dr, childConstraint }
                    )
                join parentConstraint in constraints on new { Name = (string)fk.dr["ReferencedKey"], Position = fk.childConstraint.Position } equals new { parentConstraint.Name, parentConstraint.Position }
                select new DbSchema.ColumnAssociation
                {
                    RelationshipName = fk.childConstraint.Name,
                    ChildTable = fk.childConstraint.Table,
                    ChildColumn = fk.childConstraint.Column,
                    ParentTable = parentConstraint.Table,
                    ParentColumn = parentConstraint.Column,
                };
        }

        /// <summary>
        /// Loads the column rows of primary-key (P), unique (U) and referential (R) constraints
        /// owned by the schema. Rows without a position are excluded, so every Constraint has a
        /// Position for GetAssociations to join on.
        /// </summary>
        IEnumerable<Constraint> GetConstraints()
        {
            using var c = _cx.CreateCommand();

            c.CommandText = @"SELECT con.CONSTRAINT_TYPE, col.CONSTRAINT_NAME, con.R_CONSTRAINT_NAME, col.OWNER, col.TABLE_NAME, col.COLUMN_NAME, col.POSITION
FROM SYS.ALL_CONS_COLUMNS col, ALL_CONSTRAINTS con
WHERE col.CONSTRAINT_NAME = con.CONSTRAINT_NAME 
AND col.OWNER = :owner
AND con.OWNER = :owner
AND col.POSITION IS NOT NULL
AND con.CONSTRAINT_TYPE IN ('P', 'U', 'R')";
            // The single owner parameter is used for both owner conditions in the query.
            AddParameter(c, "owner", _schemaName);

            // The rows are read before the reader and the command are disposed.
            using var reader = c.ExecuteReader();
            return reader.Cast<IDataRecord>().Select(record => new Constraint
            {
                ConstraintType = record.GetString(0),
                Name = record.GetString(1),
                ReferencedName = record.IsDBNull(2) ? null : record.GetString(2),
                Schema = record.GetString(3),
                Table = record.GetString(4),
                Column = record.GetString(5),
                Position = int.Parse(record[6].ToString()),
            }).ToArray();
        }

        /// <summary>
        /// Lists the names of views owned by the schema; GetColumns uses it to set each object's
        /// kind to View or Table.
        /// </summary>
        IEnumerable<string> GetViewNames()
        {
            using var c = _cx.CreateCommand();
            c.CommandText = "SELECT VIEW_NAME FROM SYS.ALL_VIEWS WHERE OWNER = :owner";
            AddParameter(c, "owner", _schemaName);

            using var reader = c.ExecuteReader();
            return reader.Cast<IDataRecord>().Select(record => record.GetString(0)).ToArray();
        }

        /// <summary>
        /// A null value is sent as DBNull.Value, so the command always gets a parameter even when
        /// no schema name is set.
        /// </summary>
        static void AddParameter(DbCommand command, string name, object value)
        {
            var p = command.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            command.Parameters.Add(p);
        }
    }
}
