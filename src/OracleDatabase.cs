/*
 * Builds the schema database from the columns that were read, first widening int columns to long
 * when the connection's MapIntToLong flag is on. The widening runs inside the base constructor
 * call, so the base type only ever sees the final column types.
 */
namespace IQDriver
{
    using LINQPad.Extensibility.DataContext;
    using System.Collections.Generic;
    using DbSchema = LINQPad.Extensibility.DataContext.DbSchema;

    internal class OracleDatabase : DbSchema.Database
    {
        public OracleDatabase(IDynamicSchemaOptions options, IQProperties iqProps, IEnumerable<DbSchema.Column> columns, IEnumerable<DbSchema.ColumnAssociation> associations, object other)
            : base(options, MapIntToLong(iqProps, columns), associations, other)
        {
        }

        /// <summary>
        /// With MapIntToLong set, whole-number columns typed int become long, and nullable ones long?.
        /// </summary>
        static IEnumerable<DbSchema.Column> MapIntToLong(IQProperties iqProps, IEnumerable<DbSchema.Column> columns)
        {
            // With the flag off, the sequence goes through unchanged and is not enumerated here.
            if (!iqProps.MapIntToLong)
                return columns;

            // The copy fixes the sequence once, so it is enumerated only a single time even if the
            // caller's source is lazy.
            var mapped = new List<DbSchema.Column>(columns);
            foreach (var c in mapped)
            {
                // Only int and int? are changed: NUMBER(4) NOT NULL read as int becomes long, and
                // nullable NUMBER(4) becomes long?. Decimal, string and every other type stay as
                // they are.
                if (c.ClrType == typeof(int)) c.ClrType = typeof(long);
                else if (c.ClrType == typeof(int?)) c.ClrType = typeof(long?);
            }
            return mapped;
        }
    }
}
