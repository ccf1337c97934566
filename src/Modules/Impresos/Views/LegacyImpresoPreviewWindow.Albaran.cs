/*
 * Loads document rows from the company database into case-insensitive dictionaries, fills in alias
 * keys so that layouts can find a value under alternate column names, and draws two printed
 * layouts: a classic one and a short one. Each layout draws a page in the same order: a header,
 * then a table with only that page's slice of lines, then the final totals on the last page or a
 * running "suma y sigue" total on every other page. The running total adds line totals from the
 * first line up to the end of the current page's slice. Both layouts read header fields through
 * Val and line fields through GetLineVal, so the alias keys added in ReadRows decide which values
 * appear.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow : Window
{
    /// <summary>
    /// Uses the document spec's number keys when a spec is present, otherwise the fixed fallback
    /// list; DrawRepeatedHeader passes the result to Val.
    /// </summary>
    private string[] GetCurrentDocumentNumberKeys()
    {
        var spec = GetDocumentSpec();
        return spec?.NumberKeys ?? new[] { "NumAlbaran", "NumeroDocumento", "Numero" };
    }

    /// <summary>
    /// Lookup order is exact key, then the cleaned key, then a scan comparing cleaned names. An
    /// entry holding null counts as missing at every step. Returns DBNull.Value rather than null
    /// when nothing matches or the key is blank.
    /// </summary>
    private static object GetValueForSql(IReadOnlyDictionary<string, object?> row, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return DBNull.Value;
        }

        if (row.TryGetValue(key, out var exact) && exact != null)
        {
            return exact;
        }

        // The cleaned-key lookup is skipped when cleaning changes nothing but letter case, because
        // the exact lookup already covered that key.
        var cleaned = CleanFieldName(key);
        if (!cleaned.Equals(key, StringComparison.OrdinalIgnoreCase) && row.TryGetValue(cleaned, out var cleanedValue) && cleanedValue != null)
        {
            return cleanedValue;
        }

        // Último recurso: buscar por nombre limpio dentro de la fila.
        foreach (var kvp in row)
        {
            // Skipping null entries means this fallback can never return null.
            if (kvp.Value == null) continue;
            if (CleanFieldName(kvp.Key).Equals(cleaned, StringComparison.OrdinalIgnoreCase))
            {
                return kvp.Value;
            }
        }

        return DBNull.Value;
    }

    /// <summary>
    /// Opens a new connection for each call and disposes it, with the command, on return. The SQL
    /// first goes through the legacy identifier resolver, which gets the open connection, and then
    /// through AdaptarSqlParaPostgres, before it runs.
    /// </summary>
    private static List<Dictionary<string, object?>> ExecuteAlbCliQuery(string sql)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        using var command = connection.CreateCommand();
        var resueltoParaPostgres = DbEngineHelper.ResolverIdentificadoresLegacyParaPostgres(sql, connection);
        command.CommandText = AdaptarSqlParaPostgres(resueltoParaPostgres);
        return ReadRows(command);
    }

    private static List<Dictionary<string, object?>> ReadRows(DbCommand command)
    {
        var rows = new List<Dictionary<string, object?>>();
        using var reader = command.ExecuteReader();
        if (reader == null)
        {
            return rows;
        }

        while (reader.Read())
        {
            // Keys ignore case. When a query returns two columns with the same name, the first one
            // read wins and later ones are dropped.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                if (!row.ContainsKey(name))
                {
                    row[name] = value;
                }
            }
            // Aliases are added only after every column is read, so each candidate key can be
            // found.
            AddAlbCliAliases(row);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Call order matters because later calls can copy values filled by earlier ones. If a row has
    /// only RazonSocial = "X", NombreFiscal takes "X", then NombreCliente and NombreProveedor copy
    /// it from NombreFiscal. The row ignores case, so "Nif" and "NIF" are one entry and those two
    /// calls act on the same key. Provincia, ProvPais and Pais can all end up holding Ciudad.
    /// </summary>
    private static void AddAlbCliAliases(Dictionary<string, object?> row)
    {
        CopyAlias(row, "NombreFiscal", "NombreCliente", "NombreProveedor", "Nombre", "RazonSocial");
        CopyAlias(row, "NombreCliente", "NombreFiscal", "NombreProveedor", "Nombre", "RazonSocial");
        CopyAlias(row, "NombreProveedor", "NombreFiscal", "NombreCliente", "Nombre", "RazonSocial");
        CopyAlias(row, "Direccion1", "Direccion", "Domicilio");
        CopyAlias(row, "Ciudad1", "Pueblo", "Poblacion", "Ciudad");
        CopyAlias(row, "Provincia", "ProPais", "ProvPais", "Ciudad");
        CopyAlias(row, "ProvPais", "ProPais", "Provincia", "Ciudad");
        CopyAlias(row, "Pais", "ProPais", "ProvPais", "Ciudad");
        CopyAlias(row, "Nif", "NIF", "Cif", "CIF");
        CopyAlias(row, "NIF", "Nif", "Cif", "CIF");
        CopyAlias(row, "Fecha", "FechaAlbaran", "FechaFactura");
        CopyAlias(row, "FechaAlbaran", "Fecha", "FechaFactura");
        CopyAlias(row, "FechaFactura", "Fecha", "FechaAlbaran");
        CopyAlias(row, "Numero", "NumAlbaran", "NumFactura");
        CopyAlias(row, "NumeroDocumento", "NumAlbaran", "NumFactura", "Numero");
        CopyAlias(row, "NumAlbaran", "Numero");
        CopyAlias(row, "NumFactura", "Numero");
        CopyAlias(row, "CodCliente", "Cliente");
        CopyAlias(row, "CodProveedor", "Proveedor");
    }

    /// <summary>
    /// Keeps the target when it already holds text that is not blank. Otherwise it copies the
    /// original object of the first candidate whose string form is not blank. If no candidate
    /// qualifies, the row is left unchanged, and the target may stay absent.
    /// </summary>
    private static void CopyAlias(Dictionary<string, object?> row, string target, params string[] candidates)
    {
        if (row.TryGetValue(target, out var current) && current != null && !string.IsNullOrWhiteSpace(Convert.ToString(current)))
        {
            return;
        }

        foreach (var candidate in candidates)
        {
            if (row.TryGetValue(candidate, out var value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value)))
            {
                row[target] = value;
                return;
            }
        }
    }

    /// <summary>
    /// Overwrites unconditionally, unlike CopyAlias, which never replaces a value that is not
    /// blank.
    /// </summary>
    private static void SetValue(Dictionary<string, object?> row, string key, object? value)
    {
        row[key] = value;
    }

    private void DrawClassicAlbCliDiv(int pageIndex, int pageCount)
    {
        var allLines = GetLineas();
        var pageLines = allLines.Skip(pageIndex * _linesPerPage).Take(_linesPerPage).ToList();
        bool isLast = pageIndex == pageCount - 1;

        DrawRepeatedHeader(pageIndex, pageCount);
        DrawLinesTable(pageLines);

        if (isLast)
        {
            DrawFinalTotals();
        }
        else
        {
            DrawSumaYSigue(pageIndex, pageLines);
        }
    }

    private void DrawClassicAlbCliCorto(int pageIndex, int pageCount)
    {
        var allLines = GetLineas();
        // The short layout works out its own lines per page and passes the same number to the suma
        // y sigue step, so the running total ends exactly where this page's slice ends.
        int linesPerPage = CalcularLineasPorPaginaAlbCliCorto();
        var pageLines = allLines.Skip(pageIndex * linesPerPage).Take(linesPerPage).ToList();
        bool isLast = pageIndex == pageCount - 1;

        DrawAlbCliCortoHeader(pageIndex, pageCount);
        DrawAlbCliCortoTable(pageLines);

        if (isLast)
        {
            DrawAlbCliCortoFinalTotals();
        }
        else
        {
            DrawAlbCliCortoSumaYSigue(pageIndex, linesPerPage);
        }
    }

    /// <summary>
    /// Usable height is measured from y = 57 down to 26 above the page bottom, never less than 112
    /// - 57 = 55, and is then divided into rows 4.8 tall. A 297 page gives 271 - 57 = 214, and 214
    /// / 4.8 = 44.58, which floors to 44 and is clamped to 15. A 148 page gives 65 / 4.8 = 13.54,
    /// which floors to 13. The result always falls in the range 6 to 15.
    /// </summary>
    private int CalcularLineasPorPaginaAlbCliCorto()
    {
        double tableTop = 57d;
        double tableBottomMargin = 26d;
        double tableHeight = Math.Max(112d, _pageHeightMm - tableBottomMargin) - tableTop;
        int calculated = (int)Math.Floor(tableHeight / 4.8d);
        return Math.Max(6, Math.Min(15, calculated));
    }

    private void DrawAlbCliCortoHeader(int pageIndex, int pageCount)
    {
        AddRect(5, 5, 110, 27, Brushes.Gray, 0.25);
        AddText("Impreso: " + Path.GetFileName(_path), 6, 4.8, 4.8, bold: true, color: Brushes.DarkSlateGray);
        AddText(Val("NombreEmpresa", "Empresa", "", "Modificar desde Tablas - Empresas"), 10, 32, 6.3);
        AddText("C.I.F./N.I.F.", 69, 32, 6.3);
        AddText(Val("NifEmpresa", "Nif"), 85, 32, 6.3);
        AddText(Val("DomicilioEmpresa", "Domicilio"), 10, 35, 6.3);
        AddText("Tel.", 75, 38, 6.3);
        AddText(Val("Telefono1", "Telefono"), 85, 38, 6.3);
        AddText("FAX.", 75, 41, 6.3);
        AddText(Val("Fax"), 85, 41, 6.3);

        AddRect(104, 11, 98, 30, Brushes.Black, 0.35);
        AddText(Val("CodCliente", "Cliente"), 120, 15, 7.2);
        AddText(Val("NombreFiscal", "NombreCliente"), 120, 20, 7.2);
        AddText(Val("Direccion1", "Direccion"), 120, 25, 7.2);
        // Trimming spaces and hyphens removes the dangling separator when one part is empty, so "
        // - Lugo" becomes "Lugo". It also strips any hyphens at the ends of the values themselves.
        var cliPostal = (Val("CodPostal") + " - " + Val("Ciudad1", "Poblacion")).Trim(' ', '-');
        AddText(cliPostal, 120, 30, 7.2);
        // Trim drops the joining space when either the province or the country is empty.
        var cliProv = (Val("Provincia", "ProvPais") + " " + Val("Pais", "CodPais")).Trim();
        AddText(cliProv, 120, 35, 7.2);

        AddText("Fecha", 10, 45, 6.3);
        AddText(FechaCorta(Val("FechaAlbaran", "Fecha")), 25, 45, 6.3);
        AddText("Num Albarán", 48, 45, 6.3);
        AddText(Val("NumAlbaran", "NumeroDocumento", "Numero"), 70, 45, 6.3);
        AddText("Página", 170, 45, 6.3);
        AddText($"{pageIndex + 1}/{pageCount}", 187, 45, 6.3);
    }

    private void DrawAlbCliCortoTable(List<Dictionary<string, object?>> pageLines)
    {
        double top = 50;
        // The table's bottom edge follows the page height, 22 above the page bottom, but is never
        // higher than 118.
        double bottom = Math.Max(118, _pageHeightMm - 22);
        double height = bottom - top;
        // The x positions of the vertical column separators, drawn from the table top to the
        // bottom edge.
        var xs = new[] { 36d, 48d, 135d, 147d, 162d, 172d, 182d };

        AddRect(7, top, 195, height, Brushes.Black, 0.35);
        AddLine(7, 55, 202, 55);
        foreach (var x in xs) AddLine(x, top, x, bottom);

        AddText("Código", 10, 51, 5.9);
        AddText("Pedido", 37, 51, 5.9);
        AddText("Descripción", 50, 51, 5.9);
        AddText("Cant.", 145, 51, 5.9, false, null, true, 8);
        AddText("Precio", 160, 51, 5.9, false, null, true, 10);
        AddText("Iva", 170, 51, 5.9, false, null, true, 6);
        AddText("Dto", 180, 51, 5.9, false, null, true, 6);
        AddText("Total", 200, 51, 5.9, false, null, true, 10);

        double y = 58;
        foreach (var line in pageLines)
        {
            // Stops once the next 4.8-tall row would reach within 1 of the bottom border. Lines of
            // the slice after that point are not drawn on this page.
            if (y + 4.8 > bottom - 1) break;
            AddText(GetLineVal(line, "CodArticulo", "CodigoArticulo", "Articulo"), 10, y, 5.8);
            AddText(GetLineVal(line, "NumPedido", "Pedido"), 37, y, 5.8);
            // Descriptions longer than 52 characters are cut to 51 characters plus an ellipsis.
            AddText(Truncar(GetLineVal(line, "Descripcion", "DescripcionArticulo", "Concepto"), 52), 50, y, 5.8);
            AddText(FormatNum(GetLineVal(line, "Cantidad", "Unidades", "Cant")), 145, y, 5.8, false, null, true, 9);
            AddText(FormatNum(GetLineVal(line, "Precio", "PrecioVenta", "PrecioUnitario")), 159, y, 5.8, false, null, true, 10);
            AddText(FormatNum(GetLineVal(line, "Iva", "IVA", "PorcentajeIva"), 0), 170, y, 5.8, false, null, true, 5);
            AddText(FormatNum(GetLineVal(line, "Descuentos", "Descuento", "Descuento1", "Dto"), 0, true), 176, y, 5.8, false, null, true, 7);
            AddText(FormatNum(GetLineVal(line, "Total", "TotalLinea", "Importe", "ImporteLinea")), 190, y, 5.8, false, null, true, 11);
            y += 4.8;
        }
    }

    private void DrawAlbCliCortoFinalTotals()
    {
        // Anchored 16 above the page bottom but never higher than 126. DrawAlbCliCortoSumaYSigue
        // uses the same position, so both footers share it.
        double y = Math.Max(126, _pageHeightMm - 16);
        AddText("TOTAL :", 160, y, 8.5, bold: true);
        // Shows the first of these header keys that has a value, with an empty string as the
        // default.
        AddText(FormatNum(Val(new[] { "TotalBrut", "TOTAL", "Total", "ImpBruto" }, string.Empty)), 188, y, 8.5, true, null, true, 14);
        AddText("OBSERVACIONES : " + Val("Observaciones", "Observacions"), 5, y + 6, 6.2);
    }

    private void DrawAlbCliCortoSumaYSigue(int pageIndex, int linesPerPage)
    {
        var realLines = GetLineas();
        decimal total = 0m;
        // Adds totals from the first line through the end of the current page, not only this page.
        // With 15 lines per page and pageIndex 1, it adds the first 30 lines.
        foreach (var line in realLines.Take((pageIndex + 1) * linesPerPage))
        {
            total += ParseDecimal(GetLineVal(line, "Total", "TotalLinea", "Importe", "ImporteLinea"));
        }

        double y = Math.Max(126, _pageHeightMm - 16);
        AddText("Suma y sigue :", 144, y, 7.5, bold: true);
        // The decimal is turned into a string with the current culture before FormatNum gets it,
        // matching the way line values arrive as strings.
        AddText(FormatNum(total.ToString(System.Globalization.CultureInfo.CurrentCulture)), 188, y, 7.5, true, null, true, 14);
        AddText("Continúa en la página siguiente...", 7, y + 6, 6.2, bold: true);
    }

    /// <summary>
    /// The result is exactly max characters long, with the ellipsis counting as one. max must be at
    /// least 1, because Substring fails on a negative length.
    /// </summary>
    private static string Truncar(string value, int max)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= max)
        {
            return value;
        }

        return value.Substring(0, max - 1) + "…";
    }

    private void DrawRepeatedHeader(int pageIndex, int pageCount)
    {
        // Anagrama / logo: si no se puede dibujar, se muestra un texto indicativo en su lugar.
        if (!AddImage("Anagrama.BMP", 5, 15, 95, 45, 100))
        {
            AddText("Ponga aquí su LOGO.", 12, 20, 13, bold: true);
            AddText("LOGO", 58, 20, 13, bold: true, color: Brushes.Crimson);
            AddText("Modificar desde Tablas - Empresas, pestaña Gestión", 12, 31, 7, bold: true);
            AddText("Puede doble clic encima del logo, se abrirá el panel donde podrá modificar el logo.", 12, 42, 5.2, color: Brushes.Green);
        }

        // Unlike the short header, this block is literal text and is not read from the row.
        AddText("Modificar desde Tablas -> Empresas", 111, 12, 12, bold: true);
        AddText("Tel.   900 000 000      FAX.  900 000 000", 111, 25, 7);
        AddText("C/ Ejemplo, 1", 111, 31, 7);
        AddText("00000 - Localidad", 111, 37, 7);
        AddText("Provincia País", 111, 43, 7);
        AddText("C.I.F. / N.I.F.    X-00000000", 111, 49, 7);
        AddText("eMail:  info@empresa.example", 111, 55, 7);
        AddText("Web:    http://www.empresa.example", 111, 61, 7);
        AddText(GetCurrentDocumentTitle(), 137, 68, 17, bold: true);

        AddRoundBox(5, 78, 101, 30, null, null, 0);
        AddText(GetCurrentDocumentNumberLabel(), 10, 85, 8, bold: true);
        // Number keys come from the document spec when one is present, so the same header serves
        // documents numbered under different columns.
        AddText(Val(GetCurrentDocumentNumberKeys()), 31, 85, 8);
        AddText("Fecha", 61, 85, 8, bold: true);
        AddText(FechaCorta(Val("FechaAlbaran", "Fecha", "FechaFactura")), 76, 85, 8);
        AddText(GetCurrentPartyCodeLabel(), 10, 95, 8, bold: true);
        AddText(Val("CodCliente", "Cliente", "CodProveedor", "Proveedor"), 31, 95, 8);
        AddText("Página", 61, 95, 8, bold: true);
        AddText($"{pageIndex + 1}/{pageCount}", 78, 95, 8);
        AddText("Nº Pedido", 10, 105, 8, bold: true);
        AddText(Val("NumPedido", "Pedido", "Referencia", "0"), 31, 105, 8);

        AddRoundBox(116, 78, 88, 30, null, null, 0);
        AddText(Val("NombreFiscal", "NombreCliente"), 121, 84, 8);
        AddText(Val("Direccion1", "Direccion"), 121, 91, 8);
        var postal = (Val("CodPostal") + " - " + Val("Ciudad1", "Poblacion")).Trim(' ', '-');
        AddText(postal, 121, 98, 8);
        var provincia = (Val("Provincia", "ProvPais") + " " + Val("Pais", "CodPais")).Trim();
        AddText(provincia, 121, 105, 8);
    }

    private void DrawLinesTable(List<Dictionary<string, object?>> pageLines)
    {
        // The table has a fixed position and a height of 132, whatever _pageHeightMm is. Rows
        // start 14 below the top and step down by 7 with no check against the box bottom, so
        // _linesPerPage alone sets how many rows are drawn.
        double top = 116;
        AddRoundBox(5, top, 199, 132, null, null, 0);
        AddLine(31, top, 31, top + 132);
        AddLine(112, top, 112, top + 132);
        AddLine(132, top, 132, top + 132);
        AddLine(152, top, 152, top + 132);
        AddLine(173, top, 173, top + 132);
        AddLine(183, top, 183, top + 132);
        AddLine(5, top + 7, 204, top + 7);

        AddText("Cod. Articulo", 10, top + 2, 7);
        AddText("Descripción", 35, top + 2, 7);
        AddText("Cant.", 122, top + 2, 7);
        AddText("Precio", 140, top + 2, 7);
        AddText("Descuento", 158, top + 2, 7);
        AddText("Iva", 176, top + 2, 7);
        AddText("Total", 193, top + 2, 7, false, null, true, 9);

        double y = top + 14;
        foreach (var line in pageLines)
        {
            AddText(GetLineVal(line, "CodArticulo", "CodigoArticulo", "Articulo"), 10, y, 7);
            AddText(GetLineVal(line, "Descripcion", "DescripcionArticulo", "Concepto"), 35, y, 7);
            AddText(FormatNum(GetLineVal(line, "Cantidad", "Unidades", "Cant"), 1), 122, y, 7, false, null, true, 8);
            AddText(FormatNum(GetLineVal(line, "Precio", "PrecioVenta", "PrecioUnitario")), 139, y, 7, false, null, true, 11);
            AddText(FormatNum(GetLineVal(line, "Descuento", "Descuento1", "Dto"), 0, true), 161, y, 7, false, null, true, 9);
            AddText(FormatNum(GetLineVal(line, "Iva", "IVA", "PorcentajeIva"), 0), 176, y, 7, false, null, true, 5);
            AddText(FormatNum(GetLineVal(line, "Total", "TotalLinea", "Importe", "ImporteLinea")), 188, y, 7, false, null, true, 14);
            y += 7;
        }
    }

    private void DrawFinalTotals()
    {
        AddRoundBox(5, 252, 199, 14, null, null, 0);
        // labels, keys and xs are parallel arrays read by the same index, so any change must be
        // made to all three together.
        var labels = new[] { "Imp.Bruto", "Descuentos", "BaseImponible", "IVA", "R.E.", "Portes", "TOTAL" };
        var keys = new[] { "ImpBruto", "Descuentos", "BaseImponible", "IVA", "RE", "Portes", "TOTAL" };
        var xs = new[] { 14d, 40d, 70d, 101d, 128d, 154d, 188d };
        for (int i = 0; i < labels.Length; i++)
        {
            AddText(labels[i], xs[i], 256, 7, true, null, true, 16);
            AddText(FormatNum(Val(keys[i])), xs[i], 262, 7, true, null, true, 16);
        }
        AddRoundBox(5, 270, 199, 9, null, null, 0);
        AddText("OBSERVACIONES: " + Val("Observaciones", "Observacions"), 5, 285, 6);
    }

    private void DrawSumaYSigue(int pageIndex, List<Dictionary<string, object?>> pageLines)
    {
        var realLines = GetLineas();
        decimal total = 0;
        // Same running-total rule as the short layout, but it uses _linesPerPage, so the sum lines
        // up with the slice taken in DrawClassicAlbCliDiv.
        foreach (var line in realLines.Take((pageIndex + 1) * _linesPerPage))
        {
            total += ParseDecimal(GetLineVal(line, "Total", "TotalLinea", "Importe", "ImporteLinea"));
        }

        AddRoundBox(5, 252, 199, 14, null, null, 0);
        AddText("Suma y sigue", 150, 256, 9, bold: true);
        AddText(FormatNum(total.ToString(System.Globalization.CultureInfo.CurrentCulture)), 188, 256, 9, true, null, true, 16);
        AddRoundBox(5, 270, 199, 9, null, null, 0);
        AddText("Continúa en la página siguiente...", 8, 274, 7, bold: true);
    }
}
