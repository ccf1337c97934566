/*
 * These helpers update invoice and delivery-note rows inside a transaction the caller passes in,
 * and give sales invoices an official serial number. Each update method first reads the table's
 * columns and picks whichever of several alternative column names exists. It then builds its SQL
 * only from the columns that are present and binds the SET values before the WHERE values, so they
 * line up with the positional placeholders. AsignarNumeroOficial runs in a fixed order. It
 * validates the pending invoice, reads the existing serial numbers and the series counter, and
 * reserves the next number with a conditional update. It then rewrites the serial and QR fields in
 * the insert lists and creates the official record. PrepararNumeracionOficial returns null for
 * suppliers and throws for sales, and a null context turns the turn-taking and numbering methods
 * into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Marks one invoice as posted with its entry number and date. The update must touch exactly
    /// one row, so zero or several matches throw instead of being accepted.
    /// </summary>
    private static void ActualizarFacturaContabilizada(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        string codCliente,
        int numeroFactura,
        string? seccion,
        int asiento,
        DateTime fechaAsiento)
    {
        var campos = ObtenerCamposTabla(connection, tablaFacturas);
        var campoTercero = ResolverCampoTercero(campos);
        // Leading '[' or '"' is stripped before the prefix test. For example, "[ComFacturas]"
        // starts with "Com" and so looks for NOrden first, while any other table looks for
        // NumFactura first.
        var campoNumero = tablaFacturas.TrimStart('[', '"').StartsWith("Com", StringComparison.OrdinalIgnoreCase)
            ? ResolverCampoOpcional(campos, "NOrden", "NFactura", "Factura", "Numero")
            : ResolverCampoOpcional(campos, "NumFactura", "NFactura", "Factura", "Numero");
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        var campoFecha = ResolverCampoOpcional(campos, "FechaFactura", "FechaFact");

        // Without a number column the WHERE could not single out one invoice, so the method throws
        // rather than match by client alone.
        if (campoNumero == null)
        {
            throw new InvalidOperationException(
                $"No se puede marcar la factura {numeroFactura} como contabilizada: la tabla {tablaFacturas} no tiene columna de número interno.");
        }

        var sets = new List<string>();
        var valoresUpdate = new List<object?>();

        // Each present column adds one SET clause and one value in step. If the table has none of
        // the three, the method returns without updating anything and without an error.
        AddSetIfExists(campos, sets, valoresUpdate, "Contabilizada", true);
        AddSetIfExists(campos, sets, valoresUpdate, "Asiento", asiento);
        AddSetIfExists(campos, sets, valoresUpdate, "FechaAsiento", fechaAsiento);

        if (sets.Count == 0)
        {
            return;
        }

        // The number goes through ExpresionTextoTolerante and is bound as invariant text. For
        // example, 1234 becomes "1234", never a culture-formatted "1.234".
        var where = new List<string>
        {
            $"{C(campoTercero)} = ?",
            $"{DbEngineHelper.ExpresionTextoTolerante(campoNumero)} = ?"
        };
        var whereValues = new List<object?>
        {
            codCliente,
            numeroFactura.ToString(CultureInfo.InvariantCulture)
        };

        // The section narrows the match only when the column exists and a non-blank section was
        // given. Otherwise invoices with the same client and number in different sections could
        // all match, and the row-count check below would reject the update.
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{C(campoSeccion)} = ?");
            whereValues.Add(seccion);
        }

        // Restricts the invoice date column to the posting day, a half-open range from day D at
        // 00:00 up to D+1 at 00:00. An invoice dated on any other day matches no row and makes the
        // method throw.
        if (campoFecha != null)
        {
            where.Add($"{C(campoFecha)} >= ?");
            whereValues.Add(fechaAsiento.Date);
            where.Add($"{C(campoFecha)} < ?");
            whereValues.Add(fechaAsiento.Date.AddDays(1));
        }

        using var cmd = connection.CreateCommand();
        // Parameters are bound by position after NumerarPlaceholders, so the binding order below
        // (SET values, then WHERE values, starting at 1) must follow the order of the '?' marks in
        // the text.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {C(tablaFacturas)} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}");

        var index = 1;
        // Attaching the caller's transaction makes the update part of the same unit of work as the
        // other writes.
        cmd.Transaction = transaction;

        foreach (var valor in valoresUpdate)
        {
            // Null values are sent as DBNull.Value, which is how ADO.NET parameters carry SQL
            // NULL.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
        }

        foreach (var valor in whereValues)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
        }

        var filas = cmd.ExecuteNonQuery();
        // Zero rows means no invoice matched the client, number, section and day. More than one
        // row means the key was ambiguous. Both cases throw.
        if (filas != 1)
        {
            throw new InvalidOperationException(
                $"Al marcar la factura {numeroFactura} ({codCliente}, sección {seccion}) como contabilizada con el asiento {asiento} " +
                $"se habrían tocado {filas} filas de {tablaFacturas} en vez de una. No se ha creado nada.");
        }
    }

    /// <summary>
    /// Resets an invoice's posting state: Contabilizada false, and Asiento and FechaAsiento NULL.
    /// Unlike ActualizarFacturaContabilizada, it always uses the sales-invoice column names, has no
    /// date filter, returns quietly when the number column is missing and does not check how many
    /// rows changed.
    /// </summary>
    private static void PrepararEstadoContableFacturaCliente(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        string codCliente,
        int numeroFactura,
        string? seccion)
    {
        var campos = ObtenerCamposTabla(connection, tablaFacturas);
        var campoTercero = ResolverCampoTercero(campos);
        var campoNumero = ResolverCampoOpcional(campos, "NumFactura", "NFactura", "Factura", "Numero");
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");

        if (campoNumero == null)
        {
            return;
        }

        var sets = new List<string>();
        var valoresUpdate = new List<object?>();

        AddSetIfExists(campos, sets, valoresUpdate, "Contabilizada", false);
        // DBNull.Value is stored directly here, so the later '?? DBNull.Value' leaves it
        // unchanged.
        AddSetIfExists(campos, sets, valoresUpdate, "Asiento", DBNull.Value);
        AddSetIfExists(campos, sets, valoresUpdate, "FechaAsiento", DBNull.Value);

        if (sets.Count == 0)
        {
            return;
        }

        var where = new List<string>
        {
            $"{C(campoTercero)} = ?",
            $"{DbEngineHelper.ExpresionTextoTolerante(campoNumero)} = ?"
        };
        var whereValues = new List<object?>
        {
            codCliente,
            numeroFactura.ToString(CultureInfo.InvariantCulture)
        };

        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{C(campoSeccion)} = ?");
            whereValues.Add(seccion);
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {C(tablaFacturas)} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}");

        var index = 1;
        cmd.Transaction = transaction;

        foreach (var valor in valoresUpdate)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
        }

        foreach (var valor in whereValues)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks a delivery note as invoiced, then reads back the invoice-number column to confirm the
    /// write. A missing number column or no billing columns at all throw rather than skip.
    /// </summary>
    private static void MarcarAlbaranFacturado(
        DbConnection connection,
        DbTransaction transaction,
        string tablaAlbaranes,
        string codCliente,
        int numAlbaran,
        string? seccion,
        int numeroFactura,
        DateTime fechaFactura)
    {
        var campos = ObtenerCamposTabla(connection, tablaAlbaranes);
        var campoTercero = ResolverCampoTercero(campos);
        var campoNumero = ResolverCampoOpcional(campos, "NumAlbaran", "NAlbaran", "Numero");
        var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
        var campoFactura = ResolverCampoOpcional(campos, "NumFactura", "NFactura");

        if (campoNumero == null)
        {
            throw new InvalidOperationException("No se ha encontrado el campo NumAlbaran en VenAlba.");
        }

        var sets = new List<string>();
        var valoresUpdate = new List<object?>();

        AddSetIfExists(campos, sets, valoresUpdate, "Facturado", true);
        // Both name variants of the invoice number and of the invoice date are written when
        // present. The number is stored as invariant text so the read-back comparison can match it
        // exactly.
        AddSetIfExists(campos, sets, valoresUpdate, "NumFactura", numeroFactura.ToString(CultureInfo.InvariantCulture));
        AddSetIfExists(campos, sets, valoresUpdate, "NFactura", numeroFactura.ToString(CultureInfo.InvariantCulture));
        AddSetIfExists(campos, sets, valoresUpdate, "FechaFactura", fechaFactura);
        AddSetIfExists(campos, sets, valoresUpdate, "FechaFact", fechaFactura);

        if (sets.Count == 0)
        {
            throw new InvalidOperationException("No hay campos de facturación en VenAlba para marcar el albarán como facturado.");
        }

        var where = new List<string>
        {
            $"{C(campoTercero)} = ?",
            $"{C(campoNumero)} = ?"
        };
        // The delivery-note number is bound as an int and compared directly, without the tolerant
        // text expression used for invoices.
        var whereValues = new List<object?> { codCliente, numAlbaran };

        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{C(campoSeccion)} = ?");
            whereValues.Add(seccion);
        }

        var sqlUpdate =
            $"UPDATE {C(tablaAlbaranes)} SET {string.Join(", ", sets)} " +
            $"WHERE {string.Join(" AND ", where)}";

        using (var cmdUpdate = connection.CreateCommand())
        {
            cmdUpdate.CommandText = DbEngineHelper.NumerarPlaceholders(sqlUpdate);
            var index = 1;
            cmdUpdate.Transaction = transaction;

            foreach (var valor in valoresUpdate)
            {
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
            }

            foreach (var valor in whereValues)
            {
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
            }

            // Only zero affected rows is an error here; several matching delivery notes are all
            // marked.
            if (cmdUpdate.ExecuteNonQuery() == 0)
            {
                throw new InvalidOperationException(
                    $"No se ha podido marcar el albarán como facturado. Cliente={codCliente}, NumAlbaran={numAlbaran}, Seccion={seccion}.");
            }
        }

        // The read-back reuses the same WHERE clauses and values. Because ResolverCampoOpcional
        // tries NumFactura before NFactura, NumFactura is the column checked when both exist.
        if (campoFactura != null)
        {
            using var cmdCheck = connection.CreateCommand();
            cmdCheck.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT {C(campoFactura)} AS Fra FROM {C(tablaAlbaranes)} WHERE {string.Join(" AND ", where)}");
            var index = 1;
            cmdCheck.Transaction = transaction;

            foreach (var valor in whereValues)
            {
                DbEngineHelper.AgregarParametro(cmdCheck, DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
            }

            var valorRelectura = cmdCheck.ExecuteScalar();
            // ExecuteScalar gives null when no row is returned and DBNull when the column is NULL,
            // and both show as "(NULL)". A stored "  42 " trims to "42" and matches invoice 42,
            // while "(NULL)" never matches.
            var textoRelectura = valorRelectura == null || valorRelectura is DBNull ? "(NULL)" : valorRelectura.ToString() ?? "(NULL)";
            var esperado = numeroFactura.ToString(CultureInfo.InvariantCulture);

            if (!string.Equals(textoRelectura.Trim(), esperado, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Se ha marcado el albarán como facturado, pero al releer el campo {C(campoFactura)} de {tablaAlbaranes} para " +
                    $"Cliente={codCliente}, NumAlbaran={numAlbaran}, Seccion={seccion}, contiene '{textoRelectura}' en vez de '{esperado}'. " +
                    $"Se cancela la factura para no dejar datos inconsistentes. Este mensaje es el diagnóstico que hacía falta: revísalo antes de reintentar.");
            }
        }
    }

    // Redondeo a dos decimales, los medios hacia fuera del cero.
    private static decimal Redondear2(decimal value)
    {
        // For example, 2.345 gives 2.35 and -2.345 gives -2.35, where the default to-even rounding
        // would give 2.34.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Builds a fixed configuration for the credit-note window. It is header-only (TablaLineas is
    /// empty), stores its number in VenFacturas.NumFactura and is blocked once invoiced.
    /// </summary>
    private static DocumentoConfig CrearConfigAbonoCliente()
    {
        return new DocumentoConfig
        {
            TipoDocumento = TipoDocumento.AlbaranCliente,
            TituloVentana = "Abono cliente",
            EtiquetaNumero = "Nº Abono",
            TextoTipoDocumento = "Abono Cliente",
            TablaCabecera = "VenFacturas",
            TablaLineas = string.Empty,
            CampoNumero = "NumFactura",
            UsaCampoPedido = false,
            ValorPedido = false,
            MuestraFacturacion = false,
            BloquearSiFacturado = true
        };
    }

    /// <summary>
    /// Runs its check only when deleting a non-supplier delivery note. A null config or header
    /// skips it. The invoiced lookup runs with no transaction, and a hit throws with the invoice
    /// reference it found.
    /// </summary>
    private static void ComprobarAlbaranVentaModificable(DbConnection connection, DocumentoConfig? config, DocumentoCabecera? cabecera)
    {
        if (config == null || cabecera == null) return;
        if (!EsEliminacionAlbaran(config) || EsDocumentoProveedor(config)) return;

        if (AlbaranYaFacturado(connection, null, config, cabecera, out var referenciaFactura))
        {
            throw new InvalidOperationException(
                SolvaDor.Shared.Fiscal.Oficial.ReglasRegistroOficial.MensajeAlbaranFacturado(referenciaFactura));
        }
    }

    // Reemplaza el valor de un campo en la lista de inserción, sea cual sea el orden en que convenga
    // calcularlo (la URL del QR necesita el número de serie que todavía no existe).
    private static void ReemplazarEnInsert(
        HashSet<string> campos,
        List<string> insertFields,
        List<object?> insertValues,
        string campo,
        object? valor)
    {
        // insertFields and insertValues are parallel lists, so an entry is removed at the same
        // index from both to keep them aligned. Only the first case-insensitive match of C(campo)
        // is removed before the field is added again.
        var campoSql = C(campo);
        var indice = insertFields.FindIndex(f => f.Equals(campoSql, StringComparison.OrdinalIgnoreCase));

        if (indice >= 0)
        {
            insertFields.RemoveAt(indice);
            insertValues.RemoveAt(indice);
        }

        AddInsertIfExists(campos, insertFields, insertValues, campo, valor);
    }

    // El código del cliente varios de las opciones del programa; vacío si no está puesto.
    private static string LeerCodClienteVarios()
    {
        // A null code or any exception while reading the options gives an empty string, which
        // EsVentaDeMostrador treats as "no counter client".
        try { return (SolvaDor.Shared.Context.SolvaDorRuntimeContext.Opciones.CodCliVarios ?? "").Trim(); }
        catch { return ""; }
    }

    private static bool EsVentaDeMostrador(ContextoNumeracionOficial? contexto, string? codCliente)
    {
        // An empty configured code never matches, so a blank client code is not taken as a counter
        // sale.
        var varios = (contexto?.CodClienteVarios ?? "").Trim();
        if (varios.Length == 0) return false;

        // Comparación exacta del código, con sus ceros.
        return string.Equals(varios, (codCliente ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Motivo por el que la licencia no permite facturar; vacío si lo permite.
    /// </summary>
    public static string PorQueNoFacturaLaLicencia()
    {
        // Reads the official-record configuration fresh on each call. It passes whether records
        // are generated and whether the environment is Pruebas.
        var config = new SolvaDor.Modules.Tablas.Configuracion.Repositories.RegistroOficialRepository().Leer();
        return SolvaDor.Modules.Licencias.Services.LicenciaDelPrograma.PorQueNoSePuedeFacturar(
            SolvaDor.Shared.Fiscal.Oficial.ReglasRegistroOficial.GeneraRegistros(config),
            config.Entorno == SolvaDor.Shared.Fiscal.Oficial.EntornoAeat.Pruebas);
    }

    private static ContextoNumeracionOficial? PrepararNumeracionOficial(DbConnection connection, bool esProveedor)
    {
        // Suppliers get a null context, so later numbering steps do nothing for them. Every sales
        // call ends in the exception below.
        if (esProveedor) return null;

        // La edición gratuita no emite facturas de venta ni tickets.
        throw new InvalidOperationException(
            "Esta es la edición gratuita de DorneMex, que no emite facturas de venta (ni tickets). " +
            "Puedes hacer presupuestos, pedidos y albaranes, y registrar las facturas de tus proveedores. " +
            "Para facturar, instala la edición completa.");
    }

    private static void CogerElTurnoSiEsVenta(DbConnection connection, DbTransaction transaction, ContextoNumeracionOficial? contexto)
    {
        // With no context there is no turn to take, so supplier documents skip it.
        if (contexto == null) return;

        SolvaDor.Modules.Tablas.Configuracion.Repositories.CadenaVerifactuEnBaseDatos.CogerElTurno(connection, transaction);
    }

    private static string? AsignarNumeroOficial(
        DbConnection connection,
        DbTransaction transaction,
        ContextoNumeracionOficial? contexto,
        string tablaFacturas,
        HashSet<string> campos,
        List<string> insertFields,
        List<object?> insertValues,
        string? seccion,
        char letra,
        DateTime fechaFactura,
        SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.DatosSustitucionF3? sustitucion = null)
    {
        // Returns null with no context, leaving the insert lists as they are. Otherwise it returns
        // the serial it wrote into them.
        if (contexto == null) return null;

        // The turn is taken before any counter or serial is read, so all the reads below happen
        // after it.
        SolvaDor.Modules.Tablas.Configuracion.Repositories.CadenaVerifactuEnBaseDatos.CogerElTurno(connection, transaction);
        var campoNumeroSerie = ResolverCampoOpcional(campos, CampoNumSerieFactura)
            ?? throw new InvalidOperationException("Falta el campo VenFacturas.NumSerieFactura: aplica Actualiza.dbq.");

        var campoFecha = ResolverCampoOpcional(campos, "FechaFactura", "FechaFact");
        // NormalizarSeccion signals failure with null plus an error text, which is thrown as is.
        var seccionNormalizada = SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.NormalizarSeccion(seccion, out var errorSeccion)
            ?? throw new InvalidOperationException(errorSeccion);

        var anio = fechaFactura.Year;
        var prefijo = SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.Prefijo(seccionNormalizada, letra, anio);

        // Validation runs before any counter is written, so an invalid invoice throws without
        // using up a number.
        var fila = ValidarFacturaOficial(contexto, campos, insertFields, insertValues, letra, fechaFactura, out var filaFactura, out var tipoFacturaAeat, sustitucion);

        var existentes = new List<string?>();
        DateTime? ultimaFechaSerie = null;
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // The date column is selected only when present, and it is then read at ordinal 1.
            var select = campoFecha == null ? "" : $", {C(campoFecha)}";
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT {C(campoNumeroSerie)}{select} FROM {C(tablaFacturas)} WHERE {C(campoNumeroSerie)} LIKE ?");
            // Collects every stored serial that starts with the section/letter/year prefix.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), prefijo + "%");
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var numeroLeido = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
                existentes.Add(numeroLeido);

                // The latest series date counts only rows with a non-null date and a serial that
                // NumeracionOficial.TryParse accepts.
                if (campoFecha == null || reader.IsDBNull(1)) continue;
                if (!SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.TryParse(numeroLeido, out _, out _, out _, out _))
                {
                    continue;
                }

                var fecha = Convert.ToDateTime(reader.GetValue(1), CultureInfo.InvariantCulture);
                if (ultimaFechaSerie == null || fecha > ultimaFechaSerie.Value)
                {
                    ultimaFechaSerie = fecha;
                }
            }
        }

        // Derives the sequence already in use from the stored serial numbers, independently of the
        // counter table.
        var secuencia = SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.UltimaSecuencia(existentes, prefijo);

        // Outside Postgres, the counter row is first updated with Ultimo set to itself within the
        // transaction, before it is read. This changes no value.
        if (!DbEngineHelper.EsPostgres)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"UPDATE {C(TablaSeriesFacturacion)} SET {C("Ultimo")} = {C("Ultimo")} WHERE {C("Seccion")} = ? AND {C("Letra")} = ? AND {C("Anio")} = ?");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), seccionNormalizada);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), letra.ToString());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), anio);
            cmd.ExecuteNonQuery();
        }

        int? ultimoSerie = null;
        using (var cmdSelect = connection.CreateCommand())
        {
            cmdSelect.Transaction = transaction;
            // MAX returns DBNull when no counter row exists, which leaves ultimoSerie null and
            // leads to the INSERT branch below.
            cmdSelect.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT MAX({C("Ultimo")}) FROM {C(TablaSeriesFacturacion)} WHERE {C("Seccion")} = ? AND {C("Letra")} = ? AND {C("Anio")} = ?");
            DbEngineHelper.AgregarParametro(cmdSelect, DbEngineHelper.NombreParametro(1), seccionNormalizada);
            DbEngineHelper.AgregarParametro(cmdSelect, DbEngineHelper.NombreParametro(2), letra.ToString());
            DbEngineHelper.AgregarParametro(cmdSelect, DbEngineHelper.NombreParametro(3), anio);
            var ultimoValor = cmdSelect.ExecuteScalar();
            if (ultimoValor != null && ultimoValor != DBNull.Value)
            {
                ultimoSerie = Convert.ToInt32(ultimoValor, CultureInfo.InvariantCulture);
            }
        }

        // Both sources feed the next number: the counter (0 when there is no row) and the sequence
        // found among stored serials.
        var numero = SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.SiguienteSecuencia(ultimoSerie ?? 0, secuencia);

        // The date check happens before the counter is written, so a rejected date leaves the
        // series unchanged.
        var errorFecha = SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.ValidarFechaCorrelativa(fechaFactura, ultimaFechaSerie, prefijo);
        if (errorFecha != null)
        {
            throw new InvalidOperationException(errorFecha);
        }

        var numeroSerie = SolvaDor.Shared.Fiscal.Oficial.NumeracionOficial.Formatear(seccionNormalizada, letra, anio, numero);

        using (var cmdUpdate = connection.CreateCommand())
        {
            cmdUpdate.Transaction = transaction;

            // The update only succeeds if Ultimo still holds the value read. For example, if 17
            // was read and another station has since stored 18, 'Ultimo = 17' matches no row and
            // the method throws.
            if (ultimoSerie != null)
            {
                var leido = ultimoSerie.Value;
                cmdUpdate.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"UPDATE {C(TablaSeriesFacturacion)} SET {C("Ultimo")} = ? WHERE {C("Seccion")} = ? AND {C("Letra")} = ? AND {C("Anio")} = ? AND {C("Ultimo")} = ?");
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(1), numero);
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(2), seccionNormalizada);
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(3), letra.ToString());
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(4), anio);
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(5), leido);
                // RESERVA ATÓMICA: sobre Access el SELECT no impide una carrera entre puestos.
                if (cmdUpdate.ExecuteNonQuery() == 0)
                {
                    throw new InvalidOperationException("Otro puesto acaba de emitir una factura en la misma serie. Vuelve a intentarlo.");
                }
            }
            else
            {
                // First invoice of this section, letter and year: a counter row is created holding
                // the chosen number.
                cmdUpdate.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"INSERT INTO {C(TablaSeriesFacturacion)} ({C("Seccion")}, {C("Letra")}, {C("Anio")}, {C("Ultimo")}) VALUES (?, ?, ?, ?)");
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(1), seccionNormalizada);
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(2), letra.ToString());
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(3), anio);
                DbEngineHelper.AgregarParametro(cmdUpdate, DbEngineHelper.NombreParametro(4), numero);
                cmdUpdate.ExecuteNonQuery();
            }
        }

        // The serial only exists now, after the reservation, so it replaces any earlier value in
        // the insert lists.
        ReemplazarEnInsert(campos, insertFields, insertValues, campoNumeroSerie, numeroSerie);

        // The QR URL is built from the new serial, so it has to come after the number is reserved.
        var campoQr = ResolverCampoOpcional(campos, CampoUrlQrVerifactu)
            ?? throw new InvalidOperationException("Falta el campo VenFacturas.UrlQrVerifactu: pulsa «Actualizar» en Seleccione empresa antes de facturar.");

        // Uses the issuer tax ID and total from the validated invoice. The Produccion environment
        // maps to Verifactu production, and anything else maps to Pruebas.
        var urlQr = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.VerifactuQr.ConstruirUrl(
            fila.NifEmisor,
            numeroSerie,
            fechaFactura,
            fila.ImporteTotal,
            true,
            contexto.Entorno == SolvaDor.Shared.Fiscal.Oficial.EntornoAeat.Produccion
                ? SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.EntornoVerifactu.Produccion
                : SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.EntornoVerifactu.Pruebas);

        ReemplazarEnInsert(campos, insertFields, insertValues, campoQr, urlQr);

        // The official record is created last, from the validated row, its invoice type and the
        // final serial, inside the same transaction.
        CrearRegistroAltaOficial(connection, transaction, contexto, filaFactura, tipoFacturaAeat, numeroSerie, fechaFactura, seccion, sustitucion);

        return numeroSerie;
    }

    /// <summary>
    /// Builds the invoice that is about to be inserted from the pending insert lists, maps it to a
    /// Verifactu invoice and validates it. Any validation error throws with the full error text.
    /// </summary>
    private static SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.FacturaVerifactu ValidarFacturaOficial(
        ContextoNumeracionOficial contexto,
        HashSet<string> campos,
        List<string> insertFields,
        List<object?> insertValues,
        char letra,
        DateTime fechaFactura,
        out Dictionary<string, object?> filaFactura,
        out string tipoFacturaAeat,
        SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.DatosSustitucionF3? sustitucion = null)
    {
        var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var nombreReal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Maps each C(campo) form back to the table's own column name, so the row dictionary uses
        // real column names. Insert names with no match are kept as they are.
        foreach (var campo in campos)
        {
            nombreReal[C(campo)] = campo;
        }

        // The loop stops at the shorter of the two lists, so a length mismatch never indexes past
        // either list.
        for (var i = 0; i < insertFields.Count && i < insertValues.Count; i++)
        {
            var nombre = nombreReal.TryGetValue(insertFields[i], out var real) ? real : insertFields[i];
            fila[nombre] = insertValues[i];
        }

        // The AEAT invoice type depends on the series letter, the row contents and whether a
        // substitution was supplied.
        var tipoFactura = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.MapeoFacturaVerifactu.TipoFacturaDeLaLetraYLaFila(letra, fila, sustitucion != null);
        filaFactura = fila;
        tipoFacturaAeat = tipoFactura;

        var factura = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.MapeoFacturaVerifactu.DesdeFila(
            fila,
            contexto.NifEmisor,
            contexto.NombreEmisor,
            fechaFactura,
            "",
            tipoFactura,
            contexto.CausaExencionPorDefecto,
            contexto.ClaveOperacionPorDefecto,
            sustitucion);

        // Validates against today's date, with the tax-ID check from VerifactuQr and the
        // simplified-invoice limit from the context.
        var validacion = SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.VerifactuValidador.Validar(
            factura,
            DateTime.Today,
            nif => SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.VerifactuQr.EsNifValido(nif),
            contexto.TopeFacturaSimplificada);

        if (!validacion.EsValida)
        {
            throw new InvalidOperationException(validacion.TextoErrores());
        }

        return factura;
    }
}
