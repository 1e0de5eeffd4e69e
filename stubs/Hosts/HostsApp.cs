// Stand-in: one small web program that answers, on 127.0.0.1, the outside HTTP services the platform calls.
namespace StubHosts;

/// <summary>Builds the stand-in host with every outside service's endpoints mapped.</summary>
public static class HostsApp
{
    public const string DefaultUrl = "http://127.0.0.1:5090";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var app = builder.Build();
        app.MapOriginAuth();
        app.MapOriginAuthGdpr();
        app.MapOriginAuthEnrolment();
        app.MapDhlExpress();
        app.MapRoyalMail();
        app.MapApex();
        return app;
    }
}
