/*
 * Pins a customer invoice's date to the day it is issued: the time of day is dropped, any other
 * requested day is rejected with a localized message, and edits to the date are refused.
 */
using System.Globalization;

using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Documentos;

public static class FechaDeLaFacturaDeCliente
{
    public static DateTime LaDeUnaNueva(DateTime ahora) => ahora.Date;

    public static DateTime LaDeHoy() => LaDeUnaNueva(DateTime.Now);

    public static string? PorQueNoVale(DateTime pedida, DateTime ahora)
    {
        var hoy = LaDeUnaNueva(ahora);
        // Compares dates only, so a request at 18:00 on the same day as ahora passes and returns
        // null.
        return pedida.Date == hoy
            ? null
            : string.Format(CultureInfo.CurrentCulture,
                            LanguageService.T("Factura.Fecha.NoSeElige", "Una factura de cliente lleva la fecha del día en que se emite ({0:dd/MM/yyyy}) y no se puede cambiar; se ha intentado crear con fecha {1:dd/MM/yyyy}. No se ha creado nada."),
                            hoy, pedida.Date);
    }

    public static string PorQueNoSeCambia() =>
        LanguageService.T("Factura.Fecha.Bloqueada", "La fecha de una factura de cliente es la del día en que se emite: no se puede cambiar.");
}
