using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Cartera.Services;

/// <summary>
/// Genera automáticamente los recibos de Cartera cuando se da de alta una factura
/// (Ventas o Compras): calcula los vencimientos según el "tipo de pago" de la
/// factura (<c>CodTipoPago</c>), los días de pago del propio tercero
/// (<c>Dia1Pago</c>/<c>Dia2Pago</c>) y sus vacaciones
/// (<c>FechaInicioVac</c>/<c>FechaFinVac</c>), reparte el TOTAL entre los recibos
/// (con el ajuste de céntimos en el primero) y graba los recibos.
///
/// Si el tipo de pago de la factura es Contado, además contabiliza cada recibo
/// generado creando su asiento contra la cuenta banco que traiga la factura.
/// </summary>
public sealed class GeneracionRecibosAlFacturarService
{
    private readonly AccessTipoPagoRepository _tipoPagoRepository = new();
    private readonly AccessReciboRepository _reciboRepository = new();
    private readonly AccessAsientoRepository _asientoRepository = new();

    /// <summary>
    /// Si está asignado y la sesión tiene activado
    /// <c>RevisarVencimientosAlFacturar</c>, recibe el número de factura y los
    /// recibos calculados antes de grabarlos. Si lo que retorna no está vacío,
    /// sustituye a la lista calculada.
    /// </summary>
    public Func<string, List<ReciboDocumento>, System.Threading.Tasks.Task<List<ReciboDocumento>>>? RevisorVencimientosAsync { get; set; }

    /// <summary>Genera los recibos de una factura de cliente. Devuelve <c>null</c> si todo
    /// fue bien o, si algo no se pudo generar, el mensaje de aviso.</summary>
    public async System.Threading.Tasks.Task<string?> GenerarRecibosFacturaClienteAsync(string codCliente, string? seccion, string numFactura)
    {
        var aviso = await GenerarRecibosAsync(esCliente: true, codTercero: codCliente, seccion: seccion, numFactura: numFactura);
        IncidenciaHelper.Registrar(aviso);

        return aviso;
    }

    /// <summary>Genera los recibos de una factura de proveedor. Misma devolución que
    /// <see cref="GenerarRecibosFacturaClienteAsync"/>.</summary>
    public async System.Threading.Tasks.Task<string?> GenerarRecibosFacturaProveedorAsync(string codProveedor, string? seccion, string numFactura)
    {
        var aviso = await GenerarRecibosAsync(esCliente: false, codTercero: codProveedor, seccion: seccion, numFactura: numFactura);
        IncidenciaHelper.Registrar(aviso);

        return aviso;
    }

