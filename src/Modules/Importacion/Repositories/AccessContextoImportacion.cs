using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Proceso;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Importacion.Repositories;

/// <summary>
/// Implementación del contexto de importación. Sólo contiene el ACCESO A DATOS sobre la base de datos de la empresa
/// activa, con independencia del motor (Access o PostgreSQL):
/// <list type="bullet">
/// <item>Los identificadores van siempre entre las comillas del motor activo (<see cref="DbEngineHelper"/>).</item>
/// <item>Los valores de los WHERE se pasan como parámetros posicionales del motor activo.</item>
/// <item>Los nombres reales de las tablas y sus columnas se leen del catálogo del motor activo con
/// <see cref="DbEngineHelper"/>.</item>
/// </list>
/// </summary>
public sealed class AccessContextoImportacion : IContextoImportacion
{
    private readonly Func<DbConnection> _crearConexion;

    /// <param name="crearConexion">La conexión (sin abrir) a la base que se lee; sin ella, la de la empresa abierta.</param>
    public AccessContextoImportacion(Func<DbConnection>? crearConexion = null)
    {
        _crearConexion = crearConexion ?? AppSession.CrearConexionEmpresa;
    }

    private readonly Dictionary<string, IReadOnlySet<string>> _columnas = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tablas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Nombres reales de las tablas del motor activo; se leen una sola vez por importación.</summary>
    private List<string>? _nombresDeTablas;

    /// <summary>Identificador entre las comillas del motor activo.</summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);    private DbConnection Abrir()
    {
        DbConnection cn = _crearConexion();
        cn.Open();
        return cn;
    }

    /// <summary>Nombre real de la tabla (respeta mayúsculas) o <c>""</c> si la empresa no la tiene.</summary>
    private string Tabla(DbConnection cn, string tabla)
    {
        if (_tablas.TryGetValue(tabla, out string? cacheada))
            return cacheada;

        // The table-name list is read only once, on the first connection, and later calls reuse it
        // even if tables are created afterwards.
        _nombresDeTablas ??= DbEngineHelper.ObtenerNombresTablas(cn);
        // The lookup ignores case, but the stored value keeps the engine's real casing, so quoted
        // identifiers match exactly.
        string nombre = _nombresDeTablas.FirstOrDefault(t => string.Equals(t, tabla, StringComparison.OrdinalIgnoreCase)) ?? "";
        // An empty string is cached for tables that do not exist, so repeated lookups of a missing
        // table do not scan the list again.
        _tablas[tabla] = nombre;
        return nombre;
    }

