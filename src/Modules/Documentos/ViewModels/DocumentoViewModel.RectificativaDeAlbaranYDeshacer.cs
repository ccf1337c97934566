/*
 * Marks a delivery note row in the VenAlba table as invoiced by a corrective invoice, building the
 * UPDATE only from the columns that table actually has. Small static helpers resolve table and
 * column names case-insensitively, collect SET clauses with their parameter values, and read rows
 * into dictionaries. The view-model members work on the loaded document in _cabeceraActual and
 * hand the real work to _repository. They describe what would be registered with the AEAT, read an
 * invoice so it can be rectified, and undo invoicing. Undoing also clears the invoice fields shown
 * on screen.
 */
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    private static void MarcarAlbaranComoFacturado(
        string codCliente,
        int numAlbaran,
        string seccion,
        int numeroAbono,
        DateTime fechaFactura,
        string facturaOrigen,
        DateTime fechaOrigen)
    {
        using var connection = CrearConexionRectificativa();
        connection.Open();

        string tabla = ResolverTablaRectificativa(connection, "VenAlba");
        if (string.IsNullOrWhiteSpace(tabla))
        {
            throw new InvalidOperationException("No se ha encontrado la tabla VenAlba.");
        }

        AsegurarCampoTextoRectificativa(connection, tabla, "FechaFacturaRelacionadoEC", "TEXT(20)");

        var campos = ObtenerCamposTablaRectificativa(connection, tabla);
        // Aliases are tried in order, and the first name present in the table wins. Client and
        // number fall back to fixed names, but section stays null when absent, which drops the
        // section filter below.
        string campoCliente = ResolverCampoRectificativa(campos, "CodCliente", "Cliente", "CodCli") ?? "CodCliente";
        string campoAlbaran = ResolverCampoRectificativa(campos, "NumAlbaran", "NAlbaran", "Numero") ?? "NumAlbaran";
        string? campoSeccion = ResolverCampoRectificativa(campos, "Seccion", "Sección");

        List<string> sets = [];
        List<object?> values = [];

        // Each call adds a SET only if the table has that column. When both NumFactura and
        // NFactura exist, both receive the same number.
        AddSetRectificativa(campos, sets, values, "Facturado", true);
        AddSetRectificativa(campos, sets, values, "NumFactura", numeroAbono.ToString(CultureInfo.InvariantCulture));
        AddSetRectificativa(campos, sets, values, "NFactura", numeroAbono.ToString(CultureInfo.InvariantCulture));
        AddSetRectificativa(campos, sets, values, "FechaFactura", fechaFactura);
        AddSetRectificativa(campos, sets, values, "FechaFact", fechaFactura);
        AddSetRectificativa(campos, sets, values, "Rectificativa", true);
        AddSetRectificativa(campos, sets, values, "CliProRelacionadoEC", codCliente);
        AddSetRectificativa(campos, sets, values, "DocRelacionadoEC", facturaOrigen);
        // The origin date is written as text because the column ensured above is a text column.
        AddSetRectificativa(campos, sets, values, "FechaFacturaRelacionadoEC", fechaOrigen.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));

        // Reached when none of the nine candidate columns exist, so there would be nothing to
        // update.
        if (sets.Count == 0)
        {
            throw new InvalidOperationException("No hay campos de facturación en VenAlba para marcar la rectificativa.");
        }

        List<string> where =
        [
            $"{DbEngineHelper.Comillas(campoCliente)} = ?",
            $"{DbEngineHelper.Comillas(campoAlbaran)} = ?"
        ];

        // The client code and section are trimmed before matching, but the number is passed as an
        // int.
        List<object?> whereValues = [codCliente.Trim(), numAlbaran];
        // A blank section means every section matching the client and number is updated.
        if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add($"{DbEngineHelper.Comillas(campoSeccion)} = ?");
            whereValues.Add(seccion.Trim());
        }

        using var cmd = connection.CreateCommand();
        // The SQL uses plain ? placeholders that NumerarPlaceholders rewrites, so the parameters
        // below must be added in the same left-to-right order.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {DbEngineHelper.Comillas(tabla)} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}");

        // SET values take the first indices and WHERE values follow. For example, 3 SETs and a
        // section filter give parameters 1–3 for SET and 4–6 for client, number and section.
        int parameterIndex = 1;
        foreach (object? value in values)
        {
            // A null value is sent as DBNull.Value so the column is written as SQL NULL.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(parameterIndex++), value ?? DBNull.Value);
        }

        foreach (object? value in whereValues)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(parameterIndex++), value ?? DBNull.Value);
        }

        // Zero affected rows means no delivery note matched the client, number and section, and
        // this is reported as an error instead of passing silently.
        if (cmd.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"No se ha podido marcar el albarán como facturado. Cliente={codCliente}, NumAlbaran={numAlbaran}, Seccion={seccion}.");
        }
    }

    private static DbConnection CrearConexionRectificativa()
    {
        return AppSession.CrearConexionEmpresa();
    }

    private static void AsegurarCampoTextoRectificativa(
        DbConnection connection,
        string tabla,
        string campo,
        string tipo)
    {
        // The lookup is case-insensitive, so a column differing only in case counts as present and
        // no ALTER is run.
        var campos = ObtenerCamposTablaRectificativa(connection, tabla);
        if (campos.Contains(campo))
        {
            return;
        }

        // On PostgreSQL the requested size is dropped and plain TEXT is used. Other engines get
        // the given type, such as TEXT(20).
        string tipoSql = DbEngineHelper.EsPostgres ? "TEXT" : tipo;
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"ALTER TABLE {DbEngineHelper.Comillas(tabla)} ADD COLUMN {DbEngineHelper.Comillas(campo)} {tipoSql}";
        cmd.ExecuteNonQuery();
        // Called after the ALTER with this connection string and table.
        CatalogoDeLaBaseDatos.Olvidar(connection.ConnectionString, tabla);
    }

    private static void AddSetRectificativa(
        HashSet<string> campos,
        List<string> sets,
        List<object?> values,
        string field,
        object? value)
    {
        // The table's own spelling of the column is used, so passing "facturado" still targets the
        // stored name.
        string? foundField = campos.FirstOrDefault(c => c.Equals(field, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(foundField))
        {
            return;
        }

        string column = DbEngineHelper.Comillas(foundField);
        // Skips a column that already has a SET clause, so the same field passed twice keeps its
        // first value.
        if (sets.Any(s => s.StartsWith(column, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        sets.Add($"{column} = ?");
        values.Add(value);
    }

    private static string ResolverTablaRectificativa(DbConnection connection, params string[] candidates)
    {
        var tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(connection), StringComparer.OrdinalIgnoreCase);
        // Returns the first candidate that exists, or an empty string, which the caller treats as
        // a missing table.
        return candidates.FirstOrDefault(tablas.Contains) ?? string.Empty;
    }

    private static HashSet<string> ObtenerCamposTablaRectificativa(DbConnection connection, string table)
        => new(DbEngineHelper.ObtenerColumnasTabla(connection, table).Keys, StringComparer.OrdinalIgnoreCase);

    private static string? ResolverCampoRectificativa(HashSet<string> campos, params string[] aliases)
        => aliases.FirstOrDefault(campos.Contains);

    /// <summary>
    /// Keys ignore case and DBNull becomes null. If two result columns share a name, the later one
    /// overwrites the earlier.
    /// </summary>
    private static Dictionary<string, object?> ReaderToDictionaryRectificativa(DbDataReader reader)
    {
        Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        }

        return row;
    }

    /// <summary>
    /// Returns the first field whose trimmed text is non-blank. For example, fields ("A","B") with
    /// A="  " and B=" 7 " give "7", and no match gives "".
    /// </summary>
    private static string FirstValueRectificativa(Dictionary<string, object?> row, params string[] fields)
    {
        foreach (string field in fields)
        {
            if (row.TryGetValue(field, out var value) && value != null && value != DBNull.Value)
            {
                string text = value.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts "true", "sí", "si", "1" and "-1" after trimming, case-insensitive for the words.
    /// "0", "no" or "yes" give false.
    /// </summary>
    private static bool ToBoolRectificativa(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        value = value.Trim();
        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("sí", StringComparison.OrdinalIgnoreCase)
            || value.Equals("si", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1")
            || value.Equals("-1");
    }

    // Texto descriptivo de lo que se registrará en la AEAT para la factura
    // o el albarán que está cargado ahora mismo en pantalla.
    public string TextoDeLoQueSeVaARegistrar()
    {
        // A number of zero or less is treated as nothing loaded.
        if (_cabeceraActual == null || _cabeceraActual.Numero <= 0)
        {
            return "No hay ningún documento cargado.";
        }

        if (EsFacturaCliente)
        {
            // The invoice number goes to the repository as invariant-culture text, while the
            // delivery note path below passes the int directly.
            return _repository.TextoDeLoQueSeVaARegistrar(_cabeceraActual.CodCliente, _cabeceraActual.Numero.ToString(CultureInfo.InvariantCulture), _cabeceraActual.Seccion);
        }

        if (EsAlbaranCliente)
        {
            return _repository.TextoDeLoQueSeVaARegistrarDeAlbaran(_cabeceraActual.CodCliente, _cabeceraActual.Numero, _cabeceraActual.Seccion);
        }

        return "Esto solo vale para las facturas de cliente y para los albaranes de cliente sin facturar: son los únicos documentos que acaban en un registro de la AEAT.";
    }

    // Lo mismo, pero con la factura que saldría al facturar el albarán cargado
    // con la fecha y la sección elegidas.
    public string TextoDeLoQueSeVaARegistrarAlFacturar(DateTime fechaElegida, string seccionElegida)
    {
        if (_cabeceraActual == null || _cabeceraActual.Numero <= 0)
        {
            return "No hay ningún albarán cargado.";
        }

        if (!EsAlbaranCliente)
        {
            return "Esto solo vale para los albaranes de cliente.";
        }

        // A blank chosen section falls back to the loaded document's section. The single delivery
        // note is sent as a one-element array.
        string seccion = string.IsNullOrWhiteSpace(seccionElegida) ? _cabeceraActual.Seccion : seccionElegida.Trim();
        return _repository.TextoDeLoQueSeVaARegistrarDeAlbaranes(_cabeceraActual.CodCliente, [_cabeceraActual.Numero], seccion, fechaElegida);
    }

    // Si está marcada la opción de preguntar antes de facturar.
    public static bool PreguntarAntesDeFacturar
    {
        get
        {
            // Any exception while reading the defaults is swallowed and treated as not asking.
            try
            {
                return SolvaDor.Shared.Context.SolvaDorRuntimeContext.ValoresDefecto.PreguntarAntesDeFacturar;
            }
            catch
            {
                return false;
            }
        }
    }

    // Lee la factura de cliente cargada para poder emitir su rectificativa.
    // No se admite rectificar una factura que ya es rectificativa.
    public FacturaRectificable LeerFacturaParaRectificar()
    {
        // The checks run in order: something loaded, a client invoice, and not already a
        // corrective.
        if (_cabeceraActual == null || _cabeceraActual.Numero <= 0)
        {
            throw new InvalidOperationException("No hay ninguna factura cargada.");
        }

        if (!EsFacturaCliente)
        {
            throw new InvalidOperationException("Solo se pueden rectificar facturas de cliente.");
        }

        if (_cabeceraActual.Rectificativa)
        {
            throw new InvalidOperationException("Esta factura ya es una rectificativa: no se rectifica una rectificativa. Rectifica la factura original.");
        }

        return _repository.LeerFacturaRectificable(
            _cabeceraActual.CodCliente,
            _cabeceraActual.Numero.ToString(CultureInfo.InvariantCulture),
            _cabeceraActual.Seccion);
    }

    // Una factura ya emitida no se puede deshacer: la normativa de facturación
    // (VERI*FACTU) exige que no se pueda borrar ni alterar. Si una factura es
    // incorrecta hay que emitir una factura rectificativa.
    public string ValidarDeshacerFacturaActual()
    {
        return "Deshacer una factura ya no está permitido: la normativa de facturación (VERI*FACTU) no admite borrar ni alterar una factura emitida. Si la factura es incorrecta, hay que emitir una factura rectificativa.";
    }

    // Revierte la facturación del documento cargado y deja sus datos de
    // factura en blanco.
    public string DeshacerFacturaActualConfirmado()
    {
        // The repository call depends on whether the loaded document is an invoice or a delivery
        // note, and its returned text is what this method returns.
        string importeGuardado = EsFacturaCliente
            ? _repository.DeshacerFacturaClienteDesdeFactura(Config, _cabeceraActual)
            : _repository.DeshacerFacturaClienteDesdeAlbaran(Config, _cabeceraActual);

        // Both the bound properties and the header copy are cleared, so the screen and later reads
        // of _cabeceraActual agree that there is no invoice.
        NumFactura = string.Empty;
        FechaFactura = string.Empty;
        _cabeceraActual.NumFactura = string.Empty;
        _cabeceraActual.FechaFactura = string.Empty;
        RefrescarVisibilidadAccionesDocumento();
        // These notifications make bindings that depend on the invoiced state re-evaluate, such as
        // the invoice and POS payment buttons.
        OnPropertyChanged(nameof(DocumentoFacturado));
        OnPropertyChanged(nameof(MostrarBotonFacturarAlbaran));
        OnPropertyChanged(nameof(MostrarBotonCobrarTpv));
        return importeGuardado;
    }
}
