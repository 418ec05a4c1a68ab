namespace Perceptron.Models.Documentation;

/// <summary>
/// Represents a file or folder in Google Drive
/// </summary>
public class DriveFileInfo
{
    /// <summary>
    /// Google Drive file/folder ID
    /// </summary>
    public string Id { get; set; } = string.Empty;
    
    /// <summary>
    /// Display name
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// MIME type (e.g., "application/vnd.google-apps.folder" or "application/vnd.google-apps.spreadsheet")
    /// </summary>
    public string MimeType { get; set; } = string.Empty;
    
    /// <summary>
    /// True if this is a folder
    /// </summary>
    public bool IsFolder => MimeType == "application/vnd.google-apps.folder";
    
    /// <summary>
    /// True if this is a Google Sheets spreadsheet
    /// </summary>
    public bool IsSpreadsheet => MimeType == "application/vnd.google-apps.spreadsheet";
    
    /// <summary>
    /// Parent folder ID (for hierarchy navigation)
    /// </summary>
    public string? ParentId { get; set; }
    
    /// <summary>
    /// Last modified date
    /// </summary>
    public DateTime? ModifiedTime { get; set; }
    
    /// <summary>
    /// Icon to display (folder or sheet)
    /// </summary>
    public string Icon => IsFolder ? "📁" : IsSpreadsheet ? "📊" : "📄";
}
