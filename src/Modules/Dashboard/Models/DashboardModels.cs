namespace SolvaDor.Modules.Dashboard.Models;

/// <summary>
/// KPI de cabecera. Una tarjeta: el número grande, debajo un texto pequeño que
/// lo interpreta, y la flecha de tendencia cuando hay algo con lo que comparar.
/// </summary>
public sealed class DashboardKpi
{
    /// <summary>Lo que mide, en palabras.</summary>
    public string Etiqueta { get; init; } = "";

    /// <summary>El número, ya formateado como la app lo formatea en todas partes.</summary>
    public string Valor { get; init; } = "";

    /// <summary>
    /// La interpretación del valor. Vacía cuando el número solo no pide explicación.
    /// </summary>
    public string? Subtexto { get; init; }

    /// <summary>
    /// true = el valor ha subido, false = ha bajado, null = no hay comparación
    /// posible (o ha quedado igual): sin flecha.
    /// </summary>
    public bool? Subio { get; init; }

    /// <summary>
    /// true cuando un AUMENTO es lo BUENO (pedidos, visitas) y un descenso es malo;
    /// false cuando es al revés (facturas vencidas, días de cobro): subir ahí es
    /// mala noticia y se pinta en rojo aunque la flecha apunte arriba.
    /// </summary>
    public bool SubtextoEsBueno { get; init; } = true;
}

/// <summary>Un artículo o cliente de un ranking de los mejores.</summary>
public sealed class DashboardTopItem
{
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";

    /// <summary>El valor por el que se ordena el ranking.</summary>
    public decimal Valor { get; init; }

    /// <summary>true si el valor es un importe; false si son unidades.</summary>
    public bool EsImporte { get; init; } = true;
}

/// <summary>
/// Una serie mensual: un valor POR CADA MES DEL AÑO EN CURSO (índice 0 = enero,
/// 11 = diciembre).
/// </summary>
public sealed class DashboardSerieMensual
{
    /// <summary>Lo que mide la serie: "Ventas (€)", "Presupuesto (€)", "Uds. vendidas".</summary>
    public string Etiqueta { get; init; } = "";

    /// <summary>HTML (#RRGGBB) de la línea.</summary>
    public string ColorHex { get; init; } = "#2563EB";

    /// <summary>
    /// Defaults to twelve zeros, one per month, so an unfilled series still plots a full year. An
    /// initializer can replace it with an array of any length, and nothing here enforces twelve
    /// entries.
    /// </summary>
    public decimal[] ValoresPorMes { get; init; } = new decimal[12];
}

/// <summary>Los mejores N artículos o clientes.</summary>
public sealed class DashboardRanking
{
    public string Titulo { get; init; } = "";

    /// <summary>Los mejores N, en orden.</summary>
    public List<DashboardTopItem> Items { get; init; } = [];
}

/// <summary>Una barra de una serie por categorías.</summary>
public sealed class DashboardBarraCategoria
{
    public string Etiqueta { get; init; } = "";

    /// <summary>El valor real de la barra.</summary>
    public decimal Valor { get; init; }

    /// <summary>
    /// Same #RRGGBB format and same default blue as the monthly series, so bars and lines match
    /// unless a colour is given.
    /// </summary>
    public string ColorHex { get; init; } = "#2563EB";
}

/// <summary>Una serie en barras agrupadas por categorías.</summary>
public sealed class DashboardSerieCategorias
{
    public string Titulo { get; init; } = "";
    /// <summary>
    /// Drawn in list order. Bars are placed in the order they are added.
    /// </summary>
    public List<DashboardBarraCategoria> Barras { get; init; } = [];
}

/// <summary>Todo lo que muestra el dashboard de un cálculo ya hecho.</summary>
public sealed class DashboardDatos
{
    /// <summary>
    /// Headline cards, in display order.
    /// </summary>
    public List<DashboardKpi> Kpis { get; init; } = [];
    /// <summary>
    /// Each series is expected to cover the twelve months of the current year, indexed from
    /// January.
    /// </summary>
    public List<DashboardSerieMensual> SeriesMensuales { get; init; } = [];
    public List<DashboardSerieCategorias> SeriesCategorias { get; init; } = [];
    /// <summary>
    /// Every list starts empty rather than null, so the view can iterate without checking for null
    /// when a calculation produced nothing.
    /// </summary>
    public List<DashboardRanking> Rankings { get; init; } = [];

    /// <summary>Avisos que acompañan al cálculo.</summary>
    public List<string> Avisos { get; init; } = [];
}
