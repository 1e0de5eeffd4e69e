// The platform's shared caching namespace, imported by Caching/RedisEnvConfigProvider+Internal.cs;
// it holds no type yet.
namespace TorroZo.Common.Platform.Caching
{
}