    /// <summary>Columnas reales de una tabla o <c>null</c> si no existe (y se cachea).</summary>
    public IReadOnlySet<string>? ColumnasDe(string tabla)
    {
        if (_columnas.TryGetValue(tabla, out IReadOnlySet<string>? cacheada))
            return cacheada;

        IReadOnlySet<string>? resultado = null;
        try
        {
            using DbConnection cn = Abrir();
            string real = Tabla(cn, tabla);
            if (real.Length > 0)
                resultado = new HashSet<string>(DbEngineHelper.ObtenerColumnasTabla(cn, real).Keys, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Sin acceso a la tabla: null permite decidir el camino descendente en vez de fallar.
        }
        // A missing or unreadable table is cached as null too, so the catalog is queried once per
        // table name and never retried during this instance's lifetime.
        _columnas[tabla] = resultado!;
        return resultado;
    }

    /// <summary>Ejecuta una consulta con parámetros posicionales y devuelve cada fila como diccionario.</summary>
    private static List<Dictionary<string, object?>> Filas(DbConnection cn, string sql, params object?[] parametros)
    {
        List<Dictionary<string, object?>> filas = new();
        using DbCommand cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < parametros.Length; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), parametros[i] ?? DBNull.Value);

        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column lookups ignore case, matching how callers pass column names that may differ
            // in casing from the catalog.
            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                fila[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            filas.Add(fila);
        }
        return filas;
    }

    /// <summary>
    /// Missing columns and nulls both read as "", and values are trimmed, so callers test Length ==
    /// 0 for "no value".
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> fila, string columna)
        => !fila.TryGetValue(columna, out object? v) || v == null ? "" : (v.ToString() ?? "").Trim();    // ---------------------------------------------------------------------------
    // Tabla Defecto: parámetros por defecto de la empresa
    // Una sola lectura con SELECT * (no nombra columnas, da igual si la empresa es muy antigua
    // o muy reciente). Devuelve siempre un diccionario no nulo porque todos los getters de esta
    // clase lo consultan por TryGetValue sin comprobar nulidad.
    // ---------------------------------------------------------------------------
    private Dictionary<string, object?>? _defecto;
    private Dictionary<string, object?> Defecto()
    {
        if (_defecto != null)
            return _defecto;

        // The empty dictionary is assigned before the read, so a failure still leaves a non-null
        // cache and the read is not retried.
        _defecto = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, "Defecto");
            if (tabla.Length > 0)
            {
                List<Dictionary<string, object?>> filas = Filas(cn, $"SELECT * FROM {C(tabla)}");
                if (filas.Count > 0)
                    _defecto = filas[0];
            }
        }
        catch (Exception)
        {
        }
        return _defecto;
    }

    // ---------------------------------------------------------------------------
    // Identificación cruzada (petición 18): terceros EXISTENTES de la ficha destino
    // ---------------------------------------------------------------------------
    public IReadOnlyList<TerceroExistente> Existentes(DefinicionDestino destino)
    {
        var lista = new List<TerceroExistente>();
        if (destino == null) return lista;
        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, destino.TablaFicha);
            if (tabla.Length == 0) return lista;
            IReadOnlySet<string>? cols = ColumnasDe(destino.TablaFicha);
            if (cols == null || !cols.Contains(destino.ColumnaCodigo)) return lista;
            // The first candidate present in the table wins, so the order of names sets the
            // priority, e.g. ColumnaNombre before "Nombre".
            string? Hay(params string[] candidatas) => candidatas.FirstOrDefault(cols.Contains);
            string codigo = destino.ColumnaCodigo;
            string? nombre = Hay(destino.ColumnaNombre, "Nombre", "Descripcion", "Titulo");
            string? nif = Hay("NIF", "Nif");
            string? raz = Hay("NombreFiscal", "RazonSocial");
            string? tel = Hay("Telefono", "Teléfono");
            var campos = new List<string> { codigo };
            foreach (string? c in new[] { nombre, nif, raz, tel })
                if (c != null && !campos.Contains(c, StringComparer.OrdinalIgnoreCase)) campos.Add(c);
            foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {string.Join(", ", campos.Select(C))} FROM {C(tabla)}"))
            {
                string cod = S(f, codigo);
                // Rows with a blank code are skipped because the code is the identity used to
                // detect duplicates.
                if (cod.Length == 0) continue;
                lista.Add(new TerceroExistente(cod,
                    nif == null ? null : S(f, nif),
                    nombre == null ? null : S(f, nombre),
                    raz == null ? null : S(f, raz),
                    tel == null ? null : S(f, tel)));
            }
        }
        catch (Exception) { }
        return lista;
    }

    // ---------------------------------------------------------------------------
    // Ciudad por código postal: CodigosPostales (determinística) o lo tecleado
    // ---------------------------------------------------------------------------
    private Dictionary<string, IReadOnlyList<string>>? _ciudades;
    /// <summary>
    /// Tabla CodigosPostales agrupada por código postal, en el orden de la propia tabla del cliente. Un CP puede
    /// tener varios pueblos (en España, los municipios pequeños comparten CP) y el resolvedor ofrece elegir, jamás
    /// se inventa.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> CiudadesPorCodigoPostal
    {
        get
        {
            if (_ciudades != null)
                return _ciudades;
            _ciudades = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using DbConnection cn = Abrir();
                string tabla = Tabla(cn, "CodigosPostales");
                if (tabla.Length == 0) return _ciudades;
                IReadOnlySet<string>? cols = ColumnasDe("CodigosPostales");
                if (cols == null || !cols.Contains("CodPostal") || !cols.Contains("Ciudad")) return _ciudades;
                var agrupado = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {C("CodPostal")}, {C("Ciudad")} FROM {C(tabla)}"))
                {
                    string cp = S(f, "CodPostal");
                    string ciudad = S(f, "Ciudad");
                    if (cp.Length == 0 || ciudad.Length == 0) continue;
                    if (!agrupado.TryGetValue(cp, out List<string>? lista)) agrupado[cp] = lista = new List<string>();
                    // Duplicate towns for one postcode are removed ignoring case, while table
                    // order is kept for the choice offered to the user.
                    if (!lista.Contains(ciudad, StringComparer.OrdinalIgnoreCase)) lista.Add(ciudad);
                }
                foreach (KeyValuePair<string, List<string>> par in agrupado)
                    _ciudades[par.Key] = par.Value;
            }
            catch (Exception) { }
            return _ciudades;
        }
    }

    // ---------------------------------------------------------------------------
    // País "España": CodPais de Defecto si lo tiene; si no, búsqueda en Paises.
    // ---------------------------------------------------------------------------
    public string CodigoPaisEspana
    {
        // The result is cached on first read, including "" when neither Defecto nor Paises yields
        // a code.
        get => _paisEspana ??= S(Defecto(), "CodPais") is { Length: > 0 } p
               ? p : (BuscarPais("España") ?? "");
    }
    private string? _paisEspana;

    private Dictionary<string, string>? _paises;

    /// <summary>
    /// Resuelve un texto de país por su código exacto o por un nombre conocido. Devuelve <c>null</c> si no se reconoce.
    /// Tabla Paises carga los códigos y nombres una sola vez.
    /// </summary>
    public string? BuscarPais(string texto)
    {
        string t = (texto ?? "").Trim();
        if (t == "")
            return null;

        if (_paises == null)
        {
            _paises = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using DbConnection cn = Abrir();
                string tabla = Tabla(cn, "Paises");
                IReadOnlySet<string>? cols = ColumnasDe("Paises");
                if (tabla.Length > 0 && cols != null && cols.Contains("CodPais"))
                {
                    string? sCol = new[] { "Nombre", "Descripcion", "Pais" }.FirstOrDefault(cols.Contains);
                    var campos = new List<string> { "CodPais" };
                    if (sCol != null) campos.Add(sCol);
                    foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {string.Join(", ", campos.Select(C))} FROM {C(tabla)}"))
                    {
                        string cod = S(f, "CodPais");
                        if (cod.Length == 0) continue;
                        // Each code maps to itself, so a text that already is a code resolves
                        // directly; names map to their code.
                        _paises[cod] = cod;
                        if (sCol != null)
                        {
                            string nom = S(f, sCol);
                            if (nom.Length > 0)
                                _paises[nom] = cod;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Sin tabla Paises o sin las columnas: el resolvedor acabará en Pendiente con el valor recibido.
            }
        }

        // Lookup ignores case, e.g. "españa" and "ESPAÑA" resolve the same way.
        return _paises.TryGetValue(t, out string? cod_) ? cod_ : null;
    }

    // ---------------------------------------------------------------------------
    // Códigos estándar: la longitud es el número de dígitos de las cuentas de la configuración
    // (10 si no se puede leer).
    // ---------------------------------------------------------------------------
    private int? _longitudCodigos;
    public int LongitudCodigos
    {
        get
        {
            if (_longitudCodigos.HasValue) return _longitudCodigos.Value;
            int longitud = 10;
            try { longitud = new AccessConfiguracionRepository().ObtenerNumeroDigitosCuentas(); } catch (Exception) { }
            // A zero or negative digit count from the configuration also falls back to 10.
            _longitudCodigos = longitud > 0 ? longitud : 10;
            return _longitudCodigos.Value;
        }
    }

    /// <summary>Prefijo de la cuenta raíz del tipo: 430.000.000 cliente, 400.000.000 proveedor, 410.000.000 acreedor.</summary>
    public string PrefijoCodigo(TipoTercero tipo)
        => tipo == TipoTercero.Cliente ? "43" : tipo == TipoTercero.Proveedor ? "40" : tipo == TipoTercero.Acreedor ? "41" : "";

    /// <summary>
    /// Código de la primera dirección que crea el programa madre al guardar una ficha nueva.
    /// </summary>
    public string CodigoPrimeraDireccion => "1";

    /// <summary>Ídem para las cuentas bancarias (código «1»).</summary>
    public string CodigoPrimeraCuentaBancaria => "1";

    // ---------------------------------------------------------------------------
    // Tablas maestras (Representantes, ModoPago, TipoPago, Ivas, TipoArticulo): SOLO se leen.
    // No se crea ni se edita ninguna fila de referencia; ante lo que no aparece, la ficha queda pendiente.
    // ---------------------------------------------------------------------------
    public TablaMaestra? Maestra(string columnaFicha)
    {
        (string Tabla, string Codigo, string Descripcion)? datos = (columnaFicha ?? "").ToUpperInvariant() switch
        {
            "CODREPRESENTANTE" => ("Representantes", "CodRepresentante", "Nombre"),
            "CODFORMAPAGO" => ("ModoPago", "CodPago", "Descripcion"),
            "CODTIPOPAGO" => ("TipoPago", "CodPago", "Descripcion"),
            "CODIVA" => ("Ivas", "CodIva", "Descripcion"),
            // Familia del artículo (petición 44): se resuelve por código o por descripción.
            "CODTIPOARTICULO" => ("TipoArticulo", "CodTipoArticulo", "Descripcion"),
            // Línea de asiento: el Proveedor y la cuenta del plan. Si la cuenta no existe se queda PENDIENTE;
            // nunca se inventa un número de cuenta (petición 46 + regla APP 3).
            "CODPROVEEDOR" => ("Proveedores", "CodProveedor", "Nombre"),
            "CODCLIENTE" => ("Clientes", "CodCliente", "Nombre"),
            "CODCUENTA" => ("SubCuentas08", "CodCuenta", "Titulo"),
            // Centro de coste de la línea de asiento: dato del asiento, no decisión estructurada (regla APP 7).
            "CENTROCOSTE" => ("CentrosCoste", "CodCentroCoste", "Descripcion"),
            // El centro por defecto de una subcuenta del plan contable sale de la misma tabla.
            "CENTROCOSTEDEFECTO" => ("CentrosCoste", "CodCentroCoste", "Descripcion"),
            _ => null
        };
        // Columns outside the fixed list have no master table and return null.
        if (datos == null)
            return null;

        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, datos.Value.Tabla);
            if (tabla.Length == 0)
                return null;
            IReadOnlySet<string>? cols = ColumnasDe(datos.Value.Tabla);
            if (cols == null || !cols.Contains(datos.Value.Codigo))
                return null;
            // The mapped description column is tried first, then the generic names in this order.
            string? sCol = new[] { datos.Value.Descripcion, "Descripcion", "Nombre", "Titulo" }.FirstOrDefault(cols.Contains);
            var campos = new List<string> { datos.Value.Codigo };
            if (sCol != null)
                campos.Add(sCol);
            bool esIva = string.Equals(datos.Value.Tabla, "Ivas", StringComparison.OrdinalIgnoreCase);
            // For VAT rates the percentage column is also read so a rate can be matched by its
            // number.
            if (esIva && cols.Contains("Iva") && !campos.Contains("Iva", StringComparer.OrdinalIgnoreCase))
                campos.Add("Iva");

            bool esSociedad = string.Equals(datos.Value.Tabla, "Proveedores", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(datos.Value.Tabla, "Clientes", StringComparison.OrdinalIgnoreCase);
            if (esSociedad && cols.Contains("NIF") && !campos.Contains("NIF", StringComparer.OrdinalIgnoreCase))
                campos.Add("NIF");
            if (esSociedad && cols.Contains("NombreFiscal") && !campos.Contains("NombreFiscal", StringComparer.OrdinalIgnoreCase))
                campos.Add("NombreFiscal");

            var descripciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {string.Join(", ", campos.Select(C))} FROM {C(tabla)}"))
            {
                string cod = S(f, datos.Value.Codigo);
                if (cod.Length == 0)
                    continue;
                // TryAdd keeps the first row for a repeated code.
                descripciones.TryAdd(cod, sCol == null ? "" : S(f, sCol));
                if (esIva && f.TryGetValue("Iva", out object? porc) && porc != null)
                {
                    // "25", "25%" o "25.00": lo que el cliente haya podido poner en la celda de la plantilla.
                    foreach (string forma in FormasDeEscribirUnPorcentaje(porc))
                        alias.TryAdd(forma, cod);
                }
                if (esSociedad)
                {
                    string nif = S(f, "NIF");
                    if (nif.Length > 0)
                        alias.TryAdd(nif, cod);
                    string raz = S(f, "NombreFiscal");
                    if (raz.Length > 0)
                        alias.TryAdd(raz, cod);
                }
            }
            // With no alias found the list stays empty: the lookups then go by code and description only.
            return new TablaMaestra(tabla, datos.Value.Codigo, sCol ?? "", descripciones) with { Alias = alias };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Porcentaje escrito de forma entera o decimal, con punto o coma y con o sin &laquo;%&raquo;.</summary>
    private static IEnumerable<string> FormasDeEscribirUnPorcentaje(object valor)
    {
        // A value that does not parse yields no aliases at all.
        if (!decimal.TryParse(Convert.ToString(valor, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal porcentaje))
            yield break;
        string entero = porcentaje.ToString("0.##", CultureInfo.InvariantCulture);
        yield return entero;
        yield return entero + "%";
        yield return porcentaje.ToString("0.00", CultureInfo.InvariantCulture);
        // For 21 this gives "21", "21%", "21.00" and "21,00"; for 10.5 it gives "10.5", "10.5%",
        // "10.50" and "10,50".
        yield return porcentaje.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    // ---------------------------------------------------------------------------
    // Códigos propios a destino dentro del programa: familia del artículo y clasificaciones del cliente (petición 44)
    // ---------------------------------------------------------------------------
    public TablaCodigosPropios? TablaCodigoPropio(string columna)
    {
        (string Tabla, string Codigo, string Descripcion)? datos = (columna ?? "").ToUpperInvariant() switch
        {
            "CODFAMILIA" => ("Familias", "CodFamilia", "Articulos"),
            "CODSUBFAMILIA" => ("SubFamilias", "CodSubFamilia", "Articulos"),
            "CODPROPIO1" => ("ClientesPropios1", "CodPropio1", "Clientes"),
            "CODPROPIO2" => ("ClientesPropios2", "CodPropio2", "Clientes"),
            "CODPROPIO3" => ("ClientesPropios3", "CodPropio3", "Clientes"),
            _ => ((string Tabla, string Codigo, string Descripcion)?)null
        };
        if (datos == null)
            return null;

        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, datos.Value.Tabla);
            if (tabla.Length == 0)
                return null;
            Dictionary<string, int> cols = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
            string? cCol = cols.Keys.FirstOrDefault(c => string.Equals(c, datos.Value.Codigo, StringComparison.OrdinalIgnoreCase));
            string? sCol = new[] { "Descripcion", "Nombre", "Titulo" }.Select(n => cols.Keys.FirstOrDefault(c => string.Equals(c, n, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(c => c != null);
            if (cCol == null || sCol == null)
                return null;

            // The catalog value is read as the code column's length; when it is missing or 0, 15
            // is used.
            int lCod = cols.TryGetValue(cCol, out int lon) && lon > 0 ? lon : 15;
            int lMaestra = lCod;
            // El tercer dato es la tabla de fichas (Articulos/Clientes) donde también vive la columna del código.
            string tablaMaestra = Tabla(cn, datos.Value.Descripcion);
            if (tablaMaestra.Length > 0)
            {
                Dictionary<string, int> colsMaestra = DbEngineHelper.ObtenerColumnasTabla(cn, tablaMaestra);
                string? cCodMaestra = colsMaestra.Keys.FirstOrDefault(c => string.Equals(c, datos.Value.Codigo, StringComparison.OrdinalIgnoreCase));
                if (cCodMaestra != null && colsMaestra.TryGetValue(cCodMaestra, out int lMaestraVal) && lMaestraVal > 0)
                    lMaestra = Math.Min(lCod, lMaestraVal);
            }
            // A non-positive description length gives null.
            int? lDesc = cols.TryGetValue(sCol, out int ld) && ld > 0 ? ld : null;
            var alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {C(cCol)}, {C(sCol)} FROM {C(tabla)}"))
            {
                string cod = S(f, cCol);
                string desc = S(f, sCol);
                if (cod.Length == 0)
                    continue;
                // Descripción y código son alias válidos: el cliente escribe lo que ve en el mapeador.
                if (desc.Length > 0)
                    alias.TryAdd(desc, cod);
                // The code is added after the description, so when a description equals another
                // row's code the description mapping is kept.
                alias.TryAdd(cod, cod);
            }
            return new TablaCodigosPropios(tabla, cCol, sCol, lMaestra, lDesc, alias);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------------------
    // Vista: los almacenes y las secciones que soporta el programa destino (para el desplegable de la cabecera y el
    // «aceptar por defecto»); y los valores por defecto para una ficha nueva (petición 30).
    // ---------------------------------------------------------------------------
    private List<string>? _almacenes;
    public IReadOnlyList<string> Almacenes => _almacenes ??= LeerCodigos("Almacenes", "CodAlmacen");

    public string AlmacenPorDefecto
    {
        get
        {
            string def = S(Defecto(), "CodAlmacen");
            if (def.Length > 0 && Almacenes.Contains(def, StringComparer.OrdinalIgnoreCase))
                return def;
            // A default warehouse missing from Almacenes is replaced by the first listed one; with
            // no list, the default is returned as is, possibly "".
            return Almacenes.Count > 0 ? Almacenes[0] : def;
        }
    }

    private List<string>? _secciones;
    public IReadOnlyList<string> Secciones => _secciones ??= LeerCodigos("Secciones", "Seccion");

    public string SeccionPorDefecto
    {
        get
        {
            string def = S(Defecto(), "Seccion");
            if (def.Length > 0)
                return def;
            // Without a Defecto section, "0" is preferred if present, then the first section, and
            // "0" when none exist.
            return Secciones.Contains("0", StringComparer.OrdinalIgnoreCase) ? "0" : (Secciones.Count > 0 ? Secciones[0] : "0");
        }
    }

    private List<string> LeerCodigos(string tabla, string columna)
    {
        var lista = new List<string>();
        try
        {
            using DbConnection cn = Abrir();
            string real = Tabla(cn, tabla);
            if (real.Length == 0)
                return lista;

            IReadOnlySet<string>? cols = ColumnasDe(tabla);
            if (cols == null || !cols.Contains(columna))
                return lista;

            foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {C(columna)} FROM {C(real)}"))
            {
                string v = S(f, columna);
                if (v.Length > 0 && !lista.Contains(v, StringComparer.OrdinalIgnoreCase))
                    lista.Add(v);
            }
            // The list is sorted ignoring case, so Almacenes[0] is the alphabetically first code
            // rather than the first row.
            lista.Sort(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Sin la tabla: la ficha sólo ofrece lo ya guardado y no falla.
        }
        return lista;
    }

    // ---------------------------------------------------------------------------
    // Asientos: por qué número empieza la sección destino, los que ya hay (idempotencia del reingreso),
    // cuántos apuntes tiene un asiento ya persistido y los valores por defecto (petición 46).
    // ---------------------------------------------------------------------------
    public long SiguienteAsiento(string seccion)
    {
        string s = (seccion ?? "").Trim();

        // Primero el contador real del programa madre, que es lo que el programa usa para numerar.
        try
        {
            // The program's own counter wins whenever it yields a positive number; zero, a
            // negative result or an exception falls through to the MAX-based calculation over the
            // Asientos table.
            int madre = new AccessAsientoRepository().ObtenerSiguienteNumeroAsiento(s);
            if (madre > 0)
                return madre;
        }
        catch (Exception)
        {
            // Sin contador o con otra forma: se calcula del MAX de los asientos reales (puesta al día).
        }

        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, "Asientos");
            if (tabla.Length == 0)
                return 1L;

            long max = 0;
            foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {C("Asiento")} FROM {C(tabla)} WHERE {DbEngineHelper.ExpresionTextoTolerante("Seccion")} = {DbEngineHelper.Placeholder(1)}", s))
            {
                // 99999 is excluded from the maximum, so a row numbered 99999 never pushes the
                // next number past it; any non-numeric Asiento is ignored.
                if (long.TryParse(S(f, "Asiento"), out long a) && a != 99999L && a > max)
                    max = a;
            }
            // With no matching rows max stays 0, so the first entry of an empty section is 1.
            return max + 1L;
        }
        catch (Exception)
        {
            return 1L;
        }
    }

    public IReadOnlyDictionary<string, long> AsientosExistentes(string seccion)
    {
        var lista = new Dictionary<string, long>();
        string s = (seccion ?? "").Trim();
        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, "Apuntes");
            if (tabla.Length == 0) return lista;
            IReadOnlySet<string>? cols = ColumnasDe("Apuntes");
            if (cols == null || !cols.Contains("Asiento") || !cols.Contains("FechaAsiento") || !cols.Contains("CantidadD"))
                return lista;
            // Debit amounts are summed per (date, entry number) pair, so the same number reused on
            // different dates gives separate keys.
            var totales = new Dictionary<(DateTime Fecha, long Asiento), decimal>();
            foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("CantidadD")} FROM {C(tabla)} " + $"WHERE {DbEngineHelper.ExpresionTextoTolerante("Seccion")} = {DbEngineHelper.Placeholder(1)}", s))
            {
                if (!long.TryParse(S(f, "Asiento"), out long a)) continue;
                // A non-DateTime or null FechaAsiento collapses to DateTime.MinValue, so all such
                // rows of one entry number share a single total.
                DateTime fecha = f.TryGetValue("FechaAsiento", out object? fv) && fv is DateTime ff ? ff.Date : DateTime.MinValue;
                decimal d = ConstructorAsientos.Dec(S(f, "CantidadD"));
                var cle = (fecha, a);
                totales[cle] = totales.TryGetValue(cle, out decimal acc) ? acc + d : d;
            }
            foreach (var kv in totales)
                lista.TryAdd(ConstructorAsientos.ClaveAsiento(kv.Key.Fecha, kv.Value), kv.Key.Asiento);
        }
        catch (Exception) { }
        return lista;
    }

    /// <summary>
    /// Apuntes ya persistidos de un asiento concreto. Sirve para no volver a insertar un asiento reingresado
    /// aunque el número se hubiera calculado mal o el origen no diferenciara claramente el encabezado.
    /// </summary>
    public int ContarApuntes(string seccion, DateTime fecha, long asiento)
    {
        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, "Apuntes");
            if (tabla.Length == 0)
                return 0;

            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {DbEngineHelper.ExpresionTextoTolerante("Seccion")} = {DbEngineHelper.Placeholder(1)} " + $"AND {C("Asiento")} = {DbEngineHelper.Placeholder(2)} AND {C("FechaAsiento")} = {DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), (seccion ?? "").Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), asiento);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), fecha.Date);
            object? r = cmd.ExecuteScalar();
            // A null or DBNull result counts as 0.
            return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            // Any failure while counting returns int.MaxValue rather than 0, so a caller that
            // skips insertion when apuntes exist treats an unreadable table as "already persisted"
            // instead of inserting a duplicate.
            return int.MaxValue;
        }
    }

    // ---------------------------------------------------------------------------
    // Vencimientos (petición 47): recibos ya generados por el programa madre
    // ---------------------------------------------------------------------------
    public IReadOnlyList<ReciboExistente> RecibosExistentes(TipoTercero tipo)
    {
        var lista = new List<ReciboExistente>();
        (string Tabla, string Cliente) datos = tipo == TipoTercero.RecibosClientes
            ? ("VenRecibos", "CodCliente") : ("ComRecibos", "CodProveedor");
        try
        {
            using DbConnection cn = Abrir();
            string tabla = Tabla(cn, datos.Tabla);
            if (tabla.Length == 0) return lista;
            IReadOnlySet<string>? cols = ColumnasDe(datos.Tabla);
            // Customer/supplier code and NumFactura are required; the other columns are optional
            // and read as ""/0/null when absent.
            if (cols == null || !cols.Contains(datos.Cliente) || !cols.Contains("NumFactura")) return lista;
            var campos = new List<string> { datos.Cliente, "NumFactura" };
            foreach (string c in new[] { "Seccion", "NumRecibo", "FechaVencimiento", "Importe" })
                if (cols.Contains(c)) campos.Add(c);
            foreach (Dictionary<string, object?> f in Filas(cn, $"SELECT {string.Join(", ", campos.Select(C))} FROM {C(tabla)}"))
                lista.Add(new ReciboExistente(
                    S(f, datos.Cliente), S(f, "Seccion"), S(f, "NumFactura"),
                    long.TryParse(S(f, "NumRecibo"), out long nr) ? nr : 0,
                    f.TryGetValue("FechaVencimiento", out object? fv) && fv is DateTime dt ? dt : (DateTime?)null,
                    ConstructorAsientos.Dec(S(f, "Importe"))));
        }
        catch (Exception) { }
        return lista;
    }

    // ---------------------------------------------------------------------------
    // Valores por defecto para una ficha nueva (petición 30): los valores del programa para lo que el cliente no envía
    // ---------------------------------------------------------------------------
    public IReadOnlyDictionary<string, object?> ValoresPorDefectoFicha(TipoTercero tipo)
    {
        Dictionary<string, object?> def = Defecto();
        string divisa = S(def, "CodMoneda");
        // EUR is used when Defecto has no CodMoneda.
        if (divisa.Length == 0) divisa = "EUR";

        switch (tipo)
        {
            // Petición 50: PersonaJuridica = true si la tabla de clientes tiene la columna
            case TipoTercero.Cliente:
                var datosCliente = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // A missing Clientes table gives null, treated as false, so no flag is set.
                if (ColumnasDe("Clientes")?.Contains("PersonaJuridica") ?? false) datosCliente["PersonaJuridica"] = true;
                return datosCliente;
            case TipoTercero.Articulo:
                // Tipo de artículo por defecto si la empresa lo tiene (nunca se inventa)
                var datosArticulo = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                string tipoArt = S(def, "CodTipoArticulo");
                // The default item type is added only when both Defecto has one and Articulos has
                // the column.
                if (tipoArt.Length > 0 && (ColumnasDe("Articulos")?.Contains("CodTipoArticulo") ?? false))
                    datosArticulo["CodTipoArticulo"] = tipoArt;
                return datosArticulo;
            // Petición 46: el asiento y la apertura llevan Divisa/Cambio como el programa (moneda base del Defecto, 1)
            case TipoTercero.Asiento:
            case TipoTercero.Apertura:
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["Divisa"] = divisa, ["Cambio"] = 1.0m };
            // Petición 47: el recibo nace en divisa base, sin emitir, sin contabilizar y manual
            case TipoTercero.RecibosClientes:
            case TipoTercero.RecibosProveedores:
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                { ["CodMoneda"] = divisa, ["Cambio"] = 1.0m, ["Emitido"] = false, ["Contabilizado"] = false, ["Manual"] = true };
            default:
                return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
