namespace IQDriver
{
    using DbSchema = LINQPad.Extensibility.DataContext.DbSchema;

    /// <summary>
    /// A column as Oracle's data dictionary describes it: what only the schema reader sets stays
    /// here, and what the host reads stays on the base.
    /// </summary>
    internal class OracleColumn : DbSchema.Column
    {
        public int ColumnID;
        public int Precision;
        public int Scale;
        public int Length;
    }
}
