/*
 * Describes a special price for a customer or group code, applied either to a single article or to
 * a family and subfamily. ArtOFamilia picks which code and description set the computed Tipo,
 * CodigoVisible and DescripcionVisible return, so a display bound to them stays correct for either
 * kind of row.
 */
using System;

namespace SolvaDor.Modules.Clientes.Models
{
    public class ClientePrecioEspecial
    {
        public string CodCliGru { get; set; } = string.Empty;
        public string NombreCliGru { get; set; } = string.Empty;

        public string CodArticulo { get; set; } = string.Empty;
        public string DescripcionArticulo { get; set; } = string.Empty;

        /// <summary>
        /// Price, commission and line discount are nullable, so an unset value differs from an
        /// explicit zero.
        /// </summary>
        public decimal? Precio { get; set; }
        public decimal? Comision { get; set; }
        public decimal? DtoLinea { get; set; }
        public string CodMoneda { get; set; } = string.Empty;

        public bool ArtOFamilia { get; set; }
        public string FormulaCalculo { get; set; } = string.Empty;

        public string CodFamilia { get; set; } = string.Empty;
        public string DescripcionFamilia { get; set; } = string.Empty;

        public string CodSubFamilia { get; set; } = string.Empty;
        public string DescripcionSubFamilia { get; set; } = string.Empty;

        public DateTime? FechaUltModif { get; set; }

        public string Tipo => ArtOFamilia ? "Familia/Subfamilia" : "Artículo";
        public string Origen { get; set; } = string.Empty;
        /// <summary>
        /// Example: with ArtOFamilia true and CodFamilia "F1", "F1" is returned even if CodArticulo
        /// is filled; subfamily fields are never returned here.
        /// </summary>
        public string CodigoVisible => ArtOFamilia ? CodFamilia : CodArticulo;
        public string DescripcionVisible => ArtOFamilia ? DescripcionFamilia : DescripcionArticulo;
    }
}
