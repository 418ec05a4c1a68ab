/*
 * Holds a suggested mapping from spreadsheet columns to device fields, and ApplyTo copies that
 * mapping onto a SheetProfile. Each column index starts at -1 until set, and the header row
 * defaults to 1.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Perceptron.Models.Documentation;

namespace Perceptron.Models.Documentation
{
    /// <summary>
    /// Result of a column mapping suggestion
    /// </summary>
    public class ColumnMappingResult
    {
        public List<string> Headers { get; set; } = new List<string>();
        /// <summary>
        /// Each column index defaults to -1. ApplyTo copies the value across unchanged, so a field
        /// that was never assigned still reads -1 on the profile.
        /// </summary>
        public int NameColumn { get; set; } = -1;
        public int MacAddressColumn { get; set; } = -1;
        public int IpAddressColumn { get; set; } = -1;
        public int DeviceTypeColumn { get; set; } = -1;
        public int LocationColumn { get; set; } = -1;
        public int NotesColumn { get; set; } = -1;
        public int VendorColumn { get; set; } = -1;
        public int ModelColumn { get; set; } = -1;
        public int LastSeenColumn { get; set; } = -1;
        /// <summary>
        /// Headers and ConfidenceScore stay on this result, because ApplyTo does not copy them to
        /// the profile.
        /// </summary>
        public int ConfidenceScore { get; set; } = 0;
        public int HeaderRow { get; set; } = 1;

        public void ApplyTo(SheetProfile profile)
        {
            profile.NameColumn = NameColumn;
            profile.MacAddressColumn = MacAddressColumn;
            profile.IpAddressColumn = IpAddressColumn;
            profile.DeviceTypeColumn = DeviceTypeColumn;
            profile.LocationColumn = LocationColumn;
            profile.NotesColumn = NotesColumn;
            profile.VendorColumn = VendorColumn;
            profile.ModelColumn = ModelColumn;
            profile.LastSeenColumn = LastSeenColumn;
            // Data rows begin right after the header. With the default HeaderRow of 1, StartRow
            // becomes 2.
            profile.StartRow = HeaderRow + 1;
        }
    }
}
