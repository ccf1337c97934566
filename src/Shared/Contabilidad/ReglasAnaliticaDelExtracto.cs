using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Lo que se ve del centro de un apunte en el Extracto de cuenta —y lo que toca decir cuando no
/// se ve nada—, y cómo se ven todos juntos, que es la mitad del extracto: saber cuánto hay
/// repartido y cuánto queda por repartir.
/// </summary>
public sealed class ElCentroDeUnApunte
{
    public ElCentroDeUnApunte() { }

    public QueDiceElCentroDelApunte Que { get; init; }

    /// <summary>El centro si fue uno solo, o <c>"VARIOS (n)"</c> si han sido varios.</summary>
    public string Texto { get; init; } = "";

    /// <summary>Cuántos centros han salido. 0 si no lleva analítica.</summary>
    public int Cuantas { get; init; }
}

/// <summary>
/// Las reglas que pone el Extracto de cuenta por encima de lo básico de
/// <see cref="ReglasAnaliticaDeLaFactura"/>: cómo se enseña el centro de un apunte, el filtro
/// por centro y el aviso de lo que falta por imputar.
/// </summary>
public static class ReglasAnaliticaDelExtracto
{
    /// <summary>El filtro de centro que saca, de los apuntes del extracto, los que no
    /// están repartidos.</summary>
    public const string FiltroPendientes = "(pendientes)";

    /// <summary>El filtro de centro que lo deja entrar todo.</summary>
    public const string FiltroTodos = "";
    /// <summary>
    /// Lo que sale del centro de <b>un</b> apunte: nada si la cuenta no va en ningún rango y
    /// no tiene imputaciones, «SIN CENTRO» si no tiene ninguna, el centro si es uno solo, o
    /// «VARIOS (n)» si son varios.
    /// </summary>
    public static ElCentroDeUnApunte ComoSeVeElCentro(
        string codCuenta,
        IEnumerable<RangoDeCuentasAnaliticas>? rangos,
        IEnumerable<(string codCentro, decimal importe)>? imputaciones)
    {
        var que = ReglasAnalitica.QueHaceLaAnaliticaCon(codCuenta, rangos);
        var centros = (imputaciones ?? Enumerable.Empty<(string, decimal)>())
            .Select(i => (i.codCentro ?? "").Trim())
            .Where(c => c.Length > 0)
            .ToList();

        // Una cuenta que no va en ningún rango y sin nada imputado no lleva analítica.
        if (que == UsoDeLaAnalitica.NoVaEnNingunRango && centros.Count == 0)
            return new ElCentroDeUnApunte { Que = QueDiceElCentroDelApunte.NoLlevaAnalitica };

        if (centros.Count == 0)
            return new ElCentroDeUnApunte
            {
                Que = QueDiceElCentroDelApunte.Pendiente,
                Texto = LanguageService.T("Analitica.Regla.AnaliticaDelExtracto.1", "SIN CENTRO"),
            };

        // The sort only matters with a single distinct value. Cuantas then counts every
        // imputation, repetitions included, not the distinct centres.
        var distintos = centros.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        if (distintos.Count == 1)
            return new ElCentroDeUnApunte { Que = QueDiceElCentroDelApunte.UnCentro, Texto = distintos[0], Cuantas = centros.Count };

        return new ElCentroDeUnApunte
        {
            Que = QueDiceElCentroDelApunte.Varios,
            Texto = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.AnaliticaDelExtracto.2", "VARIOS ({0})"), distintos.Count.ToString(CultureInfo.CurrentCulture)),
            Cuantas = distintos.Count,
        };
    }

