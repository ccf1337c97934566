/*
 * Drives an editor for predefined entry templates and their lines, keeping a template header form
 * and a line form in step with the selected items and writing changes through a repository the
 * view model creates itself. Selecting a template reloads its lines, selects the first one, fills
 * the header form and recomputes the imbalance warning. Every save or delete reloads from the
 * repository, so both collections show stored data. Two fields record whether the line form is new
 * and which number it was loaded with, so that a save knows whether to insert or update.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Contabilidad.ViewModels;
public partial class PredefinidosViewModel : ObservableObject
{
    private readonly AccessPredefinidosRepository _repository = new();
    /// <summary>
    /// True while the line form describes a line that is not yet stored. NuevaLinea sets it, and so
    /// does the line selection handler.
    /// </summary>
    private bool _lineaEsNueva;
    /// <summary>
    /// Holds the number the line was loaded with. It is passed as the key on update, so changing
    /// the number in the form updates the stored line instead of adding another one.
    /// </summary>
    private string _numOriginalLinea = "";

    public ObservableCollection<PlantillaPredefinida> Plantillas { get; } = new();
    [ObservableProperty] private PlantillaPredefinida? plantillaSeleccionada;

    [ObservableProperty] private string codPredefForm = "";
    [ObservableProperty] private string descripcionForm = "";

    public ObservableCollection<LineaPredefinida> Lineas { get; } = new();
    [ObservableProperty] private LineaPredefinida? lineaSeleccionada;

    [ObservableProperty] private string numForm = "";
    [ObservableProperty] private string codCuentaForm = "";
    [ObservableProperty] private string tituloCuentaForm = "";
    [ObservableProperty] private bool esDebeForm = true;
    [ObservableProperty] private decimal cantidadForm;

    [ObservableProperty] private string avisoDescuadre = "";

    public PredefinidosViewModel()
    {
        CargarPlantillas();
    }

    private void CargarPlantillas()
    {
        Plantillas.Clear();
        foreach (var p in _repository.ObtenerPlantillas()) Plantillas.Add(p);
        // Setting the selection runs OnPlantillaSeleccionadaChanged and therefore CargarLineas.
        // With no templates it becomes null and the lines stay empty.
        PlantillaSeleccionada = Plantillas.FirstOrDefault();
    }

    [RelayCommand]
    private void NuevaPlantilla()
    {
        // The code is filled before the selection is cleared. CargarLineas returns early on null,
        // so it leaves the proposed code untouched, and the null selection makes the next save an
        // insert.
        CodPredefForm = _repository.ObtenerSiguienteCodPredef();
        DescripcionForm = "";
        PlantillaSeleccionada = null;
        Lineas.Clear();
    }

    [RelayCommand]
    private void GuardarPlantilla()
    {
        if (string.IsNullOrWhiteSpace(CodPredefForm)) return;
        // Si hay una plantilla seleccionada se guarda encima; si no, se inserta nueva.
        bool esNueva = PlantillaSeleccionada == null;
        var p = new PlantillaPredefinida
        {
            CodPredef = CodPredefForm.Trim(),
            Descripcion = DescripcionForm?.Trim() ?? "",
        };
        // An update passes the previously selected code as the original key, so editing the code
        // field renames that template.
        _repository.GuardarPlantilla(p, esNueva, esNueva ? null : PlantillaSeleccionada?.CodPredef);
        CargarPlantillas();
        // Reselects the saved template by its trimmed code, which reloads its lines. If no
        // template matches, the selection becomes null.
        PlantillaSeleccionada = Plantillas.FirstOrDefault(x => x.CodPredef == p.CodPredef);
    }

    [RelayCommand]
    private void EliminarPlantilla()
    {
        if (PlantillaSeleccionada == null) return;
        // The reload then selects the first remaining template, if there is one.
        _repository.EliminarPlantilla(PlantillaSeleccionada.CodPredef);
        CargarPlantillas();
    }

    partial void OnPlantillaSeleccionadaChanged(PlantillaPredefinida? value) => CargarLineas();

    private void CargarLineas()
    {
        Lineas.Clear();
        if (PlantillaSeleccionada == null) return;
        foreach (var l in _repository.ObtenerLineas(PlantillaSeleccionada.CodPredef))
            Lineas.Add(l);
        LineaSeleccionada = Lineas.FirstOrDefault();
        RevisarSiCuadra();
        // The header form is filled after the lines load, so it always matches the selected
        // template.
        CodPredefForm = PlantillaSeleccionada.CodPredef;
        DescripcionForm = PlantillaSeleccionada.Descripcion;
    }

    /// <summary>Usa la regla de ReglasPlantillaDeAsiento y solo avisa del descuadre al montar la plantilla.</summary>
    private void RevisarSiCuadra()
    {
        var diferencia = ReglasPlantillaDeAsiento.ElDescuadre(
            Lineas.Select(l => new LineaDeAsientoPredefinido(l.EsDebe, l.Cantidad)).ToList());
        AvisoDescuadre = (diferencia is null or 0)
            ? ""
            : string.Format(LanguageService.T("Predefinidos.Aviso.NoCuadra",
                "Esta plantilla no cuadra: la diferencia entre el Debe y el Haber es {0:N2}."), diferencia);
    }

    [RelayCommand]
    private void NuevaLinea()
    {
        // Set here as well, because clearing an already empty selection does not fire
        // OnLineaSeleccionadaChanged.
        _lineaEsNueva = true;
        // Clearing the selection resets the form through the handler, but that handler does not
        // run if the selection was already null, so the fields are also set explicitly below.
        LineaSeleccionada = null;
        // Arrancar en 10, contando de 10 en 10.
        NumForm = ((Lineas.Count + 1) * 10).ToString();
        CodCuentaForm = "";
        TituloCuentaForm = "";
        EsDebeForm = true;
        CantidadForm = 0m;
    }

    partial void OnCodCuentaFormChanged(string value)
    {
    }

    partial void OnLineaSeleccionadaChanged(LineaPredefinida? value)
    {
        // A null selection leaves the form at new-line defaults, so the next save inserts.
        if (value == null)
        {
            NumForm = "";
            CodCuentaForm = "";
            TituloCuentaForm = "";
            EsDebeForm = true;
            CantidadForm = 0m;
            _lineaEsNueva = true;
            return;
        }

        NumForm = value.Num;
        CodCuentaForm = value.CodCuenta;
        TituloCuentaForm = value.Titulo;
        EsDebeForm = value.EsDebe;
        CantidadForm = value.Cantidad;
        _lineaEsNueva = false;
        _numOriginalLinea = value.Num;
    }

    [RelayCommand]
    private void GuardarLinea()
    {
        // Without a selected template or a line number, nothing is saved.
        if (PlantillaSeleccionada == null || string.IsNullOrWhiteSpace(NumForm)) return;

        var l = new LineaPredefinida
        {
            CodPredef = PlantillaSeleccionada.CodPredef,
            Num = NumForm.Trim(),
            CodCuenta = CodCuentaForm?.Trim() ?? "",
            Titulo = TituloCuentaForm?.Trim() ?? "",
            EsDebe = EsDebeForm,
            Cantidad = CantidadForm,
        };
        _repository.GuardarLinea(l, _lineaEsNueva, _lineaEsNueva ? null : _numOriginalLinea);
        // The reload selects the first line, not the one just saved, and recomputes the warning.
        CargarLineas();
    }

    [RelayCommand]
    private void EliminarLinea()
    {
        if (PlantillaSeleccionada == null || LineaSeleccionada == null) return;
        _repository.EliminarLinea(PlantillaSeleccionada.CodPredef, LineaSeleccionada.Num);
        CargarLineas();
    }
}
