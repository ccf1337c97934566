/*
 * Represents one document line mostly as text fields, with change notification only on the
 * line-number properties so a bound list can follow renumbering. Linea is an alias of NumLinea,
 * and a change made through either one raises notifications for both names. TrozoCon produces an
 * independent copy of a line that differs only in quantity and lot.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolvaDor.Modules.Documentos.Models;

public class DocumentoLinea : INotifyPropertyChanged
{
    private int _numLinea;
    private int _originalNumLinea;

    /// <summary>Devuelve una copia con la cantidad y el lote indicados.</summary>
    public DocumentoLinea TrozoCon(string cantidad, string lote)
    {
        // MemberwiseClone is a shallow copy: every field carries over, including NumLinea and
        // OriginalNumLinea, so the copy has the same line number as the source until it is
        // renumbered.
        var c = (DocumentoLinea)MemberwiseClone();
        c.PropertyChanged = null; // las copias no comparten suscriptores
        // Cantidad and Lote are plain properties, so these assignments raise no notification.
        c.Cantidad = cantidad;
        c.Lote = lote;
        return c;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int NumDocumento { get; set; } = 0;

    /// <summary>
    /// The equality check avoids firing events when the number is unchanged; otherwise both
    /// NumLinea and Linea are announced, since bindings may use either name.
    /// </summary>
    public int NumLinea
    {
        get => _numLinea;
        set
        {
            if (_numLinea == value) return;
            _numLinea = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Linea));
        }
    }

    /// <summary>
    /// Setting Linea goes through NumLinea, so it raises the same pair of notifications.
    /// </summary>
    public int Linea
    {
        get => NumLinea;
        set => NumLinea = value;
    }

    /// <summary>
    /// Notifies only its own name; it is not tied to Linea.
    /// </summary>
    public int OriginalNumLinea
    {
        get => _originalNumLinea;
        set
        {
            if (_originalNumLinea == value) return;
            _originalNumLinea = value;
            OnPropertyChanged();
        }
    }

    public bool LineaNeta { get; set; } = false;

    public string CodCliente { get; set; } = "";
    public string Seccion { get; set; } = "";
    public string CodAlmacen { get; set; } = "";
    public string CodArticulo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    /// <summary>
    /// Amounts and quantities are strings: computed amounts start as "0" while optional values such
    /// as discounts, IVA and recargo start empty, so parsing code must handle both.
    /// </summary>
    public string Cantidad { get; set; } = "0";
    public string CantidadServida { get; set; } = "0";
    public string Precio { get; set; } = "0";
    public string NumPedido { get; set; } = "";
    public string Lote { get; set; } = "";
    public string CodTalla { get; set; } = "";
    public string CodColor { get; set; } = "";
    public string Comision { get; set; } = "";
    public string CodDescuento { get; set; } = "";
    public string Descuento1 { get; set; } = "";
    public string Descuento2 { get; set; } = "";
    public string Descuento3 { get; set; } = "";
    public string CodIVA { get; set; } = "";
    public string Iva { get; set; } = "";
    public string Recargo { get; set; } = "";
    public string Total { get; set; } = "0";
    public string PrecioCosteMedio { get; set; } = "";
    public string CodEstado { get; set; } = "";
    public string ImporteBruto { get; set; } = "0";
    public string ImporteDescuento { get; set; } = "0";
    public string BaseImponible { get; set; } = "0";
    public string CuotaIva { get; set; } = "0";
    public string CuotaRecargo { get; set; } = "0";
    public string ImporteComision { get; set; } = "0";
    public bool ComisionSobreTotal { get; set; } = false;
    public string CosteVisible { get; set; } = "";
    public string MargenVisible { get; set; } = "";
    public string FechaEntrega { get; set; } = "";
    public string CodCentroCoste { get; set; } = "";

        /// <summary>
        /// Devuelve el valor guardado, o el cero indicado si está vacío.
        /// </summary>
        public static string ImporteGuardado(string valor, string cero) =>
            string.IsNullOrWhiteSpace(valor) ? cero : valor;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when none is passed; the
    /// null-conditional invoke does nothing while no handler is subscribed, as with a fresh
    /// TrozoCon copy.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
