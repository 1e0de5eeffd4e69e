using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform;

/// <summary>
/// The platform's document database; one instance holds the data for the whole program.
/// </summary>
public partial class PlatformDb : MongoDbCentre, ISingletonService
{
}
