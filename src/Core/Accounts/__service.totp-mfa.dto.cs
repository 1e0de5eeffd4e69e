/*
 * Result shapes returned by the TOTP service: setup output carrying the plaintext secret, otpauth
 * URI and backup codes, and validation output naming the matched method.
 */
using System.Collections.Generic;

namespace TorroZo.Services.Platform.Core.Accounts;

public class TotpSetupResult
{
    public bool Success { get; set; }
    public string Error { get; set; }
    public string SecretKey { get; set; }
    public string QrCodeUri { get; set; }
    public List<string> BackupCodes { get; set; }
}

public class TotpValidationResult
{
    public bool IsValid { get; set; }
    public string Error { get; set; }
    public string Method { get; set; } // "TOTP" or "BackupCode"
}
