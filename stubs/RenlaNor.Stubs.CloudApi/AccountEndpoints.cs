// Stand-in for the cloud's account calls: sign-up checks, register, login/logout, forgotten password, contact-us,
// profile, avatar and account deletion, with the validation codes the App maps.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenlaNor.Stubs.CloudApi;

internal static partial class AccountEndpoints
{
    private const int MaxAvatarBytes = 2 * 1024 * 1024;
    private static readonly Dictionary<string, string> AvatarTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = ".png", ["image/jpeg"] = ".jpg", ["image/gif"] = ".gif", ["image/webp"] = ".webp",
    };
    private static readonly TimeSpan ContactUsInterval = TimeSpan.FromSeconds(60);
    private const int ContactUsDailyLimit = 5;

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")] private static partial Regex EmailPattern();
    [GeneratedRegex(@"^[A-Za-z0-9_.\-]+$")] private static partial Regex NicknamePattern();

    public static void Map(WebApplication app, CloudState state)
    {
        app.MapPost("api/auth/check_email", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            lock (state.Gate)
            {
                var errors = CheckEmail(state, Reply.Str(body, "email"), null);
                errors.AddRange(CheckPassword(Reply.Str(body, "password")));
                return errors.Count > 0 ? Reply.Invalid(errors) : Reply.Ok();
            }
        });

        app.MapPost("api/auth/check_nickname", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            lock (state.Gate)
            {
                var errors = CheckNickname(state, Reply.Str(body, "nickname"), null);
                return errors.Count > 0 ? Reply.Invalid(errors) : Reply.Ok();
            }
        });

        app.MapPost("api/auth/register", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            string email = Reply.Str(body, "email").Trim(), nickname = Reply.Str(body, "nickname"), password = Reply.Str(body, "password");
            lock (state.Gate)
            {
                var errors = CheckEmail(state, email, null);
                errors.AddRange(CheckPassword(password));
                errors.AddRange(CheckNickname(state, nickname, null));
                if (body["agree_terms"] is not JsonValue terms || !terms.TryGetValue<bool>(out var agreed) || !agreed)
                    errors.Add(("terms", "TERMS_REQUIRED"));
                if (errors.Count > 0) return Reply.Invalid(errors);

                var customer = new Customer
                {
                    Id = state.NextCustomerId(), Email = email, Nickname = nickname,
                    Newsletter = Reply.Int(body, "newsletter") != 0 ? 1 : 0, DateJoined = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                };
                customer.SetPassword(password);
                state.Customers.Add(customer);
                return Reply.Ok(new JsonObject { ["data"] = customer.ToJson() });
            }
        });

        app.MapPost("api/auth/login", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            lock (state.Gate)
            {
                if (FindAccount(state, body, out var failure) is not { } customer) return failure!;
                if (!customer.PasswordMatches(Reply.Str(body, "password"))) return Reply.Fail(400, "INVALID_PASSWORD");
                return Reply.Ok(new JsonObject
                {
                    ["data"] = customer.ToJson(), ["token"] = state.IssueToken(customer),
                    ["token_expires_in_days"] = (int)state.TokenLifetime.TotalDays,
                });
            }
        });

        app.MapPost("api/auth/logout", (HttpRequest request) =>
        {
            lock (state.Gate)
            {
                if (state.Authenticate(request, out var failure, out var token) is null) return failure!;
                state.Tokens.Remove(token);
                return Reply.Ok();
            }
        });

        app.MapPost("api/auth/forgotten_password", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            lock (state.Gate)
            {
                if (FindAccount(state, body, out var failure) is not { } customer) return failure!;
                state.Outbox.Add((customer.Email, "Password reset", "Reset token: " + Guid.NewGuid().ToString("N"), DateTime.UtcNow));
                return Reply.Ok();
            }
        });

        app.MapPost("api/contact_us", async (HttpRequest request, HttpResponse response) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            string email = Reply.Str(body, "email").Trim(), topic = Reply.Str(body, "topic").Trim(), message = Reply.Str(body, "message").Trim();
            var errors = CheckEmailFormat(email);
            errors.AddRange(CheckLength("topic", topic, 3, 100));
            errors.AddRange(CheckLength("message", message, 10, 2000));
            if (errors.Count > 0) return Reply.Invalid(errors);
            lock (state.Gate)
            {
                var now = DateTime.UtcNow;
                var sent = state.Outbox.Where(m => m.Subject.StartsWith("Contact: ", StringComparison.Ordinal)
                                                   && string.Equals(m.Body.Split('\n')[0], email, StringComparison.OrdinalIgnoreCase)).ToList();
                var text = email + "\n" + message;
                if (sent.Any(m => m.Subject == "Contact: " + topic && m.Body == text)) return Reply.Fail(400, "DUPLICATE_MESSAGE");
                if (sent.Count > 0 && now - sent[^1].At < ContactUsInterval)
                {
                    response.Headers.RetryAfter = ((int)Math.Ceiling((ContactUsInterval - (now - sent[^1].At)).TotalSeconds)).ToString();
                    return Reply.Fail(429, "RATE_LIMIT_EXCEEDED");
                }
                if (sent.Count(m => now - m.At < TimeSpan.FromDays(1)) >= ContactUsDailyLimit) return Reply.Fail(400, "DAILY_LIMIT_EXCEEDED");
                state.Outbox.Add(("support", "Contact: " + topic, text, now));
                return Reply.Ok();
            }
        });

        app.MapPost("api/profile/get", (HttpRequest request) =>
        {
            lock (state.Gate)
                return state.Authenticate(request, out var failure, out _) is { } customer
                    ? Reply.Ok(new JsonObject { ["data"] = customer.ToJson() })
                    : failure!;
        });

        app.MapPost("api/profile/update", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            lock (state.Gate)
            {
                if (state.Authenticate(request, out var failure, out _) is not { } customer) return failure!;
                string email = Reply.Str(body, "email").Trim(), nickname = Reply.Str(body, "nickname");
                var errors = CheckEmail(state, email, customer);
                errors.AddRange(CheckNickname(state, nickname, customer));
                if (errors.Count > 0) return Reply.Invalid(errors);
                customer.Email = email;
                customer.Nickname = nickname;
                customer.FirstName = Reply.Str(body, "firstname");
                customer.LastName = Reply.Str(body, "lastname");
                customer.Telephone = Reply.Str(body, "telephone");
                customer.Country = Reply.Str(body, "country");
                customer.DateBirth = Reply.Str(body, "date_birth");
                return Reply.Ok(new JsonObject { ["data"] = customer.ToJson() });
            }
        });

        app.MapPost("api/profile/check_nickname", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            lock (state.Gate)
            {
                if (state.Authenticate(request, out var failure, out _) is not { } customer) return failure!;
                var errors = CheckNickname(state, Reply.Str(body, "nickname"), customer);
                return errors.Count > 0 ? Reply.Invalid(errors) : Reply.Ok();
            }
        });

        app.MapPost("api/profile/avatar", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Reply.Fail(400, "AVATAR_REQUIRED");
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { Length: > 0 } file) return Reply.Fail(400, "AVATAR_REQUIRED");
            if (file.Length > MaxAvatarBytes) return Reply.Fail(400, "FILE_TOO_LARGE");
            if (file.ContentType is null || !AvatarTypes.TryGetValue(file.ContentType, out var extension)) return Reply.Fail(400, "INVALID_FILE_TYPE");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            lock (state.Gate)
            {
                if (state.Authenticate(request, out var failure, out _) is not { } customer) return failure!;
                customer.AvatarBytes = buffer.ToArray();
                customer.AvatarContentType = file.ContentType;
                customer.Avatar = $"{request.Scheme}://{request.Host}/avatars/{customer.Id}/{Guid.NewGuid():N}{extension}";
                return Reply.Ok(new JsonObject { ["avatar_url"] = customer.Avatar });
            }
        });

        app.MapGet("avatars/{customerId:int}/{name}", (int customerId, string name, HttpRequest request) =>
        {
            lock (state.Gate)
            {
                var customer = state.Customers.Find(c => c.Id == customerId);
                return customer?.AvatarBytes is { } bytes && customer.Avatar?.EndsWith("/" + name, StringComparison.Ordinal) == true
                    ? Results.Bytes(bytes, customer.AvatarContentType)
                    : Results.NotFound();
            }
        });

        app.MapPost("api/profile/delete", async (HttpRequest request) =>
        {
            if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
            lock (state.Gate)
            {
                if (state.Authenticate(request, out var failure, out _) is not { } customer) return failure!;
                if (!customer.PasswordMatches(Reply.Str(body, "password"))) return Reply.Fail(400, "INVALID_PASSWORD");
                state.Customers.Remove(customer);
                foreach (var token in state.Tokens.Where(t => t.Value.CustomerId == customer.Id).Select(t => t.Key).ToList())
                    state.Tokens.Remove(token);
                return Reply.Ok();
            }
        });
    }

    /// <summary>The account of the body's e-mail, or the answer for a malformed or unknown address.</summary>
    private static Customer? FindAccount(CloudState state, JsonObject body, out IResult? failure)
    {
        var email = Reply.Str(body, "email").Trim();
        var errors = CheckEmailFormat(email);
        var customer = errors.Count == 0 ? state.FindByEmail(email) : null;
        failure = errors.Count > 0 ? Reply.Invalid(errors) : customer is null ? Reply.Fail(404, "EMAIL_NOT_FOUND") : null;
        return customer;
    }

    private static List<(string, string)> CheckEmailFormat(string email) =>
        email.Length == 0 ? [("email", "EMAIL_REQUIRED")]
        : !EmailPattern().IsMatch(email) ? [("email", "INVALID_EMAIL")]
        : [];

    /// <summary>Format, then the address being free (<paramref name="self"/> may keep its own).</summary>
    private static List<(string, string)> CheckEmail(CloudState state, string email, Customer? self)
    {
        var errors = CheckEmailFormat(email);
        if (errors.Count == 0 && state.FindByEmail(email) is { } owner && owner != self) errors.Add(("email", "EMAIL_ALREADY_EXISTS"));
        return errors;
    }

    private static List<(string, string)> CheckPassword(string password)
    {
        if (password.Length == 0) return [("password", "PASSWORD_REQUIRED")];
        var errors = new List<(string, string)>();
        if (password.Length < 8) errors.Add(("password", "PASSWORD_TOO_SHORT"));
        if (!password.Any(char.IsUpper)) errors.Add(("password", "PASSWORD_NO_UPPERCASE"));
        if (!password.Any(char.IsDigit)) errors.Add(("password", "PASSWORD_NO_NUMBER"));
        if (password.Any(char.IsWhiteSpace)) errors.Add(("password", "PASSWORD_HAS_SPACES"));
        return errors;
    }

    private static List<(string, string)> CheckNickname(CloudState state, string nickname, Customer? self)
    {
        if (nickname.Length == 0) return [("nickname", "NICKNAME_REQUIRED")];
        if (nickname.Length < 3) return [("nickname", "NICKNAME_TOO_SHORT")];
        if (nickname.Length > 20) return [("nickname", "NICKNAME_TOO_LONG")];
        if (nickname.Any(char.IsWhiteSpace)) return [("nickname", "NICKNAME_HAS_SPACES")];
        if (!NicknamePattern().IsMatch(nickname)) return [("nickname", "NICKNAME_INVALID_CHARACTERS")];
        return state.Customers.Any(c => c != self && string.Equals(c.Nickname, nickname, StringComparison.OrdinalIgnoreCase))
            ? [("nickname", "NICKNAME_ALREADY_EXISTS")]
            : [];
    }

    private static List<(string, string)> CheckLength(string field, string value, int min, int max)
    {
        var prefix = field.ToUpperInvariant();
        return value.Length == 0 ? [(field, prefix + "_REQUIRED")]
            : value.Length < min ? [(field, prefix + "_TOO_SHORT")]
            : value.Length > max ? [(field, prefix + "_TOO_LONG")]
            : [];
    }
}
