using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Un apunte visto desde la analítica: la parte en centros de coste de un asiento ya contabilizado.
/// No es un registro nuevo: nace de una línea y de su reparto.
/// </summary>
public sealed class ImputacionConSuApunte
{
    /// <summary>Cuando la operación ocurrió.</summary>
    public DateTime FechaAsiento { get; init; }

    /// <summary>A qué fecha se carga la parte analítica; si no tiene una propia, la del asiento.</summary>
    public DateTime FechaAnalitica
    {
        // Without a date of its own, the analytical date follows the entry date, so the ledger
        // sorts such lines by FechaAsiento.
        get => _fechaAnalitica ?? FechaAsiento;
        init => _fechaAnalitica = value;
    }
    private readonly DateTime? _fechaAnalitica;

    /// <summary>De qué asiento es.</summary>
    public int Asiento { get; init; }

    /// <summary>Cuál de sus apuntes.</summary>
    public int Apunte { get; init; }

    /// <summary>De qué sección es.</summary>
    public int Seccion { get; init; }

    /// <summary>En qué centro va la imputación.</summary>
    public string CodCentro { get; init; } = "";

    /// <summary>La cuenta de la que sale el apunte.</summary>
    public string CodCuenta { get; init; } = "";

    /// <summary>El eje analítico de la imputación.</summary>
    public string CodEje { get; init; } = "";

    /// <summary>El importe que ese centro se lleva, con el signo con que se guarda.</summary>
    public decimal Importe { get; init; }

    /// <summary>El concepto del asiento, para que la lista diga qué es cada cosa.</summary>
    public string Descripcion { get; init; } = "";

    // --- De dónde ha salido la imputación ---

    /// <summary>
    /// De donde salio la imputacion: a mano, por una regla, o por la plantilla de un reparto.
    /// </summary>
    public OrigenDeLaImputacion Origen { get; init; }

    /// <summary>La regla que lo explica. Cero cuando no salio de ninguna.</summary>
    public int IdRegla { get; init; }

    /// <summary>La plantilla del reparto. Cero cuando este no se hizo con ninguna.</summary>
    public int IdPlantilla { get; init; }

    /// <summary>Que parte de la plantilla era.</summary>
    public int IdReparto { get; init; }

    /// <summary>El porcentaje que le toco a este centro.</summary>
    public decimal Porcentaje { get; init; }

    /// <summary>Las unidades con que se hizo el reparto.</summary>
    public decimal Unidades { get; init; }

    /// <summary>El centro de donde vino el importe que se repartió.</summary>
    public string CentroOrigenDelReparto { get; init; } = "";
}
/// <summary>
/// Una línea del resultado por centros de coste.
/// </summary>
public sealed class LineaDeResultado
{
    /// <summary>Qué es ese centro.</summary>
    public TipoDeCentro Tipo { get; init; }

    /// <summary>Lo que ha ganado, en positivo. Sale de los apuntes cuya cuenta empieza por 7.</summary>
    public decimal Ingresos { get; init; }

    /// <summary>Lo que ha costado, en positivo. Sale de los apuntes cuya cuenta empieza por 6.</summary>
    public decimal Gastos { get; init; }

    /// <summary>Lo que no es ni una cosa ni la otra: cuentas que no empiezan por 6 ni por 7, o vacías.</summary>
    public decimal Otros { get; init; }

    /// <summary>Las imputaciones de las que sale la línea.</summary>
    public int Cuantas { get; init; }

    /// <summary>El código del centro. Va aparte del nombre.</summary>
    public string CodCentro { get; init; } = "";

    /// <summary>El nombre, que es lo que se ve.</summary>
    public string Nombre { get; init; } = "";

    /// <summary>Resultado: ingresos menos gastos, mas lo que no es ni una cosa ni la otra.</summary>
    public decimal Resultado => Ingresos - Gastos + Otros;

    /// <summary>Una línea de subtotal no es un centro.</summary>
    public bool EsSubtotal { get; init; }

