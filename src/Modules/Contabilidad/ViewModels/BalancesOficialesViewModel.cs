/*
 * Drives the official-balance tab: it loads balance templates from the repository, shows the lines
 * of the selected template, edits one line through a set of form fields and runs the balance
 * calculation. Choosing a template fires the generated change hook, which reloads the template's
 * lines and selects the first one. Selecting a line copies it into the form fields and records its
 * original keys, and GuardarLinea sends the form plus those keys back to the repository. After a
 * save or a template load, the template list is rebuilt and the relevant template is selected
 * again by code. CalcularYGuardar fills the result list and reports either the repository's
 * warning or a success message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;

namespace SolvaDor.Modules.Contabilidad.ViewModels;

/// <summary>
/// Pestaña "Balances oficiales": plantillas de balance (el impreso a llenar con saldos),
/// sus líneas y el cálculo. Las plantillas se eligen desde el desplegable y las del
/// PGC 2007 se crean con su propio comando.
/// </summary>
public partial class BalancesOficialesViewModel : ObservableObject
{
    /// <summary>
    /// One repository instance serves every load, save, delete and calculation in this view model.
    /// </summary>
    private readonly AccessBalanceRepository _repository = new();

    public ObservableCollection<BalanceDisponible> BalancesDisponibles { get; } = new();
    public ObservableCollection<LineaBalance> LineasPlantilla { get; } = new();
    /// <summary>
    /// Filled only by CalcularYGuardar, sorted by print key and then by calculation order.
    /// </summary>
    public ObservableCollection<LineaBalance> ResultadoCalculo { get; } = new();

    [ObservableProperty] private BalanceDisponible? balanceSeleccionado;
    [ObservableProperty] private LineaBalance? lineaSeleccionada;

    // Formulario de una línea (se rellena solo al elegir una de la lista)
    [ObservableProperty] private string codLineaForm = "";
    [ObservableProperty] private int claveImpresionForm;
    [ObservableProperty] private int ordenCalculoForm;
    [ObservableProperty] private string descripcionForm = "";
    [ObservableProperty] private int numSangriaForm;
    [ObservableProperty] private string operacionesForm = "";
    [ObservableProperty] private bool debeHaberForm;

    /// <summary>
    /// The default range is the current calendar year, and CalcularYGuardar falls back to these
    /// same dates when a picker is cleared.
    /// </summary>
    [ObservableProperty] private DateTime? fechaDesdeCalculo = new DateTime(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime? fechaHastaCalculo = new DateTime(DateTime.Today.Year, 12, 31);
    [ObservableProperty] private string mensajeCalculo = "";

    /// <summary>
    /// Decides whether GuardarLinea inserts or updates. It is set true by the null-selection path
    /// and NuevaLinea, and set false when an existing line is selected.
    /// </summary>
    private bool _lineaEsNueva;
    /// <summary>
    /// Captured when an existing line is selected, so it keeps the key the line had before
    /// CodLineaForm was edited. It is passed on save only when the line is not new.
    /// </summary>
    private int _codBalanceOriginalLinea;
    private string _codLineaOriginalLinea = "";

    public BalancesOficialesViewModel()
    {
        CargarBalancesDisponibles();
    }

    private void CargarBalancesDisponibles()
    {
        BalancesDisponibles.Clear();
        foreach (var b in _repository.ObtenerBalancesDisponibles())
            BalancesDisponibles.Add(b);

        // Selecting the first entry fires OnBalanceSeleccionadoChanged, which loads that
        // template's lines. If the list comes back empty, the previous selection is left as it
        // was.
        if (BalancesDisponibles.Count > 0)
            BalanceSeleccionado = BalancesDisponibles[0];
    }

    partial void OnBalanceSeleccionadoChanged(BalanceDisponible? value)
    {
        CargarLineasDePlantilla();
    }

    private void CargarLineasDePlantilla()
    {
        LineasPlantilla.Clear();
        // A null template or one with a non-positive code has no stored lines, so the list is left
        // empty.
        if (BalanceSeleccionado is null || BalanceSeleccionado.CodBalance <= 0)
            return;

        foreach (var l in _repository.ObtenerLineas(BalanceSeleccionado.CodBalance))
            LineasPlantilla.Add(l);

        // An empty template yields null here, which resets the form to the blank new-line state
        // through OnLineaSeleccionadaChanged.
        LineaSeleccionada = LineasPlantilla.FirstOrDefault();
    }

    partial void OnLineaSeleccionadaChanged(LineaBalance? value)
    {
        // The original-key fields keep stale values on this path, but GuardarLinea ignores them
        // because the line is marked new.
        if (value is null)
        {
            CodLineaForm = "";
            ClaveImpresionForm = 0;
            OrdenCalculoForm = 0;
            DescripcionForm = "";
            NumSangriaForm = 0;
            OperacionesForm = "";
            DebeHaberForm = false;
            _lineaEsNueva = true;
            return;
        }

        CodLineaForm = value.CodLinea;
        ClaveImpresionForm = value.ClaveImpresion;
        OrdenCalculoForm = value.OrdenCalculo;
        DescripcionForm = value.Descripcion;
        NumSangriaForm = value.NumSangria;
        OperacionesForm = value.Operaciones;
        DebeHaberForm = value.DebeHaber;
        _lineaEsNueva = false;
        _codBalanceOriginalLinea = value.CodBalance;
        _codLineaOriginalLinea = value.CodLinea;
    }

    [RelayCommand]
    private void NuevaPlantilla()
    {
        // Un balance oficial nuevo con el siguiente código libre; la plantilla se rellena
        // línea a línea.
        int nuevo = _repository.ObtenerSiguienteCodBalance();
        // The placeholder name embeds the code: a next free code of 12 gives "12 - (nueva
        // plantilla)". This method only adds it to the in-memory list.
        var plantilla = new BalanceDisponible
        {
            CodBalance = nuevo,
            Nombre = $"{nuevo} - (nueva plantilla)"
        };
        if (!BalancesDisponibles.Any(b => b.CodBalance == nuevo))
            BalancesDisponibles.Add(plantilla);

        // Setting the selection triggers a line reload for the new code. The list is then cleared
        // explicitly, and NuevaLinea prepares the form for the first line.
        BalanceSeleccionado = plantilla;
        LineasPlantilla.Clear();
        NuevaLinea();
    }

    [RelayCommand]
    private void NuevaLinea()
    {
        _lineaEsNueva = true;
        // Clearing the selection resets every form field through OnLineaSeleccionadaChanged, so
        // the defaults below must be set after it. The null path also marks the line as new,
        // so the flag set above still holds.
        LineaSeleccionada = null;
        CodLineaForm = "";
        // Proposes an order ten steps past the current line count, and the print key copies it.
        // For example, with 3 lines both become 40.
        OrdenCalculoForm = (LineasPlantilla.Count + 1) * 10;
        ClaveImpresionForm = OrdenCalculoForm;
    }

    [RelayCommand]
    private void GuardarLinea()
    {
        // A blank line code makes the save do nothing, with no message.
        if (BalanceSeleccionado is null || string.IsNullOrWhiteSpace(CodLineaForm))
            return;

        var linea = new LineaBalance
        {
            CodBalance = BalanceSeleccionado.CodBalance,
            CodLinea = CodLineaForm.Trim(),
            ClaveImpresion = ClaveImpresionForm,
            OrdenCalculo = OrdenCalculoForm,
            Descripcion = DescripcionForm?.Trim() ?? "",
            NumSangria = NumSangriaForm,
            Operaciones = OperacionesForm?.Trim() ?? "",
            DebeHaber = DebeHaberForm
        };

        _repository.GuardarLinea(linea, _lineaEsNueva,
            _lineaEsNueva ? null : _codBalanceOriginalLinea,
            _lineaEsNueva ? null : _codLineaOriginalLinea);

        // The code is kept before the reload because CargarBalancesDisponibles replaces the list
        // and selects its first entry.
        int codBalanceGuardado = linea.CodBalance;
        CargarBalancesDisponibles();

        // The saved template is reselected so its lines reload. If it is not in the reloaded list,
        // the lines of whatever is now selected are reloaded instead.
        var encontrado = BalancesDisponibles.FirstOrDefault(b => b.CodBalance == codBalanceGuardado);
        if (encontrado is not null)
            BalanceSeleccionado = encontrado;
        else
            CargarLineasDePlantilla();
    }

    [RelayCommand]
    private void EliminarLinea()
    {
        if (LineaSeleccionada is null)
            return;

        // The reload selects the first remaining line, or clears the form if none are left.
        _repository.EliminarLinea(LineaSeleccionada.CodBalance, LineaSeleccionada.CodLinea);
        CargarLineasDePlantilla();
    }

    [RelayCommand]
    private void Calcular()
    {
        CalcularYGuardar();
    }

    /// <summary>
    /// Calcula el balance de la plantilla elegida entre las fechas del formulario y guarda
    /// el resultado. Devuelve el código del balance si se ha guardado sin aviso; si no, null.
    /// </summary>
    public int? CalcularYGuardar()
    {
        // Clearing first means a rejected or failed run leaves no stale results or message.
        ResultadoCalculo.Clear();
        MensajeCalculo = "";

        if (BalanceSeleccionado is null || BalanceSeleccionado.CodBalance <= 0)
        {
            MensajeCalculo = "Elige primero una plantilla de balance.";
            return null;
        }

        var desde = FechaDesdeCalculo ?? new DateTime(DateTime.Today.Year, 1, 1);
        var hasta = FechaHastaCalculo ?? new DateTime(DateTime.Today.Year, 12, 31);

        // A range where both dates are the same day is accepted; only an end date before the start
        // date is rejected.
        if (hasta < desde)
        {
            MensajeCalculo = "La fecha final es anterior a la inicial.";
            return null;
        }

        try
        {
            int cod = BalanceSeleccionado.CodBalance;
            var lineasCalculadas = _repository.CalcularBalance(cod, desde, hasta);

            // Only the displayed copy is sorted; GuardarResultados receives the list in the order
            // the repository returned it.
            foreach (var l in lineasCalculadas
                     .OrderBy(l => l.ClaveImpresion)
                     .ThenBy(l => l.OrdenCalculo))
            {
                ResultadoCalculo.Add(l);
            }

            string? aviso = _repository.GuardarResultados(cod, lineasCalculadas, desde, hasta);

            // A non-null warning replaces the success text. The success text names the prior year
            // as the comparison, so a start date in year N mentions year N-1.
            MensajeCalculo = aviso
                ?? $"Calculado y guardado para el impreso: del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}, " +
                   $"comparado con el mismo periodo de {desde.Year - 1}.";

            // The code is returned only when saving produced no warning. Callers get null for
            // every other outcome, including exceptions.
            return aviso == null ? cod : null;
        }
        catch (Exception ex)
        {
            // Any exception from calculating or saving is reported in the message rather than
            // rethrown.
            MensajeCalculo = "No se ha podido calcular o guardar el balance: " + ex.Message;
            return null;
        }
    }

    [RelayCommand]
    private void CargarModelosPgc()
    {
        try
        {
            // Returns two lists of template names: those created now and those already present.
            var (creadas, existentes) = _repository.CargarPlantillasPgc();

            int? codCreado = null;
            CargarBalancesDisponibles();

            // Si se acaba de crear alguna plantilla, esa es la que se elige:
            // se busca por el final de su nombre, no por el primer balance de la lista.
            if (creadas.Count > 0)
                codCreado = BalancesDisponibles
                    .FirstOrDefault(b => b.Nombre.EndsWith(creadas[0], StringComparison.OrdinalIgnoreCase))
                    ?.CodBalance;

            // If no name matched, the selection stays on the first entry chosen by the reload.
            if (codCreado is int cod)
            {
                BalanceSeleccionado = BalancesDisponibles.First(b => b.CodBalance == cod);
            }

            // The message lists the created templates, and also the existing ones when there are
            // any. When nothing was created, it only says that the templates were already there.
            MensajeCalculo = creadas.Count > 0
                ? "Plantillas creadas: " + string.Join("; ", creadas) +
                  (existentes.Count > 0 ? ". Ya existían: " + string.Join("; ", existentes) : "") +
                  ". Las antiguas siguen disponibles."
                : "Las plantillas del PGC 2007 ya estaban creadas; no se ha añadido nada.";
        }
        catch (Exception ex)
        {
            MensajeCalculo = "No se han podido crear las plantillas: " + ex.Message;
        }
    }
}
