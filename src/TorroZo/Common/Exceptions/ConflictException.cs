namespace TorroZo.Common.Exceptions;

/// <summary>A change refused because it clashes with what is stored (e.g. an email already taken).</summary>
public class ConflictException : Exception
{
    public ConflictException(string message) : base(message)
    {
    }
}
