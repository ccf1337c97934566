/*
 * Plain settable data for a user; string fields start empty, so they are not null after
 * construction.
 */
namespace SolvaDor.Shared.Models
{
    public class AppUser
    {
        public int IdUsuario { get; set; }
        public string Usuario { get; set; } = "";
        public string Idioma { get; set; } = "";
        public bool Administrador { get; set; }
        public bool Impresoras { get; set; }
        public string CodAlmacen { get; set; } = "";
    }
}
