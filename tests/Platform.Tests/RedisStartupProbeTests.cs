using TorroZo.Services.Platform.Caching;

namespace Platform.Tests;

public class RedisStartupProbeTests
{
    [Fact]
    public async Task Probe_is_healthy_against_the_shipped_redis_setting()
    {
        var result = await new RedisStartupProbe().ProbeAsync("127.0.0.1:6379");

        Assert.True(result.Healthy);
        Assert.Null(result.Failure);
        Assert.Equal(new RedisEndpoint("127.0.0.1", 6379, null!), result.Endpoint);
    }

    [Theory]
    [InlineData("127.0.0.1:1", RedisProbeFailure.Unreachable, "refused")]
    [InlineData("127.0.0.1:70000", RedisProbeFailure.Misconfigured, "invalid port '70000'")]
    [InlineData("  ", RedisProbeFailure.Misconfigured, "connection string is empty")]
    [InlineData(",password=x", RedisProbeFailure.Misconfigured, "no host segment")]
    public async Task Probe_reports_why_it_failed(string connectionString, RedisProbeFailure failure, string reason)
    {
        var result = await new RedisStartupProbe().ProbeAsync(connectionString);

        Assert.False(result.Healthy);
        Assert.Equal(failure, result.Failure);
        Assert.Contains(reason, result.FailureReason, StringComparison.OrdinalIgnoreCase);
    }

    [Theory]
    [InlineData("redis://:secret@cache:6380", "cache", 6380, "secret")]
    [InlineData("rediss://user:secret@cache", "cache", 6379, "secret")]
    [InlineData("cache:6380,ssl=true,password=one,password=two", "cache", 6380, "two")]
    [InlineData("redis://uri@cache,password=", "cache", 6379, "uri")]
    public void Connection_strings_parse_to_host_port_and_password(string connectionString, string host, int port, string password)
    {
        Assert.True(connectionString.TryParse(out var endpoint, out _));

        Assert.Equal(new RedisEndpoint(host, port, password), endpoint);
        Assert.Equal(RedisAuthMode.PasswordProtected, endpoint.AuthMode);
        Assert.DoesNotContain(password, endpoint.ToString());
    }
}
