using System.Reflection;
using System.Threading.Tasks;

namespace SolvaDor.Shared.Interfaz;

/// <summary>
/// De lo que trae un arrastre a la ruta del fichero. Se mira por reflexión, sin depender
/// de los tipos de la interfaz.
/// </summary>
public static class RutasDeLoQueSeArrastra
{
    /// <summary>Lo que lleva el arrastre, por sus dos formas de llegar: DataTransfer y Data.</summary>
    private static object? LoQueLleva(object? argumentosDelArrastre)
    {
        if (argumentosDelArrastre is null)
        {
            return null;
        }

        var destino = argumentosDelArrastre.GetType();
        // DataTransfer is tried before Data; the first property that exists and is not null wins.
        var loQueLleva = destino.GetProperty("DataTransfer")?.GetValue(argumentosDelArrastre)
            ?? (destino.GetProperty("Data")?.GetValue(argumentosDelArrastre));

        return loQueLleva;
    }

    /// <summary>La ruta de un fichero del arrastre, null si no se ve o no es un fichero.</summary>
    public static string? PrimeraRuta(object? argumentosDelArrastre)
    {
        var loQueLleva = LoQueLleva(argumentosDelArrastre);
        if (loQueLleva is null)
        {
            return null;
        }

        // Primero las listas de ficheros.
        foreach (var metodo in new[] { "GetFiles", "GetFileNames" })
        {
            // File lists come before text, so a drop with both returns the file.
            var ruta = PrimeraRutaDe(Llamar(loQueLleva, metodo));
            if (!string.IsNullOrWhiteSpace(ruta))
            {
                return ruta;
            }
        }

        // Si no, el texto del arrastre, que puede ser una ruta.
        foreach (var metodo in new[] { "GetText", "GetTextAsync" })
        {
            var quiereTexto = Llamar(loQueLleva, metodo);
            if (quiereTexto is Task quiereTarea)
            {
                // Blocks until the async text arrives; Result is read by reflection because the
                // task's generic type is not known here.
                quiereTarea.GetAwaiter().GetResult();
                quiereTexto = quiereTarea.GetType().GetProperty("Result")?.GetValue(quiereTarea);
            }

            var texto = PrimeraRutaDe(quiereTexto);
            if (!string.IsNullOrWhiteSpace(texto))
            {
                return texto;
            }
        }
        return null;
    }

    /// <summary>Si el arrastre trae algún fichero, aunque la ruta no se vea.</summary>
    public static bool TraeAlgunFichero(object? argumentosDelArrastre)
    {
        var loQueLleva = LoQueLleva(argumentosDelArrastre);
        if (loQueLleva is null)
        {
            return false;
        }

        // Solo dice si hay algo en GetFiles o GetFileNames, no da la ruta.
        foreach (var metodo in new[] { "GetFiles", "GetFileNames" })
        {
            var quiereTexto = Llamar(loQueLleva, metodo);
            if (quiereTexto is string unaRuta)
            {
                // One path given as a string counts only if it is not blank; the file's existence
                // is not checked.
                return unaRuta.Trim().Length > 0;
            }
            // Non-empty list: the first element alone proves a file, even if its path cannot be
            // read.
            if (quiereTexto is System.Collections.Generic.IEnumerable<object> unaLista)
            {
                foreach (var _ in unaLista)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// La ruta del primer fichero en algo ya sacado del arrastre.
    /// </summary>
    public static string? PrimeraRutaDeLoQueSea(object? valor)
        => PrimeraRutaDe(valor);

    private static object? Llamar(object destino, string metodo)
    {
        try
        {
            // Only overloads with no parameters are found; a missing method gives null instead of
            // an error.
            return destino.GetType().GetMethod(metodo, System.Type.EmptyTypes)?.Invoke(destino, null);
        }
        catch (System.Exception)
        {
            // Si el método falla, como si no hubiera nada.
            return null;
        }
    }

    private static string? PrimeraRutaDe(object? valor)
    {
        // Se prueban varias formas y se sigue con la primera que devuelva un fichero.
        if (valor is null)
        {
            return null;
        }

        if (valor is string texto)
        {
            return LimpiarRuta(texto);
        }

        if (valor is System.Collections.Generic.IEnumerable<object> lista)
        {
            foreach (var elemento in lista)
            {
                var ruta = PrimeraRutaDe(elemento);
                if (!string.IsNullOrWhiteSpace(ruta))
                {
                    return ruta;
                }
            }
        }

        // IStorageFile, IStorageFolder y lo demás que llegue: camino y ruta local.
        var camino = Llamar(valor, "TryGetLocalPath") as string;
        if (!string.IsNullOrWhiteSpace(camino))
        {
            return camino;
        }

        var propiedadPath = valor.GetType().GetProperty("Path")?.GetValue(valor);
        if (propiedadPath is string texto2)
        {
            return LimpiarRuta(texto2);
        }
        if (propiedadPath is System.Uri donde)
        {
            // A relative Uri has no LocalPath, so its raw text is used.
            return LimpiarRuta(donde.IsAbsoluteUri ? donde.LocalPath : donde.ToString());
        }

        return null;
    }

    /// <summary>Una ruta que exista, quitándole las comillas, el file:// y las líneas de más.</summary>
    private static string? LimpiarRuta(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        var ruta = texto.Trim().Trim('"');
        if (ruta.StartsWith("file://", System.StringComparison.OrdinalIgnoreCase)
            && System.Uri.TryCreate(ruta, System.UriKind.Absolute, out var direccion))
        {
            ruta = direccion.LocalPath;
        }

        // Multi-line text, such as several dropped paths, returns the first line that is an
        // existing file.
        foreach (var linea in ruta.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var candidata = linea.Trim().Trim('"');
            if (System.IO.File.Exists(candidata))
            {
                return candidata;
            }
        }

        // Null unless the whole cleaned text is an existing file, so plain text never passes as a
        // path.
        return System.IO.File.Exists(ruta) ? ruta : null;
    }
}
