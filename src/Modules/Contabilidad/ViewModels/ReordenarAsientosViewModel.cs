using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Repositories;

namespace SolvaDor.Modules.Contabilidad.ViewModels
{
    /// <summary>
    /// Reordena la numeración de los asientos de una Sección: los asientos dentro del rango
    /// de fechas se renumeran del número inicial indicado en adelante.
    /// </summary>
    public partial class ReordenarAsientosViewModel : ObservableObject
    {
        private readonly AccessAsientoRepository _repository = new();

        // 1 de enero del año en curso y hoy, como rango inicial por defecto. Si alguna de las
        // fechas queda vacía, se usan esos mismos valores.
        [ObservableProperty]
        private DateTime? fechaDesde = new(DateTime.Today.Year, 1, 1);

        [ObservableProperty]
        private DateTime? fechaHasta = DateTime.Today;

        [ObservableProperty]
        private string seccion = "0";

        [ObservableProperty]
        private string numeroInicial = "1";

        [ObservableProperty]
        private string resumenPrevio = string.Empty;

        [ObservableProperty]
        private string mensaje = string.Empty;

        [ObservableProperty]
        private bool ultimoResultadoOk;

        // El botón de ejecutar no se habilita hasta que el usuario confirme que ha hecho la
        // copia de seguridad.
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(AceptarCommand))]
        private bool confirmoCopiaSeguridad;

        public ReordenarAsientosViewModel()
        {
            ActualizarResumenPrevio();
        }

        private void ActualizarResumenPrevio()
        {
            try
            {
                // Null dates fall back to the defaults of the fields, and the time part is dropped
                // so both ends compare by calendar day.
                var desde = (FechaDesde ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
                var hasta = (FechaHasta ?? DateTime.Today).Date;

                if (hasta < desde)
                {
                    ResumenPrevio = "La fecha \"hasta\" no puede ser anterior a la fecha \"desde\".";
                    return;
                }

                var seccionActual = string.IsNullOrWhiteSpace(Seccion)
                    ? "0"
                    : Seccion.Trim();

                var total = _repository.ContarAsientosAReordenar(desde, hasta, seccionActual);

                ResumenPrevio = total == 0
                    ? $"No hay asientos que reordenar en la Sección \"{seccionActual}\" con ese rango de fechas."
                    : $"Se van a renumerar {total} asiento(s) de la Sección \"{seccionActual}\".";
            }
            catch (Exception ex)
            {
                // This runs from the constructor and from every date or Section change, so errors
                // are shown as text instead of being thrown into the view.
                ResumenPrevio = "No se ha podido calcular cuántos asientos hay. Motivo: " + ex.Message;
            }
        }

        /// <summary>
        /// The backup confirmation is the only condition; the start number and dates are checked
        /// inside Aceptar, so the button can be enabled with invalid input.
        /// </summary>
        private bool PuedeAceptar()
        {
            return ConfirmoCopiaSeguridad;
        }

        [RelayCommand(CanExecute = nameof(PuedeAceptar))]
        private void Aceptar()
        {
            Mensaje = string.Empty;
            UltimoResultadoOk = false;

            // Parsed with the invariant culture so thousands separators are rejected; zero,
            // negatives, blanks and values above int.MaxValue all produce the same warning.
            if (!int.TryParse((NumeroInicial ?? string.Empty).Trim(),
                              NumberStyles.Integer,
                              CultureInfo.InvariantCulture,
                              out var numeroInicial) || numeroInicial <= 0)
            {
                Mensaje = "Aviso: indica el número inicial (mayor que 0).";
                return;
            }

            // Same defaults as the summary, so the count shown and the entries renumbered match.
            // Unlike the summary, "hasta" before "desde" is not rejected here and goes to the
            // repository as given.
            var desde = (FechaDesde ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
            var hasta = (FechaHasta ?? DateTime.Today).Date;
            // A blank Section falls back to "0", the initial value, so an empty field never
            // reaches the repository.
            var seccionActual = string.IsNullOrWhiteSpace(Seccion) ? "0" : Seccion.Trim();

            try
            {
                var resultado = _repository.ReordenarAsientos(desde, hasta, seccionActual, numeroInicial);

                // A zero count is reported as a notice, not a failure, and leaves the backup
                // confirmation set.
                if (resultado.Cantidad > 0)
                {
                    Mensaje = $"Reordenados {resultado.Cantidad} asiento(s) de la Sección \"{seccionActual}\": " +
                              $"del nº{resultado.NumeroDesde} al nº{resultado.NumeroHasta}.";
                    UltimoResultadoOk = true;
                    // Tras una reordenación real, obliga a volver a confirmar la copia de
                    // seguridad antes de permitir cualquier otra, y actualiza el resumen previo.
                    ConfirmoCopiaSeguridad = false;
                    ActualizarResumenPrevio();
                }
                else
                {
                    Mensaje = "No había ningún asiento que reordenar con ese criterio.";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the repository becomes a message, so UltimoResultadoOk stays
                // false from the reset above.
                Mensaje = "No se ha podido reordenar. Motivo: " + ex.Message;
            }
        }

        // Al cambiar el rango de fechas o la Sección, el resumen previo se actualiza solo.
        partial void OnFechaDesdeChanged(DateTime? value) => ActualizarResumenPrevio();
        /// <summary>
        /// Changing the start number does not refresh the summary, because the count does not
        /// depend on it.
        /// </summary>
        partial void OnFechaHastaChanged(DateTime? value) => ActualizarResumenPrevio();
        partial void OnSeccionChanged(string value) => ActualizarResumenPrevio();
    }
}
