/*
 * Holds countries, currencies and languages together with a UTC timestamp; the lists start empty
 * rather than null.
 */
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Services.Platform.Directory;

public class DirectoryData
{
    public DateTime LastUpdatedUtc { get; set; }

    public List<Country> Countries { get; set; } = [];
    public List<Currency> Currencies { get; set; } = [];
    public List<Language> Languages { get; set; } = [];
}
