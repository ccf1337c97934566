using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Las reglas sin base de datos del libro de cambios analíticos. Cómo comparar dos estados del
/// reparto de un apunte, comó deshacerse del ruido de la copia y comó guardar una fila, aparte
/// por si el módulo de Diagnóstico (Shared, sin acceso a datos) también hablara de ellos.
/// </summary>
public static class ReglasHistorialAnalitica
{
    // Separador dentro de lo que se guarda: entre centro e importe, y entre un centro y el
    // siguiente. Son los caracteres 1F y 1E, que no pueden aparecer ni en un código de centro
    // ni en un importe.
    private const char EntreCentros = '\u001E';
    private const char EntreCentroEImporte = '\u001F';

    /// <summary>
    /// Los nombres de las columnas que se añadieron para dejar registro completo (el reparto de
    /// porcentajes y las fechas y meses cambiados), aparte por si la base no las tiene. Mientras
    /// no estén, el programa sigue sabiendo guardar el libro de cambios tal y como estaba.
    /// </summary>
    public const string ColumnaMotivo = "Motivo";
    public const string ColumnaRepartoAnterior = "RepartoAnterior";
    public const string ColumnaRepartoNuevo = "RepartoNuevo";
    public const string ColumnaFechaAnterior = "FechaAnaliticaAnterior";
    public const string ColumnaFechaNueva = "FechaAnaliticaNueva";
    public const string ColumnaMesesAnterior = "MesesAnterior";
    public const string ColumnaMesesNuevo = "MesesNuevo";

    /// <summary>
    /// Compara el reparto de un estado con el del otro y devuelve cada cambio que haya habido,
    /// por apunte y eje. Las líneas de origen Reparto no cuentan.
    /// </summary>
    public static List<CambioDeAnalitica> LoQueHaCambiado(
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> antes,
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> despues,
        PorQueCambioLaAnalitica motivo,
        IReadOnlyCollection<ClaveDeUnApunte>? soloEstos = null)
    {
        var de = Indexar(antes);
        var a = Indexar(despues);
        // Keys are reduced to the day, as in Indexar. Without this, a filter key carrying a time
        // of day would never match an indexed key.
        var filtro = soloEstos == null
            ? null
            : new HashSet<ClaveDeUnApunte>(soloEstos.Select(Normalizada));

        var cambios = new List<CambioDeAnalitica>();
        // The union covers keys present before, after or in both. The ordering makes the output
        // deterministic, with the axis compared ordinally as a last tie-break.
        foreach (var (clave, eje) in de.Select(g => g.Key)
                                       .Union(a.Select(g => g.Key))
                                       .Where(k => filtro == null || filtro.Contains(k.Clave))
                                       .OrderBy(k => k.Clave.FechaAsiento).ThenBy(k => k.Clave.Asiento)
                                       .ThenBy(k => k.Clave.Seccion).ThenBy(k => k.Clave.Apunte)
                                       .ThenBy(k => k.Eje, StringComparer.Ordinal))
        {
            // The lookup indexer returns an empty sequence for a key missing on one side. A centre
            // added or removed is therefore compared against an empty split rather than failing.
            var repAntes = ElRepartoDe(de[(clave, eje)]);
            // The same holds for a key that exists only before.
            var repDespues = ElRepartoDe(a[(clave, eje)]);

            static ImputacionAnalitica Linea(string centro, decimal importe, string codEje)
                => new() { CodEje = codEje, CodCentro = centro, Importe = importe };

            // The leading 0 only fills the first slot of the pair this check expects. Each line is
            // rebuilt with the already normalised axis, so a difference in case or a blank axis
            // never counts as a change. Only the centre and amount of each line are compared.
            if (!ReglasBloqueoDeMeses.CambiaLaAnalitica(
                    repAntes.Select(x => (0, Linea(x.Centro, x.Importe, eje))),
                    repDespues.Select(x => (0, Linea(x.Centro, x.Importe, eje)))))
            {
                continue;
            }

            cambios.Add(new CambioDeAnalitica
            {
                FechaAsiento = clave.FechaAsiento,
                Asiento = clave.Asiento,
                Seccion = clave.Seccion,
                Apunte = clave.Apunte,
                CodEje = eje,
                CentroAnterior = repAntes.Count == 1 ? repAntes[0].Centro : "",
                CentroNuevo = repDespues.Count == 1 ? repDespues[0].Centro : "",
                RepartoAnterior = ComoSeGuardaElReparto(repAntes),
                RepartoNuevo = ComoSeGuardaElReparto(repDespues),
                Motivo = motivo
            });
        }

        return cambios;
    }

