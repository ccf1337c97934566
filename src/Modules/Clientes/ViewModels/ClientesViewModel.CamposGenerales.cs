/*
 * Holds the general fields of a Cliente record as observable view-model state in one part of the
 * partial ClientesViewModel. The CommunityToolkit generator turns each private field into a public
 * PascalCase property that raises change notifications, so bindings and the other parts of the
 * class use those properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Clientes.ViewModels;

public partial class ClientesViewModel : RegistroViewModelBase<Cliente>
{
    /// <summary>
    /// Only this field is declared nullable here.
    /// </summary>
    [ObservableProperty] private Cliente? clienteSeleccionado;
    [ObservableProperty] private string codigoCliente;
    [ObservableProperty] private string nombreCliente;
    [ObservableProperty] private string nombreFiscal;
    [ObservableProperty] private string nif;
    [ObservableProperty] private string tipoNif;
    [ObservableProperty] private string descripcionTipoNif;
    [ObservableProperty] private bool dadoDeBaja;
    [ObservableProperty] private string telefono;
    [ObservableProperty] private string fax;
    [ObservableProperty] private string email;
    [ObservableProperty] private string emailEnvio;
    [ObservableProperty] private string web;
    [ObservableProperty] private string personaContacto;
    [ObservableProperty] private string cargoContacto;
    [ObservableProperty] private string observaciones;
    /// <summary>
    /// Kept as text rather than a date type, so the generated property does no date checking.
    /// </summary>
    [ObservableProperty] private string fechaBaja;
    /// <summary>
    /// PersonaFisica and PersonaJuridica are independent flags; setting one through its generated
    /// setter leaves the other unchanged.
    /// </summary>
    [ObservableProperty] private bool personaFisica;
    [ObservableProperty] private bool personaJuridica;
    [ObservableProperty] private string apellidos;
    [ObservableProperty] private string nombrePersonaFisica;
    [ObservableProperty] private string oficinaContable;
    [ObservableProperty] private string organoGestor;
    [ObservableProperty] private string unidadTramitadora;
    [ObservableProperty] private string codDireccion;
    /// <summary>
    /// The Envio fields are separate from Destinatario, Direccion and CodPostal below, so changing
    /// one set leaves the other untouched.
    /// </summary>
    [ObservableProperty] private string codDireccionEnvio;
    [ObservableProperty] private string destinatarioEnvio;
    [ObservableProperty] private string direccionEnvio;
    [ObservableProperty] private string codPostalEnvio;
    [ObservableProperty] private string poblacionEnvio;
    [ObservableProperty] private string provinciaEnvio;
    [ObservableProperty] private string codPaisEnvio;
    [ObservableProperty] private string destinatario;
    [ObservableProperty] private string direccion;

    [ObservableProperty] private string codPostal;
}
