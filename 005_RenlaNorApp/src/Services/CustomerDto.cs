/*
 * Binds one customer JSON object to C# properties through System.Text.Json name attributes, so the
 * snake_case wire names can differ from the property names.
 */
using System.Text.Json.Serialization;

namespace RenlaNor.App.Services;

/// <summary>DTO для сущности customer из API.</summary>
public sealed class CustomerDto
{
    [JsonPropertyName("customer_id")] public int CustomerId { get; set; }

    /// <summary>
    /// Absent email and nickname fields leave an empty string rather than null.
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;

    [JsonPropertyName("nickname")] public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("firstname")] public string? FirstName { get; set; }

    [JsonPropertyName("lastname")] public string? LastName { get; set; }

    [JsonPropertyName("telephone")] public string? Telephone { get; set; }

    [JsonPropertyName("country")] public string? Country { get; set; }

    /// <summary>
    /// Dates stay raw strings and are not parsed here.
    /// </summary>
    [JsonPropertyName("date_birth")] public string? DateBirth { get; set; }

    [JsonPropertyName("avatar")] public string? Avatar { get; set; }

    /// <summary>
    /// Kept as the JSON number, not a bool.
    /// </summary>
    [JsonPropertyName("newsletter")] public int Newsletter { get; set; }

    [JsonPropertyName("date_joined")] public string? DateJoined { get; set; }
}
