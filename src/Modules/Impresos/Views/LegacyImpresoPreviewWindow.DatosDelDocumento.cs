/*
 * Works out which sales or purchase document a legacy print form shows and the SQL that loads its
 * header rows and line rows, then loads those rows and narrows them to the requested document.
 * GetDocumentSpec picks a fixed spec from the form's file name, while TryBuildAutoDocumentSpec
 * derives one by reflection from the definition's groups and conditions. LoadDocumentHeaders runs
 * the spec's header query, falling back to a second query if it throws, and filters the rows by
 * the current number, section and party code taken from the window's fields or its parameter
 * values. LoadDocumentLines then runs the line query for one chosen header, binding that header's
 * values for the spec's HeaderKeys in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SolvaDor.Modules.Impresos.Engine;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Impresos.Views;

public sealed partial class LegacyImpresoPreviewWindow : Window
{
    /// <summary>
    /// Matches the file name, without extension and ignoring case, against known prefixes and exact
    /// names, and returns null when none fits so callers use their own defaults. In each spec the
    /// HeaderKeys name the header columns whose values fill the line query's ? placeholders in
    /// order, and NumberKeys lists the header columns tried when looking for the document number.
    /// </summary>
    private LegacyDocumentSpec GetDocumentSpec()
    {
        var fileName = Path.GetFileNameWithoutExtension(_path) ?? string.Empty;

        // Customer quotes and orders share the VenPrev tables; only the labels differ, and they
        // are chosen by whether the name starts with PreCli.
        if (fileName.StartsWith("PreCli", StringComparison.OrdinalIgnoreCase) || fileName.StartsWith("PedCli", StringComparison.OrdinalIgnoreCase))
        {
            var isPresupuesto = fileName.StartsWith("PreCli", StringComparison.OrdinalIgnoreCase);
            // The first query joins postal code, province and country to build the Ciudad1 and
            // ProPais display columns. The second reads the bare table and runs only if the first
            // throws.
            return new LegacyDocumentSpec(
                isPresupuesto ? "Presupuestos clientes" : "Pedidos clientes",
                isPresupuesto ? "PRESUPUESTO" : "PEDIDO",
                isPresupuesto ? "Nº Presupuesto" : "Nº Pedido",
                "SELECT VenPrev.*, CodigosPostales.CodPostal & ' - ' & CodigosPostales.Ciudad as Ciudad1, Provincias.Provincia & '  ' & Paises.Pais as ProPais FROM ((VenPrev LEFT JOIN CodigosPostales ON (VenPrev.CodPais = CodigosPostales.CodPais) AND (VenPrev.CodPostal = CodigosPostales.CodPostal)) LEFT JOIN Provincias ON (CodigosPostales.CodProvincia = Provincias.CodProvincia) AND (CodigosPostales.CodPais = Provincias.CodPais)) LEFT JOIN Paises ON VenPrev.CodPais = Paises.CodPais ORDER BY VenPrev.Numero",
                "SELECT * FROM VenPrev ORDER BY Numero",
                "SELECT CodCliente, Total, Recargo, Iva, CodIVA, CodDescuento, Precio, Numero, Cantidad, NumLinea, LineaNeta, Seccion, CodAlmacen, Descripcion, CodArticulo, Descuento1 & ' ' & Descuento2 & ' ' & Descuento3 as Descuentos FROM VenPrevLin WHERE Numero = ? AND Seccion = ? AND CodCliente = ? ORDER BY NumLinea",
                new[] { "Numero", "Seccion", "CodCliente" },
                "Cod. Cliente",
                new[] { "Numero", "NumeroDocumento", "NumPresupuesto", "NumPedido" });
        }

        // Customer delivery notes key their lines on NumAlbaran where quotes and orders use
        // Numero.
        if (fileName.StartsWith("AlbCli", StringComparison.OrdinalIgnoreCase))
        {
            return new LegacyDocumentSpec(
                "Albaranes clientes",
                "ALBARÁN",
                "Nº Albarán",
                "SELECT VenAlba.*, CodigosPostales.CodPostal & ' - ' & CodigosPostales.Ciudad as Ciudad1, Provincias.Provincia & '  ' & Paises.Pais as ProPais FROM ((VenAlba LEFT JOIN CodigosPostales ON (VenAlba.CodPais = CodigosPostales.CodPais) AND (VenAlba.CodPostal = CodigosPostales.CodPostal)) LEFT JOIN Provincias ON (CodigosPostales.CodProvincia = Provincias.CodProvincia) AND (CodigosPostales.CodPais = Provincias.CodPais)) LEFT JOIN Paises ON VenAlba.CodPais = Paises.CodPais ORDER BY VenAlba.NumAlbaran",
                "SELECT * FROM VenAlba ORDER BY NumAlbaran",
                "SELECT CodCliente, Total, NumPedido, Recargo, Iva, CodIVA, CodDescuento, Precio, NumAlbaran, Cantidad, NumLinea, LineaNeta, Seccion, CodAlmacen, Descripcion, CodArticulo, Descuento1 & ' ' & Descuento2 & ' ' & Descuento3 as Descuentos FROM VenAlbaLin WHERE NumAlbaran = ? AND Seccion = ? AND CodCliente = ? ORDER BY NumLinea",
                new[] { "NumAlbaran", "Seccion", "CodCliente" },
                "Cod. Cliente",
                new[] { "NumAlbaran", "NumeroDocumento", "Numero" });
        }

        // Supplier notes read the Com tables and key on CodProveedor in place of CodCliente, which
        // also switches the label to Cod. Proveedor.
        if (fileName.StartsWith("AlbPro", StringComparison.OrdinalIgnoreCase))
        {
            return new LegacyDocumentSpec(
                "Albaranes proveedores",
                "ALBARÁN",
                "Nº Albarán",
                "SELECT ComAlba.*, CodigosPostales.CodPostal & ' - ' & CodigosPostales.Ciudad as Ciudad1, Provincias.Provincia & '  ' & Paises.Pais as ProPais FROM ((ComAlba LEFT JOIN CodigosPostales ON (ComAlba.CodPais = CodigosPostales.CodPais) AND (ComAlba.CodPostal = CodigosPostales.CodPostal)) LEFT JOIN Provincias ON (CodigosPostales.CodProvincia = Provincias.CodProvincia) AND (CodigosPostales.CodPais = Provincias.CodPais)) LEFT JOIN Paises ON ComAlba.CodPais = Paises.CodPais ORDER BY ComAlba.NumAlbaran",
                "SELECT * FROM ComAlba ORDER BY NumAlbaran",
                "SELECT CodProveedor, Total, NumPedido, Recargo, Iva, CodIVA, CodDescuento, Precio, NumAlbaran, Cantidad, NumLinea, LineaNeta, Seccion, CodAlmacen, Descripcion, CodArticulo, Descuento1 & ' ' & Descuento2 & ' ' & Descuento3 as Descuentos FROM ComAlbaLin WHERE NumAlbaran = ? AND Seccion = ? AND CodProveedor = ? ORDER BY NumLinea",
                new[] { "NumAlbaran", "Seccion", "CodProveedor" },
                "Cod. Proveedor",
                new[] { "NumAlbaran", "NumeroDocumento", "Numero" });
        }

        if (fileName.Equals("PedCli", StringComparison.OrdinalIgnoreCase) || fileName.Equals("PreCliDiv", StringComparison.OrdinalIgnoreCase))
        {
            var isPresupuesto = fileName.StartsWith("Pre", StringComparison.OrdinalIgnoreCase);
            return new LegacyDocumentSpec(
                isPresupuesto ? "Presupuestos clientes" : "Pedidos clientes",
                isPresupuesto ? "PRESUPUESTO" : "PEDIDO",
                isPresupuesto ? "Nº Presupuesto" : "Nº Pedido",
                "SELECT VenPrev.*, CodigosPostales.CodPostal & ' - ' & CodigosPostales.Ciudad as Ciudad1, Provincias.Provincia & '  ' & Paises.Pais as ProPais FROM ((VenPrev LEFT JOIN CodigosPostales ON (VenPrev.CodPais = CodigosPostales.CodPais) AND (VenPrev.CodPostal = CodigosPostales.CodPostal)) LEFT JOIN Provincias ON (CodigosPostales.CodProvincia = Provincias.CodProvincia) AND (CodigosPostales.CodPais = Provincias.CodPais)) LEFT JOIN Paises ON VenPrev.CodPais = Paises.CodPais ORDER BY VenPrev.Numero",
                "SELECT * FROM VenPrev ORDER BY Numero",
                "SELECT CodCliente, Total, Recargo, Iva, CodIVA, CodDescuento, Precio, Numero, Cantidad, NumLinea, LineaNeta, Seccion, CodAlmacen, Descripcion, CodArticulo, Descuento1 & ' ' & Descuento2 & ' ' & Descuento3 as Descuentos FROM VenPrevLin WHERE Numero = ? AND Seccion = ? AND CodCliente = ? ORDER BY NumLinea",
                new[] { "Numero", "Seccion", "CodCliente" },
                "Cod. Cliente",
                new[] { "Numero", "NumeroDocumento", "NumPedido" });
        }

        // Only these exact names are matched; supplier quotes and orders share the ComPrev tables,
        // and the title depends on whether the name begins with Pre.
        if (fileName.Equals("PedPro", StringComparison.OrdinalIgnoreCase) || fileName.Equals("PreProDiv", StringComparison.OrdinalIgnoreCase))
        {
            var isPresupuesto = fileName.StartsWith("Pre", StringComparison.OrdinalIgnoreCase);
            return new LegacyDocumentSpec(
                isPresupuesto ? "Presupuestos proveedores" : "Pedidos proveedores",
                isPresupuesto ? "PRESUPUESTO" : "PEDIDO",
                isPresupuesto ? "Nº Presupuesto" : "Nº Pedido",
                "SELECT ComPrev.*, CodigosPostales.CodPostal & ' - ' & CodigosPostales.Ciudad as Ciudad1, Provincias.Provincia & '  ' & Paises.Pais as ProPais FROM ((ComPrev LEFT JOIN CodigosPostales ON (ComPrev.CodPais = CodigosPostales.CodPais) AND (ComPrev.CodPostal = CodigosPostales.CodPostal)) LEFT JOIN Provincias ON (CodigosPostales.CodProvincia = Provincias.CodProvincia) AND (CodigosPostales.CodPais = Provincias.CodPais)) LEFT JOIN Paises ON ComPrev.CodPais = Paises.CodPais ORDER BY ComPrev.Numero",
                "SELECT * FROM ComPrev ORDER BY Numero",
                "SELECT CodProveedor, Total, Recargo, Iva, CodIVA, CodDescuento, Precio, Numero, Cantidad, NumLinea, LineaNeta, Seccion, CodAlmacen, Descripcion, CodArticulo, Descuento1 & ' ' & Descuento2 & ' ' & Descuento3 as Descuentos FROM ComPrevLin WHERE Numero = ? AND Seccion = ? AND CodProveedor = ? ORDER BY NumLinea",
                new[] { "Numero", "Seccion", "CodProveedor" },
                "Cod. Proveedor",
                new[] { "Numero", "NumeroDocumento", "NumPedido" });
        }

        // Invoice lines are not read per invoice. They come from the delivery-note lines whose
        // note header carries this NumFactura, section and customer, ordered by note date, note
        // number and line number, so lines print grouped by note. The IIF puts " Neta" in front of
        // the discount text when LineaNeta is set.
        if (fileName.Equals("FacCliDiv", StringComparison.OrdinalIgnoreCase))
        {
            return new LegacyDocumentSpec(
                "Facturas clientes",
                "FACTURA",
                "Nº Factura",
                "SELECT VenFacturas.*, CodigoPostal & ' - ' & Poblacion AS Pueblo, VenFacturas.Provincia & ' - ' & VenFacturas.Pais AS Ciudad FROM VenFacturas ORDER BY VenFacturas.NumFactura",
                "SELECT * FROM VenFacturas ORDER BY NumFactura",
                "SELECT L.CodCliente, L.Total, L.Recargo, L.Iva, L.CodIVA, L.CodDescuento, L.Precio, L.NumAlbaran, L.Cantidad, L.NumLinea, L.LineaNeta, L.Seccion, L.CodAlmacen, L.Descripcion, L.CodArticulo, IIF(L.LineaNeta, ' Neta','') & L.Descuento1 & ' ' & L.Descuento2 & ' ' & L.Descuento3 as Descuentos FROM VenAlba AS A INNER JOIN VenAlbaLin AS L ON (A.NumAlbaran = L.NumAlbaran) AND (A.Seccion = L.Seccion) AND (A.CodCliente = L.CodCliente) WHERE A.NumFactura = ? AND A.Seccion = ? AND A.CodCliente = ? ORDER BY A.FechaAlbaran, A.NumAlbaran, L.NumLinea",
                new[] { "NumFactura", "Seccion", "CodCliente" },
                "Cod. Cliente",
                new[] { "NumFactura", "NumeroDocumento", "Numero" });
        }

        // Supplier invoices are built the same way from ComAlba notes, but this line query returns
        // no Descuentos column.
        if (fileName.Equals("FacPro", StringComparison.OrdinalIgnoreCase) || fileName.Equals("FacProA4", StringComparison.OrdinalIgnoreCase))
        {
            return new LegacyDocumentSpec(
                "Facturas proveedores",
                "FACTURA",
                "Nº Factura",
                "SELECT ComFacturas.*, CodigoPostal & ' - ' & Poblacion as Pueblo, Provincia & ' - ' & Pais as Ciudad FROM ComFacturas ORDER BY ComFacturas.NumFactura",
                "SELECT * FROM ComFacturas ORDER BY NumFactura",
                "SELECT L.CodProveedor, L.Total, L.Recargo, L.Iva, L.CodIVA, L.CodDescuento, L.Precio, L.NumAlbaran, L.Cantidad, L.NumLinea, L.LineaNeta, L.Seccion, L.CodAlmacen, L.Descripcion, L.CodArticulo FROM ComAlba AS A INNER JOIN ComAlbaLin AS L ON (A.NumAlbaran = L.NumAlbaran) AND (A.Seccion = L.Seccion) AND (A.CodProveedor = L.CodProveedor) WHERE A.NumFactura = ? AND A.Seccion = ? AND A.CodProveedor = ? ORDER BY A.FechaAlbaran, A.NumAlbaran, L.NumLinea",
                new[] { "NumFactura", "Seccion", "CodProveedor" },
                "Cod. Proveedor",
                new[] { "NumFactura", "NumeroDocumento", "Numero" });
        }

        return null;
    }

    /// <summary>
    /// Derives a spec from the definition's Groups: the header group named CAB 1 and the first
    /// detail group linked to it. It returns null when either group, the link conditions or either
    /// query is missing, and also on any exception, so a malformed definition gives no spec rather
    /// than an error.
    /// </summary>
    private LegacyDocumentSpec TryBuildAutoDocumentSpec()
    {
        try
        {
            var groups = GetObjectList(GetObjectProperty(_definition, "Groups"));
            var headerGroup = groups.FirstOrDefault(IsCabeceraDocumentalPrincipal);
            if (headerGroup == null)
            {
                return null;
            }

            var headerGroupName = GetStringProperty(headerGroup, "Name");
            var lineGroup = groups.FirstOrDefault(g => IsLineasDocumentalesDirectas(g, headerGroupName));
            if (lineGroup == null)
            {
                return null;
            }

            // Link conditions are Type 1 conditions with a Field set that name the header group as
            // their SourceGroup. Each one becomes a "Field = ?" predicate in the line query and a
            // header key, both in the same order.
            var linkConditions = GetObjectList(GetObjectProperty(lineGroup, "Conditions"))
                .Where(c => GetIntProperty(c, "Type") == 1 &&
                            GetStringProperty(c, "SourceGroup").Equals(headerGroupName, StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrWhiteSpace(GetStringProperty(c, "Field")))
                .ToList();

            if (linkConditions.Count == 0)
            {
                return null;
            }

            // Header rows are ordered by the group's own Orders, or else by the first non-blank
            // linked SourceField, such as NumAlbaran.
            var headerSql = BuildSelectSql(
                headerGroup,
                isHeader: true,
                fallbackOrderFields: linkConditions.Select(c => GetStringProperty(c, "SourceField")).ToArray());

            var linesSql = BuildLineSql(lineGroup, linkConditions);

            if (string.IsNullOrWhiteSpace(headerSql) || string.IsNullOrWhiteSpace(linesSql))
            {
                return null;
            }

            // Every link condition has a non-blank Field, so this keeps exactly one key per
            // condition, preferring the header-side SourceField. The key count therefore equals
            // the number of ? placeholders the line query expects.
            var headerKeys = linkConditions
                .Select(c => string.IsNullOrWhiteSpace(GetStringProperty(c, "SourceField")) ? GetStringProperty(c, "Field") : GetStringProperty(c, "SourceField"))
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .ToArray();

            var categoria = GetStringProperty(_definition, "Categoria");
            var descripcion = GetStringProperty(_definition, "Descripcion");
            var numberKeys = InferNumberKeys(headerKeys, categoria, descripcion);
            var title = InferDocumentTitle(categoria, descripcion, numberKeys);
            var numberLabel = InferNumberLabel(numberKeys, title);
            // The label is Cod. Proveedor when any cleaned key contains Proveedor, and Cod.
            // Cliente otherwise.
            var partyCodeLabel = headerKeys.Any(k => CleanFieldName(k).Contains("Proveedor", StringComparison.OrdinalIgnoreCase))
                ? "Cod. Proveedor"
                : "Cod. Cliente";

            // The header query is passed twice, so the fallback in LoadDocumentHeaders reruns the
            // same SQL.
            return new LegacyDocumentSpec(
                $"Auto {descripcion}".Trim(),
                title,
                numberLabel,
                headerSql,
                headerSql,
                linesSql,
                headerKeys,
                partyCodeLabel,
                numberKeys);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A main header group must be Type 2, be named CAB 1 (ignoring case), and have non-blank
    /// select and from parts.
    /// </summary>
    private static bool IsCabeceraDocumentalPrincipal(object group)
    {
        var name = GetStringProperty(group, "Name");
        return GetIntProperty(group, "Type") == 2 &&
               name.Equals("CAB 1", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(GetStringProperty(group, "SelectSql")) &&
               !string.IsNullOrWhiteSpace(GetStringProperty(group, "FromSql"));
    }

    /// <summary>
    /// A line group must be Type 3, have select and from parts, and have at least one Type 1
    /// condition whose SourceGroup names the header group. The loop returns true on the first such
    /// condition.
    /// </summary>
    private static bool IsLineasDocumentalesDirectas(object group, string headerGroupName)
    {
        if (GetIntProperty(group, "Type") != 3)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(GetStringProperty(group, "SelectSql")))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(GetStringProperty(group, "FromSql")))
        {
            return false;
        }

        var links = GetObjectList(GetObjectProperty(group, "Conditions"))
            .Where(c =>
                GetIntProperty(c, "Type") == 1 &&
                GetStringProperty(c, "SourceGroup").Equals(headerGroupName, StringComparison.OrdinalIgnoreCase));

        foreach (var _ in links)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Joins the cleaned select, from and optional group-by parts with spaces. It returns empty
    /// when select or from is blank, and appends ORDER BY only when the text does not already
    /// contain " ORDER BY ".
    /// </summary>
    private static string BuildSelectSql(object group, bool isHeader, string[] fallbackOrderFields)
    {
        var select = CleanSqlPart(GetStringProperty(group, "SelectSql"));
        var from = CleanSqlPart(GetStringProperty(group, "FromSql"));
        var groupBy = CleanSqlPart(GetStringProperty(group, "GroupBySql"));

        if (string.IsNullOrWhiteSpace(select) || string.IsNullOrWhiteSpace(from))
        {
            return string.Empty;
        }

        var sql = select + " " + from;
        if (!string.IsNullOrWhiteSpace(groupBy))
        {
            sql += " " + groupBy;
        }

        var orderBy = BuildOrderBy(group, fallbackOrderFields);
        if (!string.IsNullOrWhiteSpace(orderBy) && !ContainsOrderBy(sql))
        {
            sql += " ORDER BY " + orderBy;
        }

        return sql;
    }

    /// <summary>
    /// Builds the detail query, then injects the link predicates and any fixed clauses as WHERE
    /// criteria, placed ahead of any GROUP BY and ORDER BY tails.
    /// </summary>
    private static string BuildLineSql(object lineGroup, IReadOnlyList<object> linkConditions)
    {
        var sql = BuildSelectSql(lineGroup, isHeader: false, fallbackOrderFields: new[] { "NumLinea" });
        if (string.IsNullOrWhiteSpace(sql))
        {
            return string.Empty;
        }

        // With link fields Numero and Seccion this gives "Numero = ? AND Seccion = ?"; the order
        // matches the HeaderKeys used to bind parameters.
        var predicates = string.Join(
            " AND ",
            linkConditions.Select(c => GetStringProperty(c, "Field") + " = ?"));

        if (string.IsNullOrWhiteSpace(predicates))
        {
            return sql;
        }

        // Si el detalle lleva condiciones propias o fijas, entran como
        // criterio antes del ORDER BY.
        foreach (var condition in GetObjectList(GetObjectProperty(lineGroup, "Conditions")).OfType<LegacyCondition>())
        {
            // Only conditions that are LegacyCondition instances are considered here, and a null
            // clause adds nothing.
            var clausula = CondicionFijaDelImpreso.ClausulaSql(condition);
            if (clausula != null)
            {
                predicates += " AND " + clausula;
            }
        }

        var orderClause = string.Empty;
        // The tails are cut from the end: ORDER BY first, because it follows GROUP BY, then GROUP
        // BY. Reattaching them afterwards keeps their original order. Only the first occurrence of
        // each keyword, with spaces on both sides, is found.
        var orderIndex = sql.IndexOf(" ORDER BY ", StringComparison.OrdinalIgnoreCase);
        if (orderIndex >= 0)
        {
            orderClause = sql.Substring(orderIndex);
            sql = sql.Substring(0, orderIndex);
        }

        var groupClause = string.Empty;
        var groupIndex = sql.IndexOf(" GROUP BY ", StringComparison.OrdinalIgnoreCase);
        if (groupIndex >= 0)
        {
            groupClause = sql.Substring(groupIndex);
            sql = sql.Substring(0, groupIndex);
        }

        // An existing WHERE is wrapped in parentheses so that an OR inside it cannot escape the
        // new criteria. For example, "SELECT a FROM T WHERE x=1 OR y=2 ORDER BY NumLinea" becomes
        // "SELECT a FROM T WHERE (x=1 OR y=2) AND Numero = ? ORDER BY NumLinea".
        var whereIndex = sql.IndexOf(" WHERE ", StringComparison.OrdinalIgnoreCase);
        var hasWhere = whereIndex >= 0;
        sql = hasWhere
            ? sql.Substring(0, whereIndex) + " WHERE (" + sql.Substring(whereIndex + " WHERE ".Length) + ") AND " + predicates
            : sql + " WHERE " + predicates;
        sql += groupClause + orderClause;

        return sql;
    }

    /// <summary>
    /// Joins the non-blank OrderBy values of the group's Orders with ", ". Without any, it uses the
    /// first fallback field that is still non-blank after CleanFieldName, or empty.
    /// </summary>
    private static string BuildOrderBy(object group, string[] fallbackOrderFields)
    {
        var fields = new List<string>();

        foreach (var order in GetObjectList(GetObjectProperty(group, "Orders")))
        {
            var orderBy = GetStringProperty(order, "OrderBy");
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                fields.Add(orderBy);
            }
        }

        if (fields.Count > 0)
        {
            return string.Join(", ", fields);
        }

        return fallbackOrderFields.Select(CleanFieldName).FirstOrDefault(f => !string.IsNullOrWhiteSpace(f)) ?? string.Empty;
    }

    /// <summary>
    /// Reads a public instance property by name through reflection. A null source or a missing
    /// property gives null, which lets the code read definitions of any shape.
    /// </summary>
    private static object GetObjectProperty(object source, string propertyName)
    {
        if (source == null)
        {
            return null;
        }

        var prop = source.GetType().GetProperty(propertyName);
        return prop?.GetValue(source);
    }

    /// <summary>
    /// A null or missing property becomes an empty string, so callers can call Equals and Trim on
    /// the result without checks.
    /// </summary>
    private static string GetStringProperty(object source, string propertyName)
    {
        return Convert.ToString(GetObjectProperty(source, propertyName), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Missing values and values that fail to convert give 0, which matches none of the Type codes
    /// tested above.
    /// </summary>
    private static int GetIntProperty(object source, string propertyName)
    {
        var value = GetObjectProperty(source, propertyName);
        if (value == null)
        {
            return 0;
        }

        try
        {
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Anything that is not enumerable gives an empty list, and null items are dropped, so the LINQ
    /// queries above never see null elements.
    /// </summary>
    private static List<object> GetObjectList(object source)
    {
        var result = new List<object>();
        if (source is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item != null)
                {
                    result.Add(item);
                }
            }
        }

        return result;
    }

    private static bool ContainsOrderBy(string sql)
    {
        return sql.IndexOf(" ORDER BY ", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Strips whitespace, surrounding double quotes and trailing semicolons. For example, "\"SELECT
    /// * FROM T;;\"" becomes "SELECT * FROM T", so appended clauses do not land after a statement
    /// terminator.
    /// </summary>
    private static string CleanSqlPart(string text)
    {
        var value = (text ?? string.Empty).Trim().Trim('"');
        while (value.EndsWith(";", StringComparison.Ordinal))
        {
            value = value.Substring(0, value.Length - 1).TrimEnd();
        }

        return value;
    }

    /// <summary>
    /// Keeps the part after the last dot and drops quotes and brackets. For example,
    /// "[VenAlba].[NumAlbaran]" is trimmed to "VenAlba].[NumAlbaran", cut to "[NumAlbaran" and
    /// trimmed to "NumAlbaran". A trailing dot is left in place.
    /// </summary>
    private static string CleanFieldName(string field)
    {
        var value = (field ?? string.Empty).Trim().Trim('"', '[', ']');
        var dot = value.LastIndexOf('.');
        if (dot >= 0 && dot < value.Length - 1)
        {
            value = value.Substring(dot + 1);
        }

        return value.Trim().Trim('"', '[', ']');
    }

    /// <summary>
    /// Checks the joined keys in priority order: NumAlbaran, then NumFactura, then Numero. A key
    /// list holding NumAlbaran therefore yields the delivery-note list even if Numero also appears.
    /// With no keys it returns a generic list, and otherwise the keys themselves.
    /// </summary>
    private static string[] InferNumberKeys(string[] headerKeys, string categoria, string descripcion)
    {
        var sourceText = string.Join(" ", headerKeys);
        if (sourceText.Contains("NumAlbaran", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "NumAlbaran", "NumeroDocumento", "Numero" };
        }

        if (sourceText.Contains("NumFactura", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "NumFactura", "NumeroDocumento", "Numero" };
        }

        if (sourceText.Contains("Numero", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "Numero", "NumeroDocumento", "NumPedido", "NumPresupuesto" };
        }

        if (headerKeys.Length == 0)
        {
            return new[] { "NumeroDocumento", "Numero", "NumAlbaran", "NumFactura" };
        }

        return headerKeys;
    }

    /// <summary>
    /// FACT in the category or description text, or in the keys, wins first. PRESUP and PEDID are
    /// looked for only in the text, and ALBAR in the text or keys. For example, keys "NumAlbaran
    /// NumeroDocumento Numero" with a plain description give ALBARÁN.
    /// </summary>
    private static string InferDocumentTitle(string categoria, string descripcion, string[] numberKeys)
    {
        var text = ((categoria ?? string.Empty) + " " + (descripcion ?? string.Empty)).ToUpperInvariant();
        var keys = string.Join(" ", numberKeys).ToUpperInvariant();
        if (text.Contains("FACT") || keys.Contains("FACT"))
        {
            return "FACTURA";
        }

        if (text.Contains("PRESUP"))
        {
            return "PRESUPUESTO";
        }

        if (text.Contains("PEDID"))
        {
            return "PEDIDO";
        }

        if (text.Contains("ALBAR") || keys.Contains("ALBAR"))
        {
            return "ALBARÁN";
        }

        if (!string.IsNullOrWhiteSpace(categoria))
        {
            return categoria.ToUpperInvariant();
        }

        return "DOCUMENTO";
    }

    /// <summary>
    /// The keys decide first, so invoice and delivery-note keys override the title. Otherwise the
    /// title picks the quote or order label.
    /// </summary>
    private static string InferNumberLabel(string[] numberKeys, string title)
    {
        var keys = string.Join(" ", numberKeys).ToUpperInvariant();
        if (keys.Contains("FACT"))
        {
            return "Nº Factura";
        }

        if (keys.Contains("ALBAR"))
        {
            return "Nº Albarán";
        }

        if (title.Contains("PRESUP"))
        {
            return "Nº Presupuesto";
        }

        if (title.Contains("PEDID"))
        {
            return "Nº Pedido";
        }

        return "Nº Documento";
    }

    /// <summary>
    /// If the main header query throws, the fallback runs, and an exception from the fallback is
    /// not caught here. The status text records whether filtering narrowed the rows, for example
    /// "filtro actual cabeceras=1/240".
    /// </summary>
    private List<Dictionary<string, object>> LoadDocumentHeaders(LegacyDocumentSpec spec)
    {
        List<Dictionary<string, object>> rows;

        try
        {
            rows = ExecuteAlbCliQuery(spec.HeaderSql);
        }
        catch
        {
            rows = ExecuteAlbCliQuery(spec.FallbackHeaderSql);
        }

        var filtered = FiltrarCabecerasDocumentoActual(rows, spec);
        _albCliStatus = filtered.Count == rows.Count
            ? $"{spec.DisplayName}: sin filtro específico, cabeceras={rows.Count}"
            : $"{spec.DisplayName}: filtro actual cabeceras={filtered.Count}/{rows.Count}";

        return filtered;
    }

    /// <summary>
    /// Each criterion comes from the window field or, if that is blank, the first non-blank
    /// parameter value. A blank criterion matches everything. When nothing is set, all headers are
    /// returned unchanged.
    /// </summary>
    private List<Dictionary<string, object>> FiltrarCabecerasDocumentoActual(List<Dictionary<string, object>> headers, LegacyDocumentSpec spec)
    {
        var numeroActual = FirstNonEmpty(_numero, GetValueFromParameters(spec.NumberKeys));
        var seccionActual = FirstNonEmpty(_seccion, GetValueFromParameters("Seccion"));
        var clienteActual = FirstNonEmpty(_codCliente, GetValueFromParameters("CodCliente", "Cliente", "CodProveedor", "Proveedor"));

        // A number such as "0" or "0,00" counts as absent, so it does not filter the headers down
        // to nothing.
        var hayNumero = !string.IsNullOrWhiteSpace(numeroActual) && !IsZeroLike(numeroActual);
        var hayCliente = !string.IsNullOrWhiteSpace(clienteActual);
        var haySeccion = !string.IsNullOrWhiteSpace(seccionActual);

        if (!hayNumero && !hayCliente && !haySeccion)
        {
            return headers;
        }

        var filtered = headers.Where(header =>
        {
            // The number matches if any of the spec's NumberKeys columns holds it. The party code
            // may sit in any of four customer or supplier columns.
            var numeroOk = !hayNumero || spec.NumberKeys.Any(k => SameValue(GetValueForDisplay(header, k), numeroActual));
            var seccionOk = !haySeccion || SameValue(GetValueForDisplay(header, "Seccion"), seccionActual);
            var clienteOk = !hayCliente ||
                            SameValue(GetValueForDisplay(header, "CodCliente"), clienteActual) ||
                            SameValue(GetValueForDisplay(header, "Cliente"), clienteActual) ||
                            SameValue(GetValueForDisplay(header, "CodProveedor"), clienteActual) ||
                            SameValue(GetValueForDisplay(header, "Proveedor"), clienteActual);
            return numeroOk && seccionOk && clienteOk;
        }).ToList();

        // When all three criteria are set but nothing matched, the search is retried without the
        // section, keeping number and party.
        if (filtered.Count == 0 && hayNumero && hayCliente && haySeccion)
        {
            filtered = headers.Where(header =>
                spec.NumberKeys.Any(k => SameValue(GetValueForDisplay(header, k), numeroActual)) &&
                (SameValue(GetValueForDisplay(header, "CodCliente"), clienteActual) ||
                 SameValue(GetValueForDisplay(header, "Cliente"), clienteActual) ||
                 SameValue(GetValueForDisplay(header, "CodProveedor"), clienteActual) ||
                 SameValue(GetValueForDisplay(header, "Proveedor"), clienteActual))).ToList();
        }

        return filtered;
    }

    /// <summary>
    /// Returns the first key whose parameter value is non-null and not blank once turned into a
    /// string, or empty.
    /// </summary>
    private string GetValueFromParameters(params string[] keys)
    {
        foreach (var key in keys)
        {
            if (_values.TryGetValue(key, out var value) && value != null && !string.IsNullOrWhiteSpace(value.ToString()))
            {
                return value.ToString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Null and DBNull both become an empty string, which SameValue then treats as no match.
    /// </summary>
    private static string GetValueForDisplay(IReadOnlyDictionary<string, object> row, string key)
    {
        var value = GetValueForSql(row, key);
        if (value == null || value == DBNull.Value)
        {
            return string.Empty;
        }

        return value.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Empty values never match. After normalizing, text is compared ignoring case, and then as
    /// decimals. For example, "1234,5" and "1.234,50" normalize to "1234.5" and "1234.50", which
    /// differ as text but are equal as decimals.
    /// </summary>
    private static bool SameValue(string left, string right)
    {
        var a = NormalizeCompare(left);
        var b = NormalizeCompare(right);
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        decimal da, db;
        return decimal.TryParse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out da) &&
               decimal.TryParse(b, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out db) &&
               da == db;
    }

    /// <summary>
    /// Dots are treated as thousands separators and commas as decimal separators. For example,
    /// "1.234,50" becomes "1234.50" and "007" becomes "7". Text that does not parse comes back with
    /// only these replacements applied.
    /// </summary>
    private static string NormalizeCompare(string value)
    {
        var text = (value ?? string.Empty).Trim().Replace(".", "").Replace(",", ".");
        decimal number;
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out number))
        {
            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return text;
    }

    private static bool IsZeroLike(string value)
    {
        var normalized = NormalizeCompare(value);
        return string.IsNullOrWhiteSpace(normalized) || normalized == "0" || normalized == "0.0" || normalized == "0.00";
    }

    /// <summary>
    /// Opens a new company connection for each call and translates the legacy SQL's identifiers and
    /// syntax for the engine. The ? placeholders are renumbered and then bound from index 1 in
    /// HeaderKeys order, so the key order must match the predicate order in LinesSql.
    /// </summary>
    private List<Dictionary<string, object>> LoadDocumentLines(LegacyDocumentSpec spec, IReadOnlyDictionary<string, object> header)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        using var command = connection.CreateCommand();
        var resuelto = DbEngineHelper.ResolverIdentificadoresLegacyParaPostgres(spec.LinesSql, connection);
        command.CommandText = DbEngineHelper.NumerarPlaceholders(AdaptarSqlParaPostgres(resuelto));

        var index = 1;
        foreach (var key in spec.HeaderKeys)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(index), GetValueForSql(header, key));
            index++;
        }

        return ReadRows(command);
    }

    private static string AdaptarSqlParaPostgres(string sql) =>
        DbEngineHelper.AdaptarSqlDeImpreso(sql);

    /// <summary>
    /// These label helpers recompute the spec from the file name on every call and use
    /// delivery-note defaults when no fixed spec matches.
    /// </summary>
    private string GetCurrentDocumentTitle()
    {
        var spec = GetDocumentSpec();
        return spec?.Title ?? "ALBARÁN";
    }

    private string GetCurrentDocumentNumberLabel()
    {
        var spec = GetDocumentSpec();
        return spec?.NumberLabel ?? "Nº Albarán";
    }

    private string GetCurrentPartyCodeLabel()
    {
        var spec = GetDocumentSpec();
        return spec?.PartyCodeLabel ?? "Cod. Cliente";
    }
}
