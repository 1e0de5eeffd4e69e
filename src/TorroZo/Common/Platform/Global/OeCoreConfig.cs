namespace TorroZo.Common.Platform.Global;

/// <summary>Fixed platform presets.</summary>
public static class OeCoreConfig
{
    public static class Presets
    {
        public static class Platform
        {
            /// <summary>The platform's own accounts; the first is TorroZo's, whose contacts are platform staff.</summary>
            public static readonly IReadOnlyList<DbObjectId> PredefinedPlatformAccountIds = [new DbObjectId("5f0000000000000000000001")];
        }
    }
}
