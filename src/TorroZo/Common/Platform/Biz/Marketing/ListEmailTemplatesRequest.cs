namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>
/// Which templates to list: by category, status, a term in the name or subject, any of the tags;
/// sorted by "created_desc" (the default), "created_asc", "name_asc", "name_desc" or "updated_desc".
/// </summary>
public class ListEmailTemplatesRequest
{
    public EmailTemplateCategory? Category { get; set; }
    public EmailTemplateStatus? Status { get; set; }
    public string? SearchTerm { get; set; }
    public List<string>? Tags { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? SortBy { get; set; }
}
