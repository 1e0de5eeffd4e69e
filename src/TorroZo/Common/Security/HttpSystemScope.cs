using Microsoft.AspNetCore.Http;

namespace TorroZo.Common.Security;

/// <summary>
/// The system scope of the current request: its caller holds the <c>system</c> scope among the
/// space-separated values of its <c>scope</c> claims. Outside a request there is none.
/// </summary>
public class HttpSystemScope(IHttpContextAccessor httpContextAccessor) : ISystemScope
{
    public bool IsAuthorizedSystemCaller
        => httpContextAccessor.HttpContext?.User.FindAll("scope")
            .Any(c => c.Value.Split(' ').Contains("system")) == true;
}
