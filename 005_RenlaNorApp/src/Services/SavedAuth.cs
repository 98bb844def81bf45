/*
 * Holds a signed-in customer's saved token. IsExpired compares against UTC now, so an unset
 * default expiry reads as expired.
 */
namespace RenlaNor.App.Services;

public sealed class SavedAuth
{
    public int CustomerId { get; init; }
    public string Email { get; init; } = string.Empty;
    public string Nickname { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public DateTime TokenExpiresAtUtc { get; init; }
    public bool IsExpired => DateTime.UtcNow >= TokenExpiresAtUtc;
}
