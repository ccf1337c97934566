/*
 * Works out how a spreadsheet of string rows sets cost centres on journal lines that are already
 * posted, and builds the template that feeds that spreadsheet. The map `donde` (field name to
 * column index) is used everywhere. PorQueNoSePuedeLeerElFichero checks the title row.
 * LoQueVaAPasar gives every row a status and a reason. LoQueSeEscribe and LaCuenta then work from
 * that returned list, and LoQueSeVaAHacer turns the counts into a sentence. The template helpers
 * give the titles, the sample rows and one row per pending line, all in the same nine-column
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Importacion.Normalizacion;
using static SolvaDor.Shared.I18n.LanguageService;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Importar la analítica de los apuntes contables ya grabados: pone los centros
/// de coste a los apuntes que ya existen, por la fecha, el asiento, la sección y
/// el número de apunte que lleva cada fila del fichero.
/// </summary>
public static class ReglasImportarAnaliticaDeApuntes
{
    /// <summary>
    /// Maps each field name used in `donde` to the header texts accepted for it. Lookups by field
    /// name ignore case. The aliases inside each array are plain strings, so whatever matches
    /// headers against them decides how they compare.
    /// </summary>
    public static readonly Dictionary<string, string[]> Columnas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Fecha"] = new[] { "fecha", "fechaasiento", "fecha asiento", "date" },
        ["Asiento"] = new[] { "asiento", "numasiento", "nasiento", "n asiento", "entry" },
        ["Seccion"] = new[] { "seccion", "sección", "serie", "section" },
        ["Apunte"] = new[] { "apunte", "linea", "línea", "napunte", "line" },
        ["Centro"] = new[] { "centro", "codcentro", "centro de coste", "centrocoste", "cost centre", "cost center" },
        ["Porcentaje"] = new[] { "porcentaje", "pct", "tanto por ciento", "percent", "percentage" },
    };

    /// <summary>
    /// The nine columns of every template row. Only the first six are read back on import. Cuenta,
    /// Concepto and Importe have no entry in Columnas and only help the user recognise the line.
    /// </summary>
    public static readonly string[] TitulosDeLaPlantilla =
        { "Fecha", "Asiento", "Seccion", "Apunte", "Centro", "Porcentaje", "Cuenta", "Concepto", "Importe" };

    /// <summary>Por qué no se puede leer el fichero, o "" si se puede.</summary>
    public static string PorQueNoSePuedeLeerElFichero(Dictionary<string, int> donde)
    {
        // A null map counts as empty, so all four required fields are reported as missing.
        var d = donde ?? new Dictionary<string, int>();

        // Only Fecha, Asiento, Apunte and Centro are required. Seccion and Porcentaje may be
        // absent.
        var quedan = new List<string>();
        if (!d.ContainsKey("Fecha"))   quedan.Add(T("Analitica.Regla.ImportarAnaliticaDeApuntes.1", "la fecha"));
        if (!d.ContainsKey("Asiento")) quedan.Add(T("Analitica.Regla.ImportarAnaliticaDeApuntes.2", "el asiento"));
        if (!d.ContainsKey("Apunte"))  quedan.Add(T("Analitica.Regla.ImportarAnaliticaDeApuntes.3", "el apunte"));
        if (!d.ContainsKey("Centro"))  quedan.Add(T("Analitica.Regla.ImportarAnaliticaDeApuntes.4", "el centro"));

        // An empty string means the titles are usable. LoQueVaAPasar tests it by Length.
        if (quedan.Count == 0) return "";

        // Builds a list in the form "a, b ni c". With fecha and centro missing, {0} is "la fecha",
        // {1} is " ni " and {2} is "el centro". With only one missing, {0} and {1} are empty.
        return string.Format(System.Globalization.CultureInfo.CurrentCulture,
            T("Analitica.Regla.ImportarAnaliticaDeApuntes.5", "En la fila de los títulos no se encuentra {0}{1}{2}. Descarga la plantilla con el botón de al lado y copia tus datos en ella, o pon en la fila de los títulos los que lleva la plantilla."),
            string.Join(", ", quedan.Take(quedan.Count - 1)),
            quedan.Count > 1 ? T("Analitica.Regla.ImportarAnaliticaDeApuntes.6", " ni ") : "",
            quedan[quedan.Count - 1]);
    }

    /// <summary>
    /// Desde qué a qué fecha van los apuntes del fichero.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta)? ElPeriodoDelFichero(
        IEnumerable<string[]> filas, Dictionary<string, int> donde)
    {
        // Without a date column there is no period to report, so the result is null rather than an
        // empty range.
        var d = donde ?? new Dictionary<string, int>();
        if (!d.ContainsKey("Fecha")) return null;

        // Null rows and dates that Normalizar.Fecha cannot parse are skipped, and the time of day
        // is dropped. Rows with errors elsewhere still count if their date parses.
        var fechas = (filas ?? Enumerable.Empty<string[]>())
            .Where(f => f != null)
            .Select(f => Normalizar.Fecha(Celda(f, d, "Fecha")))
            .Where(x => x.HasValue)
            .Select(x => x!.Value.Date)
            .ToList();

        // Null when no date parsed. With dates 31/01 and 15/01, the result is (15/01, 31/01)
        // whatever their row order.
        return fechas.Count == 0 ? null : (fechas.Min(), fechas.Max());
    }

    /// <summary>
    /// Lo que va a pasar con cada fila del fichero: si se imputa, si sustituye la
    /// analítica que había, si ya estaba igual o si no se puede grabar y por qué.
    /// Cada apunte se graba entero o no se graba.
    /// </summary>
    public static List<FilaDeAnaliticaLeida> LoQueVaAPasar(
        IEnumerable<string[]> filas,
        Dictionary<string, int> donde,
        IEnumerable<ApunteConAnalitica> apuntes,
        IEnumerable<(ClaveDeUnApunte Clave, ImputacionAnalitica Imputacion)>? lasQueHay,
        IEnumerable<CentroDeCoste> centros,
        DateTime? ultimoMesBloqueado,
        int primeraFila = 2,
        string? codEje = null)
    {
        // Everything is returned through this list. Invalid rows go in first, then each group of
        // rows for a line, and all are sorted at the end.
        var salida = new List<FilaDeAnaliticaLeida>();
        var d = donde ?? new Dictionary<string, int>();

        // If a required title is missing, no row is judged and the list comes back empty. LaCuenta
        // then gives all zeros.
        if (PorQueNoSePuedeLeerElFichero(d).Length > 0) return salida;

        // The axis is resolved once. The same value filters existing imputations, checks each
        // centre and is set on every new distribution line.
        var eje = ReglasEjesAnaliticos.ElEje(codEje);

        // Los apuntes por clave, para encontrar cada fila en su asiento.
        var delApunte = new Dictionary<ClaveDeUnApunte, ApunteConAnalitica>();
        // If two posted lines give the same key, the later one overwrites the earlier. Centres
        // work the other way, where the first code wins. Only lines present here can receive an
        // import.
        foreach (var a in (apuntes ?? Enumerable.Empty<ApunteConAnalitica>()).Where(a => a != null))
            delApunte[ClaveDeUnApunte.De(a.FechaAsiento, a.Asiento, a.Seccion, a.Apunte)] = a;

        // Si un código sale dos veces, manda el primero.
        var centrosPorCodigo = (centros ?? Enumerable.Empty<CentroDeCoste>())
            .Where(c => c != null && (c.CodCentro ?? "").Trim().Length > 0)
            .GroupBy(c => c.CodCentro.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Lo que ya tienen imputado los apuntes en este eje, sin lo que viene de un reparto.
        var reparto = (lasQueHay ?? Enumerable.Empty<(ClaveDeUnApunte, ImputacionAnalitica)>())
            .Where(x => x.Imputacion != null
                     && x.Imputacion.Origen != OrigenDeLaImputacion.Reparto
                     && ReglasEjesAnaliticos.EsDelEje(x.Imputacion.CodEje, eje))
            .ToLookup(x => x.Clave, x => x.Imputacion);

        // 1) Lo que el fichero dice de cada fila, sin mirar aún nada más.
        var leidas = new List<(FilaDeAnaliticaLeida Fila, bool HaceFalta)>();
        // Row numbers start at primeraFila, 2 by default, so that the first data row lines up with
        // the spreadsheet row under the titles.
        int fila = primeraFila;

        foreach (var f in filas ?? Enumerable.Empty<string[]>())
        {
            // The counter moves before the blank-row test, so skipped rows still use up a number
            // and later numbers keep matching the sheet.
            int numero = fila++;
            // Wholly blank rows produce no output at all and do not count as bad rows.
            if (f == null || f.All(string.IsNullOrWhiteSpace)) continue;

            var trozoFecha = Celda(f, d, "Fecha").Trim();
            var fecha = Normalizar.Fecha(trozoFecha);
            var asiento = Entero(Celda(f, d, "Asiento"));
            var apunte = Entero(Celda(f, d, "Apunte"));

            // La sección es opcional.
            var seccionTrozo = d.ContainsKey("Seccion") ? Celda(f, d, "Seccion").Trim() : "";
            // A missing Seccion column is passed to ComoNumero as empty text. A null or negative
            // result is rejected at the section check below.
            int? seccion = ReglasSeccionDeLaImputacion.ComoNumero(seccionTrozo);

            var tronoCentro = Celda(f, d, "Centro").Trim();
            // Centre codes were trimmed, blanks were dropped and matching ignores case. So "
            // tienda1" finds TIENDA1, and the row keeps the master's spelling.
            centrosPorCodigo.TryGetValue(tronoCentro, out var centro);

            var tronoPorcentaje = d.ContainsKey("Porcentaje") ? Celda(f, d, "Porcentaje").Trim() : "";
            // A missing column or a blank cell means 100 %. Text that cannot be parsed gives null,
            // and it is only reported if every check before it passes.
            var porcentaje = tronoPorcentaje.Length == 0 ? 100m : Decimal(tronoPorcentaje);

            // The checks run in a fixed order and only the first failure is kept. For example, a
            // row with a bad date and an unknown centre reports just the date.
            var porQueNo = "";

            if (!fecha.HasValue)
                porQueNo = trozoFecha.Length == 0 ? T("Analitica.Regla.ImportarAnaliticaDeApuntes.7", "Falta la fecha.") : string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.8", "La fecha «{0}» no se entiende."), trozoFecha);
            else if (asiento is null or <= 0)
                porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.9", "El número de asiento «{0}» no vale."), Celda(f, d, "Asiento").Trim());
            else if (apunte is null or <= 0)
                porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.10", "El número de apunte «{0}» no vale."), Celda(f, d, "Apunte").Trim());
            else if (seccion is null or < 0)
                porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.11", "La sección «{0}» no vale."), seccionTrozo);
            else if (tronoCentro.Length == 0)
                porQueNo = T("Analitica.Regla.ImportarAnaliticaDeApuntes.12", "Falta el centro.");
            else if (centro == null)
                porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.13", "El centro «{0}» no existe."), tronoCentro);
            else if (!ReglasEjesAnaliticos.EsDelEje(centro.CodEje, eje))
                porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.14", "El centro «{0}» es de otro eje."), tronoCentro);
            else
            {
                // The centre has to be selectable on the line's date. A null answer from
                // SePuedeElegir is treated as allowed.
                var valida = ReglasMaestroDeCentros.SePuedeElegir(centro, fecha.Value);
                if (valida is { SePuede: false })
                    porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.15", "El centro «{0}»: {1}"), tronoCentro, valida.Motivo);
                else if (porcentaje is null)
                    porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.16", "El porcentaje «{0}» no se entiende."), tronoPorcentaje);
                else if (porcentaje <= 0m || porcentaje > 100m)
                    porQueNo = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.17", "El porcentaje tiene que estar entre 0 y 100, y es {0}."), porcentaje.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
            }

            // Solo con fecha, asiento, sección y apunte válidos se sabe a qué apunte va la fila;
            // sin ellos la fila no se puede juntar con las demás de su apunte.
            bool haceFalta = fecha.HasValue && asiento is > 0 && apunte is > 0 && seccion is >= 0;

            // Invalid numbers are stored as 0 and an unparsed percentage as 0 %. The code is the
            // master's when found, or the raw cell text otherwise. Every row with an error starts
            // as NoSePuede.
            leidas.Add((new FilaDeAnaliticaLeida
            {
                NumeroDeFila = numero,
                FechaAsiento = fecha,
                Asiento = asiento ?? 0,
                Seccion = seccion ?? 0,
                Apunte = apunte ?? 0,
                CodCentro = centro != null ? centro.CodCentro.Trim() : tronoCentro,
                Porcentaje = porcentaje ?? 0m,
                Que = porQueNo.Length > 0 ? QuePasaConElApunte.NoSePuede : QuePasaConElApunte.SeImputa,
                PorQueNo = porQueNo,
            }, haceFalta));
        }

        // Rows without a full key cannot be tied to a line. Each of them already has a reason from
        // the first four checks, so they go out as NoSePuede with that reason.
        salida.AddRange(leidas.Where(x => !x.HaceFalta).Select(x => x.Fila));

        // 2) Cada apunte se mira entero, con todas sus filas.
        foreach (var grupo in leidas.Where(x => x.HaceFalta).Select(x => x.Fila).GroupBy(f => f.Clave))
        {
            // All rows that share one Clave are judged together as one line. In the template
            // examples, asiento 15 apunte 2 gives a group of two rows (60 % and 40 %).
            var iguales = grupo.ToList();

            // elApunte stays null when no posted line in `apuntes` has this key. That case is
            // reported below, after any row errors.
            delApunte.TryGetValue(grupo.Key, out var elApunte);

            // One distribution line per row, in row order. It is built even for groups with
            // errors, but only used once every check has passed.
            var lineas = iguales.Select(f => new LineaDeReparto
            {
                CodEje = eje,
                CodCentro = f.CodCentro,
                Porcentaje = f.Porcentaje,
            }).ToList();

            // Group checks also stop at the first failure: row errors, then line not found,
            // repeated centre, percentages not adding up to 100, zero amount and finally the
            // locked month.
            string delApunteError = "";

            // una fila mal en un apunte y buenas las demás NO se graban. se sustituye
            // todo o no se sustituye nada, para no dejar un apunte repartido a medias
            var erroneas = iguales.Where(f => f.Que == QuePasaConElApunte.NoSePuede).Select(f => f.NumeroDeFila).ToList();
            // Rows that have their own error keep that message further down. Only the good rows
            // get this message, which lists the numbers of the bad ones.
            if (erroneas.Count > 0)
                delApunteError = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.18", "Otra fila de este apunte tiene un error (fila {0}), y un apunte no se graba a medias."), string.Join(", ", erroneas.Select(x => x.ToString(System.Globalization.CultureInfo.CurrentCulture))));
            else if (elApunte == null)
                delApunteError = T("Analitica.Regla.ImportarAnaliticaDeApuntes.19", "No hay ningún apunte con analítica con esa fecha, asiento, sección y número: o no existe, o su cuenta no lleva analítica, o es de un asiento de regularización o de cierre.");
            else if (iguales.GroupBy(f => f.CodCentro, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
                delApunteError = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.20", "El centro «{0}» sale dos veces en este apunte. Junta las dos filas en una."), iguales.GroupBy(f => f.CodCentro, StringComparer.OrdinalIgnoreCase).First(x => x.Count() > 1).Key);
            else if (!ReglasAnalitica.LosPorcentajesSuman100(lineas))
                delApunteError = string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.21", "Las filas de este apunte suman {0} % y tienen que sumar 100."), lineas.Sum(l => l.Porcentaje).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
            else if (elApunte.Importe == 0m)
                delApunteError = T("Analitica.Regla.ImportarAnaliticaDeApuntes.22", "El apunte tiene importe 0: no hay nada que imputar.");
            else
            {
                // The lock is checked against the date in the group key. A non-empty text is the
                // reason the month cannot be changed.
                var bloqueado = ReglasBloqueoDeMeses.PorQueNoSePuede(grupo.Key.FechaAsiento, ultimoMesBloqueado);
                if (!string.IsNullOrEmpty(bloqueado)) delApunteError = bloqueado;
            }

            if (delApunteError.Length > 0)
            {
                // Each row in a rejected group keeps its own reason if it has one, and otherwise
                // gets the group reason. The amount is 0, and the account is shown only when the
                // line was found.
                salida.AddRange(iguales.Select(f => Con(f, QuePasaConElApunte.NoSePuede,
                    f.PorQueNo.Length > 0 ? f.PorQueNo : delApunteError, 0m, elApunte?.CodCuenta ?? "")));
                continue;
            }

            // The loop below reads aPasar[j] for row j, so it relies on Repartir returning one
            // imputation per line, in the same order as lineas.
            var aPasar = ReglasAnalitica.Repartir(elApunte!.Importe, lineas,
                OrigenDeLaImputacion.Importacion, 0, 0, 0);

            // `reparto` holds only existing imputations on this axis that do not come from an
            // allocation (Reparto origin). An allocation alone therefore counts as having nothing
            // before.
            var hay = reparto[grupo.Key].ToList();
            // With nothing before, the line is imputed. Otherwise an empty change list from
            // LoQueHaCambiado means the new split equals the old one and the line is skipped. Any
            // change means replacement. All rows of the group share this status.
            var que = hay.Count == 0 ? QuePasaConElApunte.SeImputa
                : ReglasHistorialAnalitica.LoQueHaCambiado(
                    hay.Select(i => (grupo.Key, i)),
                    aPasar.Select(i => (grupo.Key, i)),
                    PorQueCambioLaAnalitica.Importacion
                  ).Count == 0 ? QuePasaConElApunte.IgualQueEstaba : QuePasaConElApunte.SeSustituye;

            // Every row of a good group gets the same status, its own share of the amount and the
            // line's account.
            for (int j = 0; j < iguales.Count; j++)
                salida.Add(Con(iguales[j], que, "", aPasar[j].Importe, elApunte.CodCuenta));
        }

        // Invalid rows were added before the groups, so sorting by row number puts the list back
        // in sheet order.
        return salida.OrderBy(f => f.NumeroDeFila).ToList();
    }

    /// <summary>
    /// Returns a new row with the key fields copied and a new status, reason, amount and account.
    /// The row it starts from is not changed.
    /// </summary>
    private static FilaDeAnaliticaLeida Con(FilaDeAnaliticaLeida f, QuePasaConElApunte que,
        string porQueNo, decimal importe, string cuenta) => new()
    {
        NumeroDeFila = f.NumeroDeFila,
        FechaAsiento = f.FechaAsiento,
        Asiento = f.Asiento,
        Seccion = f.Seccion,
        Apunte = f.Apunte,
        CodCentro = f.CodCentro,
        Porcentaje = f.Porcentaje,
        Importe = importe,
        CodCuenta = cuenta,
        Que = que,
        PorQueNo = porQueNo,
    };

    /// <summary>
    /// Lo que se escribe al grabar: las imputaciones de cada apunte que se
    /// imputa o se sustituye, en el eje indicado.
    /// </summary>
    public static Dictionary<ClaveDeUnApunte, List<ImputacionAnalitica>> LoQueSeEscribe(
        IEnumerable<FilaDeAnaliticaLeida> leidas,
        string? codEje = null)
    {
        // Only rows marked SeImputa or SeSustituye are written. Unchanged and rejected lines get
        // no entry. Pass the same codEje that LoQueVaAPasar used so that the axis matches.
        return (leidas ?? Enumerable.Empty<FilaDeAnaliticaLeida>())
            .Where(f => f.Que == QuePasaConElApunte.SeImputa || f.Que == QuePasaConElApunte.SeSustituye)
            .GroupBy(f => f.Clave)
            .ToDictionary(g => g.Key, g => g
                .OrderBy(f => f.NumeroDeFila)
                .Select(f => new ImputacionAnalitica
                {
                    CodEje = ReglasEjesAnaliticos.ElEje(codEje),
                    CodCentro = f.CodCentro,
                    Importe = f.Importe,
                    Porcentaje = f.Porcentaje,
                    Origen = OrigenDeLaImputacion.Importacion,
                })
                .ToList());
    }

    /// <summary>Cuántos apuntes se imputan, se sustituyen o están igual, y cuántas filas no se pueden grabar.</summary>
    public static (int Imputan, int Sustituyen, int Iguales, int Malas) LaCuenta(
        IEnumerable<FilaDeAnaliticaLeida> leidas)
    {
        // The list is materialised once because Apuntes walks it three times.
        var l = (leidas ?? Enumerable.Empty<FilaDeAnaliticaLeida>()).ToList();
        // Lines are counted by distinct key, so two rows of one imputed line count as 1. Rejected
        // rows are counted one by one, so two bad rows count as 2.
        int Apuntes(QuePasaConElApunte q) => l.Where(f => f.Que == q).Select(f => f.Clave).Distinct().Count();

        return (Apuntes(QuePasaConElApunte.SeImputa), Apuntes(QuePasaConElApunte.SeSustituye),
            Apuntes(QuePasaConElApunte.IgualQueEstaba),
            l.Count(f => f.Que == QuePasaConElApunte.NoSePuede));
    }

    /// <summary>
    /// Builds one sentence with bad rows first, then imputed, replaced and unchanged lines, joined
    /// by "; " and ended with a full stop. For (2, 0, 1, 1) it gives "1 fila NO se va a grabar…; se
    /// van a imputar 2 apunte(s)…; 1 apunte(s) ya estaban igual y se saltan."
    /// </summary>
    public static string LoQueSeVaAHacer(int seImputan, int seSustituyen, int iguales, int filasMalas)
    {
        var partes = new List<string>();
        if (filasMalas > 0)
            partes.Add(filasMalas == 1
                ? T("Analitica.Regla.ImportarAnaliticaDeApuntes.23", "1 fila NO se va a grabar porque tiene algo mal")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.24", "{0} filas NO se van a grabar porque tienen algo mal"), filasMalas.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        if (seImputan > 0)
            partes.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.25", "se van a imputar {0} apunte(s) sin analítica"), seImputan.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        if (seSustituyen > 0)
            partes.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.26", "a {0} apunte(s) se les va a SUSTITUIR la analítica que tenían"), seSustituyen.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        if (iguales > 0)
            partes.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, T("Analitica.Regla.ImportarAnaliticaDeApuntes.27", "{0} apunte(s) ya estaban igual y se saltan"), iguales.ToString(System.Globalization.CultureInfo.CurrentCulture)));

        // All counts at zero means no data rows, which also happens after LoQueVaAPasar returned
        // an empty list. Otherwise only the first character of the first part is capitalised,
        // which has no effect when that part starts with a digit.
        return partes.Count == 0
            ? T("Analitica.Regla.ImportarAnaliticaDeApuntes.28", "El fichero no tiene ninguna fila con datos.")
            : char.ToUpper(partes[0][0], System.Globalization.CultureInfo.CurrentCulture) + partes[0][1..] + (partes.Count > 1 ? "; " + string.Join("; ", partes.Skip(1)) : "") + ".";
    }

    /// <summary>
    /// Si hay algún apunte que imputar o sustituir.
    /// </summary>
    public static bool HayAlgoQueGrabar(int seImputan, int seSustituyen)
        => seImputan + seSustituyen > 0;

    /// <summary>
    /// NoSePuede and any other value not listed show as "NO SE GRABA".
    /// </summary>
    public static string ComoSeDiceQuePasa(QuePasaConElApunte que) => que switch
    {
        QuePasaConElApunte.SeImputa => T("Analitica.Regla.ImportarAnaliticaDeApuntes.29", "se imputa"),
        QuePasaConElApunte.SeSustituye => T("Analitica.Regla.ImportarAnaliticaDeApuntes.30", "SE SUSTITUYE"),
        QuePasaConElApunte.IgualQueEstaba => T("Analitica.Regla.ImportarAnaliticaDeApuntes.31", "igual, se salta"),
        _ => T("Analitica.Regla.ImportarAnaliticaDeApuntes.32", "NO SE GRABA"),
    };

    /// <summary>Las tres filas de ejemplo de la plantilla.</summary>
    public static List<string[]> EjemplosDeLaPlantilla() => new()
    {
        new[] { "31/01/2026", "15", "0", "2", "TIENDA1", "60", "6210000000", T("Analitica.Regla.ImportarAnaliticaDeApuntes.33", "Alquiler de enero"), "1000,00" },
        new[] { "31/01/2026", "15", "0", "2", "TIENDA2", "40", "6210000000", T("Analitica.Regla.ImportarAnaliticaDeApuntes.34", "Alquiler de enero"), "1000,00" },
        new[] { "31/01/2026", "16", "0", "1", "TIENDA1", "100", "6280000000", T("Analitica.Regla.ImportarAnaliticaDeApuntes.35", "Luz de enero"), "250,00" },
    };

    /// <summary>
    /// Una fila de plantilla por cada apunte pendiente, ordenadas por fecha, asiento,
    /// sección y apunte, con el centro en blanco, un 100 de porcentaje y la cuenta,
    /// la descripción y el importe para que se sepa de cuál se trata.
    /// </summary>
    public static List<string[]> LosPendientesParaLaPlantilla(
        IEnumerable<ApunteConAnalitica> pendientes,
        System.Globalization.CultureInfo? cultura = null)
    {
        // The culture only affects how the amount is shown. Date, entry number and line number use
        // invariant formats, and the date always uses the dd/MM/yyyy pattern.
        var c = cultura ?? System.Globalization.CultureInfo.CurrentCulture;

        // Null lines are dropped. Ordering by date, entry, section and line keeps the rows of each
        // entry next to each other for whoever fills in the centres.
        return (pendientes ?? Enumerable.Empty<ApunteConAnalitica>())
            .Where(a => a != null)
            .OrderBy(a => a.FechaAsiento).ThenBy(a => a.Asiento).ThenBy(a => a.Seccion).ThenBy(a => a.Apunte)
            .Select(a => new[]
            {
                a.FechaAsiento.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                a.Asiento.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ReglasSeccionDeLaImputacion.ComoTexto(a.Seccion),
                a.Apunte.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "",    // el centro, a rellenar
                "100",
                a.CodCuenta ?? "",
                a.Descripcion ?? "",
                a.Importe.ToString("N2", c),
            })
            .ToList();
    }

    /// <summary>
    /// A field that is not in the map, an index outside the row or a null cell all give "". Short
    /// rows never throw.
    /// </summary>
    private static string Celda(string[] fila, Dictionary<string, int> donde, string campo)
        => donde.TryGetValue(campo, out var i) && i >= 0 && i < fila.Length ? fila[i] ?? "" : "";

    /// <summary>
    /// The text first goes through Normalizar.Numero, then is parsed with the invariant culture and
    /// NumberStyles.Number. A null from the normaliser or a failed parse gives null.
    /// </summary>
    private static decimal? Decimal(string celda)
    {
        var s = Normalizar.Numero(celda);
        return s != null && decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d : null;
    }

    /// <summary>
    /// A normalised "15" or "15.0" gives 15. "15.5", a value outside the int range or unreadable
    /// text gives null, and LoQueVaAPasar reports null as a number that is not valid.
    /// </summary>
    private static int? Entero(string celda)
    {
        // Solo vale un número sin decimales que quepa en un int.
        if (Decimal(celda) is decimal d
            && d == Math.Truncate(d) && d >= int.MinValue && d <= int.MaxValue)
            return (int)d;
        // Null also stands for an empty cell, so a blank entry or line number fails the same way
        // as a wrong one.
        return null;
    }
}
