// SolvaDor/Modules/Documentos/ViewModels/NumerarFacturasProveedorViewModel.cs
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Documentos.Repositories;

namespace SolvaDor.Modules.Documentos.ViewModels
{
    public partial class NumerarFacturasProveedorViewModel : ObservableObject
    {
        /// <summary>
        /// Shows the current numbering state of supplier invoices and renumbers them over a date
        /// range from a starting order number. The constructor loads a summary from the repository
        /// to fill two display texts and, when some invoice is already numbered, proposes the next
        /// free order number. Aceptar validates the inputs, asks the repository to renumber, and
        /// reports the assigned range in Mensaje. After a successful run it reloads the summary, so
        /// the texts and the proposed number follow the new state.
        /// </summary>
        private readonly AccessDocumentoRepository _repository = new AccessDocumentoRepository();

        [ObservableProperty]
        private string ultimaNumeradaResumen = "(sin datos)";

        [ObservableProperty]
        private string primeraSinNumerarResumen = "(sin datos)";

        /// <summary>
        /// The default filter covers the past year up to today.
        /// </summary>
        [ObservableProperty]
        private DateTime? fechaDesde = DateTime.Today.AddYears(-1);

        [ObservableProperty]
        private DateTime? fechaHasta = DateTime.Today;

        [ObservableProperty]
        private bool soloSinNumero = true;

        [ObservableProperty]
        private string numeroOrdenInicial = string.Empty;

        [ObservableProperty]
        private string mensaje = string.Empty;

        [ObservableProperty]
        private bool ultimoResultadoOk;

        public NumerarFacturasProveedorViewModel()
        {
            // If this read fails, both summaries keep their placeholder text and only Mensaje
            // reports the cause.
            CargarResumen();
        }

        private void CargarResumen()
        {
            try
            {
                AccessDocumentoRepository.ResumenNumeracionFacturasProveedor r =
                    _repository.ObtenerResumenNumeracionFacturasProveedor();

                UltimaNumeradaResumen = r.UltimaNumerada
                    ? $"Nº Fact. {r.UltimaNumFactura} · {r.UltimaFechaFactura} · Nº Orden {r.UltimoNOrden}"
                    : "Todavía no hay ninguna numerada.";

                PrimeraSinNumerarResumen = r.HayPrimeraSinNumerar
                    ? "Nº Fact. " + r.PrimeraSinNumerarNumFactura + " · " + r.PrimeraSinNumerarFechaFactura
                    : "No hay ninguna factura sin numerar.";

                // With nothing numbered yet, the starting number is left as it was (empty at
                // first), so the user must type one.
                if (r.UltimaNumerada)
                {
                    // For example, a last order number of 57 proposes "58".
                    NumeroOrdenInicial = (r.UltimoNOrden + 1L).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                Mensaje = "No se ha podido leer el estado actual de numeración. Motivo: " + ex.Message;
            }
        }

        [RelayCommand]
        private void Aceptar()
        {
            Mensaje = string.Empty;
            // This clears the success flag so a rejected or failed attempt never shows the
            // previous run as successful.
            UltimoResultadoOk = false;

            string sOrden = (NumeroOrdenInicial ?? string.Empty).Trim();
            int numeroOrdenInicial;
            // The input must be a positive integer after trimming: " 58 " passes, while "0", "-3"
            // or "5.5" stop with a warning.
            if (!int.TryParse(
                    sOrden,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out numeroOrdenInicial)
                || numeroOrdenInicial <= 0)
            {
                Mensaje = "Aviso: indica el número de orden inicial.";
                return;
            }
            // A cleared date picker counts as today, and time parts are dropped.
            DateTime desde = (FechaDesde ?? DateTime.Today).Date;
            DateTime hasta = (FechaHasta ?? DateTime.Today).Date;

            try
            {
                int numeradas = _repository.RenumerarFacturasProveedor(
                    desde,
                    hasta,
                    SoloSinNumero,
                    numeroOrdenInicial);

                if (numeradas > 0)
                {
                    // For example, a start of 100 with 5 invoices numbered reports 100 to 104.
                    Mensaje = $"Facturas numeradas: {numeradas} (Nº Orden {numeroOrdenInicial} a {numeroOrdenInicial + numeradas - 1}).";
                    UltimoResultadoOk = true;
                    // The reload proposes the number after the last one assigned. If the reload
                    // fails, its error replaces this success message.
                    CargarResumen();
                }
                else
                {
                    Mensaje = "No tiene facturas a numerar con ese criterio.";
                }
            }
            catch (Exception ex)
            {
                Mensaje = "No se ha podido renumerar. Motivo: " + ex.Message;
            }
        }
    }
}
