/*
 * Stand-in for the site's sign-in and presence calls: password sign-in (an email's first sign-in
 * makes the account), the browser sign-in with its verification page, log-out, heartbeat and the
 * account's own presence.
 */
using System.Net;

namespace Valnetix.Site;

public static class AccountEndpoints
{
    private const int WebLoginSeconds = 600;

    public sealed record LoginRequest(string? Email, string? Password, string? DeviceId);
    public sealed record StartRequest(string? DeviceId);
    public sealed record PollRequest(string? DeviceCode);
    public sealed record PresenceRequest(string? Status);

    public static readonly string[] Statuses = ["online", "away", "dnd", "invisible"];

    public static void Map(WebApplication app, RouteGroupBuilder signedIn)
    {
        var state = app.Services.GetRequiredService<SiteState>();

        app.MapPost("/api/desktop/login", (LoginRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password) || string.IsNullOrWhiteSpace(req.DeviceId))
                return StandInSite.Error(400, "Укажите email и пароль.");
            var account = state.SignIn(req.Email.Trim(), req.Password);
            if (account is null)
                return StandInSite.Error(401, "Неверный email или пароль.");
            return Results.Json(new { ok = true, token = state.IssueToken(account), deviceId = req.DeviceId, account = account.ToDto() });
        });

        app.MapPost("/api/desktop/auth/start", (StartRequest req, HttpRequest http) =>
        {
            var login = new DeviceLogin
            {
                DeviceCode = SiteState.NewToken(),
                UserCode = SiteState.NewToken()[..8].ToUpperInvariant(),
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(WebLoginSeconds),
            };
            lock (state.Gate)
                state.DeviceLogins[login.DeviceCode] = login;
            return Results.Json(new
            {
                deviceCode = login.DeviceCode,
                userCode = login.UserCode,
                verificationUri = $"{http.BaseUrl()}/desktop/verify?code={login.UserCode}",
                interval = 2,
                expiresIn = WebLoginSeconds,
            });
        });

        app.MapPost("/api/desktop/auth/poll", (PollRequest req) =>
        {
            DeviceLogin? login;
            lock (state.Gate)
                login = req.DeviceCode is null ? null : state.DeviceLogins.GetValueOrDefault(req.DeviceCode);
            if (login is null)
                return StandInSite.Error(404, "Код входа не найден.");
            if (login.Status == "denied")
                return StandInSite.Error(403, "Вход отклонён.");
            if (login.Status == "authorized")
                return Results.Json(new { status = "authorized", token = login.Token, account = login.Account!.ToDto() });
            if (login.ExpiresAt <= DateTimeOffset.UtcNow)
                return StandInSite.Error(410, "Код входа истёк.");
            return Results.Json(new { status = "pending" }, statusCode: 202);
        });

        // The page the browser opens: the code and a form that confirms or refuses it.
        app.MapGet("/desktop/verify", (string? code) =>
        {
            var c = WebUtility.HtmlEncode(code ?? "");
            return StandInSite.Page("Вход в valnetix", $"""
                <h1>Вход в приложение</h1><p>Код: <b>{c}</b></p>
                <form method="post"><input type="hidden" name="code" value="{c}">
                <p><input name="email" placeholder="Email"> <input name="password" type="password" placeholder="Пароль"></p>
                <button name="action" value="confirm">Подтвердить</button> <button name="action" value="refuse">Отказать</button></form>
                """);
        });

        app.MapPost("/desktop/verify", (HttpRequest http) =>
        {
            var form = http.Form;
            DeviceLogin? login;
            lock (state.Gate)
                login = state.DeviceLogins.Values.FirstOrDefault(l => l.UserCode == form["code"].ToString());
            if (login is null || login.Status != "pending" || login.ExpiresAt <= DateTimeOffset.UtcNow)
                return StandInSite.Page("Вход в valnetix", "<p>Код не найден или истёк.</p>");
            if (form["action"] == "refuse")
            {
                login.Status = "denied";
                return StandInSite.Page("Вход в valnetix", "<p>Вход отклонён.</p>");
            }

            var email = form["email"].ToString().Trim();
            var password = form["password"].ToString();
            var account = email.Length > 0 && password.Length > 0 ? state.SignIn(email, password) : null;
            if (account is null)
                return StandInSite.Page("Вход в valnetix", "<p>Неверный email или пароль.</p>");
            login.Token = state.IssueToken(account);
            login.Account = account;
            login.Status = "authorized";
            return StandInSite.Page("Вход в valnetix", "<p>Вход подтверждён. Вернитесь в приложение.</p>");
        }).DisableAntiforgery();

        signedIn.MapPost("/desktop/logout", (HttpContext ctx) =>
        {
            lock (state.Gate)
                state.Tokens.Remove(StandInSite.TokenOf(ctx.Request)!);
            return Results.Json(new { ok = true });
        });

        signedIn.MapPost("/desktop/heartbeat", () => Results.Json(new { ok = true }));

        signedIn.MapGet("/desktop/presence", (HttpContext ctx) => PresenceOf(ctx.Me()));

        signedIn.MapPut("/desktop/presence", async (PresenceRequest req, HttpContext ctx) =>
        {
            if (!Statuses.Contains(req.Status))
                return StandInSite.Error(400, "Неизвестный статус.");
            var me = ctx.Me();
            lock (state.Gate)
                me.Presence = req.Status!;
            await state.PushPresence(me);
            return PresenceOf(me);
        });

        IResult PresenceOf(Account me)
        {
            lock (state.Gate)
                return Results.Json(new { status = me.Presence, visibleStatus = me.VisibleStatus, connected = me.Connections > 0 });
        }
    }
}
