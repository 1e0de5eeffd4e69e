/*
 * Stand-in for the Restme data-access framework (not available here): the provider registry. Each
 * provider is registered under a name, and GetProvider<T>(name) hands back the one of that name
 * that is a T, or null when there is none.
 */
namespace TorroZo.Restme;

/// <summary>
/// Hands out the named providers (cache, queue) of one Restme host.
/// </summary>
public interface IRestme
{
    T? GetProvider<T>(string name) where T : class;
}

/// <summary>
/// A fixed set of named providers; one name may carry several providers of different kinds.
/// </summary>
public sealed class RestmeProviders : IRestme
{
    private readonly IReadOnlyList<(string Name, object Provider)> _providers;

    public RestmeProviders(params (string Name, object Provider)[] providers)
    {
        _providers = providers;
    }

    public T? GetProvider<T>(string name) where T : class
        => _providers.Where(p => p.Name == name).Select(p => p.Provider).OfType<T>().FirstOrDefault();
}
