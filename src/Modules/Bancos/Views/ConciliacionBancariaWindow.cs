using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Controls;

namespace SolvaDor.Modules.Bancos.Views;

public sealed partial class ConciliacionBancariaWindow : Window
{
    private readonly AccessConciliacionBancariaRepository _repository = new();
    private readonly AccessReciboRepository _reciboRepository = new();
    private readonly ObservableCollection<CuentaBancoPropia> _cuentas = [];
    private readonly List<MovimientoFila> _todas = [];
    private readonly ObservableCollection<MovimientoFila> _filtradas = [];
    private ComboBox _comboCuenta = null!;
    private CalendarDatePicker _fechaDesde = null!;
    private CalendarDatePicker _fechaHasta = null!;
    private Avalonia.Threading.DispatcherTimer? _temporizadorFechas;
    private DateTime? _desdeAplicado;
    private DateTime? _hastaAplicado;
    private ComboBox _comboEstado = null!;
    private TextBox _filtroConcepto = null!;
    private TextBox _filtroReferencia = null!;
    private TextBlock _contadorFiltrados = null!;
    private TextBlock _tileSaldoInicial = null!;
    private TextBlock _tileMovimientos = null!;
    private TextBlock _tileSaldoFinal = null!;
    private TextBlock _tileSaldoBanco = null!;
    private DataGrid _grid = null!;
    private TextBlock _propuestaTexto = null!;
    private ComboBox _comboAccion = null!;
    private StackPanel _panelAccion = null!;
    private LookupBox _lookupCentroCosteRapido = null!;
    private TextBlock _status = null!;
    private MovimientoFila? _seleccionada;
    private PropuestaConciliacion? _propuestaActual;
    private CuentaBancoPropia? _cuentaActual;
    private bool _reponiendoCuenta;
    private List<ReglaConciliacion>? _reglasCache;
    private List<AliasConciliacion>? _aliasCache;
    private List<Proveedor>? _proveedoresCache;
    private List<Cliente>? _clientesCache;
    private string _tituloBase = string.Empty;
    private int _recargasPesadasSeguidas;
    private DateTime _ultimaRecargaPesada = DateTime.MinValue;
    private int _seleccionesPesadasSeguidas;
    private DateTime _ultimaSeleccionPesada = DateTime.MinValue;
    private bool _cargandoMovimientos;
    private bool _gridInteraccionReal;
    // release 382: bandera para recordar que la actualización del panel de acción quedó pendiente
    // mientras continúa una recarga. Se aplica al terminar, sin interrumpir la tabla ni los combos.
    private bool _pendienteReconstruirPanelAccionTrasRecarga;
    private const double AnchoEtiquetaPago = 46;
    private const double AnchoImportePago = 78;
    private const double AnchoAsuntoPago = 168;
    private const string VersionVisible = "release523";
    private EventHandler<RoutedEventArgs>? _handlerVerUltimoAsiento;
    private Button _botonVerUltimoAsiento = null!;
    private Button _btnCargar = null!;
    private Button _btnImportar = null!;
    private Button _btnHistorialImportaciones = null!;
    private Button _btnAutomatico = null!;
    private Button _btnReglas = null!;
    private Button _btnAlias = null!;

    public ConciliacionBancariaWindow()
    {
        _tituloBase = global::SolvaDor.Shared.I18n.LanguageService.T("Bancos.Conciliacion.Titulo", "Conciliación bancaria") + " [" + VersionVisible + "]";
        Title = _tituloBase + " — Cuenta: (cargando...)";
        Width = 1180;
        Height = 820;
        MinWidth = 1000;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = BuildContent();
        // Accounts are loaded on Opened rather than in the constructor, so BuildContent has
        // already created the controls they fill.
        Opened += (_, _) => CargarCuentas();
    }

