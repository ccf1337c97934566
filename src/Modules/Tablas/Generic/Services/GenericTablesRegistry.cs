/*
 * Holds the fixed catalog of generic maintenance tables and their menu groups. The static
 * constructor builds it once, and callers look it up by key or by a display-name alias. Register
 * validates each definition before storing it in a case-insensitive dictionary. Paises, Provincias
 * and Postales spell out their columns and lookups, while the rest go through RegisterSimple with
 * no columns and AutoDiscoverColumns set. GenericTableWindowLauncher resolves a definition and
 * builds a repository, view model and window from it, then shows that window as a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvaDor.Modules.Tablas.Generic.Models;
using SolvaDor.Modules.Tablas.Generic.ViewModels;

namespace SolvaDor.Modules.Tablas.Generic.Services;

public static class GenericTablesRegistry
{
    /// <summary>
    /// Kept in registration order; AllGroups sorts by Order on every read.
    /// </summary>
    private static readonly List<GenericTableMenuGroup> Groups = new();
    /// <summary>
    /// Case-insensitive, so "paises" and "Paises" reach the same definition.
    /// </summary>
    private static readonly Dictionary<string, GenericTableDefinition> Tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once, before any member is first used. An exception thrown by Register here surfaces as
    /// a TypeInitializationException, and every later use of the class fails.
    /// </summary>
    static GenericTablesRegistry()
    {
        RegisterGroups();
        RegisterTables();
    }

    /// <summary>
    /// Both properties build a new sorted list on each access, so changing the returned list leaves
    /// the registry unchanged.
    /// </summary>
    public static IReadOnlyList<GenericTableMenuGroup> AllGroups => Groups.OrderBy(x => x.Order).ToList();
    public static IReadOnlyList<GenericTableDefinition> AllTables => Tables.Values.OrderBy(x => x.GroupKey).ThenBy(x => x.DisplayText).ToList();

    /// <summary>
    /// Matches the group case-insensitively and yields an empty sequence for an unknown group. The
    /// query is lazy and reads the dictionary each time it is enumerated.
    /// </summary>
    public static IEnumerable<GenericTableDefinition> GetByGroup(string groupKey)
        => Tables.Values.Where(x => string.Equals(x.GroupKey, groupKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.DisplayText);

    /// <summary>
    /// Tries the exact key first, then its alias. For example, "Formas de Pago" is not a key, but
    /// it resolves to "ModoPago", whose definition is returned. A null key throws
    /// ArgumentNullException from the dictionary lookup before the alias step, and a name matching
    /// neither throws InvalidOperationException.
    /// </summary>
    public static GenericTableDefinition Get(string tableKey)
    {
        if (Tables.TryGetValue(tableKey, out var def))
            return def;

        var resolved = ResolveAlias(tableKey);
        // The second lookup is skipped when the alias left the key unchanged apart from case,
        // since the first lookup already missed it. A padded key such as " Paises " is trimmed, so
        // it differs and is looked up again.
        if (!string.Equals(resolved, tableKey, StringComparison.OrdinalIgnoreCase) &&
            Tables.TryGetValue(resolved, out def))
            return def;

        throw new InvalidOperationException("Tabla general no registrada: " + tableKey);
    }

    /// <summary>
    /// The header resource key is "Tables.Groups." plus the key, for example
    /// "Tables.Groups.Intrastat".
    /// </summary>
    private static void Group(string key, string displayText, int order)
        => Groups.Add(new GenericTableMenuGroup
        {
            Key = key,
            HeaderKey = "Tables.Groups." + key,
            DisplayText = displayText,
            Order = order
        });

    /// <summary>
    /// Maps display names, with or without accents, to registry keys after trimming. Unlike the
    /// dictionary, the switch compares case-sensitively, so "paises" falls through and comes back
    /// unchanged. Unknown names are returned trimmed, and null becomes an empty string.
    /// </summary>
    private static string ResolveAlias(string tableKey)
    {
        var key = (tableKey ?? string.Empty).Trim();

        return key switch
        {
            "Países" or "Paises" => "Paises",
            "Código Postal" or "Codigo Postal" or "Códigos Postales" or "Codigos Postales" => "Postales",
            "Provincias" => "Provincias",
            "Agencias" => "Agencias",
            "Forma de pago" or "Formas de Pago" or "Modo Pago" or "ModoPago" => "ModoPago",
            "Descuentos" => "Descuentos",
            "Ivas" or "IVAs" => "IVAs",
            "Grupos de Clientes" or "Grupos Clientes" or "TipoCliente" => "TipoCliente",
            "Almacenes" => "Almacenes",
            "Tallas" => "Tallas",
            "Colores" => "Colores",
            "Familias" => "Familias",
            "Tipo Artículo" or "Tipo Articulo" or "Tipos de Artículos" or "Tipos de Articulos" or "TipoArticulo" => "TipoArticulo",
            "Tipo Movimientos" or "Tipos Movimientos" or "TipoMovimientos" => "TipoMovimientos",
            "Encuesta Calidad" or "EncuestaCalidad" => "EncuestaCalidad",
            "Monedas" => "Monedas",
            "Entidades Bancarias IBAN" or "BancosIban" => "BancosIban",
            "Entidades Bancarias" or "Bancos" => "Bancos",
            "Condiciones Entrega" or "IntrastatCondEntrega" => "IntrastatCondEntrega",
            "Modos Transporte" or "IntrastatModosTransporte" => "IntrastatModosTransporte",
            "Puertos" or "Puertos de carga" or "IntrastatPuertos" => "IntrastatPuertos",
            "Naturaleza Transacción" or "Naturaleza Transaccion" or "Naturaleza de la transacción" or "Naturaleza de la transaccion" or "IntNaturalezaTrans" => "IntNaturalezaTrans",
            "Naturaleza Combinada" or "Nomenclatura combinada" or "IntCodNaturalezaCombinada" => "IntCodNaturalezaCombinada",
            "Código Adic. Naturaleza Combinada" or "Codigo Adic. Naturaleza Combinada" or "Nomenclatura adicional" or "IntCodAdicNaturalezaCombinada" => "IntCodAdicNaturalezaCombinada",
            "Régimen Estadístico" or "Regimen Estadistico" or "Régimen estadística" or "Regimen estadistica" or "IntRegimenEstadistico" => "IntRegimenEstadistico",
            _ => key
        };
    }

    /// <summary>
    /// Like Col, but also links the column to a lookup: tabla goes to LookupTableKey, campoClave to
    /// the stored value field and campoTexto to the shown field. For example, Provincias.CodPais
    /// stores CodPais and shows Pais from Paises.
    /// </summary>
    private static GenericTableColumnDefinition ColConBuscador(
        string campo,
        string etiqueta,
        int ancho,
        string tabla,
        string campoClave,
        string campoTexto,
        bool key = false)
    {
        var col = GenericTableColumnDefinition.Col(campo, etiqueta, ancho, key);
        col.LookupTableKey = tabla;
        col.LookupValueField = campoClave;
        col.LookupDisplayField = campoTexto;
        return col;
    }

    /// <summary>
    /// AllGroups sorts by these Order values, which puts Postales first and Intrastat last.
    /// </summary>
    private static void RegisterGroups()
    {
        Group("Postales", "Postales", 10);
        Group("Comerciales", "Comerciales", 20);
        Group("Articulos", "Artículos", 30);
        Group("Financieras", "Financieras", 40);
        Group("Intrastat", "Intrastat", 50);
    }

    /// <summary>
    /// Key, TableName and GroupKey must be non-blank, or ArgumentException is thrown. Because of
    /// the indexer assignment, a repeated key replaces the earlier definition instead of failing.
    /// </summary>
    private static void Register(GenericTableDefinition def)
    {
        if (string.IsNullOrWhiteSpace(def.Key))
            throw new ArgumentException("Falta Key en tabla general.");

        if (string.IsNullOrWhiteSpace(def.TableName))
            throw new ArgumentException("Falta TableName en " + def.Key + ".");

        if (string.IsNullOrWhiteSpace(def.GroupKey))
            throw new ArgumentException("Falta GroupKey en " + def.Key + ".");

        Tables[def.Key] = def;
    }

    private static void RegisterTables()
    {
        Register(new GenericTableDefinition
        {
            Key = "Paises",
            GroupKey = "Postales",
            DisplayText = "Países",
            TitleKey = "Tables.Paises.Title",
            TableName = "Paises",
            DefaultSearchField = "CodPais",
            Columns =
            [
                GenericTableColumnDefinition.Col("CodPais", "Tables.Fields.CodPais", 120, key: true),
                GenericTableColumnDefinition.Col("Pais", "Tables.Fields.Pais", 260)
            ]
        });

        Register(new GenericTableDefinition
        {
            Key = "Provincias",
            GroupKey = "Postales",
            DisplayText = "Provincias",
            TitleKey = "Tables.Provincias.Title",
            TableName = "Provincias",
            DefaultSearchField = "CodProvincia",
            Columns =
    [
        GenericTableColumnDefinition.Col("CodProvincia", "Tables.Fields.CodProvincia", 140, key: true),
        GenericTableColumnDefinition.Col("Provincia", "Tables.Fields.Provincia", 260),
        ColConBuscador("CodPais", "Tables.Fields.CodPais", 120, "Paises", "CodPais", "Pais")
    ]
        });

        // This CodPais column is both part of the Postales key and a lookup into Paises, so the
        // table's key is CodPais plus CodPostal.
        var colPais = GenericTableColumnDefinition.Col(
            "CodPais", "Tables.Fields.CodPais", 120, key: true);
        colPais.LookupTableKey = "Paises";
        colPais.LookupValueField = "CodPais";
        colPais.LookupDisplayField = "Pais";

        // Not part of the key; it stores the province code and shows the province name from
        // Provincias.
        var colProv = GenericTableColumnDefinition.Col(
            "CodProvincia", "Tables.Fields.CodProvincia", 140);
        colProv.LookupTableKey = "Provincias";
        colProv.LookupValueField = "CodProvincia";
        colProv.LookupDisplayField = "Provincia";

        // The registry key "Postales" differs from the database table, which is "CodigosPostales".
        Register(new GenericTableDefinition
        {
            Key = "Postales",
            GroupKey = "Postales",
            DisplayText = "Códigos Postales",
            TitleKey = "Tables.Postales.Title",
            TableName = "CodigosPostales",
            DefaultSearchField = "CodPais",
            Columns =
            [
                colPais,
                GenericTableColumnDefinition.Col("CodPostal", "Tables.Fields.CodPostal", 150, key: true),
                GenericTableColumnDefinition.Col("Ciudad", "Tables.Fields.Ciudad", 260),
                colProv
            ]
        });

        // Tables registered from here on have an empty Columns list, no key columns and no default
        // search field, and AutoDiscoverColumns is left true.
        RegisterSimple("Agencias", "Comerciales", "Agencias", "Agencias");
        RegisterSimple("ModoPago", "Comerciales", "Formas de Pago", "ModoPago");
        RegisterSimple("Descuentos", "Comerciales", "Descuentos", "Descuentos");
        // The key "IVAs" maps to the database table "Ivas"; ResolveAlias accepts both "Ivas" and
        // "IVAs".
        RegisterSimple("IVAs", "Comerciales", "IVAs", "Ivas");
        RegisterSimple("TipoCliente", "Comerciales", "Grupos Clientes", "TipoCliente");

        RegisterSimple("Almacenes", "Articulos", "Almacenes", "Almacenes");
        RegisterSimple("Familias", "Articulos", "Familias", "Familias");
        RegisterSimple("TipoArticulo", "Articulos", "Tipo Artículo", "TipoArticulo");
        RegisterSimple("TipoMovimientos", "Articulos", "Tipo Movimientos", "TipoMovimientos");
        RegisterSimple("EncuestaCalidad", "Articulos", "Encuesta Calidad", "EncuestaCalidad");
        RegisterSimple("Tallas", "Articulos", "Tallas", "Tallas");
        RegisterSimple("Colores", "Articulos", "Colores", "Colores");
        // The CampoLibre tables and Acabat have no entry in ResolveAlias, so Get finds them only
        // by their key, in any casing.
        RegisterSimple("CampoLibre1", "Articulos", "Campo Libre 1", "CampoLibre1");
        RegisterSimple("CampoLibre2", "Articulos", "Campo Libre 2", "CampoLibre2");
        RegisterSimple("CampoLibre3", "Articulos", "Campo Libre 3", "CampoLibre3");
        RegisterSimple("CampoLibre", "Articulos", "Campo Libre", "CampoLibre");
        RegisterSimple("Acabat", "Articulos", "Acabado", "Acabat");

        RegisterSimple("Monedas", "Financieras", "Monedas", "Monedas");
        RegisterSimple("BancosIban", "Financieras", "Entidades Bancarias IBAN", "BancosIban");
        RegisterSimple("Bancos", "Financieras", "Bancos", "Bancos");

        // Intrastat keys differ from their display texts, and ResolveAlias maps those texts back,
        // for example "Puertos" to "IntrastatPuertos".
        RegisterSimple("IntrastatCondEntrega", "Intrastat", "Condiciones Entrega", "IntrastatCondEntrega");
        RegisterSimple("IntrastatModosTransporte", "Intrastat", "Modos Transporte", "IntrastatModosTransporte");
        RegisterSimple("IntrastatPuertos", "Intrastat", "Puertos", "IntrastatPuertos");
        RegisterSimple("IntNaturalezaTrans", "Intrastat", "Naturaleza Transacción", "IntNaturalezaTrans");
        RegisterSimple("IntCodNaturalezaCombinada", "Intrastat", "Naturaleza Combinada", "IntCodNaturalezaCombinada");
        RegisterSimple("IntCodAdicNaturalezaCombinada", "Intrastat", "Código Adic. Naturaleza Combinada", "IntCodAdicNaturalezaCombinada");
        RegisterSimple("IntRegimenEstadistico", "Intrastat", "Régimen Estadístico", "IntRegimenEstadistico");
    }

    /// <summary>
    /// TitleKey is built as "Tables." + key + ".Title", for example "Tables.IVAs.Title".
    /// </summary>
    private static void RegisterSimple(string key, string groupKey, string displayText, string tableName)
        => Register(new GenericTableDefinition
        {
            Key = key,
            GroupKey = groupKey,
            DisplayText = displayText,
            TitleKey = "Tables." + key + ".Title",
            TableName = tableName,
            AutoDiscoverColumns = true
        });
}

/// <summary>
/// Opens a generic table editor as a modal dialog over the given owner window.
/// </summary>
public static class GenericTableWindowLauncher
{
    public static async Task OpenAsync(
        Avalonia.Controls.Window owner,
        string tableKey,
        Func<System.Data.Common.DbConnection> connectionFactory,
        Func<string, string> translate)
    {
        // An unregistered key throws InvalidOperationException here, before any repository or
        // window is created.
        var def = GenericTablesRegistry.Get(tableKey);
        // connectionFactory is handed to the repository and is not invoked by this method.
        var repo = new GenericTableRepository(connectionFactory);

        var vm = new GenericTableViewModel(def, repo, translate);
        var win = new SolvaDor.Modules.Tablas.Generic.Views.GenericTableWindow(vm, translate);
        // The returned task completes only when the dialog is closed.
        await win.ShowDialog(owner);
    }
}
