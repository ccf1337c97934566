/*
 * Declares the bindable state for one document line being entered or edited, plus the
 * document-wide totals, as part of the document view model. Each property is a
 * CommunityToolkit.Mvvm partial property, so the toolkit's source generator supplies its storage
 * and raises change notifications when a new value is set. The file declares state only and
 * contains no methods.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Views;
using SolvaDor.Modules.Buscador.Services;
using SolvaDor.Shared.Utilidades.Dialogos;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Shared.Services.GestionGlobal;
using SolvaDor.Shared.Services.Eventos;
using SolvaDor.Shared.Services.Notificaciones;
using SolvaDor.Core.Comunicacion.Clientes;
using SolvaDor.Shared.Services.Http;
using SolvaDor.Shared.Utilidades;
using SolvaDor.Shared.Utilidades.Textos;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;

namespace SolvaDor.Modules.Documentos.ViewModels
{
    public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
    {
        /// <summary>
        /// Line fields are held as strings, so bound text is stored exactly as typed. The
        /// empty-string defaults keep them non-null from construction.
        /// </summary>
        [ObservableProperty]
        public partial string LineaCodColor { get; set; } = "";

        [ObservableProperty]
        public partial bool MostrarTallasLinea { get; set; }

        [ObservableProperty]
        public partial string LineaCodArticulo { get; set; } = "";

        [ObservableProperty]
        public partial string LineaDescripcion { get; set; } = "";

        /// <summary>
        /// Quantity and price are text rather than numbers, so any arithmetic on them first needs a
        /// parse step. Both start as an empty string.
        /// </summary>
        [ObservableProperty]
        public partial string LineaCantidad { get; set; } = "";

        [ObservableProperty]
        public partial string LineaPrecio { get; set; } = "";

        [ObservableProperty]
        public partial string LineaCodIva { get; set; } = "";

        [ObservableProperty]
        public partial string LineaDescripcionIva { get; set; } = "";

        [ObservableProperty]
        public partial string LineaIva { get; set; } = "";

        [ObservableProperty]
        public partial string LineaComision { get; set; } = "";

        [ObservableProperty]
        public partial string LineaTotal { get; set; } = "";

        [ObservableProperty]
        public partial string LineaCodDescuento { get; set; } = "";

        [ObservableProperty]
        public partial string LineaDescripcionDescuento { get; set; } = "";

        /// <summary>
        /// The three discount fields are kept separately, and each one starts empty.
        /// </summary>
        [ObservableProperty]
        public partial string LineaDescuento1 { get; set; } = "";

        [ObservableProperty]
        public partial string LineaDescuento2 { get; set; } = "";

        [ObservableProperty]
        public partial string LineaDescuento3 { get; set; } = "";
        // Campos de modo edición de línea pendiente de guardar

        [ObservableProperty]
        public partial string LineaCodEstado { get; set; } = "";

        [ObservableProperty]
        public partial string LineaDescripcionEstado { get; set; } = "";

        [ObservableProperty]
        public partial string LineaFechaEntrega { get; set; } = "";

        [ObservableProperty]
        public partial string LineaCodCentroCoste { get; set; } = "";

        /// <summary>
        /// Starts as the hex colour #333333 rather than empty, so a binding to it has a usable
        /// colour value before anything assigns one.
        /// </summary>
        [ObservableProperty]
        public partial string ArticuloAvisoColor { get; set; } = "#333333";

        // Campos de stock informativo del artículo de la línea pendiente
        [ObservableProperty]
        public partial string LineaStock { get; set; } = "";

        /// <summary>
        /// A plain boolean flag that starts false.
        /// </summary>
        [ObservableProperty]
        public partial bool EditandoLineaPendiente { get; set; }
        // Totales calculados de toda la cabecera

        [ObservableProperty]
        public partial string TotalDocumento { get; set; } = "0,00 EUR";

        /// <summary>
        /// Document totals start as the formatted text "0,00 EUR", with a comma as the decimal
        /// separator, so they show zero before any calculation sets them.
        /// </summary>
        [ObservableProperty]
        public partial string TotalBaseImponibleDocumento { get; set; } = "0,00 EUR";

        [ObservableProperty]
        public partial string TotalCuotaIvaDocumento { get; set; } = "0,00 EUR";

        [ObservableProperty]
        public partial string TotalConIvaDocumento { get; set; } = "0,00 EUR";

        /// <summary>
        /// Unlike the other totals, the IRPF total and its label start empty. HayIrpfDocumento,
        /// which defaults to false, is kept as a separate flag alongside them.
        /// </summary>
        [ObservableProperty]
        public partial string TotalIrpfDocumento { get; set; } = "";

        [ObservableProperty]
        public partial string EtiquetaIrpfDocumento { get; set; } = "";

        [ObservableProperty]
        public partial bool HayIrpfDocumento { get; set; }

        /// <summary>
        /// Recargo follows the same pattern as IRPF. Its total and label start empty, and
        /// HayRecargoDocumento is a separate flag that starts false.
        /// </summary>
        [ObservableProperty]
        public partial string TotalRecargoDocumento { get; set; } = "";

        [ObservableProperty]
        public partial string EtiquetaRecargoDocumento { get; set; } = "";

        [ObservableProperty]
        public partial bool HayRecargoDocumento { get; set; }
    }
}
