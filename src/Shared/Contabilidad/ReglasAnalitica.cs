namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Cuándo una cuenta lleva apunte analítico y cómo se reparte un importe entre centros.
/// De fábrica, las cuentas de gasto (6) y de ingreso (7); con los rangos pueden añadirse
/// cuentas de fuera de estos dos grupos, y tanto 6 como 7 pueden no aplicarse.
/// </summary>
public static class ReglasAnalitica
{
    /// <summary>El eje analítico por defecto.</summary>
    public const string EjePorDefecto = "1";

    /// <summary>
    /// La columna que guarda de qué centro viene el reparto de cada imputación.
    /// </summary>
    public const string ColumnaDelCentroDelReparto = "CentroOrigenReparto";

    /// <summary>
    /// Los rangos de fábrica: las cuentas de gasto (6) y de ingreso (7), una fila cada uno.
    /// </summary>
    public static List<RangoDeCuentasAnaliticas> RangosDeFabrica() =>
    [
        new () { Desde = "6", Hasta = "6", Uso = UsoDeLaAnalitica.Opcional },
        new () { Desde = "7", Hasta = "7", Uso = UsoDeLaAnalitica.Opcional },
    ];

    /// <summary>
    /// Qué hace la analítica con una cuenta. El rango más específico (más dígitos) es el que
    /// manda, así que los rangos pueden solaparse sin romper nada: pueden añadirse las excepciones
    /// una por una encima de uno general.
    ///
    /// <para>La cuenta se corta a la longitud del rango, y los extremos se rellenan por la
    /// derecha: <c>Desde</c> con ceros y <c>Hasta</c> con nueves.
    /// </para>
    /// </summary>
    public static UsoDeLaAnalitica QueHaceLaAnaliticaCon(
        string cuenta, IEnumerable<RangoDeCuentasAnaliticas>? rangos)
    {
        var c = (cuenta ?? "").Trim();
        if (c.Length == 0 || rangos is null)
        {
            return UsoDeLaAnalitica.NoSeUsa;
        }

        var uso = UsoDeLaAnalitica.NoSeUsa;
        var mayor = -1;
        foreach (var r in rangos)
        {
            if (r is null)
            {
                continue;
            }

            var desde = (r.Desde ?? "").Trim();
            var hasta = (r.Hasta ?? "").Trim();
            if (desde.Length == 0 || hasta.Length == 0)
            {
                continue;
            }

            // The length comes from the longer bound, and the shorter bound is padded. Desde "62"
            // with Hasta "629" compares as 620..629.
            var longitud = Math.Max(desde.Length, hasta.Length);
            if (c.Length < longitud)
            {
                // Accounts shorter than the range never match, so "6" does not fall within a range
                // "62".
                continue;
            }

            var cuentaPorEsaLongitud = c[..longitud];
            // The comparison is ordinal, character by character. It works as a numeric comparison
            // only because both sides have the same length.
            if (string.CompareOrdinal(cuentaPorEsaLongitud, desde.PadRight(longitud, '0')) >= 0
                && string.CompareOrdinal(cuentaPorEsaLongitud, hasta.PadRight(longitud, '9')) <= 0
                && longitud > mayor)
            {
                mayor = longitud;
                uso = r.Uso;
            }
        }

        return uso;
    }