    /// <summary>
    /// Lo que ha cambiado no es el reparto entre centros, sino la fecha o los meses sobre los
    /// que se reparte. Solo mira los apuntes que están en los dos estados.
    /// </summary>
    public static List<CambioDeAnalitica> LoQueHaCambiadoDeFecha(
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> antes,
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> despues)
    {
        var de = PorApunte(antes);
        var a = PorApunte(despues);

        var cambios = new List<CambioDeAnalitica>();
        foreach (var clave in de.Keys.Where(k => a.ContainsKey(k))
                                     .OrderBy(k => k.FechaAsiento).ThenBy(k => k.Asiento)
                                     .ThenBy(k => k.Seccion).ThenBy(k => k.Apunte))
        {
            // Both date lists are non-empty, because every key of PorApunte has at least one line.
            // That is why [0], the earliest day, is always valid below.
            var fechasAntes = LasFechas(clave, de[clave]);
            var fechasDespues = LasFechas(clave, a[clave]);

            // Cuántos meses cuenta: los sobre los que se reparte, no las líneas, que pueden ser
            // varias sobre el mismo. Uno solo, o ninguno, no hay repartos.
            static int LosMeses(List<DateTime> fechas) => fechas.Count <= 1 ? 0 : fechas.Count;

            // The lists are distinct and sorted, so the order of the lines or repeated dates on
            // several lines never count as a change.
            if (fechasAntes.SequenceEqual(fechasDespues))
            {
                continue;
            }

            // El centro y el reparto del apunte, antes y después
            var repAntes = ElRepartoDe(de[clave]);
            var repDespues = ElRepartoDe(a[clave]);

            cambios.Add(new CambioDeAnalitica
            {
                FechaAsiento = clave.FechaAsiento,
                Asiento = clave.Asiento,
                Seccion = clave.Seccion,
                Apunte = clave.Apunte,
                CodEje = (a[clave][0].CodEje ?? "").Trim(),
                CentroAnterior = repAntes.Count == 1 ? repAntes[0].Centro : "",
                CentroNuevo = repDespues.Count == 1 ? repDespues[0].Centro : "",
                RepartoAnterior = ComoSeGuardaElReparto(repAntes),
                RepartoNuevo = ComoSeGuardaElReparto(repDespues),
                FechaAnaliticaAnterior = fechasAntes[0],
                FechaAnaliticaNueva = fechasDespues[0],
                MesesAnterior = LosMeses(fechasAntes),
                MesesNuevo = LosMeses(fechasDespues),
                Motivo = PorQueCambioLaAnalitica.FechaAnalitica
            });
        }

        return cambios;

        // Las fechas sobre las que se reparte el apunte: la de cada línea, como día y
        // distintas. La del propio apunte cuando una línea no la lleva.
        static List<DateTime> LasFechas(ClaveDeUnApunte clave, List<ImputacionAnalitica> suyas)
            => suyas.Select(l => (l.FechaAnalitica ?? clave.FechaAsiento).Date)
                    .Distinct()
                    .OrderBy(f => f)
                    .ToList();
    }

    /// <summary>
    /// La fecha del cambio en formato corto de la cultura indicada (o la actual). Vacía si
    /// es nula.
    /// </summary>
    public static string ComoSeDiceLaFecha(DateTime? fecha, System.Globalization.CultureInfo? cultura = null)
        => fecha?.ToString("d", cultura ?? System.Globalization.CultureInfo.CurrentCulture) ?? "";

