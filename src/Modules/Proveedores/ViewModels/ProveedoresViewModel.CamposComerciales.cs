/*
 * Declares the supplier's commercial, payment, tax and banking data as observable text properties
 * on the supplier view model, which is split across partial class files. This part holds state
 * only and adds no logic.
 */
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Proveedores.Data;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Proveedores.ViewModels;

public partial class ProveedoresViewModel : RegistroViewModelBase<Proveedor>
{
    /// <summary>
    /// The toolkit's source generator turns each field into a public property (codPais becomes
    /// CodPais) that raises change notifications, so views bind to the generated names. Every field
    /// starts as an empty string, so a binding reads "" rather than null before a record is loaded.
    /// </summary>
    [ObservableProperty] private string codPais = "";
    [ObservableProperty] private string pais = "";
    [ObservableProperty] private string tipoTarifa = "";
    [ObservableProperty] private string codGrupo = "";
    /// <summary>
    /// Discounts, like the payment days and risk below, are kept as strings, so whatever text the
    /// user types is held unconverted.
    /// </summary>
    [ObservableProperty] private string descuentoEnLinea = "";
    [ObservableProperty] private string descuentoComercial = "";
    [ObservableProperty] private string descuentoLineaArticulos = "";
    [ObservableProperty] private string descuentoPP = "";
    /// <summary>
    /// Most fields from here come in pairs: a code and a separate description holding its display
    /// text.
    /// </summary>
    [ObservableProperty] private string codRepresentante = "";
    [ObservableProperty] private string descripcionRepresentante = "";
    [ObservableProperty] private string codAgenciaTransporte = "";
    [ObservableProperty] private string descripcionAgenciaTransporte = "";
    [ObservableProperty] private string centroCosteDefecto = "";
    [ObservableProperty] private string descripcionCentroCosteDefecto = "";
    [ObservableProperty] private string codFormaPago = "";
    [ObservableProperty] private string descripcionFormaPago = "";
    [ObservableProperty] private string codTipoPago = "";
    [ObservableProperty] private string descripcionTipoPago = "";
    [ObservableProperty] private string dia1Pago = "";
    [ObservableProperty] private string dia2Pago = "";
    [ObservableProperty] private string codMoneda = "";
    [ObservableProperty] private string descripcionMoneda = "";
    [ObservableProperty] private string riesgo = "";
    [ObservableProperty] private string codIva = "";
    [ObservableProperty] private string descripcionIva = "";
    [ObservableProperty] private string contrapartida = "";
    [ObservableProperty] private string descripcionContrapartida = "";
    [ObservableProperty] private string cuentaPago = "";
    [ObservableProperty] private string descripcionCuentaPago = "";
    [ObservableProperty] private string codCuentaBancaria = "";
    [ObservableProperty] private string descripcionCuentaBancaria = "";
    [ObservableProperty] private string bic = "";
    [ObservableProperty] private string iban = "";
    /// <summary>
    /// The signature date is text too, not a date type.
    /// </summary>
    [ObservableProperty] private string fechaFirma = "";
}
