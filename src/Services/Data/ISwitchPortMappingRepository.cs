using System.Collections.Generic;
using System.Threading.Tasks;
using Perceptron.Models;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for switch port mapping persistence.
/// </summary>
public interface ISwitchPortMappingRepository
{
    /// <summary>
    /// Gets a port mapping by MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address to look up.</param>
    Task<SwitchPortMapping?> GetByMacAsync(string macAddress);

    /// <summary>
    /// Gets all port mappings.
    /// </summary>
    Task<List<SwitchPortMapping>> GetAllAsync();

    /// <summary>
    /// Inserts or updates a port mapping.
    /// </summary>
    /// <param name="mapping">Port mapping to save.</param>
    Task UpsertAsync(SwitchPortMapping mapping);

    /// <summary>
    /// Deletes a port mapping by MAC address.
    /// </summary>
    /// <param name="macAddress">MAC address of the mapping to delete.</param>
    Task DeleteByMacAsync(string macAddress);
}