    private async System.Threading.Tasks.Task<string?> GenerarRecibosAsync(bool esCliente, string codTercero, string? seccion, string numFactura)
    {
        // Without a party or an invoice number there is nothing to look up, and this is treated as
        // success with no warning.
        if (string.IsNullOrWhiteSpace(codTercero) || string.IsNullOrWhiteSpace(numFactura))
        {
            return null;
        }

        // An empty section is read and saved as "0".
        var seccionUsar = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
        var codCampo = esCliente ? "CodCliente" : "CodProveedor";
        var etiquetaTercero = esCliente ? "Clientes" : "Proveedores";

        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // 1) Datos de cabecera de la factura recién creada.
            var tablaFacturas = esCliente
                ? ResolverTablaExistente(cn, "VenFacturas", "VenFactura", "VenFact")
                : ResolverTablaExistente(cn, "ComFacturas", "ComFactura", "ComFact");

            if (tablaFacturas is null)
            {
                return $"No se ha encontrado la tabla de Facturas de {etiquetaTercero} — no se han generado recibos.";
            }

            var camposFac = ObtenerCampos(cn, tablaFacturas);
            // The invoice number column depends on which of these names the table has.
            // "NumFactura" is used if none of them exist.
            var campoNumFac = ResolverCampoOpcional(camposFac, "NOrden", "NFactura", "NumFactura", "Factura") ?? "NumFactura";

            // The number is compared in the column's own type (a numeric column in PostgreSQL does
            // not compare with text).
            var parametrosFac = new List<object?> { codTercero.Trim() };
            var condicionNumFac = DbEngineHelper.ComparacionPorTipo(cn, tablaFacturas, campoNumFac, numFactura.Trim(), parametrosFac, DbEngineHelper.Placeholder(2), out bool numeroApto);
            parametrosFac.Add(seccionUsar);
            var sqlFac = $"SELECT * FROM {C(tablaFacturas)} WHERE {C(codCampo)} = {DbEngineHelper.Placeholder(1)} AND {condicionNumFac} AND {C("Seccion")} = {DbEngineHelper.Placeholder(3)}";
            var fila = numeroApto ? LeerFila(cn, sqlFac, parametrosFac.ToArray()) : null;

            if (fila is null)
            {
                return $"No se ha encontrado la factura recién creada ({numFactura}) para generar sus recibos — no debería pasar, pero no se ha generado ningún recibo. Avisa si lo ves.";
            }

            // The stored number is preferred over the one passed in. The passed number is used
            // only when the column is empty.
            var numFacturaReal = First(fila, campoNumFac);
            if (string.IsNullOrWhiteSpace(numFacturaReal))
            {
                numFacturaReal = numFactura.Trim();
            }

            var fechaEmision = FirstDate(fila, "FechaFactura") ?? DateTime.Today;
            var total = FirstDecimal(fila, "Total");
            var aCuenta = FirstDecimal(fila, "ACuenta", "aCuenta");
            var sujetoPasivo = FirstBool(fila, "SujetoPasivo");
            var codTipoPago = First(fila, "CodTipoPago");
            var codFormaPago = First(fila, "CodFormaPago");
            var codMoneda = First(fila, "CodMoneda");
            var cambio = FirstDecimal(fila, "Cambio");
            var codCuentaBancaria = First(fila, "CodCuentaBancaria");
            var nombreFiscal = First(fila, "NombreFiscal", "NombreCliente", "NombreProveedor");
            var codRepresentante = esCliente ? First(fila, "CodRepresentante") : "";
            var tComisionTotal = esCliente ? FirstDecimal(fila, "TComision") : 0m;
            var base1 = FirstDecimal(fila, "BaseImponible1");
            var base2 = FirstDecimal(fila, "BaseImponible2");
            var base3 = FirstDecimal(fila, "BaseImponible3");
            var iva1 = FirstDecimal(fila, "TIva1");
            var iva2 = FirstDecimal(fila, "TIva2");
            var iva3 = FirstDecimal(fila, "TIva3");
            var tipoIva1 = FirstDecimal(fila, "Iva1");
            var tipoIva2 = FirstDecimal(fila, "Iva2");
            var tipoIva3 = FirstDecimal(fila, "Iva3");

            // An unknown payment code gives one installment due on the issue date.
            var tipoPago = _tipoPagoRepository.ObtenerPorCodigo(codTipoPago)
                ?? new TipoPagoConfig { CodPago = codTipoPago, PrimerVencimiento = 0, Intervalo = 0, NumVencimientos = 1 };

            // A payment type with zero or negative installments is treated as a single
            // installment, which also avoids dividing by zero below.
            var numVenc = tipoPago.NumVencimientos <= 0 ? 1 : tipoPago.NumVencimientos;

            var datosTercero = LeerDiasPagoTercero(cn, esCliente, codTercero.Trim());
            var dia1Pago = datosTercero.Dia1Pago;
            var dia2Pago = datosTercero.Dia2Pago;

            // 2) Importes y fechas de cada recibo.
            var importeUnitario = sujetoPasivo
                ? Redondear2((base1 + base2 + base3 - aCuenta) / numVenc)
                : Redondear2((total - aCuenta) / numVenc);

            // The base and VAT amounts are divided per installment with no cent adjustment, so
            // their sum over all installments can differ from the invoice figures.
            var baseUnitario1 = Redondear2((base1 - aCuenta) / numVenc);
            var baseUnitario2 = Redondear2(base2 / numVenc);
            var baseUnitario3 = Redondear2(base3 / numVenc);
            var ivaUnitario1 = Redondear2(iva1 / numVenc);
            var ivaUnitario2 = Redondear2(iva2 / numVenc);
            var ivaUnitario3 = Redondear2(iva3 / numVenc);

            var vacaciones = LeerVacacionesTercero(cn, esCliente, codTercero.Trim());

            var fechas = CalcularFechasVencimiento(
                fechaEmision, numVenc, tipoPago.PrimerVencimiento, tipoPago.Intervalo, dia1Pago, dia2Pago, vacaciones);

            var recibos = new List<ReciboDocumento>(numVenc);

            decimal acumulado = 0;
            for (var i = 1; i <= numVenc; i++)
            {
                recibos.Add(new ReciboDocumento
                {
                    CodTercero = codTercero.Trim(),
                    NombreF = nombreFiscal,
                    Seccion = seccionUsar,
                    NumFactura = numFacturaReal,
                    NumRecibo = i,
                    Importe = importeUnitario,
                    FechaEmision = fechaEmision,
                    FechaVencimiento = fechas[i - 1],
                    CodPago = codFormaPago,
                    CodMoneda = codMoneda,
                    Cambio = cambio == 0m ? 1m : cambio,
                    Domicializacion = codCuentaBancaria,
                    Base1 = baseUnitario1,
                    Base2 = baseUnitario2,
                    Base3 = baseUnitario3,
                    Iva1 = ivaUnitario1,
                    Iva2 = ivaUnitario2,
                    Iva3 = ivaUnitario3,
                    TipoIva1 = tipoIva1,
                    TipoIva2 = tipoIva2,
                    TipoIva3 = tipoIva3,
                });
                acumulado += importeUnitario;
            }

            // 3) Ajuste de céntimos: lo poco que sobra o falta tras dividir entre
            //    los recibos va al primero.
            if (!sujetoPasivo && recibos.Count > 0)
            {
                // Example: Total 100.00, no ACuenta, 3 installments. Each one is 33.33 and they
                // add up to 99.99, so the difference of 0.01 goes to the first: 33.34, 33.33,
                // 33.33.
                var diferencia = Redondear2(total - aCuenta) - acumulado;
                if (diferencia != 0m)
                {
                    recibos[0].Importe += diferencia;
                }
            }

            // 3.bis) Si está activado en la sesión, deja que se revisen/editen
            //        los vencimientos antes de grabar nada; lo que retorna el
            //        revisor es la lista que se grabará.
            string? avisoRevisionFallida = null;
            // The review runs before anything is saved. A null or empty result keeps the
            // calculated list, and a failure only produces a warning while the receipts are still
            // created.
            if (AppSession.RevisarVencimientosAlFacturar && RevisorVencimientosAsync != null)
            {
                try
                {
                    var revisados = await RevisorVencimientosAsync(numFactura.Trim(), recibos);
                    if (revisados != null && revisados.Count > 0)
                    {
                        recibos = revisados;
                    }
                }
                catch (Exception exDialogo)
                {
                    // Si no se puede abrir la revisión, los recibos se quedan con
                    // los vencimientos calculados automáticamente y se informa.
                    avisoRevisionFallida = $"No se ha podido abrir la revisión manual de vencimientos, se han generado con los valores automáticos. Motivo: {exDialogo.GetType().Name}: {exDialogo.Message}";
                }
            }

            // 4) Comisiones: se distribuyen sobre el TOTAL ya conocido (solo
            //    para las facturas de cliente, no para compras).
            if (esCliente)
            {
                foreach (var recibo in recibos)
                {
                    recibo.CodRepresentante = codRepresentante;
                }

                // The invoice Total is used as the base even when the installments come from the
                // taxable bases.
                RepartirComision(total, tComisionTotal, recibos);
            }

            // 5) Escritura en la tabla de recibos.
            _reciboRepository.InsertarRecibosFactura(esCliente, recibos, false);

            // 6) Si la factura es de tipo de pago Contado: crea el asiento de
            //    cobro/pago automáticamente y marca los recibos como
            //    contabilizados.
            if (string.Equals(codTipoPago.Trim(), "C", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(codCuentaBancaria))
                {
                    return CombinarAvisos(avisoRevisionFallida, "Esta factura es de pago \"Contado\", pero no tiene Cuenta Banco indicada — el recibo se ha generado pendiente, cóbralo/págalo a mano una vez desde Cartera o \"Contabilizar Cobro/Pago\".");
                }

                try
                {
                    // Each receipt is posted in turn with no shared transaction. If one posting
                    // fails, the receipts before it stay posted and marked as accounted.
                    ContabilizarRecibosContado(esCliente, recibos, codCuentaBancaria, fechaEmision, seccionUsar, nombreFiscal);
                }
                catch (Exception exContado)
                {
                    // Si algo falla al crear el asiento de cobro/pago
                    // automático, los recibos ya están persistidos —
                    // sólo se recupera a mano, con aviso de por qué.
                    return CombinarAvisos(avisoRevisionFallida, $"Esta factura es de pago \"Contado\" — el recibo se ha generado, pero no se ha podido contabilizar solo. Cóbralo/págalo a mano desde Cartera o \"Contabilizar Cobro/Pago\". Motivo: {exContado.Message}");
                }
            }

            return avisoRevisionFallida;
        }
        catch (Exception ex)
        {
            return $"La factura se ha creado correctamente, pero no se han podido generar sus recibos. Motivo: {ex.Message}";
        }
    }

    private static string? CombinarAvisos(string? a, string? b)
    {
        // Each warning is used alone when the other is empty, and both are joined with a space
        // when both are present.
        if (string.IsNullOrEmpty(a))
        {
            return string.IsNullOrEmpty(b) ? null : b;
        }

        return string.IsNullOrEmpty(b) ? a : $"{a} {b}";
    }

    /// <summary>
    /// Por cada recibo recién creado crea un asiento de cobro/pago contra la cuenta
    /// banco de la factura y lo marca como contabilizado. Usa la fecha de emisión
    /// de la factura como fecha del apunte.
    /// </summary>
    private void ContabilizarRecibosContado(bool esCliente, List<ReciboDocumento> recibos, string codCuentaBanco, DateTime fechaAsiento, string? seccion, string nombreFiscal)
    {
        foreach (var recibo in recibos)
        {
            // The entry number is requested separately for each receipt, so every receipt gets its
            // own journal entry.
            var proximoAsiento = _asientoRepository.ObtenerSiguienteNumeroAsiento(seccion);

            var concepto = esCliente
                ? $"Recibo Cliente Nº {recibo.NumFactura} Fecha {recibo.FechaVencimiento:dd/MM/yyyy} De {nombreFiscal}"
                : $"Recibo Proveedor Nº {recibo.NumFactura} Fecha {recibo.FechaVencimiento:dd/MM/yyyy} De {nombreFiscal}";

            var cabecera = new AsientoCabecera
            {
                FechaAsiento = fechaAsiento,
                Asiento = proximoAsiento,
                Seccion = seccion,
                Tipo = "",
            };

            var moneda = string.IsNullOrWhiteSpace(recibo.CodMoneda) ? "EUR" : recibo.CodMoneda;
            var cambio = recibo.Cambio == 0m ? 1m : recibo.Cambio;

            List<ApunteLinea> lineas;
            // For a supplier, the supplier account is debited and the bank credited. For a
            // customer it is the other way round. Both lines carry the same amount, so the entry
            // balances.
            if (!esCliente)
            {
                lineas = new()
                {
                    new ApunteLinea { CodCuenta = recibo.CodTercero, Descripcion = concepto, CantidadD = recibo.Importe, CantidadH = 0m, Divisa = moneda, Cambio = cambio },
                    new ApunteLinea { CodCuenta = codCuentaBanco, Descripcion = concepto, CantidadD = 0m, CantidadH = recibo.Importe, Divisa = moneda, Cambio = cambio },
                };
            }
            else
            {
                lineas = new()
                {
                    new ApunteLinea { CodCuenta = codCuentaBanco, Descripcion = concepto, CantidadD = recibo.Importe, CantidadH = 0m, Divisa = moneda, Cambio = cambio },
                    new ApunteLinea { CodCuenta = recibo.CodTercero, Descripcion = concepto, CantidadD = 0m, CantidadH = recibo.Importe, Divisa = moneda, Cambio = cambio },
                };
            }

            _asientoRepository.GuardarAsiento(cabecera, lineas, true);

            // The receipt is marked as accounted only after its entry has been saved.
            _reciboRepository.MarcarContabilizado(esCliente, recibo, fechaAsiento, proximoAsiento, fechaAsiento);
        }
    }

    /// <summary>
    /// Genera <paramref name="numVencimientos"/> fechas, sumando el primer vencimiento
    /// y, en cada recibo, el intervalo de días (cada 30 días de plazo cuentan como un
    /// mes y el resto se suma en días). Tras calcular cada fecha:
    /// <list type="bullet">
    /// <item>Si el tercero pide que los pagos se hagan siempre el mismo día del mes
    /// (<c>Dia1Pago</c>/<c>Dia2Pago</c>), elige el primero de esos dos que no haya
    /// quedado atrás, o <c>Dia1Pago</c> del mes siguiente si los dos quedan ya
    /// sobrepasados.</item>
    /// <item>Tras aplicar el día, comprueba las vacaciones guardadas en la ficha del
    /// tercero (<c>FechaInicioVac</c>/<c>FechaFinVac</c>, llevadas al año de la
    /// factura): si el vencimiento cae dentro de ese periodo, lo desplaza al día
    /// siguiente del fin de vacaciones o, con día de pago fijo, a un mes más tarde.</item>
    /// </list></summary>
    private static List<DateTime> CalcularFechasVencimiento(
        DateTime fechaEmision, int numVencimientos, int primerVencimiento, int intervalo,
        int dia1Pago, int dia2Pago, (int inicioMes, int inicioDia, int finMes, int finDia)? vacaciones)
    {
        DateTime? inicioVac = null;
        DateTime? finVac = null;
        if (vacaciones is { } v)
        {
            try
            {
                // The holiday day and month are placed in the year the invoice was issued. The day
                // is capped to the length of that month, so a 29 February holiday becomes the 28th
                // in a non-leap year.
                inicioVac = new DateTime(fechaEmision.Year, v.inicioMes, Math.Min(v.inicioDia, DateTime.DaysInMonth(fechaEmision.Year, v.inicioMes)));
                finVac = new DateTime(fechaEmision.Year, v.finMes, Math.Min(v.finDia, DateTime.DaysInMonth(fechaEmision.Year, v.finMes)));
            }
            catch (ArgumentOutOfRangeException)
            {
                inicioVac = null;
                finVac = null;
            }
        }

        var fechas = new List<DateTime>(numVencimientos);
        var i2 = 0;
        for (var i = 1; i <= numVencimientos; i++)
        {
            var fechaCalculada = fechaEmision;

            // Si uno de los días de pago es el 30 y la factura se emite el 31,
            // ajusta al día 30 antes de sumar.
            if ((dia1Pago == 30 || dia2Pago == 30) && fechaCalculada.Day == 31)
            {
                fechaCalculada = fechaCalculada.AddDays(-1);
            }

            // Cada 30 días de plazo cuentan como un mes; el resto se suma en días.
            int totalDias = primerVencimiento + (intervalo * (i + i2 - 1));
            int meses = totalDias / 30;
            int dias = totalDias % 30;

            fechaCalculada = fechaCalculada.AddMonths(meses).AddDays(dias);

            var diaCalculado = fechaCalculada.Day;
            int diaFinal = 0;

            // Example: pay days 5 and 20. A calculated day of 12 becomes the 20th. A calculated
            // day of 25 is past both, so it falls back to the 5th and the walk below reaches the
            // 5th of the next month. With both pay days at 0, diaFinal stays 0 and the date is
            // kept.
            if (dia1Pago > 0 && dia1Pago >= diaCalculado)
            {
                diaFinal = dia1Pago;
            }
            else if (dia2Pago > 0 && dia2Pago >= diaCalculado)
            {
                diaFinal = dia2Pago;
            }
            else if (dia1Pago > 0)
            {
                diaFinal = dia1Pago;
            }

            // Un mes con menos del día deseado (p. ej. día 31 en febrero) salta al
            // último día natural del propio mes.
            if (diaFinal > 0)
            {
                var mesDestino = diaFinal < diaCalculado ? fechaCalculada.AddMonths(1) : fechaCalculada;
                var ultimoDiaMes = DateTime.DaysInMonth(mesDestino.Year, mesDestino.Month);
                // The cap uses the month the walk ends in: the calculated month, or the next one
                // when the pay day has already passed.
                if (diaFinal > ultimoDiaMes)
                {
                    diaFinal = ultimoDiaMes;
                }

                // This only moves forward, at most about one month, because diaFinal is always
                // between 1 and 31 and never beyond the last day of the month.
                while (fechaCalculada.Day != diaFinal)
                {
                    fechaCalculada = fechaCalculada.AddDays(1);
                }
            }

            // Vacaciones: si la fecha cae dentro del periodo, se desplaza al día
            // siguiente del fin de vacaciones o, si el pago era fijo, a un mes
            // más tarde.
            if (inicioVac is { } ii && finVac is { } fi)
            {
                // Both limits are exclusive, so a due date that falls exactly on the first or last
                // day of the holidays is left as it is.
                if (fechaCalculada > ii && fechaCalculada < fi)
                {
                    // Without a fixed pay day the date moves to the day after the holidays end.
                    // With one, it moves a month later and keeps the pay day the loop already
                    // chose.
                    fechaCalculada = dia1Pago == 0 ? fi.AddDays(1) : fechaCalculada.AddMonths(1);

                    if (dia1Pago != 0)
                    {
                        // The extra step is added to i for every later installment. After a
                        // holiday shift, each following due date is therefore one more interval
                        // later, so the fixed-day installments stay in order.
                        i2++;
                    }
                }
            }

            fechas.Add(fechaCalculada);
        }

        return fechas;
    }

    /// <summary>Lee las vacaciones del cliente o proveedor, o devuelve null si no
    /// tiene.</summary>
    private static (int inicioMes, int inicioDia, int finMes, int finDia)? LeerVacacionesTercero(DbConnection cn, bool esCliente, string codTercero)
    {
        var tabla = esCliente ? "Clientes" : "Proveedores";
        var campoCod = esCliente ? "CodCliente" : "CodProveedor";

        try
        {
            var campos = ObtenerCampos(cn, tabla);
            // Both holiday columns must exist and both values must be filled in. Otherwise there
            // are no holidays.
            if (!campos.Contains("FechaInicioVac") || !campos.Contains("FechaFinVac"))
            {
                return null;
            }

            var sql = $"SELECT {C("FechaInicioVac")}, {C("FechaFinVac")} FROM {C(tabla)} WHERE {C(campoCod)} = {DbEngineHelper.Placeholder(1)}";
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codTercero.Trim());
            using var rd = cmd.ExecuteReader();
            if (!rd.Read())
            {
                return null;
            }

            if (rd.IsDBNull(0) || rd.IsDBNull(1))
            {
                return null;
            }

            var inicio = LeerMesDia(rd.GetValue(0));
            var fin = LeerMesDia(rd.GetValue(1));
            return inicio is null || fin is null
                ? null
                : ((int inicioMes, int inicioDia, int finMes, int finDia)?)(inicio.Value.mes, inicio.Value.dia, fin.Value.mes, fin.Value.dia);
        }
        catch (DbException)
        {
            return null;
        }
    }

    private static (int mes, int dia)? LeerMesDia(object valor)
    {
        if (valor is DateTime dt)
        {
            return (dt.Month, dt.Day);
        }

        // The year in the stored value is ignored. Only the month and day are used.
        var texto = valor.ToString()?.Trim() ?? "";
        if (texto.Length == 0)
        {
            return null;
        }

        // Día y mes en texto (p. ej. «25 de noviembre de 2017»), con el parser
        // común de vacaciones, que no depende de la cultura del puesto.
        var enTexto = SolvaDor.Shared.Datos.ReglasVacacionesDelTercero.MesYDia(texto);
        if (enTexto is { } p)
        {
            return p;
        }

        // Alternativa: fecha en el formato de la cultura actual.
        return DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed)
            ? (parsed.Month, parsed.Day)
            : null;
    }

    /// <summary>Lee Dia1Pago/Dia2Pago del cliente o proveedor.</summary>
    private static (int Dia1Pago, int Dia2Pago) LeerDiasPagoTercero(DbConnection cn, bool esCliente, string codTercero)
    {
        var tabla = esCliente ? "Clientes" : "Proveedores";
        var campoCod = esCliente ? "CodCliente" : "CodProveedor";

        try
        {
            var campos = ObtenerCampos(cn, tabla);
            // The row is read only if at least one of the two columns exists. A missing column, a
            // null value or a database error reads as 0, which means no fixed pay day.
            if (!campos.Contains("Dia1Pago") && !campos.Contains("Dia2Pago"))
            {
                return (0, 0);
            }

            var sql = $"SELECT * FROM {C(tabla)} WHERE {C(campoCod)} = {DbEngineHelper.Placeholder(1)}";
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codTercero.Trim());
            using DbDataReader rd = cmd.ExecuteReader();
            if (!rd.Read())
            {
                return (0, 0);
            }

            var dia1 = LeerEnteroSeguro(rd, "Dia1Pago");
            var dia2 = LeerEnteroSeguro(rd, "Dia2Pago");
            return (dia1, dia2);
        }
        catch (DbException)
        {
            return (0, 0);
        }
    }

    /// <summary>Lee un campo entero de la fila actual del reader sin lanzar
    /// <c>InvalidCastException</c> si viene de una columna de texto u otro tipo
    /// numérico. Devuelve 0 si no existe o no es válido.</summary>
    private static int LeerEnteroSeguro(DbDataReader rd, string campo)
    {
        int ordinal;
        try
        {
            ordinal = rd.GetOrdinal(campo);
        }
        catch (IndexOutOfRangeException)
        {
            return 0;
        }

        if (rd.IsDBNull(ordinal))
        {
            return 0;
        }

        var valor = rd.GetValue(ordinal);
        return valor switch
        {
            int i => i,
            short s => s,
            long l => (int)l,
            decimal d => (int)d,
            double db => (int)db,
            string st when int.TryParse(st, NumberStyles.Any, CultureInfo.InvariantCulture, out var ini) => ini,
            _ => 0,
        };
    }

    private static decimal Redondear2(decimal valor)
    {
        // Midpoints are rounded away from zero, so 0.125 becomes 0.13 and -0.125 becomes -0.13.
        return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Distribuye la comisión del representante proporcionalmente entre
    /// los recibos (por importe de cada uno respecto al total). Solo se llama para
    /// facturas de cliente.</summary>
    private static void RepartirComision(decimal totalFactura, decimal totalComision, List<ReciboDocumento> recibos)
    {
        // With no commission, a zero total or no receipts, TComision is left untouched.
        if (totalComision == 0m || totalFactura == 0m || recibos.Count == 0)
        {
            return;
        }

        decimal repartido = 0m;
        var indiceConMasDecimales = -1;
        decimal restoMaximo = 0m;
        for (var i = 0; i < recibos.Count; i++)
        {
            // Receipts with a zero amount get no share and are never chosen for the remainder.
            if (recibos[i].Importe == 0m)
            {
                continue;
            }

            // Cada parte se redondea a céntimo igual que los importes, y la
            // diferencia residual se lleva al recibo con mayor resto del reparto
            // para no perder el total exacto.
            var bruto = recibos[i].Importe * totalComision / totalFactura;
            var parte = Redondear2(bruto);
            recibos[i].TComision = parte;
            repartido += parte;

            var resto = Math.Abs(bruto - parte);
            if (resto > restoMaximo)
            {
                restoMaximo = resto;
                indiceConMasDecimales = i;
            }
        }

        var diferencia = totalComision - repartido;
        if (diferencia != 0m && indiceConMasDecimales >= 0)
        {
            recibos[indiceConMasDecimales].TComision += diferencia;
        }
    }

    // ------------------------------------------------------------------
    //  Helpers de acceso a datos.
    // ------------------------------------------------------------------

    private static string? ResolverTablaExistente(DbConnection cn, params string[] candidatos)
    {
        var reales = DbEngineHelper.ObtenerNombresTablas(cn).ToList();
        foreach (var candidato in candidatos)
        {
            // Candidates are tried in order. The name is returned exactly as the database spells
            // it, so the queries use its real form.
            var encontrada = reales.FirstOrDefault(n => n.Equals(candidato, StringComparison.OrdinalIgnoreCase));
            if (encontrada is not null)
            {
                return encontrada;
            }
        }

        return null;
    }

    private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
    {
        return new HashSet<string>(DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys, StringComparer.OrdinalIgnoreCase);
    }

    private static string? ResolverCampoOpcional(HashSet<string> fields, params string[] aliases)
    {
        return aliases.FirstOrDefault(fields.Contains);
    }

    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    private static Dictionary<string, object?>? LeerFila(DbConnection cn, string sql, params object?[] parametros)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < parametros.Length; i++)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), parametros[i] ?? DBNull.Value);
        }

        using DbDataReader rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return null;
        }

        var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rd.FieldCount; i++)
        {
            // Column names are case-insensitive and null values are kept as null, so First skips
            // them and moves on to the next name.
            fila[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
        }

        return fila;
    }

    private static string First(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && value is not null)
            {
                return value.ToString() ?? "";
            }
        }

        return "";
    }

    private static decimal FirstDecimal(Dictionary<string, object?> row, params string[] names)
    {
        var text = First(row, names);
        // The current culture is tried first and the invariant culture second. Text that neither
        // can read becomes 0.
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var value))
        {
            return value;
        }

        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            return value;
        }

        return 0m;
    }

    private static DateTime? FirstDate(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (!row.TryGetValue(name, out var value) || value is null)
            {
                continue;
            }

            if (value is DateTime date)
            {
                return date;
            }

            // This parse uses the current culture.
            if (DateTime.TryParse(value.ToString(), out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    private static bool FirstBool(Dictionary<string, object?> row, params string[] names)
    {
        var text = First(row, names);
        // Besides true/false, "1", "-1", "Sí" and "Si" count as true. Anything else, including an
        // empty value, is false.
        return bool.TryParse(text, out var result) ? result :
            text == "1" || text == "-1" || text.Equals("Sí", StringComparison.OrdinalIgnoreCase) || text.Equals("Si", StringComparison.OrdinalIgnoreCase) || text.Equals("True", StringComparison.OrdinalIgnoreCase);
    }
}
