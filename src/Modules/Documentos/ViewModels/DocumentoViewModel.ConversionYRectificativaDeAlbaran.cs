/*
 * Implements the corrective-invoice ("rectificativa") flow for customer delivery notes, plus small
 * helpers that convert raw values and pick fields or members by alias.
 * CargarRectificativaAlbaranDesdeAccess reads four rectificativa fields from the delivery-note row
 * into the view model and _cabeceraActual. PersistirRectificativaAlbaran writes those fields back
 * with an UPDATE. VerificarFacturaOrigenRectificativa and ValidarFacturaOrigenRectificativa check
 * the origin invoice through BuscarFacturasOrigenRectificativa. FacturarAlbaran runs these steps
 * in order: persist, validate, create the invoice, mark the delivery note, then copy the result
 * into the view model and the header. The flags _cargandoRectificativa and
 * _autocompletandoRectificativa are raised only while those properties are being assigned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Shared.Data;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Articulos.Repositories;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.ViewModels;
using SolvaDor.Shared.Services;
using System.Collections.Concurrent;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    /// <summary>
    /// Converts a raw value to targetType. For string, decimal, int, bool and DateTime, input that
    /// cannot be converted gives an empty string, 0, false or default(DateTime) instead of an
    /// exception. Every other type goes to Convert.ChangeType, whose exceptions reach the caller.
    /// </summary>
    private static object ConvertirValorLinea(object value, Type targetType)
    {
        if (targetType == typeof(string))
        {
            return value.ToString() ?? string.Empty;
        }

        if (targetType == typeof(decimal))
        {
            if (value is decimal dec) return dec;
            // Current culture is tried before invariant. Under a comma-decimal culture "1,5" gives
            // 1.5 here. The first attempt accepts currency symbols but no thousands separators; the
            // last one also accepts thousands separators of the current culture.
            if (decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var dec2)) return dec2;
            // Reached when the current culture rejects the text. Under a comma-decimal culture,
            // "1.5" fails the first attempt because '.' is that culture's group separator, and it
            // parses here as 1.5.
            if (decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dec3)) return dec3;
            // Last attempt, with the current culture's thousands separators allowed. Under a
            // comma-decimal culture, "1.234,5" fails both earlier attempts and gives 1234.5 here.
            if (decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var dec4)) return dec4;
            // Text that none of the three attempts can parse counts as zero.
            return 0m;
        }

        if (targetType == typeof(int))
        {
            if (value is int i) return i;
            // int.TryParse uses the integer style of the current culture, so "1.5" or "1,000"
            // falls through to 0.
            if (int.TryParse(value.ToString(), out var i2)) return i2;
            return 0;
        }

        if (targetType == typeof(bool))
        {
            var text = value.ToString()?.Trim() ?? string.Empty;
            // Only "1", "-1" or "true" in any letter case count as true. "yes", "0" and blank text
            // all give false.
            return text == "1" || text == "-1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        if (targetType == typeof(DateTime))
        {
            if (value is DateTime dt) return dt;
            // Parsed with the current culture only. Text that cannot be parsed becomes
            // DateTime.MinValue, not an error.
            if (DateTime.TryParse(value.ToString(), out var dt2)) return dt2;
            return default(DateTime);
        }

        // Handles every other target type. A value that cannot be converted throws here.
        return Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns the first alias found in fields, in alias order, or null when none is present.
    /// Whether letter case matters depends on the comparer of the set passed in.
    /// </summary>
    private static string? ResolverCampoOpcionalLineas(HashSet<string> fields, params string[] aliases)
    {
        return aliases.FirstOrDefault(fields.Contains);
    }

    /// <summary>
    /// Tries the names in order and returns the first non-blank value that EsNumeroDocumentoCero
    /// does not treat as zero. If every non-blank value is zero, it returns the first non-blank
    /// one. Example: A="0", B="125" gives "125"; A="0" with B absent gives "0"; no values at all
    /// gives an empty string.
    /// </summary>
    private static string FirstNonZero(Dictionary<string, object?> row, params string[] names)
    {
        var fallback = string.Empty;

        foreach (var name in names)
        {
            var value = First(row, name);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Only the first non-blank value is kept as the fallback, so a later zero never
            // replaces it.
            if (string.IsNullOrWhiteSpace(fallback))
            {
                fallback = value;
            }

            // En Access algun campo de referencia puede venir a cero aunque otro campo alternativo si tenga numero.
            // En ese caso seguimos probando los alias.
            if (EsNumeroDocumentoCero(value))
            {
                continue;
            }

            return value;
        }

        return fallback;
    }

    /// <summary>
    /// Returns the first name whose key exists with a non-null value. A key holding an empty string
    /// returns "" and ends the search, unlike FirstNonZero, which skips blanks.
    /// </summary>
    private static string First(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.TryGetValue(name, out var value) && value is not null)
            {
                return value.ToString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// For a generic type this takes the first type argument, so List&lt;Foo&gt; gives Foo and
    /// Dictionary&lt;K,V&gt; gives K. For other types it looks for an implemented
    /// IEnumerable&lt;T&gt;, so Foo[] gives Foo and string gives char. It returns null when neither
    /// applies.
    /// </summary>
    private static Type? ObtenerTipoElementoColeccion(Type collectionType)
    {
        if (collectionType.IsGenericType)
        {
            return collectionType.GetGenericArguments().FirstOrDefault();
        }

        return collectionType.GetInterfaces()
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            .Select(i => i.GetGenericArguments().FirstOrDefault())
            .FirstOrDefault(t => t is not null);
    }

    /// <summary>
    /// Uses reflection to set every edit/new-style flag to false and then every read-only-style
    /// flag to true. Names this class lacks, or cannot write, are skipped silently.
    /// </summary>
    private void ForzarModoConsultaDocumentoExistente()
    {
        var modeNames = new[] { "IsEnEdicion", "EnEdicion", "ModoEdicion", "IsEditing", "Editando", "EsNuevo", "IsNew", "IsNuevo" };
        foreach (var name in modeNames)
        {
            SetPropertyDocumentoExistente(name, false);
        }

        var readOnlyNames = new[] { "IsReadOnly", "SoloLectura", "ReadOnly", "ModoConsulta" };
        foreach (var name in readOnlyNames)
        {
            SetPropertyDocumentoExistente(name, true);
        }
    }

    private void SetPropertyDocumentoExistente(string propertyName, object value)
    {
        // Looks up public and non-public instance properties on the runtime type, so members
        // declared in derived classes are found too.
        var property = GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property is not { CanWrite: true })
        {
            return;
        }

        try
        {
            // A wrong value type, or an exception thrown by the setter, is caught below, so one
            // bad flag does not stop the others from being set.
            property.SetValue(this, value);
        }
        catch
        {
            // Si una propiedad es calculada/solo lectura, se ignora.
        }
    }

    /// <summary>
    /// Same zero-skipping rule as FirstNonZero, but it reads properties or fields of an object
    /// instead of dictionary entries.
    /// </summary>
    private static string FirstStringDocumentoExistenteNonZero(object source, params string[] propertyNames)
    {
        var fallback = string.Empty;
        foreach (var name in propertyNames)
        {
            var value = FirstStringDocumentoExistente(source, name);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(fallback))
            {
                fallback = value;
            }

            if (EsNumeroDocumentoCero(value))
            {
                continue;
            }

            return value;
        }

        return fallback;
    }

    /// <summary>
    /// For each name, a property is checked before a field with the same name. A member that exists
    /// but holds null moves the search on to the next name. The result is an empty string when
    /// nothing matches.
    /// </summary>
    private static string FirstStringDocumentoExistente(object source, params string[] propertyNames)
    {
        var type = source.GetType();

        foreach (var name in propertyNames)
        {
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property is not null)
            {
                var propertyValue = property.GetValue(source);
                if (propertyValue is not null)
                {
                    return propertyValue.ToString() ?? string.Empty;
                }
            }

            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field is not null)
            {
                var fieldValue = field.GetValue(source);
                if (fieldValue is not null)
                {
                    return fieldValue.ToString() ?? string.Empty;
                }
            }
        }

        return string.Empty;
    }

    public string LabelTercero => ContextoEsProveedor ? "Proveedor:" : "Cliente:";


    /// <summary>
    /// Generated as a command by the toolkit. Passing silencioso false lets the invalid-date and
    /// exception messages reach ArticuloAviso.
    /// </summary>
    [RelayCommand]
    private void VerificarFacturaOrigenRectificativaManualV77()
    {
        VerificarFacturaOrigenRectificativa(silencioso: false);
    }

    /// <summary>
    /// Only the rectificativa path is handled here. Its guards run in order: a loaded customer
    /// delivery note, not already invoiced, has lines, origin number and date filled in, and a
    /// parseable date. Each failed guard sets a red message and returns before anything is written.
    /// </summary>
    [RelayCommand]
    private void FacturarAlbaran()
    {
        if (!Rectificativa)
        {
            // The returned task is discarded, so the command returns before normal invoicing
            // finishes.
            _ = FacturarAlbaranActualAsync();
            return;
        }

        if (!EsAlbaranCliente || _cabeceraActual is null)
        {
            ArticuloAviso = "Solo se puede facturar desde un albarán cargado.";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        if (DocumentoFacturado)
        {
            ArticuloAviso = string.IsNullOrWhiteSpace(NumFactura)
                ? "Este albarán ya está facturado."
                : "Este albarán ya está facturado. Factura: " + NumFactura + ".";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        if (Lineas.Count == 0)
        {
            ArticuloAviso = "No se puede facturar un albarán sin líneas.";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        var facturaOrigen = (DocRelacionadoEC ?? string.Empty).Trim();
        var fechaOrigenTexto = (FechaFacturaRelacionadoEC ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(facturaOrigen) || string.IsNullOrWhiteSpace(fechaOrigenTexto))
        {
            ArticuloAviso = "Para una rectificativa hay que informar factura origen y fecha origen.";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        // The origin date is parsed with the current culture first, then the invariant one,
        // matching how invoice dates are read in BuscarFacturasOrigenRectificativa.
        if (!DateTime.TryParse(fechaOrigenTexto, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var fechaOrigen)
            && !DateTime.TryParse(fechaOrigenTexto, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fechaOrigen))
        {
            ArticuloAviso = "La fecha origen de la factura rectificada no es válida.";
            ArticuloAvisoColor = "#C00000";
            return;
        }

        try
        {
            // A blank section becomes "0". VerificarFacturaOrigenRectificativa applies the same
            // default, so both look up the same invoices.
            var seccion = string.IsNullOrWhiteSpace(Seccion) ? "0" : Seccion.Trim();
            // Saving comes before validation, so the entered origin data are stored on the
            // delivery note even when validation rejects them. A save failure throws and lands in
            // the catch below, so no invoice is created.
            PersistirRectificativaAlbaran(silencioso: false);

            var validacion = ValidarFacturaOrigenRectificativa(CodCliente, facturaOrigen, fechaOrigen, seccion);
            if (!string.IsNullOrWhiteSpace(validacion))
            {
                ArticuloAviso = validacion;
                ArticuloAvisoColor = "#C00000";
                return;
            }

            var fechaFactura = FechaDeLaFacturaDeCliente.LaDeHoy();
            // The delivery-note number is captured before invoice creation and is used both for
            // marking and in the final message.
            var numeroAlbaranOrigen = _cabeceraActual.Numero;

            // Returns the new invoice number, which is then passed to MarcarAlbaranComoFacturado
            // and shown as NumFactura.
            var numeroAbono = _repository.CrearFacturaRectificativaCliente(
                CodCliente,
                facturaOrigen,
                seccion,
                fechaFactura,
                0
            );

            MarcarAlbaranComoFacturado(
                CodCliente,
                numeroAlbaranOrigen,
                seccion,
                numeroAbono,
                fechaFactura,
                facturaOrigen,
                fechaOrigen
            );

            // The view model is updated first and then copied into _cabeceraActual, so the header
            // matches what the user sees. The "dd/MM/yyyy" pattern writes the day and month with
            // two digits, and '/' becomes the current culture's date separator.
            NumFactura = numeroAbono.ToString(System.Globalization.CultureInfo.InvariantCulture);
            FechaFactura = fechaFactura.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture);
            CliProRelacionadoEC = CodCliente;
            DocRelacionadoEC = facturaOrigen;
            FechaFacturaRelacionadoEC = fechaOrigen.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture);
            Rectificativa = true;
            _cabeceraActual.NumFactura = NumFactura;
            _cabeceraActual.FechaFactura = FechaFactura;
            _cabeceraActual.Rectificativa = true;
            _cabeceraActual.CliProRelacionadoEC = CliProRelacionadoEC;
            _cabeceraActual.DocRelacionadoEC = DocRelacionadoEC;
            _cabeceraActual.FechaFacturaRelacionadoEC = FechaFacturaRelacionadoEC;

            ArticuloAviso = $"Abono {numeroAbono} generado desde el albarán {numeroAlbaranOrigen}. Rectifica factura {facturaOrigen}.";
            ArticuloAvisoColor = "#008000";

            // Runs after the header is updated, so the visible actions reflect the invoiced state.
            RefrescarVisibilidadAccionesDocumento();
        }
        catch (Exception ex)
        {
            // An exception from any step means none of the fields from NumFactura onward are
            // changed.
            ArticuloAviso = "Error facturando albarán rectificativo: " + CrearMensajeErrorDocumento(ex);
            ArticuloAvisoColor = "#C00000";
        }
    }

    /// <summary>
    /// Returns without a message unless this is a loaded customer delivery note marked
    /// rectificativa with an origin number. silencioso hides only the invalid-date and exception
    /// messages; the not-found, ambiguous, date-mismatch and already-rectificativa messages are
    /// always shown.
    /// </summary>
    private void VerificarFacturaOrigenRectificativa(bool silencioso)
    {
        if (!Rectificativa || _cabeceraActual is null || !EsAlbaranCliente)
        {
            return;
        }

        var facturaOrigen = (DocRelacionadoEC ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(facturaOrigen))
        {
            return;
        }

        try
        {
            var seccion = string.IsNullOrWhiteSpace(Seccion) ? "0" : Seccion.Trim();
            var facturas = BuscarFacturasOrigenRectificativa(CodCliente, facturaOrigen, seccion);

            if (facturas.Count == 0)
            {
                ArticuloAviso = $"No existe la factura origen {facturaOrigen} para el cliente {CodCliente}.";
                ArticuloAvisoColor = "#C00000";
                return;
            }

            var fechaOrigenTexto = (FechaFacturaRelacionadoEC ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(fechaOrigenTexto))
            {
                // With exactly one matching invoice its date is filled in. With several, the user
                // must enter the date to choose between them.
                if (facturas.Count == 1)
                {
                    // The flag is raised only around the assignment and is cleared in finally even
                    // if the assignment throws.
                    _autocompletandoRectificativa = true;
                    try
                    {
                        FechaFacturaRelacionadoEC = facturas[0].Fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture);
                        if (_cabeceraActual is not null)
                        {
                            _cabeceraActual.FechaFacturaRelacionadoEC = FechaFacturaRelacionadoEC;
                        }
                    }
                    finally
                    {
                        _autocompletandoRectificativa = false;
                    }
                    // Saves the autocompleted date without a message; any save error is swallowed.
                    PersistirRectificativaAlbaran(silencioso: true);
                    ArticuloAviso = $"Factura origen {facturaOrigen} encontrada. Fecha origen autocompletada: {FechaFacturaRelacionadoEC}.";
                    ArticuloAvisoColor = "#008000";
                }
                else
                {
                    ArticuloAviso = "Hay varias facturas " + facturaOrigen + " para este cliente. Informa la fecha origen para identificarla.";
                    ArticuloAvisoColor = "#C00000";
                }

                return;
            }

            // Current culture first, then invariant, the same order FacturarAlbaran uses.
            if (!DateTime.TryParse(fechaOrigenTexto, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var fechaOrigen)
                && !DateTime.TryParse(fechaOrigenTexto, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fechaOrigen))
            {
                if (!silencioso)
                {
                    ArticuloAviso = "La fecha origen de la factura rectificada no es válida.";
                    ArticuloAvisoColor = "#C00000";
                }
                return;
            }

            // Only the date parts are compared. When several invoices share that date, the first
            // one is used.
            var facturaCoincidente = facturas.FirstOrDefault(f => f.Fecha.Date == fechaOrigen.Date);

            if (facturaCoincidente is null)
            {
                // Repeated dates are listed once, so three invoices on two dates produce two
                // entries.
                var fechasEncontradas = string.Join(", ", facturas.Select(f => f.Fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture)).Distinct());
                ArticuloAviso = $"La factura origen {facturaOrigen} existe, pero no con fecha {fechaOrigen:dd/MM/yyyy}. Fechas encontradas: {fechasEncontradas}.";
                ArticuloAvisoColor = "#C00000";
                return;
            }

            if (facturaCoincidente.Rectificativa)
            {
                ArticuloAviso = $"La factura origen {facturaOrigen} del {fechaOrigen:dd/MM/yyyy} ya es rectificativa. No se crea una rectificativa de otra rectificativa.";
                ArticuloAvisoColor = "#C00000";
                return;
            }

            ArticuloAviso = $"Factura origen {facturaOrigen} validada correctamente con fecha {fechaOrigen:dd/MM/yyyy}.";
            ArticuloAvisoColor = "#008000";
        }
        catch (Exception ex)
        {
            if (!silencioso)
            {
                ArticuloAviso = "Error verificando factura origen: " + CrearMensajeErrorDocumento(ex);
                ArticuloAvisoColor = "#C00000";
            }
        }
    }

    /// <summary>
    /// Reads at most one delivery-note row, matched by customer, number and, when both the table
    /// and the view model have one, section. It copies the four rectificativa fields into the view
    /// model and the header. No row leaves everything unchanged.
    /// </summary>
    private void CargarRectificativaAlbaranDesdeAccess()
    {
        if (_cabeceraActual is null || !EsAlbaranCliente)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CodCliente) || _cabeceraActual.Numero <= 0)
        {
            return;
        }

        try
        {
            using var connection = CrearConexionRectificativa();
            connection.Open();

            // An empty result means no table was resolved, so there is nothing to load.
            var tabla = ResolverTablaRectificativa(connection, "VenAlba");
            if (string.IsNullOrWhiteSpace(tabla))
            {
                return;
            }

            // Runs before the field list is read, so ObtenerCamposTablaRectificativa sees the
            // table's columns after this step.
            AsegurarCampoTextoRectificativa(connection, tabla, "FechaFacturaRelacionadoEC", "TEXT(20)");

            var campos = ObtenerCamposTablaRectificativa(connection, tabla);
            // Customer and number fall back to fixed names when no alias matches. Section has no
            // fallback, so its filter is left out when the table lacks it.
            var campoCodCliente = ResolverCampoRectificativa(campos, "CodCliente", "Cliente", "CodCli") ?? "CodCliente";
            var campoNumero = ResolverCampoRectificativa(campos, "NumAlbaran", "NAlbaran", "Numero") ?? "NumAlbaran";
            var campoSeccion = ResolverCampoRectificativa(campos, "Seccion", "Sección");

            var where = new List<string>
            {
                DbEngineHelper.Comillas(campoCodCliente) + " = ?",
                DbEngineHelper.Comillas(campoNumero) + " = ?"
            };

            // Values are added in the same order as the WHERE conditions, because the placeholders
            // are positional.
            var parametros = new List<object> { CodCliente, _cabeceraActual.Numero };
            if (campoSeccion is not null && !string.IsNullOrWhiteSpace(Seccion))
            {
                where.Add(DbEngineHelper.Comillas(campoSeccion) + " = ?");
                parametros.Add(Seccion.Trim());
            }

            using var command = connection.CreateCommand();
            // NumerarPlaceholders numbers the '?' marks, and the parameters are named from index 1
            // in the same order.
            command.CommandText = DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 * FROM {DbEngineHelper.Comillas(tabla)} WHERE {string.Join(" AND ", where)}", 1));
            var index = 1;
            foreach (var parametro in parametros)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), parametro ?? DBNull.Value);
            }

            using var reader = command.ExecuteReader();
            if (reader is null || !reader.Read())
            {
                return;
            }

            var row = ReaderToDictionaryRectificativa(reader);
            // The flag stays raised while the properties are assigned and is cleared in finally.
            _cargandoRectificativa = true;
            try
            {
                Rectificativa = ToBoolRectificativa(FirstValueRectificativa(row, "Rectificativa"));
                CliProRelacionadoEC = FirstValueRectificativa(row, "CliProRelacionadoEC");
                DocRelacionadoEC = FirstValueRectificativa(row, "DocRelacionadoEC");
                // Three column aliases are tried for the origin date, first one found wins.
                FechaFacturaRelacionadoEC = FirstValueRectificativa(row, "FechaFacturaRelacionadoEC", "FechaRelacionadoEC", "FechaFacturaRectificada");

                _cabeceraActual.Rectificativa = Rectificativa;
                _cabeceraActual.CliProRelacionadoEC = CliProRelacionadoEC;
                _cabeceraActual.DocRelacionadoEC = DocRelacionadoEC;
                _cabeceraActual.FechaFacturaRelacionadoEC = FechaFacturaRelacionadoEC;
            }
            finally
            {
                _cargandoRectificativa = false;
            }
        }
        catch
        {
            // No bloquea la carga del albarán si los campos todavía no existieran o la tabla estuviera bloqueada.
        }
    }

    /// <summary>
    /// Writes the four rectificativa fields back to the delivery-note row, matched the same way as
    /// when loading. silencioso chooses between swallowing an error and rethrowing it wrapped.
    /// </summary>
    private void PersistirRectificativaAlbaran(bool silencioso)
    {
        if (_cabeceraActual is null || !EsAlbaranCliente)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CodCliente) || _cabeceraActual.Numero <= 0)
        {
            return;
        }

        try
        {
            using var connection = CrearConexionRectificativa();
            connection.Open();

            var tabla = ResolverTablaRectificativa(connection, "VenAlba");
            if (string.IsNullOrWhiteSpace(tabla))
            {
                return;
            }

            AsegurarCampoTextoRectificativa(connection, tabla, "FechaFacturaRelacionadoEC", "TEXT(20)");

            var campos = ObtenerCamposTablaRectificativa(connection, tabla);
            var campoCodCliente = ResolverCampoRectificativa(campos, "CodCliente", "Cliente", "CodCli") ?? "CodCliente";
            var campoNumero = ResolverCampoRectificativa(campos, "NumAlbaran", "NAlbaran", "Numero") ?? "NumAlbaran";
            var campoSeccion = ResolverCampoRectificativa(campos, "Seccion", "Sección");

            var sets = new List<string>();
            var parametros = new List<object>();

            AddSetRectificativa(campos, sets, parametros, "Rectificativa", Rectificativa);
            // When the note is rectificativa and no related party is set, the customer code is
            // stored instead; for example, CodCliente "430" with a blank related party stores
            // "430".
            AddSetRectificativa(campos, sets, parametros, "CliProRelacionadoEC", string.IsNullOrWhiteSpace(CliProRelacionadoEC) && Rectificativa ? CodCliente : CliProRelacionadoEC);
            AddSetRectificativa(campos, sets, parametros, "DocRelacionadoEC", DocRelacionadoEC);
            AddSetRectificativa(campos, sets, parametros, "FechaFacturaRelacionadoEC", FechaFacturaRelacionadoEC);

            // AddSetRectificativa decides which fields enter the SET list. When none do, no
            // statement is sent.
            if (sets.Count == 0)
            {
                return;
            }

            var where = new List<string>
            {
                DbEngineHelper.Comillas(campoCodCliente) + " = ?",
                DbEngineHelper.Comillas(campoNumero) + " = ?"
            };
            var whereParams = new List<object?> { CodCliente, _cabeceraActual.Numero };

            if (campoSeccion is not null && !string.IsNullOrWhiteSpace(Seccion))
            {
                where.Add(DbEngineHelper.Comillas(campoSeccion) + " = ?");
                whereParams.Add(Seccion.Trim());
            }

            using var command = connection.CreateCommand();
            command.CommandText = $"UPDATE {DbEngineHelper.Comillas(tabla)} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", where)}";
            command.CommandText = DbEngineHelper.NumerarPlaceholders(command.CommandText);

            var index = 1;
            foreach (var parametro in parametros)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), parametro ?? DBNull.Value);
            }
            // WHERE values are added after the SET values because their placeholders come later in
            // the UPDATE text. Reversing the two loops would bind values to the wrong columns.
            foreach (var parametro in whereParams)
            {
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), parametro ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // With silencioso false the error is wrapped in an InvalidOperationException that
            // keeps the original as its inner exception.
            if (!silencioso)
            {
                throw new InvalidOperationException("No se han podido guardar los datos de rectificativa en el albarán.", ex);
            }
        }
    }

    /// <summary>
    /// Returns an empty string when the origin invoice is valid. Otherwise it returns the message
    /// to show. It follows the same rules as VerificarFacturaOrigenRectificativa but needs the
    /// date.
    /// </summary>
    private static string ValidarFacturaOrigenRectificativa(string codCliente, string facturaOrigen, DateTime fechaOrigen, string seccion)
    {
        var facturas = BuscarFacturasOrigenRectificativa(codCliente, facturaOrigen, seccion);
        if (facturas.Count == 0)
        {
            return $"No existe la factura origen {facturaOrigen} para el cliente {codCliente}.";
        }

        var facturaCoincidente = facturas.FirstOrDefault(f => f.Fecha.Date == fechaOrigen.Date);
        if (facturaCoincidente is null)
        {
            var fechasEncontradas = string.Join(", ", facturas.Select(f => f.Fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture)).Distinct());
            return $"La factura origen {facturaOrigen} existe, pero no con fecha {fechaOrigen:dd/MM/yyyy}. Fechas encontradas: {fechasEncontradas}.";
        }

        if (facturaCoincidente.Rectificativa)
        {
            return $"La factura origen {facturaOrigen} ya es rectificativa. No se crea una rectificativa de otra rectificativa.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Opens its own connection and returns one entry per matching invoice row, holding the date
    /// part and the Rectificativa flag. Rows whose date cannot be parsed are skipped, so a table
    /// with no date column gives an empty list and callers report the invoice as missing.
    /// </summary>
    private static List<FacturaOrigenRectificativa> BuscarFacturasOrigenRectificativa(string codCliente, string facturaOrigen, string seccion)
    {
        using var connection = CrearConexionRectificativa();
        connection.Open();

        var tabla = ResolverTablaRectificativa(connection, "VenFacturas", "VenFactura", "VenFact");
        if (string.IsNullOrWhiteSpace(tabla))
        {
            return new List<FacturaOrigenRectificativa>();
        }

        var campos = ObtenerCamposTablaRectificativa(connection, tabla);
        var campoCodCliente = ResolverCampoRectificativa(campos, "CodCliente", "Cliente", "CodCli") ?? "CodCliente";
        var campoNumero = ResolverCampoRectificativa(campos, "NumFactura", "NFactura", "Factura", "Numero") ?? "NumFactura";
        var campoFecha = ResolverCampoRectificativa(campos, "FechaFactura", "FechaFact", "Fecha");
        var campoSeccion = ResolverCampoRectificativa(campos, "Seccion", "Sección");

        var where = new List<string>
        {
            DbEngineHelper.ExpresionTextoTolerante(campoCodCliente) + " = ?",
            DbEngineHelper.ExpresionTextoTolerante(campoNumero) + " = ?"
        };

        // Both values are trimmed, so extra spaces typed around the invoice number do not stop a
        // match.
        var parametros = new List<object> { codCliente.Trim(), facturaOrigen.Trim() };
        if (campoSeccion is not null && !string.IsNullOrWhiteSpace(seccion))
        {
            where.Add(DbEngineHelper.ExpresionTextoTolerante(campoSeccion) + " = ?");
            parametros.Add(seccion.Trim());
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT * FROM {DbEngineHelper.Comillas(tabla)} WHERE {string.Join(" AND ", where)}";
        command.CommandText = DbEngineHelper.NumerarPlaceholders(command.CommandText);

        var index = 1;
        foreach (var parametro in parametros)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index++), parametro ?? DBNull.Value);
        }

        using var reader = command.ExecuteReader();
        var facturas = new List<FacturaOrigenRectificativa>();

        // A null reader is treated as no matches.
        if (reader is null)
        {
            return facturas;
        }

        while (reader.Read())
        {
            var row = ReaderToDictionaryRectificativa(reader);
            // The resolved date field is tried first, then the fixed aliases.
            var fechaTexto = campoFecha is null ? string.Empty : FirstValueRectificativa(row, campoFecha, "FechaFactura", "FechaFact", "Fecha");
            if (!DateTime.TryParse(fechaTexto, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var fecha)
                && !DateTime.TryParse(fechaTexto, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fecha))
            {
                continue;
            }

            var rectificativa = ToBoolRectificativa(FirstValueRectificativa(row, "Rectificativa"));
            // Only the date part is kept, so later comparisons ignore the time of day.
            facturas.Add(new FacturaOrigenRectificativa(fecha.Date, rectificativa));
        }

        return facturas;
    }
}