    /// <summary>
    /// ¿Ha de salir esta línea del extracto si el filtro es este?
    ///
    /// <para>
    /// Sin filtro sale todo; con «(pendientes)» salen las pendientes; con un centro, las que
    /// tienen alguna imputación a ese centro.
    /// </para>
    /// </summary>
    public static bool EncajaConElFiltro(string? filtro, QueDiceElCentroDelApunte que,
                                              IEnumerable<(string codCentro, decimal importe)>? imputaciones)
    {
        string f = (filtro ?? "").Trim();
        // A blank filter or one made only of spaces lets everything through, the same as
        // FiltroTodos.
        if (f.Length == 0) return true;
        // "(pendientes)" is checked before the centres, so a centre with that code could never be
        // filtered by its own name.
        if (string.Equals(f, FiltroPendientes, StringComparison.OrdinalIgnoreCase))
            return que == QueDiceElCentroDelApunte.Pendiente;

        return (imputaciones ?? Enumerable.Empty<(string, decimal)>())
            .Any(i => string.Equals((i.codCentro ?? "").Trim(), f, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lo que se lee debajo del extracto cuando hay apuntes sin centro — y <c>""</c> si no
    /// hay ninguno, que es cuando no hay que decir nada.
    ///
    /// <para>
    /// Si además hay apuntes repartidos entre varios centros, el aviso dice cuántos.
    /// </para>
    /// </summary>
    public static string LoQueFaltaPorImputar(IEnumerable<ElCentroDeUnApunte>? lineas)
    {
        var lus = (lineas ?? Enumerable.Empty<ElCentroDeUnApunte>()).Where(l => l != null).ToList();
        int sinCentro = lus.Count(l => l.Que == QueDiceElCentroDelApunte.Pendiente);
        // With no entries pending there is no warning, even if some are split among several
        // centres.
        if (sinCentro == 0) return "";

        int vs = lus.Count(l => l.Que == QueDiceElCentroDelApunte.Varios);
        string aviso = sinCentro == 1
            ? LanguageService.T("Analitica.Regla.AnaliticaDelExtracto.3", "Hay 1 apunte de esta cuenta sin centro de coste.")
            : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.AnaliticaDelExtracto.4", "Hay {0} apuntes de esta cuenta sin centro de coste."), sinCentro.ToString(CultureInfo.CurrentCulture));
        if (vs <= 0) return aviso;

        // Example: 3 pending and 1 split give "Hay 3 apuntes de esta cuenta sin centro de coste.
        // (Y 1 está repartido entre varios.)".
        return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.AnaliticaDelExtracto.5", "{0} (Y {1}{2} entre varios.)"), aviso, vs.ToString(CultureInfo.CurrentCulture), vs == 1 ? LanguageService.T("Analitica.Regla.AnaliticaDelExtracto.6", " está repartido") : LanguageService.T("Analitica.Regla.AnaliticaDelExtracto.7", " están repartidos"));
    }

    /// <summary>
    /// Los filtros de centro que salen entre todos los apuntes: <c>"(pendientes)"</c> el
    /// primero si hay alguno pendiente, y luego los centros por orden — sin repetirse.
    /// </summary>
    public static List<string> LosCentrosQueSalen(IEnumerable<(QueDiceElCentroDelApunte que, IEnumerable<(string codCentro, decimal importe)>? imputaciones)>? lineas)
    {
        var resultado = new List<string>();
        bool hayPendientes = false;
        // The comparer merges centres that differ only in case and keeps the first spelling seen.
        // It also keeps them in order.
        var otros = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (que, imputaciones) in lineas ?? Enumerable.Empty<(QueDiceElCentroDelApunte, IEnumerable<(string, decimal)>?)>())
        {
            if (que == QueDiceElCentroDelApunte.Pendiente) hayPendientes = true;
            // Todos los centros imputados, sin los vacíos.
            foreach (var (codCentro, _) in imputaciones ?? Enumerable.Empty<(string, decimal)>())
            {
                string c = (codCentro ?? "").Trim();
                if (c.Length > 0) otros.Add(c);
            }
        }
        // "(pendientes)" is added after the sorting, so it always comes first and never enters the
        // order of the centres.
        if (hayPendientes)  resultado.Add(FiltroPendientes);
        resultado.AddRange(otros);
        return resultado;
    }
}
