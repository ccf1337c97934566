/*
 * Reads the company settings from the database into the init-only context objects. Cargar takes
 * the first row of Configuracion and the first row of Defecto as column dictionaries:
 * Configuracion feeds the company data and formats, and Defecto feeds the default values and
 * options. Every field passes through a Get helper that falls back when the column is missing,
 * null, blank or unreadable. Those fallbacks match the property initialisers, so a missing table
 * gives the same result as CrearFallback.
 */
using System.Data.Common;
using System.Globalization;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Shared.Context;

public sealed class AccessSolvaDorContextRepository
{
    /// <summary>
    /// Errors from opening the connection or running the queries are not caught here. The
    /// connection is disposed when the method returns, after both rows have been copied out.
    /// </summary>
    public SolvaDorGlobalContext Cargar()
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var config = LeerPrimeraFila(connection, "Configuracion");
        var defecto = LeerPrimeraFila(connection, "Defecto");

        return new SolvaDorGlobalContext
        {
            Empresa = MapEmpresa(config),
            Formatos = MapFormatos(config),
            ValoresDefecto = MapValoresDefecto(defecto),
            Opciones = MapOpciones(defecto)
        };
    }

    /// <summary>
    /// Returns the first row as a map from column name to value with OrdinalIgnoreCase keys, so
    /// "NIF" or "lineaComision" match however the database cases them. A missing table or an empty
    /// table gives an empty map, and then every Get helper returns its fallback.
    /// </summary>
    private static Dictionary<string, object?> LeerPrimeraFila(DbConnection connection, string tableName)
    {
        // The name is looked up in the engine's table list, so a missing table is detected before
        // any query runs. The SQL then uses the name exactly as the catalog returns it.
        var table = DbEngineHelper.ObtenerNombresTablas(connection)
            .FirstOrDefault(name => name.Equals(tableName, StringComparison.OrdinalIgnoreCase));

        if (table is null)
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        // PostgreSQL takes LIMIT 1 and the other path takes TOP 1. In both forms the table name
        // goes through DbEngineHelper.Comillas.
        var sql = DbEngineHelper.EsPostgres
            ? $"SELECT * FROM {DbEngineHelper.Comillas(table)} LIMIT 1"
            : $"SELECT TOP 1 * FROM {DbEngineHelper.Comillas(table)}";

        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        if (!reader.Read())
        {
            return row;
        }

        for (var i = 0; i < reader.FieldCount; i++)
        {
            // DBNull becomes null, so the Get helpers treat it exactly like a missing column.
            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        }

        return row;
    }

    /// <summary>
    /// Every company field falls back to empty except CodMoneda, which falls back to "EUR" like its
    /// initialiser. The email comes from the column "E-Mail".
    /// </summary>
    private static EmpresaActivaContext MapEmpresa(IReadOnlyDictionary<string, object?> row) => new()
    {
        NombreComercial = GetString(row, "NombreComercial"),
        NombreFiscal = GetString(row, "NombreFiscal"),
        Nif = GetString(row, "NIF"),
        Domicilio = GetString(row, "Domicilio"),
        CodigoPostal = GetString(row, "CodigoPostal"),
        Poblacion = GetString(row, "Poblacion"),
        Provincia = GetString(row, "Provincia"),
        Pais = GetString(row, "Pais"),
        Telefono1 = GetString(row, "Telefono1"),
        Telefono2 = GetString(row, "Telefono2"),
        Fax = GetString(row, "Fax"),
        Email = GetString(row, "E-Mail"),
        Web = GetString(row, "Web"),
        RegistroMercantil = GetString(row, "RegistroMercantil"),
        CodMoneda = GetString(row, "CodMoneda", "EUR")
    };

    /// <summary>
    /// The fallbacks repeat the FormatosEmpresaContext initialisers: 0.01 for totals, subtotals and
    /// prices, 0.1 for quantities, and rounding on.
    /// </summary>
    private static FormatosEmpresaContext MapFormatos(IReadOnlyDictionary<string, object?> row) => new()
    {
        FormatoTotal = GetDecimal(row, "FormatoTotal", 0.01m),
        FormatoSubTotal = GetDecimal(row, "FormatoSubTotal", 0.01m),
        FormatoPrecio = GetDecimal(row, "FormatoPrecio", 0.01m),
        FormatoCantidad = GetDecimal(row, "FormatoCantidad", 0.1m),
        Redondeo = GetBool(row, "Redondeo", true),
        RecargoEquivalencia = GetBool(row, "RecargoEquivalencia"),
        RetencionGarantia = GetInt(row, "RetencionGarantia")
    };

    /// <summary>
    /// Read from the Defecto row, not from Configuracion. The fallbacks "0", "1", "ES", "21" and
    /// "es-ES" equal the ValoresDefectoContext initialisers, so a blank column never leaves these
    /// empty.
    /// </summary>
    private static ValoresDefectoContext MapValoresDefecto(IReadOnlyDictionary<string, object?> row) => new()
    {
        Seccion = GetString(row, "Seccion", "0"),
        CodAlmacen = GetString(row, "CodAlmacen", "1"),
        CodEjercicio = GetString(row, "CodEjercicio"),
        CodPais = GetString(row, "CodPais", "ES"),
        TipoIva = GetString(row, "TipoIva", "21"),
        CodFormaPago = GetString(row, "CodFormaPago"),
        CodTipoPago = GetString(row, "CodTipoPago"),
        CodAgencia = GetString(row, "CodAgencia"),
        UsarIrpf = GetBool(row, "UsarIRPF"),
        EstadoArticulos = GetString(row, "EstadoArticulos"),
        CodTipoArticulo = GetString(row, "CodTipoArticulo"),
        ArticulosSonServicios = GetBool(row, "ArticulosSonServicios"),
        PreguntarAntesDeFacturar = GetBool(row, "PreguntarAntesDeFacturar"),
        Idioma = GetString(row, "Idioma", "es-ES")
    };

    /// <summary>
    /// Also read from the Defecto row. Every flag falls back to false and every text to empty,
    /// matching the OpcionesOperativasContext defaults.
    /// </summary>
    private static OpcionesOperativasContext MapOpciones(IReadOnlyDictionary<string, object?> row) => new()
    {
        IconosNuevos = GetBool(row, "IconosNuevos"),
        TamLetra = GetString(row, "TamLetra"),
        ColorBarra = GetString(row, "ColorBarra"),
        AvisarCambioNumero = GetBool(row, "AvisarCambioNumero"),
        BuscaAvanzada = GetBool(row, "BuscaAvanzada"),
        BarraOrdenarPorCodigo = GetBool(row, "BarraOrdenarPorCodigo"),
        OrigenVenta = GetBool(row, "OrigenVenta"),
        Tpv1 = GetBool(row, "TPV1"),
        FactProveedor = GetBool(row, "FactProveedor"),
        PitarNoStock = GetBool(row, "PitarNoStock"),
        MensajeLotes = GetBool(row, "MensajeLotes"),
        FactDifRepr = GetBool(row, "FactDifRepr"),
        StockSumado = GetBool(row, "StockSumado"),
        PersonaFisica = GetBool(row, "PersonaFisica"),
        Ventas2500 = GetBool(row, "Ventas2500"),
        CodCliVarios = GetString(row, "CodCliVarios"),
        CuentaTpvEfectivo = GetString(row, "CuentaTpvEfectivo"),
        CuentaTpvTarjeta = GetString(row, "CuentaTpvTarjeta"),
        CodProVarios = GetString(row, "CodProVarios"),
        Centenas = GetBool(row, "Centenas"),
        AvisarFaltaIva = GetBool(row, "AvisarFaltaIva"),
        CambioPuntoComaArticulo = GetBool(row, "CambioPuntoComaArticulo"),
        ForzarContrato = GetBool(row, "ForzarContrato"),
        ComprobarNumDigCu = GetBool(row, "ComprobarNumDigCu"),
        PreguntarConceptoAsientos = GetBool(row, "PreguntarConceptoAsientos"),
        PreguntarImprimirFacturasDirect = GetBool(row, "PreguntarImprimirFacturasDirect"),
        FuenteLetra = GetString(row, "FuenteLetra"),
        DescStockAlbaran = GetBool(row, "DescStockAlbaran"),
        EncuestaSatisfaccion = GetBool(row, "EncuestaSatisfaccion"),
        LineaComision = GetBool(row, "lineaComision"),
        ModoTpvPedidos = GetBool(row, "ModoTPVPedidos"),
        AbrirVentanasMaximizadas = GetBool(row, "AbrirVentanasMaximizadas"),
        IvaSoportadoNoDeducible = GetBool(row, "IvaSoportadoNoDeducible"),
        BarraPlegable = GetBool(row, "BarraPlegable"),
        BarraSiempreEncima = GetBool(row, "BarraSiempreEncima"),
        BarraOcultarTitulo = GetBool(row, "BarraOcultarTitulo"),
        OcultarComisionDocumentos = GetBool(row, "OcultarComisionDocumentos"),
        MostrarCosteDocumentos = GetBool(row, "MostrarCosteDocumentos"),
        MostrarMargenDocumentos = GetBool(row, "MostrarMargenDocumentos"),
        MargenConComision = GetBool(row, "MargenConComision")
    };

    /// <summary>
    /// The value is converted with ToString and trimmed, and empty or whitespace counts as absent.
    /// For example, "   " in CodMoneda gives "EUR".
    /// </summary>
    private static string GetString(IReadOnlyDictionary<string, object?> row, string field, string fallback = "")
    {
        if (!row.TryGetValue(field, out var value) || value is null)
        {
            return fallback;
        }

        var text = value.ToString()?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// int and short are returned directly and long is cast to int. Anything else is parsed as
    /// invariant integer text, and text that does not parse gives the fallback.
    /// </summary>
    private static int GetInt(IReadOnlyDictionary<string, object?> row, string field, int fallback = 0)
    {
        if (!row.TryGetValue(field, out var value) || value is null)
        {
            return fallback;
        }

        if (value is int intValue) return intValue;
        if (value is short shortValue) return shortValue;
        if (value is long longValue) return (int)longValue;
        return int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// decimal, double, float and int are converted directly, and any other type, including long
    /// and short, goes through text. The text is tried first with the current culture, then again
    /// with commas turned into dots under the invariant culture, and the fallback is used only if
    /// both attempts fail.
    /// </summary>
    private static decimal GetDecimal(IReadOnlyDictionary<string, object?> row, string field, decimal fallback = 0m)
    {
        if (!row.TryGetValue(field, out var value) || value is null)
        {
            return fallback;
        }

        if (value is decimal decimalValue) return decimalValue;
        if (value is double doubleValue) return Convert.ToDecimal(doubleValue, CultureInfo.InvariantCulture);
        if (value is float floatValue) return Convert.ToDecimal(floatValue, CultureInfo.InvariantCulture);
        if (value is int intValue) return intValue;
        var text = value.ToString()?.Trim() ?? string.Empty;
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed)
            ? parsed
            : decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var invariantParsed)
                ? invariantParsed
                : fallback;
    }

    /// <summary>
    /// Accepts bool, short and int (non-zero means true), then the words true/false,
    /// verdadero/falso and si/sí/no in any case, then integer text. For example, "SI" gives true,
    /// "-1" gives true, "0" gives false and "x" gives the fallback.
    /// </summary>
    private static bool GetBool(IReadOnlyDictionary<string, object?> row, string field, bool fallback = false)
    {
        if (!row.TryGetValue(field, out var value) || value is null)
        {
            return fallback;
        }

        if (value is bool boolValue) return boolValue;
        if (value is short shortValue) return shortValue != 0;
        if (value is int intValue) return intValue != 0;

        var text = value.ToString()?.Trim() ?? string.Empty;
        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(text, "verdadero", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(text, "falso", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(text, "si", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "sí", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(text, "no", StringComparison.OrdinalIgnoreCase)) return false;
        // Unlike GetInt, this int.TryParse uses the current culture.
        return int.TryParse(text, out var parsed) ? parsed != 0 : fallback;
    }
}
