/*
 * Checks how audit events pick up caller context and how refusal details are hidden from tenants.
 * The first two tests write through IAuditService into PlatformDb, once with a simulated HTTP
 * request carrying tenant and user claims and once with none. The last test calls
 * AuditLogTenantView.Project directly on in-memory rows.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Platform.Biz.Audit;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Audit;

namespace Platform.Tests;

public class AuditTests
{
    [Fact]
    public async Task An_audit_event_is_recorded_with_the_callers_tenant_user_and_origin()
    {
        var services = PlatformTestHost.Start();
        // The claims "tenant_id" and "sub" are what the audit service is expected to read as
        // tenant and user.
        var request = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("tenant_id", "t1"), new Claim("sub", "u7")], "test"))
        };
        request.Connection.RemoteIpAddress = IPAddress.Parse("10.1.2.3");
        request.Request.Headers.UserAgent = "probe/1.0";
        // Placing the context on the accessor simulates an in-flight request; without it the event
        // would fall back to the system defaults checked below.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = request;

        await services.GetRequiredService<IAuditService>().LogAsync(
            "Merchants", "MerchantRead", "Merchant", "m1", "read", success: false, details: "outcome=NotFound");

        var row = (await services.GetRequiredService<PlatformDb>().GetQuery<AuditLog>().ToListAsync()).Single();
        Assert.Equal(("Merchants", "MerchantRead", "Merchant", "m1", "read"),
            (row.EventCategory, row.EventType, row.ResourceType, row.ResourceId, row.Action));
        // Region is expected to equal the tenant id, while the IP and user agent come from the
        // connection and request headers.
        Assert.Equal(("t1", "u7", "t1", "10.1.2.3", "probe/1.0"), (row.TenantId, row.UserId, row.Region, row.IpAddress, row.UserAgent));
        Assert.False(row.Success);
        Assert.Equal("outcome=NotFound", row.Details);
    }

    [Fact]
    public async Task Outside_a_request_the_event_is_recorded_as_system_and_anonymous()
    {
        var services = PlatformTestHost.Start();

        await services.GetRequiredService<IAuditService>().LogAsync("Jobs", "Sweep", "Queue", "q", "run");

        var row = (await services.GetRequiredService<PlatformDb>().GetQuery<AuditLog>().ToListAsync()).Single();
        // With no HttpContext, tenant, user, IP and user agent fall back to fixed placeholders,
        // and success defaults to true when not passed.
        Assert.Equal(("system", "anonymous", "unknown", "unknown"), (row.TenantId, row.UserId, row.IpAddress, row.UserAgent));
        Assert.True(row.Success);
    }

    [Fact]
    public void Refusal_outcomes_are_withheld_from_everyone_but_platform_operators()
    {
        var crossTenant = new AuditLog { Success = false, Details = "actorTenant=t1; targetTenant=t2; crossTenant=True; outcome=CrossTenantDenied", ErrorMessage = "belongs to tenant t2" };
        var invalid = new AuditLog { Success = false, Details = "validation failed" };
        var succeeded = new AuditLog { Success = true, Details = "outcome=CrossTenantDenied" };
        IReadOnlyList<AuditLog> rows = [crossTenant, invalid, succeeded];

        // Only failed rows whose details look like a refusal are rewritten; failures of other
        // kinds and successful rows pass through as the same instances.
        var shown = AuditLogTenantView.Project(rows, isPlatformOperator: false);

        // Operators get back the very list they passed in, unprojected.
        Assert.Same(rows, AuditLogTenantView.Project(rows, isPlatformOperator: true));
        Assert.Equal(("outcome=NotFound", "Request refused."), (shown[0].Details, shown[0].ErrorMessage));
        // The source row keeps its message, so the projection returns a changed copy rather than
        // editing the row.
        Assert.Equal("belongs to tenant t2", crossTenant.ErrorMessage);
        Assert.Same(invalid, shown[1]);
        Assert.Same(succeeded, shown[2]);
        // "outcome=NotFoundish" does not count as a refusal, so the outcome value must match
        // exactly and not just by prefix.
        Assert.False(AuditDenialDetails.LooksLikeRefusal("outcome=NotFoundish"));
    }
}