    /// <summary>A qué profundidad del árbol cuelga. El centro va un paso mas abajo que su grupo.</summary>
    public int Nivel { get; init; }

    /// <summary>El grupo al que pertenece.</summary>
    public string CodGrupo { get; init; } = "";
}
/// <summary>
/// Los informes de la analítica — el resultado por centros y el mayor analítico.
///
/// Es de lectura: no escribe nada.
///
/// La regla que manda en las dos es el signo. Una parte analítica se guarda con el mismo signo que
/// pasa a la contabilidad general: un gasto en positivo y un ingreso en negativo.
/// El informe dice cuanto es, y para eso se le da la vuelta.
/// </summary>
public static class ReglasInformesDeAnalitica
{
    /// <summary>Lo que una cuenta se lleva, tal como lo cuenta el informe: el contrario de como se guarda.</summary>
    public static decimal ComoSeLee(decimal sumaGuardada) => -sumaGuardada;

    /// <summary>
    /// Si una cuenta es un ingreso (1), un gasto (-1) u otra cosa (0), por su primer dígito.
    /// </summary>
    public static int EsIngresoGastoOOtra(string? cuenta)
    {
        // A null account is treated like an empty one and falls into "other".
        string c = (cuenta ?? "").Trim();
        if (c.Length == 0) return 0;
        // Only the first character after trimming counts: "7" gives 1, "6" gives -1, and anything
        // else, including an empty string, gives 0.
        return c[0] == '7' ? 1 : c[0] == '6' ? -1 : 0;
    }

