namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>How an OeSterling account is funded.</summary>
public enum OeSterlingAccountType
{
    Prepaid,
    Credit
}
