/*
 * Finds a translation by reflection. Every assembly loaded in the AppDomain is scanned for types
 * whose names contain "Translation", "Idioma", "I18" or "Localiz". Each such type is probed for a
 * static method from a fixed list of names that takes one string and returns string. Any failure
 * while loading types or making the call becomes null, and the search moves on. A text is kept
 * only when EsTraduccionValida accepts it; otherwise the caller's fallback comes back.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace SolvaDor.Shared.Localization
{
    /// <summary>
    /// Traducción en runtime sin compilar la API de traducción actual.
    /// Busca helpers en los ensamblados cargados. Si no existe, vale el fallback.
    /// </summary>
    public static class RuntimeI18n
    {
        /// <summary>
        /// A blank key returns the fallback without scanning; otherwise the first accepted text, in
        /// assembly load order, wins.
        /// </summary>
        public static string T(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key))
                return fallback;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var translated = TryTranslateInAssembly(assembly, key);

                if (EsTraduccionValida(key, translated, fallback))
                    return translated!;
            }

            return fallback;
        }

        /// <summary>
        /// Rejects blank text and echoes of the key, comparing trimmed text and ignoring case: for
        /// key "Menu.Clientes.Title", both "menu.clientes.title" and "Title" fail.
        /// </summary>
        private static bool EsTraduccionValida(string key, string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var txt = value.Trim();

            // Si vuelve la clave completa, no es traducción.
            if (string.Equals(txt, key, StringComparison.OrdinalIgnoreCase))
                return false;

            // Si vuelve la parte final de la clave, por ejemplo Title, tampoco vale.
            var lastPart = key.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(lastPart) &&
                string.Equals(txt, lastPart, StringComparison.OrdinalIgnoreCase))
                return false;

            // Si vuelve una clave genérica, no es una traducción válida.
            if (!string.Equals(txt, fallback, StringComparison.OrdinalIgnoreCase) &&
                new[]
                {
                    "Title", "Tab", "Name", "Code", "Placeholder", "Additional", "Selection", "General",
                    "New", "Edit", "Delete", "Print", "Refresh", "Search", "First", "Previous", "Next", "Last",
                    "Exit", "Accept", "Cancel", "Select", "NuevaTarifa"
                }.Any(v => string.Equals(txt, v, StringComparison.OrdinalIgnoreCase)))
                return false;

            // Reached only when no rule above matched; a generic word such as "Cancel" still
            // passes when it equals the fallback itself, because the list check is skipped in that
            // case.
            return true;
        }

        /// <summary>
        /// Returns the first non-blank string from any matching type in this assembly, before T
        /// checks it, so once one type answers the other types in the same assembly are not tried.
        /// </summary>
        private static string? TryTranslateInAssembly(Assembly assembly, string key)
        {
            Type[] types;
            try
            {
                // GetTypes can throw when some types fail to load; such an assembly is then
                // skipped whole.
                types = assembly.GetTypes();
            }
            catch
            {
                return null;
            }

            foreach (var type in types)
            {
                if (!type.Name.Contains("Translation", StringComparison.OrdinalIgnoreCase) &&
                    !type.Name.Contains("Idioma", StringComparison.OrdinalIgnoreCase) &&
                    !type.Name.Contains("I18", StringComparison.OrdinalIgnoreCase) &&
                    !type.Name.Contains("Localiz", StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var methodName in new[] { "T", "Translate", "Traducir", "Get", "GetText", "GetString", "ObtenerTexto" })
                {
                    var result = TryStaticMethod(type, methodName, key);
                    if (!string.IsNullOrWhiteSpace(result))
                        return result;
                }
            }

            return null;
        }

        private static string? TryStaticMethod(Type type, string methodName, string key)
        {
            try
            {
                // Looks for an overload with exactly one string parameter, public or not, static
                // only, so instance methods with the same name are ignored.
                var method = type.GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string) },
                    null);

                if (method is null || method.ReturnType != typeof(string))
                    return null;

                return method.Invoke(null, new object[] { key }) as string;
            }
            catch
            {
                // Si no vale, seguimos con el fallback.
                return null;
            }
        }
    }
}
