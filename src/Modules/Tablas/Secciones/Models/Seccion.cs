/*
 * Two plain data classes with settable properties and empty-string defaults, each with a Clone
 * that copies every field: DocumentoSeccion ties a section code, document type, document, device
 * and user to three flags and a copy count, while Seccion holds a code, a name and one integer per
 * document kind.
 */
namespace SolvaDor.Modules.Tablas.Secciones.Models;

public sealed class DocumentoSeccion
{
    /// <summary>
    /// A new instance starts with empty strings rather than null.
    /// </summary>
    public string Seccion { get;  set; } = string.Empty;
    public int TipoDoc { get; set; }
    public string TipoDocDescripcion { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Dispositivo { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public bool Cabecera { get; set; }
    public bool Diseno { get; set; }
    public bool Agujas { get; set; }
    public int NumCopias { get; set; }

    /// <summary>
    /// MemberwiseClone copies shallowly, but every property is a string or value type, so changing
    /// the copy never alters the original.
    /// </summary>
    public DocumentoSeccion Clone() => (DocumentoSeccion)MemberwiseClone();
}
public sealed class Seccion
{
    public string Codigo { get; set; } = string.Empty;

    public string NombreSeccion { get; set; } = string.Empty;


    public int PresupuestoCliente { get; set; }
    public int PedidoCliente { get; set; }
    public int FacturaCliente { get; set; }
    public int AbonoCliente { get; set; }
    public int AlbaranCliente { get; set; }

    public int PresupuestoProveedor { get; set; }
    public int PedidoProveedor { get; set; }
    public int FacturaProveedor { get; set; }
    public int AbonoProveedor { get; set; }
    public int AlbaranProveedor { get; set; }

    public int Asiento { get; set; }
    public int OrdenFabricacion { get; set; }

    /// <summary>
    /// Same shallow copy as DocumentoSeccion.Clone; with only strings and ints, the copy stays
    /// independent.
    /// </summary>
    public Seccion Clone() => (Seccion)MemberwiseClone();
}
