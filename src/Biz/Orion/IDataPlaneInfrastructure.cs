/*
 * Exposes the columnar and search providers, and either one may be null.
 */
using TorroZo.Restme.Abstractions;

namespace TorroZo.Services.Platform.Biz.Orion;

public interface IDataPlaneInfrastructure
{
    IColumnarProvider? Columnar { get; }

    ISearchProvider? Search { get; }
}
