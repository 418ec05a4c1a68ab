using Perceptron.Models;

namespace Perceptron.Services.OvrC;

/// <summary>
/// Service for controlling OvrC smart outlets.
/// </summary>
public interface IOvrCOutletService
{
    /// <summary>
    /// Raised when an outlet state changes.
    /// </summary>
    event EventHandler<(string DeviceId, int OutletNumber, OvrCOutletState State)> OnOutletStateChanged;

    /// <summary>
    /// Raised when an error occurs.
    /// </summary>
    event EventHandler<string> OnError;

    /// <summary>
    /// Gets all outlets for a device.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of outlets</returns>
    Task<List<OvrCOutlet>> GetOutletsAsync(string deviceId, CancellationToken ct = default);

    /// <summary>
    /// Gets a specific outlet.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="outletNumber">Outlet number (1-6)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Outlet if found, null otherwise</returns>
    Task<OvrCOutlet?> GetOutletAsync(string deviceId, int outletNumber, CancellationToken ct = default);

    /// <summary>
    /// Turns an outlet on.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="outletNumber">Outlet number (1-6)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if successful</returns>
    Task<bool> TurnOnAsync(string deviceId, int outletNumber, CancellationToken ct = default);

    /// <summary>
    /// Turns an outlet off.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="outletNumber">Outlet number (1-6)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if successful</returns>
    Task<bool> TurnOffAsync(string deviceId, int outletNumber, CancellationToken ct = default);

    /// <summary>
    /// Cycles an outlet (turn off, wait, turn on).
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="outletNumber">Outlet number (1-6)</param>
    /// <param name="delaySeconds">Delay between off and on (default 5)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if successful</returns>
    Task<bool> CycleAsync(string deviceId, int outletNumber, int delaySeconds = 5, CancellationToken ct = default);

    /// <summary>
    /// Sets the name of an outlet.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="outletNumber">Outlet number (1-6)</param>
    /// <param name="name">New name</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if successful</returns>
    Task<bool> SetOutletNameAsync(string deviceId, int outletNumber, string name, CancellationToken ct = default);

    /// <summary>
    /// Configures an outlet's settings.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="outletNumber">Outlet number (1-6)</param>
    /// <param name="name">Outlet name</param>
    /// <param name="method">Default power state method</param>
    /// <param name="powerOnDelay">Power on delay in seconds</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if successful</returns>
    Task<bool> SetOutletConfigAsync(string deviceId, int outletNumber, string name,
        OvrCOutletMethod method, int powerOnDelay, CancellationToken ct = default);

    /// <summary>
    /// Configures all outlets on a device.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="outlets">List of outlet configurations (number, name, method, powerOnDelay)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if successful</returns>
    Task<bool> SetAllOutletsConfigAsync(string deviceId,
        List<(int OutletNumber, string Name, OvrCOutletMethod Method, int PowerOnDelay)> outlets,
        CancellationToken ct = default);
}