    private static void Colorear(Button boton, IBrush color)
    {
        boton.Background = color;
        boton.Foreground = Brushes.White;
        boton.FontWeight = FontWeight.SemiBold;
    }
    private void ComboCuenta_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // release 337b: si ReponerSeleccionCuenta asigna la misma cuenta por codigo, TAMBIEN se
        // dispara este evento (el SelectionChanged nunca distingue origen).
        // Sin este cortocircuito, la recarga se disparaba dos veces por cada elección real.
        if (_reponiendoCuenta)
        {
            TrazaConciliacion("ComboCuenta_SelectionChanged SALIDA -- disparado por la propia reposición automática en curso (_reponiendoCuenta), se ignora para cortar la recursión.");
            return;
        }

        TrazaConciliacion($"ComboCuenta_SelectionChanged INICIO. SelectedItem={DescribirCuenta(_comboCuenta.SelectedItem as CuentaBancoPropia)} SelectedIndex={_comboCuenta.SelectedIndex} IsEnabled={_comboCuenta.IsEnabled} IsVisible={_comboCuenta.IsVisible} _cuentaActual={DescribirCuenta(_cuentaActual)}");

        // A null or non-account selection never reloads; ActualizarDiagnosticoCuenta may queue a
        // deferred restore of _cuentaActual.
        if (_comboCuenta.SelectedItem is not CuentaBancoPropia cuenta)
        {
            ActualizarDiagnosticoCuenta();
            TrazaConciliacion("ComboCuenta_SelectionChanged: SelectedItem a null (nunca una elección real de Marta) -- NO recarga, solo repone si puede.");
            return;
        }

