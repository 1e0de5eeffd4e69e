/*
 * Exercises the Apex merchant payment provisioning flow end to end through a test host, from
 * starting a setup through client calls to webhook ingestion. WithMerchantAsync gives each test a
 * host configured with the shared webhook signing secret and a freshly created merchant. Sign
 * produces signature headers with that same secret, so a webhook signed here verifies against the
 * host's configuration. Each test reads services from its own host, so repositories and stored
 * setups are not shared between tests, while the StubHosts.Apex token counter is read as a
 * before/after difference.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Apex;
using TorroZo.Biz.Merchants;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Apex;

namespace Platform.Tests;

public class ApexTests
{
    /// <summary>
    /// The host is configured with this value and Sign keys its HMAC with it, so the two must stay
    /// identical for signed webhooks to verify.
    /// </summary>
    private const string Secret = "whsec-test";

    private static async Task<(IServiceProvider Services, string MerchantId)> WithMerchantAsync(params (string, string?)[] overrides)
    {
        // Caller overrides are appended after the signing-secret entry, so a test can add Apex
        // settings without repeating the secret.
        var services = PlatformTestHost.Start([("torrozo:apex:webhookSigningSecret", Secret), .. overrides]);
        var merchant = await services.GetRequiredService<IMerchantRepository>().CreateAsync(new Merchant { BusinessName = "Corner Shop" });
        return (services, merchant.Id.ToString());
    }

    /// <summary>
    /// Builds a "t=&lt;unix seconds&gt;,v1=&lt;lowercase hex&gt;" header whose HMAC-SHA256 covers
    /// "&lt;t&gt;.&lt;payload&gt;"; for example at=1000 signs "1000.{...}" and yields
    /// "t=1000,v1=…". Leaving at null stamps the current time.
    /// </summary>
    private static string Sign(string payload, long? at = null)
    {
        var t = at ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return $"t={t},v1={Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes($"{t}.{payload}")))}";
    }

    [Fact]
    public async Task Payment_setup_is_submitted_to_Apex_polled_until_active_and_looked_up()
    {
        var (services, merchantId) = await WithMerchantAsync();
        var provisioning = services.GetRequiredService<MerchantPaymentProvisioningService>();

        var setup = (await provisioning.StartAsync(merchantId, true, "2024-05", "caller-key"))!;
        Assert.Equal(MerchantProvisioningState.Provisioning, setup.State);
        Assert.StartsWith("req_", setup.ProvisioningRequestId);
        Assert.StartsWith("apx_m_", setup.ApexMerchantId);
        // A second start for the same merchant, even with no terms version or key, returns the
        // existing setup's Id rather than creating another.
        Assert.Equal(setup.Id, (await provisioning.StartAsync(merchantId, true, null, null))!.Id);
        // Starting records a cross-reference from the merchant to the Apex merchant id with status
        // Matched; a later webhook raises it to Confirmed.
        var xref = (await services.GetRequiredService<IApexXrefRepository>().GetByNexusEntityAsync(ApexXrefEntityKind.Merchant, merchantId))!;
        Assert.Equal((setup.ApexMerchantId, ApexXrefCorrelationStatus.Matched), (xref.ApexEntityId, xref.CorrelationStatus));

        // The two polls must stay in this order: the test expects the first status read to still
        // report Provisioning and the second to report Active and terminal.
        Assert.Equal(MerchantProvisioningState.Provisioning, (await provisioning.GetStatusAsync(setup.Id.ToString()))!.State);
        var active = (await provisioning.GetStatusAsync(setup.Id.ToString()))!;
        Assert.Equal((MerchantProvisioningState.Active, true), (active.State, active.Terminal));

        var lookup = await provisioning.LookupLatestAsync(merchantId);
        Assert.Equal((true, MerchantProvisioningState.Active), (lookup.MerchantFound, lookup.Setup!.State));
        // An unknown merchant gives a lookup equal to (false, null), so callers can tell "no
        // merchant" from "merchant without a setup".
        Assert.Equal(new MerchantPaymentSetupLookup(false, null), await provisioning.LookupLatestAsync(DbObjectId.NewId().ToString()));
        Assert.Null(await provisioning.GetLatestByMerchantAsync(DbObjectId.NewId().ToString()));
    }

    [Fact]
    public async Task A_start_without_terms_a_blank_or_an_unknown_merchant_is_refused_before_a_setup_is_stored()
    {
        var (services, merchantId) = await WithMerchantAsync();
        var provisioning = services.GetRequiredService<MerchantPaymentProvisioningService>();

        // Each refusal happens before storage: missing terms throws TermsNotAcceptedException, a
        // blank id throws ArgumentException, and an unknown merchant returns null.
        await Assert.ThrowsAsync<TermsNotAcceptedException>(() => provisioning.StartAsync(merchantId, false, "2024-05", null));
        await Assert.ThrowsAsync<ArgumentException>(() => provisioning.StartAsync(" ", true, null, null));
        Assert.Null(await provisioning.StartAsync(DbObjectId.NewId().ToString(), true, null, null));
        // Confirms the refused terms call left nothing stored for the real merchant.
        Assert.Null((await provisioning.LookupLatestAsync(merchantId)).Setup);
    }

    [Fact]
    public async Task With_Apex_not_configured_a_setup_is_queued_and_the_resume_run_submits_queued_setups()
    {
        // With Apex disabled the setup stays Pending, is flagged for resume and carries no
        // provisioning request id, because nothing was submitted.
        var (unconfigured, merchantId) = await WithMerchantAsync(("torrozo:apex:enabled", "false"));
        var queued = (await unconfigured.GetRequiredService<MerchantPaymentProvisioningService>().StartAsync(merchantId, true, null, null))!;
        Assert.Equal((MerchantProvisioningState.Pending, true, null), (queued.State, queued.QueuedForResume, queued.ProvisioningRequestId));

        // A second, configured host is needed so ResumePendingAsync can submit; setups are written
        // straight to its repository to control their flags and timestamps.
        var (services, otherMerchantId) = await WithMerchantAsync();
        var setups = services.GetRequiredService<IMerchantPaymentSetupRepository>();
        var waiting = (await setups.CreateAsync(new MerchantPaymentSetupRequest
        {
            MerchantId = otherMerchantId, TermsAccepted = true, QueuedForResume = true, CreatedOnUtc = DateTime.UtcNow.AddMinutes(-10)
        }))!;
        // This setup sets no CreatedOnUtc and names a merchant id that was never created.
        var fresh = await setups.CreateAsync(new MerchantPaymentSetupRequest { MerchantId = "m-fresh", TermsAccepted = true, QueuedForResume = true });

        // Exactly one setup is submitted: the older one moves to Provisioning with its resume flag
        // cleared, while the fresh one stays Pending.
        Assert.Equal(1, await services.GetRequiredService<MerchantPaymentProvisioningService>().ResumePendingAsync());
        var resumed = (await setups.GetByIdAsync(waiting.Id.ToString()))!;
        Assert.Equal((MerchantProvisioningState.Provisioning, false), (resumed.State, resumed.QueuedForResume));
        Assert.Equal(MerchantProvisioningState.Pending, (await setups.GetByIdAsync(fresh!.Id.ToString()))!.State);
    }

    [Fact]
    public async Task The_Apex_client_reuses_its_token_submits_replays_and_polls()
    {
        // A host with default settings is expected to report IsConfigured and accept calls.
        var client = PlatformTestHost.Start().GetRequiredService<IApexM2MClient>();
        var request = new ApexMerchantProvisioningRequest { ExternalId = "m-client", Metadata = new() { ["terms_version"] = "v1" } };
        var tokensBefore = StubHosts.Apex.TokensIssued;

        var accepted = await client.SubmitMerchantProvisioningAsync(request, "m-client:1");
        // Reusing the idempotency key "m-client:1" makes the second submit report Replayed with
        // the first call's RequestId instead of creating a new request.
        var replayed = await client.SubmitMerchantProvisioningAsync(request, "m-client:1");
        // Polls the StatusUrl returned by the accepted submit; the status names the merchant by
        // the accepted response's LocalId.
        var status = await client.GetProvisioningStatusAsync(accepted.Response!.StatusUrl!);

        Assert.True(client.IsConfigured);
        Assert.Equal((ApexM2MCallOutcome.Accepted, 202), (accepted.Outcome, accepted.StatusCode));
        Assert.Equal((ApexM2MCallOutcome.Replayed, accepted.Response.RequestId), (replayed.Outcome, replayed.Response!.RequestId));
        Assert.Equal((ApexM2MCallOutcome.Ok, "provisioning", accepted.Response.LocalId),
            (status.Outcome, status.Response!.State, status.Response.MerchantId));
        // Two submits and one poll cost a single token, so the client must reuse its cached token
        // across calls.
        Assert.Equal(1, StubHosts.Apex.TokensIssued - tokensBefore);
    }

    [Theory]
    [InlineData("unreachable")]
    [InlineData("wrong secret")]
    [InlineData("https only")]
    public async Task An_unreachable_or_refusing_Apex_gives_Unavailable_without_a_throw(string fault)
    {
        // Binding to port 0 lets the OS pick a free port; stopping the listener right away leaves
        // a URL on which connections are refused.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        (string, string?)[] overrides = fault switch
        {
            "unreachable" => [("torrozo:apex:baseUrl", closed), ("torrozo:apex:tokenEndpoint", closed + "token")],
            "wrong secret" => [("torrozo:apex:clientSecret", "not-the-secret")],
            _ => [("torrozo:apex:allowInsecureHttp", "false")]
        };
        var client = PlatformTestHost.Start(overrides).GetRequiredService<IApexM2MClient>();

        var result = await client.SubmitMerchantProvisioningAsync(new ApexMerchantProvisioningRequest { ExternalId = "m1" }, "m1:1");

        // Every fault is reported as Unavailable with no response body rather than as a thrown
        // exception.
        Assert.Equal((ApexM2MCallOutcome.Unavailable, null), (result.Outcome, result.Response));
    }

    [Fact]
    public async Task A_status_url_off_the_configured_Apex_origin_is_refused_before_any_call()
    {
        var client = PlatformTestHost.Start().GetRequiredService<IApexM2MClient>();

        // The URL's origin differs from the configured Apex base URL, so the client returns Failed
        // with a problem text and makes no request.
        var result = await client.GetProvisioningStatusAsync("http://169.254.169.254/latest/meta-data");

        Assert.Equal(ApexM2MCallOutcome.Failed, result.Outcome);
        Assert.Contains("not a configured Apex origin", result.Problem);
    }

    [Fact]
    public async Task A_signed_webhook_is_applied_to_the_setup_and_its_redelivery_is_reported_as_a_duplicate()
    {
        var (services, merchantId) = await WithMerchantAsync();
        var setup = (await services.GetRequiredService<MerchantPaymentProvisioningService>().StartAsync(merchantId, true, null, null))!;
        var webhooks = services.GetRequiredService<ApexWebhookIngestionService>();
        // The triple-dollar raw string keeps JSON braces literal and uses triple braces for
        // interpolation, so the payload carries the real merchant and Apex ids.
        var payload = $$$"""{"eventType":"merchant.provisioned","data":{"nexus_merchant_id":"{{{merchantId}}}","apex_merchant_id":"{{{setup.ApexMerchantId}}}"}}""";

        var applied = await webhooks.IngestAsync(payload, Sign(payload), "evt-1", "merchant.provisioned");
        // Same delivery id and identical payload: the redelivery is reported as Duplicate, not
        // applied twice.
        var redelivered = await webhooks.IngestAsync(payload, Sign(payload), "evt-1", "merchant.provisioned");

        Assert.Equal((true, false, false), (applied.Accepted, applied.Duplicate, applied.DeadLettered));
        Assert.True(redelivered.Duplicate);
        var stored = (await services.GetRequiredService<IMerchantPaymentSetupRepository>().GetByIdAsync(setup.Id.ToString()))!;
        Assert.Equal((MerchantProvisioningState.Active, true), (stored.State, stored.Terminal));
        var xref = await services.GetRequiredService<IApexXrefRepository>().GetByApexEntityAsync(ApexXrefEntityKind.Merchant, setup.ApexMerchantId!);
        // Applying the provisioned event raises the cross-reference from Matched to Confirmed.
        Assert.Equal(ApexXrefCorrelationStatus.Confirmed, xref!.CorrelationStatus);
    }

    [Theory]
    [InlineData(null, 0)]
    [InlineData(Secret + "-other", 0)]
    [InlineData(Secret, -600)]
    public async Task A_webhook_without_a_secret_with_a_bad_signature_or_outside_the_replay_window_is_rejected(string? secret, int ageSeconds)
    {
        // A null value configures no signing secret, covering the first InlineData case.
        var webhooks = PlatformTestHost.Start(("torrozo:apex:webhookSigningSecret", secret))
            .GetRequiredService<ApexWebhookIngestionService>();
        const string payload = """{"eventType":"merchant.updated","data":{"apex_merchant_id":"apx_m_1"}}""";
        // With ageSeconds -600 the timestamp is ten minutes old, which the test expects to fall
        // outside the accepted replay window; the other cases sign with the current time.
        var signature = Sign(payload, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ageSeconds);

        await Assert.ThrowsAsync<WebhookRejectedException>(() => webhooks.IngestAsync(payload, signature, "evt-2", "merchant.updated"));
        // Rejected deliveries throw and are not dead-lettered, unlike deliveries that verify but
        // cannot be applied.
        Assert.Empty(await webhooks.ListDeadLettersAsync(10));
    }

    [Fact]
    public async Task A_webhook_that_cannot_be_applied_or_reuses_a_delivery_id_is_dead_lettered_and_listed()
    {
        var (services, _) = await WithMerchantAsync();
        var webhooks = services.GetRequiredService<ApexWebhookIngestionService>();
        const string unknown = """{"eventType":"merchant.updated","data":{"apex_merchant_id":"apx_m_unknown"}}""";
        const string changed = """{"eventType":"merchant.updated","data":{"apex_merchant_id":"apx_m_other"}}""";

        // "apx_m_unknown" matches no cross-reference, so the verified event cannot be applied and
        // is dead-lettered.
        var parked = await webhooks.IngestAsync(unknown, Sign(unknown), "evt-3", "merchant.updated");
        // Reusing "evt-3" with a different payload is dead-lettered rather than treated as a
        // duplicate, which differs from the identical redelivery in the earlier test.
        var reused = await webhooks.IngestAsync(changed, Sign(changed), "evt-3", "merchant.updated");

        Assert.True(parked.DeadLettered && reused.DeadLettered);
        var letters = await webhooks.ListDeadLettersAsync(10);
        // Ordinal sorting puts "apx_m_other" before "apx_m_unknown" because 'o' precedes 'u',
        // which fixes the expected order of changed, then unknown.
        Assert.Equal([changed, unknown], letters.Select(l => l.Payload).Order(StringComparer.Ordinal));
        Assert.All(letters, l => Assert.Equal(("evt-3", "merchant.updated"), (l.DeliveryId, l.EventType)));
    }
}
