namespace TorroZo.Common.Exceptions;

/// <summary>Thrown when the thing asked for does not exist.</summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
