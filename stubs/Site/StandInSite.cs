/*
 * Stand-in for the site the desktop client talks to: builds the web application with its hubs
 * (/hubs/desktop, /r/hubs/room) and its REST calls under api/. Requests under api/ other than
 * sign-in and updates carry the session token as Bearer or X-Valnetix-Desktop-Token, and an
 * unknown token gets 401 {error}; the desktop hub is refused the same way before SignalR sees it.
 * The settings are the usual ASP.NET ones (--urls) plus Updates, the folder of update zips.
 */
namespace Valnetix.Site;

public static class StandInSite
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<SiteState>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<SiteState>();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/hubs/desktop") && state.FindByToken(TokenOf(ctx.Request)) is null)
            {
                await Error(401, "Нужен вход.").ExecuteAsync(ctx);
                return;
            }

            await next(ctx);
        });
        app.MapHub<DesktopHub>("/hubs/desktop");
        app.MapHub<RoomHub>("/r/hubs/room");

        var signedIn = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            var account = state.FindByToken(TokenOf(ctx.HttpContext.Request));
            if (account is null)
                return Error(401, "Нужен вход.");
            ctx.HttpContext.Items[typeof(Account)] = account;
            return await next(ctx);
        });

        AccountEndpoints.Map(app, signedIn);
        ContactEndpoints.Map(signedIn);
        CallEndpoints.Map(app, signedIn);
        UpdateEndpoints.Map(app);
        return app;
    }

    /// <summary>The session token: Bearer header, the desktop header, or the hub's access_token query.</summary>
    public static string? TokenOf(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return auth["Bearer ".Length..].Trim();
        var header = request.Headers["X-Valnetix-Desktop-Token"].ToString();
        return header.Length > 0 ? header : request.Query["access_token"].ToString();
    }

    /// <summary>The signed-in account of a request that passed the api/ filter.</summary>
    public static Account Me(this HttpContext ctx) => (Account)ctx.Items[typeof(Account)]!;

    public static string BaseUrl(this HttpRequest request) => $"{request.Scheme}://{request.Host}";

    public static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

    /// <summary>A plain HTML page; every value in it is encoded.</summary>
    public static IResult Page(string title, string body) =>
        Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(title)}</title><body>{body}</body>", "text/html; charset=utf-8");
}
