using TorroZo.Restme;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>The data-plane providers: the Restme host's default columnar and search providers.</summary>
public class DataPlaneInfrastructure(IRestme restme) : IDataPlaneInfrastructure, ISingletonService
{
    public IColumnarProvider? Columnar => restme.GetProvider<IColumnarProvider>("default");

    public ISearchProvider? Search => restme.GetProvider<ISearchProvider>("default");
}
