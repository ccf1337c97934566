using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;
using System;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    #region Inicialización

    partial void OnCodClienteChanged(string? value)
    {
        // refrescar descuento comercial y datos contables al cambiar cliente
        _descuentoComercialRecordado = null;
        // Clearing both remembered values forces them to be reloaded for the new customer before
        // totals are recalculated.
        _irpfClienteRecordado = null; // Forzar recarga de datos contables del cliente
        RecalcularTotalesConIvaDocumento();

        // Refrescar condición fiscal por si cambia el origen del cliente
        RefrescarCondicionFiscal();

        // The tax condition is refreshed before the document origin, both after the totals.
        RefrescarOrigenDelDocumento();
    }

    partial void OnNumeroDocumentoChanged(string? value)
    {
        // Reloading corrective data itself changes the number, so re-entry during that load is
        // ignored.
        if (_cargandoRectificativa) return;
        CargarRectificativaAlbaranDesdeAccess();
    }

    partial void OnComunitarioChanged(bool value) => RefrescarCondicionFiscal();

    partial void OnSujetoPasivoChanged(bool value) => RefrescarCondicionFiscal();

    partial void OnDireccionEnvioSeleccionadaChanged(DireccionDocumento? value)
    {
        // A null selection keeps the current address fields instead of clearing them.
        if (value == null) return;
        CodDireccionEnvio = value.CodDireccion;
        Destinatario = value.Destinatario;
        Direccion = value.Direccion;
        CodPostal = value.CodPostal;
        Provincia = value.Provincia;
        Poblacion = value.Poblacion;
        CodPais = value.CodPais;
    }

    partial void OnCodAgenciaTransporteChanged(string? value)
    {
        CargarAgencia();
    }

    partial void OnContactoSeleccionadoChanged(ContactoDocumento? value)
    {
        // A null selection leaves CodContacto unchanged.
        if (value == null) return;
        CodContacto = value.CodContacto;
    }

    /// <summary>
    /// Cambiar de fila en el DataGrid de líneas nunca debe modificar la línea.
    /// Solo carga los campos del formulario con los datos de la fila.
    /// </summary>
    partial void OnLineaSeleccionadaChanged(DocumentoLinea? value)
    {
        if (value == null) return;

        // Si la fila nueva estaba reservada y todavia esta vacia, ignorar el evento espurio del DataGrid.
        // Avalonia puede intentar seleccionar la fila previa al refrescar el grid de un documento ya guardado.
        if (EditandoLineaPendiente &&
            _lineaPendienteEsNueva &&
            _numLineaPendienteOriginal > 0 &&
            _permitirCorregirSeleccionEspuria &&
            !EsLineaVacia(value))
        {
            // The grid can fire a selection for a filled row while a new, still-empty reserved
            // line is pending; reselect the last empty row with the reserved number instead of
            // loading the wrong one.
            var lineaReservada = Lineas
                .LastOrDefault(l => l.NumLinea == _numLineaPendienteOriginal && EsLineaVacia(l));

            if (lineaReservada != null && !ReferenceEquals(lineaReservada, value))
            {
                // Cleared before reassigning so the nested change event for the reserved row
                // cannot trigger this correction again and loop.
                _permitirCorregirSeleccionEspuria = false;
                LineaSeleccionada = lineaReservada;
                // Raised explicitly so the grid rebinds to the reserved row even if it kept its
                // own selection.
                OnPropertyChanged(nameof(LineaSeleccionada));
                return;
            }
        }

        try
        {
            // While this flag is set, the field change handlers must not write back to the line or
            // mark it pending; the finally block always clears it, even if a lookup throws.
            _cargandoLinea = true;
            LineaCodAlmacen = value.CodAlmacen;
            LineaCodArticulo = value.CodArticulo;
            LineaLote = value.Lote;
            LineaCodTalla = value.CodTalla;
            LineaCodColor = value.CodColor;
            // Lot visibility depends on the warehouse and article just assigned, so it must run
            // after them and before the remaining fields.
            ActualizarVisibilidadLote();
            LineaDescripcion = value.Descripcion;
            LineaCantidad = NormalizarCantidadVisible(value.Cantidad);
            LineaPrecio = NormalizarPrecioVisible(value.Precio);
            LineaCodIva = value.CodIVA;
            LineaIva = value.Iva;
            _lineaRecargoActual = value.Recargo ?? string.Empty;
            LineaComision = value.Comision;
            LineaCodDescuento = value.CodDescuento;
            LineaCodEstado = value.CodEstado;
            LineaFechaEntrega = value.FechaEntrega;
            LineaCodCentroCoste = value.CodCentroCoste;
            CargarDescripcionIvaLinea(value.CodIVA);

            // Descripciones de campos auxiliares en la pestaña Auxiliares
            CargarDescripcionesAuxiliaresLinea();

            // Los porcentajes son los guardados en la propia línea, tenga o no CodDescuento: el
            // código solo da su descripción (ver CargarDescripcionesAuxiliaresLinea).
            LineaDescuento1 = value.Descuento1;
            LineaDescuento2 = value.Descuento2;
            LineaDescuento3 = value.Descuento3;

            // Stock is per article and warehouse, so it is read only after both have been loaded.
            LineaStock = ObtenerStockArticuloDesdeAccess(value.CodArticulo, value.CodAlmacen);

            // apuntar lo que ya tenía la línea al pasar a editarla.
            ApuntarLoQueHabiaEnLaLinea(value);

            // NormalizarTotalVisible() reinterpreta el Total con los datos recién cargados.
            LineaTotal = NormalizarTotalVisible(value.Total);
        }
        finally
        {
            _cargandoLinea = false;
        }
    }

    partial void OnLineaCodAlmacenChanged(string? value)
    {
        // Every line field handler starts with this guard so that loading a row or browsing
        // outside edit mode does not mark the line pending or modify it.
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        if (!string.IsNullOrWhiteSpace(LineaCodArticulo))
        {
            // Stock is looked up only when an article is set; with an empty article the previous
            // stock value stays.
            LineaStock = ObtenerStockArticuloDesdeAccess(LineaCodArticulo, value);
        }
        ActualizarLineaSeleccionada();

        // el stock es por almacén, el lote también.
        // Al cambiar el almacén hay que volver a mirar si el lote existe en ese almacén.
        TraerLaCaducidadSiElLoteExiste();
    }

    partial void OnLineaLoteChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();

        // cada vez que se rellena el lote hay que buscarlo y, si existe,
        // traerse su caducidad.
        TraerLaCaducidadSiElLoteExiste();
    }

    partial void OnLineaCaducidadChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
    }

    partial void OnMostrarLoteLineaChanged(bool value)
        => OnPropertyChanged(nameof(EsCompraConLotes));

    partial void OnLineaCodTallaChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaCodColorChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaCodArticuloChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
        // The article is applied after the line is updated, so the defaults it brings trigger
        // their own handlers on top of the typed code.
        AplicarArticuloLinea(value);
    }

    partial void OnLineaDescripcionChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaCantidadChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        RecalcularTotalLinea();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaPrecioChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        RecalcularTotalLinea();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaCodIvaChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        AplicarIvaLinea(value);
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaIvaChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaComisionChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaTotalChanged(string? value)
    {
        // Total has no pending mark of its own; it is only copied to the selected line while
        // editing and never during a row load.
        if (_cargandoLinea) return;
        if (LineaSeleccionada == null || !IsEnEdicion) return;
        LineaSeleccionada.Total = value;
    }

    partial void OnLineaCodDescuentoChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        AplicarDescuentoLinea(value);
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaCodEstadoChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
    }

    partial void OnLineaFechaEntregaChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();

        // avisar si la fecha de entrega es anterior a hoy
        if (TryConvertirFechaIso(value, out var fechaIso) &&
            DateTime.TryParse(fechaIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaEntrega) &&
            fechaEntrega.Date < DateTime.Today)
        {
            ArticuloAviso = "Atención: la fecha de entrega de esta línea es anterior a hoy.";
            ArticuloAvisoColor = "#C08000";
        }
    }

    partial void OnLineaCodCentroCosteChanged(string? value)
    {
        if (!PuedeModificarDetalleLinea()) return;
        MarcarLineaPendientePorCambio();
        ActualizarLineaSeleccionada();
    }

    /// <summary>
    /// Refresca la visibilidad de los botones de línea al cambiar la edición pendiente.
    /// </summary>
    partial void OnEditandoLineaPendienteChanged(bool value)
    {
        // These button properties are computed from the pending edit state and need explicit
        // notification.
        OnPropertyChanged(nameof(MostrarBotonesNuevaLinea));
        OnPropertyChanged(nameof(MostrarBotonAceptarLinea));
    }

    partial void OnFechaFacturaChanged(string? value)
    {
        // Both the invoice date and number feed DocumentoFacturado and the TPV ticket button, so
        // each change raises the same notifications.
        OnPropertyChanged(nameof(DocumentoFacturado));
        OnPropertyChanged(nameof(MostrarBotonCanjearTicketsDesdeTpv));
        RefrescarVisibilidadAccionesDocumento();
    }

    partial void OnNumFacturaChanged(string? value)
    {
        OnPropertyChanged(nameof(DocumentoFacturado));
        OnPropertyChanged(nameof(MostrarBotonCanjearTicketsDesdeTpv));
        RefrescarVisibilidadAccionesDocumento();
    }

    partial void OnRectificativaChanged(bool value)
    {
        // While corrective-invoice data is being loaded, header changes must not be written back
        // or checked, or loading would persist and validate half-filled data.
        if (_cargandoRectificativa) return;
        if (_cabeceraActual != null)
        {
            _cabeceraActual.Rectificativa = value;

            // Igual que Access, si el campo CliProRelacionadoEC está vacío,
            // al marcar como rectificativo se rellena automáticamente con el
            // código del cliente actual.
            if (value && string.IsNullOrWhiteSpace(CliProRelacionadoEC))
                CliProRelacionadoEC = CodCliente;

            // Persisted on both checking and unchecking; the origin invoice is verified only when
            // marking as corrective.
            PersistirRectificativaAlbaran(silencioso: true);
            if (value)
                VerificarFacturaOrigenRectificativa(silencioso: false);
        }
    }

    partial void OnDocRelacionadoECChanged(string? value)
    {
        if (_cargandoRectificativa) return;
        if (_cabeceraActual != null)
        {
            // Null is stored as an empty string so the header never holds null here.
            _cabeceraActual.DocRelacionadoEC = value ?? "";

            // Igual que Access:
            // rellena CliProRelacionadoEC con el cliente de la cabecera si queda vacío
            if (Rectificativa && string.IsNullOrWhiteSpace(CliProRelacionadoEC))
                CliProRelacionadoEC = CodCliente;

            PersistirRectificativaAlbaran(silencioso: true);
            // The origin invoice is only verified once there is a related document number on a
            // corrective document.
            if (Rectificativa
                && !string.IsNullOrWhiteSpace(value))
            {
                VerificarFacturaOrigenRectificativa(silencioso: false);
            }
        }
    }

    partial void OnDocumentoServidoChanged(bool value)
    {
        RefrescarVisibilidadAccionesDocumento();
    }

    /// <summary>
    /// Sincroniza DescripcionOperacion con la cabecera al cambiar.
    /// </summary>
    partial void OnDescripcionOperacionChanged(string? value)
    {
        if (_cabeceraActual != null)
            _cabeceraActual.DescripcionOperacion = value ?? "";
    }

    partial void OnFechaFacturaRelacionadoECChanged(string? value)
    {
        // Also skipped while the date is being autocompleted, so filling it in does not re-persist
        // and re-verify inside the verification that set it.
        if (_cargandoRectificativa || _autocompletandoRectificativa) return;
        if (_cabeceraActual != null)
        {
            _cabeceraActual.FechaFacturaRelacionadoEC = value ?? "";
            PersistirRectificativaAlbaran(silencioso: true);
            if (Rectificativa
                && !string.IsNullOrWhiteSpace(DocRelacionadoEC)
                && !string.IsNullOrWhiteSpace(value)
                && value.Trim().Length >= 8)
            {
                VerificarFacturaOrigenRectificativa(silencioso: false);
            }
        }
    }

    #endregion
}