    /// <summary>
    /// Si un <b>tipo de asiento</b> lleva analítica: no la lleva si está en la lista de
    /// excluidos, sin distinguir mayúsculas. Sin lista, todos la llevan.
    /// </summary>
    public static bool ElAsientoCuentaParaLaAnalitica(
        string tipoDeAsiento, IEnumerable<string>? tiposExcluidos)
    {
        // A blank or null type becomes empty, and it is excluded only if the list contains a
        // non-blank match, which an empty string can never be.
        var t = (tipoDeAsiento ?? "").Trim().ToUpperInvariant();
        if (tiposExcluidos is null)
        {
            return true;
        }

        foreach (var x in tiposExcluidos)
        {
            if (!string.IsNullOrWhiteSpace(x) && string.Equals(t, x.Trim().ToUpperInvariant(), StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Si las líneas del reparto suman el 100 %. Sin líneas, no.
    /// </summary>
    public static bool LosPorcentajesSuman100(IEnumerable<LineaDeReparto>? lineas)
    {
        if (lineas is null || !lineas.Any())
        {
            return false;
        }

        // This is an exact comparison without tolerance: 33.33 × 3 = 99.99 does not sum to 100.
        // Null lines count as zero.
        return lineas.Sum(l => l?.Porcentaje ?? 0m) == 100m;
    }

    // ===== la imputación y su reparto =====

    /// <summary>
    /// Reparte <paramref name="importe"/> entre las líneas, una imputación por línea con centro.
    /// El redondeo que sobre o falte va al trozo mayor, para que vuelva a cuadrar.
    ///
    /// <para>Dejar los céntimos al de más importe y no al primero es a propósito: en el
    /// primero el sobrante puede ser desproporcionado con su trozo, y en el mayor es justo lo
    /// esperado.
    /// </para>
    /// </summary>
    public static List<ImputacionAnalitica> Repartir(decimal importe, IReadOnlyList<LineaDeReparto>? lineas,
        OrigenDeLaImputacion origen, int idRegla = 0, int idReparto = 0, int idPlantilla = 0)
    {
        var resultado = new List<ImputacionAnalitica>();
        if (lineas is null || lineas.Count == 0)
        {
            return resultado;
        }

        // Sin centro no hay imputación: lo que se suma aquí sería un apunte fantasma.
        var utiles = lineas.Where(l => l is not null && !string.IsNullOrWhiteSpace(l.CodCentro)).ToList();
        if (utiles.Count == 0)
        {
            return resultado;
        }

        var acumulado = 0m;
        foreach (var l in utiles)
        {
            // Each piece is rounded on its own. Example: 100 at 33.33 % three times gives 33.33
            // each, 99.99 in total, and a remainder of 0.01.
            var importeLinea = decimal.Round(importe * l.Porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
            acumulado += importeLinea;
            resultado.Add(new ImputacionAnalitica
            {
                CodEje = l.CodEje, CodCentro = l.CodCentro.Trim(), Importe = importeLinea, Porcentaje = l.Porcentaje,
                Origen = origen, IdRegla = idRegla, Unidades = l.Unidades, IdReparto = idReparto, IdPlantilla = idPlantilla,
            });
        }

        var resto = decimal.Round(importe - acumulado, 2, MidpointRounding.AwayFromZero);
        if (resto == 0m)
        {
            return resultado;
        }

        var pos = 0;
        // The largest piece is chosen by absolute value, so negative amounts work too. On a tie,
        // the earliest piece stays.
        var mayorImporte = Math.Abs(resultado[0].Importe);
        for (var i = 1; i < resultado.Count; i++)
        {
            if (Math.Abs(resultado[i].Importe) > mayorImporte)
            {
                mayorImporte = Math.Abs(resultado[i].Importe);
                pos = i;
            }
        }

        var r = resultado[pos];
        // The imputations are immutable, so the adjusted piece is rebuilt field by field. Any new
        // field must be copied here as well, or it will be lost.
        resultado[pos] = new ImputacionAnalitica
        {
            CodEje = r.CodEje, CodCentro = r.CodCentro, Importe = r.Importe + resto, Porcentaje = r.Porcentaje,
            Origen = r.Origen, IdRegla = r.IdRegla, Unidades = r.Unidades, IdReparto = r.IdReparto, IdPlantilla = r.IdPlantilla,
        };
        return resultado;
    }

    /// <summary>
    /// Si la suma de las imputaciones de un eje cuadra con el importe del apunte.
    /// </summary>
    public static bool CuadraElApunte(IEnumerable<ImputacionAnalitica>? imputaciones, string? codEje, decimal importeDelApunte)
    {
        // Si no hay nada que sumar, solo cuadra si lo esperado también es cero.
        if (imputaciones is null)
        {
            return importeDelApunte == 0m;
        }

        var eje = (codEje ?? "").Trim();
        // The axis is compared trimmed and case-insensitive. The sum must be exact to the cent,
        // with no rounding.
        return imputaciones.Where(i => i is not null && string.Equals((i.CodEje ?? "").Trim(), eje, StringComparison.OrdinalIgnoreCase)).Sum(i => i.Importe)
               == importeDelApunte;
    }

    /// <summary>
    /// Debe counts as positive and Haber as negative, so a credit entry has a negative amount.
    /// </summary>
    public static decimal ElImporteDeUnApunte(decimal debe, decimal haber) => debe - haber;

    /// <summary>
    /// Una sola imputación del 100 % al centro que el apunte llevaba en su columna, para que
    /// no se pierda al pasar a la analítica.
    ///
    /// <para>Si el apunte no tiene centro, no hay nada que migrar y no se escribe
    /// ninguna.
    /// </para>
    /// </summary>
    public static List<ImputacionAnalitica> LoQueSeMigraDeLaColumna(
        string? centroDeLaColumna, decimal importeDelApunte, string? codEje) =>
        string.IsNullOrWhiteSpace(centroDeLaColumna)
            ? []
            : new()
              {
                  new ImputacionAnalitica
                  {
                      // The amount is taken as it is, without rounding, and the origin is marked
                      // as migration so it can be told apart from a distribution.
                      CodEje = (codEje ?? "").Trim(), CodCentro = centroDeLaColumna!.Trim(),
                      Importe = importeDelApunte, Porcentaje = 100m, Origen = OrigenDeLaImputacion.Migracion,
                  },
              };

    /// <summary>
    /// Cómo se enseña un porcentaje en pantalla: hasta dos decimales y el signo detrás.
    /// </summary>
    public static string ComoSeDiceElPorcentaje(decimal porcentaje) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.##} %", porcentaje);

    // ---- La imputación y lo que se guarda en la base

    /// <summary>
    /// Las columnas y valores que se guardan de una imputación, solo las que existen en la
    /// tabla. Sin lista de columnas, todas. Sin imputación, ninguna.
    /// </summary>
    public static List<(string Columna, object Valor)> LoQueSeGuardaDeUnaImputacion(ImputacionAnalitica? imputacion, IEnumerable<string>? columnasQueHay)
    {
        var fuera = new List<(string Columna, object Valor)>();
        if (imputacion is null)
        {
            return fuera;
        }

        // A null list means no filtering at all. The names are compared without case, so "importe"
        // matches "Importe".
        var hay = columnasQueHay is null ? null : new HashSet<string>(columnasQueHay.Where(x => x is not null), StringComparer.OrdinalIgnoreCase);
        void Añadir(string columna, object valor)
        {
            if (hay is null || hay.Contains(columna))
            {
                fuera.Add((columna, valor));
            }
        }

        Añadir("CodEje", (imputacion.CodEje ?? "").Trim());
        Añadir("CodCentro", (imputacion.CodCentro ?? "").Trim());
        Añadir("Importe", imputacion.Importe);
        Añadir("Porcentaje", imputacion.Porcentaje);
        Añadir("Unidades", imputacion.Unidades);
        Añadir("Origen", (int)imputacion.Origen);
        Añadir("IdRegla", imputacion.IdRegla);
        Añadir("IdReparto", imputacion.IdReparto);
        Añadir("IdPlantilla", imputacion.IdPlantilla);
        // CentroOrigenDelReparto is saved under its own column name, which is declared as a
        // constant so this code and the list of extra columns use the same name.
        Añadir(ColumnaDelCentroDelReparto, (imputacion.CentroOrigenDelReparto ?? "").Trim());
        return fuera;
    }

    private static readonly string[] LasDeSiempre = ["CodEje", "CodCentro", "Importe", "Porcentaje", "Origen"];

    /// <summary>
    /// Las columnas de la imputación que hay en la tabla, fuera de las de siempre.
    /// </summary>
    public static List<string> LasQueSePerdianAntesDeLaR781(IEnumerable<string>? columnasQueHay) =>
        [.. LoQueSeGuardaDeUnaImputacion(new ImputacionAnalitica(), columnasQueHay).Select(c => c.Columna).Where(c => !LasDeSiempre.Contains(c, StringComparer.OrdinalIgnoreCase))];
}
