using System.Collections.Generic;
using System.Threading.Tasks;
using Perceptron.Models.Documentation;

namespace Perceptron.Services.Data;

/// <summary>
/// Repository interface for sheet profile persistence.
/// </summary>
public interface ISheetProfileRepository
{
    /// <summary>
    /// Gets all sheet profiles.
    /// </summary>
    Task<List<SheetProfile>> GetAllAsync();

    /// <summary>
    /// Gets a sheet profile by ID.
    /// </summary>
    /// <param name="id">Profile ID.</param>
    Task<SheetProfile?> GetByIdAsync(int id);

    /// <summary>
    /// Gets the primary (first) sheet profile.
    /// </summary>
    Task<SheetProfile?> GetPrimaryAsync();

    /// <summary>
    /// Gets sheet profiles for a specific subnet.
    /// </summary>
    /// <param name="subnetCidr">Subnet CIDR to filter by.</param>
    Task<List<SheetProfile>> GetBySubnetAsync(string subnetCidr);

    /// <summary>
    /// Gets the default template profile.
    /// </summary>
    Task<SheetProfile?> GetDefaultTemplateAsync();

    /// <summary>
    /// Clears the default template flag on all profiles.
    /// </summary>
    Task ClearDefaultTemplateAsync();

    /// <summary>
    /// Inserts a new sheet profile.
    /// </summary>
    /// <param name="profile">Profile to insert.</param>
    /// <returns>ID of inserted profile.</returns>
    Task<int> InsertAsync(SheetProfile profile);

    /// <summary>
    /// Updates an existing sheet profile.
    /// </summary>
    /// <param name="profile">Profile to update.</param>
    Task UpdateAsync(SheetProfile profile);

    /// <summary>
    /// Deletes a sheet profile.
    /// </summary>
    /// <param name="id">Profile ID.</param>
    Task DeleteAsync(int id);
}
