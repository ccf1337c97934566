/*
 * Holds one customer document summary row as settable properties. Text fields start empty rather
 * than null, dates are nullable so a missing date stays distinct from a real one, and amounts and
 * the invoiced and collected flags default to zero and false.
 */
using System;

namespace SolvaDor.Modules.Clientes.Models
{
    public class ClienteDocumentoResumen
    {
        public string Tipo { get; set; } = "";
        public string Seccion { get; set; } = "";
        public string Numero { get; set; } = "";
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Related number and date default to empty and null, independent of the main Numero and
        /// Fecha.
        /// </summary>
        public string NumeroRelacionado { get; set; } = "";
        public DateTime? FechaRelacionada { get; set; }

        public string CodCliente { get; set; } = "";
        public string Serie { get; set; } = "";
        public string Estado { get; set; } = "";
        public decimal Total { get; set; }
        public bool SustituidaPorOtraFactura { get; set; }
        public string Observaciones { get; set; } = "";
        public decimal BaseImponible { get; set; }
        public decimal CuotaIva { get; set; }
        public bool Facturado { get; set; }
        public bool Cobrado { get; set; }
    }
}
