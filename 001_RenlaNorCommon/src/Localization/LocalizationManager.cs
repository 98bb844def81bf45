using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using RenlaNor.Common.Classes;

[assembly: XmlnsDefinition("https://github.com/avaloniaui", "RenlaNor.Common.Localization")]

namespace RenlaNor.Common.Localization
{
    /// <summary>
    /// Holds the current language's strings as merged dictionaries of Application.Current.Resources,
    /// so DynamicResource texts follow a switch in place. Each language loads Common's own dictionary
    /// and the running program's, both at StringsResourceSegment + code + ".axaml" in their assembly;
    /// a missing dictionary falls back to English. A program loads the kept choice before its first
    /// window with SetLanguage(CurrentLanguageCode).
    /// </summary>
    public sealed class LocalizationManager
    {
        private const string LanguageFileName = "language";

        private static readonly List<IResourceProvider> LoadedDictionaries = [];

        /// <summary>
        /// Starts as the language kept by the last SetLanguage, else English.
        /// </summary>
        public static string CurrentLanguageCode { get; private set; } = ReadKeptLanguage();

        public static event Action? LanguageChanged;

        /// <summary>
        /// The current language's string, or the key itself when no dictionary holds it.
        /// </summary>
        public static string GetString(string key)
        {
            return Application.Current?.TryGetResource(key, null, out var value) == true && value is string text
                ? text
                : key;
        }

        public static void SetLanguage(string code)
        {
            var app = Application.Current;
            if (app is not null)
            {
                var merged = app.Resources.MergedDictionaries;
                foreach (var dictionary in LoadedDictionaries)
                {
                    merged.Remove(dictionary);
                }

                LoadedDictionaries.Clear();
                var assemblies = new HashSet<string?>
                {
                    typeof(LocalizationManager).Assembly.GetName().Name,
                    app.GetType().Assembly.GetName().Name
                };
                foreach (var assembly in assemblies)
                {
                    var dictionary = LoadDictionary(assembly, code)
                        ?? LoadDictionary(assembly, LocalizationConstants.EnglishLanguageCode);
                    if (dictionary is not null)
                    {
                        merged.Add(dictionary);
                        LoadedDictionaries.Add(dictionary);
                    }
                }
            }

            // The start-up call passes the kept language, so only a real switch writes the file.
            if (code != CurrentLanguageCode)
            {
                KeepLanguage(code);
            }

            CurrentLanguageCode = code;
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(code);
            LanguageChanged?.Invoke();
        }

        private static IResourceProvider? LoadDictionary(string? assembly, string code)
        {
            var uri = new Uri($"avares://{assembly}/{LocalizationConstants.StringsResourceSegment}{code}.axaml");
            try
            {
                return AvaloniaXamlLoader.Load(uri) as IResourceProvider;
            }
            catch (XamlLoadException)
            {
                // That assembly ships no dictionary for this language.
                return null;
            }
        }

        private static string LanguageFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            InstallLayout.AppDataFolderName,
            LanguageFileName);

        private static string ReadKeptLanguage()
        {
            var kept = File.Exists(LanguageFilePath) ? File.ReadAllText(LanguageFilePath).Trim() : string.Empty;
            return kept is LocalizationConstants.EnglishLanguageCode or LocalizationConstants.UkrainianLanguageCode
                ? kept
                : LocalizationConstants.EnglishLanguageCode;
        }

        private static void KeepLanguage(string code)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LanguageFilePath)!);
            File.WriteAllText(LanguageFilePath, code);
        }
    }
}
