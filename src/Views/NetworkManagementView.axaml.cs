using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;

namespace Perceptron.Views
{
    public partial class NetworkManagementView : UserControl
    {
        // Once the grid has loaded its columns exist, so CustomSortComparer can be
        // stamped on the IP-bearing columns without touching AXAML.
        // 'Loaded' re-fires whenever the control re-parents, so the assignment is
        // idempotent.
        public NetworkManagementView()
        {
            InitializeComponent();

            ComparisonGrid.Loaded += (_, _) =>
            {
                foreach (var column in ComparisonGrid.Columns)
                {
                    // Only string headers are matched, case-insensitively; a column whose header
                    // is any other object, or whose text differs from the set, keeps the grid's
                    // default text sort.
                    if (column.Header is string header && IpColumnHeaders.Contains(header))
                    {
                        // The shared instance means repeated Loaded runs reassign the same
                        // comparer rather than creating new ones.
                        column.CustomSortComparer = IpAddressComparer.Instance;
                    }
                }
            };
        }

        // Headers that should compare as IPv4.
        private static readonly HashSet<string> IpColumnHeaders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Scanned IP",
            "Reserved IP",
            "Documented IP",
            "Suggested IP"
        };
    }
}
