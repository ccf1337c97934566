using System.Globalization;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// La fila de <c>Defecto</c> y los ejercicios.
/// </summary>
public static partial class DatosInicialesEmpresa
{
    /// <summary>
    /// Los valores de la fila de <c>Defecto</c>, con el ejercicio del año dado.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, object>> ValoresPorDefecto(int anoDelEjercicio) => new List<KeyValuePair<string, object>>
    {
        new("Seccion", SeccionPorDefecto),
        new("CodAlmacen", AlmacenPorDefecto),
        new("CodEjercicio", CodigoDeEjercicio(anoDelEjercicio)),
        new("CodPais", PaisPorDefecto),
        new("TipoIva", IvaPorDefecto),
        new("CodFormaPago", FormaPagoPorDefecto),
        new("CodTipoPago", TipoPagoPorDefecto),
        new("Idioma", IdiomaPorDefecto),
    };

    /// <summary>
    /// El ejercicio de un año: su código dos veces, la fecha de apertura y la de cierre.
    /// </summary>
    public static (string CodEjercicio, string CodEjercicio2, DateTime FechaDeApertura, DateTime FechaDeCierre)
        Ejercicio(int ano) => (CodigoDeEjercicio(ano), CodigoDeEjercicio(ano), new(ano, 1, 1), new(ano, 12, 31));

    /// <summary>El código del ejercicio es el año.</summary>
    public static string CodigoDeEjercicio(int ano) => ano.ToString(CultureInfo.InvariantCulture);
}
