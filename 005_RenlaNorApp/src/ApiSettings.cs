/*
 * Holds a required users API base URL and an optional update-manifest URL; object initializers
 * must set the base URL.
 */
namespace RenlaNor.App;

public class ApiSettings
{
    public required string UsersApiBaseUrl { get; set; }
    public string? AppUpdateManifestUrl { get; set; }
}
