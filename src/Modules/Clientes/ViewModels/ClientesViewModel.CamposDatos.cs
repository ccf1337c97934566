/*
 * Holds the fields bound to the client "Datos" tab and three column filters, each exposed as an
 * observable property by the CommunityToolkit generator. Counts, percentages and document numbers
 * are kept as strings, so no parsing happens here. Each column filter's change hook calls
 * PostearReload. The tax flag hooks keep related flags consistent: clearing a parent flag clears
 * its dependents, and setting a dependent flag turns SujetoPasivo on and clears the flags it
 * excludes.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Core.Services;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Clientes.ViewModels;

// ViewModel del módulo Clientes.
public partial class ClientesViewModel : RegistroViewModelBase<Cliente>
{
    // Campos de pestaña "Datos"
    [ObservableProperty] private string suProveedor = string.Empty;

    [ObservableProperty] private string horario = string.Empty;
    [ObservableProperty] private string seccion = string.Empty;
    [ObservableProperty] private string almacen = string.Empty;

    [ObservableProperty] private string numCopiasFactura = string.Empty;
    [ObservableProperty] private string numCopiasAlbaran = string.Empty;
    [ObservableProperty] private string numCopiasAlbaranSinValor = string.Empty;

    [ObservableProperty] private string observaciones1 = string.Empty;

    // Identificación y tipo
    [ObservableProperty]
    private bool modolva;
    /// <summary>
    /// ReEquivalencia depends on Modolva: it is cleared when Modolva goes false, but setting it
    /// true does not set Modolva.
    /// </summary>
    [ObservableProperty]
    private bool reEquivalencia;
    [ObservableProperty] private bool puntoVerde;
    [ObservableProperty] private bool albaranInverso;
    /// <summary>
    /// SujetoPasivo is the parent of Comunitario, ExtraComunitario and TerritorioSinIva.
    /// </summary>
    [ObservableProperty]
    private bool sujetoPasivo;
    [ObservableProperty]
    private bool comunitario;
    [ObservableProperty]
    private bool extraComunitario;
    [ObservableProperty]
    private bool territorioSinIva;

    // Avisos
    [ObservableProperty] private bool criterioCaja;
    [ObservableProperty] private bool impresoRiesgo;
    [ObservableProperty] private bool bloquearPorRiesgo;
    [ObservableProperty] private bool bloqueoPreventivo;
    [ObservableProperty] private string desgloseRiesgoUsado = string.Empty;

    // Documentos
    [ObservableProperty]
    private bool usaIrpf;
    [ObservableProperty] private string porcentajeIrpf = string.Empty;
    [ObservableProperty] private string numDocPresupuesto = string.Empty;
    [ObservableProperty] private string numDocPedido = string.Empty;
    [ObservableProperty] private string numDocAlbaran = string.Empty;
    [ObservableProperty] private string numDocFactura = string.Empty;

    // Valores por defecto
    [ObservableProperty] private string seccionDefecto = string.Empty;
    [ObservableProperty] private string almacenDefecto = string.Empty;
    [ObservableProperty]
    private bool retencionGarantia;
    [ObservableProperty] private string porcentajeRetenGarantia = string.Empty;
    [ObservableProperty] private string avisoTipoIva = string.Empty;

    // Filtros por columna (al cambiar disparan la recarga)
    [ObservableProperty] private string filtroColCodCliente = string.Empty;
    [ObservableProperty] private string filtroColTipo = string.Empty;
    [ObservableProperty] private string filtroColSeccion = string.Empty;

    // ===== Eventos de los filtros por columna =====

    partial void OnFiltroColCodClienteChanged(string value) => PostearReload();
    partial void OnFiltroColTipoChanged(string value) => PostearReload();
    partial void OnFiltroColSeccionChanged(string value) => PostearReload();

    // ===== Eventos de la pestaña "Datos" =====

    partial void OnModolvaChanged(bool value)
    { if (!value) ReEquivalencia = false; }

    /// <summary>
    /// Clearing SujetoPasivo clears all three dependents; their own hooks then receive false and do
    /// nothing, so there is no loop.
    /// </summary>
    partial void OnSujetoPasivoChanged(bool value)
    { if (!value) { Comunitario = false; ExtraComunitario = false; TerritorioSinIva = false; } }

    /// <summary>
    /// Comunitario excludes ExtraComunitario but not TerritorioSinIva, so those two can both be
    /// true.
    /// </summary>
    partial void OnComunitarioChanged(bool value)
    { if (value) { SujetoPasivo = true; ExtraComunitario = false; } }

    /// <summary>
    /// ExtraComunitario excludes both other flags, so setting it leaves it as the only dependent
    /// that is on.
    /// </summary>
    partial void OnExtraComunitarioChanged(bool value)
    { if (value) { SujetoPasivo = true; Comunitario = false; TerritorioSinIva = false; } }

    partial void OnTerritorioSinIvaChanged(bool value)
    { if (value) { SujetoPasivo = true; ExtraComunitario = false; } }

    /// <summary>
    /// Turning IRPF off empties the percentage, and turning it back on does not restore the old
    /// value.
    /// </summary>
    partial void OnUsaIrpfChanged(bool value)
    { if (!value) PorcentajeIrpf = string.Empty; }
}
