namespace Perceptron.Services.Documentation;

using Perceptron.Models.Documentation;

/// <summary>
/// Guesses which spreadsheet column holds each device field by matching header text against known
/// names.
/// </summary>
public class ColumnMappingDetector : IColumnMappingDetector
{
	// Match patterns for common column names
	private static readonly string[] NamePatterns = ["name", "device name", "device", "hostname", "host", "host name", "description", "device description", "asset", "asset name"];
	private static readonly string[] MacPatterns = ["mac", "mac address", "macaddress", "physical address", "hardware address", "ethernet address", "mac addr", "nic", "network address"];
	private static readonly string[] IpPatterns = ["ip", "ip address", "ipaddress", "ipv4", "ipv4 address", "address", "ip addr", "ip4", "network ip", "assigned ip"];
	private static readonly string[] TypePatterns = ["type", "device type", "category", "kind", "class", "device class", "device category", "asset type"];
	private static readonly string[] LocationPatterns = ["location", "room", "area", "site", "building", "floor", "zone", "physical location", "placement", "where"];
	/// <summary>
	/// "description" is also in NamePatterns, so one header column can be picked as both name and
	/// notes.
	/// </summary>
	private static readonly string[] NotesPatterns = ["notes", "comments", "comment", "remarks", "memo", "description", "info", "information", "details", "additional info"];
	private static readonly string[] VendorPatterns = ["vendor", "manufacturer", "make", "brand", "oem", "company"];
	private static readonly string[] ModelPatterns = ["model", "model number", "model name", "product", "sku", "part number", "device model"];
	/// <summary>
	/// Broad entries such as "seen" and "online" match any header containing them.
	/// </summary>
	private static readonly string[] LastSeenPatterns = ["last seen", "lastseen", "last online", "last active", "last updated", "updated", "seen", "online"];

	public ColumnMappingResult DetectMappings(List<string> headerRow)
	{
		var result = new ColumnMappingResult
		{
			Headers = [.. headerRow],
			HeaderRow = 1,
			NameColumn = FindMatchingColumn(headerRow, NamePatterns),
			MacAddressColumn = FindMatchingColumn(headerRow, MacPatterns),
			IpAddressColumn = FindMatchingColumn(headerRow, IpPatterns),
			DeviceTypeColumn = FindMatchingColumn(headerRow, TypePatterns),
			LocationColumn = FindMatchingColumn(headerRow, LocationPatterns),
			NotesColumn = FindMatchingColumn(headerRow, NotesPatterns),
			VendorColumn = FindMatchingColumn(headerRow, VendorPatterns),
			ModelColumn = FindMatchingColumn(headerRow, ModelPatterns),
			LastSeenColumn = FindMatchingColumn(headerRow, LastSeenPatterns)
		};

		// Calculate confidence based on required columns found
		var detected = 0;
		// Only name, MAC and IP count toward confidence; one of three found gives 33, two give 67.
		if (result.NameColumn >= 0) detected++;
		if (result.MacAddressColumn >= 0) detected++;
		if (result.IpAddressColumn >= 0) detected++;

		result.ConfidenceScore = (int)Math.Round((detected / 3.0) * 100);
		return result;
	}

	/// <summary>
	/// Finds the first column whose header matches one of the given patterns,
	/// either exactly or by containing the pattern.
	/// </summary>
	private static int FindMatchingColumn(List<string> headers, string[] patterns)
	{
		// Columns are scanned left to right; an exact match anywhere wins, otherwise the leftmost
		// contained match is used.
		var contained_index = -1;
		for (int i = 0; i < headers.Count; i++)
		{
			var header = headers[i]?.Trim() ?? "";
			if (string.IsNullOrEmpty(header)) continue;

			var header_normalized = NormalizeHeader(header);

			foreach (var pattern in patterns)
			{
				var pattern_normalized = NormalizeHeader(pattern);

				// Exact match - highest priority
				if (header_normalized == pattern_normalized)
				{
					return i;
				}

				// Contained match - pattern is a substring
				if (header_normalized.Contains(pattern_normalized) && contained_index < 0)
				{
					contained_index = i;
				}
			}
		}

		return contained_index;
	}

	/// <summary>
	/// Normalizes a header string for comparison.
	/// Lowercases, trims, and removes common separators.
	/// </summary>
	private static string NormalizeHeader(string header)
	{
		// Collapses separators so "Device_Name", "device-name" and "  DEVICE  NAME" all become
		// "device name".
		return string.Join(" ", header.ToLowerInvariant()
			.Split([' ', '_', '-', '\t'], StringSplitOptions.RemoveEmptyEntries));
	}
}
