using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

/// <summary>
/// ViewModel de edicion de documentos: cabecera y lineas.
/// </summary>
public partial class DocumentoViewModel
{
    /// <summary>
    /// Graba la fecha de caducidad indicada en el lote de la línea, en los datos de la
    /// empresa. Solo en una compra con lotes y si de verdad hay un lote.
    /// </summary>
    private void GuardarLaCaducidadDelLote(System.DateTime? caducidad)
    {
        // Only purchases that carry a lot record an expiry date.
        if (!EsCompraConLotes || string.IsNullOrWhiteSpace(LineaLote))
        {
            return;
        }
        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            Modules.Articulos.Repositories.AccessLotesRepository.PonerCaducidad(cn,
                LineaCodArticulo, LineaCodAlmacen, LineaLote, caducidad);
        }
        catch (System.Exception ex)
        {
            // Un fallo al grabar la caducidad no se traga sin decirlo.
            ArticuloAviso = LanguageService.T("Lotes.Aviso.NoSeHaMovido") + " " + ex.Message;
            // A failure is shown as a red notice, not raised, so saving the rest of the line goes
            // on.
            ArticuloAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// Comprueba la caducidad tecleada para el lote en una compra. Sin columna de lote,
    /// fuera de una compra o con el campo vacío no hay nada que comprobar. La fecha se
    /// lee con la cultura actual; si no se entiende, se avisa y se devuelve false.
    /// </summary>
    private bool ComprobarCaducidadDeLaCompra(out System.DateTime? caducidad)
    {
        caducidad = null;
        string txt = LineaCaducidad?.Trim() ?? string.Empty;
        // Outside purchases with a lot column, and with an empty field, the check passes and the
        // expiry date stays null.
        if (!MostrarLoteLinea || !ContextoEsProveedor || txt.Length == 0)
        {
            return true;
        }
        if (System.DateTime.TryParse(txt, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None, out System.DateTime de))
        {
            // Only the date is kept; any time typed is dropped.
            caducidad = de.Date;
            return true;
        }
        ArticuloAviso = LanguageService.T("Lotes.Aviso.CaducidadMal").Replace("{0}", txt);
        ArticuloAvisoColor = "#C00000";
        return false;
    }

    /// <summary>
    /// Reparte la cantidad de una línea de venta entre los lotes disponibles del almacén.
    /// La línea se queda con el primer trozo y se devuelven los demás. Avisa de cuántos
    /// trozos salen, de lo que queda sin lote y de los lotes caducados que se han cogido.
    /// Al revisar una línea con el mismo artículo y almacén, lo que ya tenía del lote
    /// original se suma a lo disponible de ese lote.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<SolvaDor.Shared.Articulos.TrozoDeLote> PartirLaLineaPorLotes(out string aviso)
    {
        aviso = string.Empty;

        string codArticulo = LineaCodArticulo?.Trim() ?? string.Empty;
        string codAlmacen = LineaCodAlmacen?.Trim() ?? string.Empty;
        decimal cantidad = ParseDecimalLinea(LineaCantidad);
        // With no lot column or no warehouse, nothing is split and no notice is given.
        if (!MostrarLoteLinea || codAlmacen.Length == 0)
        {
            return System.Array.Empty<SolvaDor.Shared.Articulos.TrozoDeLote>();
        }

        // Purchases bring new lots in, so there is nothing to split. The only check is that a lot
        // was given.
        if (ContextoEsProveedor)
        {
            // En compra el lote no se parte entre los que hay: solo se avisa si la
            // línea se ha quedado sin lote.
            if (string.IsNullOrWhiteSpace(LineaLote))
            {
                aviso = LanguageService.T("Lotes.Aviso.CompraSinLote");
            }
            return System.Array.Empty<SolvaDor.Shared.Articulos.TrozoDeLote>();
        }

        IReadOnlyList<SolvaDor.Shared.Articulos.TrozoDeLote> trozos;
        List<string> avisos;
        List<SolvaDor.Shared.Articulos.LoteDisponible> lotes;
        using (DbConnection cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            lotes = Modules.Articulos.Repositories.AccessLotesRepository.Disponibles(
                cn, null, codArticulo, codAlmacen);
        }
        // When a line is edited with the same article and warehouse as before, its old quantity
        // still counts as taken from its old lot. Adding it back lets the line keep that lot. For
        // example, a lot with 3 left and a line that held 2 of it is offered as 5. If the old lot
        // is no longer listed, nothing is added.
        if (string.Equals(_stockCodArticuloOriginal?.Trim(), codArticulo, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(_stockCodAlmacenOriginal?.Trim(), codAlmacen, System.StringComparison.OrdinalIgnoreCase))
        {
            // Este material ya estaba en esta línea antes de revisarla: se devuelve a
            // su lote para que la línea pueda volver a cubrirlo con él.
            int j = lotes.FindIndex(l => string.Equals(l.Lote, _stockLoteOriginal?.Trim(), System.StringComparison.OrdinalIgnoreCase));
            if (j >= 0)
            {
                lotes[j] = lotes[j] with { Cantidad = lotes[j].Cantidad + _stockCantidadOriginal };
            }
        }
        // The lot list is read on its own connection, which is closed before splitting. Repartir
        // works only on this in-memory copy, and nothing is reserved in the database here.
        trozos = SolvaDor.Shared.Articulos.ReglasLotes.Repartir(cantidad, lotes, LineaLote);

        // La línea se queda con el primer trozo; el resto se devuelve aparte.
        LineaLote = trozos[0].Lote;
        LineaCantidad = trozos[0].Cantidad.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        avisos = new List<string>();

        if (trozos.Count > 1)
        {
            avisos.Add(LanguageService.T("Lotes.Aviso.Partida")
                .Replace("{0}", trozos.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        // Lo que no cubre ningún lote no se frena, pero se dice.
        decimal libre = trozos.Where(t => t.Lote.Length == 0).Sum(t => t.Cantidad);
        if (libre > decimal.Zero)
        {
            avisos.Add(LanguageService.T("Lotes.Aviso.NoLlega")
                .Replace("{0}", libre.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)));
        }

        // Se avisa de todos los lotes caducados que se han cogido.
        List<string> caducados = trozos
            .Select(t => lotes.FirstOrDefault(l => string.Equals(l.Lote, t.Lote, System.StringComparison.OrdinalIgnoreCase)))
            .Where(l => l != null && SolvaDor.Shared.Articulos.ReglasLotes.EstaCaducado(l.Caducidad, System.DateTime.Today))
            .Select(l => l!.Lote)
            .ToList();
        if (caducados.Count > 0)
        {
            avisos.Add(LanguageService.T("Lotes.Aviso.Caducado")
                .Replace("{0}", string.Join(", ", caducados)));
        }

        // The separate messages are joined with spaces into one notice. The notice stays empty
        // when there is nothing to report.
        aviso = string.Join(" ", avisos);
        return trozos.Skip(1).ToList();
    }

    /// <summary>
    /// Mueve el stock del artículo en el almacén según el tipo de documento, y con él
    /// el del lote y el de la variante de la línea.
    /// </summary>
    private void AplicarMovimientoStock(string codArticulo, string codAlmacen, decimal cantidad, bool revertir, string? lote = null,
        string? talla = null, string? color = null)
    {
        if (string.IsNullOrWhiteSpace(codArticulo) || string.IsNullOrWhiteSpace(codAlmacen))
        {
            return;
        }

        string nombreCampoStock = ObtenerCampoStockDocumento();
        if (string.IsNullOrEmpty(nombreCampoStock))
        {
            return;
        }

        decimal deltaStock = ObtenerDeltaStock(nombreCampoStock, cantidad, revertir);
        // A purchase reverses the sign only for real stock. ObtenerDeltaStock makes StockActual go
        // down, which suits a sale. A supplier delivery note or invoice for 5 units must add 5, so
        // -5 becomes +5. Forecast fields are not flipped because they already move up on save.
        if (ContextoEsProveedor && string.Equals(nombreCampoStock, "StockActual", System.StringComparison.OrdinalIgnoreCase))
        {
            deltaStock = -deltaStock;
        }

        ActualizarCampoStockAccess(codArticulo, codAlmacen, nombreCampoStock, deltaStock,
            ConstruirOrigenMovimientoStock(), _cabeceraActual?.Numero, _cabeceraActual?.Seccion,
            AccessVitacoraRepository.ObtenerNombreTipoDocumento(Config));
        // The lot and variant stock move by the same signed delta and field as the article total,
        // so all three stay in step.
        MoverLoteDeLaLinea(codArticulo, codAlmacen, lote, nombreCampoStock, deltaStock);
        MoverVarianteDeLaLinea(codArticulo, codAlmacen, talla, color, nombreCampoStock, deltaStock);
    }

    /// <summary>
    /// Etiqueta de origen legible para los movimientos de stock que produce el
    /// grabado del documento ("Factura de proveedor Nº 5", etc.).
    /// </summary>
    private string ConstruirOrigenMovimientoStock()
    {
        string tipo = AccessVitacoraRepository.ObtenerNombreTipoDocumento(Config);
        int numero = _cabeceraActual?.Numero ?? 0;
        // A document without a number yet (0 or unset) is labelled by its type only, for example
        // "Factura de proveedor". With a number it reads "Factura de proveedor Nº 5".
        if (numero <= 0)
        {
            return tipo;
        }
        return $"{tipo} Nº {numero}";
    }

    private string ObtenerCampoStockDocumento()
    {
        // The stock field is chosen by searching text from the configured type and the window
        // labels. Text is lowercased and accents are stripped so "presupuesto" and "pedido" match
        // however the label is written.
        string combinado = string.Join(" ",
            Config.TipoDocumento.ToString(),
            TituloVentana ?? string.Empty,
            TextoTipoDocumento ?? string.Empty,
            EtiquetaNumero ?? string.Empty)
            .ToLowerInvariant()
            .Replace("á", "a")
            .Replace("é", "e")
            .Replace("í", "i")
            .Replace("ó", "o")
            .Replace("ú", "u");

        // "presupuesto" is checked before "pedido" so a quote whose labels also mention an order
        // never moves stock. Any text matching neither word moves StockActual.
        if (combinado.Contains("presupuesto"))
        {
            return string.Empty;
        }

        if (combinado.Contains("pedido"))
        {
            return ContextoEsProveedor
                ? "PrevisionCompras"
                : "PrevisionVentas";
        }

        return "StockActual";
    }

    /// <summary>
    /// Forecast fields (PrevisionVentas, PrevisionCompras) grow by the quantity on save and shrink
    /// on revert. StockActual does the opposite: saving 3 gives -3 and reverting gives +3. For
    /// purchases the caller flips the StockActual sign afterwards.
    /// </summary>
    private static decimal ObtenerDeltaStock(string campoStock, decimal cantidad, bool revertir)
    {
        if (String.Equals(campoStock, "PrevisionVentas", System.StringComparison.OrdinalIgnoreCase)
            || String.Equals(campoStock, "PrevisionCompras", System.StringComparison.OrdinalIgnoreCase))
        {
            return revertir ? -cantidad : cantidad;
        }

        return revertir ? cantidad : -cantidad;
    }

    private static void ActualizarCampoStockAccess(string codArticulo, string codAlmacen, string campoStock, decimal delta, string origenMovimiento,
        int? numDocumento = null, string? seccion = null, string? tipoDocumento = null)
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        if (!ExisteTablaStock(connection, "Stocks"))
        {
            return;
        }

        // The warehouse code is cut to 3 characters for the Stocks row. The same cut value goes
        // into the movement record, so both use the same key.
        string codAlmacenNormalizado = RecortarParaAccess(codAlmacen.Trim(), 3);
        string codArticuloNormalizado = codArticulo.Trim();
        // Un material que no lleva stock no toca Stocks.
        if (AccessStockRepository.LosQueNoLlevanStock(connection, null).Contains(codArticuloNormalizado))
        {
            return;
        }
        // The value is sent as double for the database parameter. The movement record keeps the
        // original decimal delta.
        double deltaAccess = Convert.ToDouble(delta, System.Globalization.CultureInfo.InvariantCulture);

        using (DbCommand update = connection.CreateCommand())
        {
            update.CommandText = DbEngineHelper.NumerarPlaceholders($@"
                    UPDATE {DbEngineHelper.Comillas("Stocks")}
                    SET {DbEngineHelper.Comillas(campoStock)} = {DbEngineHelper.ExpresionCeroSiNulo(campoStock)} + ?
                    WHERE {DbEngineHelper.Comillas("CodAlmacen")} = ?
                      AND {DbEngineHelper.Comillas("CodArticulo")} = ?");
            DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(1), deltaAccess);
            DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(2), codAlmacenNormalizado);
            DbEngineHelper.AgregarParametro(update, DbEngineHelper.NombreParametro(3), codArticuloNormalizado);

            // First the existing Stocks row is updated. If no row matched, one is inserted below.
            // Either way exactly one movement is recorded.
            if (update.ExecuteNonQuery() > 0)
            {
                // El campo que ha movido este movimiento (StockActual, PrevisionVentas
                // o PrevisionCompras) es el mismo que se guarda en el movimiento.
                AccessStockRepository.RegistrarMovimientoDocumento(
                    connection, null, codArticuloNormalizado, codAlmacenNormalizado,
                    campoStock, delta, origenMovimiento, numDocumento, seccion, tipoDocumento);
                return;
            }
        }

        using DbCommand insert = connection.CreateCommand();
        insert.CommandText = DbEngineHelper.NumerarPlaceholders($@"
                INSERT INTO {DbEngineHelper.Comillas("Stocks")}
                ({DbEngineHelper.Comillas("CodAlmacen")}, {DbEngineHelper.Comillas("CodArticulo")}, {DbEngineHelper.Comillas("StockActual")}, {DbEngineHelper.Comillas("PrevisionCompras")}, {DbEngineHelper.Comillas("PrevisionVentas")}, {DbEngineHelper.Comillas("StockMaximo")}, {DbEngineHelper.Comillas("StockMinimo")})
                VALUES (?, ?, ?, ?, ?, ?, ?)");
        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(1), codAlmacenNormalizado);
        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(2), codArticuloNormalizado);
        // A new row starts with the delta only in the field being moved. The other two stock
        // fields and the max/min fields start at 0.
        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(3), string.Equals(campoStock, "StockActual", System.StringComparison.OrdinalIgnoreCase) ? deltaAccess : 0d);
        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(4), string.Equals(campoStock, "PrevisionCompras", System.StringComparison.OrdinalIgnoreCase) ? deltaAccess : 0d);
        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(5), string.Equals(campoStock, "PrevisionVentas", System.StringComparison.OrdinalIgnoreCase) ? deltaAccess : 0d);
        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(6), 0d);
        DbEngineHelper.AgregarParametro(insert, DbEngineHelper.NombreParametro(7), 0d);
        insert.ExecuteNonQuery();

        AccessStockRepository.RegistrarMovimientoDocumento(
            connection, null, codArticuloNormalizado, codAlmacenNormalizado,
            campoStock, delta, origenMovimiento, numDocumento, seccion, tipoDocumento);
    }

    private static string RecortarParaAccess(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value.Trim();
        return normalized.Length <= maxLength ? normalized : normalized.Substring(0, maxLength);
    }

    private DocumentoLinea CrearLineaVacia(int numero, bool importesEnBlanco = false)
    {
        // El almacén, el tipo de IVA y el estado por defecto de una línea nueva
        // vienen de los valores por defecto de la configuración, como la sección.
        string defaultAlmacen = string.IsNullOrWhiteSpace(SolvaDorRuntimeContext.ValoresDefecto.CodAlmacen)
            ? "1"
            : SolvaDorRuntimeContext.ValoresDefecto.CodAlmacen;
        string defaultTipoIva = string.IsNullOrWhiteSpace(SolvaDorRuntimeContext.ValoresDefecto.TipoIva)
            ? "21"
            : SolvaDorRuntimeContext.ValoresDefecto.TipoIva;
        // The line section comes from the document, or from the default section when the document
        // has none.
        string seccionLinea = string.IsNullOrWhiteSpace(Seccion) ? SolvaDorRuntimeContext.ValoresDefecto.Seccion : Seccion!;
        string estadoLinea = SolvaDorRuntimeContext.ValoresDefecto.EstadoArticulos;
        var ivaInicial = _repository.ObtenerIvaParaLinea(defaultTipoIva);
        // The equivalence surcharge is pre-filled only when the client is subject to it. Otherwise
        // it is left empty.
        string recargoInicial = ClienteSujetoRecargoEquivalencia(CodCliente) ? (ivaInicial?.Recargo ?? string.Empty) : string.Empty;
        string descuentoInicial = string.IsNullOrWhiteSpace(DescuentoEnLinea) ? string.Empty : DescuentoEnLinea.Trim();

        return new DocumentoLinea
        {
            CodCliente = CodCliente,
            NumDocumento = int.TryParse(NumeroDocumento, out int numeroDocumento) ? numeroDocumento : 0,
            NumLinea = numero,
            OriginalNumLinea = numero,
            Seccion = seccionLinea,
            CodAlmacen = defaultAlmacen,
            CodIVA = ivaInicial?.CodIva ?? defaultTipoIva,
            Iva = ivaInicial?.Porcentaje ?? string.Empty,
            Recargo = recargoInicial,
            Descuento1 = descuentoInicial,
            CodEstado = estadoLinea,
            Cantidad = importesEnBlanco ? string.Empty : FormatearCantidadLinea(decimal.Zero),
            CantidadServida = importesEnBlanco ? string.Empty : FormatearCantidadLinea(decimal.Zero),
            Precio = importesEnBlanco ? string.Empty : FormatearPrecioLinea(decimal.Zero),
            Comision = importesEnBlanco ? string.Empty : "0",
            Total = importesEnBlanco ? string.Empty : FormatearTotalLinea(decimal.Zero),
            ImporteBruto = importesEnBlanco ? string.Empty : "0",
            ImporteDescuento = importesEnBlanco ? string.Empty : "0",
            BaseImponible = importesEnBlanco ? string.Empty : "0",
            CuotaIva = importesEnBlanco ? string.Empty : "0",
            CuotaRecargo = importesEnBlanco ? string.Empty : "0",
            ImporteComision = importesEnBlanco ? string.Empty : "0",
        };
    }

    /// <summary>
    /// Las lineas se numeran correlativas (1,2,3...). OriginalNumLinea solo toma ese
    /// número cuando la línea aún no tenía uno.
    /// </summary>
    private void RecalcularNumerosLinea()
    {
        for (int i = 0; i < Lineas.Count; i++)
        {
            Lineas[i].NumLinea = i + 1;
            // OriginalNumLinea keeps the first number a line had, so it still identifies the line
            // after reordering. Only lines with no number (0 or less) get one here.
            if (Lineas[i].OriginalNumLinea <= 0)
            {
                Lineas[i].OriginalNumLinea = i + 1;
            }
        }
    }

    /// <summary>
    /// Vaciar la colección y repoblarla hace que la rejilla vuelva a leer cada línea,
    /// así el número mostrado coincide con el renumerado. La selección se conserva si
    /// la línea sigue estando; si no, se pasa a la primera.
    /// </summary>
    private void RefrescarLineasGridDespuesDeRenumerar(DocumentoLinea? seleccion)
    {
        // The list is copied before Clear, since clearing would otherwise lose the lines being
        // added back.
        var copia = Lineas.ToList();
        Lineas.Clear();
        foreach (var linea in copia)
        {
            Lineas.Add(linea);
        }

        // If the old selection was removed, the first line is selected instead, or null when the
        // list is empty.
        if (seleccion != null && Lineas.Contains(seleccion))
        {
            LineaSeleccionada = seleccion;
        }
        else
        {
            LineaSeleccionada = Lineas.FirstOrDefault();
        }

        OnPropertyChanged(nameof(Lineas));
        OnPropertyChanged(nameof(LineaSeleccionada));
    }

    private void ActualizarLineaSeleccionada()
    {
        // While a line is being loaded into the edit fields, or outside edit mode, the fields must
        // not be written back. Doing so would overwrite the line with half-loaded values.
        if (_cargandoLinea || LineaSeleccionada == null || !IsEnEdicion)
        {
            return;
        }

        LineaSeleccionada.CodAlmacen = LineaCodAlmacen;
        LineaSeleccionada.CodArticulo = LineaCodArticulo;
        LineaSeleccionada.Lote = LineaLote?.Trim() ?? string.Empty;
        LineaSeleccionada.CodTalla = LineaCodTalla?.Trim() ?? string.Empty;
        LineaSeleccionada.CodColor = LineaCodColor?.Trim() ?? string.Empty;
        LineaSeleccionada.Descripcion = LineaDescripcion;
        // Amounts fall back to a formatted zero through ImporteGuardado, so a cleared field is not
        // saved as an odd value.
        LineaSeleccionada.Cantidad = DocumentoLinea.ImporteGuardado(LineaCantidad, FormatearCantidadLinea(decimal.Zero));
        LineaSeleccionada.Precio = DocumentoLinea.ImporteGuardado(LineaPrecio, FormatearPrecioLinea(decimal.Zero));
        LineaSeleccionada.CodIVA = LineaCodIva;
        LineaSeleccionada.Iva = LineaIva;
        LineaSeleccionada.Recargo = _lineaRecargoActual;
        LineaSeleccionada.Comision = DocumentoLinea.ImporteGuardado(LineaComision, "0");
        LineaSeleccionada.CodDescuento = LineaCodDescuento;
        LineaSeleccionada.Descuento1 = LineaDescuento1;
        LineaSeleccionada.Descuento2 = LineaDescuento2;
        LineaSeleccionada.Descuento3 = LineaDescuento3;
        LineaSeleccionada.CodEstado = LineaCodEstado;
        LineaSeleccionada.Total = DocumentoLinea.ImporteGuardado(LineaTotal, FormatearTotalLinea(decimal.Zero));
        LineaSeleccionada.FechaEntrega = LineaFechaEntrega;
        LineaSeleccionada.CodCentroCoste = LineaCodCentroCoste;
        // Derived amounts are recalculated right after copying, so the base, VAT and commission
        // always match the fields just written.
        CalcularImportesLinea(LineaSeleccionada);
    }

    private void CalcularImportesLinea(DocumentoLinea linea)
    {
        decimal cantidad = ParseDecimalLinea(linea.Cantidad);
        decimal precio = ParseDecimalLinea(linea.Precio);
        decimal d1 = ParseDecimalLinea(linea.Descuento1);
        decimal d2 = ParseDecimalLinea(linea.Descuento2);
        decimal d3 = ParseDecimalLinea(linea.Descuento3);
        decimal ivaPorcentaje = ParseDecimalLinea(linea.Iva);
        decimal recargoPorcentaje = ParseDecimalLinea(linea.Recargo);
        decimal comision = ParseDecimalLinea(linea.Comision);

        // Discounts apply one after another, not added together. Gross 100 with 10% then 5% gives
        // 90 and then 85.5, so the discount is 14.5, not 15. VAT and surcharge are worked out on
        // the final base: at 21%, 85.5 gives 17.955 before formatting.
        decimal importeBruto = cantidad * precio;
        decimal despuesDescuento1 = importeBruto - (importeBruto * d1 / 100m);
        decimal despuesDescuento2 = despuesDescuento1 - (despuesDescuento1 * d2 / 100m);
        decimal despuesDescuento3 = despuesDescuento2 - (despuesDescuento2 * d3 / 100m);
        decimal importeDescuento = importeBruto - despuesDescuento3;
        decimal cuotaIva = despuesDescuento3 * ivaPorcentaje / 100m;
        decimal cuotaRecargo = despuesDescuento3 * recargoPorcentaje / 100m;

        linea.ImporteBruto = FormatearTotalLinea(importeBruto);
        linea.ImporteDescuento = FormatearTotalLinea(importeDescuento);
        linea.BaseImponible = FormatearTotalLinea(despuesDescuento3);
        linea.CuotaIva = FormatearTotalLinea(cuotaIva);
        linea.CuotaRecargo = FormatearTotalLinea(cuotaRecargo);

        // Whether commission is charged on collection comes from the current representative, not
        // from the stored line, so changing the representative changes it on recalculation.
        linea.ComisionSobreTotal = ComisionDelRepresentanteActual().porRecaudacion;

        linea.ImporteComision = FormatearTotalLinea(SolvaDor.Shared.Documentos.ReglasComisionYMargen.ImporteDeLaLinea(
            despuesDescuento3, cuotaIva, comision, linea.ComisionSobreTotal));
    }

    private (decimal porcentaje, bool porRecaudacion) ComisionDelRepresentanteActual()
    {
        string codRepresentante = CodRepresentante?.Trim() ?? string.Empty;
        // Purchases and documents without a representative get no commission: 0 and not on
        // collection.
        if (ContextoEsProveedor || codRepresentante.Length == 0)
        {
            return (decimal.Zero, false);
        }

        // La comisión se consulta una vez por representante y se guarda para las
        // siguientes líneas: no se va a la base de datos por cada cifra.
        if (_comisionesDeRepresentantes.TryGetValue(codRepresentante, out var trozos))
        {
            return trozos;
        }

        var comision = _repository.ComisionDelRepresentante(codRepresentante);
        _comisionesDeRepresentantes[codRepresentante] = comision;
        return comision;
    }

    /// <summary>
    /// Las opciones de la empresa, o <c>null</c> si en este momento no se pueden leer.
    /// </summary>
    private static OpcionesOperativasContext? OpcionesDeLaEmpresa()
    {
        try
        {
            // Company options may not be readable at this moment. Any exception gives null, so
            // each column falls back to its default.
            return SolvaDorRuntimeContext.Opciones;
        }
        catch (System.Exception)
        {
            // Sin opciones la línea se pinta con el valor de siempre.
            return null;
        }
    }

    /// <summary>
    /// Coste y margen solo se muestran en documentos de venta que no son facturas
    /// ni de TPV.
    /// </summary>
    private bool EsVentaConMargen =>
        !ContextoEsProveedor && !EsFacturaDeCualquierTipo && !EsTpv;

    /// <summary>
    /// La columna de comisión se ve salvo que la empresa la oculte.
    /// </summary>
    public bool MostrarComisionLinea =>
        OpcionesDeLaEmpresa()?.OcultarComisionDocumentos != true;

    public bool MostrarCosteLinea =>
        EsVentaConMargen && (OpcionesDeLaEmpresa()?.MostrarCosteDocumentos ?? false);

    public bool MostrarMargenLinea =>
        EsVentaConMargen && (OpcionesDeLaEmpresa()?.MostrarMargenDocumentos ?? false);

    private void RellenarCosteYMargen(IReadOnlyList<DocumentoLinea> lineas)
    {
        // Sin ninguno de los dos no se mira el artículo: no hay nada que rellenar.
        if (!MostrarCosteLinea && !MostrarMargenLinea)
        {
            return;
        }

        var costes = _repository.ObtenerCostesActualesArticulos(lineas.Select(l => l.CodArticulo));
        bool margenConComision = OpcionesDeLaEmpresa()?.MargenConComision ?? false;

        foreach (var linea in lineas)
        {
            string codArticulo = linea.CodArticulo?.Trim() ?? string.Empty;
            // Lines with no article or no known cost keep empty cost and margin.
            if (codArticulo.Length == 0 || !costes.TryGetValue(codArticulo, out decimal coste))
            {
                // Artículo sin coste conocido: la línea se queda sin coste y sin margen.
                continue;
            }

            linea.CosteVisible = coste.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
            // Cost is unit cost times quantity. Whether commission is taken off the margin is a
            // company option. A null margin is shown as empty.
            decimal? margen = SolvaDor.Shared.Documentos.ReglasComisionYMargen.MargenSobreLaVenta(
                ParseDecimalLinea(linea.BaseImponible), coste * ParseDecimalLinea(linea.Cantidad),
                ParseDecimalLinea(linea.ImporteComision), margenConComision);
            linea.MargenVisible = margen is not null
                ? margen.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)
                : string.Empty;
        }
    }

    private void RenumerarLineasEnMemoria()
    {
        for (int i = 0; i < Lineas.Count; i++)
        {
            Lineas[i].NumLinea = i + 1;
        }
    }

    private void CargarLineas(DocumentoCabecera cabecera)
    {
        Lineas.Clear();
        var lineas = _repository.ObtenerLineas(Config, cabecera).ToList();
        // Cost and margin are filled before the lines enter the collection, so the grid never
        // shows them blank first.
        RellenarCosteYMargen(lineas);
        foreach (var linea in lineas)
        {
            Lineas.Add(linea);
        }

        // Lines are renumbered 1..n after loading, whatever numbers were stored.
        RecalcularNumerosLinea();
        LineaSeleccionada = Lineas.FirstOrDefault();
        RecalcularTotalDocumentoBruto();
        OnPropertyChanged(nameof(Lineas));
        OnPropertyChanged(nameof(LineaSeleccionada));
        ActualizarEstadoServidoVisual(cabecera);

        RefrescarVisibilidadAccionesDocumento();
        CargarLineasOrigenFactura(cabecera);
    }

    /// <summary>
    /// Factura de cualquier clase, por la configuración o por el tipo que se ve en pantalla.
    /// </summary>
    private bool EsFacturaDeCualquierTipo => Config.EsFactura || ContextoTipoDocumentoVisual.Contains("factura");

    /// <summary>
    /// Albarán de cliente o de proveedor que no sea factura, por el contexto o por la
    /// configuración.
    /// </summary>
    private bool EsAlbaranDeCualquierTipo => !EsFacturaDeCualquierTipo
        && (ContextoEsAlbaran || Config.TipoDocumento == TipoDocumento.AlbaranCliente || Config.TipoDocumento == TipoDocumento.AlbaranProveedor);

    /// <summary>
    /// A customer or supplier order configuration counts as an order only when the screen is not
    /// showing it as a quote.
    /// </summary>
    private bool EsPedidoDeCualquierTipo => !EsFacturaDeCualquierTipo && !EsAlbaranDeCualquierTipo
        && (ContextoEsPedido
            || ((Config.TipoDocumento == TipoDocumento.PedidoCliente || Config.TipoDocumento == TipoDocumento.PedidoProveedor)
                && !ContextoEsPresupuesto));

    public bool MostrarBotonRelaciones =>
        EsFacturaDeCualquierTipo
        || EsAlbaranDeCualquierTipo
        || EsPedidoDeCualquierTipo;

    /// <summary>
    /// Attachments show only for supplier documents: orders, delivery notes, invoices or quotes.
    /// </summary>
    public bool MostrarBotonAdjuntos =>
        ContextoEsProveedor
        && (MostrarBotonRelaciones || ContextoEsPresupuesto);

    public bool MostrarOrigenFactura
        => EsFacturaDeCualquierTipo && LineasOrigenFactura.Count > 0;

    private string _avisoOrigenFactura = string.Empty;
    public string AvisoOrigenFactura
    {
        get => _avisoOrigenFactura;
        private set
        {
            // Both the text and its visibility are raised together, so the notice appears and
            // disappears with its text.
            if (_avisoOrigenFactura != value)
            {
                _avisoOrigenFactura = value;
                OnPropertyChanged(nameof(AvisoOrigenFactura));
                OnPropertyChanged(nameof(MostrarAvisoOrigenFactura));
            }
        }
    }

    /// <summary>
    /// The notice shows only on an invoice with no lines and no source lines, and only when there
    /// is text to show.
    /// </summary>
    public bool MostrarAvisoOrigenFactura
        => EsFacturaDeCualquierTipo && Lineas.Count == 0 && LineasOrigenFactura.Count == 0 && !string.IsNullOrEmpty(AvisoOrigenFactura);
}
