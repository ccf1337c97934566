/*
 * Sealed data holder for one pending delivery note row; text fields default to empty, Numero and
 * Total to zero, and Fecha is kept as a string rather than a date.
 */
namespace SolvaDor.Modules.Documentos.Models
{
    public sealed class AlbaranPendienteFacturar
    {
        public int Numero { get; set; }
        public string CodCliente { get; set; } = string.Empty;
        public string NombreCliente { get; set; } = string.Empty;
        public string Fecha { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public string Seccion { get; set; } = string.Empty;
    }
}
