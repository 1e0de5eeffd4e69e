using Microsoft.AspNetCore.DataProtection;

namespace TorroZo.Common.Platform.Biz.Security;

/// <summary>
/// Encrypts and decrypts stored secrets with ASP.NET Core data protection. Its keys live in memory
/// for as long as the program, as the data store does.
/// </summary>
public static class DataProtector
{
    private static readonly IDataProtector Protector =
        new EphemeralDataProtectionProvider().CreateProtector("TorroZo.Common.Platform.Biz.Security.DataProtector");

    public static string Protect(string plaintext) => Protector.Protect(plaintext);

    public static string Unprotect(string protectedText) => Protector.Unprotect(protectedText);
}
