using Selrovel.Ui.Resources;
using Microsoft.Extensions.Localization;

namespace Selrovel.App;

/// <summary>Challenges another local Windows user even when they know the loopback port.</summary>
internal sealed class LocalAccessMiddleware(
    RequestDelegate next, LocalAccess access, IStringLocalizer<UiText> text)
{
    private const string TokenParameter = "token";

    public Task InvokeAsync(HttpContext context)
    {
        var expectedPort = context.Connection.LocalPort;
        var host = context.Request.Host;
        var exactLoopback = host.Host.Equals("127.0.0.1", StringComparison.Ordinal)
            || host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        // An absent Host port counts as 80, so a bare "localhost" passes only when the server
        // listens on port 80.
        if (!exactLoopback || host.Port.GetValueOrDefault(80) != expectedPort)
            return Refuse(context, StatusCodes.Status403Forbidden);
        // A request with no Origin header skips this check.
        if (context.Request.Headers.TryGetValue("Origin", out var origin)
            && !string.Equals(origin.ToString(),
                $"{context.Request.Scheme}://{host.Value}", StringComparison.OrdinalIgnoreCase))
            return Refuse(context, StatusCodes.Status403Forbidden);

        // Cookies are not kept apart by port, so the port in the name separates hosts on different
        // ports.
        var cookie = $"selrovel_session_{expectedPort}";
        if (context.Request.Query.TryGetValue(TokenParameter, out var offered))
        {
            if (!access.Matches(offered.ToString()))
                return Refuse(context, StatusCodes.Status401Unauthorized);
            context.Response.Cookies.Append(cookie, access.Token, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                IsEssential = true,
            });
            // The redirect drops the token, so the next request is judged by the cookie alone.
            context.Response.Redirect(CleanUrl(context.Request));
            return Task.CompletedTask;
        }
        return access.Matches(context.Request.Cookies[cookie])
            ? next(context)
            : Refuse(context, StatusCodes.Status401Unauthorized);
    }

    private static string CleanUrl(HttpRequest request)
    {
        // A path beginning with // would read as a scheme-relative address on another host, so it
        // becomes /, as an empty path does.
        var path = request.PathBase.Add(request.Path).Value is { Length: > 0 } p
            && !p.StartsWith("//", StringComparison.Ordinal) ? p : "/";
        // For example, /?token=x&a=1 redirects to /?a=1.
        return path + QueryString.Create(
            request.Query.Where(parameter => parameter.Key != TokenParameter)).ToString();
    }

    private Task Refuse(HttpContext context, int statusCode)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        return context.Response.WriteAsync(text["Access_Refused"]);
    }
}
