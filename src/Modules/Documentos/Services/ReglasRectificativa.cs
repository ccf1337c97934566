using System;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// Reglas puras (sin BD ni pantalla) de la factura rectificativa.
    /// </summary>
    public static class ReglasRectificativa
    {
        /// <summary>
        /// Comprueba si la factura seleccionada se puede rectificar: solo se rectifican
        /// facturas de cliente, y una factura ya rectificativa no vuelve a rectificarse.
        ///
        /// Devuelve null si SÍ se puede rectificar, o un texto explicando por qué no; el texto
        /// se enseña tal cual al usuario.
        /// </summary>
        public static string PorQueNoSePuedeRectificar(bool esFacturaDeCliente, bool yaEsRectificativa, string numeroFactura)
        {
            // A null or blank number, or "0", counts as no invoice selected; this check runs first
            // so that message wins over the others.
            string numero = (numeroFactura ?? "").Trim();
            if (numero.Length == 0 || numero == "0")
                return "No hay ninguna factura seleccionada.";
            // The customer-invoice check comes before the already-corrected check, so a
            // non-invoice document always gets the "modify, don't correct" message.
            if (!esFacturaDeCliente)
                return "Solo se pueden rectificar facturas de cliente. Un albarán o un pedido se modifican, no se rectifican.";
            if (yaEsRectificativa)
                return "Esta factura ya es una rectificativa: no se rectifica una rectificativa. Rectifica la factura original.";
            // Null means allowed; callers must test for null, not for an empty string.
            return null;
        }

        /// <summary>
        /// El botón "Rectificativa" solo se ve estando en facturas con EXACTAMENTE una fila
        /// marcada.
        /// </summary>
        public static bool SeVeElBotonRectificar(bool viendoFacturas, int facturasMarcadas)
        {
            // Zero or several marked rows hide the button, so the rules above always see a single
            // invoice.
            return viendoFacturas && facturasMarcadas == 1;
        }

        /// <summary>
        /// Mensaje que se enseña al confirmar la rectificativa: número de la rectificativa
        /// creada, factura original y el importe con que su recibo queda en cartera.
        /// </summary>
        public static string ExplicacionRecibo(int numeroRectificativa, string numeroFacturaOriginal, decimal total)
        {
            // Only a strictly negative total reads "a devolver"; zero reads "a cobrar". For
            // example, -121.5 shows as "-121,50 €" under a Spanish culture, since N2 follows the
            // current culture.
            string queAfecta = total < 0 ? "a devolver" : "a cobrar";
            return $"Rectificativa {numeroRectificativa} de la factura {numeroFacturaOriginal}: " +
                   $"su recibo queda en Cartera por {total:N2} € ({queAfecta}).";
        }
    }
}
