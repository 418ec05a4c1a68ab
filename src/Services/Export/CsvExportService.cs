/*
 * Builds CSV text from device entities: a fixed header row, then one row per device in the same
 * twelve-column order. MAC, status and timestamp values are reformatted, and every field is
 * escaped. ExportDevicesToFileAsync materializes the sequence, refuses empty input and writes the
 * text as UTF-8 with a byte order mark. It reports any failure, including cancellation, as false
 * instead of throwing.
 */
namespace Perceptron.Services.Export;

using System.Text;
using Models;
using Microsoft.Extensions.Logging;

/// <summary>
/// Service for exporting device data to CSV format.
/// </summary>
public class CsvExportService : ICsvExportService
{
	private readonly ILogger<CsvExportService> _logger;
	/// <summary>
	/// This order must match the row array in ExportDevicesToCsv; adding a column means changing
	/// both.
	/// </summary>
	private static readonly string[] Headers =
	[
		"IP Address", "MAC Address", "Device Name", "Vendor", "Model", "Device Type",
		"Status", "DNS Name", "mDNS Name", "UPnP Name", "First Seen", "Last Seen"
	];

	public CsvExportService(ILogger<CsvExportService> logger)
	{
		_logger = logger;
	}

	public string ExportDevicesToCsv(IEnumerable<DeviceEntity> devices)
	{
		var sb = new StringBuilder();

		// Header row
		sb.AppendLine(string.Join(",", Headers.Select(EscapeCsvField)));

		// Data rows
		foreach (var device in devices)
		{
			var row = new[]
			{
				device.IpAddress,
				FormatMacAddress(device.MacAddress),
				device.DeviceName,
				device.Vendor,
				device.Model,
				device.DeviceType,
				FormatStatus(device.Status),
				device.DnsName,
				device.MdnsName,
				device.UpnpName,
				FormatTimestamp(device.FirstSeen),
				FormatTimestamp(device.LastSeen)
			};

			sb.AppendLine(string.Join(",", row.Select(EscapeCsvField)));
		}

		return sb.ToString();
	}

	public async Task<bool> ExportDevicesToFileAsync(IEnumerable<DeviceEntity> devices, string filePath, CancellationToken cancellationToken = default)
	{
		try
		{
			var deviceList = devices.ToList();
			// Empty input writes no file and returns false.
			if (deviceList.Count == 0)
			{
				_logger.LogWarning("No devices to export");
				return false;
			}

			var csv = ExportDevicesToCsv(deviceList);
			// Passing true to UTF8Encoding makes it emit a byte order mark at the start of the
			// file.
			await File.WriteAllTextAsync(filePath, csv, new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);

			_logger.LogInformation("Exported {Count} devices to {FilePath}", deviceList.Count, filePath);
			return true;
		}
		catch (OperationCanceledException)
		{
			_logger.LogInformation("Export cancelled");
			return false;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to export devices to {FilePath}", filePath);
			return false;
		}
	}

	private static string EscapeCsvField(string? value)
	{
		// Null and empty values both become an empty, unquoted field.
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}

		// If value contains comma, quote, or newline, wrap in quotes and escape internal quotes
		if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
		{
			// For example, He said "hi", ok is written as "He said ""hi"", ok".
			return "\"" + value.Replace("\"", "\"\"") + "\"";
		}

		return value;
	}

	private static string FormatMacAddress(string? macAddress)
	{
		if (string.IsNullOrEmpty(macAddress))
		{
			return string.Empty;
		}

		// Normalize to XX:XX:XX:XX:XX:XX format
		var clean = macAddress.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
		if (clean.Length == 12)
		{
			// For example, "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF".
			return string.Join(":", Enumerable.Range(0, 6).Select(i => clean.Substring(i * 2, 2)));
		}

		// Any other length keeps its original separators, uppercased.
		return macAddress.ToUpperInvariant();
	}

	private static string FormatStatus(int status)
	{
		// Only 0 and 1 have names; any other value, including a negative one, becomes Unknown.
		return status switch
		{
			0 => "Offline",
			1 => "Online",
			_ => "Unknown"
		};
	}

	private static string FormatTimestamp(string? timestamp)
	{
		if (string.IsNullOrEmpty(timestamp))
		{
			return string.Empty;
		}

		// Strings that DateTime.TryParse cannot read, using the current culture, are passed
		// through unchanged.
		if (DateTime.TryParse(timestamp, out var dateTime))
		{
			// Convert to UTC if not already, then format as ISO 8601
			var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
			// Only Local values are converted; Utc and Unspecified values are printed as parsed,
			// still with the UTC suffix.
			return utc.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
		}

		return timestamp;
	}
}
