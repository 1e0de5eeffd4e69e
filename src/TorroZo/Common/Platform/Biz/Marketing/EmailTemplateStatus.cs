namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Whether an e-mail template is in use.</summary>
public enum EmailTemplateStatus
{
    Draft,
    Active,
    Archived
}
