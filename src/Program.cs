/*
 * Builds the host with the platform services, probes Redis once, then adds the platform pipeline
 * and runs.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Services.Platform;
using TorroZo.Services.Platform.Caching;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddPlatform(builder.Configuration);
var app = builder.Build();

var redis = await new RedisStartupProbe().ProbeAsync(
    app.Services.GetRequiredService<IAppConfig>().DataConfig?.RedisConnectionString ?? string.Empty);
// An unhealthy probe only warns; startup continues.
app.Logger.Log(redis.Healthy ? LogLevel.Information : LogLevel.Warning, "Redis startup probe: {Result}", redis);

app.UsePlatform();
app.Run();
