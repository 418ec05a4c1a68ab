using System.Collections.Generic;
using System.Threading.Tasks;
using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for SNMP credentials persistence.
/// </summary>
public interface ISnmpCredentialsRepository
{
    /// <summary>
    /// Gets all credential sets.
    /// </summary>
    Task<List<SnmpCredentials>> GetAllAsync();

    /// <summary>
    /// Gets the default credential set, or first available if no default.
    /// </summary>
    Task<SnmpCredentials?> GetDefaultAsync();

    /// <summary>
    /// Gets a credential set by ID.
    /// </summary>
    /// <param name="id">Credential set ID.</param>
    Task<SnmpCredentials?> GetByIdAsync(int id);

    /// <summary>
    /// Inserts or updates a credential set.
    /// </summary>
    /// <param name="credentials">Credentials to save.</param>
    Task UpsertAsync(SnmpCredentials credentials);

    /// <summary>
    /// Sets a credential set as the default.
    /// </summary>
    /// <param name="id">Credential set ID.</param>
    Task SetDefaultAsync(int id);

    /// <summary>
    /// Deletes a credential set.
    /// </summary>
    /// <param name="id">Credential set ID.</param>
    Task DeleteAsync(int id);
}
