/*
 * Adapts the host's per-connection calls without keeping any state between them. Each call wraps
 * the connection info in a new IQProperties, which answers description and equivalence, or hands
 * it to a new OracleSchemaReader for the schema.
 */
namespace IQDriver
{
    using LINQPad.Extensibility.DataContext;
    using DbSchema = LINQPad.Extensibility.DataContext.DbSchema;

    /// <summary>
    /// The class the host calls for each connection.
    /// </summary>
    public class IQDynamicDriver : DynamicDataContextDriver
    {
        public override string GetConnectionDescription(IConnectionInfo cxInfo)
        {
            // Passing true masks the password, so the host shows for example Password=*****.
            return new IQProperties(cxInfo).GetCxString(true);
        }

        public override bool AreRepositoriesEquivalent(IConnectionInfo c1, IConnectionInfo c2)
        {
            return new IQProperties(c1).IsEquivalentTo(new IQProperties(c2));
        }

        public override DbSchema.Database GetSchema(IConnectionInfo cxInfo)
        {
            return new OracleSchemaReader().GetDatabase(cxInfo);
        }
    }
}
