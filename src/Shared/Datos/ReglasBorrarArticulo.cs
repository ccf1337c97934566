namespace SolvaDor.Shared.Datos;

using System.Globalization;

/// <summary>
/// Una tabla en la que puede aparecer un artículo.
/// </summary>
public sealed class TablaDeUnArticulo
{
    public string Tabla { get; init; } = "";

    public string Columna { get; init; } = "";

    public string ComoSeLlama { get; init; } = "";

    public bool SeBorraConEl { get; init; }
}

/// <summary>
/// Cuántas filas de una tabla tiene un artículo.
/// </summary>
public sealed class LoQueTieneUnArticulo
{
    public string Tabla { get; init; } = "";

    public string Columna { get; init; } = "";

    public string ComoSeLlama { get; init; } = "";

    public bool SeBorraConEl { get; init; }

    public int Cuantos { get; init; }
}

/// <summary>
/// Borrar un artículo entero: qué tablas se miran, qué se borra con él y qué
/// se queda como está. Es una regla sin catálogos vivos, para que se pruebe sola
/// y salga el mismo aviso desde cualquier pantalla.
/// </summary>
public static class ReglasBorrarArticulo
{
    /// <summary>La tabla del artículo.</summary>
    public const string TablaDelArticulo = "Articulos";

    public const string ColumnaDelArticulo = "CodArticulo";

    /// <summary>
    /// Las tablas en las que un artículo puede aparecer, y si al borrarlo se
    /// borra también lo que tiene en ellas. Las que no se borran con él (líneas
    /// de documentos, movimientos, órdenes) se quedan con su propia descripción.
    /// </summary>
    public static IReadOnlyList<TablaDeUnArticulo> LasTablasQueMirar()
    {
        return Tablas;
    }

    /// <summary>
    /// El aviso que se lee antes de borrar: lo que se borra con el artículo y
    /// lo que se queda como está, con cuántas filas de cada cosa. Las tablas
    /// sin filas no salen.
    /// </summary>
    public static string LoQueSeVaABorrar(
        string codigo,
        IEnumerable<LoQueTieneUnArticulo> loQueTiene)
    {
        // The code is only used in the message text; a null code reads as empty.
        string code = (codigo ?? "").Trim();
        List<LoQueTieneUnArticulo> tiene = (loQueTiene ?? Enumerable.Empty<LoQueTieneUnArticulo>())
            .Where(l => l != null && l.Cuantos > 0)
            .ToList();

        // Each table goes into exactly one of the two lists according to its flag, so none is
        // reported twice.
        List<LoQueTieneUnArticulo> seBorra = tiene.Where(l => l.SeBorraConEl).ToList();
        List<LoQueTieneUnArticulo> seQueda = tiene.Where(l => !l.SeBorraConEl).ToList();

        string aviso = seBorra.Count == 0
            ? "Se va a borrar el artículo " + code + ". No tiene nada suyo más."
            : "Se va a borrar el artículo " + code + ", y con él " + Enumerar(seBorra) + ".";
        // This is added in both branches, even when nothing else is deleted with the item.
        aviso += " No se puede deshacer.";

        // The second paragraph only appears when some document or movement keeps a reference to
        // the item.
        if (seQueda.Count > 0)
        {
            aviso += "\n\nSe quedan como están " + Enumerar(seQueda) +
                     ": guardan su propia descripción y no cambian.";
        }

        return aviso;
    }

    private static string Enumerar(IEnumerable<LoQueTieneUnArticulo> cosas)
    {
        // Sorted from most to fewest rows. For counts 3 and 12 the text reads "12 … y 3 …".
        List<string> partes = cosas
            .OrderByDescending(l => l.Cuantos)
            .Select(l => l.Cuantos.ToString(CultureInfo.CurrentCulture) + " " + l.ComoSeLlama)
            .ToList();

        // Three parts give "a, b y c"; two give "a y b".
        return partes.Count switch
        {
            0 => "",
            1 => partes[0],
            _ => string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[^1]
        };
    }

    /// <summary>
    /// MateriasPrimas appears twice. By CodArticulo it is the item's own breakdown and is deleted
    /// with it; by CodMP it is other items' breakdowns that use this one, and those stay.
    /// </summary>
    private static readonly TablaDeUnArticulo[] Tablas =
    [
        new() { Tabla = "Tarifas",               Columna = "CodArticulo", ComoSeLlama = "tarifas",                                    SeBorraConEl = true },
        new() { Tabla = "Equivalencias",         Columna = "CodArticulo", ComoSeLlama = "equivalencias",                              SeBorraConEl = true },
        new() { Tabla = "MateriasPrimas",        Columna = "CodArticulo", ComoSeLlama = "materias primas de su escandallo",           SeBorraConEl = true },
        new() { Tabla = "ComisionesEspeciales",  Columna = "CodArticulo", ComoSeLlama = "comisiones especiales",                      SeBorraConEl = true },
        new() { Tabla = "Stocks",                Columna = "CodArticulo", ComoSeLlama = "fichas de stock",                            SeBorraConEl = true },

        // Lo que se queda como está al borrar el artículo.
        new() { Tabla = "VenPrevLin",            Columna = "CodArticulo", ComoSeLlama = "líneas de presupuestos y pedidos de venta" },
        new() { Tabla = "VenAlbaLin",            Columna = "CodArticulo", ComoSeLlama = "líneas de albaranes de venta" },
        new() { Tabla = "ComPrevLin",            Columna = "CodArticulo", ComoSeLlama = "líneas de pedidos de compra" },
        new() { Tabla = "ComAlbaLin",            Columna = "CodArticulo", ComoSeLlama = "líneas de albaranes de compra" },
        new() { Tabla = "Movimientos",           Columna = "CodArticulo", ComoSeLlama = "movimientos de stock" },
        new() { Tabla = "OrdenesFabricacion",    Columna = "CodArticulo", ComoSeLlama = "órdenes de fabricación" },
        new() { Tabla = "ProgresoFasesTecnicos", Columna = "CodArticulo", ComoSeLlama = "partes de fases" },
        new() { Tabla = "MateriasPrimas",        Columna = "CodMP",       ComoSeLlama = "escandallos de otros artículos que lo usan" }
    ];
}
