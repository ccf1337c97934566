/*
 * Data holder for a customer address, with every text field starting empty rather than null.
 */
namespace SolvaDor.Modules.Documentos.Models
{
    public class DireccionDocumento
    {
        public string CodCliente { get; set; } = "";
        public string CodDireccion { get; set; } = "";
        public string Destinatario { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string CodPais { get; set; } = "";
        public string CodPostal { get; set; } = "";
        public string Provincia { get; set; } = "";
        public string Poblacion { get; set; } = "";
        /// <summary>
        /// Display falls back to CodDireccion alone when Destinatario is null or whitespace;
        /// otherwise it joins both, so code D2 with recipient Almacén gives "D2 - Almacén".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Destinatario) ? CodDireccion : $"{CodDireccion} - {Destinatario}";
    }
}
