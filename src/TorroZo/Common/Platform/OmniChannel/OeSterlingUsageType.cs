namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>What an OeSterling usage event charges for.</summary>
public enum OeSterlingUsageType
{
    ApiCall,
    Storage,
    Transaction,
    Messaging
}
