namespace TorroZo.Biz.Slm;

/// <summary>A settings object that carries the SLM configuration.</summary>
public interface ISlmConfigProvider
{
    SlmConfig Slm { get; }
}

/// <summary>
/// The SLM configuration (nexus:slm): sandbox ceilings, the activation checklist and how long an
/// unverified lead stays visible.
/// </summary>
public class SlmConfig
{
    /// <summary>nexus:slm:sandbox:ceilings.</summary>
    public SlmSandboxCeilings Sandbox { get; set; } = new();

    /// <summary>nexus:slm:activation:checklist.</summary>
    public SlmActivationChecklist Activation { get; set; } = new();

    public int UnverifiedTtlDays { get; set; }
}

/// <summary>The sandbox ceilings; an undeclared ceiling reads as 0.</summary>
public class SlmSandboxCeilings
{
    public int MaxSandboxTenantsPerMerchant { get; set; }

    public int MaxMachineClients { get; set; }

    public int MaxProvisioningPerWindow { get; set; }

    public int RateBudgetPerMinute { get; set; }
}

/// <summary>The activation checklist, declared as configuration.</summary>
public class SlmActivationChecklist
{
    public SlmChecklistItem[] Items { get; set; } = [];
}

/// <summary>One activation checklist item.</summary>
public class SlmChecklistItem
{
    public string Id { get; set; } = string.Empty;
}
