/*
 * Holds a purchase proposal as one group per supplier, each with lines that carry an article, a
 * warehouse, stock figures and a price as text, plus two fields the user can change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolvaDor.Modules.Compras.Models
{
    public class LineaPropuestaPedido : INotifyPropertyChanged
    {
        public string CodArticulo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string CodAlmacen { get; set; } = "";
        public string StockActual { get; set; } = "0";
        public string StockMinimo { get; set; } = "0";
        public string Precio { get; set; } = "0";
        public string CodIva { get; set; } = "";

        private bool _incluir = true;
        public bool Incluir
        {
            get => _incluir;
            set { if (_incluir != value) { _incluir = value; OnPropertyChanged(); } }
        }

        private string _cantidad = "0";
        public string Cantidad
        {
            get => _cantidad;
            set { if (_cantidad != value) { _cantidad = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Only Incluir and Cantidad raise this event, and only when the value actually changes, so
        /// a bound view follows those two while changes to the other properties after binding go
        /// unseen.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class PropuestaProveedor
    {
        public string CodProveedor { get; set; } = "";
        public string NombreProveedor { get; set; } = "";
        public List<LineaPropuestaPedido> Lineas { get; set; } = new();
    }
}
