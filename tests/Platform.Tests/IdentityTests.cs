/*
 * Tests the Origin Auth client and the merchant provisioning built on it. Each test starts a host
 * configured with a provisioning token and its expiry time. The tests check enrolment,
 * machine-client registration and read-back, idempotency-key replay and conflict, and how Origin
 * refusals are reported. They also check how the token's declared expiry is enforced. Provisioning
 * is driven by a merchant stored through the repository, and the test then confirms the resulting
 * enrolment at Origin.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Merchants;
using TorroZo.Biz.Slm;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Merchants;
using TorroZo.Services.Platform.Identity;

namespace Platform.Tests;

/// <summary>Origin Auth enrolment through the program's client, against the Origin Auth stand-in.</summary>
public class IdentityTests
{
    /// <summary>
    /// "+30" or "-5" is read as minutes from now and turned into a round-trip ("O") UTC timestamp.
    /// Any other value, including null, is passed to configuration as it stands, so null declares
    /// no expiry.
    /// </summary>
    private static IServiceProvider Start(string? expiresAtUtc = "+30")
        => PlatformTestHost.Start(("nexus:originAuth:provisioningToken", "operator-provisioning-token"),
            ("nexus:originAuth:provisioningTokenExpiresAtUtc",
                expiresAtUtc is ['+' or '-', ..] ? DateTime.UtcNow.AddMinutes(int.Parse(expiresAtUtc)).ToString("O") : expiresAtUtc));

    /// <summary>
    /// Reads a top-level JSON property from the raw response body; it requires a body to be
    /// present.
    /// </summary>
    private static string Field(OriginAuthResult result, string name) => JsonDocument.Parse(result.RawBody!).RootElement.GetProperty(name).ToString();

    [Fact]
    public async Task An_enrolment_gets_a_machine_client_and_reads_back_and_a_reused_key_replays_or_conflicts()
    {
        var origin = Start().GetRequiredService<IOriginAuthClient>();
        var request = new OriginEnrollmentRequest { ContactEmail = "ops@corner.test", ContactName = "Ann", Organisation = "Corner Shop" };

        var enrolment = await origin.EnrollAsync(request, "enrol-1");
        var id = Field(enrolment, "enrollment_id");
        var client = await origin.RegisterMachineClientAsync(id, new OriginMachineClientRequest { ClientName = "till", Scopes = ["orders:read"] }, "client-1");
        var read = await origin.GetEnrollmentAsync(id);

        // Both the enrolment and the client registration return 201 Created, and the enrolment
        // read back carries the organisation that was sent.
        Assert.Equal((HttpStatusCode.Created, HttpStatusCode.Created, "Corner Shop"), (enrolment.StatusCode, client.StatusCode, Field(read, "organisation")));
        Assert.Equal("till", JsonDocument.Parse(read.RawBody!).RootElement.GetProperty("clients")[0].GetProperty("client_name").GetString());
        // The same request under the same key replays the original enrolment id.
        Assert.Equal(id, Field(await origin.EnrollAsync(request, "enrol-1"), "enrollment_id"));
        // A different body under the same key is thrown as a conflict, not returned as a failed
        // result.
        await Assert.ThrowsAsync<IdempotencyKeyConflictException>(() =>
            origin.EnrollAsync(new OriginEnrollmentRequest { ContactEmail = "other@corner.test" }, "enrol-1"));
    }

    [Fact]
    public async Task Origin_refusals_come_back_as_failures_with_its_error_code()
    {
        var origin = Start().GetRequiredService<IOriginAuthClient>();

        var missing = await origin.GetEnrollmentAsync("no-such-enrolment");
        var invalid = await origin.EnrollAsync(new OriginEnrollmentRequest(), "enrol-2");

        // Origin's refusals come back as unsuccessful results with the status and error code set,
        // without throwing.
        Assert.Equal((false, HttpStatusCode.NotFound, "not_found"), (missing.IsSuccess, missing.StatusCode, missing.ErrorCode));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_request"), (invalid.StatusCode, invalid.ErrorCode));
        // A blank enrolment id is different: it is thrown as a TorroZoException with
        // INVALID_REQUEST.
        Assert.Equal("INVALID_REQUEST", (await Assert.ThrowsAsync<TorroZoException>(() =>
            origin.RegisterMachineClientAsync(" ", new OriginMachineClientRequest(), "k"))).ErrorCode);
    }

    /// <summary>
    /// A missing expiry and one five minutes in the past are both treated as expired. One 90
    /// minutes ahead exceeds the allowed hour.
    /// </summary>
    [Theory]
    [InlineData(null, "ORIGIN_AUTH_TOKEN_EXPIRED")]
    [InlineData("+90", "ORIGIN_AUTH_TOKEN_TTL_EXCEEDED")]
    [InlineData("-5", "ORIGIN_AUTH_TOKEN_EXPIRED")]
    public async Task The_provisioning_token_must_declare_an_expiry_within_the_hour(string? expiresAtUtc, string errorCode)
    {
        var origin = Start(expiresAtUtc).GetRequiredService<IOriginAuthClient>();

        // The expiry check is hit by a plain read, before any enrolment id matters.
        var refused = await Assert.ThrowsAsync<TorroZoException>(() => origin.GetEnrollmentAsync("any"));
        Assert.Equal(errorCode, refused.ErrorCode);
    }

    [Fact]
    public async Task A_merchant_is_provisioned_at_origin_once_per_key_and_within_its_sandbox_quota()
    {
        var services = Start();
        var merchants = services.GetRequiredService<IMerchantRepository>();
        var merchant = await merchants.CreateAsync(new Merchant { BusinessName = "Corner Shop", Email = "ops@corner.test" });
        var id = merchant.Id.ToString();
        var provisioning = services.GetRequiredService<IMerchantProvisioningService>();

        var first = await provisioning.ProvisionAsync(id, "prov-1");
        // The first provisioning runs in sandbox mode and is not a replay.
        Assert.Equal((true, SlmMode.Sandbox, false), (first.Success, first.Mode, first.Replayed));
        // Origin's enrolment holds the merchant's email as its contact email.
        Assert.Equal("ops@corner.test", Field(await services.GetRequiredService<IOriginAuthClient>().GetEnrollmentAsync(first.OriginTenantId!), "contact_email"));
        // The same key replays and returns the same Origin tenant id.
        Assert.Equal((true, first.OriginTenantId), ((await provisioning.ProvisionAsync(id, "prov-1")).Replayed, first.OriginTenantId));

        merchant.Email = "new@corner.test";
        await merchants.UpdateAsync(merchant);
        // Once the merchant's email has changed, the same key no longer matches and returns
        // IDEMPOTENCY_KEY_CONFLICT as an error, not an exception.
        Assert.Equal("IDEMPOTENCY_KEY_CONFLICT", (await provisioning.ProvisionAsync(id, "prov-1")).Error);
        Assert.True((await provisioning.ProvisionAsync(id, null)).Success);
        Assert.True((await provisioning.ProvisionAsync(id, "prov-3")).Success);
        // The provisions under prov-1, under no key and under prov-3 succeed, and the fourth
        // distinct provisioning exceeds the sandbox quota.
        Assert.Equal("SANDBOX_QUOTA_EXCEEDED", (await provisioning.ProvisionAsync(id, "prov-4")).Error);
        Assert.Equal("MERCHANT_NOT_FOUND", (await provisioning.ProvisionAsync(DbObjectId.NewId().ToString(), "prov-5")).Error);
    }
}
