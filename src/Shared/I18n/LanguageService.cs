/*
 * Holds one process-wide translation table and replaces it whole on each Load. Spanish base texts
 * come first, from JSON or a small built-in set, then Spanish patch files, then for any other
 * culture that culture's JSON and patches laid on top. T loads Spanish lazily if nothing is loaded
 * yet. After a load the current and UI cultures switch, LanguageChanged fires and the shared
 * TranslationProxy tells its bindings to re-read every key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SolvaDor.Shared.I18n;

public static class LanguageService
{
    /// <summary>
    /// Keys compare case-insensitively. Load swaps in a fully built dictionary instead of editing
    /// this one in place.
    /// </summary>
    private static Dictionary<string, string> _translations =
        new(StringComparer.OrdinalIgnoreCase);

    public static string CurrentCulture { get; private set; } = "es-ES";

    public static event EventHandler? LanguageChanged;

    private static bool _loaded;

    public static void Load(string culture)
    {
        CurrentCulture = NormalizeCulture(culture);

        // Spanish is always the base, so keys missing from another language still show the Spanish
        // text.
        var translations = LoadJson("es-ES");

        // Empty means no readable Spanish file was found or the file held no entries.
        if (translations.Count == 0)
            translations = BuildFallbackSpanish();

        MergePatchFiles(translations, "es-ES");

        if (!CurrentCulture.Equals("es-ES", StringComparison.OrdinalIgnoreCase))
        {
            // A missing or unreadable localized file yields an empty dictionary, which leaves the
            // Spanish texts in place.
            var localized = LoadJson(CurrentCulture);
            MergePatchFiles(localized, CurrentCulture);

            foreach (var kv in localized)
                translations[kv.Key] = kv.Value;
        }

        _translations = translations;
        // This is set before the notifications below, so handlers that call T do not trigger
        // another load.
        _loaded = true;

        try
        {
            // A culture name the platform does not know can throw here. The catch then sets both
            // cultures to es-ES, while the translations already merged for the requested culture
            // stay.
            CultureInfo.CurrentCulture = new CultureInfo(CurrentCulture);
            CultureInfo.CurrentUICulture = new CultureInfo(CurrentCulture);
        }
        catch
        {
            CultureInfo.CurrentCulture = new CultureInfo("es-ES");
            CultureInfo.CurrentUICulture = new CultureInfo("es-ES");
        }

        LanguageChanged?.Invoke(null, EventArgs.Empty);
        // An empty property name tells binding clients that all properties changed, so every
        // indexer binding re-reads its key.
        Instance.AvisarCambioDeIdioma();
    }

    public static void SetLanguage(string culture)
    {
        Load(culture);
    }

    public static string T(string key)
    {
        EnsureLoaded();

        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        // A missing key falls back to the text after its last dot, so "Menu.Clientes" yields
        // "Clientes".
        return _translations.TryGetValue(key, out var value)
            ? value
            : LastPart(key);
    }

    public static string T(string key, string fallback)
    {
        EnsureLoaded();

        if (string.IsNullOrWhiteSpace(key))
            return fallback;

        // Unlike the one-argument overload, a missing key returns the caller's fallback as given,
        // even null.
        return _translations.TryGetValue(key, out var value)
            ? value
            : fallback;
    }

    public static string Translate(string key) => T(key);

    public static string Translate(string key, string fallback) => T(key, fallback);

    public static string NormalizeCulture(string? culture)
    {
        if (string.IsNullOrWhiteSpace(culture))
            return "es-ES";

        var value = culture.Trim();

        // Only these short or region forms are mapped, compared in lower case. Anything else comes
        // back trimmed with its original casing, so " en-gb " becomes "en-gb".
        return value.ToLowerInvariant() switch
        {
            "es" => "es-ES",
            "es-es" => "es-ES",
            "ca" => "ca-ES",
            "ca-es" => "ca-ES",
            "en" => "en-US",
            "en-us" => "en-US",
            "fr" => "fr-FR",
            "fr-fr" => "fr-FR",
            "gl" => "gl-ES",
            "gl-es" => "gl-ES",
            "oc" => "oc-ES",
            "oc-es" => "oc-ES",
            "aran" => "oc-ES",
            "aranes" => "oc-ES",
            "aranés" => "oc-ES",
            _ => value
        };
    }

    private static void EnsureLoaded()
    {
        if (!_loaded)
            Load("es-ES");
    }

    private static Dictionary<string, string> LoadJson(string culture)
    {
        // The first candidate that exists and parses to a non-null dictionary wins. Unreadable or
        // malformed files are skipped.
        foreach (var path in GetCandidatePaths(culture))
        {
            if (!File.Exists(path))
                continue;

            try
            {
                var json = File.ReadAllText(path);
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

                if (values != null)
                    return new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Seguimos intentando con el siguiente candidato.
            }
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> GetCandidatePaths(string culture)
    {
        var baseDir = AppContext.BaseDirectory;
        var currentDir = Directory.GetCurrentDirectory();

        yield return Path.Combine(baseDir, "Resources", "I18n", $"{culture}.json");
        yield return Path.Combine(currentDir, "Resources", "I18n", $"{culture}.json");

        // The Lang files use only the language part, so "ca-ES" looks for resources.ca.json.
        var shortCulture = culture.Split('-')[0].ToLowerInvariant();

        yield return Path.Combine(baseDir, "Lang", $"resources.{shortCulture}.json");
        yield return Path.Combine(currentDir, "Lang", $"resources.{shortCulture}.json");
    }

    private static void MergePatchFiles(Dictionary<string, string> target, string culture)
    {
        var prefix = $"{culture}.";

        var directories = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Resources", "I18n"),
            Path.Combine(Directory.GetCurrentDirectory(), "Resources", "I18n")
        };

        // File names already merged are skipped. A patch present in both directories, or in one
        // folder reached by both paths, is applied once, from the first directory.
        var loadedPatchFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory))
                continue;

            string[] patchFiles;

            try
            {
                patchFiles = Directory.GetFiles(directory, $"{prefix}*.patch.json");
            }
            catch
            {
                continue;
            }

            // Patches apply in file-name order, so a later name overrides keys set by an earlier
            // one.
            foreach (var patchFile in patchFiles.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(patchFile);

                if (!loadedPatchFiles.Add(name))
                    continue;

                try
                {
                    var json = File.ReadAllText(patchFile);
                    var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

                    if (values == null)
                        continue;

                    foreach (var kv in values)
                        target[kv.Key] = kv.Value;
                }
                catch
                {
                    // Un diccionario secundario no debe impedir abrir la aplicación.
                }
            }
        }
    }

    private static string LastPart(string key)
    {
        var index = key.LastIndexOf('.');

        // A key with no dot, or one ending in a dot, is returned whole.
        if (index < 0 || index >= key.Length - 1)
            return key;

        return key[(index + 1)..];
    }

    private static Dictionary<string, string> BuildFallbackSpanish()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Menu.Title"] = "Gestión",
            ["Menu.Clientes"] = "Clientes",
            ["Menu.Articulos"] = "Artículos",
            ["Menu.Proveedores"] = "Proveedores",
            ["Menu.Presupuestos"] = "Presupuestos",
            ["Docs.PresupuestoCliente"] = "Presupuestos de Cliente",
            ["Form_Articulos_Title"] = "Artículos"
        };
    }

    public static readonly TranslationProxy Instance = new();

    /// <summary>
    /// Exposes translations through a string indexer, so bindings such as "[Menu.Title]" read them
    /// and refresh when the language changes.
    /// </summary>
    public sealed class TranslationProxy : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string this[string key] => T(key);

        internal void AvisarCambioDeIdioma()
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
