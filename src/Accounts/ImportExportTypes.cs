using System.Collections.Generic;

namespace TorroZo.Services.Platform.Accounts;

#region Import-Related Types

/// <summary>
/// Represents a customer parsed from imported CSV data
/// </summary>
public class ImportedCustomer
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Email is nullable, while Id and Name default to empty strings rather than null.
    /// </summary>
    public string? Email { get; set; }
    public int RowNumber { get; set; }
}

/// <summary>
/// Represents the result of a bulk delete operation
/// </summary>
public class BulkDeleteResult
{
    public int TotalRequested { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// Errors starts as an empty list, so callers can add to it without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

#endregion
