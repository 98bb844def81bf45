// Stand-in for the cloud's storage: customers, tokens, sync rows and releases, in memory, behind one lock.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RenlaNor.Stubs.CloudApi;

internal sealed class Customer
{
    public int Id;
    public string Email = "";
    public string Nickname = "";
    public byte[] Salt = [];
    public byte[] PasswordHash = [];
    public string? FirstName, LastName, Telephone, Country, DateBirth, Avatar;
    public int Newsletter;
    public string DateJoined = "";
    public byte[]? AvatarBytes;
    public string? AvatarContentType;
    public readonly SyncData Sync = new();

    public void SetPassword(string password)
    {
        Salt = RandomNumberGenerator.GetBytes(16);
        PasswordHash = Hash(password, Salt);
    }

    public bool PasswordMatches(string password) =>
        CryptographicOperations.FixedTimeEquals(Hash(password, Salt), PasswordHash);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    public JsonObject ToJson() => new()
    {
        ["customer_id"] = Id, ["email"] = Email, ["nickname"] = Nickname, ["firstname"] = FirstName,
        ["lastname"] = LastName, ["telephone"] = Telephone, ["country"] = Country, ["date_birth"] = DateBirth,
        ["avatar"] = Avatar, ["newsletter"] = Newsletter, ["date_joined"] = DateJoined,
    };
}

/// <summary>One customer's synced rows; every write stamps a new updated_at.</summary>
internal sealed class SyncData
{
    public readonly Dictionary<string, JsonObject> Macros = new(StringComparer.Ordinal);
    public readonly Dictionary<string, JsonObject> Presets = new(StringComparer.Ordinal);
    public JsonObject? Preferences;
    public string? PreferencesUpdatedAt;
    public readonly Dictionary<(int, int), (string ActivePresetUid, string UpdatedAt)> DeviceStates = new();
    public readonly Dictionary<(int, int), string> Devices = new();
    public readonly List<JsonObject> Notifications = new();
}

internal sealed class Release
{
    public string Version = "";
    public byte[] Payload = [];
    public string Sha256 = "";
    public string? Notes, NotesUk, NotesEn;
}

internal sealed class CloudState
{
    public readonly object Gate = new();
    public readonly List<Customer> Customers = new();
    public readonly Dictionary<string, (int CustomerId, DateTime ExpiresAt)> Tokens = new(StringComparer.Ordinal);
    /// <summary>Mail the cloud would send (reset links, contact-us copies): recipient, subject, body, when.</summary>
    public readonly List<(string To, string Subject, string Body, DateTime At)> Outbox = new();
    public readonly TimeSpan TokenLifetime;
    public Release? LatestRelease;
    public string HttpsBaseUrl = "";
    private int _nextCustomerId;
    private long _nextNotificationId;
    private long _lastStampTicks;

    public CloudState(TimeSpan tokenLifetime) => TokenLifetime = tokenLifetime;

    public int NextCustomerId() => ++_nextCustomerId;

    public long NextNotificationId() => ++_nextNotificationId;

    /// <summary>A new opaque updated_at, never equal to an earlier one.</summary>
    public string NewStamp()
    {
        _lastStampTicks = Math.Max(DateTime.UtcNow.Ticks, _lastStampTicks + 1);
        return new DateTime(_lastStampTicks, DateTimeKind.Utc).ToString("O");
    }

    public Customer? FindByEmail(string email) =>
        Customers.Find(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));

    public string IssueToken(Customer customer)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Tokens[token] = (customer.Id, DateTime.UtcNow + TokenLifetime);
        return token;
    }

    /// <summary>The customer behind the request's bearer token, or the 401 answer: call under <see cref="Gate"/>.</summary>
    public Customer? Authenticate(HttpRequest request, out IResult? failure, out string token)
    {
        token = request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? header["Bearer ".Length..].Trim()
            : string.Empty;
        failure = null;
        if (token.Length == 0)
        {
            failure = Reply.Fail(401, "TOKEN_REQUIRED");
            return null;
        }
        if (Tokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTime.UtcNow
            && Customers.Find(c => c.Id == entry.CustomerId) is { } customer)
            return customer;
        Tokens.Remove(token);
        failure = Reply.Fail(401, "INVALID_OR_EXPIRED_TOKEN");
        return null;
    }
}
