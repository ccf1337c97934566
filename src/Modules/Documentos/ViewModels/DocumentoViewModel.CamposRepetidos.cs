/*
 * Holds bindable state for the document view model as fields marked [ObservableProperty]. The
 * CommunityToolkit.Mvvm source generator turns each field into a public property, named with a
 * capital first letter, that raises change notifications when set. These properties are what a
 * view binds to. The fields cover header codes and flags, addresses, transport and shipment
 * figures, the contact, and the selected line's values.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    /// <summary>
    /// The generator needs the class to be partial. Renaming a field renames its generated property
    /// and breaks any binding that uses the old name.
    /// </summary>
    [ObservableProperty] private string codTipoPago;
    [ObservableProperty] private string codMoneda;
    [ObservableProperty] private string descripcionMoneda;
    [ObservableProperty] private string codIva;
    [ObservableProperty] private bool comunitario;
    [ObservableProperty] private bool sujetoPasivo;
    [ObservableProperty] private bool retencionGarantia;
    /// <summary>
    /// Kept as text, like the shipment figures below, so whatever was typed is stored as is; no
    /// conversion happens here.
    /// </summary>
    [ObservableProperty] private string porcentajeRetencionGarantia;
    [ObservableProperty] private string codDireccion;
    [ObservableProperty] private string codDireccionEnvio;
    [ObservableProperty] private DireccionDocumento direccionEnvioSeleccionada;
    [ObservableProperty] private string destinatario;
    [ObservableProperty] private string direccion;
    [ObservableProperty] private string codPostal;
    [ObservableProperty] private string poblacion;
    [ObservableProperty] private string provincia;
    [ObservableProperty] private string codPais;
    [ObservableProperty] private string codAgenciaTransporte;
    [ObservableProperty] private string descripcionAgenciaTransporte;
    [ObservableProperty] private string agenciaTelefono;
    [ObservableProperty] private string agenciaPersonaContacto;
    [ObservableProperty] private string tipoPortes;
    [ObservableProperty] private string importePorte;
    [ObservableProperty] private string bultos;
    [ObservableProperty] private string peso;
    [ObservableProperty] private string volumen;
    [ObservableProperty] private string codContacto;

    /// <summary>
    /// Assigning an equal value again raises no notification, because the generated setter first
    /// compares with EqualityComparer&lt;T&gt;.Default.
    /// </summary>
    [ObservableProperty] private ContactoDocumento contactoSeleccionado;
    [ObservableProperty] private DocumentoLinea lineaSeleccionada;
    [ObservableProperty] private string lineaCodAlmacen;
    [ObservableProperty] private string lineaLote;
    [ObservableProperty] private string lineaCaducidad;
    [ObservableProperty] private bool mostrarLoteLinea;
    [ObservableProperty] private string lineaCodTalla;
}
