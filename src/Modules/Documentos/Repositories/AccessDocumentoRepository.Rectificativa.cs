/*
 * Creates a sales corrective invoice from an existing customer invoice inside one database
 * transaction. It checks the request, finds the invoice table and its columns, and picks a section
 * number. It then reads the original invoice, computes the corrected amounts and inserts a new
 * header row built from a copy of the original's row. Depending on the case it also creates an
 * accounting entry and returns goods to stock. The private helpers resolve column names that
 * differ between schemas and build parameterized queries whose `?` placeholders are numbered by
 * `DbEngineHelper`. Parameters are bound in the same order as the conditions.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Documentos.Repositories;

/// <summary>
/// Acceso a albaranes y facturas</summary>
public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Runs every check that needs no database before it opens a connection. A number is read
    /// outside the transaction and treated only as a starting candidate. Everything that writes
    /// happens inside one transaction, and any exception rolls all of it back. The returned message
    /// joins the invoice text, the official number text, the accounting note and the stock-return
    /// note.
    /// </summary>
    public ResultadoRectificativa CrearFacturaRectificativa(SolicitudRectificativa solicitud)
    {
        if (solicitud == null)
            throw new ArgumentNullException(nameof(solicitud));
        // The corrective type key must pass `CalculoRectificativa.EsClaveValida` before anything
        // else happens. It is stored upper-cased later on.
        if (!CalculoRectificativa.EsClaveValida(solicitud.Clave))
            throw new InvalidOperationException("Elige el tipo de rectificativa (R1, R2, R3 o R4).");

        // A null motive becomes an empty string before trimming, so a null or whitespace-only
        // motive is rejected by the length check below.
        string motivo = (solicitud.Motivo ?? "").Trim();
        if (motivo.Length == 0)
            throw new InvalidOperationException(
                "Escribe el motivo de la rectificación: tiene que figurar en la factura rectificativa.");
        // A longer motive is silently cut to its first 200 characters. A 250-character motive is
        // stored and logged as 200 characters.
        if (motivo.Length > 200)
            motivo = motivo.Substring(0, 200);

        // Only the date parts are compared, so any time of day today is accepted.
        if (solicitud.Fecha.Date > DateTime.Today)
            throw new InvalidOperationException("La fecha de la rectificativa no puede ser posterior a hoy.");

        // This second date check also runs before any connection is opened.
        ExigirLaFechaDeLaFacturaDeCliente(solicitud.Fecha);

        // A blank section falls back to "0". Any other section is trimmed so that comparisons and
        // logs use the same text.
        string seccion = string.IsNullOrWhiteSpace(solicitud.Seccion) ? "0" : solicitud.Seccion.Trim();
        DocumentoConfig config = CrearConfigAbonoCliente();

        using DbConnection connection = CrearConexion();
        connection.Open();

        // Takes the first of the candidate table names that exists in the database. An empty
        // result stops the operation.
        string tabla = ResolverTablaExistente(connection,
            new[] { "VenFacturas", "VenFactura", "VenFact" });
        if (string.IsNullOrWhiteSpace(tabla))
            throw new InvalidOperationException(
                "No se ha encontrado la tabla VenFacturas.");

        // This column set is passed to every helper, which decides from it which optional columns
        // and conditions to use.
        HashSet<string> campos = ObtenerCamposTabla(connection, tabla);

        // Read before the transaction begins. The loop further down may still raise this number
        // while another corrective invoice already holds it.
        int numero = ObtenerSiguienteNumeroDocumentoDesdeConexion(connection, config, seccion);

        // La rectificativa es una factura de venta: su numeración oficial sale
        // del contador de ventas. Se prepara antes de abrir la transacción.
        ContextoNumeracionOficial numeracionOficial =
            PrepararNumeracionOficial(connection, esProveedor: false);

        using DbTransaction transaction = connection.BeginTransaction();
        try
        {
            // The first step inside the transaction, using the official numbering context that was
            // prepared outside it.
            CogerElTurnoSiEsVenta(connection, transaction, numeracionOficial);

            // The original is read inside the same transaction, using the requested customer,
            // invoice number and section.
            FacturaRectificable original = LeerFacturaRectificableInterno(connection, transaction,
                tabla, solicitud.CodCliente, solicitud.NumFacturaOriginal, seccion);

            // La fecha de la rectificativa no puede ser anterior a la de la
            // factura que rectifica.
            if (original.FechaFactura is DateTime fechaOriginal
                && solicitud.Fecha.Date < fechaOriginal.Date)
                throw new InvalidOperationException(
                    $"La rectificativa no puede tener fecha anterior a la de la " +
                    $"factura que rectifica ({fechaOriginal:dd/MM/yyyy}).");

            // The calculation receives the original's tax bands, whether the correction is total,
            // the bases to correct, and the original's withholding percentage, withholding amount
            // and total.
            CalculoRectificativa.Resultado calculo = CalculoRectificativa.Calcular(
                original.Tramos,
                solicitud.Total,
                solicitud.BasesARectificar,
                original.PorcentajeIrpf,
                original.Irpf,
                original.Total);

            // All validation errors are joined with line breaks into one exception message. The
            // catch block then rolls the transaction back.
            if (!calculo.EsValido)
                throw new InvalidOperationException(
                    string.Join(Environment.NewLine, calculo.Errores));

            // Se salta cualquier número que ya use otra rectificativa de la sección.
            while (ExisteRectificativaConNumero(connection, transaction, tabla, campos, numero, seccion))
                numero++;

            // Reads the full row of the original, which serves as the template for the copied
            // columns of the new row.
            Dictionary<string, object> plantilla = LeerFacturaNoRectificativa(connection, transaction,
                tabla, campos, original.CodCliente, original.NumFactura, seccion);

            // The sequential number and the official number are separate. The official number
            // string comes back only for the final message.
            string numeroAsignado = InsertarRectificativa(connection, transaction, tabla, campos, plantilla,
                original, calculo, solicitud.Total, numero, solicitud.Fecha.Date, seccion,
                solicitud.Clave.ToUpperInvariant(), motivo, numeracionOficial);

            // Solo se contabiliza la rectificativa de una factura contabilizada.
            int? asiento = null;
            // The entry is created only when the original was posted to accounting. Otherwise the
            // result's entry stays null.
            if (original.Contabilizada)
                asiento = CrearAsientoRectificativa(connection, transaction, tabla, campos, plantilla, original,
                    calculo, solicitud.Total, numero, solicitud.Fecha.Date, seccion);

            // Returns a sentence that is appended to the message. It is empty when no stock return
            // was requested.
            string devolucion = DevolverStockDeLaFacturaRectificada(connection, transaction,
                solicitud, original, numero, seccion);

            // Updates the section counter only after the number has been settled by the skip loop.
            ActualizarNumeradorSeccionSiProcedeTransaccion(connection, transaction, config, numero, seccion);

            // Nothing is committed until the insert, the accounting entry and the stock return
            // have all succeeded.
            transaction.Commit();

            // The accounting part has three cases. An entry number is shown when one was created.
            // An explanation is shown when the original was not posted. Nothing is shown when the
            // original was posted but no entry number came back.
            string mensaje = $"Creada la factura rectificativa nº {numero} (sección {seccion}) por " +
                             $"{calculo.Total:N2} €, que rectifica la factura nº {original.NumFactura}." +
                             TextoNumeroOficial(numeroAsignado) +
                             (asiento is int a ? $" Asiento contable nº {a}." :
                              original.Contabilizada ? "" : " La factura original no estaba contabilizada, " +
                                        "así que la rectificativa tampoco genera asiento.") +
                             devolucion;

            // Writes the log entry after the commit. The stock sentence, if any, is appended after
            // an "ALMACÉN:" prefix.
            _vitacora.Registrar(VitacoraAccion.Alta, config,
                $"Alta de Factura rectificativa Nº {numero} (Cliente {original.CodCliente}, " +
                $"Sección {seccion}) que rectifica la factura Nº {original.NumFactura}. " +
                $"{solicitud.Clave}. Motivo: {motivo}" +
                (devolucion.Length > 0 ? " ALMACÉN:" + devolucion : ""));

            // The returned total is the calculated total, not a value read back from the row that
            // was inserted.
            return new ResultadoRectificativa
            {
                Numero = numero,
                Seccion = seccion,
                Total = calculo.Total,
                Asiento = asiento,
                Mensaje = mensaje
            };
        }
        catch
        {
            // A failure during rollback is swallowed so that the bare `throw` rethrows the
            // original exception with its stack trace.
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Si la factura rectificada procede de uno o varios albaranes, devuelve al
    /// stock el género de sus líneas.
    /// <para>
    /// Solo se hace con la rectificativa TOTAL, porque en una rectificación
    /// parcial no se sabe cuántas unidades han vuelto.
    /// </para>
    /// </summary>
    private string DevolverStockDeLaFacturaRectificada(
        DbConnection connection,
        DbTransaction transaction,
        SolicitudRectificativa solicitud,
        FacturaRectificable original,
        int numeroRectificativa,
        string seccion)
    {
        // Each early exit returns a sentence for the user instead of throwing, so the corrective
        // invoice is still created. The requested flag is checked first, then whether the
        // correction is total.
        if (!solicitud.DevolverStock)
            return "";
        if (!solicitud.Total)
            return " NO se ha devuelto nada al almacén: solo se puede hacer al anular la factura COMPLETA, " +
                   "porque en una rectificación parcial no se sabe cuántas unidades han vuelto.";

        // Two table-name candidates are tried for the delivery notes and two for their lines. If
        // either table is missing, nothing is moved.
        string tablaAlbaranes = ResolverTablaExistente(connection, new[] { "VenAlba", "VenAlbaran" });
        string tablaLineas = ResolverTablaExistente(connection, new[] { "VenAlbaLin", "VenAlbaranLin" });
        if (string.IsNullOrWhiteSpace(tablaAlbaranes) || string.IsNullOrWhiteSpace(tablaLineas))
            return " No se ha podido devolver el género al almacén: no se encuentran las tablas de albaranes.";

        // Puede haber más de un albarán enlazado a la factura.
        List<(string CodCliente, int NumAlbaran, string Seccion)> albaranes =
            ObtenerAlbaranesPorFactura(connection, transaction,
                tablaAlbaranes, original.CodCliente, original.NumFactura, seccion);
        // When no delivery note points to the invoice, nothing is moved and the user is told why.
        if (albaranes.Count == 0)
            return " No hay nada que devolver al almacén: esta factura no viene de ningún albarán, " +
                   "así que el género nunca salió por un albarán (si la salida se apuntó a mano, deshazla igual).";

        // Un albarán enlazado también a una factura sustitutiva se ve desde dos
        // facturas: devolver aquí su género lo contaría dos veces. Si la tabla
        // no tiene la columna de la sustitutiva, no se comprueba.
        HashSet<string> camposAlbaran = ObtenerCamposTabla(connection, tablaAlbaranes);
        // The substitute-invoice check only runs when the delivery-note table has that column.
        string campoSustPorAlbaran = ResolverCampoOpcional(camposAlbaran, new[] { CampoNumFacturaSustitutiva });
        // The first delivery note linked to a substitute invoice cancels the whole return, so no
        // goods from any of the notes are moved.
        if (campoSustPorAlbaran != null)
            foreach ((string CodCliente, int NumAlbaran, string Seccion) albaran in albaranes)
                if (AlbaranTieneFacturaSustitutiva(connection, transaction, tablaAlbaranes, camposAlbaran,
                        campoSustPorAlbaran, albaran.CodCliente, albaran.NumAlbaran, albaran.Seccion))
                    return $" NO se ha devuelto nada al almacén: el albarán nº {albaran.NumAlbaran} está " +
                           "enlazado también a una factura sustitutiva (un ticket canjeado), así que el " +
                           "mismo género se ve desde dos facturas y devolverlo aquí lo contaría dos " +
                           "veces. Registra la devolución desde el albarán.";

        // Lines from every linked delivery note are collected into one list, so a single stock
        // adjustment call covers all of them.
        List<DocumentoLinea> lineas = new();
        foreach ((string CodCliente, int NumAlbaran, string Seccion) albaran in albaranes)
            lineas.AddRange(LeerLineasAlbaranFisicas(connection, transaction,
                tablaLineas, albaran.CodCliente, albaran.NumAlbaran, albaran.Seccion));
        // The message includes how many delivery notes were found even though none of them had
        // lines.
        if (lineas.Count == 0)
            return $" No se ha devuelto nada al almacén: el/los albarán(es) de la factura ({albaranes.Count}) no tienen líneas.";

        // The adjustment works on the `StockActual` field with sign 1 and is tagged with the
        // corrective invoice number and section.
        RegularizarStockOPrevisionDocumento(
            connection, transaction,
            campo: "StockActual",
            signo: 1,
            lineas: lineas,
            origen: $"Devolución de género por la factura rectificativa Nº {numeroRectificativa}, " +
                              $"que anula la factura Nº {original.NumFactura}",
            numDocumento: numeroRectificativa,
            seccion: seccion,
            tipoDocumento: "Factura rectificativa");

        // Delivery-note numbers are formatted with the invariant culture and joined with commas.
        // For example, notes 12 and 15 give "12, 15".
        string albaranesTxt = string.Join(", ",
            albaranes.Select(a => a.NumAlbaran.ToString(CultureInfo.InvariantCulture)));
        return $" Se ha devuelto al almacén el género de {lineas.Count} línea(s) del albarán/es nº {albaranesTxt}.";
    }

    /// <summary>
    /// ¿El albarán está enlazado también a una factura sustitutiva? Se considera
    /// que sí cuando el campo de la sustitutiva tiene algún valor no vacío.
    /// </summary>
    private static bool AlbaranTieneFacturaSustitutiva(
        DbConnection connection,
        DbTransaction transaction,
        string tablaAlbaranes,
        HashSet<string> campos,
        string campoSustitutiva,
        string codCliente,
        int numAlbaran,
        string seccion)
    {
        // If the table has no delivery-note number column, the method returns false and the note
        // is treated as having no substitute invoice.
        string campoCliente = ResolverCampoTercero(campos);
        string campoAlbaran = ResolverCampoOpcional(campos,
            new[] { "NumAlbaran", "NAlbaran", "Numero" });
        string campoSeccion = ResolverCampoOpcional(campos, new[] { "Seccion", "Sección" });
        if (campoAlbaran == null)
            return false;

        // The customer and number conditions are always present. The section condition is added
        // only when the column exists and a non-blank section was given.
        List<string> condiciones = new()
        {
            $"{Corchetear(campoCliente)} = ?",
            $"{Corchetear(campoAlbaran)} = ?"
        };
        List<object?> parametros = new() { codCliente, numAlbaran };
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            condiciones.Add($"{Corchetear(campoSeccion)} = ?");
            parametros.Add(seccion);
        }

        using DbCommand c = connection.CreateCommand();
        c.CommandText =
            DbEngineHelper.NumerarPlaceholders(
                $"SELECT {Corchetear(campoSustitutiva)} AS Sust FROM {Corchetear(tablaAlbaranes)} " +
                $"WHERE {string.Join(" AND ", condiciones)}");
        c.Transaction = transaction;
        // Parameters are bound from 1 upward in the same order as the `?` placeholders in the
        // conditions list.
        int indice = 1;
        foreach (object? valor in parametros)
            DbEngineHelper.AgregarParametro(c, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

        using DbDataReader numeros = c.ExecuteReader();
        // A matching row whose value is DBNull, empty or only whitespace counts as having no
        // substitute invoice. The first non-empty value returns true.
        while (numeros.Read())
            if (!numeros.IsDBNull(0) && (numeros.GetValue(0)?.ToString() ?? "").Trim().Length > 0)
                return true;
        return false;
    }

    /// <summary>Lee un campo de la fila como decimal, ya redondeado a 2 decimales.</summary>
    private static decimal DecimalDeFila(Dictionary<string, object?> fila, string campo)
    {
        // Finds the key by a case-insensitive linear search and takes the first match. A missing
        // key leaves the value null.
        object? valor = null;
        foreach (KeyValuePair<string, object?> par in fila)
            if (string.Equals(par.Key, campo, StringComparison.OrdinalIgnoreCase))
            {
                valor = par.Value;
                break;
            }

        // A missing column, a null or a DBNull all read as zero.
        if (valor == null || valor == DBNull.Value)
            return 0m;

        // Numeric types are converted with the invariant culture and then rounded to two decimals.
        if (valor is byte or short or int or long or float or double or decimal)
            return Redondear2(Convert.ToDecimal(valor, CultureInfo.InvariantCulture));

        // Any other value is turned into text using the current culture and passed to
        // `ParseDecimalEliminar`. Text that is blank after trimming gives zero.
        string texto = Convert.ToString(valor, CultureInfo.CurrentCulture)?.Trim() ?? "";
        return texto.Length > 0 ? Redondear2(ParseDecimalEliminar(texto)) : 0m;
    }

    /// <summary>
    /// La rectificativa se reconoce por la marca de la propia factura (campo
    /// «Rectificativa») cuando la base la tiene. Sin esa columna no se añade
    /// ninguna condición.
    /// </summary>
    private static void AgregarCondicionRectificativa(
        HashSet<string> campos, List<string> where, List<object?> pars, bool rectificativa)
    {
        // When there is no marker column, no condition is added, and the `where` and `pars` lists
        // keep their existing pairing.
        string? campoMarca = ResolverCampoOpcional(campos, new[] { "Rectificativa" });
        if (campoMarca == null)
            return;

        // Each branch adds exactly one placeholder and one parameter, so the two lists stay in
        // step.
        if (rectificativa)
        {
            where.Add($"{Corchetear(campoMarca)} = ?");
            pars.Add(true);
        }
        else
        {
            where.Add($"({Corchetear(campoMarca)} = ? OR {Corchetear(campoMarca)} IS NULL)");
            pars.Add(false);
        }
    }

    /// <summary>Busca la factura que se quiere rectificar (que no sea ya una rectificativa).</summary>
    private static Dictionary<string, object?>? LeerFacturaNoRectificativa(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        HashSet<string> campos,
        string codCliente,
        string numFactura,
        string seccion)
    {
        // Returns null when the table has no invoice-number column. The customer column is always
        // resolved.
        string campoCliente = ResolverCampoTercero(campos);
        string? campoNumero = ResolverCampoOpcional(campos, new[] { "NumFactura", "NFactura", "Factura", "Numero" });
        string? campoSeccion = ResolverCampoOpcional(campos, new[] { "Seccion", "Sección" });
        if (campoNumero == null)
            return null;

        List<string> condiciones = new()
        {
            $"{Corchetear(campoCliente)} = ?",
            $"{DbEngineHelper.ExpresionTextoTolerante(campoNumero)} = ?"
        };
        List<object?> parametros = new() { codCliente, numFactura };

        // The section filter is used only when the table has a section column. Otherwise invoices
        // from every section match.
        if (campoSeccion != null)
        {
            condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoSeccion)} = ?");
            parametros.Add(seccion);
        }

        // La original no puede ser a su vez una rectificativa.
        AgregarCondicionRectificativa(campos, condiciones, parametros, false);

        using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT * FROM {Corchetear(tablaFacturas)} WHERE {string.Join(" AND ", condiciones)}");
        cmd.Transaction = transaction;

        int indice = 1;
        foreach (object? valor in parametros)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

        using DbDataReader reader = cmd.ExecuteReader();
        // Returns null when no row matches.
        if (!reader.Read())
            return null;

        Dictionary<string, object?> fila = ReaderToDictionary(reader);
        // A second matching row means duplicate numbering. The method throws rather than choosing
        // one of the rows.
        if (reader.Read())
            throw new InvalidOperationException(
                $"Hay más de una factura nº {numFactura} del cliente {codCliente} en la sección {seccion}; revisa la numeración antes de rectificar.");
        return fila;
    }

    /// <summary>
    /// Suma, por tramo y cambiadas de signo, las bases imponibles de las
    /// rectificativas que ya citan la factura original (campos
    /// <c>CliProRelacionadoEC</c> y <c>DocRelacionadoEC</c>).
    /// </summary>
    private static decimal[] SumarBasesRectificadas(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        HashSet<string> campos,
        string codCliente,
        string numFactura,
        string seccion)
    {
        // Holds one sum for each of the three tax bands, indexed from 0 to 2 for bases 1 to 3.
        decimal[] sumas = new decimal[3];

        string? campoDoc = ResolverCampoOpcional(campos, new[] { "DocRelacionadoEC" });
        string? campoCliPro = ResolverCampoOpcional(campos, new[] { "CliProRelacionadoEC" });
        string? campoSeccion = ResolverCampoOpcional(campos, new[] { "Seccion", "Sección" });

        // Looks for earlier corrective invoices whose related customer and related document
        // columns point at the original.
        List<string> condiciones = new()
        {
            $"{DbEngineHelper.ExpresionTextoTolerante(campoCliPro)} = ?",
            $"{DbEngineHelper.ExpresionTextoTolerante(campoDoc)} = ?"
        };
        List<object?> parametros = new() { codCliente, numFactura };
        if (campoSeccion != null)
        {
            condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoSeccion)} = ?");
            parametros.Add(seccion);
        }

        // Only rows marked as corrective are counted, and that filter applies only when the marker
        // column exists.
        AgregarCondicionRectificativa(campos, condiciones, parametros, true);

        using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT * FROM {Corchetear(tablaFacturas)} WHERE {string.Join(" AND ", condiciones)}");
        cmd.Transaction = transaction;

        int indice = 1;
        foreach (object? valor in parametros)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            Dictionary<string, object?> existente = ReaderToDictionary(reader);
            // Each earlier corrective invoice's bases are negated and added. For example, two
            // earlier ones with BaseImponible1 of -40 and -10 give a first sum of 50.
            for (int i = 1; i <= 3; i++)
                sumas[i - 1] += -DecimalDeFila(existente, "BaseImponible" + i);
        }

        return sumas;
    }

    /// <summary>
    /// Comprueba si ya hay una rectificativa con el número pedido en la
    /// sección. Sin la marca de rectificativa cuenta cualquier factura con ese número.
    /// </summary>
    private static bool ExisteRectificativaConNumero(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        HashSet<string> campos,
        int numero,
        string seccion)
    {
        // With no invoice-number column the method reports no clash, and the skip loop in the
        // caller stops at once.
        string? campoNumero = ResolverCampoOpcional(campos, new[] { "NumFactura", "NFactura", "Factura", "Numero" });
        if (campoNumero == null)
            return false;

        string? campoSeccion = ResolverCampoOpcional(campos, new[] { "Seccion", "Sección" });

        List<string> condiciones = new() { $"{DbEngineHelper.ExpresionTextoTolerante(campoNumero)} = ?" };
        // The number is sent as invariant text so that it matches the tolerant text expression
        // used on the column.
        List<object?> parametros = new() { numero.ToString(CultureInfo.InvariantCulture) };
        if (campoSeccion != null)
        {
            condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoSeccion)} = ?");
            parametros.Add(seccion);
        }

        // Without a marker column, any invoice with this number in the section counts as taken.
        AgregarCondicionRectificativa(campos, condiciones, parametros, true);

        using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT COUNT(*) FROM {Corchetear(tablaFacturas)} WHERE {string.Join(" AND ", condiciones)}");
        cmd.Transaction = transaction;

        int indice = 1;
        foreach (object? valor in parametros)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);

        // A null scalar result is read as zero, and any count above zero means the number is
        // taken.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Marca si el campo es de un importe de la factura (los que el cálculo gestiona).</summary>
    private static bool EsCampoImporteCalculo(string campoIdentificador)
    {
        // Expects the normalized, lower-case form of the field name. Exact names are checked first
        // and prefixes after that. For example, "TIva2" normalizes to "tiva2" and matches the
        // "tiva" prefix.
        switch (campoIdentificador)
        {
            case "total":
            case "bruto":
            case "tirpf":
            case "tdesco":
            case "tdespp":
            case "totalirpf":
            case "totalretengarantia":
                return true;
        }

        return campoIdentificador.StartsWith("baseimponible", StringComparison.Ordinal)
               || campoIdentificador.StartsWith("tiva", StringComparison.Ordinal)
               || campoIdentificador.StartsWith("tre", StringComparison.Ordinal)
               || campoIdentificador.StartsWith("linea", StringComparison.Ordinal);
    }

    /// <summary>
    /// Escribe la cabecera de la rectificativa copiando la fila de la factura
    /// original y sustituyendo los campos que no pueden ser los mismos.
    /// </summary>
    private static string InsertarRectificativa(
        DbConnection connection,
        DbTransaction transaction,
        string tablaFacturas,
        HashSet<string> campos,
        Dictionary<string, object?> filaOriginal,
        FacturaRectificable original,
        CalculoRectificativa.Resultado calculo,
        bool total,
        int numero,
        DateTime fecha,
        string seccion,
        string clave,
        string motivo,
        ContextoNumeracionOficial? numeracionOficial = null)
    {
        // Normaliza un nombre de campo para compararlo sin distinguir mayúsculas, espacios ni subrayados.
        static string Normalizar(string campo) =>
            (campo ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("_", string.Empty).ToLowerInvariant();

        // Campos que no se copian de la original: se fijan más abajo o no
        // deben heredarse.
        HashSet<string> keysReservados = new(StringComparer.OrdinalIgnoreCase)
        {
            "id", "idfactura", "idvenfactura", "timestamp", "rowversion", "tipofactura",
            "codcliente", "codproveedor", "seccion", "fechafactura", "rectificativa",
            "cliprorelacionadoec", "docrelacionadoec", "contabilizada", "asiento", "fechaasiento",
            "numfactura", "nfactura", "norden", "factura", "numero", "cobrada", "cobrado",
            "fechacobro", "pagada", "impresa", "enviada", "enviadaemail",
            "observaciones", "observacions", "observaciones1", "acuenta", "asientoac", "fechaac",
            "claverectificativa", "motivorectificacion", "facturarectificada", "fechafacturarectificada",
            CampoNumSerieFactura, CampoNumSerieFacturaRectificada, "urlqrverifactu", CampoFechaOperacion
        };

        // These two lists are parallel. The insert pairs each column with its value by position.
        List<string> columnas = new();
        List<object?> valores = new();

        // Importes que fija el cálculo de la rectificativa, por tramo.
        Dictionary<string, decimal> importesCalculados =
            new(StringComparer.OrdinalIgnoreCase);
        // Bands 1 to 3 are always filled. A band missing from the calculation writes zero to its
        // base, VAT amount and surcharge amount.
        for (int t = 1; t <= 3; t++)
        {
            CalculoRectificativa.TramoRectificado? tramo = calculo.Tramos
                .FirstOrDefault(x => x.Numero == t);
            importesCalculados["BaseImponible" + t] = tramo?.Base ?? 0m;
            importesCalculados["TIva" + t] = tramo?.Cuota ?? 0m;
            importesCalculados["TRe" + t] = tramo?.Re ?? 0m;
        }
        importesCalculados["TIRPF"] = calculo.Irpf;
        importesCalculados["Total"] = calculo.Total;

        // Los campos se recorren por orden alfabético para que la sentencia
        // generada sea siempre la misma.
        foreach (string campo in campos.OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
        {
            // Field names are normalized before the reserved-name lookup, so "Num_Factura" and
            // "NumFactura" are both treated as reserved.
            string campoIdentificador = Normalizar(campo);
            if (keysReservados.Contains(campoIdentificador))
                continue;

            // Importes: los calculados se toman del cálculo; el resto, en una
            // rectificación total, con el signo cambiado respecto a la original;
            // en una parcial, el bruto es la base total y los demás van a cero.
            if (EsCampoImporteCalculo(campoIdentificador))
            {
                // The calculated amounts are looked up by the raw column name without regard to
                // case. For fields not in that set: in a total correction, an original TDesco of
                // 30 becomes -30. In a partial one, "Bruto" gets the calculated base total and
                // every other amount gets 0.
                decimal importe = importesCalculados.TryGetValue(campo, out decimal calculado)
                    ? calculado
                    : total
                        ? -DecimalDeFila(filaOriginal, campo)
                        : campoIdentificador == "bruto" ? calculo.BaseTotal : 0m;

                // Amounts are written as double values.
                AddInsertIfExists(campos, columnas, valores, campo,
                    Convert.ToDouble(importe, CultureInfo.InvariantCulture));
                continue;
            }

            // Los demás campos se heredan tal cual de la original.
            object? valor;
            // A column that is missing from the template row gets a null value.
            filaOriginal.TryGetValue(campo, out valor);
            AddInsertIfExists(campos, columnas, valores, campo, valor);
        }

        // The same number text is written to every number-style column that exists.
        string numeroRect = numero.ToString(CultureInfo.InvariantCulture);

        AddInsertIfExists(campos, columnas, valores, "TipoFactura", "A");
        AddInsertIfExists(campos, columnas, valores, "CodCliente", original.CodCliente);
        AddInsertIfExists(campos, columnas, valores, "NumFactura", numeroRect);
        AddInsertIfExists(campos, columnas, valores, "NFactura", numeroRect);
        AddInsertIfExists(campos, columnas, valores, "NOrden", numeroRect);
        AddInsertIfExists(campos, columnas, valores, "Seccion", seccion);
        AddInsertIfExists(campos, columnas, valores, "FechaFactura", fecha);
        // Setting this marker makes the new row visible to the marker-based lookups, and hides it
        // from the search for rectifiable originals.
        AddInsertIfExists(campos, columnas, valores, "Rectificativa", true);
        AddInsertIfExists(campos, columnas, valores, "CliProRelacionadoEC", original.CodCliente);
        AddInsertIfExists(campos, columnas, valores, "DocRelacionadoEC", original.NumFactura);
        // The row is inserted as not posted to accounting, with no entry number and no entry date.
        AddInsertIfExists(campos, columnas, valores, "Contabilizada", false);
        AddInsertIfExists(campos, columnas, valores, "Asiento", DBNull.Value);
        AddInsertIfExists(campos, columnas, valores, "FechaAsiento", DBNull.Value);
        AddInsertIfExists(campos, columnas, valores, "ClaveRectificativa", clave);
        AddInsertIfExists(campos, columnas, valores, "MotivoRectificacion", motivo);

        // Fecha y serie/número de la factura que se rectifica.
        AddInsertIfExists(campos, columnas, valores, "FechaFacturaRectificada",
            (object?)original.FechaFactura ?? DBNull.Value);

        // The original's serial number is trimmed. An empty value is stored as DBNull instead of
        // as an empty string.
        object? serieOriginal;
        filaOriginal.TryGetValue(CampoNumSerieFactura, out serieOriginal);
        string numSerieOriginal =
            Convert.ToString(serieOriginal, CultureInfo.InvariantCulture)?.Trim() ?? "";
        AddInsertIfExists(campos, columnas, valores, CampoNumSerieFacturaRectificada,
            numSerieOriginal.Length > 0 ? numSerieOriginal : DBNull.Value);

        // Fecha de la operación de la rectificativa, deducida de la de la
        // original, de la fecha de la factura corregida y de la propia.
        DateTime? fechaOperacion = FechaOperacionVerifactu.DeRectificativa(
            FechaDeFila(filaOriginal, new[] { CampoFechaOperacion }), original.FechaFactura, fecha);
        // The operation date column is written only when `DeRectificativa` returns a date.
        if (fechaOperacion.HasValue)
            AddInsertIfExists(campos, columnas, valores, CampoFechaOperacion, fechaOperacion.Value);

        // The official number is requested with type 'R' and the invoice date. Its returned text
        // goes back to the caller.
        string numero_oficial = AsignarNumeroOficial(connection, transaction, numeracionOficial, tablaFacturas,
            campos, columnas, valores, seccion, 'R', fecha, null);

        // Checks the columns for duplicates before the SQL is built, labelling any failure with
        // the given tag.
        ValidarSinCamposDuplicados(columnas, "INSERT factura rectificativa R505");

        // Column names go into the SQL as collected, with one `?` per column in the same order.
        string sql = $"INSERT INTO {Corchetear(tablaFacturas)} ({string.Join(", ", columnas)}) " +
                     $"VALUES ({string.Join(", ", columnas.Select(_ => "?"))})";

        using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        cmd.Transaction = transaction;
        int indice = 1;
        foreach (object? valor in valores)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indice++), valor ?? DBNull.Value);
        // The number of affected rows is not checked.
        cmd.ExecuteNonQuery();

        // The official number text is returned for `TextoNumeroOficial` in the caller's message.
        return numero_oficial;
    }
}
