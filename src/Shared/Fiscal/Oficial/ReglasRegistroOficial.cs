using System;
using System.Globalization;

namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>
/// Estado de la configuración fiscal de una empresa: el entorno
/// —Pruebas o Producción—, las fechas de cambio y si la base de datos
/// de la empresa tiene los campos de VERI*FACTU.
/// </summary>
/// <param name="Entorno">Entorno AEAT de la empresa.</param>
/// <param name="FechaModoOficial">Desde cuándo numera.</param>
/// <param name="FechaEntornoProduccion">Desde cuándo envía a Producción de verdad.</param>
/// <param name="CamposDisponibles">True si la BD ya traía los campos de VERI*FACTU.</param>
public sealed record EstadoConfiguracionOficial(
    EntornoAeat Entorno,
    DateTime? FechaModoOficial,
    DateTime? FechaEntornoProduccion,
    bool CamposDisponibles);

/// <summary>
/// Reglas, avisos y mensajes de la parte VERI*FACTU de DorneMex. Son
/// las que afectan al negocio: van aquí y no repetidas en cada
/// pantalla.
/// </summary>
public static class ReglasRegistroOficial
{
    /// <summary>
    /// Texto "Oficial" del modo de registro.
    /// </summary>
    public const string TextoOficial = "Oficial";

    /// <summary>Texto con el que se guarda el entorno de pruebas.</summary>
    public const string TextoPruebas = "Pruebas";

    /// <summary>Texto con el que se guarda el entorno de producción.</summary>
    public const string TextoProduccion = "Produccion";

    /// Aviso que sale si se quiere modificar una factura ya emitida.
    public const string MensajeFacturaInmutable =
        "Esta factura ya está emitida y no se puede modificar (VERI*FACTU: una "
        + "factura emitida es inalterable). Si hay que corregirla, usa \"Rectificar "
        + "factura\".";

    /// <summary>
    /// Aviso cuando la base de datos de la empresa todavía no tiene los
    /// campos de VERI*FACTU. Sin ellos no se puede emitir ninguna factura.
    /// </summary>
    public const string MensajeFaltanCampos =
        "Esta base de datos todavía no tiene los campos de VERI*FACTU, y sin ellos "
        + "no se puede emitir ninguna factura. Pulsa «Actualizar» en Seleccione "
        + "empresa y vuelve a abrir la empresa.";

