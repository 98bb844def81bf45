namespace RenlaNor.App;

public static class Constants
{
    /// <summary>Avatar image types the account server takes (PNG, JPEG, GIF, WebP), as picker patterns.</summary>
    public static readonly IReadOnlyList<string> AllowedExtensions = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp"];
}
