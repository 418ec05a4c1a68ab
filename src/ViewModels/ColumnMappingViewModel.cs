/*
 * Holds the column mapping for a spreadsheet being set up: SetHeaders builds the dropdown choices,
 * SetPreviewRows fills a small sample, and AutoDetect or LoadFrom fill the nine column indices.
 * ApplyTo then copies those indices back onto a SheetProfile. Every index uses -1 for "not
 * mapped", which matches the first dropdown entry. Only the name and MAC indices feed IsValid, so
 * only their changes raise its notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Perceptron.Models.Documentation;
using Perceptron.Services.Documentation;

namespace Perceptron.ViewModels;

public partial class ColumnMappingViewModel : ViewModelBase
{
    private readonly IColumnMappingDetector _detector;

    /// <summary>
    /// Set from the detector's score in AutoDetect, or recomputed in LoadFrom from the name, MAC
    /// and IP columns.
    /// </summary>
    [ObservableProperty]
    private int _confidenceScore;

    /// <summary>
    /// Starts at -1 so it selects the "(Not mapped)" entry until a column is chosen; changing it
    /// also notifies IsValid.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private int _nameColumnIndex = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private int _macColumnIndex = -1;

    /// <summary>
    /// Not part of IsValid, so it has no NotifyPropertyChangedFor, but LoadFrom counts it toward
    /// the confidence score.
    /// </summary>
    [ObservableProperty]
    private int _ipColumnIndex = -1;

    [ObservableProperty]
    private int _typeColumnIndex = -1;

    [ObservableProperty]
    private int _locationColumnIndex = -1;

    [ObservableProperty]
    private int _notesColumnIndex = -1;

    [ObservableProperty]
    private int _vendorColumnIndex = -1;

    [ObservableProperty]
    private int _modelColumnIndex = -1;

    [ObservableProperty]
    private int _lastSeenColumnIndex = -1;

    /// <summary>
    /// A sheet can be saved once its name and MAC columns are mapped; rows are matched by MAC.
    /// </summary>
    public bool IsValid => NameColumnIndex >= 0 && MacColumnIndex >= 0;

    /// <summary>
    /// Each dropdown binds to these options by Index, so entry -1 must stay first for unmapped
    /// columns to show.
    /// </summary>
    public ObservableCollection<ColumnOption> ColumnOptions { get; } = new();
    public ObservableCollection<string[]> PreviewRows { get; } = new();
    public List<string> Headers { get; private set; } = new();

    /// <summary>
    /// Whether headers have been set (used for UI visibility).
    /// </summary>
    [ObservableProperty]
    private bool _hasHeaders;

    public ColumnMappingViewModel(IColumnMappingDetector detector)
    {
        _detector = detector;
    }

    /// <summary>
    /// Sets the headers and builds column options for dropdowns.
    /// </summary>
    public void SetHeaders(List<string> headers)
    {
        // Keeps the caller's list itself, so AutoDetect later reads whatever that list then holds.
        Headers = headers;
        HasHeaders = headers.Count > 0;
        ColumnOptions.Clear();

        // Add "not mapped" option
        ColumnOptions.Add(new ColumnOption
        {
            Index = -1,
            DisplayName = "(Not mapped)"
        });

        // Add each column option
        for (int i = 0; i < headers.Count; i++)
        {
            var letter = SheetProfile.IndexToColumnLetter(i);
            // Blank or whitespace headers still get an entry, so every column index stays
            // selectable.
            var headerText = string.IsNullOrWhiteSpace(headers[i]) ? "(empty)" : headers[i];
            ColumnOptions.Add(new ColumnOption
            {
                Index = i,
                DisplayName = $"{letter} - {headerText}"
            });
        }
    }

    /// <summary>
    /// Sets preview rows for display.
    /// </summary>
    public void SetPreviewRows(List<List<string>> rows)
    {
        PreviewRows.Clear();
        // Shows at most the first three rows; fewer rows just give a shorter preview.
        foreach (var row in rows.Take(3))
        {
            // Copies each row to an array, so later changes to the source row do not show here.
            PreviewRows.Add(row.ToArray());
        }
    }

    /// <summary>
    /// Runs auto-detection and populates column indices.
    /// </summary>
    [RelayCommand]
    private void AutoDetect()
    {
        // With no headers, returns early and leaves the current indices and score unchanged.
        if (Headers.Count == 0) return;

        var result = _detector.DetectMappings(Headers);

        // Setting these properties raises change notifications, so the dropdowns and IsValid
        // update to the detected columns.
        NameColumnIndex = result.NameColumn;
        MacColumnIndex = result.MacAddressColumn;
        IpColumnIndex = result.IpAddressColumn;
        TypeColumnIndex = result.DeviceTypeColumn;
        LocationColumnIndex = result.LocationColumn;
        NotesColumnIndex = result.NotesColumn;
        VendorColumnIndex = result.VendorColumn;
        ModelColumnIndex = result.ModelColumn;
        LastSeenColumnIndex = result.LastSeenColumn;
        ConfidenceScore = result.ConfidenceScore;
    }

    /// <summary>
    /// Applies current mappings to a SheetProfile.
    /// </summary>
    public void ApplyTo(SheetProfile profile)
    {
        // Writes all nine indices, including -1 for unmapped ones, and does not check IsValid
        // first.
        profile.NameColumn = NameColumnIndex;
        profile.MacAddressColumn = MacColumnIndex;
        profile.IpAddressColumn = IpColumnIndex;
        profile.DeviceTypeColumn = TypeColumnIndex;
        profile.LocationColumn = LocationColumnIndex;
        profile.NotesColumn = NotesColumnIndex;
        profile.VendorColumn = VendorColumnIndex;
        profile.ModelColumn = ModelColumnIndex;
        profile.LastSeenColumn = LastSeenColumnIndex;
    }

    /// <summary>
    /// Loads mappings from a SheetProfile.
    /// </summary>
    public void LoadFrom(SheetProfile profile)
    {
        NameColumnIndex = profile.NameColumn;
        MacColumnIndex = profile.MacAddressColumn;
        IpColumnIndex = profile.IpAddressColumn;
        TypeColumnIndex = profile.DeviceTypeColumn;
        LocationColumnIndex = profile.LocationColumn;
        NotesColumnIndex = profile.NotesColumn;
        VendorColumnIndex = profile.VendorColumn;
        ModelColumnIndex = profile.ModelColumn;
        LastSeenColumnIndex = profile.LastSeenColumn;

        // Recalculate confidence
        var required = 0;
        // Counts the mapped columns among name, MAC and IP; for example, with name and MAC mapped
        // but not IP, 2 / 3.0 * 100 = 66.67 rounds to 67.
        if (NameColumnIndex >= 0) required++;
        if (MacColumnIndex >= 0) required++;
        if (IpColumnIndex >= 0) required++;
        ConfidenceScore = (int)Math.Round(required / 3.0 * 100);
    }
}

/// <summary>
/// One dropdown entry, pairing a column index with its display text, for example "(Not mapped)" at
/// -1.
/// </summary>
public class ColumnOption
{
    public int Index { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}
