using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Clientes;

/// Lo de la pestaña Líneas: si la consulta se puede acotar a las líneas de ESTA
/// cabecera, por su cliente y sus columnas de número.
public static class ReglasLecturaDeLineas
{
    /// Si se acota la consulta o no: cuando la comparación no usa índice y hay
    /// columnas de número por las que acotar.
    public static bool SeAcotaPorElCliente(bool laComparacionUsaIndice, int cuantosNumeros)
        => !laComparacionUsaIndice && cuantosNumeros > 0;

    /// Las candidatas que de verdad existen, sin repetir.
    ///
    /// Y además hay que devolverlas con el nombre con el que están escritas en la
    /// base de datos, no con el que llega.
    public static List<string> LasColumnasDeNumeroDeLaCabecera(IEnumerable<string> candidatas, IEnumerable<string> lasQueExisten)
    {
        // Matching ignores case, so the result carries the database's spelling. For example, the
        // candidate "numero" comes back as "NUMERO".
        var existentes = new HashSet<string>(
            (lasQueExisten ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var resultado = new List<string>();
        foreach (var candidata in candidatas ?? Enumerable.Empty<string>())
        {
            var nombre = (candidata ?? "").Trim();
            if (nombre.Length == 0) continue;
            var real = existentes.FirstOrDefault(e => string.Equals(e, nombre, StringComparison.OrdinalIgnoreCase));
            // A candidate repeated with different casing is added only once, and candidates that
            // do not exist are dropped.
            if (real is not null && !resultado.Any(x => string.Equals(x, real, StringComparison.OrdinalIgnoreCase)))
                resultado.Add(real);
        }
        return resultado;
    }

    /// Por qué no se puede acotar, para escribírselo al técnico — texto vacío si se
    /// puede.
    public static string PorQueNoSePuedeAcotar(string tablaCabecera, string campoCliente, IEnumerable<string> columnasDeNumero)
    {
        if (string.IsNullOrWhiteSpace(tablaCabecera)) return "No se sabe de qué tabla son las cabeceras.";
        if (string.IsNullOrWhiteSpace(campoCliente)) return "La tabla de cabeceras no tiene columna de cliente.";
        // Blank column names do not count, so a list made only of blanks gives the same reason as
        // an empty list.
        if ((columnasDeNumero ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).ToList().Count == 0)
            return "La tabla de cabeceras no tiene ninguna columna de número reconocible.";
        return "";
    }

    /// <summary>
    /// Acotar is possible only when every check passes, which is exactly when the reason text is
    /// empty.
    /// </summary>
    public static bool SePuedeAcotar(string tablaCabecera, string campoCliente, IEnumerable<string> columnasDeNumero)
        => PorQueNoSePuedeAcotar(tablaCabecera, campoCliente, columnasDeNumero).Length == 0;
}
