using System.Globalization;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Reglas de los ejes de la analítica. El eje "1" es el de siempre (centro de coste) y existe
/// aunque no tenga fila; un código vacío es el eje "1".
/// </summary>
public static class ReglasEjesAnaliticos
{
    /// <summary>El código del eje principal.</summary>
    public const string EjePrincipal = "1";

    /// <summary>El código del eje, sin espacios; vacío es el eje principal.</summary>
    public static string ElEje(string? codEje)
    {
        var cod = (codEje ?? "").Trim();
        return cod.Length == 0 ? EjePrincipal : cod;
    }

    /// <summary>Si los dos códigos son del mismo eje.</summary>
    public static bool EsDelEje(string? codEje, string? eje) =>
        string.Equals(ElEje(codEje), ElEje(eje), StringComparison.OrdinalIgnoreCase);

    /// <summary>El nombre del eje para enseñarlo; si no tiene nombre, uno por defecto.</summary>
    public static string ComoSeLlama(EjeAnalitico? eje)
    {
        if (eje == null) return LanguageService.T("Analitica.Ejes.Principal", "Centro de coste");
        var nombre = (eje.Nombre ?? "").Trim();
        if (nombre.Length > 0) return nombre;
        return EsDelEje(eje.CodEje, EjePrincipal)
            ? LanguageService.T("Analitica.Ejes.Principal", "Centro de coste")
            : string.Format(LanguageService.T("Analitica.Ejes.SinNombre", "Eje {0}"), ElEje(eje.CodEje));
    }

    /// <summary>
    /// Los ejes que hay: los leídos, sin repetidos y en su orden, con el principal siempre
    /// delante aunque no tenga fila.
    /// </summary>
    public static List<EjeAnalitico> LosQueHay(IEnumerable<EjeAnalitico>? leidos = null)
    {
        var lista = new List<EjeAnalitico>();
        foreach (var e in (leidos ?? Enumerable.Empty<EjeAnalitico>()).Where(e => e != null))
        {
            if (lista.Any(x => EsDelEje(x.CodEje, e.CodEje))) continue;
            lista.Add(new EjeAnalitico { CodEje = ElEje(e.CodEje), Nombre = (e.Nombre ?? "").Trim(), Orden = e.Orden });
        }
        if (!lista.Any(x => EsDelEje(x.CodEje, EjePrincipal)))
            lista.Add(new EjeAnalitico { CodEje = EjePrincipal, Nombre = ComoSeLlama(null), Orden = 0 });
        return lista
            .OrderBy(e => EsDelEje(e.CodEje, EjePrincipal) ? 0 : 1)
            .ThenBy(e => e.Orden)
            .ThenBy(e => e.CodEje, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Si hay más de un eje (entonces se enseña en qué eje está cada cosa).</summary>
    public static bool HayVarios(IEnumerable<EjeAnalitico>? ejes) => (ejes?.Count() ?? 0) > 1;

    /// <summary>Los centros del eje.</summary>
    public static List<CentroDeCoste> LosCentrosDelEje(IEnumerable<CentroDeCoste>? centros, string? codEje) =>
        (centros ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null && EsDelEje(c.CodEje, codEje)).ToList();

    /// <summary>Los grupos del eje.</summary>
    public static List<GrupoDeCentros> LosGruposDelEje(IEnumerable<GrupoDeCentros>? grupos, string? codEje) =>
        (grupos ?? Enumerable.Empty<GrupoDeCentros>()).Where(g => g != null && EsDelEje(g.CodEje, codEje)).ToList();

    /// <summary>El código del eje siguiente: uno más que el mayor código numérico.</summary>
    public static string ElCodigoDelSiguiente(IEnumerable<EjeAnalitico>? ejes)
    {
        var mayor = 1;
        foreach (var e in ejes ?? Enumerable.Empty<EjeAnalitico>())
            if (int.TryParse(ElEje(e?.CodEje), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > mayor)
                mayor = n;
        return (mayor + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Lo que impide guardar el eje: sin nombre, o con el nombre o el código de otro.</summary>
    public static LoQueImpide SePuedeGuardar(EjeAnalitico eje, IEnumerable<EjeAnalitico>? todos, bool esUnoNuevo)
    {
        var nombre = (eje?.Nombre ?? "").Trim();
        var cod = ElEje(eje?.CodEje);
        if (nombre.Length == 0)
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Ejes.FaltaNombre", "El eje necesita un nombre.") };
        var otros = (todos ?? Enumerable.Empty<EjeAnalitico>()).Where(e => e != null).ToList();
        if (esUnoNuevo && otros.Any(e => EsDelEje(e.CodEje, cod)))
            return new LoQueImpide { Motivo = string.Format(LanguageService.T("Analitica.Ejes.CodigoRepetido", "Ya hay un eje con el código {0}."), cod) };
        if (otros.Any(e => !EsDelEje(e.CodEje, cod) && string.Equals(ComoSeLlama(e), nombre, StringComparison.OrdinalIgnoreCase)))
            return new LoQueImpide { Motivo = string.Format(LanguageService.T("Analitica.Ejes.NombreRepetido", "Ya hay un eje que se llama «{0}»."), nombre) };
        return new LoQueImpide();
    }

    /// <summary>Lo que impide borrar el eje: el principal no se borra, ni uno que tenga cosas colgadas.</summary>
    public static LoQueImpide SePuedeBorrar(string? codEje, LoQueTieneUnEje? tiene)
    {
        if (EsDelEje(codEje, EjePrincipal))
            return new LoQueImpide { Motivo = LanguageService.T("Analitica.Ejes.PrincipalNoSeBorra", "El eje principal no se puede borrar.") };
        if (tiene == null) return new LoQueImpide();
        var partes = new List<string>();
        void Si(int n, string que) { if (n > 0) partes.Add(n.ToString(CultureInfo.CurrentCulture) + " " + que); }
        Si(tiene.Centros, LanguageService.T("Analitica.Ejes.Tiene.Centros", "centros"));
        Si(tiene.Grupos, LanguageService.T("Analitica.Ejes.Tiene.Grupos", "grupos"));
        Si(tiene.Imputaciones, LanguageService.T("Analitica.Ejes.Tiene.Imputaciones", "imputaciones"));
        Si(tiene.Reglas, LanguageService.T("Analitica.Ejes.Tiene.Reglas", "reglas"));
        Si(tiene.Plantillas, LanguageService.T("Analitica.Ejes.Tiene.Plantillas", "plantillas"));
        Si(tiene.Repartos, LanguageService.T("Analitica.Ejes.Tiene.Repartos", "repartos"));
        Si(tiene.Presupuestos, LanguageService.T("Analitica.Ejes.Tiene.Presupuestos", "presupuestos"));
        Si(tiene.Unidades, LanguageService.T("Analitica.Ejes.Tiene.Unidades", "unidades"));
        return partes.Count == 0
            ? new LoQueImpide()
            : new LoQueImpide { Motivo = string.Format(LanguageService.T("Analitica.Ejes.NoSeBorra", "El eje no se puede borrar: tiene {0}."), string.Join(", ", partes)) };
    }
}
