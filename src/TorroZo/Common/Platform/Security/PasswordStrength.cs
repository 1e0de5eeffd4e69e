namespace TorroZo.Common.Platform.Security;

/// <summary>How strong a password is judged, weakest first.</summary>
public enum PasswordStrength
{
    Weak,
    Moderate,
    Strong,
    VeryStrong
}