    /// <summary>
    /// Entorno AEAT a partir de lo que hay guardado en la empresa.
    /// No distingue mayúsculas y entiende "Produccion" con y sin
    /// acento; cualquier otra cosa se trata como pruebas.
    /// </summary>
    public static EntornoAeat LeerEntorno(string? texto)
    {
        var valor = (texto ?? "").Trim();

        // Only "Produccion" or "Producción" select production, and any other value, including
        // empty or a typo, falls to Pruebas. The safe side is the default.
        if (!string.Equals(valor, TextoProduccion, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(valor, "Producción", StringComparison.OrdinalIgnoreCase))
            return EntornoAeat.Pruebas;

        return EntornoAeat.Produccion;
    }

    /// <summary>¿El entorno que hay guardado es el de pruebas?</summary>
    public static bool EsEntornoDePruebas(string? textoEntorno)
        => LeerEntorno(textoEntorno) != EntornoAeat.Produccion;

    /// <summary>¿Es el entorno de pruebas?</summary>
    public static bool EsEntornoDePruebas(EntornoAeat entorno)
        => entorno != EntornoAeat.Produccion;

    /// <summary>
    /// Texto con el que se guarda el entorno: Produccion para producción
    /// y Pruebas en cualquier otro caso.
    /// </summary>
    public static string Texto(EntornoAeat entorno)
        => entorno == EntornoAeat.Produccion ? TextoProduccion : TextoPruebas;

    /// <summary>
    /// Texto del entorno para la pantalla, con tilde para
    /// quien lo lee.
    /// </summary>
    public static string TextoPantalla(EntornoAeat entorno)
        => entorno == EntornoAeat.Produccion ? "Producción" : TextoPruebas;

    /// <summary>¿La empresa genera registros de facturación?</summary>
    /// <param name="estado">El estado fiscal de la empresa.</param>
    /// <returns>En la edición abierta, siempre false.</returns>
    public static bool GeneraRegistros(EstadoConfiguracionOficial estado) => false;

    /// <summary>
    /// El mensaje largo de por qué la empresa no genera registros.
    /// </summary>
    public static string PorQueNoGeneraRegistros(EstadoConfiguracionOficial estado)
        => "Esta es la edición gratuita de DorneMex, que no emite facturas de venta (ni tickets). "
        + "Puedes hacer presupuestos, pedidos y albaranes, y registrar las facturas de tus "
        + "proveedores. Para facturar, instala la edición completa.";

    /// <summary>
    /// Mira si se admite el paso a Producción.
    /// </summary>
    /// <param name="estado">El estado fiscal de la empresa.</param>
    /// <param name="registrosEnPruebas">Número de registros que la empresa ya tiene en Pruebas.</param>
    /// <returns>El motivo por el que no se admite, o null si se admite.</returns>
    public static string? ValidarPasoAProduccion(EstadoConfiguracionOficial estado,
        int registrosEnPruebas)
    {
        // The order of checks decides which message is shown. Missing fields come first, because
        // nothing else is meaningful without them.
        if (!estado.CamposDisponibles)
            return MensajeFaltanCampos;

        if (estado.Entorno == EntornoAeat.Produccion)
            return "La empresa ya está en Producción.";

        // Any single test record blocks the change for good. There is no threshold.
        if (registrosEnPruebas > 0)
            return MensajeYaHaFacturadoEnPruebas(registrosEnPruebas);

        return null;
    }

    /// Una empresa que ya ha facturado en Pruebas no pasa a
    /// Producción nunca.
    public static string MensajeYaHaFacturadoEnPruebas(int registrosEnPruebas)
        => $"Esta empresa ya ha facturado en Pruebas ({registrosEnPruebas} registro(s) de VERI*FACTU), "
        + "y una empresa de pruebas no pasa nunca a Producción: sus facturas de prueba están en sus "
        + "libros y han gastado números de su serie, y la AEAT de Producción no las vería nunca. Para "
        + "facturar de verdad, usa una empresa que no haya facturado todavía y pásala a Producción "
        + "antes de su primera factura.";

    /// <summary>
    /// Mira si se puede volver de Producción a Pruebas.
    /// </summary>
    public static string? ValidarVueltaAPruebas(EstadoConfiguracionOficial estado,
        int registrosEnProduccion)
    {
        if (!estado.CamposDisponibles)
            return MensajeFaltanCampos;

        if (estado.Entorno == EntornoAeat.Pruebas)
            return "La empresa ya está en Pruebas.";

        // The reverse move is blocked by any record sent to production.
        if (registrosEnProduccion > 0)
            return $"No se puede volver a Pruebas: ya hay {registrosEnProduccion} registro(s) "
                + "enviados a Producción, que son facturas reales. El paso a Producción es definitivo.";

        return null;
    }

    /// Fechas de obligación de VERI*FACTU.
    public static readonly DateTime ObligacionSociedades = new(2027, 1, 1);

    /// <summary>
    /// These dates appear in AvisoObligacion with the invariant culture, so the dd/MM/yyyy output
    /// does not depend on regional settings.
    /// </summary>
    public static readonly DateTime ObligacionResto = new(2027, 7, 1);

    /// <summary>
    /// Mensaje cuando el albarán elegido ya está facturado: sus líneas
    /// son las de una factura emitida y no se pueden modificar.
    /// </summary>
    public static string MensajeAlbaranFacturado(string numFactura)
        => "Este albarán ya está facturado (factura nº " + numFactura
           + ") y sus líneas son las de la factura, que ya está emitida. Con "
           + "VERI*FACTU no se pueden modificar. Si hay que corregir algo, rectifica "
           + "la factura.";

    /// <summary>
    /// Texto del aviso de obligación, con las dos fechas.
    /// </summary>
    public static string AvisoObligacion()
        => string.Format(CultureInfo.InvariantCulture,
            "Todas las facturas de venta se emiten con VERI*FACTU. "
            + "Obligación para los usuarios: desde el {0:dd/MM/yyyy} para quienes "
            + "tributan por el Impuesto sobre Sociedades, y desde el {1:dd/MM/yyyy} "
            + "para el resto (autónomos incluidos).",
            ObligacionSociedades, ObligacionResto);

    /// <summary>
    /// Texto corto para mostrar el estado de la empresa.
    /// </summary>
    public static string Descripcion(EstadoConfiguracionOficial estado)
    {
        if (!estado.CamposDisponibles)
            return "VERI*FACTU: falta pulsar «Actualizar» en esta empresa; hasta entonces "
                   + "no se puede facturar.";

        // Anything other than Produccion is described as tests, matching EsEntornoDePruebas. The
        // date is shown only if FechaEntornoProduccion has a value.
        var entorno = estado.Entorno != EntornoAeat.Produccion
            ? "entorno de PRUEBAS (sin validez legal; una empresa que factura en Pruebas "
              + "ya no puede pasar a Producción)"
            : "entorno de PRODUCCIÓN (facturas reales)" +
              $"{(estado.FechaEntornoProduccion is { } f
                  ? $" desde el {f:dd/MM/yyyy}" : "")}";

        return "VERI*FACTU, " + entorno + ".";
    }
}
