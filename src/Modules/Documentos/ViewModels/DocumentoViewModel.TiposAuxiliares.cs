/*
 * Holds the helper types used by the document view model: a lenient column reader, records for
 * line discounts and header values, a config pairing candidate table names with number field
 * names, and a comparer for mixed object keys. None of them call each other here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
    /// <summary>
    /// Returns empty text whenever a value can't be read: blank field name, unknown column
    /// (GetOrdinal throws and the catch handles it), or a database null. Otherwise it returns the
    /// trimmed text, so " A12 " becomes "A12".
    /// </summary>
    private static string LeerCampoTexto(DbDataReader reader, string field)
    {
        if (string.IsNullOrWhiteSpace(field))
            return string.Empty;

        try
        {
            var ordinal = reader.GetOrdinal(field);
            return reader.IsDBNull(ordinal)
                ? string.Empty
                : reader.GetValue(ordinal)?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private sealed record DescuentoLineaInfo(
        string Descripcion,
        string Descuento1,
        string Descuento2,
        string Descuento3);

    private sealed record CabeceraDocumentoSnapshot(
        string CodCliente,
        string NombreCliente,
        string NumeroDocumento,
        string Fecha,
        string Seccion,
        string Referencia,
        string TextoTipoDocumento);

    private sealed class LineasTableConfig
    {
        public LineasTableConfig(string[] tablasCandidatas, string[] numeroCampos)
        {
            TablasCandidatas = tablasCandidatas;
            NumeroCampos = numeroCampos;
        }

        public string[] TablasCandidatas { get; }

        public string[] NumeroCampos { get; }
    }

    /// <summary>
    /// Compares objects by their trimmed text ignoring case, so 5 and " 5 " are equal. GetHashCode
    /// uses the same normalisation so that equal objects hash alike.
    /// </summary>
    private sealed class ObjectToStringEqualityComparer : IEqualityComparer<object>
    {
        public new bool Equals(object? x, object? y)
        {
            return string.Equals(x?.ToString()?.Trim(), y?.ToString()?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(object obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.ToString()?.Trim() ?? string.Empty);
        }
    }

    private sealed record FacturaOrigenRectificativa(DateTime Fecha, bool Rectificativa);
}
