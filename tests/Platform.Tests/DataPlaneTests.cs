/*
 * Tests the analytics event path: an event is published, then read back from the columnar event
 * store, and tenant and scope rules decide whether it is taken. Start builds a test host and runs
 * only the data-plane schema start-up services, so the table exists before any publish. It then
 * installs an HttpContext whose user carries the given claims, and the ingestion path reads tenant
 * and scope from those claims. Event builds a complete event for tenant t1, and each test changes
 * one field of it. The last test calls the static DDL builder and string escaper directly, without
 * a host.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo;
using TorroZo.Services.Platform.Biz.Orion;
using TorroZo.Services.Platform.Biz.Orion.Contracts;

namespace Platform.Tests;

public class DataPlaneTests
{
    /// <summary>The platform after its start-up work, called by a request with the given claims.</summary>
    private static IServiceProvider Start(params Claim[] claims)
    {
        // The count assertions below rely on each call giving a fresh host whose store starts
        // empty.
        var services = PlatformTestHost.Start();
        // Start is synchronous, so each start-up task is blocked on in turn. Other hosted services
        // are never started here.
        foreach (var startup in services.GetServices<IHostedService>().OfType<DataPlaneSchemaStartup>())
            startup.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        // The identity is given the authentication type "test", and a non-empty type makes
        // ClaimsIdentity report itself as authenticated.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "test")) };
        return services;
    }

    /// <summary>
    /// The defaults make an event that passes every check. The payload is an anonymous object, and
    /// the first test expects it to be stored as camel-cased JSON.
    /// </summary>
    private static NexusDataPlaneEvent Event(string eventId = "e1", string eventType = DataPlaneEventTypes.OrderPlaced,
        string tenantId = "t1") => new()
    {
        EventId = eventId, EventType = eventType, TenantId = tenantId, OccurredAtUtc = DateTime.UtcNow,
        Payload = new { OrderId = "o1" }
    };

    [Fact]
    public async Task An_event_of_the_current_tenant_is_ingested_into_the_columnar_table()
    {
        var services = Start(new Claim("tenant_id", "t1"));

        // The id is passed with spaces around it, and the store is later searched for "e1", so the
        // test expects ingestion to trim the id.
        await services.GetRequiredService<IDataPlaneEventPublisher>().PublishAsync(Event(eventId: " e1 "));

        var store = services.GetRequiredService<IDataPlaneEventStore>();
        var row = await store.GetByEventIdAsync("t1", "e1");
        // When the event sets no schema version or correlation id, the stored row has "1.0" and an
        // empty string for them. The payload property name is camel-cased.
        Assert.Equal(("order.placed", "1.0", "", """{"orderId":"o1"}"""), (row!.EventType, row.SchemaVersion, row.CorrelationId, row.PayloadJson));
        Assert.Equal(1, await store.CountAsync());
        // Rows are keyed by tenant as well as event id, so the same id under t2 finds nothing.
        Assert.Null(await store.GetByEventIdAsync("t2", "e1"));
    }

    /// <summary>
    /// The rows cover blank id, type and tenant, each refused with 400 whoever calls. A caller
    /// whose tenant claim is t1 gets 403 TENANT_MISMATCH for a t2 event even with system scope. A
    /// caller without a tenant claim needs "system" in its scope claim, and with it the t2 event is
    /// accepted (status 0).
    /// </summary>
    [Theory]
    [InlineData("", "order.placed", "t1", "t1", null, 400, "INVALID_REQUEST")]
    [InlineData("e1", " ", "t1", "t1", null, 400, "INVALID_REQUEST")]
    [InlineData("e1", "order.placed", " ", "t1", null, 400, "INVALID_REQUEST")]
    [InlineData("e1", "order.placed", "t2", "t1", "system", 403, "TENANT_MISMATCH")]
    [InlineData("e1", "order.placed", "t2", null, "read write", 403, "SYSTEM_SCOPE_REQUIRED")]
    [InlineData("e1", "order.placed", "t2", null, "system", 0, null)]
    public async Task Events_are_refused_unless_complete_and_bound_to_the_callers_tenant_or_system_scope(
        string eventId, string eventType, string tenantId, string? callerTenant, string? scope, int status, string? code)
    {
        // Null values are dropped, so a row with a null caller tenant or scope sends no such claim
        // at all, rather than an empty one.
        var claims = new[] { ("tenant_id", callerTenant), ("scope", scope) }.Where(c => c.Item2 != null)
            .Select(c => new Claim(c.Item1, c.Item2!)).ToArray();
        var services = Start(claims);
        var ingestion = services.GetRequiredService<IAnalyticsEventIngestionService>();

        var refused = await Record.ExceptionAsync(() => ingestion.PublishAsync(Event(eventId, eventType, tenantId)));

        // A missing exception maps to (0, null), so an accepted row compares equal. Any other
        // exception type also maps there, and the count check below then catches it.
        Assert.Equal((status, code), refused is TorroZoException e ? (e.StatusCode, e.ErrorCode) : (0, null));
        // A refused event must leave the store empty. An accepted one must be stored exactly once.
        Assert.Equal(status == 0 ? 1 : 0, await services.GetRequiredService<IDataPlaneEventStore>().CountAsync());
    }

    [Fact]
    public async Task Without_an_analytics_table_setting_no_event_is_taken()
    {
        // The host is started with the analytics table setting overridden to an empty value, and
        // Start is not used.
        var services = PlatformTestHost.Start(("nexus:dataPlane:analyticsTable", ""));

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => services.GetRequiredService<IAnalyticsEventIngestionService>().PublishAsync(Event()));
    }

    [Fact]
    public void The_table_ddl_takes_only_safe_identifiers_and_a_ttl_for_positive_retention()
    {
        // A name beginning with an underscore is accepted. A retention of 90 adds a TTL line of 90
        // days after the ordering clause. Line endings are normalised so the check does not depend
        // on the platform.
        Assert.EndsWith("ORDER BY (TenantId, EventId)\nTTL OccurredAtUtc + INTERVAL 90 DAY",
            DataPlaneSchema.BuildAnalyticsTableDdl("_events1", 90).ReplaceLineEndings("\n"));
        // A retention of zero gives no TTL line.
        Assert.EndsWith("ORDER BY (TenantId, EventId)", DataPlaneSchema.BuildAnalyticsTableDdl("events", 0));
        // Each of these names is refused with status 400: an empty name, a leading digit, a hyphen
        // and a semicolon.
        foreach (var bad in new[] { "", "1events", "ev-ents", "events;DROP" })
            Assert.Equal(400, Assert.Throws<TorroZoException>(() => DataPlaneSchema.BuildAnalyticsTableDdl(bad, 0)).StatusCode);
        // Both the single quote and the backslash get a backslash put before them.
        Assert.Equal(@"a\'b\\c", DataPlaneSchema.EscapeString(@"a'b\c"));
    }
}
