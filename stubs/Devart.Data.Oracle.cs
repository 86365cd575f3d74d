// Stand-in for dotConnect for Oracle: the types the driver names. It is not dotConnect.
namespace Devart.Data.Oracle
{
    /// <summary>Oracle's INTERVAL YEAR TO MONTH value.</summary>
    public struct OracleIntervalYM
    {
    }
}
