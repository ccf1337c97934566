/*
 * Posts a customer invoice that is split into tranches as one accounting entry with its lines, and
 * supplies helpers to number entries, insert entry and line rows, fetch the concept text and
 * default cost centres, and compute the services share of a tax base.
 * CrearAsientoFacturaClienteDirecta checks the tables, accounts and amounts first. On any gap it
 * calls PrepararEstadoContableFacturaCliente and returns a warning text, while null means the
 * invoice was posted or had nothing to post. When posting, it creates the header through
 * CrearAsientoContable, whose number comes from the section counter or from MAX+1, and then writes
 * the lines with one counter threaded through every call. Each insert lists only the columns the
 * table actually has, and every statement runs on the caller's connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    // Asiento de la factura directa por tramos: total (e IRPF) al debe del cliente, la venta de cada tramo al haber y los apuntes de IVA.
    private static string? CrearAsientoFacturaClienteDirecta(DbConnection connection, DbTransaction transaction, string tablaFacturas, string codCliente, Dictionary<string, object?> cliente, int numeroFactura, DateTime fechaFactura, string seccion, IReadOnlyList<FacturaDirectaDesglose> tramos, decimal importeIva, decimal total, string codMoneda, decimal totalIrpf = 0m)
    {
        // Both tables are looked up by name on every call, and if either one is missing the
        // invoice is left pending instead of raising an error.
        var tablaAsientos = ResolverTablaExistente(connection, new[] { "Asientos" });
        var tablaApuntes = ResolverTablaExistente(connection, new[] { "Apuntes" });
        if (string.IsNullOrWhiteSpace(tablaAsientos) || string.IsNullOrWhiteSpace(tablaApuntes))
        {
            // Every early exit below follows this pattern: call
            // PrepararEstadoContableFacturaCliente, then return the text shown to the user.
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codCliente, numeroFactura, seccion);
            return "Factura pendiente de contabilizar: no se han encontrado las tablas de contabilidad (Asientos/Apuntes).";
        }

        var cuentasVentas = LeerCuentasContablesVentas(connection, transaction);
        // A null code becomes empty. This trimmed code is the account for the customer's debit
        // line, the third party checked by SiSirveOVacia, and the value that replaces the "¬"
        // placeholder in the concept.
        var codigoDelTercero = (codCliente ?? string.Empty).Trim();
        var cuentaIva = cuentasVentas.IvaVentas;
        var cuentaIrpf = cuentasVentas.IrpfVentas;
        // Picks the invoice-level sales account from the customer's Contrapartida, the company
        // sales settings and the factory default. Its Cuenta and SePuedeContabilizar are used
        // below.
        var cuentasDeLaFactura = ReglasCuentasDeLaFactura.DeLaFactura(
            FirstValue(cliente, "Contrapartida"),
            cuentasVentas.ContrapartidaVentas,
            cuentasVentas.SubCuentaVentas,
            SolvaDor.Shared.Datos.DatosInicialesEmpresa.ValorDeFabrica("SubCuentaVentas"),
            codigoDelTercero,
            false);

        // La venta va a la subcuenta del tramo; si viene en blanco o no sirve, a la cuenta resuelta para la factura.
        var apuntesDeVentaDirecta = new List<(FacturaDirectaDesglose tramo, string cuenta)>();
        // Null tranches count as none. This zero test uses the unrounded Base, so a base of 0.004
        // gets through here but is skipped in the posting loop once it rounds to 0.00.
        foreach (var tramo in tramos ?? new List<FacturaDirectaDesglose>())
        {
            if (tramo.Base == 0m)
            {
                continue;
            }
            // SiSirveOVacia gives an empty string when the manual subaccount is blank or unusable
            // for this customer, and the line then falls back to the invoice account.
            var subCuentaDelTramo = ReglasCuentasDeLaFactura.SiSirveOVacia(tramo.SubcuentaManual, codigoDelTercero);
            apuntesDeVentaDirecta.Add((tramo, subCuentaDelTramo.Length > 0 ? subCuentaDelTramo : cuentasDeLaFactura.Cuenta));
        }

        // The default cost centres of all sales accounts are read with a single query before any
        // row is written.
        var centroCosteDeLaSubcuenta = ResolverCentrosCosteDefectoDeSubcuentas(
            connection, transaction, apuntesDeVentaDirecta.Select(x => x.cuenta));
        var centroDelCliente = CentroPorDefectoDelTercero(connection, transaction, codCliente, esProveedor: false);
        var reglasAnalitica = SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.LoDeLasReglas(connection, transaction);

        // With no tranche left the warning asks for a Base. If a tranche ended up with a blank
        // account, the warning comes from AvisoSiLaCuentaNoSirve.
        if (apuntesDeVentaDirecta.Count == 0 || apuntesDeVentaDirecta.Any(entry => string.IsNullOrWhiteSpace(entry.cuenta)))
        {
            var aviso = apuntesDeVentaDirecta.Count == 0
                ? "Factura pendiente de contabilizar: no se ha informado ningún importe (\"Base\") con el que generar el asiento de Ventas."
                : AvisoSiLaCuentaNoSirve(cuentasDeLaFactura, numeroFactura, esCompra: false);
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codCliente, numeroFactura, seccion);
            return aviso;
        }
        if (cuentasDeLaFactura.SePuedeContabilizar)
        {
            // Avisa si la cuenta usada no es la esperada; la factura se contabiliza igual.
            AvisoSiLaCuentaNoSirve(cuentasDeLaFactura, numeroFactura, esCompra: false);
        }

        // The VAT account is required even when importeIva is zero, because this check runs before
        // any amount is looked at.
        if (string.IsNullOrWhiteSpace(cuentaIva))
        {
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codCliente, numeroFactura, seccion);
            return "Factura pendiente de contabilizar: falta la cuenta de IVA de Ventas en \"Tablas > Configuración de empresa > Contabilidad > Ventas\". Rellénala y contabiliza esta factura a mano; las siguientes ya se contabilizarán solas.";
        }

        // ReglasIrpfPorDefecto decides from the withheld amount and the configured account whether
        // the missing IRPF account blocks posting. The warning then quotes the amount rounded to
        // two decimals.
        if (ReglasIrpfPorDefecto.FaltaLaCuenta(totalIrpf, cuentaIrpf))
        {
            var avisoIrpf = AvisoSinCuentaDeIrpf(numeroFactura, Redondear2(totalIrpf), esCompra: false);
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codCliente, numeroFactura, seccion);
            return avisoIrpf;
        }

        var iva = Redondear2(importeIva);
        var total2 = Redondear2(total);
        var irpf = Redondear2(totalIrpf);
        // When bases, VAT, total and IRPF all round to zero, no entry is created and null is
        // returned. The invoice still goes through PrepararEstadoContableFacturaCliente and never
        // reaches ActualizarFacturaContabilizada.
        if (Redondear2(apuntesDeVentaDirecta.Sum(x => x.tramo.Base)) == 0m && iva == 0m && total2 == 0m && irpf == 0m)
        {
            PrepararEstadoContableFacturaCliente(connection, transaction, tablaFacturas, codCliente, numeroFactura, seccion);
            return null;
        }

        // The exchange rate is fixed at 1 for the header and every line, and a blank currency code
        // becomes EUR.
        var cambio = 1m;
        var moneda = string.IsNullOrWhiteSpace(codMoneda) ? "EUR" : codMoneda;
        var nombreCliente = FirstValue(cliente, "NombreFiscal", "Nombre", "RazonSocial");
        // The concept template is read from Conceptos under code "FC". An empty result means no
        // table, no column, no row or a null value, and the built-in template is used instead.
        var concepto = ObtenerDescripcionConcepto(connection, transaction, "FC");
        if (string.IsNullOrWhiteSpace(concepto))
        {
            concepto = "N.Fra. Nº # Fecha @ De %";
        }

        // Example: for invoice 125 the default template starts "N.Fra. Nº 125 Fecha". The "/" in
        // the date format is the current culture's date separator, % becomes the fiscal name or an
        // empty string, and ¬ becomes the customer code.
        concepto = concepto
            .Replace("#", numeroFactura.ToString(CultureInfo.InvariantCulture))
            .Replace("@", fechaFactura.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
            .Replace("%", nombreCliente ?? string.Empty)
            .Replace("¬", codigoDelTercero);
        // The header is written first because every line needs its entry number.
        var asiento = CrearAsientoContable(connection, transaction, tablaAsientos, fechaFactura, seccion, moneda, cambio);
        // Each call receives ++apunte and returns that same number. The lines are therefore
        // numbered 1, 2, 3… in write order: customer total, IRPF, one line per tranche, then VAT.
        var apunte = 0;

        if (total2 != 0m)
        {
            // The invoice total goes to the debit side of the customer account, and a zero total
            // writes no line.
            apunte = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, asiento, ++apunte, seccion, codigoDelTercero, concepto, total2, 0m, moneda, cambio);
        }

        if (irpf != 0m)
        {
            // The IRPF amount is also a debit, on the IRPF sales account, with " IRPF" appended to
            // the concept.
            apunte = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, asiento, ++apunte, seccion, cuentaIrpf, concepto + " IRPF", irpf, 0m, moneda, cambio);
        }

        foreach (var (tramo, cuenta) in apuntesDeVentaDirecta)
        {
            // Rounding happens here, so a 0.004 base that passed the first filter is skipped now
            // and uses no line number.
            var baseTramo = Redondear2(tramo.Base);
            if (baseTramo == 0m)
            {
                continue;
            }

            // Works out the cost centre for the sales line and the analytic pieces from the
            // account, the rounded base, the customer, the customer's default centre, the
            // subaccount centres and the analytic rules.
            var (centroDelApunte, trozos) = LaAnaliticaDeUnTramoDirecto(
                cuenta, baseTramo, null, codCliente, centroDelCliente, concepto, centroCosteDeLaSubcuenta, reglasAnalitica);
            // The tranche base is a credit, tagged with the centre that was just resolved.
            apunte = CrearApunteContable(connection, transaction, tablaApuntes, fechaFactura, asiento, ++apunte, seccion, cuenta, concepto, 0m, baseTramo, moneda, cambio, centroDelApunte);
            // The analytic pieces are written against the line number just created, with the base
            // negated to match the credit side.
            EscribirLaAnaliticaDeUnApunteDeFactura(connection, transaction, fechaFactura, asiento, seccion, apunte, cuenta, -baseTramo, trozos);
        }

        // Each tranche passes its VAT and surcharge rates, its rounded base, its VAT plus
        // surcharge quota and its VAT code. The invoice's rounded VAT total is passed as well,
        // which lets ResolverApuntesDeIva build the VAT lines.
        var apuntesIva = ResolverApuntesDeIva(
            connection, transaction,
            apuntesDeVentaDirecta.Select(x => (x.tramo.TipoIva, x.tramo.TipoRecargo, Redondear2(x.tramo.Base), Redondear2(x.tramo.Cuota + x.tramo.CuotaRecargo), x.tramo.CodIva)),
            cuentaIva, iva, esCompra: false);

        // Numbering continues from the current counter, and the last number used is returned.
        apunte = EscribirApuntesDeIva(connection, transaction, tablaApuntes, fechaFactura, asiento, apunte, seccion, concepto, apuntesIva, esCompra: false, moneda, cambio);

        // Reached only after the header and lines are written, and it records the entry number and
        // date on the invoice row.
        ActualizarFacturaContabilizada(connection, transaction, tablaFacturas, codCliente, numeroFactura, seccion, asiento, fechaFactura);
        return null;
    }

    private static string ObtenerDescripcionConcepto(DbConnection connection, DbTransaction transaction, string codConcepto)
    {
        // Without a Conceptos table, or without a code column or a text column, the result is an
        // empty string and the caller uses its default template.
        var tabla = ResolverTablaExistente(connection, new[] { "Conceptos" });
        if (string.IsNullOrWhiteSpace(tabla))
        {
            return string.Empty;
        }

        var campos = ObtenerCamposTabla(connection, tabla);
        var campoCodigo = ResolverCampoOpcional(campos, "CodConcepto", "Codigo");
        var campoTexto = ResolverCampoOpcional(campos, "Descripcion", "Descripción", "Texto");
        if (campoCodigo == null || campoTexto == null)
        {
            return string.Empty;
        }

        using var command = connection.CreateCommand();
        // Only the first matching row is read, and the code is passed as a parameter.
        command.CommandText = DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 {C(campoTexto)} FROM {C(tabla)} WHERE {C(campoCodigo)} = ?", 1));
        var dbParamIndex = 1;
        command.Transaction = transaction;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), codConcepto);
        var valor = command.ExecuteScalar();
        return valor == null || valor == DBNull.Value ? string.Empty : Convert.ToString(valor, CultureInfo.CurrentCulture) ?? string.Empty;
    }

    private static int CrearAsientoContable(DbConnection connection, DbTransaction transaction, string tablaAsientos, DateTime fechaAsiento, string seccion, string codMoneda, decimal cambio)
    {
        // The number is taken before the insert. When the section counter is used, that counter
        // has already been advanced within the same transaction.
        var numeroAsiento = ObtenerSiguienteNumeroAsientoV62i(connection, transaction, tablaAsientos, fechaAsiento, seccion);
        var campos = ObtenerCamposTabla(connection, tablaAsientos);
        var campoNames = new List<string>();
        var valores = new List<object?>();
        // Each value is added only if the column exists. CodMoneda and Divisa both receive the
        // currency when both are present, and Cambio is stored as a double.
        AddInsertIfExists(campos, campoNames, valores, "FechaAsiento", fechaAsiento);
        AddInsertIfExists(campos, campoNames, valores, "Asiento", numeroAsiento);
        AddInsertIfExists(campos, campoNames, valores, "Seccion", seccion);
        AddInsertIfExists(campos, campoNames, valores, "CodMoneda", codMoneda);
        AddInsertIfExists(campos, campoNames, valores, "Divisa", codMoneda);
        AddInsertIfExists(campos, campoNames, valores, "Cambio", Convert.ToDouble(cambio, CultureInfo.InvariantCulture));
        ValidarSinCamposDuplicados(campoNames, "INSERT asiento factura");
        var sql = $"INSERT INTO {C(tablaAsientos)} ({string.Join(", ", campoNames)}) VALUES ({string.Join(", ", campoNames.Select(_ => "?"))})";
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        var dbParamIndex = 1;
        command.Transaction = transaction;
        foreach (var valor in valores)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), valor ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
        // Runs only after the row is inserted, using the date, number and section of this entry.
        SolvaDor.Modules.Contabilidad.Repositories.AccessAsientoRepository.AvisarSiCaeEnEjercicioCerrado(fechaAsiento, numeroAsiento, seccion);
        return numeroAsiento;
    }

    private static int ObtenerSiguienteNumeroAsientoV62i(DbConnection connection, DbTransaction transaction, string tablaAsientos, DateTime fechaAsiento, string seccion)
    {
        // The section counter comes first. A result of 0 means it could not be used, and numbering
        // falls back to the highest number in Asientos plus one.
        var numeroDeLaSeccion = ObtenerYAvanzarNumeroAsientoSeccion(connection, transaction, seccion);
        if (numeroDeLaSeccion > 0)
        {
            return numeroDeLaSeccion;
        }

        var campos = ObtenerCamposTabla(connection, tablaAsientos);
        var campoAsiento = ResolverCampoOpcional(campos, "Asiento");
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        // Without an Asiento column every entry would get number 1.
        if (campoAsiento == null)
        {
            return 1;
        }

        var where = new List<string>();
        var valores = new List<object?>();
        // With a blank section, or no section column, the maximum is taken over every entry in the
        // table.
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add(C(campoSeccion) + " = ?");
            valores.Add(seccion);
        }

        var sql = "SELECT MAX(" + C(campoAsiento) + ") FROM " + C(tablaAsientos) +
                  (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty);
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        var dbParamIndex = 1;
        command.Transaction = transaction;
        foreach (var valor in valores)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), valor ?? DBNull.Value);
        }

        var maximo = command.ExecuteScalar();
        // Example: a highest number of 41 gives 42, and an empty selection (MAX is NULL) gives 1.
        return maximo == null || maximo == DBNull.Value ? 1 : Convert.ToInt32(maximo, CultureInfo.InvariantCulture) + 1;
    }

	// Número de asiento por serie: lee el contador Secciones.Asiento de la sección y lo avanza. Devuelve 0 si no hay tabla,
	// campo o fila de la sección, y entonces el llamante calcula MAX+1 sobre Asientos.
	private static int ObtenerYAvanzarNumeroAsientoSeccion(DbConnection connection, DbTransaction transaction, string seccion)
	{
		var tablaSecciones = ResolverTablaExistente(connection, new[] { "Secciones" });
		if (string.IsNullOrWhiteSpace(tablaSecciones))
		{
			return 0;
		}

		var campos = ObtenerCamposTabla(connection, tablaSecciones);
		var campoAsiento = ResolverCampoOpcional(campos, "Asiento");
		if (campoAsiento == null)
		{
			return 0;
		}

		// If no section column is found the name "Seccion" is assumed, and a blank section is
		// looked up as "0".
		var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección") ?? "Seccion";
		var valorSeccion = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

		var lectura = ConTope($"SELECT TOP 1 {C(campoAsiento)} FROM {C(tablaSecciones)} WHERE {C(campoSeccion)} = ?", 1);
		var numeroActual = 0;
		var existeLaFila = false;

		using (var command = connection.CreateCommand())
		{
			command.CommandText = DbEngineHelper.NumerarPlaceholders(lectura);
			var dbParamIndex = 1;
			command.Transaction = transaction;
			DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), valorSeccion);
			using (var reader = command.ExecuteReader())
			{
				if (reader.Read())
				{
					existeLaFila = true;
					var valor = reader.GetValue(0);
					if (valor != null && valor != DBNull.Value)
					{
						// A value that does not parse as an integer leaves numeroActual at 0,
						// which is then treated as 1.
						int.TryParse(Convert.ToString(valor, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out numeroActual);
					}
				}
			}
		}

		// When the section has no row, 0 tells the caller to use MAX+1. No row is created here.
		if (!existeLaFila)
		{
			return 0;
		}

		// The counter holds the next number to hand out. A stored 57 returns 57 and stores 58,
		// while a stored 0 or a negative value returns 1 and stores 2.
		if (numeroActual <= 0)
		{
			numeroActual = 1;
		}

		using (var command = connection.CreateCommand())
		{
			// The read and this update share the caller's transaction.
			command.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {C(tablaSecciones)} SET {C(campoAsiento)} = ? WHERE {C(campoSeccion)} = ?");
			var dbParamIndex = 1;
			command.Transaction = transaction;
			DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), numeroActual + 1);
			DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), valorSeccion);
			command.ExecuteNonQuery();
		}

		return numeroActual;
	}


    private static int CrearApunteContable(DbConnection connection, DbTransaction transaction, string tablaApuntes, DateTime fechaAsiento, int asiento, int apunte, string seccion, string cuenta, string descripcion, decimal cantidadDebe, decimal cantidadHaber, string codMoneda, decimal cambio, string centroCoste = "")
    {
        // If either amount is negative, the two sides are swapped and made positive. Example:
        // debit -10, credit 0 becomes debit 0, credit 10; debit 5, credit -3 becomes debit 3,
        // credit 5.
        if (cantidadDebe < 0m || cantidadHaber < 0m)
        {
            var tmp = cantidadDebe;
            cantidadDebe = Math.Abs(cantidadHaber);
            cantidadHaber = Math.Abs(tmp);
        }

        var campos = ObtenerCamposTabla(connection, tablaApuntes);
        var campoNames = new List<string>();
        var valores = new List<object?>();
        AddInsertIfExists(campos, campoNames, valores, "FechaAsiento", fechaAsiento);
        AddInsertIfExists(campos, campoNames, valores, "Asiento", asiento);
        AddInsertIfExists(campos, campoNames, valores, "Apunte", apunte);
        AddInsertIfExists(campos, campoNames, valores, "Seccion", seccion);
        // The same account code goes into CodCuenta and SubCuenta, whichever of them exist.
        AddInsertIfExists(campos, campoNames, valores, "CodCuenta", cuenta);
        AddInsertIfExists(campos, campoNames, valores, "SubCuenta", cuenta);
        AddInsertIfExists(campos, campoNames, valores, "Descripcion", descripcion);
        // Amounts are rounded to two decimals before conversion to double.
        AddInsertIfExists(campos, campoNames, valores, "CantidadD", Convert.ToDouble(Redondear2(cantidadDebe), CultureInfo.InvariantCulture));
        AddInsertIfExists(campos, campoNames, valores, "CantidadH", Convert.ToDouble(Redondear2(cantidadHaber), CultureInfo.InvariantCulture));
        // The cost centre defaults to an empty string, so it is stored as empty text rather than
        // NULL.
        AddInsertIfExists(campos, campoNames, valores, "CentroCoste", centroCoste);
        AddInsertIfExists(campos, campoNames, valores, "Divisa", codMoneda);
        AddInsertIfExists(campos, campoNames, valores, "CodMoneda", codMoneda);
        AddInsertIfExists(campos, campoNames, valores, "Cambio", Convert.ToDouble(cambio, CultureInfo.InvariantCulture));
        ValidarSinCamposDuplicados(campoNames, "INSERT apunte factura");
        var sql = $"INSERT INTO {C(tablaApuntes)} ({string.Join(", ", campoNames)}) VALUES ({string.Join(", ", campoNames.Select(_ => "?"))})";
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        var dbParamIndex = 1;
        command.Transaction = transaction;
        foreach (var valor in valores)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), valor ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
        // The number received is returned unchanged, which lets callers write apunte =
        // CrearApunteContable(..., ++apunte, ...).
        return apunte;
    }

    // Centro de coste por defecto de cada subcuenta (campo `CentroCosteDefecto` de la tabla de subcuentas), por código de cuenta.
    internal static Dictionary<string, string> ResolverCentrosCosteDefectoDeSubcuentas(DbConnection connection, DbTransaction transaction, IEnumerable<string> cuentas)
    {
        // Keys match case-insensitively. The input accounts are trimmed, blanks are dropped and
        // duplicates are removed before querying.
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lista = cuentas.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (lista.Count == 0)
        {
            return resultado;
        }

        // If neither candidate table exists, or the table lacks CodCuenta or CentroCosteDefecto,
        // the dictionary comes back empty.
        var tabla = ResolverTablaExistente(connection, new[] { "SubCuentas08", "SubCuentas" });
        if (string.IsNullOrWhiteSpace(tabla))
        {
            return resultado;
        }

        var campos = ObtenerCamposTabla(connection, tabla);
        var campoCodCuenta = ResolverCampoOpcional(campos, "CodCuenta");
        var campoCentro = ResolverCampoOpcional(campos, "CentroCosteDefecto");
        if (campoCodCuenta == null || campoCentro == null)
        {
            return resultado;
        }

        // One placeholder per distinct account, so everything is read in a single IN query.
        // Example: three accounts produce "IN (?, ?, ?)".
        var lista3 = string.Join(", ", lista.Select(_ => "?"));
        var sql = $"SELECT {C(campoCodCuenta)}, {C(campoCentro)} FROM {C(tabla)} WHERE {C(campoCodCuenta)} IN ({lista3})";
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        command.Transaction = transaction;
        var dbParamIndex = 1;
        foreach (var cuenta in lista)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(dbParamIndex++), cuenta);
        }

        using var reader = command.ExecuteReader();
        if (reader == null)
        {
            return resultado;
        }

        while (reader.Read())
        {
            var row = ReaderToDictionary(reader);
            var cuenta = FirstValue(row, campoCodCuenta).Trim();
            var centro = FirstValue(row, campoCentro).Trim();
            // Accounts whose default centre is blank are left out, so callers must handle a
            // missing key.
            if (!string.IsNullOrWhiteSpace(cuenta) && !string.IsNullOrWhiteSpace(centro))
            {
                resultado[cuenta] = centro;
            }
        }

        return resultado;
    }

    private static decimal CalcularBaseServicios(DbConnection connection, DbTransaction transaction, IReadOnlyList<DocumentoLinea> lineas, decimal baseImponibleTotal)
    {
        try
        {
            // No lines or a zero total base gives 0 without touching the database.
            if (lineas == null || lineas.Count == 0 || baseImponibleTotal == 0m)
            {
                return 0m;
            }

            var articulosServicio = ResolverArticulosServicio(connection, transaction, lineas.Select(l => l.CodArticulo));
            var predeterminado = SolvaDor.Shared.Context.SolvaDorRuntimeContext.ValoresDefecto.ArticulosSonServicios;
            // With no service articles among the lines, the result is 0 unless the runtime default
            // ArticulosSonServicios is on. Even then, each line is still marked as a service only
            // if its code is in articulosServicio.
            if (articulosServicio.Count == 0 && !predeterminado)
            {
                return 0m;
            }

            var reparto = SolvaDor.Modules.Articulos.Services.RepartoBienesServicios.Calcular(
                lineas.Select(l => (
                    importe: ImporteDeLineaParaFacturar(l),
                    esServicio: articulosServicio.Contains((l.CodArticulo ?? "").Trim()))),
                baseImponibleTotal);

            return reparto.Servicios;
        }
        catch (Exception)
        {
            return 0m;
        }
    }
}