        ActualizarDiagnosticoCuenta();
        // Only a different object counts as a new choice. Re-selecting the account already loaded
        // does not reload movements.
        if (ReferenceEquals(cuenta, _cuentaActual))
        {
            TrazaConciliacion("ComboCuenta_SelectionChanged: coincide con _cuentaActual, NO recarga.");
            return;
        }
        TrazaConciliacion("ComboCuenta_SelectionChanged: NO coincide con _cuentaActual -> llama a CargarMovimientos().");
        CargarMovimientos();
    }

    private static void TrazaConciliacion(string mensaje)
    {
    }

    private static string DescribirCuenta(CuentaBancoPropia? cuenta)
    {
        return cuenta == null ? "(null)" : $"{cuenta.CodCuentaBanco}/{cuenta.DescripcionMostrar} (id={RuntimeHelpers.GetHashCode(cuenta)})";
    }

    /// <summary>
    /// Pone la cuenta de vuelta en el combo si por lo que sea Avalonia la ha quitado
    /// (ver el comentario en ComboCuenta_SelectionChanged). El campo _reponiendoCuenta
    /// evita que esta asignación por código dispare a su vez el evento y llame a
    /// CargarMovimientos otra vez.
    /// </summary>
    private void ReponerSeleccionCuenta(CuentaBancoPropia cuenta)
    {
        // Skipped when the account is already selected, which avoids a redundant SelectionChanged,
        // and when it is not in the list, where the combo could not select it.
        if (!ReferenceEquals(_comboCuenta.SelectedItem, cuenta) && _cuentas.Contains(cuenta))
        {
            _reponiendoCuenta = true;
            try
            {
                _comboCuenta.SelectedItem = cuenta;
            }
            finally
            {
                _reponiendoCuenta = false;
            }

            ActualizarDiagnosticoCuenta();
        }
    }

    private void ActualizarDiagnosticoCuenta()
    {
        // Si el combo ha perdido la selección pero la cuenta actual sigue en la lista, se repone
        // en un turno posterior del dispatcher (prioridad Background) en vez de hacerlo ahora mismo.
        if (_comboCuenta.SelectedItem is not CuentaBancoPropia
            && _cuentaActual != null
            && _cuentas.Contains(_cuentaActual))
        {
            CuentaBancoPropia aReponer = _cuentaActual;
            TrazaConciliacion("ActualizarDiagnosticoCuenta(): SelectedItem sin cuenta real -- se programa reposición DIFERIDA (prioridad Background) de '" + aReponer.CodCuentaBanco + "' en vez de reponer ahora mismo (release379).");
            // Restoring is posted at Background priority instead of done inline, so the combo
            // finishes its own selection change first. The account is captured now, and
            // ReponerConDiferido checks on its turn that it is still the current one.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ReponerConDiferido(aReponer), Avalonia.Threading.DispatcherPriority.Background);
        }

        string textoCuenta;
        CuentaBancoPropia? cuentaSeleccionada = _comboCuenta.SelectedItem as CuentaBancoPropia;
        textoCuenta = cuentaSeleccionada != null
            ? cuentaSeleccionada.DescripcionMostrar
            : "(ninguna)";
        Title = _tituloBase + " — Cuenta: " + textoCuenta;
    }

    private void ReponerConDiferido(CuentaBancoPropia cuenta)
    {
        // The list is compared by reference here, while Contains below uses the element type's
        // equality, so the two checks may disagree if CuentaBancoPropia overrides Equals.
        bool listaContieneCuenta = _cuentas.Any(c => ReferenceEquals(c, cuenta));
        bool itemsSourceSigueSiendoLaLista = ReferenceEquals(_comboCuenta.ItemsSource, _cuentas);

        TrazaConciliacion($"ReponerConDiferido() EJECUTA (diferido) para '{cuenta.CodCuentaBanco}' (id={RuntimeHelpers.GetHashCode(cuenta)}). SelectedItem actual={DescribirCuenta(_comboCuenta.SelectedItem as CuentaBancoPropia)} SelectedIndex={_comboCuenta.SelectedIndex} IsEnabled={_comboCuenta.IsEnabled} IsVisible={_comboCuenta.IsVisible} _cuentaActual={DescribirCuenta(_cuentaActual)} _cuentas.Count={_cuentas.Count} contieneCuenta(por referencia)={listaContieneCuenta} ItemsSource sigue siendo _cuentas={itemsSourceSigueSiendoLaLista}");

        // Si ya ha encajado sola, o por otra reposición, mientras esperaba su turno, no hace falta tocar nada.
        if (_comboCuenta.SelectedItem is CuentaBancoPropia)
        {
            TrazaConciliacion("ReponerConDiferido(): ya hay una cuenta seleccionada (se resolvió sola, o por otra reposición, mientras esperaba su turno) -- no hace falta reponer.");
            return;
        }

        // La cuenta actual pudo cambiar de referencia entre el Post y este turno (por otra carga o
        // recarga dentro de este mismo intervalo): solo repone la cuenta que toca AHORA, nunca una vieja.
        if (!ReferenceEquals(cuenta, _cuentaActual))
        {
            TrazaConciliacion("ReponerConDiferido(): _cuentaActual ha cambiado desde que se programó esta reposición -- se descarta para no pisar una selección más reciente.");
            return;
        }

        // Si la cuenta ya no está en la lista, no se repone.
        if (!_cuentas.Contains(cuenta))
        {
            TrazaConciliacion("ReponerConDiferido(): la cuenta ya no está en la lista de cuentas -- se descarta.");
            return;
        }

        // Assigning SelectedItem raises SelectionChanged synchronously; the flag makes that
        // handler return at once, and the finally clears it even if the assignment throws.
        _reponiendoCuenta = true;
        try
        {
            _comboCuenta.SelectedItem = cuenta;
        }
        finally
        {
            _reponiendoCuenta = false;
        }

        TrazaConciliacion($"ReponerConDiferido(): tras asignar, SelectedItem={DescribirCuenta(_comboCuenta.SelectedItem as CuentaBancoPropia)} SelectedIndex={_comboCuenta.SelectedIndex} IsEnabled={_comboCuenta.IsEnabled} IsVisible={_comboCuenta.IsVisible} IsDropDownOpen={_comboCuenta.IsDropDownOpen}");

        string textoCuenta;
        CuentaBancoPropia? cuentaSeleccionada = _comboCuenta.SelectedItem as CuentaBancoPropia;
        textoCuenta = cuentaSeleccionada != null
            ? cuentaSeleccionada.DescripcionMostrar
            : "(ninguna)";
        Title = _tituloBase + " — Cuenta: " + textoCuenta;
    }

    /// <summary>
    /// Cuenta seleccionada en el ComboBox, o la cacheada si por lo que sea el combo ha perdido la selección.
    /// </summary>
    private CuentaBancoPropia? ObtenerCuentaTrabajo()
    {
        // Falls back to _cuentaActual while the combo is empty, for example before a deferred
        // restore has run. Null only if no account has been loaded yet.
        return (_comboCuenta.SelectedItem as CuentaBancoPropia) ?? _cuentaActual;
    }

    /// <summary>Espera 600 ms tras cambiar una fecha y recarga solo si su valor ha cambiado realmente, evitando recargas pesadas mientras Avalonia sigue escribiendo el año.</summary>
    private void ProgramarRecargaPorFecha()
    {
        // Date edits before any account is loaded are ignored; without an account there is nothing
        // to reload.
        if (_cuentaActual == null)
        {
            return;
        }

        // The timer is created once and its Tick handler attached once, so repeated date edits
        // never stack handlers.
        if (_temporizadorFechas == null)
        {
            _temporizadorFechas = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(600)
            };

            _temporizadorFechas.Tick += (_, _) =>
            {
                // The timer is stopped first so each burst of edits produces at most one reload.
                _temporizadorFechas!.Stop();
                DateTime? desde = _fechaDesde.SelectedDate?.Date;
                DateTime? hasta = _fechaHasta.SelectedDate?.Date;

                // Si las fechas son las mismas que las ya aplicadas, no hace falta recargar la tabla.
                if (desde == _desdeAplicado && hasta == _hastaAplicado)
                {
                    TrazaConciliacion("ProgramarRecargaPorFecha: las fechas no han cambiado respecto a las ya aplicadas, no se recarga.");
                    return;
                }

                // The applied range is stored before CargarMovimientos runs, so a new tick during
                // the load sees these dates as already applied.
                _desdeAplicado = desde;
                _hastaAplicado = hasta;
                TrazaConciliacion($"ProgramarRecargaPorFecha: recarga automática por cambio de fechas (desde={desde:yyyy-MM-dd} hasta={hasta:yyyy-MM-dd}).");
                CargarMovimientos();
            };
        }

        // Stop then Start restarts the full 600 ms wait on every edit. Example: edits at 0, 300
        // and 500 ms fire a single tick at 1100 ms.
        _temporizadorFechas.Stop();
        _temporizadorFechas.Start();
    }

    // Detecta una recarga que se repite más de maximoEn1Segundo veces seguidas en menos de un
    // segundo entre cada una, y en ese caso avisa en el status y devuelve true.
    private bool BucleDetectado(ref DateTime ultimaVez, ref int seguidas, int maximoEn1Segundo)
    {
        DateTime ahora = DateTime.UtcNow;
        // A call less than one second after the previous one extends the run; any longer gap
        // restarts the count at 1. Example: with maximoEn1Segundo = 3, calls at 0.0, 0.4, 0.8 and
        // 1.2 s give counts 1, 2, 3, 4, and the fourth returns true.
        seguidas = ahora - ultimaVez < TimeSpan.FromSeconds(1) ? seguidas + 1 : 1;
        // The timestamp is updated even when the loop is reported, so a caller that keeps calling
        // stays blocked until it pauses for at least one second.
        ultimaVez = ahora;
        if (seguidas > maximoEn1Segundo)
        {
            Status(global::SolvaDor.Shared.I18n.LanguageService.T("Bancos.Conciliacion.BucleDetectado", "Se ha detenido una recarga automática que se repetía sin parar (probable fallo del programa), para evitar que la ventana se quedara colgada. Cierra esta ventana y vuelve a abrirla. Si vuelve a pasar, avisa con el log completo de este momento -- es justo la pista que hace falta para arreglarlo de raíz."), true);
            return true;
        }
        return false;
    }
}