    private static ClaveDeUnApunte Normalizada(ClaveDeUnApunte c) => c with { FechaAsiento = c.FechaAsiento.Date };

    /// <summary>
    /// Centres are trimmed and grouped without regard to case, and amounts are summed before
    /// rounding. For example, "a " 10.004 and "A" 10.004 become one entry of 20.01. The group key
    /// keeps the first spelling met.
    /// </summary>
    private static List<(string Centro, decimal Importe)> ElRepartoDe(IEnumerable<ImputacionAnalitica> imputaciones)
        => imputaciones.GroupBy(i => (i.CodCentro ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                       .Select(g => (Centro: g.Key, Importe: Math.Round(g.Sum(i => i.Importe), 2)))
                       .OrderBy(x => x.Centro, StringComparer.OrdinalIgnoreCase)
                       .ToList();

    /// <summary>
    /// Lo que toca guardar de un reparto para poder deshacerlo después: cada centro y su
    /// importe, separados por caracteres que no pueden aparecer en un código.
    /// </summary>
    public static string ComoSeGuardaElReparto(IEnumerable<(string Centro, decimal Importe)>? reparto)
        => string.Join(
            EntreCentros,
            (reparto ?? Enumerable.Empty<(string, decimal)>())
                .Select(x => (x.Centro ?? "").Trim() + EntreCentroEImporte
                             + Math.Round(x.Importe, 2).ToString("0.00",
                                 System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Lo que se guardó de un reparto, leído de nuevo como centro e importe.
    /// </summary>
    public static List<(string Centro, decimal Importe)> ElRepartoGuardado(string? guardado)
    {
        var rep = new List<(string, decimal)>();
        // Null or empty reads as a split with no centres, not as an error.
        if (string.IsNullOrEmpty(guardado))
        {
            return rep;
        }
        foreach (var trozo in guardado.Split(EntreCentros))
        {
            // The last separator is used, so the amount is always the final piece. Pieces with no
            // separator, or an amount that does not parse, are skipped rather than failing the
            // whole read.
            var medio = trozo.LastIndexOf(EntreCentroEImporte);
            if (medio < 0)
            {
                continue;
            }
            if (decimal.TryParse(trozo[(medio + 1)..],
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var importe))
            {
                rep.Add((trozo[..medio], importe));
            }
        }
        return rep;
    }

    /// <summary>
    /// Cómo se cuenta un lado del cambio en una sola línea: cada centro del reparto con su
    /// importe, o el centro solo cuando no hay reparto, o el texto de sin centro.
    /// </summary>
    public static string ComoSeDiceUnLado(string? centro, string? reparto, string sinCentro,
        System.Globalization.CultureInfo? cultura = null)
    {
        var loCultural = cultura ?? System.Globalization.CultureInfo.CurrentCulture;
        var rep = ElRepartoGuardado(reparto);
        if (rep.Count > 0)
        {
            // Display uses the given culture with two decimals. A stored centre that is empty
            // shows the text for no centre.
            return string.Join(" · ", rep.Select(x =>
                (x.Centro.Length == 0 ? sinCentro : x.Centro) + " " + x.Importe.ToString("N2", loCultural)));
        }
        // Without a stored split this falls back to the single centre, as in older rows that have
        // no split.
        var c = (centro ?? "").Trim();
        return c.Length == 0 ? sinCentro : c;
    }

    /// <summary>
    /// ¿Afecta a este centro el cambio de analítica? El centro buscado puede estar en el centro
    /// anterior, en el nuevo o en alguna línea de cualquiera de los dos repartos. Un centro en
    /// blanco los admite todos.
    /// </summary>
    public static bool TocaElCentro(CambioDeAnalitica cambio, string centro)
    {
        var buscado = (centro ?? "").Trim();
        if (buscado.Length == 0)
        {
            return true;
        }
        // The comparison trims and ignores case, matching how splits are grouped.
        bool E(string? x) => string.Equals((x ?? "").Trim(), buscado, StringComparison.OrdinalIgnoreCase);
        return E(cambio.CentroAnterior) || E(cambio.CentroNuevo)
            || ElRepartoGuardado(cambio.RepartoAnterior).Any(x => E(x.Centro))
            || ElRepartoGuardado(cambio.RepartoNuevo).Any(x => E(x.Centro));
    }

    /// <summary>
    /// ¿Cae el cambio dentro del periodo? Entra si su fecha de asiento, su fecha analítica
    /// anterior o la nueva están entre las dos fechas, o si el apunte está entre los ya sabidos
    /// del periodo.
    /// </summary>
    /// <param name="cuentanEnElPeriodo">
    /// Los apuntes ya sabidos del periodo, cuyo cambio cuenta dentro aunque ninguna de sus
    /// fechas caiga en él.
    /// </param>
    public static bool EntraEnElPeriodo(CambioDeAnalitica cambio, DateTime desde, DateTime hasta,
        System.Collections.Generic.IReadOnlySet<ClaveDeUnApunte>? cuentanEnElPeriodo)
    {
        // Both ends are inclusive and only the day is compared. A change at 18:00 on the "hasta"
        // day still falls inside.
        bool Dentro(DateTime? f) => f.HasValue && f.Value.Date >= desde.Date && f.Value.Date <= hasta.Date;
        return cambio != null && (Dentro(cambio.FechaAsiento) || Dentro(cambio.FechaAnaliticaAnterior)
            || Dentro(cambio.FechaAnaliticaNueva)
            || (cuentanEnElPeriodo != null && cuentanEnElPeriodo.Contains(
                ClaveDeUnApunte.De(cambio.FechaAsiento, cambio.Asiento, cambio.Seccion, cambio.Apunte))));
    }

    /// <summary>
    /// Filtra el libro de cambios: los que tocan el centro (<see cref="TocaElCentro"/>), los del
    /// usuario (en blanco = todos) y el asiento (0 = todos), y más recientes primero.
    /// </summary>
    public static List<CambioDeAnalitica> LosQueSeEnsenan(
        IEnumerable<CambioDeAnalitica> historial,
        string centro, string usuario, int asiento)
    {
        var u = (usuario ?? "").Trim();
        return (historial ?? Enumerable.Empty<CambioDeAnalitica>())
            .Where(x => x != null)
            .Where(x => TocaElCentro(x, centro))
            .Where(x => u.Length == 0 || (x.Usuario ?? "").Contains(u, StringComparison.OrdinalIgnoreCase))
            .Where(x => asiento <= 0 || x.Asiento == asiento)
            .OrderByDescending(x => x.Cuando ?? DateTime.MinValue)
            .ThenByDescending(x => x.IdHistorial)
            .ToList();
    }

    /// <summary>
    /// Lo que la base tiene guardado como motivo de un cambio, llevado a su representación.
    /// Un valor nulo o 0 se da por guardado antes de que esta columna existiera, y se lee como
    /// cambio masivo. Un valor que no es número, o un número que no es ningún motivo, se lee
    /// como que no hay.
    /// </summary>
    public static PorQueCambioLaAnalitica? ElMotivoGuardado(object? valor)
    {
        // A null or DBNull value is read as a mass change, the same as 0.
        if (valor == null || valor is DBNull)
        {
            return PorQueCambioLaAnalitica.CambioMasivo;
        }
        if (!int.TryParse(Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var numero))
        {
            return null;
        }
        if (numero == 0)
        {
            return PorQueCambioLaAnalitica.CambioMasivo;
        }
        // Numbers that are not a member of the enum give null instead of an out-of-range enum
        // value.
        return Enum.IsDefined(typeof(PorQueCambioLaAnalitica), numero)
            ? (PorQueCambioLaAnalitica)numero
            : null;
    }

    /// <summary>
    /// Las columnas que un cambio de estos aporta a la fila que se guarda de él, con su nombre y
    /// lo que va dentro. <paramref name="columnasDeLaTabla"/> son las que de verdad la tienen:
    /// las que falten se dejan fuera, para que una base que todavía no se haya actualizado
    /// también pueda guardar el cambio.
    /// </summary>
    public static List<(string Columna, object? Valor)> LoQueSeGuardaDeUnCambio(
        CambioDeAnalitica cambio,
        DateTime cuando,
        string usuario,
        IEnumerable<string> columnasDeLaTabla)
    {
        // Column names match without regard to case. A null column list leaves the row with
        // nothing to save.
        var tiene = new HashSet<string>(columnasDeLaTabla ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        var valores = new List<(string, object?)>
        {
            ("Fecha", cuando),
            ("Usuario", Recortado(usuario, 50)),
            ("FechaAsiento", cambio.FechaAsiento.Date),
            ("Asiento", cambio.Asiento),
            ("Apunte", cambio.Apunte),
            ("Seccion", cambio.Seccion),
            ("CodEje", Recortado(cambio.CodEje, 20)),
            ("CentroAnterior", Recortado(cambio.CentroAnterior, 20)),
            ("CentroNuevo", Recortado(cambio.CentroNuevo, 20)),
            (ColumnaMotivo, cambio.Motivo is { } m ? (int)m : (object?)null),
            (ColumnaRepartoAnterior, cambio.RepartoAnterior ?? ""),
            (ColumnaRepartoNuevo, cambio.RepartoNuevo ?? "")
        };

        // The date and month columns are added only when there is a value. A split of 0 months
        // (one date or none) is not written.
        if (cambio.FechaAnaliticaAnterior is { } fa)
        {
            valores.Add((ColumnaFechaAnterior, fa.Date));
        }
        if (cambio.FechaAnaliticaNueva is { } fn)
        {
            valores.Add((ColumnaFechaNueva, fn.Date));
        }
        if (cambio.MesesAnterior > 0)
        {
            valores.Add((ColumnaMesesAnterior, cambio.MesesAnterior));
        }
        if (cambio.MesesNuevo > 0)
        {
            valores.Add((ColumnaMesesNuevo, cambio.MesesNuevo));
        }

        // Only the columns the table has are kept, in the same order. With none of the new columns
        // the row still holds the original set.
        return valores.Where(x => tiene.Contains(x.Item1)).ToList();
    }

    private static string Recortado(string? texto, int largo)
    {
        var t = (texto ?? "").Trim();
        return t.Length > largo ? t[..largo] : t;
    }

    // El eje de una línea, en mayúsculas; en blanco se lee como el 1.
    internal static string ElEje(ImputacionAnalitica i)
    {
        var c = (i.CodEje ?? "").Trim();
        // A blank axis counts as "1". The value is upper-cased so that lines on the same axis
        // group together whatever their case.
        return (c.Length == 0 ? "1" : c).ToUpperInvariant();
    }

    // Las líneas de cada apunte y eje. Las de origen Reparto no cuentan.
    internal static ILookup<(ClaveDeUnApunte Clave, string Eje), ImputacionAnalitica> Indexar(
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> x)
        => (x ?? Enumerable.Empty<(ClaveDeUnApunte, ImputacionAnalitica)>())
            .Where(p => p.Imputacion != null && p.Imputacion.Origen != OrigenDeLaImputacion.Reparto)
            .ToLookup(p => (Clave: Normalizada(p.Clave), Eje: ElEje(p.Imputacion)), p => p.Imputacion);

    // Las líneas de cada apunte, agrupadas por su clave con la fecha como día. Las de origen
    // Reparto no cuentan.
    internal static Dictionary<ClaveDeUnApunte, List<ImputacionAnalitica>> PorApunte(
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)> x)
        => (x ?? Enumerable.Empty<(ClaveDeUnApunte, ImputacionAnalitica)>())
            .Where(p => p.Imputacion != null && p.Imputacion.Origen != OrigenDeLaImputacion.Reparto)
            .GroupBy(p => Normalizada(p.Clave))
            .ToDictionary(g => g.Key, g => g.Select(p => p.Imputacion).ToList());
}
