namespace TorroZo.Biz.Apex;

/// <summary>
/// Settings of the Apex M2M integration (section <c>torrozo:apex</c>): where Apex answers, the client
/// credentials, the provisioning path and the webhook signing rules.
/// </summary>
public class ApexIntegrationOptions
{
    public bool Enabled { get; set; }

    public string? BaseUrl { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    /// <summary>Absolute token URL; when blank, <c>/api/v1/auth/token</c> on the base URL's host.</summary>
    public string? TokenEndpoint { get; set; }

    public string[] Scopes { get; set; } = [];

    public string? Audience { get; set; }

    public int RequestTimeoutSeconds { get; set; } = 30;

    /// <summary>Path of the provisioning submission, relative to <see cref="BaseUrl"/>.</summary>
    public string? MerchantProvisioningPath { get; set; }

    /// <summary>Lets the outbound URL policy accept plain http (a stand-in on this machine); https otherwise.</summary>
    public bool AllowInsecureHttp { get; set; }

    public string? WebhookSigningSecret { get; set; }

    public int WebhookReplayWindowSeconds { get; set; } = 300;

    public int WebhookIdempotencyTtlHours { get; set; } = 24;
}
