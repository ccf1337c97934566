/*
 * Builds the accounting entry for a customer rectifying invoice, deletes a posted invoice's entry,
 * lists and diagnoses the delivery notes that point at an invoice, and reads the state of a
 * supplier invoice. Each query finds its table and column names at run time through
 * ObtenerCamposTabla and ResolverCampoOpcional, then either returns early or throws when a
 * required column is missing. Values are bound by position: each '?' is numbered by
 * NumerarPlaceholders, so parameters must be added in the same order their conditions were
 * appended. The supplier-side reads can run inside a caller's transaction or on a fresh
 * connection, and are combined into one SituacionFacturaDeProveedor.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Crea un asiento contable AUTÓNOMO para una factura rectificativa
    /// de cliente, con los apuntes opuestos a los de la factura original
    /// (lo que iba al debe va al haber en la rectificativa, y viceversa).
    /// Tanto la cuenta concreta que lleva cada línea en la original como el
    /// centro de coste se copian del asiento original. Las cuentas de IVA y
    /// de retención salen de las cuentas contables de ventas configuradas.
    /// </summary>
    private static int? CrearAsientoRectificativa(
        DbConnection connection, DbTransaction transaction,
        string tablaFacturas, HashSet<string> camposFacturas,
        Dictionary<string, object> filaOriginal,
        FacturaRectificable original, CalculoRectificativa.Resultado calculo,
        bool total, int numero, DateTime fecha, string seccion)
    {
        // If either the Asientos or the Apuntes table cannot be resolved, no entry is created and
        // the caller gets null instead of an entry number.
        string tablaAsientos = ResolverTablaExistente(connection, new[] { "Asientos" });
        string tablaApuntes = ResolverTablaExistente(connection, new[] { "Apuntes" });
        if (string.IsNullOrWhiteSpace(tablaAsientos) || string.IsNullOrWhiteSpace(tablaApuntes))
            return null;

        // Asiento y fecha del asiento original, para localizar sus apuntes.
        if (!int.TryParse(FirstValue(filaOriginal, "Asiento"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int asientoOriginal) || asientoOriginal <= 0)
            return null;

        // Uses FechaAsiento only when the row already holds a DateTime; otherwise it falls back to
        // the invoice date, which may be null, and then the day filter below is skipped.
        DateTime? fechaOriginal = filaOriginal.TryGetValue("FechaAsiento", out object? fa) && fa is DateTime fe
            ? fe : original.FechaFactura;

        HashSet<string> camposApuntes = ObtenerCamposTabla(connection, tablaApuntes);
        // Account, debit, credit and entry-number columns are all required to read the original
        // lines; if any is missing, nothing is read and null is returned.
        string? campoCuenta = ResolverCampoOpcional(camposApuntes, "CodCuenta", "SubCuenta");
        string? campoDebe = ResolverCampoOpcional(camposApuntes, "CantidadD");
        string? campoHaber = ResolverCampoOpcional(camposApuntes, "CantidadH");
        string? campoAsiento = ResolverCampoOpcional(camposApuntes, "Asiento");
        if (campoCuenta == null || campoDebe == null || campoHaber == null || campoAsiento == null)
            return null;
        // These columns are optional: they only narrow the filter, add the cost centre to each
        // line or fix the line order.
        string? campoFechaApunte = ResolverCampoOpcional(camposApuntes, "FechaAsiento");
        string? campoSeccionApunte = ResolverCampoOpcional(camposApuntes, "Seccion");
        string? campoCentroCoste = ResolverCampoOpcional(camposApuntes, "CentroCoste");
        string? campoOrdenApunte = ResolverCampoOpcional(camposApuntes, "Apunte");

        // condiciones and parametros are kept in step, because the placeholders are positional and
        // the Nth value binds to the Nth '?'.
        var condiciones = new List<string> { $"{C(campoAsiento)} = ?" };
        var parametros = new List<object?> { asientoOriginal };

        // Matches the day of the original entry with a half-open range, so any time of day stored
        // on the line still matches. For example, an entry at 10:30 on the 5th matches rows from
        // 00:00 on the 5th up to, but not including, 00:00 on the 6th.
        if (campoFechaApunte != null && fechaOriginal.HasValue)
        {
            var dia = fechaOriginal.Value;
            condiciones.Add($"{C(campoFechaApunte)} >= ? AND {C(campoFechaApunte)} < ?");
            parametros.Add(dia.Date);
            parametros.Add(dia.Date.AddDays(1));
        }
        if (campoSeccionApunte != null)
        {
            // The section is compared through ExpresionTextoTolerante on the column against the
            // section passed in, so the new entry's section also filters the original lines.
            condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoSeccionApunte)} = ?");
            parametros.Add(seccion);
        }

        var apuntesBase = new List<CalculoRectificativa.Apunte>();
        using (var cmd = connection.CreateCommand())
        {
            // The cost-centre column is selected only when it exists, which is why index 3 is read
            // only in that case. ORDER BY keeps the original line order when the Apunte column is
            // present.
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT {C(campoCuenta)}, {C(campoDebe)}, {C(campoHaber)}" +
                (campoCentroCoste != null ? $", {C(campoCentroCoste)}" : "") +
                $" FROM {C(tablaApuntes)} WHERE {string.Join(" AND ", condiciones)}" +
                (campoOrdenApunte != null ? $" ORDER BY {C(campoOrdenApunte)}" : ""));
            cmd.Transaction = transaction;
            // Parameter names are numbered from 1 in the same order as the conditions.
            int pos = 1;
            foreach (object? parametro in parametros)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(pos++), parametro ?? DBNull.Value);

            using DbDataReader reader = cmd.ExecuteReader();
            // A null amount reads as 0. Any other amount is converted with the invariant culture
            // and rounded to two decimals by Redondear2, so the opposite lines are built from
            // rounded figures.
            decimal Leer(int indice) => reader.IsDBNull(indice)
                ? 0m : Redondear2(Convert.ToDecimal(reader.GetValue(indice), CultureInfo.InvariantCulture));
            while (reader.Read())
            {
                // Account and cost centre are trimmed and default to "". The null check on
                // campoCentroCoste comes first, so column 3 is never touched when it was not
                // selected.
                apuntesBase.Add(new CalculoRectificativa.Apunte
                {
                    Cuenta = reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? "",
                    Debe = Leer(1),
                    Haber = Leer(2),
                    CentroCoste = campoCentroCoste == null || reader.IsDBNull(3)
                        ? "" : Convert.ToString(reader.GetValue(3), CultureInfo.InvariantCulture)?.Trim() ?? ""
                });
            }
        }
        if (apuntesBase.Count == 0) return null; // factura sin asiento: no hay nada que rectificar

        // The VAT and withholding accounts from the sales account settings, the customer code, the
        // total flag, the original base and the earlier calculation all go to
        // CalculoRectificativa, which returns the lines with debit and credit swapped.
        CuentaContableVentas cuentas = LeerCuentasContablesVentas(connection, transaction);
        List<CalculoRectificativa.Apunte> apuntesRectificativa =
            CalculoRectificativa.ApuntesRectificativa(
                apuntesBase, original.CodCliente,
                cuentas.IvaVentas, cuentas.IrpfVentas,
                total, original.BaseOriginal, calculo);

        // Currency falls back in order: the invoice's CodMoneda, then the configured currency,
        // then "EUR".
        string divisa = FirstValue(filaOriginal, "CodMoneda");
        if (string.IsNullOrWhiteSpace(divisa)) divisa = cuentas.CodMoneda;
        if (string.IsNullOrWhiteSpace(divisa)) divisa = "EUR";
        // An exchange rate of zero becomes 1, so amounts are never multiplied or divided by zero
        // later.
        decimal cambio = DecimalDeFila(filaOriginal, "Cambio");
        if (cambio == 0m) cambio = 1m;

        // Trim drops the trailing space when NombreFiscal is empty.
        string concepto = $"Fra. rectificativa Nº {numero} (rectifica Nº {original.NumFactura}) {original.NombreFiscal}".Trim();
        // CrearAsientoContable returns the new entry number, which every line of this entry
        // shares.
        int asiento = CrearAsientoContable(connection, transaction, tablaAsientos, fecha, seccion, divisa, cambio);
        // Each line is sent with ++orden, and orden is then replaced by the value
        // CrearApunteContable returns. Starting from 0, the first line goes as 1; if the call
        // returns 1, the second line goes as 2.
        int orden = 0;
        foreach (CalculoRectificativa.Apunte ap in apuntesRectificativa)
            orden = CrearApunteContable(connection, transaction, tablaApuntes, fecha, asiento,
                ++orden, seccion, ap.Cuenta, concepto, ap.Debe, ap.Haber, divisa, cambio, ap.CentroCoste);

        // Marca de contabilización en la propia factura.
        var camposFacturaSql = new List<string>();
        // AddSetIfExists adds a SET fragment and its value only for columns the invoice table has.
        // If none exist, the invoice row is not updated at all.
        var paramsFactura = new List<object?>();
        AddSetIfExists(camposFacturas, camposFacturaSql, paramsFactura, "Contabilizada", true);
        AddSetIfExists(camposFacturas, camposFacturaSql, paramsFactura, "Asiento", asiento);
        AddSetIfExists(camposFacturas, camposFacturaSql, paramsFactura, "FechaAsiento", fecha);
        if (camposFacturaSql.Count > 0)
        {
            // The update targets the new rectifying invoice by customer, by its new number and by
            // section. The number and section filters apply only when those columns exist.
            string campoTercero = ResolverCampoTercero(camposFacturas);
            string? campoNumFactura = ResolverCampoOpcional(camposFacturas, "NumFactura", "NFactura", "Factura", "Numero");
            string? campoSeccionFactura = ResolverCampoOpcional(camposFacturas, "Seccion", "Sección");
            var condFactura = new List<string> { $"{C(campoTercero)} = ?" };
            var paramsCondFactura = new List<object?> { original.CodCliente };
            // The new number is compared as invariant text through the tolerant expression, so a
            // text-typed number column still matches.
            if (campoNumFactura != null) { condFactura.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoNumFactura)} = ?"); paramsCondFactura.Add(numero.ToString(CultureInfo.InvariantCulture)); }
            if (campoSeccionFactura != null) { condFactura.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoSeccionFactura)} = ?"); paramsCondFactura.Add(seccion); }
            // Marca solo su propia entrada de serie rectificativa.
            AgregarCondicionRectificativa(camposFacturas, condFactura, paramsCondFactura, true);
            using var cmdFactura = connection.CreateCommand();
            cmdFactura.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"UPDATE {C(tablaFacturas)} SET {string.Join(", ", camposFacturaSql)} WHERE {string.Join(" AND ", condFactura)}");
            cmdFactura.Transaction = transaction;
            // SET values are bound before WHERE values, matching their order in the statement.
            // Swapping the two loops would write the filter values into the columns.
            int posF = 1;
            foreach (object? parametro in paramsFactura)
                DbEngineHelper.AgregarParametro(cmdFactura, DbEngineHelper.NombreParametro(posF++), parametro ?? DBNull.Value);
            foreach (object? parametro in paramsCondFactura)
                DbEngineHelper.AgregarParametro(cmdFactura, DbEngineHelper.NombreParametro(posF++), parametro ?? DBNull.Value);
            cmdFactura.ExecuteNonQuery();
        }
        // Returns the new entry number. The invoice stamp above has already run in the same
        // transaction.
        return asiento;
    }

    /// <summary>
    /// Wraps a full cancellation: total rectification, key R1, a fixed reason and no stock return.
    /// numeroRectificativa is ignored, and the result is the number of the document
    /// CrearFacturaRectificativa created.
    /// </summary>
    public int CrearFacturaRectificativaCliente(
        string codCliente,
        string numFacturaOriginal,
        string seccion,
        DateTime fechaRectificativa,
        int numeroRectificativa = 0 // conservado por compatibilidad; no se usa
    )
    {
        var solicitud = new SolicitudRectificativa
        {
            CodCliente = codCliente,
            NumFacturaOriginal = numFacturaOriginal,
            Seccion = seccion,
            Fecha = fechaRectificativa,
            Total = true,
            Clave = "R1",
            Motivo = "Anulación de la factura",
            DevolverStock = false
        };
        return CrearFacturaRectificativa(solicitud).Numero;
    }

    /// <summary>Borra el asiento contable (Asientos + sus Apuntes) de un
    /// documento concreto. Devuelve el número de apuntes borrados.</summary>
    private static int BorrarAsientoContableFactura(DbConnection connection, DbTransaction transaction, int asiento, string? seccion)
    {
        // Unlike the creation path, missing tables throw here, because a posted invoice whose
        // entry cannot be undone must stop the operation.
        string tablaAsientos = ResolverTablaExistente(connection, new[] { "Asientos" });
        string tablaApuntes = ResolverTablaExistente(connection, new[] { "Apuntes" });
        if (string.IsNullOrWhiteSpace(tablaAsientos) || string.IsNullOrWhiteSpace(tablaApuntes))
            throw new InvalidOperationException("La factura consta como contabilizada, pero no se han encontrado las tablas Asientos/Apuntes para deshacer el asiento.");

        HashSet<string> camposApuntes = ObtenerCamposTabla(connection, tablaApuntes);
        // The section filter is added only when the column exists and a non-blank section was
        // passed; otherwise every line with that entry number is deleted.
        string? campoSeccionApunte = ResolverCampoOpcional(camposApuntes, "Seccion", "Sección");

        // The entry-number column is always named Asiento here and is not resolved against the
        // table's columns.
        var condicionesApuntes = new List<string> { C("Asiento") + " = ?" };
        var parametrosApuntes = new List<object?> { asiento };
        if (campoSeccionApunte != null && !string.IsNullOrWhiteSpace(seccion))
        {
            condicionesApuntes.Add(C(campoSeccionApunte) + " = ?");
            parametrosApuntes.Add(seccion);
        }

        // Lines are deleted before the header, both in the caller's transaction. Only the count of
        // deleted lines is returned.
        int borrados;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                "DELETE FROM " + C(tablaApuntes) + " WHERE " + string.Join(" AND ", condicionesApuntes));
            int pos = 1;
            cmd.Transaction = transaction;
            foreach (object? parametro in parametrosApuntes)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(pos++), parametro ?? DBNull.Value);
            borrados = cmd.ExecuteNonQuery();
        }

        // The header table's section column is resolved separately, since the two tables may name
        // it differently or lack it.
        HashSet<string> camposAsientos = ObtenerCamposTabla(connection, tablaAsientos);
        string? campoSeccionAsiento = ResolverCampoOpcional(camposAsientos, "Seccion", "Sección");

        var condicionesAsientos = new List<string> { C("Asiento") + " = ?" };
        var parametrosAsientos = new List<object?> { asiento };
        if (campoSeccionAsiento != null && !string.IsNullOrWhiteSpace(seccion))
        {
            condicionesAsientos.Add(C(campoSeccionAsiento) + " = ?");
            parametrosAsientos.Add(seccion);
        }

        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                "DELETE FROM " + C(tablaAsientos) + " WHERE " + string.Join(" AND ", condicionesAsientos));
            int pos = 1;
            cmd.Transaction = transaction;
            foreach (object? parametro in parametrosAsientos)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(pos++), parametro ?? DBNull.Value);
            // The number of deleted header rows is not checked or returned.
            cmd.ExecuteNonQuery();
        }

        return borrados;
    }

    /// <summary>
    /// Albaranes (cliente, número, sección) que señalan una factura en
    /// la tabla de albaranes. Se lee de la tabla real porque a veces las líneas
    /// del documento no traen albarán informado.
    /// </summary>
    private static List<(string Cliente, int Numero, string Seccion)> ObtenerAlbaranesPorFactura(
        DbConnection connection, DbTransaction? transaction, string tablaAlbaranes,
        string codCliente, string numFacturaTexto, string? seccion)
    {
        // Unlike the supplier lookup below, a missing number or invoice column throws instead of
        // returning an empty list.
        HashSet<string> camposAlbaran = ObtenerCamposTabla(connection, tablaAlbaranes);
        string campoTercero = ResolverCampoTercero(camposAlbaran);
        string? campoNumero = ResolverCampoOpcional(camposAlbaran, "NumAlbaran", "NAlbaran", "Numero");
        string? campoFactura = ResolverCampoOpcional(camposAlbaran, "NumFactura", "NFactura");
        string? campoSeccion = ResolverCampoOpcional(camposAlbaran, "Seccion", "Sección");
        if (campoNumero == null || campoFactura == null)
            throw new InvalidOperationException("No se han encontrado los campos NumAlbaran/NumFactura en VenAlba.");

        // Filters by customer and by the invoice number as text through the tolerant expression;
        // section is added only when the column exists and one was passed.
        var condiciones = new List<string>
        {
            C(campoTercero) + " = ?",
            DbEngineHelper.ExpresionTextoTolerante(campoFactura) + " = ?"
        };
        var parametros = new List<object?> { codCliente, numFacturaTexto };
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            condiciones.Add(C(campoSeccion) + " = ?");
            parametros.Add(seccion);
        }

        var resultado = new List<(string, int, string)>();
        using var cmd = connection.CreateCommand();
        // The aliases Cli, Num and Sec let each row be read with FirstValue whatever the real
        // column names are.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C(campoTercero)} AS Cli, {C(campoNumero)} AS Num" +
            (campoSeccion == null ? "" : ", " + C(campoSeccion) + " AS Sec") +
            $" FROM {C(tablaAlbaranes)} WHERE {string.Join(" AND ", condiciones)}");
        int pos = 1;
        cmd.Transaction = transaction;
        foreach (object? parametro in parametros)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(pos++), parametro ?? DBNull.Value);
        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var fila = ReaderToDictionary(reader);
            string cli = FirstValue(fila, "Cli");
            // Without a section column, the section passed in is used for every row. A blank
            // section is stored as "0", and rows whose number is not an integer are skipped.
            string sec = campoSeccion == null ? seccion! : FirstValue(fila, "Sec");
            if (int.TryParse(FirstValue(fila, "Num"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int num))
                resultado.Add((cli, num, string.IsNullOrWhiteSpace(sec) ? "0" : sec));
        }
        return resultado;
    }

    /// <summary>
    /// Diagnóstico de los albaranes de un cliente. Muestra (siempre con
    /// TOP para no leer la tabla entera) qué números/facturas hay realmente para
    /// ese cliente, y si coinciden con el buscado en texto.
    /// Si el diagnóstico no ha podido hacerse, devuelve el motivo.
    /// </summary>
    private static string DiagnosticarAlbaranesCliente(
        DbConnection connection, DbTransaction? transaction, string tablaAlbaranes,
        string codCliente, string numFacturaBuscado)
    {
        // Any exception is turned into the returned text, so a failed diagnosis does not abort the
        // caller.
        try
        {
            HashSet<string> camposAlbaran = ObtenerCamposTabla(connection, tablaAlbaranes);
            string campoTercero = ResolverCampoTercero(camposAlbaran);
            string? campoNumero = ResolverCampoOpcional(camposAlbaran, "NumAlbaran", "NAlbaran", "Numero");
            string? campoFactura = ResolverCampoOpcional(camposAlbaran, "NumFactura", "NFactura");
            string? campoSeccion = ResolverCampoOpcional(camposAlbaran, "Seccion", "Sección");
            if (campoNumero == null || campoFactura == null)
                return " (Diagnóstico: no se han podido localizar los campos NumAlbaran/NumFactura en VenAlba para comparar.)";

            string selSeccion = campoSeccion == null ? "" : $", {C(campoSeccion)} AS Sec";
            using var cmd = connection.CreateCommand();
            // Reads at most 15 of the customer's delivery notes, with the same limit passed to
            // ConTope, and binds only the customer code.
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                ConTope(
                    $"SELECT TOP 15 {C(campoNumero)} AS Num, {C(campoFactura)} AS Fra{selSeccion} " +
                    $"FROM {C(tablaAlbaranes)} WHERE {C(campoTercero)} = ?",
                    15));
            int pos = 1;
            cmd.Transaction = transaction;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(pos++), codCliente);

            var detalles = new List<string>();
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var fila = ReaderToDictionary(reader);
                    string num = FirstValue(fila, "Num");
                    string fra = FirstValue(fila, "Fra");
                    string sec = campoSeccion == null ? "-" : FirstValue(fila, "Sec");
                    // The stored invoice number is trimmed and compared case-insensitively, but
                    // the searched value is not trimmed. For example, a stored " 123" matches
                    // "123".
                    bool coincide = string.Equals(fra?.Trim(), numFacturaBuscado, StringComparison.OrdinalIgnoreCase);
                    detalles.Add($"Albarán {num} (Sección='{sec}'): NumFactura guardado='{fra}'{(coincide ? " [COINCIDE en texto]" : "")}");
                }
            }
            // Every returned text starts with a space and is wrapped in parentheses, so it can be
            // appended after another sentence.
            if (detalles.Count == 0)
                return $" (Diagnóstico: no existe ningún albarán en VenAlba para el cliente {codCliente}.)";
            return $" (Diagnóstico, albaranes de este cliente encontrados en VenAlba: {string.Join(" | ", detalles)})";
        }
        catch (Exception ex)
        {
            return $" (Diagnóstico no disponible: {ex.Message})";
        }
    }

    // ============================================================
    // FACTURAS DE PROVEEDOR - LECTURA PURA
    //   La regla del origen de una factura según los albaranes que la
    //   señalan está centralizada en
    //   SolvaDor.Shared.Documentos.ReglasFacturaDeProveedor.
    //   Aquí solo se LEE.
    // ============================================================

    /// <summary>
    /// Devuelve el número INTERNO de cada albarán de compra que señala una
    /// factura de proveedor. La comparación con el campo NumFactura de los
    /// albaranes se hace con ExpresionTextoTolerante.
    /// </summary>
    private static List<int> AlbaranesQueSenalanLaFactura(DbConnection connection, DbTransaction? transaction, string tablaAlbaranes, string codProveedor, int numeroInterno, string? seccion)
    {
        var resultado = new List<int>();
        // A non-positive internal number returns an empty list without querying.
        if (numeroInterno <= 0)
            return resultado;

        HashSet<string> campos = ObtenerCamposTabla(connection, tablaAlbaranes);
        // An empty column set means the table could not be read, so there is nothing to match.
        if (campos.Count == 0)
            return resultado;

        string campoTercero = ResolverCampoTercero(campos);
        string? campoNumero = ResolverCampoOpcional(campos, "NumAlbaran", "NAlbaran", "Numero");
        // Here the invoice column may also be named Factura, and missing columns return an empty
        // list instead of throwing.
        string? campoFactura = ResolverCampoOpcional(campos, "NumFactura", "NFactura", "Factura");
        string? campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        if (campoNumero == null || campoFactura == null)
            return resultado;

        var condiciones = new List<string>
        {
            C(campoTercero) + " = ?",
            DbEngineHelper.ExpresionTextoTolerante(campoFactura) + " = ?"
        };
        // The internal number is bound as invariant text to match the tolerant text comparison.
        var parametros = new List<object?> { codProveedor, numeroInterno.ToString(CultureInfo.InvariantCulture) };
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            condiciones.Add(C(campoSeccion) + " = ?");
            parametros.Add(seccion);
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C(campoNumero)} FROM {C(tablaAlbaranes)} WHERE {string.Join(" AND ", condiciones)}");
        // The transaction is set only when one is given, so this also works on a connection
        // without a transaction.
        if (transaction != null)
            cmd.Transaction = transaction;
        int pos = 1;
        foreach (object? parametro in parametros)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(pos++), parametro ?? DBNull.Value);

        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Null numbers are skipped, and only values that parse to a positive integer are kept.
            if (reader.IsDBNull(0))
                continue;
            string n = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (int.TryParse(n, NumberStyles.Any, CultureInfo.InvariantCulture, out int numero) && numero > 0)
                resultado.Add(numero);
        }

        return resultado;
    }

    /// <summary>
    /// Recibos que lleva una factura de proveedor, a partir de ComRecibos:
    /// si tiene alguno, si alguno está contabilizado y el valor numérico
    /// leído de cada uno.
    /// </summary>
    private static (bool TieneRecibos, bool AlgunPagado, List<decimal> Importes) RecibosDeLaFacturaDeProveedor(DbConnection connection, DbTransaction? transaction, string codProveedor, int numeroInterno, string? seccion)
    {
        var importes = new List<decimal>();
        bool algunPagado = false;

        HashSet<string> campos = ObtenerCamposTabla(connection, "ComRecibos");
        // No readable ComRecibos columns, or a non-positive number, returns "no receipts" without
        // querying.
        if (campos.Count == 0 || numeroInterno <= 0)
            return (false, false, importes);

        string? campoNumFactura = ResolverCampoOpcional(campos, "NumFactura", "NFactura", "Factura");
        string? campoNumRecibo = ResolverCampoOpcional(campos, "NumRecibo", "Recibo");
        string? campoContabilizado = ResolverCampoOpcional(campos, "Contabilizado");
        string? campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        string? campoCodProveedor = ResolverCampoOpcional(campos, "CodProveedor", "Proveedor", "CodigoProveedor");
        // Only the invoice-number column is required; the supplier and section filters are added
        // when their columns exist and values are non-blank.
        if (campoNumFactura == null)
            return (false, false, importes);

        var condiciones = new List<string> { DbEngineHelper.ExpresionTextoTolerante(campoNumFactura) + " = ?" };
        var parametros = new List<object?> { numeroInterno.ToString(CultureInfo.InvariantCulture) };
        if (campoCodProveedor != null && !string.IsNullOrWhiteSpace(codProveedor))
        {
            condiciones.Add(C(campoCodProveedor) + " = ?");
            parametros.Add(codProveedor);
        }
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            condiciones.Add(C(campoSeccion) + " = ?");
            parametros.Add(seccion);
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT * FROM {C("ComRecibos")} WHERE {string.Join(" AND ", condiciones)}");
        if (transaction != null)
            cmd.Transaction = transaction;
        int pos = 1;
        foreach (object? parametro in parametros)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(pos++), parametro ?? DBNull.Value);

        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var fila = ReaderToDictionary(reader);
            // Every row adds exactly one value, parsed from the receipt-number column. When that
            // column is missing, null or not numeric, 0 is added instead, so the list length
            // always equals the number of rows.
            if (campoNumRecibo != null && fila.TryGetValue(campoNumRecibo, out object? n) && n != null && !DBNull.Value.Equals(n)
                && decimal.TryParse(Convert.ToString(n, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal importe))
            {
                importes.Add(importe);
            }
            else
            {
                importes.Add(0m);
            }
            // Any row whose Contabilizado converts to true sets algunPagado. A value that cannot
            // be converted is ignored rather than failing the read.
            if (campoContabilizado != null && fila.TryGetValue(campoContabilizado, out object? c) && c != null && !DBNull.Value.Equals(c))
            {
                try { if (Convert.ToBoolean(c, CultureInfo.InvariantCulture)) algunPagado = true; }
                catch (InvalidCastException) { /* un valor no booleano se deja como no pagado */ }
                catch (FormatException) { /* idem */ }
            }
        }
        // TieneRecibos is true exactly when at least one row was read.
        return (importes.Count > 0, algunPagado, importes);
    }

    public SolvaDor.Shared.Documentos.SituacionFacturaDeProveedor SituacionDeLaFacturaDeProveedor(DocumentoConfig config, DocumentoCabecera factura)
    {
        // Accepts only supplier invoices. It opens its own connection and reads without a
        // transaction.
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (factura == null) throw new ArgumentNullException(nameof(factura));
        if (!config.EsFactura || !EsDocumentoProveedor(config))
            throw new InvalidOperationException("Esto solo vale para una factura de PROVEEDOR.");
        using DbConnection connection = CrearConexion();
        connection.Open();
        return SituacionEnConexion(connection, null, config, factura);
    }

    /// <summary>
    /// Lectura completa de la situación en una conexión y, si se pasa, dentro
    /// de una transacción ya abierta.
    /// </summary>
    private static SolvaDor.Shared.Documentos.SituacionFacturaDeProveedor SituacionEnConexion(DbConnection connection, DbTransaction? transaction, DocumentoConfig config, DocumentoCabecera factura)
    {
        // The delivery-note table always comes from the supplier delivery-note config. The
        // supplier code is taken from factura.CodCliente for both reads, and the receipt values
        // are discarded here.
        string tablaAlbaranes = DocumentoConfig.AlbaranProveedor.TablaCabecera;
        List<int> albaranes = AlbaranesQueSenalanLaFactura(connection, transaction, tablaAlbaranes, factura.CodCliente, factura.Numero, factura.Seccion);

        (bool tieneRecibos, bool algunPagado, _) = RecibosDeLaFacturaDeProveedor(connection, transaction, factura.CodCliente, factura.Numero, factura.Seccion);

        HashSet<string> campos = ObtenerCamposTabla(connection, config.TablaCabecera);
        bool contabilizada = FacturaDeProveedorContabilizada(connection, transaction, config.TablaCabecera, campos, factura);

        // Origen depends only on how many delivery notes point at the invoice; the receipt and
        // posted flags are reported as read.
        return new SolvaDor.Shared.Documentos.SituacionFacturaDeProveedor
        {
            Origen = SolvaDor.Shared.Documentos.ReglasFacturaDeProveedor.OrigenSegunLosAlbaranes(albaranes.Count),
            AlbaranesQueLaSenalan = albaranes.Count,
            TieneRecibos = tieneRecibos,
            AlgunReciboPagado = algunPagado,
            EstaContabilizada = contabilizada
        };
    }

    private static bool FacturaDeProveedorContabilizada(DbConnection connection, DbTransaction? transaction, string tablaFacturas, HashSet<string> campos, DocumentoCabecera factura)
    {
        // Without columns for the invoice table it reports "not posted". The row itself is read
        // with the number as invariant text.
        if (campos.Count == 0)
            return false;
        Dictionary<string, object?>? fila = LeerFacturaClienteFisica(connection, transaction, tablaFacturas, factura.CodCliente, factura.Numero.ToString(CultureInfo.InvariantCulture), factura.Seccion);
        if (fila == null)
            return false;

        // La columna de contabilizada puede llegar como booleano o como texto
        // ("False"/"True"); Convert.ToBoolean cubre ambos casos.
        foreach (string nombre in new[] { "Contabilizada", "Contabilizado" })
        {
            // The first column that converts to true wins. A false Contabilizada still lets
            // Contabilizado be checked, and an unconvertible value moves on to the next column.
            if (fila.TryGetValue(nombre, out object? valor) && valor != null && !DBNull.Value.Equals(valor))
            {
                try
                {
                    if (Convert.ToBoolean(valor, CultureInfo.InvariantCulture))
                        return true;
                }
                catch (InvalidCastException)
                {
                    // Un valor que no es booleano: se sigue comprobando otras columnas.
                }
                catch (FormatException)
                {
                    // Idem.
                }
            }
        }

        // Si la traza de asiento está rellena, la factura ya está contabilizada.
        if (fila.TryGetValue("Asiento", out object? asiento) && asiento != null && !DBNull.Value.Equals(asiento))
        {
            // A non-empty entry number other than "0" counts as posted. For example, "0" and ""
            // fall through to false, while "57" returns true.
            string textoAsiento = Convert.ToString(asiento, CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (textoAsiento.Length > 0 && textoAsiento != "0")
                return true;
        }

        return false;
    }
}
