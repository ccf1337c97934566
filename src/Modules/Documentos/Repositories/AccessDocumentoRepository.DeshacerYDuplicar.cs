/*
 * Undoes a supplier invoice, refuses every request to undo a customer invoice, checks whether a
 * document number is free, finds article codes that can no longer be used, and duplicates a
 * document, all through DbConnection commands on the program's database. Table columns are read at
 * run time with ObtenerCamposTabla and matched against lists of candidate names. Each SQL
 * statement is therefore built from whichever columns exist, with its ? markers numbered and its
 * parameters added in the same order. The undo and the duplicate each put their writes in one
 * transaction, and any exception rolls it back before being rethrown. The number checks and the
 * article lookup open their own connection and give a permissive answer when the database cannot
 * be read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Clientes;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Repositories;

namespace SolvaDor.Modules.Documentos.Repositories;

/// <summary>
/// Repositorio de documentos (pedidos, albaranes, facturas…) sobre la base de datos del programa.
/// </summary>
public partial class AccessDocumentoRepository : IDocumentoRepository
{

    public string DeshacerFacturaDeProveedor(DocumentoConfig config, DocumentoCabecera factura)
    {
        if (config == null)  throw new ArgumentNullException(nameof(config));
        if (factura == null) throw new ArgumentNullException(nameof(factura));
        // Only an invoice whose config is both an invoice and a supplier document gets past this
        // guard. Any other config throws before a connection is opened, so nothing is touched.
        if (!config.EsFactura || !EsDocumentoProveedor(config))
            throw new InvalidOperationException(
                "Deshacer solo está permitido en una factura de PROVEEDOR. " + MensajeDeshacerFacturaBloqueado);

        using var connection = CrearConexion();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        try
        {
            // The situation is read through the same connection and transaction that will do the
            // deletes, so the rule decides on the rows this transaction sees.
            var situacion = SituacionEnConexion(connection, transaction, config, factura);
            var decision = ReglasFacturaDeProveedor.PuedeDeshacerse(situacion);
            if (!decision.SePuede)
            {
                // The explicit rollback runs before the throw. The outer catch then tries again,
                // and that second attempt is wrapped so its failure is ignored.
                transaction.Rollback();
                throw new InvalidOperationException(decision.PorQueNo);
            }

            // The delivery notes always come from the supplier delivery-note header table,
            // whatever table the invoice config names.
            var tablaAlbaranesProveedor = DocumentoConfig.AlbaranProveedor.TablaCabecera;

            // Los albaranes que quedan señalados por esta factura: son los que hay que soltar.
            var albaranesSoltados = AlbaranesQueSenalanLaFactura(connection, transaction,
                tablaAlbaranesProveedor, factura.CodCliente, factura.Numero, factura.Seccion);

            // Los recibos sin contabilizar que generó la factura.
            var recibosBorrados = BorrarRecibosDeLaFacturaDeProveedor(
                connection, transaction, factura.CodCliente, factura.Numero, factura.Seccion);

            // La factura sale de la tabla de documentos y el albarán vuelve a pendiente de
            // facturar. El stock NO se toca: lo movió el albarán, y el albarán sigue ahí.
            var borradas = BorrarFacturaClienteFisica(connection, transaction,
                config.TablaCabecera, factura.CodCliente, factura.Numero.ToString(CultureInfo.InvariantCulture), factura.Seccion);
            // Zero deleted rows means the invoice was not found. The rollback also undoes the
            // receipts already deleted above, so the database is left exactly as before.
            if (borradas == 0)
            {
                transaction.Rollback();
                throw new InvalidOperationException(
                    "No se ha encontrado la factura de proveedor nº " +
                    factura.Numero.ToString(CultureInfo.InvariantCulture) + " para deshacerla. No se ha tocado nada.");
            }

            // The list of delivery notes was read before this loop, while they still pointed at
            // the invoice. Clearing them here removes that reference, so it could not be found
            // afterwards. Any note that fails to update throws, and the catch rolls back the
            // invoice delete too.
            foreach (var numAlbaran in albaranesSoltados)
                LimpiarFacturacionAlbaran(connection, transaction, tablaAlbaranesProveedor,
                    factura.CodCliente, numAlbaran, factura.Seccion);

            // Everything is committed in one step: receipts deleted, invoice deleted and delivery
            // notes released. Nothing after this line changes the database inside the transaction.
            transaction.Commit();

            // Exactly one released delivery note gives the singular sentence. Any other count
            // lists the numbers joined by commas; for notes 12 and 15 that reads "los albaranes nº
            // 12, 15.".
            var mensaje = albaranesSoltados.Count == 1
                ? "Factura de proveedor nº " + factura.Numero.ToString(CultureInfo.InvariantCulture) +
                  " deshecha. El albarán nº " + albaranesSoltados[0].ToString(CultureInfo.InvariantCulture) + " vuelve a estar pendiente de facturar."
                : "Factura de proveedor nº " + factura.Numero.ToString(CultureInfo.InvariantCulture) +
                  " deshecha. Vuelven a estar pendientes de facturar los albaranes nº " +
                  string.Join(", ", albaranesSoltados.Select(a => a.ToString(CultureInfo.InvariantCulture))) + ".";
            // The receipts sentence is added only when at least one receipt row was deleted.
            if (recibosBorrados > 0)
                mensaje += " Se han borrado " + recibosBorrados.ToString(CultureInfo.InvariantCulture) + " recibo(s) suyos, ninguno pagado.";
            mensaje += " El stock no se ha movido: lo movió el albarán, y el albarán sigue ahí.";

            // The log entry is written after the commit. If it throws, the catch's rollback
            // attempt fails silently, the exception propagates, and the undo already committed
            // stays in place.
            new AccessVitacoraRepository().Registrar(VitacoraAccion.Baja, config,
                "Deshecha la factura de proveedor nº " + factura.Numero.ToString(CultureInfo.InvariantCulture) +
                " (proveedor " + (factura.CodCliente ?? "").Trim() + ", sección " +
                (factura.Seccion ?? "").Trim() + "). Albaranes devueltos a pendiente: " +
                (albaranesSoltados.Count == 0 ? "ninguno" : string.Join(", ", albaranesSoltados.Select(a => a.ToString(CultureInfo.InvariantCulture)))) +
                ". Recibos borrados: " + recibosBorrados.ToString(CultureInfo.InvariantCulture) + ".");

            return mensaje;
        }
        catch
        {
            // The rollback is wrapped so that a failing rollback, or one on an already finished
            // transaction, does not replace the exception being rethrown.
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Borra los recibos sin contabilizar que una factura de proveedor generó en <c>ComRecibos</c>.
    /// Sin recibo asociado es un no-op, no un error.
    /// </summary>
    private static int BorrarRecibosDeLaFacturaDeProveedor(
        DbConnection connection, DbTransaction transaction,
        string? codProveedor, int numeroInterno, string? seccion)
    {
        // No columns means the receipts table does not exist. A non-positive number cannot match a
        // receipt. Either case returns 0 deleted rows without running a statement.
        var columnas = ObtenerCamposTabla(connection, "ComRecibos");
        if (columnas.Count == 0 || numeroInterno <= 0) return 0;

        // Each Resolver call picks from the candidate names given. The invoice column is the one
        // that ties receipts to the invoice, and the others only narrow the match.
        var campoFactura  = ResolverCampoOpcional(columnas, "NumFactura", "NFactura", "Factura");
        var campoSeccion  = ResolverCampoOpcional(columnas, "Seccion", "Sección");
        var campoProveed  = ResolverCampoOpcional(columnas, "CodProveedor", "Proveedor", "CodigoProveedor");
        // Without an invoice column no receipt can be tied to this invoice, so nothing is deleted.
        if (campoFactura == null) return 0;

        // The invoice number is compared through ExpresionTextoTolerante and passed as invariant
        // text, so internal number 42 is sent as "42".
        var condiciones = new List<string>
        {
            DbEngineHelper.ExpresionTextoTolerante(campoFactura) + " = ?"
        };
        var valores = new List<object?>
        {
            numeroInterno.ToString(CultureInfo.InvariantCulture)
        };
        // The supplier filter is added only when the column exists and a supplier code was given.
        // With either missing, the delete matches on invoice number and whatever other filters
        // remain.
        if (campoProveed != null && !string.IsNullOrWhiteSpace(codProveedor))
        {
            condiciones.Add(C(campoProveed) + " = ?");
            valores.Add(codProveedor);
        }
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            condiciones.Add(C(campoSeccion) + " = ?");
            valores.Add(seccion);
        }

        // Solo se borran los recibos sin contabilizar.
        var campoCont = ResolverCampoOpcional(columnas, "Contabilizado");
        // The column appears twice in this condition but carries one ? marker. The single false
        // value added below fills it, so NULL also counts as not posted.
        if (campoCont != null)
            condiciones.Add($"({C(campoCont)} = ? OR {C(campoCont)} IS NULL)");
        // Values are appended in the same order as their conditions. That keeps parameter n
        // aligned with the n-th ? after numbering.
        if (campoCont != null) valores.Add(false);

        using var command = connection.CreateCommand();
        // NumerarPlaceholders rewrites the ? markers, and parameters are named 1, 2, 3 in list
        // order to match them.
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            "DELETE FROM " + C("ComRecibos") + " WHERE " +
            string.Join(" AND ", condiciones));
        command.Transaction = transaction;
        int p = 1;
        foreach (var v in valores) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(p++), v ?? DBNull.Value);
        // Returns the number of receipt rows deleted, which the caller reports in its message.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Always throws with the shared blocked-undo message, whatever the arguments, so no customer
    /// invoice is removed through this path.
    /// </summary>
    public string DeshacerFacturaClienteDesdeFactura(DocumentoConfig config, DocumentoCabecera factura)
    {
        // VeriFactu no admite borrar una factura ya emitida.
        throw new InvalidOperationException(MensajeDeshacerFacturaBloqueado);
    }

    /// <summary>
    /// Also always throws, before reading the delivery note or touching the database.
    /// </summary>
    public string DeshacerFacturaClienteDesdeAlbaran(DocumentoConfig config, DocumentoCabecera albaran)
    {
        // Igual que DeshacerFacturaClienteDesdeFactura: VeriFactu no admite borrar una factura ya emitida.
        throw new InvalidOperationException(MensajeDeshacerFacturaBloqueado);
    }

    /// <summary>
    /// Busca en la tabla de facturas la factura emitida por código de tercero, número y sección.
    /// </summary>
    private static Dictionary<string, object?>? LeerFacturaClienteFisica(
        DbConnection connection,
        DbTransaction? transaction,
        string tablaFacturas,
        string codCliente,
        string numFactura,
        string seccion)
    {
        // Columns are resolved the same way as in the delete below, so both methods build the same
        // WHERE for the same invoice.
        var columnasFac = ObtenerCamposTabla(connection, tablaFacturas);
        var campoTerceroFac = ResolverCampoTercero(columnasFac);
        // In ComFacturas the internal number is NOrden; its NumFactura holds the supplier's own number.
        var campoNumFac     = ResolverCampoOpcional(columnasFac, "NOrden", "NumFactura", "NFactura", "Factura", "Numero");
        var campoSeccionFac = ResolverCampoOpcional(columnasFac, "Seccion", "Sección");
        // Without a number column the invoice cannot be identified, and the read returns null
        // instead of throwing.
        if (campoNumFac == null) return null;

        var where = new List<string>
        {
            // The party column is resolved from the shared list of customer and supplier column
            // names, so the same code serves customer and supplier tables.
            C(campoTerceroFac) + " = ?",
            DbEngineHelper.ExpresionTextoTolerante(campoNumFac) + " = ?"
        };
        var pars = new List<object?> { codCliente, numFactura };
        // The section filter is used only when the table has a section column and a non-blank
        // section was passed. Otherwise the match is on party and number alone.
        if (campoSeccionFac != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add(C(campoSeccionFac) + " = ?");
            pars.Add(seccion);
        }

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            ConTope("SELECT TOP 1 * FROM " + C(tablaFacturas) + " WHERE " + string.Join(" AND ", where), 1));
        int p = 1;
        if (transaction != null) command.Transaction = transaction;
        foreach (var v in pars) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(p++), v ?? DBNull.Value);

        using var reader = command.ExecuteReader();
        // A null reader and an empty result are both reported as null, meaning not found.
        if (reader == null || !reader.Read()) return null;
        // The first matching row is returned as a dictionary of column name to value.
        return ReaderToDictionary(reader);
    }

    private static int BorrarFacturaClienteFisica(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        string codCliente,
        string numFactura,
        string seccion)
    {
        // The number column candidates try NOrden first, so the internal number passed by
        // DeshacerFacturaDeProveedor is matched against it when it exists.
        var columnasFac = ObtenerCamposTabla(connection, tablaFacturas);
        var campoTerceroFac = ResolverCampoTercero(columnasFac);
        var campoNumFac     = ResolverCampoOpcional(columnasFac, "NOrden", "NumFactura", "NFactura", "Factura", "Numero");
        var campoSeccionFac = ResolverCampoOpcional(columnasFac, "Seccion", "Sección");
        // Unlike the read above, a missing number column is an error here. A delete without it
        // could not be limited to one invoice.
        if (campoNumFac == null) throw new InvalidOperationException("No se ha encontrado el campo NumFactura en VenFacturas.");

        var where = new List<string>
        {
            C(campoTerceroFac) + " = ?",
            DbEngineHelper.ExpresionTextoTolerante(campoNumFac) + " = ?"
        };
        var pars = new List<object?> { codCliente, numFactura };
        if (campoSeccionFac != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add(C(campoSeccionFac) + " = ?");
            pars.Add(seccion);
        }

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            "DELETE FROM " + C(tablaFacturas) + " WHERE " + string.Join(" AND ", where));
        int p = 1;
        command.Transaction = transaction;
        foreach (var v in pars) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(p++), v ?? DBNull.Value);
        // Returns the affected row count, and the caller treats 0 as invoice not found.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Limpia la marca de facturación (y la referencia a la factura) de un albarán.
    /// </summary>
    private static void LimpiarFacturacionAlbaran(
        DbConnection connection,
        DbTransaction transaction,
        string tablaAlbaranes,
        string codCliente,
        int numAlbaran,
        string seccion)
    {
        // The note number column is compared directly with the integer, not through the
        // text-tolerant expression used for invoice numbers.
        var columnasAlb = ObtenerCamposTabla(connection, tablaAlbaranes);
        var campoTerceroAlb = ResolverCampoTercero(columnasAlb);
        var campoNumAlb     = ResolverCampoOpcional(columnasAlb, "NumAlbaran", "NAlbaran", "Numero");
        var campoSeccionAlb = ResolverCampoOpcional(columnasAlb, "Seccion", "Sección");
        if (campoNumAlb == null) throw new InvalidOperationException("No se ha encontrado el campo NumAlbaran en VenAlba.");

        // Each SET clause is added only for a column that exists. The flag is set to false, and
        // the invoice number and date references are set to NULL.
        var sets = new List<string>();
        var sp = new List<object?>();
        AddSetIfExists(columnasAlb, sets, sp, "Facturado", false);
        AddSetIfExists(columnasAlb, sets, sp, "NumFactura", DBNull.Value);
        AddSetIfExists(columnasAlb, sets, sp, "NFactura", DBNull.Value);
        AddSetIfExists(columnasAlb, sets, sp, "FechaFactura", DBNull.Value);
        AddSetIfExists(columnasAlb, sets, sp, "FechaFact", DBNull.Value);

        // A table with none of these columns has nothing to release, which is treated as an error,
        // not silently skipped.
        if (sets.Count == 0)
            throw new InvalidOperationException("No hay campos de facturación en VenAlba para limpiar la factura.");

        var where = new List<string>
        {
            C(campoTerceroAlb) + " = ?",
            C(campoNumAlb) + " = ?"
        };
        // The WHERE values go in a separate list because they must be bound after every SET value.
        var wp = new List<object?> { codCliente, numAlbaran };
        if (campoSeccionAlb != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add(C(campoSeccionAlb) + " = ?");
            wp.Add(seccion);
        }

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {C(tablaAlbaranes)} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}");
        int p = 1;
        command.Transaction = transaction;
        // SET parameters first, then WHERE parameters, matching their order in the UPDATE text.
        // The counter p runs on across both loops.
        foreach (var v in sp) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(p++), v ?? DBNull.Value);
        foreach (var v in wp) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(p++), v ?? DBNull.Value);
        // Zero updated rows throws. Inside DeshacerFacturaDeProveedor that aborts and rolls back
        // the whole undo.
        if (command.ExecuteNonQuery() == 0)
            throw new InvalidOperationException(
                $"No se ha podido limpiar la facturación del albarán. Cliente={codCliente}, NumAlbaran={numAlbaran}, Seccion={seccion}.");
    }

    /// <summary>
    /// Amounts are parsed by the same routine the rest of the module uses, so text is read here
    /// exactly as it is elsewhere.
    /// </summary>
    private static decimal ParseDecimalEliminar(string? value)
    {
        // Mismo analizador que el resto de importes del módulo.
        return SolvaDor.Modules.Documentos.Services.DesgloseDocumentoTraspasado.ImporteDeTexto(value);
    }

    /// <summary>
    /// Recorta texto para evitar errores de longitud en Access.
    /// </summary>
    private static string RecortarTextoEliminar(string? value, int maxLength)
    {
        // Null, empty or whitespace-only input returns an empty string, never null.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var limpio = value.Trim();
        // The text is trimmed before being cut. For example "  abcdef " with a limit of 3 gives
        // "abc", and with a limit of 10 gives "abcdef".
        return limpio.Length <= maxLength ? limpio : limpio.Substring(0, maxLength);
    }

    /// <summary>
    /// ¿El número está libre para este documento y sección?
    /// </summary>
    public bool EstaLibreElNumero(DocumentoConfig config, string? seccion, int numero, string? codTercero = null)
    {
        // A missing config or a non-positive number is never reported as free.
        if (config == null || numero <= 0) return false;
        try
        {
            using var connection = CrearConexion();
            connection.Open();
            // The number is free only if the header table has no row with it in that section and,
            // where the key is party plus number, the given party has no document with it either.
            return EstaLibreElNumeroEn(connection, null, config, seccion, numero)
                && !LoTieneYaEseTercero(connection, config, codTercero, numero);
        }
        catch (Exception)
        {
            // Any database failure reports the number as free.
            return true;        // no se puede comprobar: no se bloquea al usuario
        }
    }

    /// <summary>
    /// ¿El tercero ya tiene un documento con este número?
    /// <para>
    /// Solo cuenta en las tablas cuya clave es tercero y número.
    /// </para>
    /// </summary>
    private static bool LoTieneYaEseTercero(
        DbConnection connection, DocumentoConfig config, string? codTercero, int numero)
    {
        // With no party given, this check never blocks the number.
        if (string.IsNullOrWhiteSpace(codTercero)) return false;
        // In tables whose key is not party plus number, the number check alone decides, so this
        // returns false.
        if (!ReglasNumeroDeDocumento.LaClaveEsTerceroYNumero(config.TablaCabecera)) return false;

        var tabla = ResolverTablaExistente(connection, config.TablaCabecera);
        if (string.IsNullOrWhiteSpace(tabla)) return false;
        var columnas = ObtenerCamposTabla(connection, tabla);
        var campoNumero = CampoNumeroCabecera(config);
        // A table without the number column cannot hold a clash, so the number is not blocked.
        if (!columnas.Contains(campoNumero, StringComparer.OrdinalIgnoreCase)) return false;

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(
            ConTope($"SELECT TOP 1 {C(campoNumero)} FROM {C(tabla)} WHERE {C(ResolverCampoTercero(columnas))} = ? " +
                    $"AND {DbEngineHelper.ExpresionTextoTolerante(campoNumero)} = ?", 1));
        // The party code is trimmed and the number is sent as invariant text, the same forms used
        // in EstaLibreElNumeroEn.
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codTercero.Trim());
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), numero.ToString(CultureInfo.InvariantCulture));
        var hay = command.ExecuteScalar();
        // Any non-null value in the first column means a row exists for that party and number.
        return hay != null && hay != DBNull.Value;
    }

    /// <summary>
    /// Comprueba si un número de documento está disponible en la cabecera de la configuración
    /// y, si la tabla tiene sección, en esa sección.
    /// </summary>
    private static bool EstaLibreElNumeroEn(
        DbConnection connection, DbTransaction? transaction, DocumentoConfig config, string? seccion, int numero)
    {
        // Non-positive numbers are never free.
        if (numero <= 0) return false;
        var tabla = ResolverTablaExistente(connection, config.TablaCabecera);
        // A header table that cannot be found counts as free, so a missing table does not block
        // the user.
        if (string.IsNullOrWhiteSpace(tabla)) return true;
        var columnasCab = ObtenerCamposTabla(connection, tabla);
        // La cabecera existe pero no trae la columna de número: se da por libre.
        var campoNumeroCabecera = CampoNumeroCabecera(config);
        if (!columnasCab.Contains(campoNumeroCabecera, StringComparer.OrdinalIgnoreCase)) return true;
        var campoSeccion = ResolverCampoOpcional(columnasCab, "Seccion", "Sección");

        var sql = $"SELECT TOP 1 {C(campoNumeroCabecera)} FROM {C(tabla)} " +
                  $"WHERE {DbEngineHelper.ExpresionTextoTolerante(campoNumeroCabecera)} = ?";
        var parametros = new List<object?> { numero.ToString(CultureInfo.InvariantCulture) };

        // The section filter is added whenever the table has a section column, even when no
        // section was passed.
        if (campoSeccion != null)
        {
            sql += " AND " + DbEngineHelper.ExpresionTextoTolerante(campoSeccion) + " = ?";
            // A blank section is compared as "0", the same default DuplicarDocumento gives a blank
            // section. Number 7 with no section therefore checks number "7" in section "0".
            parametros.Add(string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim());
        }

        using var command = connection.CreateCommand();
        if (transaction != null) command.Transaction = transaction;
        command.CommandText = DbEngineHelper.NumerarPlaceholders(ConTope(sql, 1));
        int i = 1;
        foreach (var p in parametros) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), p ?? DBNull.Value);
        var obj = command.ExecuteScalar();
        // No row, or a NULL first column, means the number is free.
        return obj == null || obj == DBNull.Value;
    }

    /// <summary>
    /// De estos códigos, los que ya no valen para operar: los que el catálogo declara en baja
    /// y los que no tienen ficha.
    /// </summary>
    public List<string> LosArticulosQueYaNoValen(IEnumerable<string>? codigos)
    {
        var dados = new List<string>();
        // Codes are trimmed, blanks dropped and duplicates removed without regard to case. For
        // example [" A1", "a1", ""] becomes ["A1"].
        var pedidos = (codigos ?? System.Linq.Enumerable.Empty<string>())
            .Select(c => (c ?? "").Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // No codes means nothing to flag.
        if (pedidos.Count == 0) return dados;
        // More than 200 distinct codes are not checked at all, and an empty list comes back.
        if (pedidos.Count > 200) return dados;

        try
        {
            using var connection = CrearConexion();
            connection.Open();
            var tabla = ResolverTablaExistente(connection, "Articulos");
            // Without an articles table or a code column, no code is flagged.
            if (string.IsNullOrWhiteSpace(tabla)) return dados;
            var columnas = ObtenerCamposTabla(connection, tabla);
            var campoCod = ResolverCampoOpcional(columnas, "CodArticulo", "Codigo", "CodigoArticulo");
            if (campoCod == null) return dados;

            // Los dos campos que juzgan la baja — «DeBaja» (Si/No) y «Activo» (bool, True vigente).
            // Se piden los dos, y la fila da de baja si cualquiera de ellos lo dice.
            var campoDeBaja = ResolverCampoOpcional(columnas, "DeBaja", "Baja", "Inactivo");
            // Either column may be missing. The select includes only those found, in the order
            // code, then DeBaja, then Activo.
            var campoActivo = ResolverCampoOpcional(columnas, "Activo", "EnUso");

            var cod = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One ? marker per requested code, bound below in the same order.
            var marcadores = string.Join(", ", pedidos.Select(_ => "?"));
            var seleccion = "SELECT " + C(campoCod)
                          + (campoDeBaja != null ? ", " + C(campoDeBaja) : "")
                          + (campoActivo != null ? ", " + C(campoActivo) : "")
                          + $" FROM {C(tabla)} WHERE {C(campoCod)} IN ({marcadores})";
            using var command = connection.CreateCommand();
            command.CommandText = DbEngineHelper.NumerarPlaceholders(seleccion);
            {
                int i = 1;
                foreach (var p in pedidos) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), p);
            }
            using var lector = command.ExecuteReader();
            while (lector.Read())
            {
                // Column 0 is always the code. Rows with a blank code are ignored.
                var cl = (lector[0]?.ToString() ?? "").Trim();
                if (cl.Length == 0) continue;
                var dado = false;
                int col = 1;
                // col points at the next optional column. It moves past DeBaja only when DeBaja
                // was selected, so Activo is read from index 1 or 2 as needed.
                if (campoDeBaja != null) { dado = VacioEsNo(lector[col]); col++; }
                // «Activo» es un sí/no de Access: False significa baja.
                if (!dado && campoActivo != null) dado = !SolvaDor.Shared.Datos.ValoresDeAccess.SiONo(lector[col]);
                // Only rows judged not withdrawn go into the valid set.
                if (!dado) cod.Add(cl);
            }
            // Every requested code missing from the valid set is returned, whether its row said
            // withdrawn or there was no row. Asking for A1 and B2, with A1 active and no B2 row,
            // returns [B2].
            foreach (var p in pedidos)
                if (!cod.Contains(p)) dados.Add(p);
        }
        catch (Exception) { return new List<string>(); }  // sin tabla o sin permisos: no se molesta
        return dados;
    }

    /// <summary>
    /// Null, DBNull and blank text all read as "no", so only an explicit yes marks an article as
    /// withdrawn.
    /// </summary>
    private static bool VacioEsNo(object? v)
    {
        // Un vacío no es un «sí»: solo un sí declarado da de baja.
        if (v == null || v is DBNull) return false;
        // Whitespace-only text is caught here before it reaches the yes/no parser.
        if ((v.ToString() ?? "").Trim().Length == 0) return false;
        return SolvaDor.Shared.Datos.ValoresDeAccess.SiONo(v);
    }

    /// <inheritdoc />
    public int DuplicarDocumento(
        DocumentoConfig config,
        DocumentoCabecera original,
        IReadOnlyList<DocumentoLinea> lineasOriginales,
        string? codTercero,
        string? nombreTercero,
        int numeroPedido,
        bool elNumeroLoPoneElPrograma,
        DateTime fecha,
        string? seccion,
        DateTime? fechaEntrega)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (original == null) throw new ArgumentNullException(nameof(original));

        // This check runs before any connection is opened, so a refusal leaves the database
        // untouched.
        ComprobarQueSePuedeCrear(config, codTercero);

        // A blank section becomes "0", the value EstaLibreElNumeroEn also uses for a blank
        // section.
        var seccionNueva = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();
        int numeroNuevo;

        using var connection = CrearConexion();
        connection.Open();

        // El número lo propone el motor, igual que en el alta, o lo pone el usuario.
        if (elNumeroLoPoneElPrograma)
        {
            // The next number is proposed outside the transaction, and the free check below
            // confirms it inside.
            numeroNuevo = ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, config, seccionNueva);
        }
        else
        {
            numeroNuevo = numeroPedido;
        }
        // A zero or negative number, whether proposed or typed, stops the duplicate before the
        // transaction starts.
        if (numeroNuevo <= 0)
            throw new InvalidOperationException("No se ha podido calcular el número del documento nuevo.");

        using var transaction = connection.BeginTransaction();
        try
        {
            // Si el número que toca ya existe, se para y se sugiere el siguiente libre.
            if (!EstaLibreElNumeroEn(connection, transaction, config, seccionNueva, numeroNuevo))
            {
                // The suggestion comes from the same numbering routine, and the refusal message is
                // built by the duplicate rules from the taken and suggested numbers.
                var sugerido = ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, config, seccionNueva);
                throw new InvalidOperationException(ReglasDuplicarDocumento.PorQueNoSePuedeUsarEseNumero(
                    numeroNuevo, estaLibre: false, elQueToca: sugerido));
            }

            // The new header and lines are built by the duplicate rules from the original,
            // carrying the new party, number, date, section and delivery date.
            var cabeceraNueva = ReglasDuplicarDocumento.ComoNaceLaCabeceraDelDuplicado(
                original, codTercero, nombreTercero, numeroNuevo, fecha, seccionNueva, fechaEntrega);

            var lineasNuevas = ReglasDuplicarDocumento.ComoNacenLasLineasDelDuplicado(
                lineasOriginales, codTercero, numeroNuevo, seccionNueva, fechaEntrega);

            // --- Cabecera física -----------------------------------------------------
            var tablaCabecera = ResolverTablaExistente(connection, config.TablaCabecera);
            var columnasCabecera = ObtenerCamposTabla(connection, tablaCabecera);
            var campoTerceroCab = ResolverCampoTercero(columnasCabecera);
            // If the config's number field is not among the header columns, the insert uses
            // "Numero" instead. The line table below gets the same fallback on its own columns.
            var campoNumeroCab = columnasCabecera.Contains(CampoNumeroCabecera(config))
                ? CampoNumeroCabecera(config) : "Numero";

            InsertarCabeceraFisica(connection, config, columnasCabecera, campoTerceroCab, campoNumeroCab, cabeceraNueva, transaction);

            // --- Líneas físicas ------------------------------------------------------
            var tablaLineas = ResolverTablaExistente(connection, config.TablaLineas);
            var columnasLineas = ObtenerCamposTabla(connection, tablaLineas);
            var campoTerceroLin = ResolverCampoTercero(columnasLineas);
            var campoNumeroLin = columnasLineas.Contains(CampoNumeroCabecera(config))
                ? CampoNumeroCabecera(config) : "Numero";

            // Each line is inserted with its own NumLinea as built by the rules, in list order,
            // inside the same transaction as the header.
            for (int i = 0; i < lineasNuevas.Count; i++)
            {
                var linea = lineasNuevas[i];
                InsertarLineaFisica(connection, config, columnasLineas,
                    campoTerceroLin, campoNumeroLin, cabeceraNueva, linea, linea.NumLinea, transaction);
            }

            // El número ya cogido se apunta en el numerador de la sección dentro de la misma
            // transacción: si algo falla, toda el alta se anula.
            ActualizarNumeradorSeccionSiProcedeTransaccion(connection, transaction, config, numeroNuevo, seccionNueva);

            // Header, lines and number counter are committed together.
            transaction.Commit();

            // Lo calculado nace a cero: el total y el desglose de la cabecera salen de las líneas del duplicado.
            cabeceraNueva.Total = CalcularTotalLineasComoTexto(lineasNuevas);
            GrabarDesgloseCabeceraDesdeLineas(config, cabeceraNueva, lineasNuevas);

            // The log records the original and new numbers, party, section and line count once the
            // duplicate is committed.
            _vitacora.Registrar(VitacoraAccion.Alta, config,
                "Duplicado de " + AccessVitacoraRepository.ObtenerNombreTipoDocumento(config) +
                " Nº " + original.Numero.ToString(CultureInfo.InvariantCulture) +
                " en el Nº " + numeroNuevo.ToString(CultureInfo.InvariantCulture) +
                " (Cliente " + codTercero + ", Sección " + seccionNueva +
                ", " + lineasNuevas.Count.ToString(CultureInfo.InvariantCulture) + " líneas)");

            return numeroNuevo;
        }
        catch
        {
            try { transaction.Rollback(); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>
    /// Created once per repository instance.
    /// </summary>
    private readonly GenericAccessLookupRepository _genericRepository = new();
    /// <summary>Bitácora de documentos.</summary>
    private static readonly AccessVitacoraRepository _vitacora = new();
    private static readonly SolvaDor.Modules.Clientes.Repositories.AccessDireccionClienteRepository _direccionRepository = new();

    /// <summary>
    /// Los nombres de los campos que pueden guardar el TERCERO (cliente o proveedor) en cabecera y líneas.
    /// </summary>
    private static readonly string[] CamposClienteOProveedor =
    {
        "CodCliente", "Cliente", "CodigoCliente",
        "CodProveedor", "Proveedor", "CodigoProveedor"
    };
    /// <summary>
    /// One candidate column name for the agency code.
    /// </summary>
    private static readonly string[] CamposCodigoAgencia =
    {
        "CodAgencia"
    };

    /// <summary>
    /// An AsyncLocal value follows the async execution context, so each logical call sees its own
    /// (date, months) pair. Where nothing has been set it holds (null, 0).
    /// </summary>
    private static readonly AsyncLocal<(DateTime? Fecha, int Meses)> _fechaAnaliticaDeLaFactura = new();

    /// <summary>
    /// Un apunte del diario resuelto: su importe y la cuenta con la que se asienta.
    /// </summary>
    private sealed class ApunteDeIvaResuelto
    {
        public decimal Importe;
        /// <summary>
        /// Starts as an empty string, so it is never null before a value is assigned.
        /// </summary>
        public string  Cuenta = "";
    }

    /// <summary>
    /// La cuota, el código de IVA y las cuentas de soportado y repercutido de una autorrepercusión.
    /// </summary>
    private sealed class AutorrepercusionResuelta
    {
        public decimal Cuota;
        /// <summary>
        /// The IVA code and both account strings start empty, and the amount starts at zero.
        /// </summary>
        public string  CodIva                 = "";
        public string  CuentaSoportado        = "";
        public string  CuentaRepercutido      = "";
    }
}
