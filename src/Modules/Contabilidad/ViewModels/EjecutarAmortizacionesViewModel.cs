/*
 * Runs amortization in two steps. First, Calcular asks the repository for each asset's period
 * charge and new accumulated amount, within a section range and up to a date. It keeps those
 * tuples and fills Resultado and the total. Then Aplicar posts that stored calculation with the
 * date it was calculated for, so Calcular must run first. Deshacer, after a yes/no dialog,
 * reverses the postings for the date now on screen. After an apply or undo, Aplicado turns true so
 * that MensajeAsiento is shown, whether the step worked or failed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Contabilidad.ViewModels {
    /// <summary>
    /// One row of the results grid, built in Calcular from one tuple of the stored calculation.
    /// </summary>
    public sealed class LineaResultadoAmortizacion {
        public string CodInventario { get; set; } = "";
        public string Concepto { get; set; } = "";
        public decimal DotacionPeriodo { get; set; }
        public decimal NuevoAcumulado { get; set; }

        /// <summary>
        /// Calcular always sets this to the calculated asset, so the row keeps a reference to the
        /// asset itself.
        /// </summary>
        public ActivoInmovilizado Activo { get; set; } = null!;
    }

    public partial class EjecutarAmortizacionesViewModel : ObservableObject {
        private readonly AccessInmovilizadoRepository _repository = new();

        /// <summary>
        /// This is the last calculation. It is empty until Calcular runs, and Aplicar does nothing
        /// while it is empty.
        /// </summary>
        private List<(ActivoInmovilizado Activo, decimal Dotacion, decimal NuevoAcumulado)>
            _ultimoCalculo = new();

        /// <summary>
        /// Captured in Calcular so that changing FechaHasta afterwards does not change the date
        /// Aplicar posts with.
        /// </summary>
        private DateTime _fechaUltimoCalculo = DateTime.Today;

        [ObservableProperty] private string seccionDesde = "0";
        [ObservableProperty] private string seccionHasta = "9";
        [ObservableProperty] private string seccionAsiento = "0";
        [ObservableProperty] private DateTime? fechaHasta = DateTime.Today;
        [ObservableProperty] private string mensajeAsiento = "";
        [ObservableProperty] private bool aplicado;
        [ObservableProperty] private decimal totalDotacionPeriodo;

        public ObservableCollection<LineaResultadoAmortizacion> Resultado { get; } = new();

        [RelayCommand]
        private void Calcular() {
            // Clearing the rows and Aplicado first hides any earlier result or message before the
            // new calculation.
            Resultado.Clear();
            Aplicado = false;

            // A cleared date picker falls back to today for both the calculation and the stored
            // date.
            var fecha = FechaHasta ?? DateTime.Today;
            _fechaUltimoCalculo = fecha;
            _ultimoCalculo = _repository.CalcularAmortizaciones(
                fecha, SeccionDesde, SeccionHasta);

            // The total adds up each charge. For example, charges of 100.50 and 49.50 give a
            // TotalDotacionPeriodo of 150.00.
            decimal total = 0;
            foreach (var (activo, dotacion, nuevoAcum) in _ultimoCalculo) {
                total += dotacion;
                Resultado.Add(new LineaResultadoAmortizacion {
                    CodInventario = activo.CodInventario,
                    Concepto = activo.Concepto,
                    DotacionPeriodo = dotacion,
                    NuevoAcumulado = nuevoAcum,
                    Activo = activo
                });
            }
            TotalDotacionPeriodo = total;
        }

        [RelayCommand]
        private async Task Deshacer() {
            // Undo takes the date currently on screen, not the date of the last calculation.
            var fecha = FechaHasta ?? DateTime.Today;
            try {
                var ventana = DialogService.VentanaActiva();
                // Without an active window the dialog cannot be shown, so the undo is skipped
                // silently.
                if (ventana is null) return;

                bool ok = await DialogService.PreguntarSiNoAsync(
                    ventana,
                    LanguageService.T("EjecutarAmortizaciones.Boton.Deshacer", "Deshacer esta fecha"),
                    string.Format(LanguageService.T(
                        "EjecutarAmortizaciones.Deshacer.Pregunta",
                        "Se van a borrar los asientos de amortización del {0:dd/MM/yyyy} y cada activo volverá a lo que tenía. ¿Seguir?"), fecha),
                    LanguageService.T("EjecutarAmortizaciones.Boton.Deshacer", "Deshacer esta fecha"),
                    LanguageService.T("Inmovilizado.Pago.Cancelar", "Cancelar"));
                // Answering no, or closing the dialog, leaves everything unchanged.
                if (!ok) return;

                MensajeAsiento = _repository.DeshacerAmortizaciones(fecha).Resumen();
                Aplicado = true;
            } catch (Exception ex) {
                // A failure is reported through the same message area, with the exception text.
                MensajeAsiento = ex.Message;
                Aplicado = true;
            }
        }

        [RelayCommand]
        private void Aplicar() {
            // Without a prior Calcular, or when it found no assets, there is nothing to post.
            if (_ultimoCalculo.Count == 0) return;
            var fecha = _fechaUltimoCalculo;
            try {
                // Posts the stored calculation with the date it was calculated for and the section now on screen.
                var resultado = _repository.AplicarAmortizaciones(
                    _ultimoCalculo, fecha, SeccionAsiento);
                MensajeAsiento = resultado.Resumen(SeccionAsiento, fecha);
                Aplicado = true;
            } catch (Exception ex) {
                MensajeAsiento = "No se ha podido aplicar la amortización: " + ex.Message;
                // Aplicado is set on failure too so the error is shown.
                Aplicado = true;
            }
        }
    }
}
