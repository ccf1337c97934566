using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

// Recuerda el % IRPF del cliente para no releer la ficha a cada cálculo de totales o impresión.
public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    private (decimal Porcentaje, bool Exento, bool ObligatorioRepercutir) CondicionesFiscalesDelTercero()
    {
        var cod = (CodCliente ?? string.Empty).Trim();
        if (cod.Length == 0) return (0, false, false);
        // The cached entry is reused only while the customer code matches, ignoring case; a
        // different code reads the record again and replaces the entry.
        if (_irpfClienteRecordado is not null
            && string.Equals(_irpfClienteRecordado.Value.Cod, cod, StringComparison.OrdinalIgnoreCase))
            return ResumirCasillasFiscales(_irpfClienteRecordado.Value);
        decimal pct = 0;
        var comunitario = false; var extra = false; var obligatorio = false; var sinIva = false;
        try
        {
            var info = _repository.ObtenerTerceroDocumento(Config, cod);
            if (info is not null)
            {
                if (info.UsaIrpf) pct = info.PorcentajeIrpf;
                comunitario = info.Comunitario;
                extra = info.ExtraComunitario;
                obligatorio = info.SujetoPasivo;
                sinIva = info.TerritorioSinIva;
            }
        }
        catch (Exception)
        {
            // A failed read is not cached, so later calls for the same code read the record again.
            _irpfClienteRecordado = null;
            return (0, false, false);
        }
        _irpfClienteRecordado = (cod, pct, comunitario, extra, obligatorio, sinIva);
        return ResumirCasillasFiscales(_irpfClienteRecordado.Value);
    }

    private static (decimal Porcentaje, bool Exento, bool ObligatorioRepercutir) ResumirCasillasFiscales(
        (string Cod, decimal Pct, bool Comunitario, bool Extra, bool Obligatorio, bool Sini) f)
    {
        // Exento is true for any of the four flags, but ObligatorioRepercutir leaves out the
        // taxable-person (SujetoPasivo) flag: with only that flag set the result is (pct, true,
        // false).
        return (f.Pct, f.Comunitario || f.Extra || f.Obligatorio || f.Sini, f.Comunitario || f.Extra || f.Sini);
    }

    public string TipoFiscalClienteVisual => ResumenFiscalDelDocumento().Texto;
    public string TipoFiscalClienteColor => ResumenFiscalDelDocumento().Color;
    public string TipoFiscalClienteTooltip => ResumenFiscalDelDocumento().Aviso;

    // Casillas del tercero con las excepciones que se hayan puesto en éste (interior/sujeto pasivo/sin IVA).
    private ResumenCondicionFiscal ResumenFiscalDelDocumento()
    {
        if ((CodCliente ?? string.Empty).Trim().Length == 0)
            return new ResumenCondicionFiscal("", "#166534", "Elige primero el cliente.", true);
        CondicionesFiscalesDelTercero();
        // This guard applies when the previous call left no cache entry, which happens when the
        // customer record could not be read.
        if (_irpfClienteRecordado is null)
            return new ResumenCondicionFiscal("", "#166534", "No se ha podido leer la ficha del cliente.", true);
        var f = _irpfClienteRecordado.Value;
        // The document's own Comunitario and SujetoPasivo settings are passed next to the
        // customer's flags, so the document can override what the customer record says.
        return CondicionFiscalDocumento.Resolver(f.Comunitario, f.Extra, f.Obligatorio, f.Pct,
            Comunitario, SujetoPasivo, f.Sini);
    }

    private void RefrescarCondicionFiscal()
    {
        OnPropertyChanged(nameof(TipoFiscalClienteVisual));
        OnPropertyChanged(nameof(TipoFiscalClienteColor));
        OnPropertyChanged(nameof(TipoFiscalClienteTooltip));
    }

    private void RefrescarOrigenDelDocumento()
    {
        OnPropertyChanged(nameof(MostrarOrigenDocumento));
        OnPropertyChanged(nameof(TextoOrigenDocumento));
        OnPropertyChanged(nameof(ColorOrigenDocumento));
        OnPropertyChanged(nameof(MostrarBotonDuplicar));
    }

    private void PersistirTotalDocumentoBruto()
    {
        if (_cabeceraActual is null) return;
        // Invoices are skipped here, so their header total is never written by this path.
        if (EsFacturaDeCualquierTipo) return;
        RecalcularTotalDocumentoBruto();
        // Totals by VAT line are computed after RecalcularTotalDocumentoBruto, because
        // TotalDocumento has to be up to date before both values are saved together.
        var totales = CalcularTotalesConIvaLineas(PorcentajeIrpfDelTercero());
        _repository.ActualizarTotalBrutoCabecera(Config, _cabeceraActual, TotalDocumento, totales);
    }

    private void RecalcularTotalLinea()
    {
        // El total visible de la rejilla debe seguir cantidad x precio, aunque solo estén rellenos esos dos datos
        // y todavía falte artículo, IVA o resto del detalle. El importe fiscal final se recalcula después al guardar.
        var cantidad = ParseDecimalLinea(LineaCantidad);
        var precio = ParseDecimalLinea(LineaPrecio);
        // This only multiplies quantity by price, with no discount or VAT, so the grid shows a
        // total while article, VAT or other detail is still missing.
        var total = cantidad * precio;
        LineaTotal = FormatearTotalLinea(total);
    }

    private static decimal ParseDecimalLinea(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;

        // Inner spaces are removed so "1 234,5" reads the same as "1234,5".
        var text = value.Trim().Replace(" ", string.Empty);
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        var hasComma = text.Contains(',');
        var hasDot = text.Contains('.');

        if (hasComma && !hasDot)
        {
            // Only a comma means it is the decimal mark; any dots are stripped as thousands
            // separators first, so "1.234,5" gives 1234.5 and "3,25" gives 3.25.
            if (decimal.TryParse(text.Replace(".", string.Empty).Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var spanishThousands))
                return spanishThousands;
        }

        if (hasDot && !hasComma)
        {
            var parts = text.Split('.');
            if (parts.Length == 2)
            {
                var decimals = parts[1];
                // Only a dot with one or two digits after it is read as a decimal mark: "12.5"
                // gives 12.5 and "12.50" gives 12.5, but "1.250" falls through to the thousands
                // branch and gives 1250.
                if (decimals.Length >= 1 && decimals.Length <= 2 && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalDot))
                    return decimalDot;
            }

            // With one dot and three or more trailing digits, or with several dots, every dot is
            // taken as a thousands separator: "1.234.567" gives 1234567.
            if (decimal.TryParse(text.Replace(".", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var thousands))
                return thousands;
        }

        if (hasComma && hasDot)
        {
            var lastComma = text.LastIndexOf(',');
            var lastDot = text.LastIndexOf('.');
            // With both marks present, whichever comes last is the decimal mark: "1.234,56" gives
            // 1234.56 and "1,234.56" gives 1234.56.
            var normalized = lastComma > lastDot
                ? text.Replace(".", string.Empty).Replace(",", ".")
                : text.Replace(",", string.Empty);
            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var mixed))
                return mixed;
        }

        // Last resort is the current culture and then the invariant one; text that neither can
        // read counts as zero rather than failing, so callers never see an exception from here.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var current))
            return current;
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
            return invariant;
        return 0m;
    }

    private string FormatearTotalLinea(decimal value) => _numberFormatService.FormatearTotal(value);
    private string FormatearTotalDocumento(decimal value) => _numberFormatService.FormatearTotal(value);
    private string FormatearCantidadLinea(decimal value) => _numberFormatService.FormatearCantidad(value);
    private string FormatearPrecioLinea(decimal value) => _numberFormatService.FormatearPrecio(value);

    private void CargarDescripcionesAuxiliaresLinea()
    {
        // Al cambiar de línea solo se muestran las descripciones que ya vienen en la propia línea,
        // como en la aplicación antigua. No se intenta resolver nada desde la tabla Estados.
        LineaDescripcionEstado = LineaCodEstado;

        // El operario guarda en la línea los porcentajes resueltos (Dto.1/2/3); los códigos de
        // DescuentosLinea son la tarifa usada en aquel instante y al cargarlos recomputarían el
        // importe coste a coste, machacando los descuentos puestos a mano.
        AplicarDescuentoLinea(LineaCodDescuento);
    }

    [RelayCommand]
    private void ForzarSeleccionLinea(DocumentoLinea? linea)
    {
        LineaSeleccionada = linea;

        // The selection is set again at background priority, because the grid may reset it while
        // it rebinds. It is only set again if the line is still in the collection and something
        // else replaced the selection.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(LineaSeleccionada, linea) && Lineas.Contains(linea!))
            {
                LineaSeleccionada = linea;
                OnPropertyChanged(nameof(LineaSeleccionada));
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    [RelayCommand]
    private void NuevaLineaFinal()
    {
        if (!IsEnEdicion) return;

        // Si hay una línea NUEVA ya preparada, no se crea otra encima.
        if (EditandoLineaPendiente && _lineaPendienteEsNueva && EsLineaVacia(LineaSeleccionada))
        {
            ArticuloAviso = "Ya hay una línea nueva preparada. Rellénala o ciérrala con el botón rojo.";
            ArticuloAvisoColor = "#000000";
            OnPropertyChanged(nameof(LineaSeleccionada));
            return;
        }

        var nueva = CrearLineaVacia(Lineas.Count + 1);
        Lineas.Add(nueva);
        RecalcularNumerosLinea();
        ForzarSeleccionLinea(nueva);
        CapturarSnapshotStockLinea(null);
        _lineaPendienteEsNueva = true;
        _numLineaPendienteOriginal = nueva.NumLinea;
        PermitirCorregirSeleccionDeLaRejilla();
        EditandoLineaPendiente = true;
        ArticuloAviso = "Nueva línea preparada. Rellena el detalle y pulsa el botón verde.";
        ArticuloAvisoColor = "#000000";
        OnPropertyChanged(nameof(Lineas));
        OnPropertyChanged(nameof(LineaSeleccionada));
    }

    [RelayCommand]
    private void InsertarLineaActual()
    {
        if (!IsEnEdicion) return;

        // An IndexOf of -1, meaning the selection is no longer in the list, becomes 0, so the new
        // line goes at the top.
        var index = LineaSeleccionada is null ? Lineas.Count : Math.Max(0, Lineas.IndexOf(LineaSeleccionada));
        var nueva = CrearLineaVacia(index + 1);
        Lineas.Insert(index, nueva);
        RecalcularNumerosLinea();
        ForzarSeleccionLinea(nueva);
        CapturarSnapshotStockLinea(null);
        _lineaPendienteEsNueva = true;
        _numLineaPendienteOriginal = nueva.NumLinea;
        PermitirCorregirSeleccionDeLaRejilla();
        EditandoLineaPendiente = true;
        ArticuloAviso = "Nueva línea insertada. Rellena el detalle y pulsa el botón verde.";
        ArticuloAvisoColor = "#000000";
        OnPropertyChanged(nameof(Lineas));
        OnPropertyChanged(nameof(LineaSeleccionada));
    }

    private string? ValidarDetalleLineaPendiente()
    {
        // Una línea recién creada puede dejarse en blanco y cerrarse con el botón
        // rojo; olvidarse del botón verde con los datos ya correctos estaba
        // suspendiendo el guardado. Sin artículo ni cantidad es una línea en
        // blanco y no tiene nada que guardar.
        return null;
    }

    /// <summary>
    /// Convierte un error de Access al aceptar una línea en un mensaje legible.
    /// El mejor ejemplo es "Destino 'CodIVA' de resultados duplicado" (error 3196):
    /// Access detecta el nombre dos veces durante el INSERT y el texto técnico
    /// asusta al operario sin decirle que basta con repetir el dato.
    /// </summary>
    private static string ConstruirMensajeErrorAceptarLinea(Exception ex)
    {
        var raw = ex.Message ?? string.Empty;

        if (raw.Contains("Destino 'CodIVA' de resultados duplicado", StringComparison.OrdinalIgnoreCase)
            || (raw.Contains("CodIVA", StringComparison.OrdinalIgnoreCase)
                && raw.Contains("duplicado", StringComparison.OrdinalIgnoreCase)))
        {
            return "No se ha podido aceptar la línea. Motivo: Access indica que el campo 'CodIVA' se está enviando duplicado al guardar. "
                   + "Esto está en AccessDocumentoRepository.GuardarLineas. La línea no se ha guardado.";
        }

        if (raw.Contains("CodTecnico", StringComparison.OrdinalIgnoreCase)
            && raw.Contains("cadena de longitud cero", StringComparison.OrdinalIgnoreCase))
        {
            return "No se ha podido aceptar la línea. Motivo: el campo 'CodTecnico' está vacío y la base de datos no permite cadena de longitud cero.";
        }

        if (ex is DbException)
            return "No se ha podido aceptar la línea. Error de base de datos: " + DbEngineHelper.ExtraerDetalleError(ex);

        return "No se ha podido aceptar la línea. Error: " + raw;
    }

    [RelayCommand]
    private void AceptarLineaActual()
    {
        if (!IsEnEdicion)
        {
            ArticuloAviso = "No se puede aceptar la línea porque el documento no está en modo edición.";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        if (LineaSeleccionada is null)
        {
            // With no selection, a blank line without inherited values is created, so the steps
            // below always have a line to work on.
            var lineaVaciaAceptada = CrearLineaVacia(Lineas.Count + 1);
            Lineas.Add(lineaVaciaAceptada);
            ForzarSeleccionLinea(lineaVaciaAceptada);
            RecalcularNumerosLinea();
            CapturarSnapshotStockLinea(null);
            EditandoLineaPendiente = true;
        }

        var errorValidacion = ValidarDetalleLineaPendiente();
        // The cost centre is only checked when validation has passed and a centre has been typed;
        // an invalid centre blocks the acceptance with the reason given by the repository.
        if (string.IsNullOrWhiteSpace(errorValidacion) && !string.IsNullOrWhiteSpace(LineaCodCentroCoste))
        {
            try
            {
                // A document date that cannot be read falls back to today when the cost centre is
                // checked.
                var fechaValidacion = DateTime.TryParse(Fecha, CultureInfo.CurrentCulture, DateTimeStyles.None, out var fDoc) ? fDoc : DateTime.Today;
                var problemaCentro = new AccessAnaliticaRepository().PorQueNoValeElCentro(
                    LineaCodCentroCoste, fechaValidacion, null, null, null, mirarSiEsObligatorio: false);
                if (problemaCentro.Length > 0)
                    errorValidacion = problemaCentro;
            }
            catch
            {
                // Si no se puede comprobar el centro por algún fallo de consulta, no se bloquea la
                // aceptación de la línea por ese motivo: el resto de validaciones siguen valiendo.
            }
        }

        if (!string.IsNullOrWhiteSpace(errorValidacion))
        {
            ArticuloAviso = "No se ha podido aceptar la línea: " + errorValidacion;
            ArticuloAvisoColor = "#C00000";
            return;
        }

        var lineaSeleccionadaOriginal = LineaSeleccionada;

        // Validaciones previas que deciden antes de partir el artículo por lote.
        if (!ComprobarCaducidadDeLaCompra(out var caducidadLote))
            return;
        if (!ComprobarTallasYColores(out var avisoTallasColores))
            return;

        // Reparto del stock por lote. El operario escribe las unidades y una pista del lote; el
        // programa busca el lote de verdad y, si hace falta, el mismo artículo en la línea parte en
        // varias sin excederse (igual que en Albaranes). El aviso se conserva por si queda sin
        // localizar algún lote.
        var trozosLote = PartirLaLineaPorLotes(out var avisoLote);
        avisoLote = (avisoLote + " " + avisoTallasColores).Trim();

        // Ya está todo comprobado: si la línea que estaba a medias no se acepta, se quita una sola vez.
        QuitarLaPreparadaSiSeAceptaOtra(lineaSeleccionadaOriginal);

        // El cuadro de texto solo guarda un salto de línea (\n). La rejilla del
        // mantenimiento de estados lo acepta, pero en el cuadro principal equivale
        // a pulsar Enter y, viniendo de un cursor Intro, aceptaría la línea antes
        // de completar el cambio de cuadro.
        ProcesarDescripcionAmpliadaAlAceptarLinea(ShiftPulsadoParaDescripcionAmpliada);

        // The flag stays set while the line is saved; the finally block clears it even when an
        // exception is thrown.
        _aceptandoLinea = true;
        var indexGuardadoOriginal = Lineas.IndexOf(lineaSeleccionadaOriginal);

        try
        {
            RecalcularTotalLinea();
            ActualizarLineaSeleccionada();

            // Se vuelve a localizar después de refrescar la rejilla, porque el grid puede
            // recrear los DocumentoLinea al enlazarse con Lineas.
            indexGuardadoOriginal = Lineas.IndexOf(lineaSeleccionadaOriginal);

            // Partir el artículo por lote: la línea actual se queda con el primer trozo y se
            // insertan detrás las demás, cada una con su cantidad y su lote. Las líneas son planas,
            // así que el trozo se construye copiándolo todo de la línea original.
            var lineasNuevas = new List<DocumentoLinea>();
            if (indexGuardadoOriginal >= 0)
            {
                Lineas[indexGuardadoOriginal] = lineaSeleccionadaOriginal;
                LineaSeleccionada = lineaSeleccionadaOriginal;

                foreach (var trozo in trozosLote)
                {
                    // Each split part is a full copy of the original line with only its quantity
                    // and batch changed, written without thousands separators, and its amounts are
                    // worked out again before it goes into the list.
                    var copia = lineaSeleccionadaOriginal.TrozoCon(trozo.Cantidad.ToString("0.####", CultureInfo.CurrentCulture), trozo.Lote);
                    AccessDocumentoRepository.RecalcularImportesDeLinea(copia);
                    lineasNuevas.Add(copia);
                    // Parts are placed right after the original in order: with the original at
                    // index 2, the first part goes to 3 and the second to 4.
                    Lineas.Insert(indexGuardadoOriginal + lineasNuevas.Count, copia);
                }

                if (lineasNuevas.Count > 0)
                    RecalcularNumerosLinea();

                OnPropertyChanged(nameof(Lineas));
            }
            else
            {
                Lineas.Add(lineaSeleccionadaOriginal);
                LineaSeleccionada = lineaSeleccionadaOriginal;
                RecalcularNumerosLinea();
                OnPropertyChanged(nameof(Lineas));
            }

            if (_cabeceraActual is null)
                throw new InvalidOperationException("No hay cabecera de documento cargada. No se puede guardar la línea.");

            ArticuloAviso = "Guardando línea...";
            ArticuloAvisoColor = "#000000";

            // The header is saved once, with its number reserved first, before any line; the lines
            // need a header row to belong to.
            if (!_cabeceraGuardadaFisicamente)
            {
                ReservarNumeroSiEsNuevo();
                _repository.GuardarCabecera(Config, _cabeceraActual, registrarVitacora: false);
                _cabeceraGuardadaFisicamente = true;
            }

            // El reparto por lote partió esta línea en varias. El camino normal también pasa por
            // aquí: sin reparto deja la misma línea de antes.
            if (lineasNuevas.Count > 0)
                _repository.ReemplazarLineasDocumento(Config, _cabeceraActual, Lineas.ToList());
            else
                _repository.GuardarLineas(Config, _cabeceraActual, Lineas.ToList());

            // Guardar la línea debe recalcular también la cabecera.
            PersistirTotalDocumentoBruto();

            // Actualiza el stock del artículo recién guardado en la pantalla.
            // Antes de kn.003 la caducidad solo vivía en pantalla, así que estos dos movimientos
            // iban sin ella y se quedaba la del lote viejo. Ahora Access / está en
            // ArtLote03.Caducidad y a MoverEnPedidos le llega por MoverLoteDeLaLinea.
            _caducidadDeLaLinea = caducidadLote;
            ActualizarStockLineaAceptada();
            _caducidadDeLaLinea = null;

            // Este campo se rescribe con lo que trajo el artículo; si no, el lote de la factura
            // nace sin la caducidad que se ha escrito a mano en la pantalla de lotes.
            GuardarLaCaducidadDelLote(caducidadLote);

            // Los trozos extra llevan el stock de su propio lote (la parte de stock del documento corre sola).
            foreach (var extra in lineasNuevas)
            {
                // The extra parts were not in the snapshot, so each one takes its own stock out of
                // its own batch here, without size, colour or expiry date.
                AplicarMovimientoStock(extra.CodArticulo, extra.CodAlmacen, ParseDecimalLinea(extra.Cantidad),
                    revertir: false, lote: extra.Lote);
            }

            _aceptandoLinea = false;

            // En las compras se calcula y guarda además en las líneas y en ArtMov02R03 el precio medio
            // ponderado y el valor del stock. El camino de ScriptDeLasCompras anota cada movimiento a
            // medida que lo hace; este, que es el de siempre, no lo hacía.
            if (string.Equals(Config.TablaLineas, "ComAlbaLin", StringComparison.OrdinalIgnoreCase))
                AccessDocumentoRepository.ApuntarCompras(CodCliente, new[] { lineaSeleccionadaOriginal }.Concat(lineasNuevas).ToArray());

            var numeroLineaAceptada = lineaSeleccionadaOriginal.NumLinea;
            var codArticuloAceptado = lineaSeleccionadaOriginal.CodArticulo;
            var descripcionAceptada = lineaSeleccionadaOriginal.Descripcion;
            var eraNuevaPendiente = _lineaPendienteEsNueva;

            // Igual que en Albaranes: al siguiente circuito rellenar la línea nueva ya vuelve a cantidad 0 y cursor en la casilla.
            EditandoLineaPendiente = false;
            _lineaPendienteEsNueva = false;
            _numLineaPendienteOriginal = 0;

            // Reloading replaces the line objects, so the number, article and description are
            // copied before the reload to find the line again afterwards.
            CargarLineas(_cabeceraActual);

            // Los totales de la línea acaban de cambiar en la base (reparto de IVA, importes); la
            // cabecera no se entera porque la carga de la rejilla no pasa por ella.
            if (lineasNuevas.Count > 0)
                PersistirTotalDocumentoBruto();

            _avisoDeLotesPendiente = avisoLote;

            // El refresco de la rejilla sustituye el objeto recién guardado por la fila tal como quedó
            // en Access. Ya no se vuelve a ActualizarStockLineaAceptada: aplicaría el movimiento otra vez.
            var lineaRecienCargada = Lineas.FirstOrDefault(l => l.NumLinea == numeroLineaAceptada)
                ?? Lineas.LastOrDefault(l => string.Equals(l.CodArticulo, codArticuloAceptado, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(l.Descripcion, descripcionAceptada, StringComparison.OrdinalIgnoreCase));
            if (lineaRecienCargada is not null)
                LineaSeleccionada = lineaRecienCargada;

            OnPropertyChanged(nameof(Lineas));

            // También el stock pintado al lado de la rejilla tiene que reflejar el artículo ya aceptado.
            if (lineaRecienCargada is not null)
            {
                LineaStock = ObtenerStockArticuloDesdeAccess(lineaRecienCargada.CodArticulo, lineaRecienCargada.CodAlmacen);
                CapturarSnapshotStockLinea(lineaRecienCargada);
            }

            ArticuloAviso = ("Línea aceptada, guardada y refrescada correctamente. " + _avisoDeLotesPendiente).Trim();
            ArticuloAvisoColor = "#008000";

            // Only a line that started as a new pending line leads on to a fresh blank one;
            // editing an existing line ends with that line selected.
            if (eraNuevaPendiente)
            {
                var siguiente = CrearLineaVacia(Lineas.Count + 1);
                Lineas.Add(siguiente);
                RecalcularNumerosLinea();
                ForzarSeleccionLinea(siguiente);
                CapturarSnapshotStockLinea(null);
                _lineaPendienteEsNueva = true;
                _numLineaPendienteOriginal = siguiente.NumLinea;
                PermitirCorregirSeleccionDeLaRejilla();
                EditandoLineaPendiente = true;
                LimpiarDetalleLineaParaNuevaEntrada();
                LineaCodAlmacen = CodAlmacen;
                ArticuloAviso = ("Linea guardada. Preparada nueva linea. " + _avisoDeLotesPendiente).Trim();
                ArticuloAvisoColor = "#008000";
                OnPropertyChanged(nameof(Lineas));
                OnPropertyChanged(nameof(LineaSeleccionada));
            }
        }
        catch (Exception ex)
        {
            var mensajeError = ConstruirMensajeErrorAceptarLinea(ex);
            ArticuloAviso = mensajeError;
            ArticuloAvisoColor = "#C00000";
            // On failure the line stays pending and selected, so the user can correct it and press
            // accept again.
            EditandoLineaPendiente = true;
            LineaSeleccionada = lineaSeleccionadaOriginal;

            indexGuardadoOriginal = Lineas.IndexOf(lineaSeleccionadaOriginal);
            if (indexGuardadoOriginal >= 0)
            {
                Lineas[indexGuardadoOriginal] = lineaSeleccionadaOriginal;
                OnPropertyChanged(nameof(Lineas));
            }
        }
        finally
        {
            _aceptandoLinea = false;
        }
    }

    private void QuitarLaPreparadaSiSeAceptaOtra(DocumentoLinea aceptada)
    {
        if (!_lineaPendienteEsNueva)
            return;

        // Varias filas pueden compartir el mismo NumLinea recién recalculado.
        // Se elimina siempre la última que siga vacía y que no sea exactamente la
        // fila aceptada; así no aparece una sola línea en blanco extra en la rejilla.
        var lineaVaciaNueva = Lineas.LastOrDefault(l => l.NumLinea == _numLineaPendienteOriginal && EsLineaVacia(l));
        if (lineaVaciaNueva is null || ReferenceEquals(lineaVaciaNueva, aceptada))
            return;

        Lineas.Remove(lineaVaciaNueva);
        RecalcularNumerosLinea();
        _numLineaPendienteOriginal = 0;
    }

    private bool EsLineaVacia(DocumentoLinea linea)
    {
        if (linea is null) return true;

        var sinArticulo = string.IsNullOrWhiteSpace(linea.CodArticulo)
            && string.IsNullOrWhiteSpace(linea.Descripcion);

        // A line counts as empty only when it has no article and no description and its quantity,
        // price and total all read as zero.
        var sinCantidadNiPrecio = ParseDecimalLinea(linea.Cantidad) == 0m
            && ParseDecimalLinea(linea.Precio) == 0m
            && ParseDecimalLinea(linea.Total) == 0m;

        return sinArticulo && sinCantidadNiPrecio;
    }

    private void QuitarLineaPendienteVaciaEnMemoria()
    {
        if (!_lineaPendienteEsNueva) return;

        var indexPendiente = LineaSeleccionada is null
            ? -1
            : Lineas.IndexOf(LineaSeleccionada);

        // If the selected row is not the empty pending line, the last empty row in the grid is
        // removed instead.
        if (indexPendiente < 0 || !EsLineaVacia(LineaSeleccionada!))
        {
            indexPendiente = -1;
            for (var i = Lineas.Count - 1; i >= 0; i--)
            {
                if (EsLineaVacia(Lineas[i]))
                {
                    indexPendiente = i;
                    break;
                }
            }
        }

        if (indexPendiente < 0) return;

        Lineas.RemoveAt(indexPendiente);
        RecalcularNumerosLinea();
        OnPropertyChanged(nameof(Lineas));
    }

    private void LimpiarDetalleLineaParaNuevaEntrada()
    {
        try
        {
            // The flag marks the fields below as being filled by code, for handlers that react to
            // changes in the line fields.
            _cargandoLinea = true;
            LineaCodAlmacen = CodAlmacen;
            LineaCodArticulo = string.Empty;
            LineaLote = string.Empty;
            LineaCodTalla = string.Empty;
            LineaCodColor = string.Empty;
            ActualizarVisibilidadLote();
            LineaDescripcion = string.Empty;
            LineaCantidad = string.Empty;
            LineaPrecio = string.Empty;
            LineaPreciosTarifaDisponibles.Clear();
            LineaCodIva = string.Empty;
            LineaDescripcionIva = string.Empty;
            LineaIva = string.Empty;
            LineaComision = string.Empty;
            LineaTotal = string.Empty;
            LineaCodDescuento = string.Empty;
            LineaDescripcionDescuento = string.Empty;
            LineaDescuento1 = string.Empty;
            LineaDescuento2 = string.Empty;
            LineaDescuento3 = string.Empty;
            LineaCodEstado = string.Empty;
            LineaDescripcionEstado = string.Empty;
            LineaStock = string.Empty;
        }
        finally
        {
            _cargandoLinea = false;
        }
    }

    [RelayCommand]
    private void CancelarLineaActual()
    {
        if (!IsEnEdicion || LineaSeleccionada is null)
        {
            EditandoLineaPendiente = false;
            _lineaPendienteEsNueva = false;
            _numLineaPendienteOriginal = 0;
            return;
        }

        if (_lineaPendienteEsNueva)
        {
            // Only a blank line is simply dropped from memory. A line with data may already have
            // been written, so the lines are loaded again to get rid of that row.
            var indexActual = LineaSeleccionada is null ? -1 : Lineas.IndexOf(LineaSeleccionada);
            var lineaAntesDeCancelar = indexActual >= 0 && !EsLineaVacia(LineaSeleccionada!);

            if (indexActual >= 0 && EsLineaVacia(LineaSeleccionada!))
                Lineas.RemoveAt(indexActual);
            else
                QuitarLineaPendienteVaciaEnMemoria();

            RecalcularNumerosLinea();

            // En un documento la línea nueva puede nacer materializada; si el operario la descarta,
            // hay que recargar para borrar esa fila física y no dejar rastros.
            if (lineaAntesDeCancelar && _cabeceraActual is not null)
            {
                _lineaPendienteEsNueva = false;
                CargarLineas(_cabeceraActual);
            }

            // The selection stays at the same position, limited to the last line, or becomes null
            // when the grid is empty.
            LineaSeleccionada = Lineas.Count == 0 ? null : Lineas[Math.Min(Math.Max(indexActual, 0), Lineas.Count - 1)];
        }
        else if (_cabeceraActual is not null)
        {
            // Lines are loaded again from the database to throw away the edits, and the line is
            // found again by its original number; if it is gone, the first line is selected.
            var numeroOriginal = _numLineaPendienteOriginal > 0
                ? _numLineaPendienteOriginal
                : LineaSeleccionada.NumLinea;

            CargarLineas(_cabeceraActual);
            LineaSeleccionada = Lineas.FirstOrDefault(l => l.NumLinea == numeroOriginal) ?? Lineas.FirstOrDefault();
        }

        EditandoLineaPendiente = false;
        _lineaPendienteEsNueva = false;
        _numLineaPendienteOriginal = 0;
        ArticuloAviso = "Cambios de línea cancelados";
        ArticuloAvisoColor = "#000000";
    }

    [RelayCommand]
    private void EliminarLineaSeleccionada()
    {
        if (!IsEnEdicion || LineaSeleccionada is null) return;

        var index = Lineas.IndexOf(LineaSeleccionada);
        if (index < 0) return;

        try
        {
            // Antes de borrar: si el documento mueve stock, la línea eliminada se lleva
            // consigo el movimiento que había generado, y la rejilla se quedaba sola.
            RevertirStockLineaEliminada(LineaSeleccionada);

            Lineas.RemoveAt(index);
            RecalcularNumerosLinea();

            if (_cabeceraActual is not null)
            {
                // The whole set of lines is rewritten, because every line after the deleted one
                // has been renumbered.
                _repository.ReemplazarLineasDocumento(Config, _cabeceraActual, Lineas.ToList());
                PersistirTotalDocumentoBruto();
            }

            LineaSeleccionada = Lineas.Count == 0 ? null : Lineas[Math.Min(index, Lineas.Count - 1)];
            RefrescarLineasGridDespuesDeRenumerar(LineaSeleccionada);

            EditandoLineaPendiente = false;
            _lineaPendienteEsNueva = false;
            _numLineaPendienteOriginal = 0;
            ArticuloAviso = "Línea eliminada";
            ArticuloAvisoColor = "#008000";
        }
        catch (Exception ex)
        {
            ArticuloAviso = "Error eliminando línea: " + ex.Message;
            ArticuloAvisoColor = "#C00000";
        }
    }

    private void CapturarSnapshotStockLinea(DocumentoLinea? linea)
    {
        _stockCodArticuloOriginal = linea?.CodArticulo ?? string.Empty;
        _stockCodAlmacenOriginal = linea?.CodAlmacen ?? string.Empty;
        _stockLoteOriginal = linea?.Lote ?? string.Empty;
        _stockTallaOriginal = linea?.CodTalla ?? string.Empty;
        _stockColorOriginal = linea?.CodColor ?? string.Empty;
        _stockCantidadOriginal = linea is null ? 0m : ParseDecimalLinea(linea.Cantidad);
    }

    private void ActualizarStockLineaAceptada()
    {
        var cantidadNueva = ParseDecimalLinea(LineaCantidad);
        var codArticuloNuevo = LineaCodArticulo?.Trim() ?? string.Empty;
        var codAlmacenNuevo = LineaCodAlmacen?.Trim() ?? string.Empty;

        // The quantity from the snapshot is put back first, then the new quantity is taken out, so
        // editing 5 units down to 3 is a return of 5 and an issue of 3, a net change of 2.
        if (!string.IsNullOrWhiteSpace(_stockCodArticuloOriginal) && _stockCantidadOriginal != 0m)
        {
            // La caducidad (_caducidadDeLaLinea) solo debe hacer ese trabajo con el artículo
            // recién aceptado. Si en esta misma pasada se quita también de aquí el stock y el
            // pedido que había de antes, se grababa en ese otro registro y se borraba la que
            // acababa de escribir.
            var caducidad = _caducidadDeLaLinea;
            _caducidadDeLaLinea = null;
            AplicarMovimientoStock(_stockCodArticuloOriginal,
                                   _stockCodAlmacenOriginal,
                                   _stockCantidadOriginal,
                                   revertir: true,
                                   lote: _stockLoteOriginal,
                                   talla: _stockTallaOriginal,
                                   color: _stockColorOriginal);
            _caducidadDeLaLinea = caducidad;
        }

        if (!string.IsNullOrWhiteSpace(codArticuloNuevo) && cantidadNueva != 0m)
            AplicarMovimientoStock(codArticuloNuevo, codAlmacenNuevo, cantidadNueva, revertir: false,
                lote: LineaLote, talla: LineaCodTalla, color: LineaCodColor);
    }

    // Deshace el stock de una línea al borrarla.
    // Se invoca ANTES de proseguir operaciones sobre la grilla para no romper las claves.
    private void RevertirStockLineaEliminada(DocumentoLinea linea)
    {
        var codArticulo = linea.CodArticulo?.Trim() ?? string.Empty;
        var codAlmacen = linea.CodAlmacen?.Trim() ?? string.Empty;
        var cantidad = ParseDecimalLinea(linea.Cantidad);
        if (!string.IsNullOrWhiteSpace(codArticulo) && cantidad != 0m)
        {
            AplicarMovimientoStock(codArticulo, codAlmacen, cantidad, revertir: true,
                lote: linea.Lote, talla: linea.CodTalla, color: linea.CodColor);
        }
    }

    // Suma un movimiento al lote del artículo.
    private void MoverLoteDeLaLinea(string codArticulo, string codAlmacen, string lote, string campo, decimal delta)
    {
        // Only movements of the current-stock field on articles managed by batch touch the batch
        // table; a blank batch changes nothing.
        if (string.IsNullOrWhiteSpace(lote) || !string.Equals(campo, "StockActual", StringComparison.OrdinalIgnoreCase))
            return;
        if (!ArticulosConLotes().Contains(codArticulo.Trim()))
            return;
        try
        {
            // La caducidad va por el mismo camino que en Albaranes: puesta en la línea o la del catálogo.
            using var conn = AppSession.CrearConexionEmpresa(); conn.Open();
            // The supplier code is only passed when the document is a purchase.
            AccessLotesRepository.Mover(conn, null, codArticulo, codAlmacen, lote, delta, _caducidadDeLaLinea, ContextoEsProveedor ? CodCliente : null);
        }
        catch (Exception ex)
        {
            ArticuloAviso = LanguageService.T("Lotes.Aviso.NoSeHaMovido") + " " + ex.Message;
            ArticuloAvisoColor = "#C00000";
        }
    }
}
