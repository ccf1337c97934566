using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Data.Common;
using Npgsql;
using SolvaDor.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Shared.ViewModels.Details;

namespace SolvaDor.Modules.Clientes.ViewModels;

public partial class ClientesViewModel : RegistroViewModelBase<Cliente>
{
    //------------------------------------------------------------
    // 📄 Vista «frmClientes» – Gestión de Clientes
    // Equivalente en Avalonia/C# :  ClientesView.axaml
    //------------------------------------------------------------

    #region Propiedades Observables
    // ──────────────────────────
    // Datos del Cliente principal
    // ──────────────────────────
    [ObservableProperty] private string poblacion = default!;

    // Al cambiar el código de provincia, actualiza la descripción
    [ObservableProperty]
    private string codProvincia = default!;

    // Descripción de la provincia
    [ObservableProperty] private string provincia = default!;

    /// <summary>
    /// default! only silences the nullable warning. Each field still starts as null until a record
    /// is loaded, so code that reads these properties must handle null.
    /// </summary>
    [ObservableProperty] private string codPais = default!;
    // Descripción del país
    [ObservableProperty] private string pais = default!;

    // Al cambiar el tipo de tarifa, actualizamos precios
    [ObservableProperty]
    private string tipoTarifa = default!;


    /// <summary>
    /// The toolkit generates a public CodGrupo property from this field. It raises PropertyChanging
    /// and PropertyChanged only when the new value differs from the current one.
    /// </summary>
    [ObservableProperty] private string codGrupo = default!;
    [ObservableProperty] private string descripcionGrupo = default!;

    /// <summary>
    /// Discounts are held as text, so nothing here rejects a non-numeric value or a comma decimal.
    /// Turning them into a percentage has to happen where the value is read or saved.
    /// </summary>
    [ObservableProperty] private string descuentoEnLinea = default!;   // se guarda como %
    [ObservableProperty] private string descuentoComercial = default!; // se guarda como %
    [ObservableProperty] private string descuentoPP = default!;        // se guarda como %

    [ObservableProperty]
    private string codRepresentante = default!;

    // Descripción del representante:  se recupera de la tabla Representantes
    [ObservableProperty]
    private string descripcionRepresentante = default!;

    // ───── CAMPOS TABLA Empresas ─────
    [ObservableProperty]
    private string codAgenciaTransporte = default!;

    [ObservableProperty]
    private string codZona = default!;

    // ───── CAMPOS TABLA Formas_pago ─────
    [ObservableProperty]
    private string codFormaPago = default!;

    [ObservableProperty] private string descripcionFormaPago = default!;

    // Tipo de pago
    [ObservableProperty]
    private string codTipoPago = default!;

    // Días de pago 1 y 2
    [ObservableProperty] private string dia1Pago = default!;     // Día 1 … 31
    /// <summary>
    /// Both payment days are plain strings, and the 1 to 31 range noted beside them is not enforced
    /// by these properties.
    /// </summary>
    [ObservableProperty] private string dia2Pago = default!;     // Día 1 … 31

    // ───── CAMPOS TABLA Monedas ─────
    // Moneda
    [ObservableProperty]
    private string codMoneda = default!;

    // Descripción moneda
    [ObservableProperty] private string descripcionMoneda = default!;

    // ───── CAMPOS TABLA Empresas ─────
    // Riesgo (editable)
    [ObservableProperty] private string riesgo = default!; // en VB6: Text1.Riesgo.Text

    // Riesgo usado (solo lectura)
    [ObservableProperty] private string riesgoUsado = default!;

    // ───── CAMPOS TABLA Clientes ─────
    // IVA ( se lee de la tabla IVA )
    [ObservableProperty]
    private string codIva = default!;

    // Descripción IVA
    [ObservableProperty] private string descripcionIva = default!;

    [ObservableProperty]
    private string contrapartida = default!;

    // ───── CAMPOS TABLA CuentasBNC ─────

    [ObservableProperty]
    private string codCuentaBancaria = default!;

    /// <summary>
    /// BIC and IBAN are kept exactly as entered, with no format or checksum check in this class.
    /// </summary>
    [ObservableProperty]
    private string bic = default!;

    [ObservableProperty]
    private string iban = default!;

    // Referencia de mandato
    [ObservableProperty]
    private string refMandato = default!;

    // Información sobre vacaciones del cliente
    [ObservableProperty] private string inicioVacaciones = default!;
    /// <summary>
    /// Holiday dates are kept as text, so their format and whether the end comes after the start
    /// are not checked here.
    /// </summary>
    [ObservableProperty] private string finVacaciones = default!;
    [ObservableProperty] private string fechaFirma = default!;

    #endregion
}
