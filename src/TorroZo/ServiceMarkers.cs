namespace TorroZo;

/// <summary>Marks a class that the platform registers with one instance per request scope.</summary>
public interface IScopedService
{
}

/// <summary>Marks a class that the platform registers with one instance for the whole program.</summary>
public interface ISingletonService
{
}

/// <summary>Marks a class of the platform's service layer; it is registered per request scope.</summary>
public interface IOEliteService
{
}
