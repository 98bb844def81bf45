namespace RenlaNor.Common.Controls;

/// <summary>
/// One row of LanguageSelectView's list.
/// </summary>
public class LanguageOption
{
    public string Code { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// avares:// URI of a bitmap; LanguageSelectView opens it when it builds its rows.
    /// </summary>
    public string FlagIconUri { get; set; } = string.Empty;
}
