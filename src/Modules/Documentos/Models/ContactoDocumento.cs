/*
 * Data holder for a customer contact whose text fields all start empty rather than null.
 */
namespace SolvaDor.Modules.Documentos.Models
{
    public class ContactoDocumento
    {
        public string CodCliente { get; set; } = "";
        public string CodContacto { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Departamento { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Movil { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// Display shows only CodContacto when Nombre is null or whitespace; otherwise it joins
        /// both, so code C1 with name Ana gives "C1 - Ana".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Nombre) ? CodContacto : $"{CodContacto} - {Nombre}";
    }
}
