/*
 * Manages manually entered receipts for either customers or suppliers; the constructor flag fixes
 * which side, and every repository call receives it. Buscar refills the Recibos collection from
 * the filter fields and raises BusquedaTerminada. Selecting a row copies it into the editing form
 * and keeps a snapshot in _original. Guardar validates the form, inserts or updates depending on
 * EsAlta, then re-runs the search and ties the form to what it just wrote. Borrar deletes only
 * inside the callback it hands to the window through SolicitarConfirmacion; messages land in
 * Mensaje, and failures are also raised through SolicitarMensaje.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Cartera.ViewModels;

/// <summary>
/// Recibos añadidos a mano, de clientes o de proveedores: búsqueda, alta, modificación
/// y borrado.
/// </summary>
public partial class RecibosManualesViewModel : ObservableObject
{
    public bool EsCliente { get; }

    /// <summary>
    /// Every search, insert, update and delete goes through this single repository instance.
    /// </summary>
    private readonly AccessReciboRepository _repository = new();

    public RecibosManualesViewModel(bool esCliente)
    {
        EsCliente = esCliente;

        // The default range runs from January 1 of the current year to the same day one year
        // ahead, so receipts due in the coming months are found too.
        FechaDesde = new DateTime(DateTime.Today.Year, 1, 1);
        FechaHasta = DateTime.Today.AddYears(1);
        // This runs after the date filters are set, while the text filters are still empty, so the
        // form starts with no third party and section "0".
        LimpiarFicha();
    }

    public string TituloVentana => EsCliente ? LanguageService.T("Cartera.Manuales.TituloCliente") : LanguageService.T("Cartera.Manuales.TituloProveedor");
    /// <summary>
    /// These two pick a table name and a code column name for the current side; nothing in this
    /// class reads them.
    /// </summary>
    public string TablaTercero => EsCliente ? "Clientes" : "Proveedores";
    public string CampoCodigoTercero => EsCliente ? "CodCliente" : "CodProveedor";

    // --- Los filtros ---

    [ObservableProperty] private string codTerceroFiltro = "";
    /// <summary>
    /// The name filter is not sent to the repository; only LimpiarFicha reads it, to prefill the
    /// form's name.
    /// </summary>
    [ObservableProperty] private string nombreTerceroFiltro = "";
    [ObservableProperty] private string seccionFiltro = "";
    [ObservableProperty] private DateTime? fechaDesde;
    [ObservableProperty] private DateTime? fechaHasta;

    public ObservableCollection<ReciboDocumento> Recibos { get; } = [];

    [ObservableProperty] private ReciboDocumento? reciboSeleccionado;

    [RelayCommand]
    private void Buscar()
    {
        // Searches always go by due date and are limited to manual receipts; the two state values
        // are passed to the repository unchanged.
        var filtro = new EfectosFiltro
        {
            CodTercero = CodTerceroFiltro,
            Seccion = SeccionFiltro,
            PorFechaVencimiento = true,
            FechaDesde = FechaDesde,
            FechaHasta = FechaHasta,
            SoloManuales = true,

            EstadoCobroPago = 2,
            EstadoImpresion = 2
        };

        // The collection is cleared and refilled in place rather than replaced, so any binding to
        // Recibos keeps seeing the same object.
        Recibos.Clear();
        foreach (var r in _repository.Buscar(EsCliente, filtro))
        {
            Recibos.Add(r);
        }
        HayBusquedaHecha = true;
        TextoResultadoBusqueda = Recibos.Count == 0
            ? LanguageService.T("Cartera.Manuales.NingunRecibo")
            : string.Format(LanguageService.T("Cartera.Manuales.RecibosEncontrados"), Recibos.Count);

        // The count is raised after the result text is set, so a handler can read either one.
        BusquedaTerminada?.Invoke(this, Recibos.Count);
    }

    /// <summary>Se lanza al terminar la búsqueda, con el número de recibos encontrados.</summary>
    public event EventHandler<int>? BusquedaTerminada;

    [ObservableProperty] private bool hayBusquedaHecha;
    [ObservableProperty] private string textoResultadoBusqueda = "";

    // --- La ficha ---

    // Conjunta: si hay un recibo seleccionado edita ese, si no, da de alta uno nuevo — y al
    // darle a Guardar se decide solo. La ficha se limpia al abrir la ventana, con Nuevo y
    // después de borrar.

    [ObservableProperty] private bool esAlta = true;

    /// <summary>La foto del recibo tal como estaba antes de editarlo.</summary>
    private ReciboDocumento? _original;

    [ObservableProperty] private string codTercero = "";
    [ObservableProperty] private string nombreTercero = "";
    [ObservableProperty] private string seccion = "0";
    [ObservableProperty] private string referencia = "";
    [ObservableProperty] private int numRecibo = 1;
    [ObservableProperty] private decimal importe;
    [ObservableProperty] private DateTime? fechaEmision = DateTime.Today;
    [ObservableProperty] private DateTime? fechaVencimiento = DateTime.Today;
    [ObservableProperty] private string codPago = "";
    [ObservableProperty] private string nombrePago = "";
    [ObservableProperty] private string codMoneda = "";
    [ObservableProperty] private string nombreMoneda = "";
    [ObservableProperty] private string domicializacion = "";

    [ObservableProperty] private string mensaje = "";

    /// <summary>
    /// Resets the form for a new receipt and prefills the third party and section from the search
    /// filters, so new receipts follow what is being searched; a blank section filter becomes "0".
    /// </summary>
    private void LimpiarFicha()
    {
        EsAlta = true;
        // Clearing the snapshot means a later Guardar cannot treat the form as an edit of a
        // previous receipt.
        _original = null;

        CodTercero = CodTerceroFiltro;
        NombreTercero = NombreTerceroFiltro;
        Seccion = string.IsNullOrWhiteSpace(SeccionFiltro) ? "0" : SeccionFiltro;
        Referencia = "";
        NumRecibo = 1;
        Importe = 0;
        FechaEmision = DateTime.Today;
        FechaVencimiento = DateTime.Today;
        CodPago = "";
        NombrePago = "";
        CodMoneda = "";
        NombreMoneda = "";
        Domicializacion = "";
    }

    [RelayCommand]
    private void Nuevo()
    {
        LimpiarFicha();
        // Clearing the selection runs OnReciboSeleccionadoChanged with null, which returns at once
        // and leaves the freshly cleared form alone.
        ReciboSeleccionado = null;
        Mensaje = "";
    }

    partial void OnReciboSeleccionadoChanged(ReciboDocumento? value)
    {
        // A null selection, from Nuevo or from the list being cleared, leaves the form as it is.
        if (value == null) return;

        // The snapshot is a separate object, so Guardar can compare the old key with the edited
        // one and keep the flags the form does not show.
        _original = Clonar(value);
        EsAlta = false;
        CodTercero = value.CodTercero;
        NombreTercero = value.NombreF;
        Seccion = value.Seccion;
        Referencia = value.NumFactura;
        NumRecibo = value.NumRecibo;
        Importe = value.Importe;
        FechaEmision = value.FechaEmision;
        FechaVencimiento = value.FechaVencimiento;
        CodPago = value.CodPago;
        CodMoneda = value.CodMoneda;
        Domicializacion = value.Domicializacion;
        Mensaje = "";
    }

    /// <summary>Lo que le falta a la ficha antes de poder guardarla, o null si está lista:
    /// cliente o proveedor, referencia, importe y fechas.</summary>
    public string? QueFaltaPorRellenar()
    {
        if (string.IsNullOrWhiteSpace(CodTercero)) return Traducir("Cartera.Manuales.FaltaTercero");
        if (string.IsNullOrWhiteSpace(Referencia)) return Traducir("Cartera.Manuales.FaltaReferencia");
        if (Importe <= 0) return Traducir("Cartera.Manuales.FaltaImporte");
        if (FechaVencimiento == null) return Traducir("Cartera.Manuales.FaltaVencimiento");
        // Checks run in order and the first failure wins; a null emission date skips this
        // comparison, so only a due date that is earlier than a given emission date is rejected.
        if (FechaEmision != null && FechaVencimiento < FechaEmision) return Traducir("Cartera.Manuales.VencimientoAnterior");
        return null;
    }

    [RelayCommand]
    private void Guardar()
    {
        var falta = QueFaltaPorRellenar();
        if (falta != null)
        {
            Mensaje = falta;
            SolicitarMensaje?.Invoke(this, falta);
            return;
        }

        try
        {
            var recibo = ConstruirDesdeLaFicha();

            if (EsAlta)
            {
                // El siguiente número del tercero en esa sección.
                recibo.NumRecibo = _repository.SiguienteNumeroDeRecibo(EsCliente, recibo.Seccion, recibo.CodTercero, recibo.NumFactura);
                NumRecibo = recibo.NumRecibo;

                // The new receipt is wrapped in a one-element array to use the batch insert.
                _repository.InsertarRecibosFactura(EsCliente, [recibo], true);
                Mensaje = string.Format(LanguageService.T("Cartera.Manuales.Creado"), recibo.NumRecibo);
            }
            else
            {
                if (_original == null)
                {
                    Mensaje = LanguageService.T("Cartera.Manuales.SinOriginal");
                    SolicitarMensaje?.Invoke(this, Mensaje);
                    return;
                }

                // Con la sección, la referencia o el número de recibo cambiados hay que
                // comprobar que el nuevo sitio está libre antes de mover nada.
                bool cambianClave = !string.Equals(_original.Seccion, recibo.Seccion, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(_original.NumFactura, recibo.NumFactura, StringComparison.OrdinalIgnoreCase)
                    || _original.NumRecibo != recibo.NumRecibo;

                if (cambianClave && _repository.ExisteRecibo(EsCliente, recibo.Seccion, recibo.NumFactura, recibo.NumRecibo))
                {
                    Mensaje = LanguageService.T("Cartera.Manuales.YaExiste");
                    SolicitarMensaje?.Invoke(this, Mensaje);
                    return;
                }

                // The form has no fields for these two flags, so they are copied from the
                // snapshot; otherwise the built receipt would carry its own defaults.
                recibo.Emitido = _original.Emitido;
                recibo.Contabilizado = _original.Contabilizado;
                _repository.GuardarModificacion(EsCliente, _original, recibo);
                Mensaje = LanguageService.T("Cartera.Manuales.Guardado");
            }

            // Buscar does not touch Mensaje, so the success text set above survives the refresh,
            // and BusquedaTerminada fires before GuardadoConExito.
            Buscar();

            // Tras guardar, la ficha queda enganchada al recibo que se acaba de escribir.
            EsAlta = false;
            // After this, a second Guardar without Nuevo becomes a modification of the receipt
            // just written, with its stored key as the old key.
            _original = Clonar(recibo);
            GuardadoConExito?.Invoke(this, Mensaje);
        }
        catch (Exception ex)
        {
            // Any failure while building, numbering or writing lands here, with the exception text
            // shown as the message.
            Mensaje = ex.Message;
            SolicitarMensaje?.Invoke(this, ex.Message);
        }
    }

    /// <summary>La ventana saca el mensaje en su propio cuadro.</summary>
    public event EventHandler<string>? SolicitarMensaje;

    /// <summary>Se lanza cuando el recibo se ha guardado sin problemas.</summary>
    public event EventHandler<string>? GuardadoConExito;

    [RelayCommand]
    private void Borrar()
    {
        // The receipt is captured now, so the callback deletes this one even if the selection
        // changes before the user confirms.
        var sel = ReciboSeleccionado;
        if (sel == null)
        {
            Mensaje = LanguageService.T("Cartera.Manuales.ElijaUno");
            SolicitarMensaje?.Invoke(this, Mensaje);
            return;
        }

        string texto = string.Format(LanguageService.T("Cartera.Manuales.ConfirmarBorrado"), sel.NumFactura, sel.NumRecibo, sel.Importe);

        // Nothing is deleted unless a subscriber invokes the callback; with no subscriber the
        // command does nothing more.
        SolicitarConfirmacion?.Invoke(this, (LanguageService.T("Cartera.Manuales.BorrarTitulo"), texto, () =>
        {
            try
            {
                _repository.Borrar(EsCliente, sel);
                // Nuevo clears Mensaje, which is why the success text is set after it and after
                // the refresh.
                Nuevo();
                Buscar();
                Mensaje = LanguageService.T("Cartera.Manuales.Borrado");
            }
            catch (Exception ex)
            {
                Mensaje = ex.Message;
                SolicitarMensaje?.Invoke(this, ex.Message);
            }
        }));
    }

    public event EventHandler<(string Titulo, string Texto, Action AlConfirmar)>? SolicitarConfirmacion;

    private ReciboDocumento ConstruirDesdeLaFicha()
    {
        // Text fields are trimmed and a blank section becomes "0", matching LimpiarFicha. The
        // exchange rate is always 1 and Manual is always set. The emitted and posted flags, tax
        // number, value date and entity code are not set here.
        return new ReciboDocumento
        {
            CodTercero = (CodTercero ?? "").Trim(),
            NombreF = NombreTercero ?? "",
            Seccion = string.IsNullOrWhiteSpace(Seccion) ? "0" : Seccion.Trim(),
            NumFactura = (Referencia ?? "").Trim(),
            NumRecibo = NumRecibo,
            Importe = Importe,
            FechaEmision = FechaEmision,
            FechaVencimiento = FechaVencimiento,
            CodPago = (CodPago ?? "").Trim(),
            CodMoneda = (CodMoneda ?? "").Trim(),
            Cambio = 1,
            Domicializacion = (Domicializacion ?? "").Trim(),

            Manual = true
        };
    }

    /// <summary>
    /// Copies each field into a new object, including those the form does not edit, so the snapshot
    /// keeps values that ConstruirDesdeLaFicha leaves out.
    /// </summary>
    private static ReciboDocumento Clonar(ReciboDocumento r) => new()
    {
        CodTercero = r.CodTercero,
        NombreF = r.NombreF,
        Nif = r.Nif,
        Seccion = r.Seccion,
        NumFactura = r.NumFactura,
        NumRecibo = r.NumRecibo,
        Importe = r.Importe,
        FechaEmision = r.FechaEmision,
        FechaVencimiento = r.FechaVencimiento,
        FechaValor = r.FechaValor,
        Emitido = r.Emitido,
        Contabilizado = r.Contabilizado,
        Manual = r.Manual,
        CodPago = r.CodPago,
        CodMoneda = r.CodMoneda,
        Cambio = r.Cambio,
        CodEntidad = r.CodEntidad,
        Domicializacion = r.Domicializacion
    };

    /// <summary>Azúcar para no escribir LanguageService.T en cada mensaje de arriba.</summary>
    internal static string Traducir(string clave) => LanguageService.T(clave);
}
