/*
 * Data holder for an article's details as used on a document line; every price, tax and commission
 * value is kept as text, not as a number.
 */
namespace SolvaDor.Modules.Documentos.Models
{
    public class DocumentoArticuloLineaInfo
    {
        public string CodArticulo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string CodIva { get; set; } = "";
        public string Iva { get; set; } = "";
        /// <summary>
        /// Precio alone starts as "0" rather than empty, so an unset price still holds a numeric
        /// string.
        /// </summary>
        public string Precio { get; set; } = "0";
        public string Pvp1 { get; set; } = "";
        public string Pvp2 { get; set; } = "";
        public string Pvp3 { get; set; } = "";
        public string Pvp4 { get; set; } = "";
        public string PrecioConIva { get; set; } = "";
        public string Comision { get; set; } = "";
        public string OrigenPrecio { get; set; } = "";
        public string CodCentroCoste { get; set; } = "";
        public string DescripcionAmpliada { get; set; } = "";
    }
}
