/*
 * Runs the built service as a child process and checks its startup log: a healthy run on loopback,
 * and a refusal when an environment override breaks an SLM rule. It also changes the shipped SLM
 * settings in-process and checks that SlmStartupValidator reports every broken rule, in order.
 */
using System.Diagnostics;
using TorroZo.Biz.Slm;
using TorroZo.Services.Platform.Slm;

namespace Platform.Tests;

public class StartTests
{
    /// <summary>Runs the built program with the shipped settings until the line, or until it exits.</summary>
    private static async Task<(string Output, bool Exited)> RunProgramUntilAsync(string line, params (string, string)[] environment)
    {
        // Runs the service assembly from the test output directory, so the settings files deployed
        // there are the ones used.
        var start = new ProcessStartInfo("dotnet", "TorroZo.Services.Platform.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var (name, value) in environment)
            start.Environment[name] = value;
        using var program = Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        // Completed by the first output line that contains the awaited text. TrySetResult is used
        // because later matching lines may arrive after it is already set.
        var seen = new TaskCompletionSource();
        DataReceivedEventHandler collect = (_, e) =>
        {
            // Stdout and stderr handlers can run at the same time, so appends are serialised on
            // the builder.
            lock (output) output.AppendLine(e.Data);
            if (e.Data?.Contains(line) == true) seen.TrySetResult();
        };
        program.OutputDataReceived += collect;
        program.ErrorDataReceived += collect;
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        // Waits for whichever comes first: the line, the process exiting, or 60 seconds.
        await Task.WhenAny(seen.Task, program.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(60)));
        // Read before any Kill, so a process stopped by the test is not reported as having exited
        // by itself.
        var exited = program.HasExited;
        if (!exited)
            program.Kill(entireProcessTree: true);
        // Waiting again lets the redirected-output handlers finish before the collected text is
        // read.
        await program.WaitForExitAsync();
        lock (output) return (output.ToString(), exited);
    }

    [Fact]
    public async Task Program_starts_on_loopback_after_a_healthy_redis_probe()
    {
        var (output, exited) = await RunProgramUntilAsync("Now listening on: http://127.0.0.1:5080");

        // Success means the process was still running when the listening line appeared.
        Assert.False(exited, output);
        Assert.Contains("Redis startup probe: RedisProbeResult { Healthy = True", output);
        Assert.Contains("SLM config valid", output);
        Assert.Contains("Permission bootstrap: 33 permissions, 11 groups, 3 role templates; done", output);
    }

    [Fact]
    public async Task Program_refuses_to_start_when_the_slm_settings_break_a_rule()
    {
        // The double-underscore variable overrides the nested SLM setting with a value above the
        // allowed ceiling of 3.
        var (output, exited) = await RunProgramUntilAsync("Now listening on",
            ("nexus__slm__sandbox__ceilings__maxMachineClients", "5"));

        Assert.True(exited, output);
        Assert.Contains("maxMachineClients must not exceed the doc-20 ceiling of 3.", output);
        Assert.DoesNotContain("Now listening on", output);
    }

    /// <summary>
    /// Each case changes the shipped settings and lists the expected error endings in report order.
    /// The last case breaks two rules at once.
    /// </summary>
    public static TheoryData<Action<SlmConfig>, string[]> SlmRules => new()
    {
        { _ => { }, [] },
        { c => c.Sandbox.MaxMachineClients = 0, ["maxMachineClients must be positive."] },
        { c => c.Sandbox.MaxMachineClients = 4, ["maxMachineClients must not exceed the doc-20 ceiling of 3."] },
        { c => c.Sandbox.RateBudgetPerMinute = -1, ["rateBudgetPerMinute must be positive."] },
        { c => c.Activation.Items = [], ["must declare at least one checklist item (checklist-as-config)."] },
        { c => c.Activation.Items[1].Id = " ", ["items must each declare a non-empty id."] },
        { c => c.UnverifiedTtlDays = 31, ["must not exceed 30 days (hard max, fail-closed)."] },
        { c => { c.UnverifiedTtlDays = 0; c.Sandbox.MaxSandboxTenantsPerMerchant = 0; },
            ["maxSandboxTenantsPerMerchant must be positive.", "unverifiedTtlDays must be positive."] },
    };

    [Theory]
    [MemberData(nameof(SlmRules))]
    public void Slm_validation_reports_every_broken_rule_of_the_shipped_settings(Action<SlmConfig> change, string[] expected)
    {
        // Takes the settings from a fresh host so that each case starts from the shipped values.
        var slm = ((ISlmConfigProvider)PlatformTestHost.Start().GetService(typeof(ISlmConfigProvider))!).Slm;
        change(slm);

        var errors = SlmStartupValidator.Validate(slm).ToList();

        // Counts are compared first because Zip stops at the shorter sequence. EndsWith allows for
        // a prefix on each message.
        Assert.Equal(expected.Length, errors.Count);
        Assert.All(expected.Zip(errors), pair => Assert.EndsWith(pair.First, pair.Second));
    }
}
