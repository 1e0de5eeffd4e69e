namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>A page of OeSterling accounts.</summary>
public class OeSterlingAccountCollection : BaseEntityCollection<OeSterlingAccount>
{
}
