namespace Perceptron.Services.SNMP;

/// <summary>
/// Walks SNMP tables to retrieve indexed data rows.
/// </summary>
public interface ISnmpTableWalker
{
    /// <summary>
    /// Walks an SNMP table and returns all rows indexed by their table index (last OID component).
    /// </summary>
    /// <param name="ipAddress">Device IP address.</param>
    /// <param name="tableOid">Base OID of the table (e.g., "1.3.6.1.2.1.17.4.3" for dot1dTpFdb).</param>
    /// <param name="columnOids">OIDs of columns to retrieve relative to table entry OID.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Dictionary mapping table index to column OID to value.</returns>
    Task<Dictionary<string, Dictionary<string, string>>> WalkTableAsync(
        string ipAddress,
        string tableOid,
        IEnumerable<string> columnOids,
        CancellationToken ct = default);

    /// <summary>
    /// Gets a single OID value.
    /// </summary>
    Task<string> GetValueAsync(string ipAddress, string oid, CancellationToken ct = default);

    /// <summary>
    /// Gets multiple OID values in a single request.
    /// </summary>
    Task<Dictionary<string, string>> GetValuesAsync(string ipAddress, IEnumerable<string> oids, CancellationToken ct = default);
}