    /// <summary>Las líneas de un centro: o el elegido, o todas si no se elige ninguno.</summary>
    public static List<LineaDeResultado> SoloLasDelCentro(IEnumerable<LineaDeResultado> lineas, string? centro)
    {
        // A null or blank center means no filter; the match ignores case and surrounding spaces.
        string elegido = (centro ?? "").Trim();
        return (lineas ?? Enumerable.Empty<LineaDeResultado>())
            .Where(l => l != null && (elegido.Length == 0 ||
                string.Equals((l.CodCentro ?? "").Trim(), elegido, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// El resultado por centros: cada centro con lo que ha ganado y lo que ha costado,
    /// sumando las imputaciones que le tocan.
    /// </summary>
    /// <param name="imputaciones">Las partes analíticas del periodo.</param>
    /// <param name="centros">El plan de centros, para el nombre, el grupo y el tipo.</param>
    public static List<LineaDeResultado> ResultadoPorCentro(IEnumerable<ImputacionConSuApunte> imputaciones, IEnumerable<CentroDeCoste> centros)
    {
        // Se acumula sin redondear.
        var acc = new Dictionary<string, (decimal Ing, decimal Gas, decimal Otros, int N)>(StringComparer.OrdinalIgnoreCase);
        foreach (ImputacionConSuApunte i in imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
        {
            if (i == null) continue;
            string cod = (i.CodCentro ?? "").Trim();
            // Imputations with no center cannot go into any line and are dropped, so they also
            // leave the grand total.
            if (cod.Length == 0) continue;
            // On the first hit for a code, TryGetValue leaves the tuple at its default of zeros,
            // which is the starting accumulator.
            acc.TryGetValue(cod, out var cur);
            int signo = EsIngresoGastoOOtra(i.CodCuenta);
            decimal cant = ComoSeLee(i.Importe);
            // Ingresos are stored negative; read as positive. For example, a stored -250 on
            // account 70 adds 250 to Ingresos.
            if (signo > 0) cur.Ing += cant;
            else if (signo < 0) cur.Gas += -cant; // un gasto en positivo
            else cur.Otros += cant;               // una cuenta que no es ni una cosa ni la otra
            // Counts every imputation, including those in Otros, so Cuantas is not just ingresos
            // plus gastos.
            cur.N++;
            acc[cod] = cur;
        }
        // Para el tipo y el nombre. Se agrupa por código porque puede haber códigos repetidos; se queda el primero.
        var plan = (centros ?? Enumerable.Empty<CentroDeCoste>())
            .Where(c => c != null && (c.CodCentro ?? "").Trim().Length > 0)
            .GroupBy(c => c.CodCentro.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var sinCeros = new List<LineaDeResultado>();
        foreach (var kv in acc)
        {
            // Si el centro no está en el plan, sus importes se ven tal cual, sin nombre ni tipo.
            plan.TryGetValue(kv.Key, out var c);
            // Every center with at least one imputation gets a line, even when all its sums are
            // zero; centers in the plan with no imputations get none.
            sinCeros.Add(new LineaDeResultado
            {
                CodCentro = kv.Key,
                Nombre = (c?.Nombre ?? "").Trim(),
                CodGrupo = (c?.CodGrupo ?? "").Trim(),
                Tipo = c?.Tipo ?? TipoDeCentro.Principal,
                Ingresos = kv.Value.Ing, Gastos = kv.Value.Gas, Otros = kv.Value.Otros, Cuantas = kv.Value.N,
            });
        }
        // The order is by code only; the grouped view reorders lines itself.
        return sinCeros.OrderBy(l => l.CodCentro, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// El mismo resultado, por grupos: cada grupo con su subtotal y debajo sus centros y los grupos
    /// que cuelgan de él, que se suman en el subtotal.
    /// El centro va un paso mas abajo que su grupo. Los centros que no cuelgan de ningún grupo van al final.
    /// </summary>
    public static List<LineaDeResultado> ConSubtotalesPorGrupo(IEnumerable<LineaDeResultado> lineas, IEnumerable<GrupoDeCentros> grupos)
    {
        // Null lines are dropped at the start, so the lambdas below can use members without
        // checking for null.
        var todas = (lineas ?? Enumerable.Empty<LineaDeResultado>()).Where(l => l != null).ToList();
        var arbol = (grupos ?? Enumerable.Empty<GrupoDeCentros>()).Where(g => g != null && (g.CodGrupo ?? "").Trim().Length > 0).ToList();
        var codigos = new HashSet<string>(arbol.Select(g => g.CodGrupo.Trim()), StringComparer.OrdinalIgnoreCase);
        var fuera = new List<LineaDeResultado>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        List<LineaDeResultado> Recorrer(string padre, int nivel)
        {
            var aqui = new List<LineaDeResultado>();
            // Hard stop at depth 20: deeper groups return nothing, so their centers appear in no
            // subtotal and no other branch of the report.
            if (nivel > 20) return aqui;
            // At the top level, a group whose parent is not in the list is taken as a root.
            foreach (GrupoDeCentros g in arbol.Where(x => string.Equals((x.GrupoPadre ?? "").Trim(), padre, StringComparison.OrdinalIgnoreCase)
                                                          || (padre.Length == 0 && !codigos.Contains((x.GrupoPadre ?? "").Trim())))
                                              .OrderBy(x => x.Orden).ThenBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase))
            {
                string cod = g.CodGrupo.Trim();
                // Each group is expanded at most once per report, so a cycle in GrupoPadre or a
                // repeated code cannot recurse forever or count a center twice.
                if (!vistos.Add(cod)) continue; // un ciclo en los datos no puede tumbar el informe
                // The subtotal must sit above its own centers and above whatever the recursive
                // call appended for deeper groups, so the insertion point is noted before
                // recursing and the header and direct centers are inserted there afterwards.
                int marca = fuera.Count;
                var hijos = new List<LineaDeResultado>();
                foreach (LineaDeResultado c in todas.Where(l => string.Equals((l.CodGrupo ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.CodCentro, StringComparer.OrdinalIgnoreCase))
                    hijos.Add(Sangrada(c, nivel + 1));
                List<LineaDeResultado> abajo = Recorrer(cod, nivel + 1);
                // Only non-subtotal lines are summed; the recursion returns the centers of every
                // descendant group, so the subtotal covers the whole subtree without counting
                // nested subtotals twice.
                List<LineaDeResultado> directos = hijos.Concat(abajo).Where(l => !l.EsSubtotal).ToList();
                // A group whose subtree holds no center line is skipped, but it has already been
                // marked as seen.
                if (directos.Count == 0) continue; // un grupo sin centros ni hijos no sale
                fuera.Insert(marca, new LineaDeResultado
                {
                    CodCentro = cod, Nombre = (g.Nombre ?? "").Trim(), CodGrupo = (g.GrupoPadre ?? "").Trim(),
                    Ingresos = directos.Sum(l => l.Ingresos), Gastos = directos.Sum(l => l.Gastos), Otros = directos.Sum(l => l.Otros),
                    Cuantas = directos.Sum(l => l.Cuantas), EsSubtotal = true, Nivel = nivel,
                });
                // Inserted right after the subtotal, ahead of any deeper group blocks that the
                // recursion added at the same point.
                fuera.InsertRange(marca + 1, hijos);
                // The parent gets both direct and deeper centers, so each ancestor's subtotal
                // includes the whole branch.
                aqui.AddRange(hijos);
                aqui.AddRange(abajo);
            }
            return aqui;
        }

        Recorrer("", 0);
        // A center lands here when it has no group or its group code matches no entry in the tree;
        // a center whose group exists but sits in a cycle or below depth 20 is not emitted by
        // either path.
        foreach (LineaDeResultado c in todas.Where(l => (l.CodGrupo ?? "").Trim().Length == 0 || !arbol.Any(g => string.Equals(g.CodGrupo.Trim(), (l.CodGrupo ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
                                               .OrderBy(l => l.CodCentro, StringComparer.OrdinalIgnoreCase))
            fuera.Add(Sangrada(c, 0)); // los que no cuelgan de ninguno
        return fuera;
    }

    /// <summary>
    /// A copy with the new depth and EsSubtotal forced to false, so the incoming lines are never
    /// changed in place.
    /// </summary>
    private static LineaDeResultado Sangrada(LineaDeResultado l, int nivel) => new()
    {
        CodCentro = l.CodCentro, Nombre = l.Nombre, CodGrupo = l.CodGrupo, Tipo = l.Tipo,
        Ingresos = l.Ingresos, Gastos = l.Gastos, Otros = l.Otros, Cuantas = l.Cuantas,
        EsSubtotal = false, Nivel = nivel,
    };

    /// <summary>El total de abajo: la suma de los centros, sin contar los subtotales.</summary>
    public static LineaDeResultado ElTotal(IEnumerable<LineaDeResultado> lineas)
    {
        // Only non-subtotal lines are added, so the output of ConSubtotalesPorGrupo can be passed
        // directly without group sums being counted twice.
        var sueltas = (lineas ?? Enumerable.Empty<LineaDeResultado>()).Where(l => l != null && !l.EsSubtotal).ToList();
        // Marked as a subtotal so that passing it back in a list never counts it as a center.
        return new LineaDeResultado
        {
            CodCentro = "", Nombre = "TOTAL",
            Ingresos = sueltas.Sum(l => l.Ingresos), Gastos = sueltas.Sum(l => l.Gastos), Otros = sueltas.Sum(l => l.Otros),
            Cuantas = sueltas.Sum(l => l.Cuantas), EsSubtotal = true,
        };
    }

    /// <summary>El desglose de un centro por cuenta, con su suma.</summary>
    public static List<(string Cuenta, int Cuantas, decimal Importe)> DetallePorCuenta(IEnumerable<ImputacionConSuApunte> imputaciones, string? codCentro)
    {
        // An empty center gives the breakdown for every center combined.
        string cod = (codCentro ?? "").Trim();
        return (imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
            .Where(i => i != null && (cod.Length == 0 || string.Equals((i.CodCentro ?? "").Trim(), cod, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(i => (i.CodCuenta ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Cuenta: g.Key, Cuantas: g.Count(), Importe: ComoSeLee(g.Sum(i => i.Importe))))
            // Lo que más se lleva, vaya para donde vaya.
            .OrderByDescending(x => Math.Abs(x.Importe))
            .ToList();
    }

    /// <summary>El mayor analítico de un centro, en el orden en que ocurrió.</summary>
    public static List<ImputacionConSuApunte> MayorAnalitico(IEnumerable<ImputacionConSuApunte> imputaciones, string? codCentro)
    {
        // Blank selects every center; ties on date fall back to entry and then line, so the order
        // is stable for equal dates.
        string elegido = (codCentro ?? "").Trim();
        return (imputaciones ?? Enumerable.Empty<ImputacionConSuApunte>())
            .Where(i => i != null && (elegido.Length == 0 || string.Equals((i.CodCentro ?? "").Trim(), elegido, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(i => i.FechaAnalitica).ThenBy(i => i.Asiento).ThenBy(i => i.Apunte)
            .ToList();
    }

    // --- De dónde ha salido cada imputación -------------------------------------------------

    /// <summary>La frase con la que sale el motivo en el informe.</summary>
    public static string ComoSeDiceElOrigen(OrigenDeLaImputacion origen, int idRegla)
        => ComoSeDiceElOrigen(origen, idRegla, "", unidades: 0, totalDeLasUnidades: 0);

    /// <summary>
    /// La frase con que el informe dice de donde ha salido la imputacion — a mano, por la regla,
    /// o la plantilla con la que se reparte
    /// </summary>
    /// <param name="comoSeLlamaLaPlantilla">El nombre de la plantilla, si salio de una.</param>
    public static string ComoSeDiceElOrigen(OrigenDeLaImputacion origen, int idRegla, string comoSeLlamaLaPlantilla,
        decimal unidades, decimal totalDeLasUnidades)
    {
        string o = origen switch
        {
            OrigenDeLaImputacion.Manual => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.2", "escrito a mano"),
            OrigenDeLaImputacion.Regla => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.3", "regla"),
            OrigenDeLaImputacion.Plantilla => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.4", "plantilla de reparto"),
            OrigenDeLaImputacion.Reparto => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.5", "reparto periódico"),
            OrigenDeLaImputacion.Importacion => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.6", "importación"),
            OrigenDeLaImputacion.Migracion => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.7", "traído de la columna de antes"),
            OrigenDeLaImputacion.DesdeLaSeccion => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.8", "sacado de la sección del asiento"),
            OrigenDeLaImputacion.PorLoQueYaHabia => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.9", "porque esa cuenta va casi siempre ahí"),
            OrigenDeLaImputacion.DelArticulo => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.10", "del centro del artículo"),
            OrigenDeLaImputacion.DelTercero => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.11", "del centro del cliente o proveedor"),
            OrigenDeLaImputacion.DeLaSubcuenta => SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.12", "del centro de la subcuenta"),
            _ => "",
        };

        // La regla de la que sale, con su número.
        if (origen == OrigenDeLaImputacion.Regla && idRegla > 0)
            o += " " + idRegla.ToString(CultureInfo.InvariantCulture);

        // Template name and units are appended only for templates; every other origin ends here.
        if (origen != OrigenDeLaImputacion.Plantilla) return o;

        string nombre = (comoSeLlamaLaPlantilla ?? "").Trim();
        if (nombre.Length > 0) o += " " + nombre;
        // The units are shown only when both are positive, so a zero total never produces text
        // like "(3 of 0)".
        if (unidades > 0 && totalDeLasUnidades > 0)
            o += string.Format(CultureInfo.CurrentCulture, SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.1", " ({0} de {1})"),
                unidades.ToString("0.##", CultureInfo.CurrentCulture), totalDeLasUnidades.ToString("0.##", CultureInfo.CurrentCulture));
        return o;
    }

    /// <summary>De dónde salió la parte de un reparto, con el porcentaje que le toca si se conoce.</summary>
    /// <param name="importe">La línea entera, con su signo: en negativo es lo que se repartió a los centros principales.</param>
    public static string ComoSeDiceElOrigenDeUnReparto(decimal importe, string? centroComunDeOrigen, decimal porcentaje)
    {
        string de = (centroComunDeOrigen ?? "").Trim();
        string frase;
        // A negative line is the outgoing side of the split; it returns without the percentage
        // even when one is known.
        if (importe < 0m)
            return de.Length > 0 ? string.Format(CultureInfo.CurrentCulture, SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.13", "repartido de {0} a los centros principales"), de) : SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.14", "repartido a los centros principales");
        else
            frase = de.Length > 0 ? string.Format(CultureInfo.CurrentCulture, SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.15", "vino de {0}"), de) : SolvaDor.Shared.I18n.LanguageService.T("Analitica.Regla.InformesDeAnalitica.16", "reparto periódico");
        // A zero or negative percentage leaves the phrase without a share.
        return porcentaje > 0m ? $"{frase}, {ReglasPlantillasDeReparto.ComoSeDiceElTanto(porcentaje)}" : frase;
    }

    /// <summary>
    /// Como <see cref="ComoSeDiceElOrigen(OrigenDeLaImputacion,int,string,decimal,decimal)"/>, pero
    /// cuando es un reparto periódico la frase sale del importe y del centro de donde vino.
    /// </summary>
    public static string ComoSeDiceElOrigen(OrigenDeLaImputacion origen, int idRegla, string comoSeLlamaLaPlantilla,
        decimal unidades, decimal totalDeLasUnidades, decimal importe, string? centroComunDeOrigen, decimal porcentaje)
    {
        // Every origin except Reparto ignores importe, the source center and the percentage.
        if (origen != OrigenDeLaImputacion.Reparto)
            return ComoSeDiceElOrigen(origen, idRegla, comoSeLlamaLaPlantilla, unidades, totalDeLasUnidades);
        return ComoSeDiceElOrigenDeUnReparto(importe, centroComunDeOrigen, porcentaje);
    }
}

/// <summary>
/// Lo que la pantalla le dice al informe que le pidan: el filtro, las fechas y cómo se agrupa.
/// </summary>
public sealed class ConfiguracionDeInforme
{
    /// <summary>La pestaña en que se está.</summary>
    public int Pestana { get; set; }

    /// <summary>El periodo del informe.</summary>
    public PeriodoDelInforme Periodo { get; set; }

    /// <summary>Desde qué fecha, según el <see cref="Periodo"/> que lleve.</summary>
    public DateTime? Desde { get; set; }

    /// <summary>Hasta qué fecha.</summary>
    public DateTime? Hasta { get; set; }

    /// <summary>Por cuántos dígitos de la cuenta se agrupa.</summary>
    public int Digitos { get; set; }

    /// <summary>Si el resultado se rompe por cuentas.</summary>
    public bool PorCuenta { get; set; }

    /// <summary>La versión del esquema con que se guardó.</summary>
    public int Version { get; set; }

    /// <summary>El eje por el que se entra. Vacío: todos.</summary>
    public string CodEje { get; set; } = "";

    /// <summary>El centro por el que se entra. Vacío: todos.</summary>
    public string CodCentro { get; set; } = "";

    /// <summary>Meses por columna.</summary>
    public bool PorMeses { get; set; } = true;

    /// <summary>Qué se compara. <c>-1</c>: nada elegido.</summary>
    public int Comparar { get; set; } = -1;
}

/// <summary>Un informe guardado: su id, su nombre, quién lo guardó y su configuración.</summary>
public sealed class InformeGuardado
{
    public int IdInforme { get; init; }
    public string Nombre { get; init; } = "";
    public string Usuario { get; init; } = "";
    public string Configuracion { get; init; } = "";
}
