namespace TorroZo.Biz.Slm;

/// <summary>Whether a provisioned merchant runs in the sandbox or live.</summary>
public enum SlmMode
{
    Sandbox,
    Live
}
