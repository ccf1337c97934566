/*
 * Runs automatic reconciliation for the working bank account. It records which movements are open
 * beforehand and asks for confirmation. It then calls the repository's automatic reconciliation on
 * a background thread and reloads the movements. Finally it reports how those same movements ended
 * up. The button is disabled during the call and re-enabled in every outcome.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// Conciliacion bancaria: compara los movimientos del banco con los del ERP y permite
/// conciliarlos, a mano o automaticamente.
/// </summary>
public sealed partial class ConciliacionBancariaWindow : Window
{
    private async Task BtnAutomatico_Click()
    {
        var cuenta = ObtenerCuentaTrabajo();
        if (cuenta is null)
        {
            Status(LanguageService.T("Bancos.Conciliacion.SeleccionaCuentaBanco", "Selecciona primero la cuenta bancaria, arriba."), isError: true);
            return;
        }
        DateTime? desde = _fechaDesde.SelectedDate?.Date;
        DateTime? hasta = _fechaHasta.SelectedDate?.Date;
        // Snapshot of the codes of movements still open before the run: pending invoice, pending
        // identification or to review. The summary later counts only these codes, so movements
        // that were already settled never inflate the figures.
        var antesPendientes = _todas
            .Where(f => f.Mov.Estado == EstadoConciliacion.PendienteFactura || f.Mov.Estado == EstadoConciliacion.PendienteIdentificar || f.Mov.Estado == EstadoConciliacion.Revisar)
            .Select(f => f.Mov.CodMovimiento)
            .ToHashSet();
        // With no open movement there is nothing to reconcile, so the confirmation dialog is not
        // shown at all.
        if (antesPendientes.Count == 0)
        {
            Status(LanguageService.T("Bancos.Conciliacion.AutomaticoSinPendientes", "No hay ningún movimiento pendiente en el rango de fechas actual -- no hay nada que revisar."), isError: false);
            return;
        }
        bool confirm = await DialogService.PreguntarSiNoAsync(
            this,
            LanguageService.T("Bancos.Conciliacion.AutomaticoConfirmarTitulo", "Conciliar automáticamente"),
            string.Format(LanguageService.T("Bancos.Conciliacion.AutomaticoConfirmarMensaje", "Se van a revisar los {0} movimientos pendientes del rango de fechas actual. De ellos, se generará el asiento contable real de los que tengan una coincidencia de alta confianza (un recibo con el importe exacto, o una regla marcada \"Automático\") -- el resto se queda pendiente, para revisar a mano. Cada movimiento resuelto así se puede deshacer después, uno a uno, con \"↩ Deshacer conciliación\". ¿Seguro que quieres continuar?"), antesPendientes.Count),
            textoConfirmar: LanguageService.T("Bancos.Conciliacion.Automatico", "Conciliar automáticamente"),
            textoCancelar: LanguageService.T("Common.Cancel", "Cancelar"));
        // Declining leaves everything untouched; the button was not disabled yet, so there is
        // nothing to restore.
        if (!confirm)
        {
            return;
        }
        try
        {
            _btnAutomatico.IsEnabled = false;
            // The repository work runs off the UI thread so the window stays responsive. Its
            // return value is shown as the first figure of the summary, the number resolved.
            int resueltos = await Task.Run(() => _repository.ConciliarAutomatico(cuenta.CodCuentaBanco, desde, hasta, cuenta.CodCuentaBanco));
            // The reload must happen before counting, so that the states read below are the ones
            // left by the run.
            CargarMovimientos();
            // Example: 10 codes in the snapshot, and after the run 3 are PendienteFactura and 1 is
            // Revisar, giving 3 and 1 in the summary. A snapshot code that is absent after the
            // reload counts in neither figure.
            var despues = _todas.Where(f => antesPendientes.Contains(f.Mov.CodMovimiento)).ToList();
            int pendienteFactura = despues.Count(f => f.Mov.Estado == EstadoConciliacion.PendienteFactura);
            int necesitanRevision = despues.Count(f => f.Mov.Estado == EstadoConciliacion.PendienteIdentificar || f.Mov.Estado == EstadoConciliacion.Revisar);
            Status(string.Format(LanguageService.T("Bancos.Conciliacion.ResumenAutomatico", "{0} movimientos conciliados automáticamente. {1} pendientes de factura. {2} necesitan revisión manual."), resueltos, pendienteFactura, necesitanRevision), isError: false);
        }
        catch (Exception ex)
        {
            Status(ex.Message, isError: true);
        }
        finally
        {
            // In finally so an exception from the repository or the reload cannot leave the button
            // disabled.
            _btnAutomatico.IsEnabled = true;
        }
    }
}
