/*
 * Holds the supplier view model's tax flags, code and description pairs, default section and
 * warehouse, column filter texts, document row height and selected document. Each
 * [ObservableProperty] field is turned by the CommunityToolkit source generator into a public
 * PascalCase property that raises change notifications when set, so bound Avalonia controls
 * refresh. Being partial, these properties join the rest of ProveedoresViewModel and its
 * RegistroViewModelBase<Proveedor> base.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Views;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Proveedores.ViewModels
{
    public partial class ProveedoresViewModel : SolvaDor.Shared.ViewModels.RegistroViewModelBase<Proveedor>
    {
        /// <summary>
        /// The bool flags from here through usaIrpf start false, the field default, until something
        /// assigns them.
        /// </summary>
        [ObservableProperty]
        private bool modoIva;

        [ObservableProperty]
        private bool reEquivalencia;

        [ObservableProperty]
        private bool sujetoPasivo;

        [ObservableProperty]
        private bool comunitario;

        [ObservableProperty]
        private bool extraComunitario;

        [ObservableProperty]
        private bool territorioSinIva;

        [ObservableProperty]
        private bool criterioCaja;

        [ObservableProperty]
        private bool dadoDeBaja;

        [ObservableProperty]
        private bool usaIrpf;

        /// <summary>
        /// Kept as text with a default of "0", so a bound text box starts showing 0 rather than
        /// empty; any numeric use must parse it first.
        /// </summary>
        [ObservableProperty]
        private string porcentajeIrpf = "0";

        /// <summary>
        /// These code and description strings start empty rather than null, so their generated
        /// properties never hand null to a binding until something assigns one.
        /// </summary>
        [ObservableProperty]
        private string tipoNif = "";

        [ObservableProperty]
        private string descripcionTipoNif = "";

        [ObservableProperty]
        private string codCondEntrega = "";

        [ObservableProperty]
        private string descripcionCondEntrega = "";

        [ObservableProperty]
        private string codNaturalezaTrans = "";

        [ObservableProperty]
        private string descripcionNaturalezaTrans = "";

        [ObservableProperty]
        private string codModoTransporte = "";

        [ObservableProperty]
        private string descripcionModoTransporte = "";

        [ObservableProperty]
        private string codPuerto = "";

        [ObservableProperty]
        private string descripcionPuerto = "";

        [ObservableProperty]
        private string seccionDefecto = "";

        [ObservableProperty]
        private string almacenDefecto = "";

        [ObservableProperty]
        private string avisoTipoIva = "";

        /// <summary>
        /// Per-column filter texts all start empty.
        /// </summary>
        [ObservableProperty]
        private string filtroColTipo = "";

        [ObservableProperty]
        private string filtroColSeccion = "";

        [ObservableProperty]
        private string filtroColNumero = "";

        [ObservableProperty]
        private string filtroColFecha = "";

        [ObservableProperty]
        private string filtroColRelacionado = "";

        [ObservableProperty]
        private string filtroColFechaRelacionado = "";

        [ObservableProperty]
        private string filtroColEstado = "";

        [ObservableProperty]
        private string filtroColTotal = "";

        /// <summary>
        /// Starts at 24.
        /// </summary>
        [ObservableProperty]
        private double alturaFilaDocumentos = 24;

        /// <summary>
        /// Null, the default, means no document is selected.
        /// </summary>
        [ObservableProperty]
        private ProveedorDocumentoResumen? documentoProveedorSeleccionado;
    }
}
