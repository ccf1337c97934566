/*
 * Plain data holder for an agency record; all four text fields start empty rather than null.
 */
namespace SolvaDor.Modules.Documentos.Models
{
    public class AgenciaDocumento
    {
        public string CodAgencia { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string PersonaContacto { get; set; } = "";
    }
}
