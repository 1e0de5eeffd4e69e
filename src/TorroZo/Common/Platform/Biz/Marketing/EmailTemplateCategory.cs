namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>What an e-mail template is for.</summary>
public enum EmailTemplateCategory
{
    Newsletter,
    Promotional,
    Transactional
}
