// /auth/v1 of the cloud stand-in (see CloudStandInServer.cs): the GoTrue calls that 007
// SupabaseAuthClient makes, answering its session JSON and its error JSON.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class AuthEndpoints
{
    public static void Map(WebApplication app, CloudState s)
    {
        app.MapPost("/auth/v1/signup", async (HttpContext ctx) =>
        {
            var body = await J.ReadBody(ctx) as JsonObject ?? new JsonObject();
            string email = (J.Str(body["email"]) ?? "").Trim(), password = J.Str(body["password"]) ?? "";
            lock (s.Gate)
            {
                if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
                    return AuthError(400, "email_address_invalid", "Unable to validate email address: invalid format");
                if (password.Length < 6)
                    return AuthError(422, "weak_password", "Password should be at least 6 characters.");
                if (s.Accounts.ContainsKey(email))
                    return AuthError(422, "user_already_exists", "User already registered");
                var user = new Account { Email = email, Password = password, Metadata = body["data"]?.DeepClone() as JsonObject ?? new(), CreatedAt = s.Now() };
                s.Accounts[email] = user;
                return J.Json(NewSession(s, user));
            }
        });

        app.MapPost("/auth/v1/token", async (HttpContext ctx) =>
        {
            var body = await J.ReadBody(ctx) as JsonObject ?? new JsonObject();
            lock (s.Gate)
            {
                switch (ctx.Request.Query["grant_type"].ToString())
                {
                    case "password":
                        // Passwords are kept and compared as plain text in this stub, whereas
                        // GoTrue stores only a bcrypt hash of each password.
                        return s.Accounts.TryGetValue(J.Str(body["email"]) ?? "", out var user) && user.Password == J.Str(body["password"])
                            ? J.Json(NewSession(s, user))
                            : AuthError(400, "invalid_credentials", "Invalid login credentials", "invalid_grant");
                    case "refresh_token":
                        string rt = J.Str(body["refresh_token"]) ?? "";
                        // In this stub a refresh token works once and is then gone at once; GoTrue
                        // can accept a just-rotated refresh token again within its configured
                        // reuse interval.
                        if (!s.RefreshTokens.Remove(rt, out var old))
                            return AuthError(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found", "invalid_grant");
                        s.AccessTokens.Remove(old.AccessToken);
                        return J.Json(NewSession(s, old.User));
                    case "pkce":
                        string code = J.Str(body["auth_code"]) ?? "", verifier = J.Str(body["code_verifier"]) ?? "";
                        if (!s.AuthCodes.TryGetValue(code, out var pending))
                            return AuthError(404, "flow_state_not_found", "invalid flow state, no valid flow state found");
                        if (Challenge(verifier) != pending.Challenge)
                            return AuthError(400, "bad_code_verifier", "code challenge does not match previously saved code verifier");
                        s.AuthCodes.Remove(code);
                        return J.Json(NewSession(s, pending.User));
                    default:
                        return AuthError(400, "validation_failed", "unsupported_grant_type", "unsupported_grant_type");
                }
            }
        });

        app.MapGet("/auth/v1/user", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var me = Caller(s, ctx);
                return me is null ? AuthError(401, "bad_jwt", "invalid JWT: unable to parse or verify signature") : J.Json(UserJson(me));
            }
        });

        app.MapPost("/auth/v1/logout", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (!s.AccessTokens.TryGetValue(Bearer(ctx) ?? "", out var session))
                    return AuthError(401, "bad_jwt", "invalid JWT: unable to parse or verify signature");
                // Only this one session ends in this stub; GoTrue's logout defaults to the global
                // scope and revokes every session of the user.
                s.AccessTokens.Remove(session.AccessToken);
                s.RefreshTokens.Remove(session.RefreshToken);
                return Results.NoContent();
            }
        });

        // Browser sign-in: there is no outside identity provider, so the account named by `email`
        // (or one account per provider) is signed in and sent back to the loopback redirect.
        app.MapGet("/auth/v1/authorize", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            string provider = q["provider"].ToString(), challenge = q["code_challenge"].ToString();
            if (!Uri.TryCreate(q["redirect_to"].ToString(), UriKind.Absolute, out var redirect))
                return AuthError(400, "validation_failed", "redirect_to is required");
            string Back(string query) => redirect.GetLeftPart(UriPartial.Path) + "?" + query;
            // Any redirect that is not a loopback address is refused in this stub; GoTrue instead
            // checks redirect_to against its site URL and allow list.
            if (!redirect.IsLoopback)
                return Results.Redirect(Back("error=access_denied&error_description=" + Uri.EscapeDataString("redirect_to is not allowed")));
            if (provider.Length == 0 || challenge.Length == 0 || !q["code_challenge_method"].ToString().Equals("s256", StringComparison.OrdinalIgnoreCase))
                return Results.Redirect(Back("error=invalid_request&error_description=" + Uri.EscapeDataString("provider and an s256 code_challenge are required")));
            lock (s.Gate)
            {
                string email = q["email"].ToString() is { Length: > 0 } e ? e : $"{provider}.user@{provider}.sso.local";
                if (!s.Accounts.TryGetValue(email, out var user))
                    s.Accounts[email] = user = new Account
                    {
                        Email = email, Password = Token(), Provider = provider, CreatedAt = s.Now(),
                        Metadata = new JsonObject { ["full_name"] = email.Split('@')[0] },
                    };
                string code = Guid.NewGuid().ToString("D");
                s.AuthCodes[code] = (user, challenge);
                return Results.Redirect(Back("code=" + code));
            }
        });
    }

    /// <summary>The signed-in account behind the request's bearer token, or null when it is missing, unknown or expired.</summary>
    public static Account? Caller(CloudState s, HttpContext ctx)
        => s.AccessTokens.TryGetValue(Bearer(ctx) ?? "", out var session) && session.ExpiresAt > DateTimeOffset.UtcNow ? session.User : null;

    private static string? Bearer(HttpContext ctx)
    {
        string h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    public static JsonObject UserJson(Account u) => new()
    {
        ["id"] = u.Id,
        ["aud"] = "authenticated",
        ["role"] = "authenticated",
        ["email"] = u.Email,
        ["created_at"] = u.CreatedAt,
        ["user_metadata"] = u.Metadata.DeepClone(),
        ["app_metadata"] = new JsonObject { ["provider"] = u.Provider, ["providers"] = new JsonArray(u.Provider) },
    };

    private static JsonObject NewSession(CloudState s, Account user)
    {
        var expires = DateTimeOffset.UtcNow.Add(s.AccessTokenLifetime);
        var session = new AuthSession { User = user, AccessToken = Jwt(s, user, expires), RefreshToken = Token(), ExpiresAt = expires };
        s.AccessTokens[session.AccessToken] = session;
        s.RefreshTokens[session.RefreshToken] = session;
        return new JsonObject
        {
            ["access_token"] = session.AccessToken,
            ["token_type"] = "bearer",
            ["expires_in"] = (long)s.AccessTokenLifetime.TotalSeconds,
            ["expires_at"] = expires.ToUnixTimeSeconds(),
            ["refresh_token"] = session.RefreshToken,
            ["user"] = UserJson(user),
        };
    }

    /// <summary>A JWT of the usual shape (HS256 with the stand-in's own secret); the server also keeps it, so sign-out revokes it.</summary>
    private static string Jwt(CloudState s, Account u, DateTimeOffset expires)
    {
        string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        // These claims lack the session_id, aal and amr claims that GoTrue's access tokens carry.
        var claims = new JsonObject
        {
            ["sub"] = u.Id, ["email"] = u.Email, ["role"] = "authenticated", ["aud"] = "authenticated",
            ["exp"] = expires.ToUnixTimeSeconds(), ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["jti"] = Guid.NewGuid().ToString("N"),
        };
        string body = B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return head + "." + body + "." + B64(HMACSHA256.HashData(s.Secret, Encoding.ASCII.GetBytes(head + "." + body)));
    }

    private static string Token() => B64(RandomNumberGenerator.GetBytes(24));

    private static string Challenge(string verifier) => B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult AuthError(int status, string code, string message, string? error = null)
    {
        var o = new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = message };
        if (error != null) { o["error"] = error; o["error_description"] = message; }
        return J.Json(o, status);
    }
}
