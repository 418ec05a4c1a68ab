namespace Perceptron.Models.Documentation;

/// <summary>
/// Represents a configured Google Sheet profile with column mappings.
/// Each profile maps columns from a documentation spreadsheet to device properties.
/// Multiple profiles can be configured for different subnets.
/// </summary>
public class SheetProfile
{
    /// <summary>
    /// Database ID (for internal use)
    /// </summary>
    public int Id { get; set; }
    
    /// <summary>
    /// User-friendly name for this profile
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Subnet/VLAN this profile applies to (e.g., "192.168.1.0/24")
    /// </summary>
    public string SubnetCidr { get; set; } = string.Empty;
    
    #region Sheet Connection
    
    /// <summary>
    /// Friendly name for the spreadsheet (for UI display)
    /// </summary>
    public string SheetDisplayName { get; set; } = string.Empty;
    
    /// <summary>
    /// Google Spreadsheet ID (from the URL)
    /// </summary>
    public string SpreadsheetId { get; set; } = string.Empty;
    
    /// <summary>
    /// Tab/sheet name within the spreadsheet (default: "Sheet1")
    /// </summary>
    public string TabName { get; set; } = "Sheet1";
    
    #endregion
    
    #region Column Mappings (-1 = not mapped)
    
    /// <summary>
    /// Column index containing MAC address
    /// </summary>
    public int MacAddressColumn { get; set; } = 1;
    
    /// <summary>
    /// Column index containing IP address
    /// </summary>
    public int IpAddressColumn { get; set; } = 2;
    
    /// <summary>
    /// Column containing device type/description (-1 = not mapped)
    /// </summary>
    public int DeviceTypeColumn { get; set; } = -1;
    
    /// <summary>
    /// Column containing location/room (-1 = not mapped)
    /// </summary>
    public int LocationColumn { get; set; } = -1;
    
    /// <summary>
    /// Column containing notes (-1 = not mapped)
    /// </summary>
    public int NotesColumn { get; set; } = -1;
    
    /// <summary>
    /// Column containing last seen date (-1 = not mapped)
    /// </summary>
    public int LastSeenColumn { get; set; } = -1;
    
    /// <summary>
    /// Column containing vendor/manufacturer (-1 = not mapped)
    /// </summary>
    public int VendorColumn { get; set; } = -1;
    
    /// <summary>
    /// Column containing model/product name (-1 = not mapped)
    /// </summary>
    public int ModelColumn { get; set; } = -1;

    /// <summary>
    /// Column containing device name (0 = not mapped).
    /// If mapped, overrides the auto-detected name column.
    /// </summary>
    public int NameColumn { get; set; }

    /// <summary>
    /// Whether this is the default template profile (cannot be deleted)
    /// </summary>
    public bool IsDefaultTemplate { get; set; }

    /// <summary>
    /// Timestamp of the last successful sync from the spreadsheet
    /// </summary>
    public DateTime? LastSynced { get; set; }

    #endregion

    #region Advanced Options

    /// <summary>
    /// Header row number (1-based). Data starts on StartRow.
    /// </summary>
    public int HeaderRow { get; set; } = 1;

    /// <summary>
    /// First data row (1-based, after header)
    /// </summary>
    public int StartRow { get; set; } = 2;

    /// <summary>
    /// Skip rows with blank MAC addresses
    /// </summary>
    public bool SkipBlankRows { get; set; } = true;

    /// <summary>
    /// Whether this profile is enabled and should be used
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    #endregion

    #region Metadata

    /// <summary>
    /// Both timestamps are stamped in UTC when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;

    #endregion
    
    /// <summary>
    /// Converts column letter to 0-based index (A=0, B=1, ..., Z=25, AA=26, etc.)
    /// </summary>
    public static int ColumnLetterToIndex(string letter)
    {
        // Null or empty input returns -1, the same "not mapped" value the column properties use.
        if (string.IsNullOrEmpty(letter)) return -1;
        
        // Upper-casing first makes "aa" and "AA" give the same index.
        letter = letter.ToUpperInvariant();
        int result = 0;
        foreach (char c in letter)
        {
            // Any character outside A–Z, such as a digit or a space, rejects the whole string with
            // -1.
            if (c < 'A' || c > 'Z') return -1;
            // Letters count as 1–26, not 0–25, so "AA" is 1×26+1 = 27. The final -1 below turns
            // that into index 26.
            result = result * 26 + (c - 'A' + 1);
        }
        return result - 1; // Return 0-based internally
    }
    
    /// <summary>
    /// Converts 0-based index back to column letter (0=A, 1=B, ..., 25=Z, 26=AA)
    /// </summary>
    public static string IndexToColumnLetter(int index)
    {
        // -1 ("not mapped") and any other negative index give an empty string.
        if (index < 0) return string.Empty;
        
        string result = string.Empty;
        // The loop works in the 1-based form, so there is no zero digit and Z does not roll over
        // to "BA".
        index++; // Convert to 1-based for calculation
        
        while (index > 0)
        {
            // Decrement before each digit. Index 26 becomes 27 and then 26, which gives 'A' with 1
            // left. That becomes 0 and gives 'A', so the result is "AA".
            index--;
            // Digits are prepended, so the least significant letter ends up on the right.
            result = (char)('A' + (index % 26)) + result;
            index /= 26;
        }
        return result;
    }
}

/// <summary>
/// Information about a sheet/tab within a Google Spreadsheet
/// </summary>
public class SheetTabInfo
{
    /// <summary>
    /// Sheet ID within the spreadsheet
    /// </summary>
    public int SheetId { get; set; }
    
    /// <summary>
    /// Sheet title (tab name)
    /// </summary>
    public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Index position (0-based)
    /// </summary>
    public int Index { get; set; }
}
