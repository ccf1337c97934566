using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Shared.I18n;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    /// <summary>
    /// Replica la lógica de borrado de Compas (<c>SubModCompF</c>): un pedido ya servido no se puede borrar (habría que deshacer antes su(s) albarán(es)),
    /// y lo mismo con una factura emitida. Devuelve el motivo en <paramref name="mensaje"/> si no se puede.
    /// </summary>
    public bool PuedeEliminarDocumentoActual(out string mensaje)
    {
        mensaje = string.Empty;

        if (_cabeceraActual == null)
        {
            mensaje = "No hay ningún documento cargado para eliminar.";
            return false;
        }

        if (EditandoLineaPendiente)
        {
            mensaje = "Acepta o cancela la línea pendiente antes de eliminar el documento.";
            return false;
        }

        // Factura: no se borra así, se rectifica con factura negativa.
        if (TextoDocumentoActualContiene("fact"))
        {
            mensaje = "No se puede eliminar una factura emitida. Si hay que corregirla o anularla, usa \"Rectificar factura\".";
            return false;
        }

        if (Config.BloquearSiFacturado && DocumentoRealmenteFacturado())
        {
            mensaje = "No se puede eliminar el documento porque consta como facturado. Primero habrá que deshacer la factura.";
            return false;
        }

        // Pedido ya servido (parcial o total): Compas lo impide hasta que se deshaga el albarán.
        if (EsPedidoCliente && Lineas.Any(l => ParseDecimalLinea(l.CantidadServida) > 0m))
        {
            bool totalmente = Lineas.All(l => ParseDecimalLinea(l.CantidadServida) >= ParseDecimalLinea(l.Cantidad));
            mensaje = totalmente
                ? "No se puede eliminar: este pedido ya está totalmente servido. Deshaz primero el albarán correspondiente (Retroceder a Pedido)."
                : "No se puede eliminar: este pedido está parcialmente servido. Deshaz primero el/los albarán(es) correspondiente(s) (Retroceder a Pedido).";
            return false;
        }

        return true;
    }

    public event EventHandler? DocumentoEliminadoConExito;
    public event EventHandler? DocumentoNuevoPreparado;

    public void EliminarDocumentoActual()
    {
        if (!PuedeEliminarDocumentoActual(out var mensajeBloqueo))
        {
            ArticuloAviso = mensajeBloqueo;
            ArticuloAvisoColor = "#C00000";
            return;
        }

        try
        {
            var lineasOriginales = Lineas.ToList();
            var mensaje = _repository.EliminarDocumento(Config, _cabeceraActual!, lineasOriginales);
            EditandoLineaPendiente = false;
            _lineaPendienteEsNueva = false;
            _numLineaPendienteOriginal = 0;
            IsEnEdicion = false;
            RefrescarRegistros();
            LimpiarPantalla();
            ArticuloAviso = mensaje;
            ArticuloAvisoColor = "#008000";
            OnPropertyChanged(nameof(IsEnEdicion));
            OnPropertyChanged(nameof(DetalleSoloLectura));
            AvisarDeLosRecuadrosSinSitio();
            OnPropertyChanged(nameof(Lineas));
            // Dejar lista para otro pedido en blanco (como Fichero > Generar Pedido de Cliente en Compas), sin volver a la lista.
            DocumentoEliminadoConExito?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            var mensajeError = CrearMensajeErrorDocumento(ex);
            ArticuloAviso = $"Error eliminando documento: {mensajeError}";
            ArticuloAvisoColor = "#C00000";
        }
    }

    private bool TextoDocumentoActualContiene(string texto)
    {
        var bruto = string.Join(" ",
            Config.TipoDocumento.ToString(),
            TituloVentana ?? string.Empty,
            EtiquetaNumero ?? string.Empty,
            TextoTipoDocumento ?? string.Empty,
            Config.TablaCabecera ?? string.Empty,
            Config.TablaLineas ?? string.Empty);

        var normalizado = bruto
            .ToLowerInvariant()
            .Replace("á", "a")
            .Replace("é", "e")
            .Replace("í", "i")
            .Replace("ó", "o")
            .Replace("ú", "u");

        return normalizado.Contains((texto ?? string.Empty).ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
    }

    protected override void RefrescarRegistros()
    {
        CargarRegistros(_codClienteInicial == null
            ? _repository.ObtenerCabeceras(Config)
            : _repository.ObtenerCabecerasDeCliente(Config, _codClienteInicial));
    }

    /// <summary>
    /// Cuál sería el Nº de pedido que se cogería al pasar el presupuesto actual a pedido
    /// (mismo cálculo que usa <see cref="ConvertirPresupuestoActualAPedido"/>). 0 si no se puede calcular.
    /// </summary>
    public int ObtenerSiguienteNumeroPedidoParaPresupuestoActual()
    {
        if (_cabeceraActual is null)
        {
            return 0;
        }

        try
        {
            return _repository.ObtenerSiguienteNumeroPedidoParaPresupuesto(Config, Seccion);
        }
        catch
        {
            return 0;
        }
    }

    public int ConvertirPresupuestoActualAPedido()
    {
        if (!EsPresupuestoCliente || _cabeceraActual is null)
        {
            ArticuloAviso = "Solo se puede pasar a pedido desde un presupuesto cargado.";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        if (Lineas.Count == 0)
        {
            ArticuloAviso = "No se puede pasar a pedido un presupuesto sin líneas.";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        try
        {
            var mensaje = _repository.ConvertirPresupuestoAPedido(Config, _cabeceraActual, Lineas.ToList());
            int numeroPedidoNuevo = _cabeceraActual.Numero;

            NumeroDocumento = numeroPedidoNuevo.ToString(CultureInfo.InvariantCulture);

            ArticuloAviso = mensaje;
            ArticuloAvisoColor = "#008000";

            RefrescarRegistros();

            // RefrescarRegistros vuelve a cargar la lista y cambia el documento actual: el número
            // del pedido es el que se ha guardado antes.
            return numeroPedidoNuevo;
        }
        catch (DocumentoBloqueadoException ex)
        {
            ArticuloAviso = ex.Message;
            ArticuloAvisoColor = "#C00000";
            return 0;
        }
        catch (Exception ex)
        {
            ArticuloAviso = $"Error pasando presupuesto a pedido: {CrearMensajeErrorDocumento(ex)}";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }
    }

    /// <summary>
    /// Cuál sería el Nº de albarán que se cogería al aceptar el pedido actual
    /// (mismo cálculo que usa <see cref="ConfirmarAceptacionPedido"/>). 0 si no se puede calcular.
    /// </summary>
    public int ObtenerSiguienteNumeroAlbaranParaPedidoActual()
    {
        if (_cabeceraActual is null)
        {
            return 0;
        }

        try
        {
            return _repository.ObtenerSiguienteNumeroAlbaranParaPedido(Config, Seccion);
        }
        catch
        {
            return 0;
        }
    }

    public int ConfirmarAceptacionPedido(IReadOnlyList<AceptarPedidoLineaViewModel> lineasAceptadas)
    {
        if (!EsPedidoCliente || _cabeceraActual is null)
        {
            ArticuloAviso = "Solo se puede aceptar un pedido desde la ventana de pedidos.";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        var totalAceptado = lineasAceptadas.Sum(l => l.AServirDecimal);
        if (totalAceptado <= 0)
        {
            ArticuloAviso = "No hay ninguna cantidad a servir.";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        try
        {
            // Construimos copias de la línea del pedido con la cantidad "a servir" como NUEVA cantidad,
            // que es lo que la rutina CreaAlbaraCliLin necesita para crear la línea del albarán.
            var lineasParaAlbaran = lineasAceptadas
                .Where(l => l.AServirDecimal > 0)
                .Select(l => new DocumentoLinea
                {
                    CodCliente = l.LineaOriginal.CodCliente,
                    NumDocumento = l.LineaOriginal.NumDocumento,
                    NumLinea = l.LineaOriginal.NumLinea,
                    OriginalNumLinea = l.LineaOriginal.OriginalNumLinea > 0 ? l.LineaOriginal.OriginalNumLinea : l.LineaOriginal.NumLinea,
                    LineaNeta = l.LineaOriginal.LineaNeta,
                    Seccion = l.LineaOriginal.Seccion,
                    CodAlmacen = l.LineaOriginal.CodAlmacen,
                    CodArticulo = l.LineaOriginal.CodArticulo,
                    Descripcion = l.LineaOriginal.Descripcion,
                    Cantidad = l.AServir,
                    CantidadServida = l.LineaOriginal.CantidadServida,
                    Precio = l.LineaOriginal.Precio,
                    NumPedido = NumeroDocumento,
                    Comision = l.LineaOriginal.Comision,
                    CodDescuento = l.LineaOriginal.CodDescuento,
                    Descuento1 = l.LineaOriginal.Descuento1,
                    Descuento2 = l.LineaOriginal.Descuento2,
                    Descuento3 = l.LineaOriginal.Descuento3,
                    CodIVA = l.LineaOriginal.CodIVA,
                    Iva = l.LineaOriginal.Iva,
                    Recargo = l.LineaOriginal.Recargo,
                    Total = l.LineaOriginal.Cantidad,
                    PrecioCosteMedio = l.LineaOriginal.PrecioCosteMedio,
                    CodEstado = l.LineaOriginal.CodEstado,
                    CodTalla = l.LineaOriginal.CodTalla,
                    CodColor = l.LineaOriginal.CodColor
                })
                .ToList();

            var numeroAlbaran = _repository.CrearAlbaranClienteDesdePedido(
                _cabeceraActual,
                lineasParaAlbaran,
                ContextoEsProveedor);

            // Refrescar la lista del pedido para reflejar la cantidad servida actualizada.
            CargarLineas(_cabeceraActual);

            ArticuloAviso = $"Albarán {numeroAlbaran} generado correctamente desde el pedido {NumeroDocumento}. Cantidad total servida: {totalAceptado:0.####}.";
            ArticuloAvisoColor = "#008000";

            return numeroAlbaran;
        }
        catch (DocumentoBloqueadoException ex)
        {
            ArticuloAviso = ex.Message;
            ArticuloAvisoColor = "#C00000";
            return 0;
        }
        catch (Exception ex)
        {
            ArticuloAviso = $"Error generando albarán desde pedido: {CrearMensajeErrorDocumento(ex)}";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }
    }

    /// <summary>
    /// Cuál sería el Nº de factura (que llamamos N_Factura/Factura en Compas) que se cogería al pasar el albarán actual a factura
    /// (mismo cálculo que usa <see cref="FacturarAlbaranActualAsync()"/>). 0 si no se puede calcular.
    /// </summary>
    public int ObtenerSiguienteNumeroFacturaParaAlbaranActual()
    {
        if (_cabeceraActual is null)
        {
            return 0;
        }

        try
        {
            return _repository.ObtenerSiguienteNumeroFacturaParaAlbaran(Config, Seccion);
        }
        catch
        {
            return 0;
        }
    }

    public Task<int> FacturarAlbaranActualAsync()
    {
        return FacturarAlbaranActualAsync(0, FechaDeLaFacturaDeCliente.LaDeHoy().ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), Seccion);
    }

    public Task<int> FacturarAlbaranActualAsync(int numeroFacturaElegido, string fechaFacturaElegida, string seccionFacturaElegida)
    {
        return FacturarAlbaranActualAsync(numeroFacturaElegido, fechaFacturaElegida, seccionFacturaElegida, string.Empty);
    }
    /// <summary>
    /// Crea la factura desde el albarán. En proveedores, además, guarda el
    /// número de factura del PROVEEDOR (el de su papel) en la parte CC: esa es la clave
    /// útil para buscar. Al Libro de facturas todavía no salía porque solo se sacan las
    /// que llevan el campo de contabilidad: ese punto se decide aparte y aquí solo se
    /// guarda el dato.
    /// </summary>
    public async Task<int> FacturarAlbaranActualAsync( //////////// Versión ampliada para poder indicar el número, la fecha y la sección de la factura desde el álbaran. Es la misma lógica que la anterior pero pasando también el número, la fecha y la sección elegidos. ///
        int numeroFacturaElegido,
        string fechaFacturaElegida,
        string seccionFacturaElegida,
        string numeroFacturaProveedor)
    {
        if (!EsAlbaranCliente || _cabeceraActual is null)
        {
            ArticuloAviso = "Solo se puede facturar desde un albarán cargado.";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        if (DocumentoRealmenteFacturado())
        {
            string mensaje = string.IsNullOrWhiteSpace(NumFactura)
                ? "Este albarán ya está facturado."
                : "Este albarán ya está facturado. Factura: " + NumFactura + ".";
            ArticuloAviso = mensaje;
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        if (Lineas.Count == 0)
        {
            ArticuloAviso = "No se puede facturar un albarán sin líneas.";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        try
        {
            int numeroAlbaran = _cabeceraActual.Numero;
            ////////////// Compas pone la fecha de la factura a la de HOY y no deja cambiarla. /// //////////

            DateTime fechaFactura = ContextoEsProveedor ? (DateTime.TryParse(fechaFacturaElegida, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsedFecha) ? parsedFecha : DateTime.Today) : FechaDeLaFacturaDeCliente.LaDeHoy();
            string seccionFactura = string.IsNullOrWhiteSpace(seccionFacturaElegida) ? Seccion : seccionFacturaElegida.Trim();
            int numeroFactura = numeroFacturaElegido > 0
                ? numeroFacturaElegido
                : _repository.ObtenerSiguienteNumeroFacturaParaAlbaran(Config, seccionFactura);
            numeroFactura = _repository.CrearFacturaClienteDesdeAlbaran(
                Config,
                _cabeceraActual,
                Lineas.ToList(),
                numeroFactura,
                fechaFactura,
                seccionFactura,
                numeroLoPoneElPrograma: numeroFacturaElegido <= 0); ///////// Si he elegido un número (aceptando una sugerencia de origen externo), no toco el contador: así no se "gasta" ni un número de más si después salta la alerta de duplicado.

            NumFactura = numeroFactura.ToString(CultureInfo.InvariantCulture);
            FechaFactura = fechaFactura.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            Seccion = seccionFactura;
            _cabeceraActual.NumFactura = NumFactura;
            _cabeceraActual.FechaFactura = FechaFactura;
            ArticuloAviso = $"Se ha generado la factura {numeroFactura} desde el albarán {numeroAlbaran}.";
            ArticuloAvisoColor = "#008000";

            ////////////// RECIBOS AL FACTURAR, en cuanto la factura consta
            ////////////// como facturada; el detalle va a TB_ERRORES en cada caso. ///
            string notaGeneracionRecibos;
            if (ContextoEsProveedor)
            {
                notaGeneracionRecibos = await _generacionRecibosService.GenerarRecibosFacturaProveedorAsync(
                    _cabeceraActual.CodCliente, seccionFactura, NumFactura);
            }
            else
            {
                notaGeneracionRecibos = await _generacionRecibosService.GenerarRecibosFacturaClienteAsync(
                    _cabeceraActual.CodCliente, seccionFactura, NumFactura);
            }
            if (notaGeneracionRecibos is not null)
            {
                ArticuloAviso = ArticuloAviso + " " + notaGeneracionRecibos;
                ArticuloAvisoColor = "#DC2626";
            }

            // Guardar el número de factura del proveedor (el del papel). //
            // Es lo "útil" para buscar: no lo de contabilidad.
            if (ContextoEsProveedor && !string.IsNullOrWhiteSpace(numeroFacturaProveedor))
            {
                _repository.EstablecerNumFacturaProveedor(
                    _cabeceraActual.CodCliente,
                    numeroFactura,
                    seccionFactura,
                    numeroFacturaProveedor.Trim());
            }

            // Compas deja visible de inmediato el cajón "Acciones del documento"
            // (Albarán/Facturar) al crear una factura desde albarán; igual que al
            // pasar presupuesto a pedido, no basta con avisar en pantalla.
            RefrescarVisibilidadAccionesDocumento();

            return numeroFactura;
        }
        catch (Exception ex)
        {
            ArticuloAviso = $"Error facturando albarán: {CrearMensajeErrorDocumento(ex)}";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }
    }

    ////////////// "Cobrar y facturar" del TPV (decidido con el usuario, no es la caja registradora): ///
    ////////////// el TPV solo termina una venta cobrada o facturada, así que se da los dos pasos seguidos.

    ////////////// Qué impide el cobro/factura desde el TPV (lista vacía = se puede seguir). ///
    public List<string> ProblemasParaCobrarTpv()
    {
        if (_cabeceraActual is null || _cabeceraActual.Numero <= 0)
        {
            return new List<string> { "No hay ninguna venta cargada." };
        }

        if (!EsTpv)
        {
            return new List<string> { "Esto solo vale para el TPV." };
        }

        return new List<string>
        {
            "Esta es la edición gratuita de DorneMex, que no emite facturas de venta "
            + "(ni tickets). Puedes hacer presupuestos, pedidos y albaranes, y "
            + "registrar las facturas de tus proveedores. Para facturar, instala la edición completa."
        };
    }

    ////////////// Cobrar y facturar el ticket de caja. Devuelve el nº de factura, o 0 si falló. ///
    public async Task<int> CobrarYFacturarTpvAsync(string codCuentaCobro)
    {
        if (!EsTpv || _cabeceraActual is null)
        {
            ArticuloAviso = "Esto solo vale para el TPV.";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }

        try
        {
            // La cobramos en metálico en la cuenta de caja: lo de sentarse luego en caja.
            _cabeceraActual.CodTipoPago = "C";
            _cabeceraActual.CodCuentaBancaria = (codCuentaCobro ?? "").Trim();
            _repository.GuardarCabecera(Config, _cabeceraActual, false);
        }
        catch (Exception ex)
        {
            ArticuloAviso = $"No se ha podido guardar la forma de cobro de la venta: {CrearMensajeErrorDocumento(ex)}";
            ArticuloAvisoColor = "#C00000";
            return 0;
        }
        // Y ahora la factura, con su número al paso del contador y todo lo demás.
        return await FacturarAlbaranActualAsync();
    }

    ////////////// Total que "lleva": base imponible más la COLUMNA de cada impuesto (cuota sobre repercutir), ///
    ////////////// que es la suma de las cuotas de todas las líneas. En Compas el resultado de hecho lo da ///
    ////////////// LIBFACT1.DLL por COM; aquí la propia suma de columnas (con el IRPF descontado), para no ///
    ////////////// depender de ninguna DLL. El vendedor de caja ve justo esto del ticket, que era lo pedido. ///
    public decimal TotalDocumentoConImpuestos
    {
        get
        {
            if (EsFacturaDeCualquierTipo && _cabeceraActual is not null)
            {
                decimal bases = _cabeceraActual.BaseImponible1 + _cabeceraActual.BaseImponible2 + _cabeceraActual.BaseImponible3;
                decimal cuotasIva = _cabeceraActual.TIva1 + _cabeceraActual.TIva2 + _cabeceraActual.TIva3;
                return bases + cuotasIva - _cabeceraActual.TotalIrpf;
            }
            return CalcularTotalesConIvaLineas(PorcentajeIrpfDelTercero()).Total;
        }
    }

    ////////////// Es la venta de mostrador: con cliente varios, construir con el nº y el cliente VARIOS es ///
    ////////////// lo mismo que meter la factura en caja. Entonces no se trata como venta aparte: ni marcar, ///
    ////////////// ni pasar-metros, ni guía, ni verifactu. Se cuela con el "Meter en caja" como antes. ///
    public bool EsVentaDeMostrador => !string.IsNullOrEmpty(CodClienteTpvConfigurado)
        && string.Equals(CodClienteTpvConfigurado, (CodCliente ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El aviso del documento: de dónde viene. Solo se muestra en albaranes y facturas de cliente con cliente:
    ///  - en el TPV, si el cliente no es el de mostrador, se avisa de que la venta no se creó allí;
    ///  - fuera del TPV, una venta al cliente de mostrador se marca como venta de caja (o ticket, si es factura);
    ///  - en el resto de casos no se muestra nada.
    /// </summary>
    public bool MostrarOrigenDocumento => TextoOrigenDocumento.Length > 0;

    public string TextoOrigenDocumento
    {
        get
        {
            if (!EsAlbaranCliente && !EsFacturaCliente)
            {
                return "";
            }
            if (string.IsNullOrWhiteSpace(CodCliente))
            {
                return "";
            }
            if (EsTpv)
            {
                // Una venta que no es del cliente de mostrador no se creó en el TPV: se avisa.
                return EsVentaDeMostrador
                    ? ""
                    : SolvaDor.Shared.I18n.LanguageService.T("Docs.Origen.NoEsDeLaCaja", "OJO: esta venta no se creó aquí");
            }
            if (EsVentaDeMostrador)
            {
                return EsFacturaCliente
                    ? SolvaDor.Shared.I18n.LanguageService.T("Docs.Origen.EsTicket", "Ticket de caja")
                    : SolvaDor.Shared.I18n.LanguageService.T("Docs.Origen.EsDeLaCaja", "Venta de caja (TPV)");
            }
            return "";
        }
    }

    /// <summary>Color del aviso de origen: ámbar en el TPV (aviso de mal uso), azul en un documento normal.</summary>
    public string ColorOrigenDocumento => EsTpv ? "#B45309" : "#1D4ED8";

    //////////////////// El textblock del origen se avisa con esto. ///
    ////////////// Por qué solo los clientes de mostrador: COMPAS deja meter aquí cualquier venta de ///
    ////////////// cliente (el "Meter en caja"); si no se avisara, nadie se enteraría de que su venta ///
    ////////////// no está en la caja real. Para el resto no se dice nada a posta (todo se puede borrar).
    public static string CodClienteTpvConfigurado
    {
        get
        {
            try
            {
                return (SolvaDorRuntimeContext.Opciones.CodCliVarios ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }
    }

    public static (string Efectivo, string Tarjeta) CuentasTpvConfiguradas
    {
        get
        {
            try
            {
                return ((SolvaDorRuntimeContext.Opciones.CuentaTpvEfectivo ?? "").Trim(),
                    (SolvaDorRuntimeContext.Opciones.CuentaTpvTarjeta ?? "").Trim());
            }
            catch
            {
                return ("", "");
            }
        }
    }

    ////////////// El pago a cuenta de Compas (SINCAJA): un asiento APARTE en DIARIO de pagos y cobros, ///
    ////////////// el del cliente/proveedor contra la caja o el banco elegido. ///
    ////////////// TB_Asientos lleva un único importe por apunte, así que va como apuntes separados. //
    public async Task<bool> ConfirmarPagoACuentaAsync(string codCuentaContrapartida, DateTime fechaAsiento)
    {
        if (_cabeceraActual is null || _cabeceraActual.Numero <= 0)
        {
            ArticuloAviso = "Guarda antes el documento para poder poner un pago a cuenta.";
            ArticuloAvisoColor = "#C00000";
            return false;
        }

        if (!decimal.TryParse(ACuenta, NumberStyles.Number, CultureInfo.CurrentCulture, out var importe) || importe <= 0m)
        {
            ArticuloAviso = "Indica primero el importe del pago a cuenta (mayor que 0).";
            ArticuloAvisoColor = "#C00000";
            return false;
        }

        if (string.IsNullOrWhiteSpace(codCuentaContrapartida))
        {
            ArticuloAviso = "Indica la cuenta contable de contrapartida (Caja/Banco).";
            ArticuloAvisoColor = "#C00000";
            return false;
        }

        try
        {
            var repoAsiento = new AccessAsientoRepository();
            string seccion = string.IsNullOrWhiteSpace(_cabeceraActual.Seccion) ? "0" : _cabeceraActual.Seccion.Trim();

            ////////////// Si el documento YA tenía un pago a cuenta grabado y se vuelve a confirmar, el asiento
            ////////////// anterior se BORRA antes de crear el nuevo: si no, cada cambio dejaba dos asientos
            ////////////// con el mismo concepto. La búsqueda sigue la misma clave de siempre. ///
            if (!string.IsNullOrWhiteSpace(AsientoAC)
                && int.TryParse(AsientoAC, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asientoAnterior)
                && DateTime.TryParseExact(FechaAC, "dd/MM/yyyy", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var fechaAnterior))
            {
                try
                {
                    repoAsiento.EliminarAsiento(new AsientoCabecera
                    {
                        FechaAsiento = fechaAnterior,
                        Asiento = asientoAnterior,
                        Seccion = seccion
                    });
                }
                catch
                {
                    // Si ya no está, seguimos y se crea el pago a cuenta igual.
                }
            }

            int numeroAsiento = repoAsiento.ObtenerSiguienteNumeroAsiento(seccion);
            string concepto = ContextoEsProveedor
                ? $"A Cuenta Proveedor Nº {_cabeceraActual.Numero} De {NombreCliente}"
                : $"A Cuenta Cliente Nº {_cabeceraActual.Numero} De {NombreCliente}";
            var cabecera = new AsientoCabecera
            {
                FechaAsiento = fechaAsiento,
                Asiento = numeroAsiento,
                Seccion = seccion
            };
            string divisa = string.IsNullOrWhiteSpace(CodMoneda) ? "EUR" : CodMoneda;
            var apuntes = ContextoEsProveedor
                ? new List<ApunteLinea>
                {
                    new ApunteLinea
                    {
                        CodCuenta = CodCliente,
                        Descripcion = concepto,
                        CantidadD = importe,
                        CantidadH = 0m,
                        Divisa = divisa
                    },
                    new ApunteLinea
                    {
                        CodCuenta = codCuentaContrapartida,
                        Descripcion = concepto,
                        CantidadD = 0m,
                        CantidadH = importe,
                        Divisa = divisa
                    }
                }
                : new List<ApunteLinea>
                {
                    new ApunteLinea
                    {
                        CodCuenta = codCuentaContrapartida,
                        Descripcion = concepto,
                        CantidadD = importe,
                        CantidadH = 0m,
                        Divisa = divisa
                    },
                    new ApunteLinea
                    {
                        CodCuenta = CodCliente,
                        Descripcion = concepto,
                        CantidadD = 0m,
                        CantidadH = importe,
                        Divisa = divisa
                    }
                };
            repoAsiento.GuardarAsiento(cabecera, apuntes, true);

            ACuenta = importe.ToString(CultureInfo.CurrentCulture);
            AsientoAC = numeroAsiento.ToString(CultureInfo.InvariantCulture);
            FechaAC = fechaAsiento.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            _cabeceraActual.ACuenta = ACuenta;
            _cabeceraActual.AsientoAC = AsientoAC;
            _cabeceraActual.FechaAC = FechaAC;

            await Task.Run(() => _repository.ActualizarPagoACuentaCabecera(Config, _cabeceraActual, ACuenta, AsientoAC, FechaAC));

            ArticuloAviso = $"Pago a cuenta de {importe:N2} registrado. Asiento nº {numeroAsiento} de fecha {FechaAC}.";
            ArticuloAvisoColor = "#008000";
            return true;
        }
        catch (Exception ex)
        {
            ArticuloAviso = $"No se ha podido generar el asiento del pago a cuenta: {CrearMensajeErrorDocumento(ex)}";
            ArticuloAvisoColor = "#C00000";
            return false;
        }
    }

    public RentabilidadDocumentoResumen CalcularRentabilidad()
    {
        var resumen = new RentabilidadDocumentoResumen();
        var costeActualPorArticulo = _repository.ObtenerCostesActualesArticulos(
            Lineas.Select(l => l.CodArticulo));

        decimal totalNetas = 0m;
        decimal totalNoNetas = 0m;
        decimal comision = 0m;
        decimal coste = 0m;

        foreach (var linea in Lineas)
        {
            decimal cantidad = ParseDecimalLinea(linea.Cantidad);
            decimal importeBruto = ParseDecimalLinea(linea.ImporteBruto);

            if (linea.LineaNeta)
            {
                totalNetas += importeBruto;
            }
            else
            {
                totalNoNetas += importeBruto;
            }

            comision += ParseDecimalLinea(linea.ImporteComision);

            string codArticulo = (linea.CodArticulo ?? string.Empty).Trim();
            decimal costeUnitario = !string.IsNullOrWhiteSpace(codArticulo)
                && costeActualPorArticulo.TryGetValue(codArticulo, out var costeEncontrado)
                    ? costeEncontrado
                    : 0m;
            coste += costeUnitario * cantidad;
        }

        resumen.TotalLineasNetas = RedondearRentabilidad(totalNetas);
        resumen.TotalLineasNoNetas = RedondearRentabilidad(totalNoNetas);
        resumen.Coste = RedondearRentabilidad(coste);
        resumen.PvBruto = RedondearRentabilidad(totalNetas + totalNoNetas);
        resumen.PorcentajeDtoComercial = ParseDecimalLinea(DescuentoComercial);
        resumen.PorcentajeDtoPP = ParseDecimalLinea(DescuentoPP);

        decimal baseParaDtoPp = totalNoNetas - (totalNoNetas * resumen.PorcentajeDtoComercial / 100m);
        resumen.ImporteDtoComercial = RedondearRentabilidad(totalNoNetas - baseParaDtoPp);
        resumen.ImporteDtoPP = RedondearRentabilidad(baseParaDtoPp * resumen.PorcentajeDtoPP / 100m);
        resumen.SubTotal = RedondearRentabilidad(resumen.PvBruto - resumen.ImporteDtoComercial - resumen.ImporteDtoPP);
        resumen.BaseImponible = resumen.SubTotal;
        resumen.TotalComision = RedondearRentabilidad(comision);
        resumen.PorcentajeComisionEfectivo = resumen.BaseImponible != 0m
            ? RedondearRentabilidad(resumen.TotalComision / resumen.BaseImponible * 100m)
            : 0m;

        resumen.TotalVentaNeto = RedondearRentabilidad(resumen.BaseImponible - resumen.TotalComision);
        // Composición del margen única con EditarDocumentoViewModel.CalcularRentabilidad (compatibilidad Compas):
        // PROTEGE las líneas netas (no van al coste Compas) y usa la misma base.
        resumen.PorcentajeRentabilidad = SolvaDor.Shared.Documentos.ReglasComisionYMargen.MargenSobreLaVenta(
            resumen.BaseImponible, resumen.Coste, resumen.TotalComision, true) ?? 0m;

        return resumen;
    }

    private static decimal RedondearRentabilidad(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    private void ActualizarEstadoServidoVisual(DocumentoCabecera registro)
    {
        var hayServidoDesdeCabecera = registro.Servido;

        var lineasConCantidad = Lineas.Where(l => ParseDecimalLinea(l.Cantidad) > 0m).ToList();
        var servidoPorLineas = lineasConCantidad.Count > 0
            && lineasConCantidad.All(l => ParseDecimalLinea(l.CantidadServida) >= ParseDecimalLinea(l.Cantidad));

        DocumentoServido = hayServidoDesdeCabecera || servidoPorLineas;
    }
}
