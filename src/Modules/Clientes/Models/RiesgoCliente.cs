/*
 * Represents one amount counted against a customer's credit risk, tagged with its origin, and adds
 * read-only properties formatting origin, date and amount for display.
 */
using System;
using System.Globalization;

namespace SolvaDor.Modules.Clientes.Models
{
    public sealed record LineaRiesgoUsado(
        OrigenRiesgoUsado Origen,
        string Numero,
        string Seccion,
        DateTime? Fecha,
        decimal Importe)
    {
        /// <summary>
        /// Every origin other than Pedido or Albaran falls to the receipt text.
        /// </summary>
        public string OrigenTexto => Origen switch
        {
            OrigenRiesgoUsado.Pedido => SolvaDor.Shared.I18n.LanguageService.T("Clientes.Riesgo.Origen.Pedido", "Pedido pendiente"),
            OrigenRiesgoUsado.Albaran => SolvaDor.Shared.I18n.LanguageService.T("Clientes.Riesgo.Origen.Albaran", "Albarán sin facturar"),
            _ => SolvaDor.Shared.I18n.LanguageService.T("Clientes.Riesgo.Origen.Recibo", "Recibo pendiente")
        };
        /// <summary>
        /// A null date yields empty text; the amount uses N2, so 1234.5 shows as 1,234.50 under
        /// en-US.
        /// </summary>
        public string FechaTexto => Fecha?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? string.Empty;
        public string ImporteTexto => Importe.ToString("N2", CultureInfo.CurrentCulture);
    }
}
