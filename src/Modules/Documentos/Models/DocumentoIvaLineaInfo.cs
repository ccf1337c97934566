/*
 * Holds one IVA code's descriptive data; the percentages, recargo and subcuentas are all kept as
 * text that starts empty.
 */
namespace SolvaDor.Modules.Documentos.Models;

public class DocumentoIvaLineaInfo
{
    public string CodIva { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Porcentaje { get; set; } = "";
    public string Recargo { get; set; } = "";
    public string SubcuentaCompras { get; set; } = "";
    public string SubcuentaVentas { get; set; } = "";
    public string PorcentajeAutorrepercusion { get; set; } = "";
}
