using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Contabilidad.ViewModels;

/// <summary>
/// ViewModel para la gestión del Plan Contable.
/// </summary>
public partial class PlanContableViewModel : RegistroViewModelBase<Models.CuentaContable>
{
    private readonly AccessAsientoRepository _repository = new();
    private string _codigoOriginal = "";
    private bool _esNuevo = false;

    /// <summary>Nivel actual de filtrado del plan contable.</summary>
    [ObservableProperty]
    private int _nivelActual = 0; // 0 = Todos

    /// <summary>Código de la cuenta contable.</summary>
    [ObservableProperty]
    private string _codCuenta = "";

    /// <summary>Título de la cuenta contable.</summary>
    [ObservableProperty]
    private string _titulo = "";

    /// <summary>Título de la situación de la cuenta.</summary>
    [ObservableProperty]
    private string _tituloSituacion = "";

    /// <summary>Indica si es una cuenta de explotación.</summary>
    [ObservableProperty]
    private bool _cuentaExplotacion = false;

    /// <summary>Tipo de operación: D (Debe), H (Haber), A (Ambos).</summary>
    [ObservableProperty]
    private string _debeHaber = "";

    /// <summary>Cuenta seleccionada en la rejilla.</summary>
    [ObservableProperty]
    private CuentaContable _registroSeleccionadoEnGrid;

    /// <summary>
    /// Constructor del ViewModel del Plan Contable.
    /// </summary>
    public PlanContableViewModel()
    {
        // Loads the list at construction so the grid is filled before any command runs.
        RefrescarRegistros();
    }

    [RelayCommand]
    private void NivelTodos() => AplicarNivel(0);

    [RelayCommand]
    private void Nivel1() => AplicarNivel(1);

    [RelayCommand]
    private void Nivel2() => AplicarNivel(2);

    [RelayCommand]
    private void Nivel3() => AplicarNivel(3);

    [RelayCommand]
    private void Nivel4() => AplicarNivel(4);

    private void AplicarNivel(int nivel)
    {
        // The level is the maximum code length shown; 0 shows every account.
        NivelActual = nivel;
        RefrescarRegistros();
    }

    /// <summary>Muestra los datos de una cuenta en los campos.</summary>
    protected override void MostrarRegistro(CuentaContable registro)
    {
        // Kept apart from CodCuenta because the user may edit the code; save and delete must still
        // target the row as it was loaded.
        _codigoOriginal = registro.CodCuenta;
        _esNuevo = false;
        CodCuenta = registro.CodCuenta;
        Titulo = registro.Titulo;
        TituloSituacion = registro.TituloSituacion;
        DebeHaber = registro.DebeHaber;
        CuentaExplotacion = registro.CuentaExplotacion;
    }

    /// <summary>Limpia los campos de edición.</summary>
    protected override void LimpiarPantalla()
    {
        _codigoOriginal = "";
        CodCuenta = "";
        Titulo = "";
        TituloSituacion = "";
        DebeHaber = "";
        CuentaExplotacion = false;
    }

    /// <summary>Activa modo nuevo registro.</summary>
    protected override void NuevoRegistro()
    {
        // Clearing first resets _codigoOriginal, so a later delete in new mode does nothing.
        LimpiarPantalla();
        _esNuevo = true;
        IsEnEdicion = true;
    }

    /// <summary>Guarda el registro en Access.</summary>
    protected override void AceptarEdicion()
    {
        // CodCuenta is trimmed without a null check, so it must never be null here; the other text
        // fields fall back to empty strings.
        var nuevoRegistro = new CuentaContable
        {
            CodCuenta = CodCuenta.Trim(),
            Titulo = Titulo?.Trim() ?? "",
            TituloSituacion = TituloSituacion?.Trim() ?? "",
            DebeHaber = DebeHaber?.Trim() ?? "",
            CuentaExplotacion = CuentaExplotacion
        };

        // For an existing account the code it was loaded with is passed as the key, so editing
        // CodCuenta renames the stored account instead of creating a second one; new accounts pass
        // null.
        _repository.GuardarCuenta(nuevoRegistro, _esNuevo, _esNuevo ? null : _codigoOriginal);

        IsEnEdicion = false;
        RefrescarRegistros();
    }

    /// <summary>Elimina un registro de Access.</summary>
    protected override void EliminarRegistro()
    {
        // Nothing is deleted when no account has been shown since the last clear, e.g. right after
        // starting a new record.
        if (string.IsNullOrWhiteSpace(_codigoOriginal)) return;
            _repository.EliminarCuenta(_codigoOriginal);
            RefrescarRegistros();
    }

    /// <summary>Recarga los registros desde Access.</summary>
    protected override void RefrescarRegistros()
    {
        var cuentas = _repository.ObtenerCuentas();

        // Filtrar por nivel actual: mostrar solo cuentas cuya longitud sea <= NivelActual
        // Si NivelActual == 0, mostrar todas
        var filtradas = NivelActual <= 0
            ? cuentas
            : cuentas.Where(c => (c.CodCuenta?.Trim().Length ?? 0) <= NivelActual).ToList();

        // Ordering by code as text puts each account right after its parents, e.g. "4", "40",
        // "400", "41".
        CargarRegistros(filtradas.OrderBy(c => c.CodCuenta).ToList());
    }

    /// <summary>
    /// Bound to the grid selection so that picking a row shows that account in the edit fields.
    /// </summary>
    partial void OnRegistroSeleccionadoEnGridChanged(CuentaContable value)
    {
        SeleccionarRegistro(value);
    }
}
