/*
 * Plain settable article data whose string fields start empty rather than null.
 */
namespace SolvaDor.Shared.Models
{
    public class Articulo
    {
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string CodTipoArticulo { get; set; } = "";
        public string DescripcionTipoArticulo { get; set; } = "";
    }
}
