namespace TorroZo;

/// <summary>String checks the services call as extension methods.</summary>
public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);
}
