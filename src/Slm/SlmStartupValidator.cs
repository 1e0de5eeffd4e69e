/*
 * Runs once at host start and checks the sandbox ceilings, the activation checklist and the
 * unverified-lead TTL of the SLM configuration; if any rule fails it throws, so the host does not
 * finish starting. StartAsync gets the config through GetSlmConfig, which needs the injected
 * IAppConfig to also implement ISlmConfigProvider. It then collects every message from the static
 * Validate into one list. All failures are reported together in one log entry and one exception
 * rather than stopping at the first, and a passing config is logged with its key values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Slm;

using TorroZo.Biz.Slm;
using TorroZo.Common.Infrastructure;

/// <summary>
/// <see cref="IHostedService"/> implementing doc 21 A.4 / doc 20 §3 fail-closed
/// startup config validation.
///
/// <para>At host startup it reads the Nexus <see cref="SlmConfig"/> and VALIDATES it; any missing
/// or invalid value throws an <see cref="InvalidOperationException"/> at host startup, refusing to
/// start. This is fail-closed for BOTH missing AND invalid ceilings, so startup cannot start
/// half-configured then fail later at runtime.</para>
///
/// <para>Validation rules:</para>
/// <list type="bullet">
///   <item><c>sandbox.ceilings.*</c> must be declared and positive
///     ({MaxSandboxTenantsPerMerchant, MaxMachineClients, MaxProvisioningPerWindow, RateBudgetPerMinute}).</item>
///   <item><c>maxMachineClients</c> must not exceed the doc-20 ceiling of 3.</item>
///   <item><c>activation.checklist</c> (checklist-as-config, doc 21 §A.5) must be declared and
///     non-empty.</item>
///   <item><c>unverifiedTtlDays</c> must be positive, and must not exceed the hard 30-day fail-closed
///     maximum regardless of config (doc 20 §3 / doc 15e §7).</item>
/// </list>
/// </summary>
public sealed class SlmStartupValidator : IHostedService
{
    /// <summary>Doc 20 §3 / doc 15e §7 — unverified-lead visibility window. HARD fail-closed max.</summary>
    public const int UnverifiedTtlHardMaxDays = 30;

    private readonly IAppConfig _appConfig;
    private readonly ILogger<SlmStartupValidator> _logger;

    public SlmStartupValidator(IAppConfig appConfig, ILogger<SlmStartupValidator> logger)
    {
        _appConfig = appConfig;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var slm = GetSlmConfig(_appConfig);
        // ToList runs the lazy iterator once, so the count and the joined detail see the same
        // messages.
        var errors = Validate(slm).ToList();

        if (errors.Count > 0)
        {
            // Messages are joined with spaces and each ends in a full stop, so the detail reads as
            // sentences; for example, a TTL of 0 plus an empty checklist gives two sentences.
            var detail = string.Join(" ", errors);
            _logger.LogCritical(
                "[SlmStartupValidator] SLM configuration invalid: {Detail}", detail);
            // Fail closed — refuse to start. Roll back, no partial outbound contact (doc 21 A.4).
            throw new InvalidOperationException(
                "[SlmStartupValidator] Nexus SLM configuration failed fail-closed validation: "
                + detail + " Declare ceilings + checklist under "
                + "Nexus:Slm (config keys: nexus:slm:sandbox:ceilings:*, "
                + "nexus:slm:activation:checklist). Startup is refused — doc 20 §3.");
        }

        _logger.LogInformation(
            "[SlmStartupValidator] SLM config valid: sandboxTenants/merchant={Tenants}, " +
            "machineClients={Clients}, provisioning/window={Window}, checklist items={Checklist}, " +
            "unverifiedTtl={Ttl}d",
            slm.Sandbox.MaxSandboxTenantsPerMerchant, slm.Sandbox.MaxMachineClients,
            slm.Sandbox.MaxProvisioningPerWindow, slm.Activation.Items.Length, slm.UnverifiedTtlDays);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to undo on shutdown; the validator holds no resources.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Fail-closed validation of the Nexus SLM config. Returns one error string per violation;
    /// empty when the config is fully and safely declared.
    /// </summary>
    public static IEnumerable<string> Validate(SlmConfig slm)
    {
        // Each rule is checked on its own, so one config can yield several messages, but the two
        // maxMachineClients rules never both fire: 0 gives only the positive message, 5 gives only
        // the ceiling-of-3 message, and 1 to 3 pass.
        if (slm.Sandbox.MaxSandboxTenantsPerMerchant <= 0)
            yield return "nexus:slm:sandbox:ceilings:maxSandboxTenantsPerMerchant must be positive.";
        if (slm.Sandbox.MaxMachineClients <= 0)
            yield return "nexus:slm:sandbox:ceilings:maxMachineClients must be positive.";
        if (slm.Sandbox.MaxProvisioningPerWindow <= 0)
            yield return "nexus:slm:sandbox:ceilings:maxProvisioningPerWindow must be positive.";
        if (slm.Sandbox.RateBudgetPerMinute <= 0)
            yield return "nexus:slm:sandbox:ceilings:rateBudgetPerMinute must be positive.";

        if (slm.Sandbox.MaxMachineClients > 3)
            yield return "nexus:slm:sandbox:ceilings:maxMachineClients must not exceed the doc-20 ceiling of 3.";

        // An empty checklist fails here; the id check below then adds nothing, because Any over no
        // items is false.
        if (slm.Activation.Items.Length == 0)
            yield return "nexus:slm:activation:checklist must declare at least one checklist item (checklist-as-config).";
        if (slm.Activation.Items.Any(i => string.IsNullOrWhiteSpace(i.Id)))
            yield return "nexus:slm:activation:checklist items must each declare a non-empty id.";

        // The two TTL rules bound it to 1..30 days inclusive: 30 passes, 31 gives only the
        // hard-max message, and a negative value gives only the positive message.
        if (slm.UnverifiedTtlDays <= 0)
            yield return "nexus:slm:unverifiedTtlDays must be positive.";
        if (slm.UnverifiedTtlDays > UnverifiedTtlHardMaxDays)
            yield return $"nexus:slm:unverifiedTtlDays must not exceed {UnverifiedTtlHardMaxDays} days (hard max, fail-closed).";
    }

    private static SlmConfig GetSlmConfig(IAppConfig appConfig)
    {
        // A config type without the provider interface is refused before any rule runs, so startup
        // fails even when the values themselves would have been valid.
        if (appConfig is ISlmConfigProvider withSlm)
            return withSlm.Slm;
        throw new InvalidOperationException(
            "IAppConfig does not expose the Nexus SLM configuration (ISlmConfigProvider); " +
            "fail-closed validation cannot proceed.");
    }
}
