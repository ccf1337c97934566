/*
 * Reads listing print options stored in a parameter dictionary under reserved keys prefixed
 * "__Listado". Missing or unreadable values fall back to defaults: header and design on, draft
 * mode off, empty printer name. Aplicar applies the header and design switches to a legacy
 * definition by building a filtered copy. When both switches are on, or the object is not a
 * LegacyImpresoDefinition, it returns the same object, so callers must not assume they get a copy.
 */
using SolvaDor.Modules.Impresos.Models;

namespace SolvaDor.Modules.Impresos.Services;

public static class OpcionesDeImpresionDelListado
{
    public const string ClaveCabecera = "__ListadoCabecera";

    public const string ClaveDiseno = "__ListadoDiseno";

    public const string ClaveModoBorrador = "__ListadoModoBorrador";

    public const string ClaveImpresora = "__ListadoImpresora";

    public static bool ConCabecera(IReadOnlyDictionary<string, object>? valores)
        => Bool(valores, ClaveCabecera, porDefecto: true);

    public static bool ConDiseno(IReadOnlyDictionary<string, object>? valores)
        => Bool(valores, ClaveDiseno, porDefecto: true);

    public static bool ModoBorrador(IReadOnlyDictionary<string, object>? valores)
        => Bool(valores, ClaveModoBorrador, porDefecto: false);

    public static string Impresora(IReadOnlyDictionary<string, object>? valores)
    {
        if (valores is null || !valores.TryGetValue(ClaveImpresora, out var v))
            return string.Empty;
        return (Convert.ToString(v) ?? string.Empty).Trim();
    }

    /// <summary>
    /// Accepts a bool, "true" or "false" in any case, and "1" or "0"; a null value or anything
    /// else, such as "yes" or 2, gives the default.
    /// </summary>
    private static bool Bool(IReadOnlyDictionary<string, object>? valores, string clave, bool porDefecto)
    {
        if (valores is null || !valores.TryGetValue(clave, out var v) || v is null)
            return porDefecto;
        if (v is bool b)
            return b;
        var texto = (Convert.ToString(v) ?? string.Empty).Trim();
        if (bool.TryParse(texto, out var parseado))
            return parseado;
        return texto switch
        {
            "1" => true,
            "0" => false,
            _ => porDefecto
        };
    }

    public static object? Aplicar(object? definicion, IReadOnlyDictionary<string, object>? valores)
    {
        if (definicion is not LegacyImpresoDefinition def)
            return definicion;

        var cabecera = ConCabecera(valores);
        var diseno = ConDiseno(valores);
        if (cabecera && diseno)
            return def;

        return Filtrar(def, cabecera, diseno);
    }

    /// <summary>
    /// Text fields count as design only when they have no condition expression, and rectangles,
    /// ovals and OLE fields always do. A CampoTexto element that is not a LegacyTextField counts as
    /// design. Every other kind returns false, so it stays when design is turned off.
    /// </summary>
    public static bool EsDeDiseno(LegacyElement e)
    {
        switch (e.Kind)
        {
            case LegacyFieldKind.CampoTexto:
                return e is not LegacyTextField t || string.IsNullOrWhiteSpace(t.ConditionExpression);
            case LegacyFieldKind.Rectangulo:
            case LegacyFieldKind.Ovalo:
            case LegacyFieldKind.CampOle:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Copies the definition without its groups and then rebuilds each group. With the header off,
    /// only groups of type Cabecera have their header and footer blocks emptied. With design off,
    /// design elements are dropped from every kept block. The kept elements are the same objects as
    /// in the original.
    /// </summary>
    public static LegacyImpresoDefinition Filtrar(LegacyImpresoDefinition def, bool conCabecera, bool conDiseno)
    {
        var copia = CopiaSuperficial(def, nameof(LegacyImpresoDefinition.Groups));
        foreach (var g in def.Groups)
        {
            var gCopia = CopiaSuperficial(g);
            var cabeceraGrupo = !conCabecera && g.Type == LegacyGroupType.Cabecera;
            gCopia.Header = Bloque(g.Header, cabeceraGrupo, conDiseno);
            gCopia.Footer = Bloque(g.Footer, cabeceraGrupo, conDiseno);
            copia.Groups.Add(gCopia);
        }
        return copia;
    }

    private static LegacyBlock Bloque(LegacyBlock origen, bool vaciar, bool conDiseno)
    {
        var b = CopiaSuperficial(origen, nameof(LegacyBlock.Elements));
        if (vaciar)
            return b;
        b.Elements.AddRange(conDiseno ? origen.Elements : origen.Elements.Where(e => !EsDeDiseno(e)));
        return b;
    }

    /// <summary>
    /// Copies public settable properties by reference. For get-only collections, it adds the items
    /// into the list the new instance created, and other get-only properties keep their constructor
    /// values. The omitted property stays as constructed, such as an empty Groups list, for the
    /// caller to fill.
    /// </summary>
    private static T CopiaSuperficial<T>(T origen, string? omitir = null) where T : class, new()
    {
        var copia = new T();
        foreach (var p in typeof(T).GetProperties(
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (!p.CanRead || p.GetIndexParameters().Length != 0 || p.Name == omitir)
                continue;
            var valor = p.GetValue(origen);
            if (p.SetMethod is { IsPublic: true })
            {
                p.SetValue(copia, valor);
            }
            else if (valor is System.Collections.IEnumerable enumerable && valor is not string
                     && p.GetValue(copia) is System.Collections.IList lista)
            {
                foreach (var x in enumerable)
                    lista.Add(x);
            }
        }
        return copia;
    }
}
