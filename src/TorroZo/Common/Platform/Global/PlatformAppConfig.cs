using TorroZo.Biz.Slm;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Platform.Global;

/// <summary>
/// The platform's settings: the shared ones and the SLM configuration (nexus:slm).
/// </summary>
public class PlatformAppConfig : BaseAppConfig, ISlmConfigProvider
{
    public SlmConfig Slm { get; set; } = new();
}
