/*
 * View model for the receivable or payable receipts ("efectos") of customers or suppliers, chosen
 * once by EsCliente. It either searches with the "Selección" filters or, in direct mode, loads the
 * receipts of given invoices of one third party, and keeps them in Recibos. Every action (emit,
 * modify, split, post, undo posting, remit) works on the checked rows or, if none are checked, on
 * all rows, then reloads through Recargar so the grid reflects the repositories. The view takes
 * part through events: messages, confirmations, print, modify and split requests, the last two
 * being answered by calling AplicarModificacion or AplicarFraccion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Localization;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Cartera.ViewModels;

public partial class EfectosViewModel : ObservableObject
{
    /// <summary>
    /// Both repositories are created with the view model and used for its whole life: the first
    /// reads and updates receipts, the second numbers, saves and deletes accounting entries.
    /// </summary>
    private readonly AccessReciboRepository _repository = new();
    private readonly AccessAsientoRepository _asientoRepository = new();

    /// <summary>
    /// Set only in the constructors; it is passed to every repository and generator call, so one
    /// instance never mixes customer and supplier receipts.
    /// </summary>
    public bool EsCliente { get; }

    // "Cliente"/"Proveedor": etiqueta del filtro de tercero según se trabaje
    // con clientes o con proveedores.
    public string EtiquetaTercero => EsCliente ? "Cliente" : "Proveedor";
    // Tabla de la que salen los nombres del tercero.
    public string TablaTercero => EsCliente ? "Clientes" : "Proveedores";
    public string CampoCodigoTercero => EsCliente ? "CodCliente" : "CodProveedor";

    // --- Pestaña "Selección" (filtros).
    [ObservableProperty] private string _codTerceroFiltro = "";
    [ObservableProperty] private string _nombreTerceroFiltro = "";
    [ObservableProperty] private string _seccionFiltro = "0"; // 0 = todas
    [ObservableProperty] private bool _porFechaEmision;
    /// <summary>
    /// Passed to the search filter as PorFechaVencimiento; its default of true means a fresh window
    /// filters the date range by due date.
    /// </summary>
    [ObservableProperty] private bool _porFechaVencimiento = true;
    [ObservableProperty] private DateTime? _fechaDesde;
    [ObservableProperty] private DateTime? _fechaHasta;
    [ObservableProperty] private string _codPagoFiltro = "";
    [ObservableProperty] private string _nombrePagoFiltro = "";
    [ObservableProperty] private string _codMonedaFiltro = "";
    [ObservableProperty] private string _nombreMonedaFiltro = "";
    [ObservableProperty] private string _numFacturaDesde = "";
    [ObservableProperty] private string _numFacturaHasta = "";

    // Estado del cobro (filtro del DataGrid) y estado de impresión (rejilla de
    // impresión) — dos cosas distintas, dos bloques de radios distintos, sin
    // importar que compartan el texto "Cobro Realizado"/"Todos".
    [ObservableProperty] private bool _estadoCobroPendiente = true;
    [ObservableProperty] private bool _estadoCobroRealizado;
    [ObservableProperty] private bool _estadoCobroTodos;

    [ObservableProperty] private bool _estadoImpresionNoEmitidos = true;
    [ObservableProperty] private bool _estadoImpresionEmitidos;
    [ObservableProperty] private bool _estadoImpresionTodos;
    // Con "Re-Edición" marcado, Emitir vuelve a emitir también los recibos que
    // ya estaban Emitidos; sin esto, esos se saltan.
    [ObservableProperty] private bool _reEmision;

    // --- Pestaña "Selección": cuentas de asiento y fechas de asiento/valor ---
    [ObservableProperty] private string _codCuentaBanco = "";
    [ObservableProperty] private string _nombreCuentaBanco = "";
    [ObservableProperty] private string _codCuentaDomiciliacion = "";
    [ObservableProperty] private string _nombreCuentaDomiciliacion = "";
    [ObservableProperty] private string _sufijoDomiciliacion = "";

    // --- Pestañas "Recibo" (modo de asiento), "Consolidar" y "Remesar" (formatos SEPA) ---
    [ObservableProperty] private bool _asientoPorRecibo = true;
    [ObservableProperty] private bool _asientoContrapartidaGlobal;
    [ObservableProperty] private bool _asientoAgrupado;
    // "Editar Concepto del Asiento por Recibo": usa el concepto manual del
    // recibo cuando lo tiene.
    [ObservableProperty] private bool _editarConceptoPorRecibo;
    /// <summary>
    /// Shared by two actions: Asentar uses it as the entry date and Remesar as the remittance date;
    /// when it is null both fall back to today.
    /// </summary>
    [ObservableProperty] private DateTime? _fechaAsientoORemesa = DateTime.Today;
    /// <summary>
    /// When null, Asentar uses the entry date as the value date.
    /// </summary>
    [ObservableProperty] private DateTime? _fechaValorAsiento = DateTime.Today;
    [ObservableProperty] private bool _remesaFormatoCore = true;
    [ObservableProperty] private bool _remesaFormatoCor1;
    [ObservableProperty] private bool _remesaFormatoB2B;
    // Elige el generador Norma 34.14 en vez del SEPA.
    [ObservableProperty] private bool _remesaFormatoNorma3414;
    /// <summary>
    /// When unchecked, Remesar stops with a message before touching the folder or generating
    /// anything.
    /// </summary>
    [ObservableProperty] private bool _remesaCrearArchivo = true;
    [ObservableProperty] private bool _remesaImprimir;
    [ObservableProperty] private bool _remesaAnticipo;
    [ObservableProperty] private bool _remesaJuntos;
    [ObservableProperty] private bool _remesaAntiguasADescuento = true;
    // "Antiguos los AL Cobro" / "Pase al Cobro".
    [ObservableProperty] private bool _remesaAntiguasAlCobro;
    /// <summary>
    /// Starts with the company's remittance folder from the session, or empty if there is none, in
    /// which case Remesar refuses to run.
    /// </summary>
    [ObservableProperty] private string _rutaRemesa = "";

    /// <summary>
    /// The only row source for every action; it is cleared and refilled on each load, so row
    /// objects held before a reload are no longer the ones shown.
    /// </summary>
    public ObservableCollection<ReciboDocumento> Recibos { get; } = [];

    /// <summary>
    /// Set only by Buscar, so a direct-mode load leaves it and HayBusquedaHecha unchanged.
    /// </summary>
    [ObservableProperty] private int _ultimaBusquedaRecuento;
    [ObservableProperty] private bool _hayBusquedaHecha;
    [ObservableProperty] private decimal _totalImporte;
    [ObservableProperty] private decimal _seleccionadoImporte;

    [ObservableProperty] private string _textoResultadoBusqueda = "";

    /// <summary>
    /// Runs from the generated setter whenever the count changes; for example a count of 3 formats
    /// the "found" text with 3, and 0 picks the "no receipt" text.
    /// </summary>
    partial void OnUltimaBusquedaRecuentoChanged(int value)
    {
        // El mensaje depende de cuántos recibos devolvió la última búsqueda.
        TextoResultadoBusqueda = value == 0
            ? LanguageService.T("Cartera.Hint.NingunRecibo")
            : string.Format(LanguageService.T("Cartera.Hint.RecibosEncontrados"), value);
    }

    /// <summary>Alta normal del módulo: busca al abrirse, con los filtros por
    /// defecto (del 1 de enero del año en curso a hoy).</summary>
    public EfectosViewModel(bool esCliente)
    {
        // The filters are set before Buscar runs, so the first search covers January 1 of the
        // current year up to today.
        EsCliente = esCliente;
        FechaDesde = new DateTime(DateTime.Today.Year, 1, 1);
        FechaHasta = DateTime.Today;
        RutaRemesa = AppSession.RutaRemesasEmpresaOrNull ?? "";
        Buscar();
    }

    // Modo "recibo directo": se abre desde unas facturas concretas de un
    // tercero para cobrar o pagar sus recibos.
    public bool EsModoReciboDirecto { get; }
    /// <summary>
    /// Button captions for direct mode: collect for customers, pay for suppliers.
    /// </summary>
    public string EtiquetaAsentarReciboDirecto => EsCliente
        ? RuntimeI18n.T("Cartera.Action.CobrarRecibo", "Cobrar Recibo")
        : RuntimeI18n.T("Cartera.Action.PagarRecibo", "Pagar Recibo");
    public string EtiquetaFraccionarReciboDirecto => EsCliente
        ? RuntimeI18n.T("Cartera.Action.FraccionarCobro", "Fraccionar cobro")
        : RuntimeI18n.T("Cartera.Action.FraccionarPago", "Fraccionar pago");
    /// <summary>
    /// Invoices that define the direct-mode search; the normal constructor leaves this empty.
    /// </summary>
    private readonly IReadOnlyList<(string CodFactura, string NumFactura)> _facturasOrigenReciboDirecto = Array.Empty<(string CodFactura, string NumFactura)>();
    public ObservableCollection<string> FacturasReciboDirecto { get; } = [];
    /// <summary>
    /// In direct mode the title carries the third party's name, read from NombreTerceroFiltro when
    /// the property is read.
    /// </summary>
    public string TituloVentana => EsModoReciboDirecto
        ? (EsCliente ? $"Cobrar Recibo — {NombreTerceroFiltro}" : $"Pagar Recibo — {NombreTerceroFiltro}")
        : (EsCliente ? "Efectos de Ventas (Clientes)" : "Efectos de Compras (Proveedores)");

    /// <summary>
    /// Direct-mode constructor: fixes the third party and invoices but loads nothing, so the grid
    /// stays empty until CargarReciboDirecto is called, directly or through Recargar.
    /// </summary>
    public EfectosViewModel(string codCliente, string nombreCliente, IReadOnlyList<(string CodFactura, string NumFactura)> facturas, bool esCliente = true)
    {
        EsCliente = esCliente;
        EsModoReciboDirecto = true;
        _facturasOrigenReciboDirecto = facturas;
        CodTerceroFiltro = codCliente;
        NombreTerceroFiltro = nombreCliente;
        FechaDesde = new DateTime(DateTime.Today.Year, 1, 1);
        FechaHasta = DateTime.Today;
        RutaRemesa = AppSession.RutaRemesasEmpresaOrNull ?? "";
    }

    /// <summary>
    /// Loads the receipts of the origin invoices and builds FacturasReciboDirecto with each invoice
    /// number once, in the order first seen. It does not set the search count or raise
    /// BusquedaTerminada.
    /// </summary>
    public void CargarReciboDirecto()
    {
        Recibos.Clear();
        FacturasReciboDirecto.Clear();
        var recibos = _repository.BuscarReciboDirecto(EsCliente, CodTerceroFiltro, _facturasOrigenReciboDirecto);
        foreach (var recibo in recibos)
        {
            Recibos.Add(recibo);
            if (!FacturasReciboDirecto.Contains(recibo.NumFactura))
            {
                FacturasReciboDirecto.Add(recibo.NumFactura);
            }
        }
        ActualizarTotales();

        // With no rows, a query error is reported first and ends the method, so the repository's
        // diagnostic text is shown only when there was no error.
        if (recibos.Count == 0)
        {
            var error = _repository.UltimoErrorReciboDirecto;
            if (error is not null)
            {
                SolicitarMensaje?.Invoke(this,
                    "No se han podido buscar los recibos de estas facturas — la consulta a la base de " +
                    "datos ha fallado. Motivo: " + error);
                return;
            }
        }

        if (recibos.Count == 0)
        {
            var diagnostico = _repository.UltimoDiagnosticoReciboDirecto;
            if (diagnostico is not null)
            {
                SolicitarMensaje?.Invoke(this, diagnostico);
            }
        }
    }

    /// <summary>
    /// Every action that writes ends here, so the grid is reloaded by the same path that first
    /// filled it, search or direct load.
    /// </summary>
    private void Recargar()
    {
        if (EsModoReciboDirecto)
        {
            CargarReciboDirecto();
        }
        else
        {
            Buscar();
        }
    }

    [RelayCommand]
    private void Buscar()
    {
        var filtro = new EfectosFiltro
        {
            CodTercero = CodTerceroFiltro,
            Seccion = SeccionFiltro,
            PorFechaVencimiento = PorFechaVencimiento,
            FechaDesde = FechaDesde,
            FechaHasta = FechaHasta,
            CodPago = CodPagoFiltro,
            CodMoneda = CodMonedaFiltro,
            NumFacturaDesde = NumFacturaDesde,
            NumFacturaHasta = NumFacturaHasta,
            EstadoCobroPago = EstadoCobroRealizado ? 1 : EstadoCobroTodos ? 2 : 0,
            EstadoImpresion = EstadoImpresionEmitidos ? 1 : EstadoImpresionTodos ? 2 : 0
        };
        // Clearing before the query means a failing or empty search leaves the grid empty rather
        // than showing stale rows.
        Recibos.Clear();
        var recibos = _repository.Buscar(EsCliente, filtro);
        foreach (var recibo in recibos)
        {
            Recibos.Add(recibo);
        }
        // Totals come first, then the count (which rewrites the result text), and the event
        // carries the same count as its argument.
        ActualizarTotales();
        UltimaBusquedaRecuento = Recibos.Count;
        HayBusquedaHecha = true;
        BusquedaTerminada?.Invoke(this, Recibos.Count);
    }

    // Cuántos recibos se han marcado con el check: con alguno marcado, las
    // acciones actúan sobre ellos; si no, sobre todos los de la rejilla.
    public string ActuandoSobreTexto
    {
        get
        {
            // Computed on each read, so it only refreshes in the view when ActualizarTotales
            // raises its change notification.
            var marcados = Recibos.Count(r => r.Seleccionado);
            return marcados > 0
                ? $"Actuando sobre: {marcados} marcado(s) de {Recibos.Count}"
                : $"Actuando sobre: todos ({Recibos.Count})";
        }
    }

    /// <summary>
    /// Recomputes the grid total, the checked total and the "acting on" text from the current rows;
    /// every load calls it, and it must run again after checks change for the sums to follow.
    /// </summary>
    public void ActualizarTotales()
    {
        TotalImporte = Recibos.Sum(r => r.Importe);
        SeleccionadoImporte = Recibos.Where(r => r.Seleccionado).Sum(r => r.Importe);
        OnPropertyChanged(nameof(ActuandoSobreTexto));
    }

    // Con algo marcado actúa sobre ello, si no, sobre todos.
    private List<ReciboDocumento> FilasObjetivo()
    {
        // Returns a new list: for example 2 checked out of 10 gives those 2, none checked gives
        // all 10, and an empty grid gives an empty list, which each caller tests.
        var marcados = Recibos.Where(r => r.Seleccionado).ToList();
        return marcados.Count > 0 ? marcados : Recibos.ToList();
    }

    // Marca como emitidos los recibos objetivo —y, si se pide reemisión,
    // también los que ya estaban Emitidos— y pide imprimir.
    [RelayCommand]
    private void Emitir()
    {
        // Marks each target receipt as emitted in the repository and in the row, then asks to
        // print and reloads.
        var objetivo = FilasObjetivo();
        if (objetivo.Count == 0)
        {
            SolicitarMensaje?.Invoke(this, "No hay ningún recibo seleccionado.");
            return;
        }
        foreach (var recibo in objetivo)
        {
            // Already emitted receipts are left untouched unless ReEmision is checked.
            if (recibo.Emitido && !ReEmision)
            {
                continue;
            }
            _repository.MarcarEmitido(EsCliente, recibo);
            recibo.Emitido = true;
        }
        // Only the first target row goes to the print request, whether or not the loop re-marked
        // it.
        AbrirImpresion(objetivo[0]);
        Recargar();
    }

    [RelayCommand]
    private void Modificar()
    {
        var objetivo = FilasObjetivo();
        // Exactly one target is required: a single checked row, or a grid holding one row when
        // nothing is checked.
        if (objetivo.Count != 1)
        {
            SolicitarMensaje?.Invoke(this, "Selecciona un único recibo para modificarlo.");
            return;
        }
        SolicitarModificar?.Invoke(this, objetivo[0]);
    }

    /// <summary>
    /// Called back by the view after it handles SolicitarModificar; saves the edited copy against
    /// the original and reloads.
    /// </summary>
    public void AplicarModificacion(ReciboDocumento original, ReciboDocumento nuevo)
    {
        _repository.GuardarModificacion(EsCliente, original, nuevo);
        Recargar();
    }

    [RelayCommand]
    private void Fraccionar()
    {
        var objetivo = FilasObjetivo();
        if (objetivo.Count != 1)
        {
            SolicitarMensaje?.Invoke(this, "Selecciona un único recibo para fraccionarlo.");
            return;
        }
        SolicitarFraccionar?.Invoke(this, objetivo[0]);
    }

    public void AplicarFraccion(ReciboDocumento original, decimal importeParcial)
    {
        // Both bounds are strict: for a receipt of 100, a part of 40 is accepted, while 0, 100 or
        // 120 are rejected without calling the repository.
        if (importeParcial <= 0 || importeParcial >= original.Importe)
        {
            SolicitarMensaje?.Invoke(this, "El importe debe ser mayor que 0 y menor que el importe del recibo.");
            return;
        }
        _repository.Fraccionar(EsCliente, original, importeParcial);
        Recargar();
    }

    /// <summary>
    /// All events are raised with ?., so with no subscriber nothing is shown; in particular
    /// Deshacer deletes nothing unless a handler calls the confirmation action.
    /// </summary>
    public event EventHandler<int>? BusquedaTerminada;
    public event EventHandler<string>? SolicitarMensaje;
    public event EventHandler<ReciboDocumento>? SolicitarImprimir;
    public event EventHandler<(string Titulo, string Mensaje, Action Confirmar)>? SolicitarConfirmacion;
    public event EventHandler<ReciboDocumento>? SolicitarModificar;
    public event EventHandler<ReciboDocumento>? SolicitarFraccionar;
    public ReciboDocumento? ReciboParaImprimir { get; private set; }
    public void AbrirImpresion(ReciboDocumento recibo)
    {
        // Stored before the event so a handler can also read it from the property.
        ReciboParaImprimir = recibo;
        SolicitarImprimir?.Invoke(this, recibo);
    }

    // --- Pestañas "Recibo" (modo de asiento), "Consolidar" y "Remesar" ---

    private ModoAsientoDeRecibos ModoDeAsiento()
    {
        // Checks run in priority order: if both radios were checked, ContrapartidaGlobal wins over
        // Agrupado, and PorRecibo is the fallback.
        if (AsientoContrapartidaGlobal)
        {
            return ModoAsientoDeRecibos.ContrapartidaGlobal;
        }
        if (AsientoAgrupado)
        {
            return ModoAsientoDeRecibos.Agrupado;
        }
        return ModoAsientoDeRecibos.PorRecibo;
    }

    private string ConceptoDelRecibo(ReciboDocumento recibo)
    {
        // The manual concept is used only when the option is on and the receipt has non-blank
        // text; otherwise the standard concept is built from invoice, due date and name.
        if (EditarConceptoPorRecibo && !string.IsNullOrWhiteSpace(recibo.ConceptoManual))
        {
            return recibo.ConceptoManual;
        }
        return ReglasAsientoDeRecibos.ConceptoDelRecibo(EsCliente, recibo.NumFactura, recibo.FechaVencimiento, recibo.NombreF);
    }

    /// <summary>
    /// For example 3 customer receipts give "Cobro de 3 recibo(s) de clientes Fecha" followed by
    /// the entry date as dd/MM/yyyy.
    /// </summary>
    private string ConceptoGlobal(int cuantos, DateTime fechaAsiento)
        => EsCliente
            ? $"Cobro de {cuantos} recibo(s) de clientes Fecha {fechaAsiento:dd/MM/yyyy}"
            : $"Pago de {cuantos} recibo(s) de proveedores Fecha {fechaAsiento:dd/MM/yyyy}";

    /// <summary>
    /// Joins section, invoice, receipt number and third party with a control character as
    /// separator, so fields such as "1"+"23" and "12"+"3" cannot produce the same key.
    /// </summary>
    private static string IdDelRecibo(ReciboDocumento r)
        => $"{r.Seccion}\u0001{r.NumFactura}\u0001{r.NumRecibo}\u0001{r.CodTercero}";

    // Contabiliza los recibos pendientes de la selección: un plan de asientos
    // por sección, según el modo de asiento elegido.
    [RelayCommand]
    private void Asentar()
    {
        // Receipts already posted are dropped, so repeating Asentar on the same selection only
        // posts what is still pending.
        var objetivo = FilasObjetivo().Where(r => !r.Contabilizado).ToList();
        if (objetivo.Count == 0)
        {
            SolicitarMensaje?.Invoke(this, "No hay ningún recibo pendiente de contabilizar en la selección actual.");
            return;
        }
        // Nothing is planned or saved without the bank counter account; the message points to
        // where that field sits in each mode.
        if (string.IsNullOrWhiteSpace(CodCuentaBanco))
        {
            SolicitarMensaje?.Invoke(this, EsModoReciboDirecto
                ? "Indica primero la Cuenta Banco de contrapartida, en \"Datos asientos\"."
                : "Indica primero la Cuenta Banco de contrapartida, en la pestaña Selección.");
            return;
        }
        var fechaAsiento = FechaAsientoORemesa ?? DateTime.Today;
        // Actuacion.frm:658-663
        var fechaValor = FechaValorAsiento ?? fechaAsiento;

        // Un recibo repetido en la selección se contabiliza una sola vez: gana
        // la primera vez que aparece.
        var recibosPorId = new Dictionary<string, ReciboDocumento>(StringComparer.Ordinal);
        var recibosAContabilizar = new List<ReciboAContabilizar>();
        // Only for suppliers: the list of fixed-asset purchase invoices; for customers null is
        // passed and the account is whatever LaCuentaDelPago returns for that input.
        var facturasDeInmovilizado = EsCliente ? null : AccessInmovilizadoRepository.FacturasDeCompraDeInmovilizado();
        foreach (var recibo in objetivo)
        {
            var id = IdDelRecibo(recibo);
            // The dictionary both removes duplicates and later maps the plan's receipt ids back to
            // their rows.
            if (recibosPorId.ContainsKey(id))
            {
                continue;
            }
            recibosPorId[id] = recibo;
            recibosAContabilizar.Add(new ReciboAContabilizar
            {
                Id = id,
                Seccion = recibo.Seccion,
                CodTercero = ReglasCompraDeInmovilizado.LaCuentaDelPago(recibo.CodTercero, recibo.NumFactura, recibo.Seccion, facturasDeInmovilizado),
                Divisa = recibo.CodMoneda,
                Cambio = recibo.Cambio,
                Importe = recibo.Importe,
                Descripcion = ConceptoDelRecibo(recibo)
            });
        }

        // Planificar receives the deduplicated receipts and returns plans per section; the concept
        // callback lets it build the global text once it knows how many receipts a line covers.
        var planes = ReglasAsientoDeRecibos.Planificar(
            recibosAContabilizar,
            ModoDeAsiento(),
            EsCliente,
            CodCuentaBanco,
            cuantos => ConceptoGlobal(cuantos, fechaAsiento));
        foreach (var plan in planes)
        {
            // Plans are processed in order and each is saved before the next is checked, so a
            // non-balancing plan stops the run but leaves earlier sections' entries saved.
            if (!plan.Cuadra)
            {
                SolicitarMensaje?.Invoke(this,
                    $"No se ha contabilizado nada más: un asiento de la sección {plan.Seccion} no cuadra (debe {plan.TotalDebe:N2}, haber {plan.TotalHaber:N2}).");
                Recargar();
                return;
            }

            // The number is taken per section right before saving, and the same number is written
            // into each receipt marked below.
            var numeroAsiento = _asientoRepository.ObtenerSiguienteNumeroAsiento(plan.Seccion);

            var asiento = new AsientoCabecera
            {
                FechaAsiento = fechaAsiento,
                Asiento = numeroAsiento,
                Seccion = plan.Seccion,
                Tipo = ""
            };

            var apuntes = new List<ApunteLinea>();
            foreach (var apunte in plan.Apuntes)
            {
                apuntes.Add(new ApunteLinea
                {
                    CodCuenta = apunte.CodCuenta,
                    Descripcion = apunte.Descripcion,
                    CantidadD = apunte.Debe,
                    CantidadH = apunte.Haber,
                    Divisa = apunte.Divisa,
                    Cambio = apunte.Cambio
                });
            }

            // Always saved as a new entry.
            _asientoRepository.GuardarAsiento(
                asiento,
                apuntes,
                esNuevo: true);

            var noMarcados = new List<string>();
            foreach (var id in plan.Recibos)
            {
                // Ids without a row in this selection are skipped.
                if (!recibosPorId.TryGetValue(id, out var recibo))
                {
                    continue;
                }
                // A marking failure does not undo the saved entry; failures are collected so the
                // message can name each receipt left unmarked.
                try
                {
                    _repository.MarcarContabilizado(EsCliente, recibo, fechaAsiento, numeroAsiento, fechaValor);
                }
                catch (Exception exception)
                {
                    noMarcados.Add(recibo.NumeroCompleto + " (" + exception.Message + ")");
                }
            }

            // Stops before further sections once any receipt of this entry stayed unmarked, so a
            // rerun does not post the remaining sections on top.
            if (noMarcados.Count > 0)
            {
                SolicitarMensaje?.Invoke(this,
                    $"El asiento {numeroAsiento} de la sección {plan.Seccion} se ha guardado, pero NO se han podido marcar como contabilizados estos recibos: {string.Join("; ", noMarcados)}. No se ha contabilizado nada más. Revísalo antes de volver a asentar.");
                Recargar();
                return;
            }
        }

        Recargar();
    }

    /// <summary>
    /// Uses only the calendar day and the normalized section, so receipts of one entry group
    /// together even if their stored times differ.
    /// </summary>
    private static string ClaveDelAsiento(DateTime fechaAsiento, int asiento, string? seccion)
        => $"{fechaAsiento.Date:yyyyMMdd}\u0001{asiento}\u0001{ReglasAsientoDeRecibos.SeccionNormalizada(seccion)}";

    // Actuacion.frm:779-882 (ST.Deshacer) + MyCuentasT.frm:365-369 (BorraAsiento).
    [RelayCommand]
    private void Deshacer()
    {
        // Only posted receipts carrying both entry number and entry date can be matched to an
        // entry.
        var objetivo = FilasObjetivo().Where(r => r.Contabilizado && r.Asiento is not null && r.FechaAsiento is not null).ToList();
        if (objetivo.Count == 0)
        {
            SolicitarMensaje?.Invoke(this, "No hay ningún recibo contabilizado en la selección actual.");
            return;
        }

        // Agrupa los recibos por asiento (fecha, número y sección).
        var grupos = new Dictionary<string, (DateTime FechaAsiento, int Asiento, string Seccion, List<ReciboDocumento> FilasGrilla)>(StringComparer.Ordinal);
        // Keeps the order in which entries were first met, used both to fetch their receipts and
        // to delete them.
        var orden = new List<string>();
        foreach (var recibo in objetivo)
        {
            var clave = ClaveDelAsiento(recibo.FechaAsiento!.Value, recibo.Asiento!.Value, recibo.Seccion);
            if (!grupos.TryGetValue(clave, out var grupo))
            {
                // The group keeps the date without time and the normalized section, which are the
                // values later used to look up and delete the entry.
                grupo = (recibo.FechaAsiento.Value.Date, recibo.Asiento.Value, ReglasAsientoDeRecibos.SeccionNormalizada(recibo.Seccion), []);
                grupos[clave] = grupo;
                orden.Add(clave);
            }
            grupo.FilasGrilla.Add(recibo);
        }

        // Deshacer se extiende al resto de recibos del mismo asiento, aunque no
        // estuvieran marcados en la grilla: un asiento no se borra a medias.
        var contabilizados = 0;
        // For each entry, the other receipts posted in it are added to its group.
        foreach (var clave in orden)
        {
            var grupo = grupos[clave];
            List<ReciboDocumento> recibosDelAsiento;
            try
            {
                // If the lookup fails, nothing is offered for deletion: deleting the whole entry
                // would leave its other receipts marked as posted with no entry behind them.
                recibosDelAsiento = _repository.RecibosDelAsiento(
                    EsCliente,
                    grupo.FechaAsiento,
                    grupo.Asiento,
                    grupo.Seccion);
            }
            catch (Exception exception)
            {
                SolicitarMensaje?.Invoke(this,
                    $"No se ha deshecho nada: no se han podido buscar los demás recibos del asiento {grupo.Asiento} de la sección {grupo.Seccion} ({exception.Message}).");
                return;
            }

            // Add returns false for receipts already in the group, so only new ones are appended
            // and counted; for example 2 checked receipts of an entry holding 5 add 3.
            var idsGrilla = new HashSet<string>(grupo.FilasGrilla.Select(IdDelRecibo), StringComparer.Ordinal);
            foreach (var recibo in recibosDelAsiento)
            {
                if (idsGrilla.Add(IdDelRecibo(recibo)))
                {
                    grupo.FilasGrilla.Add(recibo);
                    contabilizados++;
                }
            }
        }

        var recibosExtra = contabilizados;
        var avisoExtra = recibosExtra == 0
            ? ""
            : $"\n\n⚠ {recibosExtra} de esos recibos no los habías seleccionado: comparten asiento con los que sí, y un asiento no se puede borrar a medias.";

        // The total includes the added receipts, so the confirmation states everything that will
        // be unmarked.
        var total = grupos.Values.Sum(g => g.FilasGrilla.Count);
        // Nothing is deleted here: the action runs only if the view's handler invokes it, using
        // the groups built above.
        SolicitarConfirmacion?.Invoke(this, (
            "Deshacer contabilización",
            $"¿Seguro que quieres deshacer la contabilización de {total} recibo(s) y eliminar {grupos.Count} asiento(s)? Esta acción no se puede deshacer.{avisoExtra}",
            () =>
            {
                var noBorrados = new List<string>();
                // Per entry, the entry is deleted first and only then are its receipts unmarked; a
                // failed deletion skips to the next entry.
                foreach (var clave in orden)
                {
                    var grupo = grupos[clave];
                    var asientoCabecera = new AsientoCabecera
                    {
                        FechaAsiento = grupo.FechaAsiento,
                        Asiento = grupo.Asiento,
                        Seccion = grupo.Seccion
                    };
                    try
                    {
                        _asientoRepository.EliminarAsiento(asientoCabecera);
                    }
                    catch (Exception exception)
                    {
                        // Un asiento que no se pueda borrar deja sus recibos contabilizados:
                        // desmarcarlos con el asiento aún ahí lo duplicaría al volver a asentar.
                        noBorrados.Add($"{grupo.Asiento} de la sección {grupo.Seccion} ({exception.Message})");
                        continue;
                    }

                    // Receipts are unmarked only once their entry has been deleted.
                    foreach (var recibo in grupo.FilasGrilla)
                    {
                        _repository.DesmarcarContabilizado(EsCliente, recibo);
                    }
                }

                if (noBorrados.Count > 0)
                {
                    SolicitarMensaje?.Invoke(this,
                        $"No se han podido eliminar estos asientos y sus recibos siguen contabilizados: {string.Join("; ", noBorrados)}.");
                }
                // Reloads whether or not any deletion failed, so the grid shows which receipts are
                // still posted.
                Recargar();
            }));
    }

    [RelayCommand]
    private void Consolidar()
    {
        SolicitarMensaje?.Invoke(this, "Consolidar varios recibos en uno está pendiente para una próxima entrega.");
    }

    // ================================================================
    // Remesa: genera el fichero SEPA (CORE, COR1 o B2B) con
    // SepaDirectDebitService, o el de Norma 34.14 con Norma3414Service.
    // ================================================================
    [RelayCommand]
    private void Remesar()
    {
        // Checks run in order: rows present, folder given, "Crear Archivo" checked, folder usable;
        // the first failing check ends the command with its message.
        var objetivo = FilasObjetivo();
        if (objetivo.Count == 0)
        {
            SolicitarMensaje?.Invoke(this, "No hay ningún recibo seleccionado para remesar.");
            return;
        }

        if (string.IsNullOrWhiteSpace(RutaRemesa))
        {
            SolicitarMensaje?.Invoke(this, "Indica una Ruta en la tarjeta \"Remesar\" antes de generar el fichero.");
            return;
        }

        if (!RemesaCrearArchivo)
        {
            // Sin "Crear Archivo" no hay nada que generar, así que se avisa
            // en vez de lanzar el fichero.
            SolicitarMensaje?.Invoke(this, "\"Crear Archivo\" no está marcado — no se ha generado ningún fichero. Márcalo en la tarjeta \"Remesar\" para generar el fichero de la remesa.");
            return;
        }

        try
        {
            // Creates the folder if missing and does nothing if it exists; any failure ends the
            // command before generation.
            Directory.CreateDirectory(RutaRemesa);
        }
        catch (Exception exception)
        {
            SolicitarMensaje?.Invoke(this, $"No se ha podido crear/usar la carpeta \"{RutaRemesa}\": {exception.Message}");
            return;
        }

        var repositorioDatos = new AccessRemesaDatosRepository();
        var fechaRemesa = FechaAsientoORemesa ?? DateTime.Today;
        // The name joins the remittance date as yyyyMMdd with the current time as HHmmss, for
        // example Core_yyyyMMdd_HHmmss.xml.
        var nombreBase = fechaRemesa.ToString("yyyyMMdd") + "_" + DateTime.Now.ToString("HHmmss");
        var avisos = new List<string>();
        var archivosTrasladados = new List<string>();
        int registrosGenerados;
        decimal totalImporte;
        string rotuloFormato;
        // Un fallo del generador o al escribir el fichero no se propaga: se
        // muestra su motivo y no se sigue.
        try
        {
            // The Norma 34.14 option takes precedence over the SEPA radios.
            if (RemesaFormatoNorma3414)
            {
                rotuloFormato = "Norma 34.14";
                var servicio = new Norma3414Service(repositorioDatos);
                var resultado = servicio.Generar(EsCliente, objetivo, fechaRemesa);
                registrosGenerados = resultado.RegistrosGenerados;
                totalImporte = resultado.TotalImporte;
                // A file is written only when at least one record was generated; the warnings are
                // collected either way.
                if (resultado.RegistrosGenerados > 0)
                {
                    var rutaTxt = Path.Combine(RutaRemesa, $"Norma3414_{nombreBase}.txt");
                    // The text file is written as ISO-8859-1 (Latin-1).
                    File.WriteAllText(rutaTxt, resultado.Contenido, Encoding.GetEncoding("ISO-8859-1"));
                    archivosTrasladados.Add(rutaTxt);
                }
                avisos.AddRange(resultado.Avisos);
            }
            else
            {
                // Format precedence: COR1, then B2B, then CORE as the default.
                var formato = RemesaFormatoCor1 ? SepaFormatoAdeudo.Cor1 : RemesaFormatoB2B ? SepaFormatoAdeudo.B2B : SepaFormatoAdeudo.Core;
                rotuloFormato = formato.ToString();
                var servicio = new SepaDirectDebitService(repositorioDatos);
                var resultado = servicio.Generar(
                    formato,
                    EsCliente,
                    objetivo,
                    CodCuentaBanco,
                    CodCuentaDomiciliacion,
                    RemesaJuntos,
                    1);
                registrosGenerados = resultado.RegistrosGenerados;
                totalImporte = resultado.TotalImporte;
                if (resultado.RegistrosGenerados > 0)
                {
                    var rutaXml = Path.Combine(RutaRemesa, $"{formato}_{nombreBase}.xml");
                    // The XML is UTF-8 without a byte order mark, and a text file with the same
                    // base name is written alongside in Latin-1.
                    File.WriteAllText(rutaXml, resultado.ContenidoXml, new UTF8Encoding(false));
                    archivosTrasladados.Add(rutaXml);

                    var rutaTxt = Path.Combine(RutaRemesa, $"{formato}_{nombreBase}.txt");
                    File.WriteAllText(rutaTxt, resultado.ContenidoTxt, Encoding.GetEncoding("ISO-8859-1"));
                    archivosTrasladados.Add(rutaTxt);
                }
                avisos.AddRange(resultado.Avisos);
            }
        }
        catch (Exception exception)
        {
            SolicitarMensaje?.Invoke(this, "No se ha generado ningún fichero de remesa por un error inesperado. Motivo: " + exception.Message);
            return;
        }

        // Resumen al final del proceso: incluidos, ficheros generados y avisos.
        var resumen = new StringBuilder();
        // For example 8 of 10 target receipts included gives "8 de 10", followed by the format
        // name and the generated total.
        resumen.AppendLine($"Resumen: {registrosGenerados} de {objetivo.Count} recibo(s) marcado(s) incluido(s) en la remesa " +
            $"({rotuloFormato}), por un total de {totalImporte:N2} €.");
        resumen.AppendLine();
        if (archivosTrasladados.Count > 0)
        {
            resumen.AppendLine("Fichero(s) generado(s):");
            foreach (var archivo in archivosTrasladados)
            {
                resumen.AppendLine($"- {archivo}");
            }
        }
        else
        {
            resumen.AppendLine("No se ha generado ningún fichero (ningún recibo encajaba en este formato — revisa los avisos).");
        }
        if (avisos.Count > 0)
        {
            resumen.AppendLine();
            resumen.AppendLine("Avisos:");
            // Distinct drops repeated warnings, so the same text appears once in the summary.
            foreach (var aviso in avisos.Distinct())
            {
                resumen.AppendLine("- " + aviso);
            }
        }
        SolicitarMensaje?.Invoke(this, resumen.ToString());
    }
}
