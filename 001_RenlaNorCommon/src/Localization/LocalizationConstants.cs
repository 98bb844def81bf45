/*
 * Language codes for English and Ukrainian, plus a resource path prefix.
 */
namespace RenlaNor.Common.Localization
{
    public static class LocalizationConstants
    {
        public const string EnglishLanguageCode = "en";
        public const string UkrainianLanguageCode = "uk";
        /// <summary>
        /// Ends in a dot so a suffix can follow directly.
        /// </summary>
        public const string StringsResourceSegment = "Resources/Strings.";
    }
}
