using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Splits the taxable base into journal-entry slices, one per distinct pair of subaccount and
    /// cost centre. Lines with no account never get their own slice, so their amount ends up in the
    /// residual slice. Example: a base of 100.00 with lines A=60.00 and B=39.99 gives the slices A
    /// 60.00, B 39.99 and a residual 0.01 with no manual subaccount.
    /// </summary>
    private static List<FacturaDirectaDesglose> ConstruirTramosPorSubcuentaYCentroCosteDeLineas(
        IReadOnlyList<SolvaDor.Modules.Documentos.Facturae.FacturaeImportadaLinea>? lineas,
        decimal baseImponible)
    {
        var result = new List<FacturaDirectaDesglose>();
        var baseTotal = Redondear2(baseImponible);

        if (lineas is null || lineas.Count == 0)
        {
            result.Add(new FacturaDirectaDesglose { Base = baseTotal });
            return result;
        }

        var grupos = lineas
            .Where(l => !string.IsNullOrWhiteSpace(l.CodCuenta))
            .GroupBy(
                l => (Cuenta: l.CodCuenta!.Trim(), CentroCoste: (l.CodCentroCoste ?? string.Empty).Trim()),
                new CuentaCentroCosteComparer())
            .Select(g => (g.Key.Cuenta, g.Key.CentroCoste, Base: Redondear2(g.Sum(l => l.Total))))
            .Where(g => g.Base != 0m)
            .ToList();

        decimal sumaGrupos = 0m;
        foreach (var g in grupos)
        {
            result.Add(new FacturaDirectaDesglose
            {
                Base = g.Base,
                SubcuentaManual = g.Cuenta,
                CentroCosteManual = g.CentroCoste
            });
            sumaGrupos += g.Base;
        }

        // Si las líneas no cuadran al céntimo con el total declarado, el residuo se carga a la
        // subcuenta de compras por defecto para que el asiento siga estando cuadrado, como en
        // cualquier otra factura.
        var residuo = Redondear2(baseTotal - sumaGrupos);
        // The Count == 0 check means at least one slice is always returned, even when the residue
        // is zero. This happens when every group summed to zero and the base is also zero.
        if (residuo != 0m || result.Count == 0)
        {
            result.Add(new FacturaDirectaDesglose { Base = residuo });
        }

        return result;
    }

    /// <summary>
    /// Crea de forma directa una factura de proveedor (ComFacturas) a partir de los datos
    /// extraídos de un Facturae, sin pasar por el flujo de pedido puro que pone las líneas.
    /// El cálculo del número de factura y el alta del cabecero se hacen aquí mismo.
    /// Devuelve el número de factura interno (NumFactura/NFactura) asignado y, si procede
    /// (porque la empresa tiene el IVA no deducible encendido), también el número de asiento
    /// del apunte automático de gasto no deducible.
    /// </summary>
    public (int NumFactura, string? AsientoNoDeducibleGenerado) CrearFacturaProveedorDirecta(
        string codProveedor,
        string? numFacturaProveedorExterno,
        DateTime fechaFactura,
        decimal baseImponible,
        decimal importeIva,
        decimal total,
        string seccion,
        string observaciones,
        bool? usaIrpfManual = null,
        decimal? porcentajeIrpfManual = null,
        decimal? totalIrpfManual = null,
        IReadOnlyList<SolvaDor.Modules.Documentos.Facturae.FacturaeImportadaLinea>? lineas = null,
        decimal porcentajeRecargo = 0m,
        decimal importeRecargo = 0m)
    {
        if (string.IsNullOrWhiteSpace(codProveedor))
        {
            throw new InvalidOperationException("No se puede crear la factura: falta el código de proveedor.");
        }

        if (total <= decimal.Zero)
        {
            throw new InvalidOperationException("No se puede crear la factura: el importe total no es válido.");
        }

        var seccionFinal = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
        var config = DocumentoConfig.FacturaProveedor;

        using var connection = CrearConexion();
        connection.Open();

        var tablaCab = ResolverTablaExistente(connection, "ComFacturas", "ComFactura", "ComFact");

        if (string.IsNullOrWhiteSpace(tablaCab))
        {
            throw new InvalidOperationException("No se ha encontrado la tabla ComFacturas.");
        }

        // The number is read before the transaction starts, so it is computed outside it. The
        // section counter is only advanced later, inside the transaction, after the insert
        // succeeds.
        var numFacturaInterno = ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, config, seccionFinal);

        if (numFacturaInterno <= 0)
        {
            throw new InvalidOperationException("No se ha podido calcular el siguiente número de factura de proveedor.");
        }

        var direccionesTercero = ObtenerDireccionesTercero(codProveedor);

        using var transaction = connection.BeginTransaction();

        try
        {
            var proveedor = LeerTerceroFisico(connection, transaction, "Proveedores", "CodProveedor", codProveedor)
                            ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            var nombre = FirstValue(proveedor, "NombreFiscal", "Nombre");
            var moneda = FirstValue(proveedor, "CodMoneda");

            if (string.IsNullOrWhiteSpace(moneda))
            {
                moneda = "EUR";
            }

            // Tipo de IVA: se calcula a partir de las cabeceras recibidas.
            // Si la base es 0, el %IVA se deja a 0.
            var tipoIvaPedido = baseImponible > decimal.Zero
                ? Math.Round((importeIva / baseImponible) * 100m, 2, MidpointRounding.AwayFromZero)
                : decimal.Zero;

            var aplicaIrpf = ToBool(FirstValue(proveedor, "IRPF", "Irpf", "AplicarIRPF"));
            var porcentajeIrpfFicha = aplicaIrpf
                ? ParseDecimalEliminar(FirstValue(proveedor, "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF"))
                : decimal.Zero;
            // Compatibilidad: si la ficha tiene indicado el IRPF pero no trae porcentaje,
            // se pasa también el porcentaje por defecto de la empresa.
            var porcentajeIrpfCalculado = SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.ElPorcentaje(
                aplicaIrpf,
                porcentajeIrpfFicha,
                aplicaIrpf && porcentajeIrpfFicha <= decimal.Zero ? PorcentajeIrpfDeLaEmpresaV0311(connection, transaction) : decimal.Zero);

            // el contabilizador manda: si lo ha tocado, valen sus cifras; si no, el
            // cálculo de siempre. Cuando se aparta del cálculo estándar, la retención casa con
            // TotalIRPF y lo que está de más se anota como ROUNDING.
            var irpfActivo = usaIrpfManual ?? aplicaIrpf;
            // When the accountant sets the manual flag, it overrides the supplier card whether it
            // is true or false. A manual percentage is clamped so it never goes below zero.
            var porcentajeIrpf = !irpfActivo
                ? decimal.Zero
                : (usaIrpfManual.HasValue
                    ? Math.Max(decimal.Zero, porcentajeIrpfManual ?? 0m)
                    : porcentajeIrpfCalculado);
            // A manual total is used only when it is non-zero; otherwise the amount comes from the
            // percentage. Example: a base of 1000.00 at 15% gives a withholding of 150.00.
            var importeIrpf = !irpfActivo
                ? decimal.Zero
                : (usaIrpfManual.HasValue && totalIrpfManual.GetValueOrDefault() != decimal.Zero
                    ? Redondear2(totalIrpfManual!.Value)
                    : (porcentajeIrpf != decimal.Zero ? Redondear2(baseImponible * porcentajeIrpf / 100m) : decimal.Zero));
            // Net amount owed to the supplier is total minus withholding. Example: 1210.00 -
            // 150.00 = 1060.00. This net figure, not the gross total, is what goes into the
            // "Total" column and into the journal entry.
            var totalNetoProveedor = Redondear2(total - importeIrpf);

            var columnasCab = ObtenerCamposTabla(connection, tablaCab);
            var columnas = new List<string>();
            var valores = new List<object?>();

            // NumFactura keeps the supplier's own number when there is one. Otherwise it falls
            // back to the internal number, which NFactura and NOrden always hold.
            var numeroFacturaProveedor = string.IsNullOrWhiteSpace(numFacturaProveedorExterno)
                ? numFacturaInterno.ToString(CultureInfo.InvariantCulture)
                : numFacturaProveedorExterno!.Trim();

            AddInsertIfExists(columnasCab, columnas, valores, "TipoFactura", "N");
            AddInsertIfExists(columnasCab, columnas, valores, "CodProveedor", codProveedor.Trim());
            AddInsertIfExists(columnasCab, columnas, valores, "NumFactura", numeroFacturaProveedor);
            AddInsertIfExists(columnasCab, columnas, valores, "NFactura", numFacturaInterno.ToString(CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "NOrden", numFacturaInterno.ToString(CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "Seccion", seccionFinal);
            AddInsertIfExists(columnasCab, columnas, valores, "FechaFactura", fechaFactura);
            AddInsertIfExists(columnasCab, columnas, valores, "NombreFiscal", nombre);
            AddInsertIfExists(columnasCab, columnas, valores, "NombreProveedor", nombre);
            AddInsertIfExists(columnasCab, columnas, valores, "RazonSocial", nombre);
            AddInsertIfExists(columnasCab, columnas, valores, "NIF", FirstValue(proveedor, "NIF", "CIF"));

            var direccionPorDefecto = SeleccionarDireccionPorDefecto(
                direccionesTercero,
                FirstValue(proveedor, "CodDireccion"));

            // Dirección de contacto: primero la del proveedor (si tiene);
            // si no, la dirección por defecto del tercero; y si no, vacío.
            AddInsertIfExists(columnasCab, columnas, valores, "Direccion",
                Primero(FirstValue(proveedor, "Direccion", "Dirección", "Domicilio", "DireccionFiscal"), direccionPorDefecto?.Direccion));
            AddInsertIfExists(columnasCab, columnas, valores, "CodigoPostal",
                Primero(FirstValue(proveedor, "CodPostal", "CodigoPostal", "CP"), direccionPorDefecto?.CodPostal));
            AddInsertIfExists(columnasCab, columnas, valores, "Poblacion",
                Primero(FirstValue(proveedor, "Poblacion", "Población", "Ciudad"), direccionPorDefecto?.Poblacion));
            AddInsertIfExists(columnasCab, columnas, valores, "Provincia",
                Primero(FirstValue(proveedor, "Provincia"), direccionPorDefecto?.Provincia));
            var pais = Primero(FirstValue(proveedor, "Pais", "CodPais"), direccionPorDefecto?.CodPais);
            AddInsertIfExists(columnasCab, columnas, valores, "Pais", pais);
            AddInsertIfExists(columnasCab, columnas, valores, "CodPais", pais);

            AddInsertIfExists(columnasCab, columnas, valores, "CodMoneda", moneda);
            AddInsertIfExists(columnasCab, columnas, valores, "Cambio", 1d);

            // Totales y desglose 1 — la línea de IVA va con base y porcentaje (informativa),
            // y el importe del IVA se mete tal cual viene del fichero
            // (sin tocar 1 céntimo: si en origen está mal calculado, en Access también).
            AddInsertIfExists(columnasCab, columnas, valores, "Bruto", Convert.ToDouble(baseImponible, CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "Total", Convert.ToDouble(totalNetoProveedor, CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "BaseImponible1", Convert.ToDouble(baseImponible, CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "Iva1", Convert.ToDouble(tipoIvaPedido, CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "TIva1", Convert.ToDouble(importeIva, CultureInfo.InvariantCulture));
            // IVA Rec.: si viene en el Facturae, se vuelca en los campos RE/TRE.
            AddInsertIfExists(columnasCab, columnas, valores, "RE1",
                importeRecargo == 0m ? (object?)DBNull.Value : Convert.ToDouble(porcentajeRecargo, CultureInfo.InvariantCulture));
            // Both RE1 and TRE1 are NULL whenever the surcharge amount is zero, even if a
            // surcharge percentage was passed in.
            AddInsertIfExists(columnasCab, columnas, valores, "TRE1",
                importeRecargo == 0m ? (object?)DBNull.Value : Convert.ToDouble(importeRecargo, CultureInfo.InvariantCulture));

            // IRPF / retención a nivel de cabecera.
            AddInsertIfExists(columnasCab, columnas, valores, "IRPF", Convert.ToDouble(porcentajeIrpf, CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "TIRPF", Convert.ToDouble(importeIrpf, CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "TotalIRPF", Convert.ToDouble(importeIrpf, CultureInfo.InvariantCulture));
            AddInsertIfExists(columnasCab, columnas, valores, "PorcentajeIRPF", Convert.ToDouble(porcentajeIrpf, CultureInfo.InvariantCulture));

            AddInsertIfExists(columnasCab, columnas, valores, "Contabilizada", false);
            AddInsertIfExists(columnasCab, columnas, valores, "Observaciones1", observaciones ?? string.Empty);
            AddInsertIfExists(columnasCab, columnas, valores, "Observaciones", observaciones ?? string.Empty);

            // Checked before building the SQL. The column list and the value list must stay
            // aligned one to one for the positional parameters below.
            ValidarSinCamposDuplicados(columnas, "INSERT factura de proveedor directa (importador Facturae)");

            if (columnas.Count == 0)
            {
                throw new InvalidOperationException("No hay campos válidos para insertar la factura de proveedor.");
            }

            var parametros = string.Join(", ", columnas.Select(_ => "?"));
            var insertSql = $"INSERT INTO {C(tablaCab)} ({string.Join(", ", columnas)}) VALUES ({parametros})";

            // IMPORTANTE: En Jet/OLE DB, los parámetros posicionales deben agregarse
            // EXACTAMENTE en el mismo orden que aparecen los "?" en el SQL.
            // No usar GetDbCommand().ExecuteNonQuery() porque puede terminar añadiendo
            // parámetros antiguos, duplicados o desordenados. Usar exactamente valores.Count.
            using var command = connection.CreateCommand();
            command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(insertSql);
            command.Transaction = transaction;

            // en otros motores los parámetros se nombran (@ParamN); en Jet siguen siendo
            // posicionales. NumerarPlaceholders ya habrá sustituido cada '?' por @Param<i+1>, en
            // el mismo orden en que aparecen; por eso los nombres aquí recorren [1..valores.Count].
            int indiceParametro = 1;
            foreach (var valor in valores)
            {
                // Parameters are added in the same order as the column list. Inserting or skipping
                // a value without its column would shift every later field.
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(indiceParametro++), valor ?? DBNull.Value);
            }

            try
            {
                command.ExecuteNonQuery();
            }
            catch (DbException ex)
            {
                // On failure, each column is paired with its value and runtime type so a type
                // mismatch can be identified from the message alone.
                var detalle = string.Join(" | ", columnas.Zip(valores, (f, v) => $"{f}={(v == null || v == DBNull.Value ? "<NULL>" : v.ToString() + " (" + v.GetType().Name + ")")}"));
                throw new InvalidOperationException("No se ha podido insertar la factura de proveedor. Campos/valores: " + detalle, ex);
            }

            // Guardar el siguiente número (NOrden) en la ficha de sección, igual que el resto del traspaso.
            ActualizarNumeradorSeccionSiProcedeTransaccion(connection, transaction, config, numFacturaInterno, seccionFinal);

            // Tramos de la factura por subcuenta y centro de coste: cada uno va a su sitio en el asiento.
            var tramos = ConstruirTramosPorSubcuentaYCentroCosteDeLineas(lineas, baseImponible);

            // Asiento contable automático de la factura de proveedor (pedido del
            // usuario, mismo criterio que en las ventas). Se crea con los mismos datos que ya
            // hemos escrito en ComFacturas (totales, IVA e IRPF si lo hubiera, estos no se
            // recalculan porque son los del proveedor, no nuestros).
            var asientoGenerado = CrearAsientoFacturaProveedorDirecta(
                connection,
                transaction,
                tablaCab,
                codProveedor.Trim(),
                proveedor,
                numFacturaInterno,
                fechaFactura,
                seccionFinal,
                tramos,
                Redondear2(importeIva + importeRecargo),
                totalNetoProveedor,
                moneda,
                importeIrpf,
                decimal.Zero);

            // Commit happens before the activity log and the non-deductible VAT step. Those two
            // therefore run outside the invoice transaction, and a failure in them does not undo
            // the invoice.
            transaction.Commit();

            _vitacora.Registrar(
                VitacoraAccion.Alta,
                config,
                $"Alta directa de Factura de Proveedor Nº {numFacturaInterno} (Proveedor {codProveedor}) desde importador de Facturae. Factura del proveedor: {numFacturaProveedorExterno}.");

            // según el interruptor de esta empresa y grupo: si en origen viene marcado
            // como no deducible, el gasto SUBE a la 629 y el IVA BAJA a la 4732, en el mismo
            // asiento. Se aplica aquí, en el alta directa, porque es el único circuito que puede
            // marcarlo en origen; el de cadena de documentos anterior sigue gestionándose aparte
            // y no se toca. Fuera de la transacción de la factura: si no aplica (porque no es
            // líquida, o porque la empresa no lo tiene encendido) no hace nada.
            if (asientoGenerado is null)
            {
                // Runs only when the automatic entry returned no number. The returned value then
                // becomes whatever this step produces, possibly null.
                asientoGenerado = SolvaDor.Modules.Contabilidad.Repositories.AccessIvaNoDeducibleRepository
                    .AplicarSiLaEmpresaLoPide(codProveedor.Trim(), numFacturaInterno.ToString(CultureInfo.InvariantCulture), seccionFinal);
            }

            return (numFacturaInterno, asientoGenerado);
        }
        catch
        {
            try
            {
                // A failing rollback is ignored so that the original exception is the one
                // rethrown.
                transaction.Rollback();
            }
            catch
            {
            }

            throw;
        }
    }

    private static string NormalizarTipoOperacion347(string? valor)
    {
        var tipo = (valor ?? string.Empty).Trim().ToUpperInvariant();
        // Any value other than N, S, L or I, including null or blank, is normalised to "N". The
        // comparison ignores case and surrounding spaces.
        return tipo is "N" or "S" or "L" or "I" ? tipo : "N";
    }

    /// <summary>
    /// Lists simplified receipts that can still be replaced by a full invoice as of the given day.
    /// It returns an empty list if the table or the official-number column is missing, or if
    /// reading fails partway; rows already collected before a failure are still returned.
    /// </summary>
    public List<SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.TicketParaSustituir> LeerTicketsCanjeables(DateTime hoy)
    {
        var resultado = new List<SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.TicketParaSustituir>();
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            var tabla = ResolverTablaExistente(connection, "VenFacturas");
            if (string.IsNullOrWhiteSpace(tabla))
            {
                return resultado;
            }

            var campos = ObtenerCamposTabla(connection, tabla);
            if (!campos.Contains(CampoNumSerieFactura))
            {
                // Esta empresa todavía no tiene la numeración oficial en marcha.
                return resultado;
            }

            // Both lookups are keyed by the official number string, so matching depends on it
            // being stored identically in every table.
            var yaSustituidos = new SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessSustitucionesRepository().SustituidosPorNumero();
            var anulados = new SolvaDor.Modules.Tablas.Configuracion.Repositories.RegistrosOficialesRepository().NumerosConAnulacionRegistrada();

            foreach (var fila in LeerFilasFacturasConNumeroOficial(connection, tabla, campos))
            {
                var numero = FirstValue(fila, CampoNumSerieFactura);
                if (numero.Length == 0)
                {
                    continue;
                }

                // ¿Es un ticket? El criterio es el mismo que en VERIFACTU.
                bool esSimplificada = ToBool(FirstValue(fila, "Simplificada"));
                // A row counts as a receipt if its Simplificada flag is set or its official number
                // parses with type 'S'. Either condition is enough.
                if (!esSimplificada
                    && !(SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.TryParse(numero, out _, out var tipo, out _, out _) && tipo == 'S'))
                {
                    continue;
                }

                var fecha = ParseFechaOHoy(FirstValue(fila, "FechaFactura", "Fecha"));
                var ticket = new SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.TicketParaSustituir
                {
                    NumSerieFactura = numero,
                    FechaExpedicion = fecha,
                    // El ERP sólo expide tickets simplificados o sustitutos simplificados (F2).
                    TipoFactura = "F2",
                    YaSustituidoPor = yaSustituidos.TryGetValue(numero, out var s) ? s : "",
                    Anulado = anulados.Contains(numero),
                    ImporteTotal = ParseDecimalEliminar(FirstValue(fila, "Total"))
                };

                // Cancelled receipts and those outside the legal deadline are dropped. Receipts
                // already replaced are kept, with YaSustituidoPor filled in.
                if (ticket.Anulado || !SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.FacturaSustitutiva.DentroDePlazo(ticket.FechaExpedicion, hoy))
                {
                    continue;
                }

                resultado.Add(ticket);
            }
        }
        catch (Exception)
        {
        }

        // Newest issue date first. Numbers on the same date are ordered by ordinal,
        // culture-independent comparison so the order is stable.
        return [.. resultado
            .OrderByDescending(t => t.FechaExpedicion)
            .ThenByDescending(t => t.NumSerieFactura, StringComparer.Ordinal)];
    }

    private static List<Dictionary<string, object?>> LeerFilasFacturasConNumeroOficial(
        DbConnection connection,
        string tablaFacturas,
        HashSet<string> campos)
    {
        var filas = new List<Dictionary<string, object?>>();
        using var command = connection.CreateCommand();
        // Rows with a NULL or empty official number are filtered out in SQL. The caller still
        // skips blank values after reading.
        command.CommandText = "SELECT * FROM " + C(tablaFacturas)
                              + " WHERE " + C(CampoNumSerieFactura) + " IS NOT NULL "
                              + "AND " + C(CampoNumSerieFactura) + " <> ''";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Database NULLs become null in the dictionary. Keys ignore case, matching the
                // FirstValue lookups.
                fila[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            filas.Add(fila);
        }

        return filas;
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, and drops the time part.
    /// Unparseable text yields today's date, which keeps such a receipt inside the deadline.
    /// </summary>
    private static DateTime ParseFechaOHoy(string texto)
    {
        if (DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out var fecha)
            || DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
        {
            return fecha.Date;
        }

        return DateTime.Today;
    }
}
