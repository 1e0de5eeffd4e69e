namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One page of e-mail templates, with how many match in all.</summary>
public class PagedEmailTemplateResult
{
    public List<EmailTemplateSummary> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
