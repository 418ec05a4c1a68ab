using Perceptron.Models;

namespace Perceptron.Services.Discovery;

/// <summary>
/// Interface for device classification service.
/// </summary>
public interface IDeviceClassifier
{
    /// <summary>
    /// Classifies a device based on all available data.
    /// </summary>
    /// <param name="device">The device to classify.</param>
    /// <returns>Device type and confidence score (0-100).</returns>
    (string type, int confidence) Classify(Device device);

    /// <summary>
    /// Classifies and updates a device's DeviceType property.
    /// </summary>
    /// <param name="device">The device to classify and update.</param>
    void ApplyClassification(Device device);
}
