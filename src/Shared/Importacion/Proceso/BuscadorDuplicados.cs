using SolvaDor.Shared.Importacion.Normalizacion;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>
/// Busca posibles duplicados de una fila importada, tanto entre las fichas de
/// terceros que ya existen en la base de datos como entre las filas anteriores
/// del propio fichero.
/// </summary>
internal sealed class BuscadorDuplicados
{
    private readonly bool _buscarPorNombre;

    /// <summary>
    /// NIF and code compare ignoring case; names and phones compare ordinally because they are
    /// already normalised.
    /// </summary>
    private readonly Dictionary<string, string> _porNif = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _porNombre = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _porTelefono = new(StringComparer.Ordinal);

    private readonly Dictionary<string, int> _ficheroNif = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _ficheroNombre = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _ficheroTelefono = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _ficheroCodigo = new(StringComparer.OrdinalIgnoreCase);

    public BuscadorDuplicados(IEnumerable<TerceroExistente> existentes, bool porNombre = true)
    {
        _buscarPorNombre = porNombre;
        foreach (var t in existentes)
        {
            var nif = ValidadorNif.Validar(t.Nif).Valor;
            // TryAdd keeps the first record for a repeated key, so a match always reports that
            // record's code.
            if (nif.Length > 0) _porNif.TryAdd(nif, t.Codigo);

            foreach (var nombre in new[] { t.NombreFiscal, t.Nombre })
            {
                var norm = Normalizar.NombreParaDuplicados(nombre);
                // Names under three characters after normalising are skipped here and in Nombres,
                // so very short names never match.
                if (norm.Length >= 3) _porNombre.TryAdd(norm, t.Codigo);
            }

            var tel = Normalizar.Telefono(t.Telefono).Valor;
            // Phones under nine characters are ignored here and in both lookups.
            if (tel.Length >= 9) _porTelefono.TryAdd(tel, t.Codigo);
        }
    }

    // --- Contra la base de datos ------------------------------------------

    public PosibleDuplicado? EnBaseDeDatos(FilaVistaPrevia fila)
    {
        if (!_buscarPorNombre) return null;

        var nif = fila.Valor("Nif");
        // The boolean is true only for a NIF match; name and phone matches pass false.
        if (nif.Length > 0 && _porNif.TryGetValue(nif, out var codigoNif))
            return new PosibleDuplicado(codigoNif, true,
                $"mismo NIF que la ficha {codigoNif}");

        foreach (var nombre in Nombres(fila))
            if (_porNombre.TryGetValue(nombre, out var codigoNombre))
                return new PosibleDuplicado(codigoNombre, false,
                    $"mismo nombre que la ficha {codigoNombre}");

        // El teléfono tiene menos peso que el NIF: dos personas distintas
        // pueden compartirlo (la empresa, la pareja), así que se avisa pero
        // no se descarta.
        var tel = fila.Valor("Telefono");
        if (tel.Length >= 9 && _porTelefono.TryGetValue(tel, out var codigoTel))
            return new PosibleDuplicado(codigoTel, false,
                $"mismo teléfono que la ficha {codigoTel}");

        return null;
    }

    // --- Dentro del fichero -----------------------------------------------

    /// <summary>
    /// Devuelve la fila anterior con la que se solapa, o null.
    /// </summary>
    public int? EnFichero(FilaVistaPrevia fila)
    {
        // Red rows with no Nombre are neither checked nor stored, so they never become the row
        // that later duplicates point to.
        if (fila.Estado == EstadoFila.Rojo && fila.Valor("Nombre") == "")
            return null;

        int? conflicto = null;

        var codigo = fila.Valor("Codigo");
        if (codigo.Length > 0)
        {
            // A repeated code is not stored again, so later repeats also point to the first row
            // with that code.
            if (_ficheroCodigo.TryGetValue(codigo, out var anterior)) conflicto = anterior;
            else _ficheroCodigo[codigo] = fila.FilaExcel;
        }

        if (!_buscarPorNombre) return conflicto;

        var nif = fila.Valor("Nif");
        var telefono = fila.Valor("Telefono");
        var nombres = Nombres(fila).ToList();

        // Only one conflict is reported. Code wins over NIF, then name, then phone, and once a key
        // matches the rest are not checked.
        if (conflicto is null)
        {
            if (nif.Length > 0 && _ficheroNif.TryGetValue(nif, out var anteriorNif)) conflicto = anteriorNif;
            else if (nombres.Select(n => _ficheroNombre.TryGetValue(n, out var f) ? f : (int?)null)
                            .FirstOrDefault(f => f.HasValue) is { } anteriorNombre) conflicto = anteriorNombre;
            else if (telefono.Length >= 9 && _ficheroTelefono.TryGetValue(telefono, out var anteriorTel)) conflicto = anteriorTel;
        }

        // Keys are stored even when this row already conflicts, and TryAdd keeps the earliest row.
        // If rows 5, 9 and 12 share a NIF, rows 9 and 12 both report 5 rather than forming a
        // chain.
        if (nif.Length > 0) _ficheroNif.TryAdd(nif, fila.FilaExcel);
        foreach (var n in nombres) _ficheroNombre.TryAdd(n, fila.FilaExcel);
        if (telefono.Length >= 9) _ficheroTelefono.TryAdd(telefono, fila.FilaExcel);

        return conflicto;
    }

    // --- Auxiliares -------------------------------------------------------

    /// <summary>Nombre fiscal y nombre comercial normalizados, sin repetir y
    /// descartando los de menos de tres caracteres.</summary>
    private static IEnumerable<string> Nombres(FilaVistaPrevia fila) =>
        new[]
        {
            fila.Valor("NombreFiscal"),
            fila.Valor("Nombre"),
        }
        .Select(Normalizar.NombreParaDuplicados)
        .Where(n => n.Length >= 3)
        .Distinct();
}
