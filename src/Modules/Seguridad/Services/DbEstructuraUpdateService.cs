using System.Data.Common;
using System.Text;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Aplica un fichero de estructura .dbq sobre la base de datos de una empresa.
///
/// Qué hace con cada línea del fichero:
///   • TABLA          → crea la tabla si no existe, con los campos AddCAMPO que traiga el fichero.
///   • AddCAMPO       → añade el campo si no existe (TIPO y TAM del fichero).
///   • AddKEY / AddKEYUnica → crea el índice de los campos indicados (único en el segundo caso).
///   • ModZeroLength  → activa «Permitir longitud cero» del campo (sólo en Access).
///   • ModTamano      → amplía el texto si aquí es más corto; achicar NO.
///   • ModATextoLargo → convierte en texto largo un campo que hoy es de texto corto.
///   • CONSULTA, CAMPO y DelCAMPO → no se aplican: sólo se cuentan.
///
/// En PostgreSQL además pone las casillas Sí/No como en Access. Al terminar marca la empresa para
/// VERI*FACTU y revisa la casilla «Sin stocks» de los datos de demostración.
/// </summary>
public class DbEstructuraUpdateService
{
    public sealed record Instruccion(string Comando, string Tabla, string Campo, int TipoCodigo, int Tamano, string CamposClave);

    public sealed class ResultadoActualizacion
    {
        public string Empresa { get; init; } = "";
        public List<string> TablasCreadas { get; } = [];
        public List<string> CamposAnadidos { get; } = [];
        public List<string> IndicesCreados { get; } = [];
        public List<string> LongitudCeroPermitida { get; } = [];
        public List<string> TamanoAmpliado { get; } = [];
        public List<string> ConvertidosATextoLargo { get; } = [];
        public List<string> NoAplicaron { get; } = [];
        public List<string> Avisos { get; } = [];
        public List<string> Errores { get; } = [];
        public bool ConError { get; set; }

        /// <summary>Líneas CONSULTA del fichero, que no se han aplicado.</summary>
        public int ConsultasOmitidas { get; set; }

        /// <summary>Líneas CAMPO y DelCAMPO del fichero, que no se han aplicado.</summary>
        public int RenombradosBorradosOmitidos { get; set; }

        public bool HuboCambios =>
            TablasCreadas.Count > 0 || CamposAnadidos.Count > 0 || IndicesCreados.Count > 0 ||
            LongitudCeroPermitida.Count > 0 || TamanoAmpliado.Count > 0 || ConvertidosATextoLargo.Count > 0;
    }

    // ---------------------------------------------------------------------
    // Lectura del .dbq
    // ---------------------------------------------------------------------

    public List<Instruccion> LeerInstrucciones(string rutaFichero)
    {
        if (!File.Exists(rutaFichero))
            throw new FileNotFoundException("No se encuentra el fichero de estructura '" + Path.GetFileName(rutaFichero) + "' junto al programa.", rutaFichero);

        // A malformed or unknown line is never an error. Lines too short for their command are
        // skipped, and unrecognised commands fall through the switch without being added.
        var registros = ParsearRegistrosCsv(TextoFicheroDbq.Leer(rutaFichero));
        var lista = new List<Instruccion>();

        foreach (var campos in registros)
        {
            if (campos.Length == 0) continue;

            var cmd = campos[0].Trim();
            switch (cmd)
            {
                case "TABLA":
                    if (campos.Length < 2) continue;
                    lista.Add(new Instruccion("TABLA", campos[1].Trim(), "", 0, 0, ""));
                    break;

                case "AddCAMPO":
                    if (campos.Length < 5) continue;
                    // A number that fails to parse becomes 0. For AddCAMPO the 0 passes to the SQL
                    // builder as is; for ModTamano a 0 makes AmpliarTamanoCampo do nothing.
                    int.TryParse(campos[3].Trim(), out int tipoCodigo);
                    int.TryParse(campos[4].Trim(), out int tamano);
                    lista.Add(new Instruccion("AddCAMPO", campos[1].Trim(), campos[2].Trim(), tipoCodigo, tamano, ""));
                    break;

                case "AddKEY":
                case "AddKEYUnica":
                    // El nombre del índice lo calcula NombreDeIndiceDbq al aplicarlo.
                    if (campos.Length < 4) continue;
                    // All key fields from column 3 onwards are packed into one comma-joined
                    // string. ActualizarEmpresa splits it back with the same separator.
                    lista.Add(new Instruccion(cmd, campos[1].Trim(), campos[2].Trim(), 0, 0,
                        string.Join(",", campos.Skip(3).Select(c => c.Trim()))));
                    break;

                case "ModZeroLength":
                    if (campos.Length < 3) continue;
                    lista.Add(new Instruccion("ModZeroLength", campos[1].Trim(), campos[2].Trim(), 0, 0, ""));
                    break;

                case "ModTamano":
                    if (campos.Length < 4) continue;
                    int.TryParse(campos[3].Trim(), out int nuevoTamano);
                    lista.Add(new Instruccion("ModTamano", campos[1].Trim(), campos[2].Trim(), 0, nuevoTamano, ""));
                    break;

                case "ModATextoLargo":
                    if (campos.Length < 3) continue;
                    lista.Add(new Instruccion("ModATextoLargo", campos[1].Trim(), campos[2].Trim(), 0, 0, ""));
                    break;

                case "CAMPO":
                case "CONSULTA":
                case "DelCAMPO":
                    // No se aplican: se leen sólo para contarlas en el resultado.
                    lista.Add(new Instruccion(cmd, campos.Length > 1 ? campos[1].Trim() : "", "", 0, 0, ""));
                    break;
            }
        }

        return lista;
    }

    // ---------------------------------------------------------------------
    // Aplicar a la empresa
    // ---------------------------------------------------------------------

    /// <summary>Revisa la casilla «Sin stocks» de los artículos de demostración y, si está al revés,
    /// vuelve a ponerla en todos ellos.</summary>
    private static void RepararLaMarcaSinStocksDeLaDemostracion(DbConnection connection, ResultadoActualizacion resultado)
    {
        try
        {
            // Without an Articulos table with Stockable, CodFamilia and Observaciones there is
            // nothing to check, and no warning is added.
            if (!DbEngineHelper.ObtenerNombresTablas(connection).Contains("Articulos", StringComparer.OrdinalIgnoreCase))
                return;

            var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, "Articulos");
            if (!new[] { "Stockable", "CodFamilia", "Observaciones" }
                .All(columnas.ContainsKey)) return;

            // Demo rows are recognised by this exact text in Observaciones. Without wildcards,
            // LIKE matches only that exact text.
            string where = DbEngineHelper.Comillas("Observaciones") + " LIKE " + DbEngineHelper.Placeholder(1);
            string sql = $"SELECT {DbEngineHelper.Comillas("CodFamilia")}, {DbEngineHelper.Comillas("Stockable")} FROM {DbEngineHelper.Comillas("Articulos")} WHERE {where}";
            var filas = new List<(string CodFamilia, bool SinStocks)>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), "DATOS DE DEMOSTRACIÓN generados por el programa. No son de ninguna empresa real.");
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    filas.Add(((reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0)) ?? ""), !reader.IsDBNull(1) && Convert.ToBoolean(reader.GetValue(1))));
            }

            // The decision rests on the rows read. When the check reports the flag is already
            // correct, nothing is written.
            if (!DatosDemostracionEmpresa.LaMarcaSinStocksEstaAlReves(filas)) return; // ya está como va

            // Se marca en los artículos de la familia SER y se desmarca en el resto.
            foreach (bool valor in new[] { true, false })
            {
                using var cmd = connection.CreateCommand();
                string comparador = valor ? "=" : "<>";
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"UPDATE {DbEngineHelper.Comillas("Articulos")} SET {DbEngineHelper.Comillas("Stockable")} = ? " +
                    $"WHERE {DbEngineHelper.Comillas("Observaciones")} LIKE ? " +
                    $"AND {DbEngineHelper.Comillas("CodFamilia")} {comparador} ?");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), valor);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), "DATOS DE DEMOSTRACIÓN generados por el programa. No son de ninguna empresa real.");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), "SER");
                cmd.ExecuteNonQuery();
            }

            // The number reported is the count of demo rows read, not the number of rows the
            // UPDATEs changed.
            resultado.Avisos.Add($"Datos de demostración: corregida la casilla «Sin stocks» de {filas.Count} artículos.");
        }
        catch (Exception ex)
        {
            // Failures here never stop the update; they become warnings only.
            resultado.Avisos.Add("No se ha podido revisar la casilla «Sin stocks» de la demostración: " + DbEngineHelper.ExtraerDetalleError(ex));
        }
    }

    public ResultadoActualizacion ActualizarEmpresa(EmpresaInfo empresa, List<Instruccion> instrucciones)
    {
        // Sets the active engine first, because EsPostgres, Comillas and the SQL builders used
        // below depend on it.
        AppConfig.EstablecerMotorEmpresaActiva(empresa.Motor);
        var resultado = new ResultadoActualizacion { Empresa = empresa.NombreEmpresa };
        using var connection = DbEngineHelper.CrearConexionEmpresa(empresa);
        connection.Open();

        // Table names are compared case-insensitively, as are field groups and index names further
        // down. A .dbq name differing only in case from an existing table counts as the same
        // table.
        var tablasExistentes = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(connection), StringComparer.OrdinalIgnoreCase);

        // Campos añadidos por instrucciones AddCAMPO → se pueden agrupar para CREATE TABLE de tablas nuevas
        var camposPorTabla = instrucciones
            .Where(i => i.Comando == "AddCAMPO")
            .GroupBy(i => i.Tabla, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // 1) Crear las tablas nuevas con TODOS los campos conocidos
        foreach (var instTabla in instrucciones.Where(i => i.Comando == "TABLA"))
        {
            // An existing table is never altered here; its missing fields arrive in step 2.
            if (tablasExistentes.Contains(instTabla.Tabla)) continue;
            try
            {
                var camposDeTabla = camposPorTabla.TryGetValue(instTabla.Tabla, out var campos)
                    ? campos
                    : new List<Instruccion>();
                CrearTablaNueva(connection, instTabla.Tabla, camposDeTabla);
                // Only successfully created tables are added. If creation fails, later
                // instructions for that table are reported as missing or skipped.
                tablasExistentes.Add(instTabla.Tabla);
                resultado.TablasCreadas.Add(instTabla.Tabla);
            }
            catch (Exception ex)
            {
                // Each instruction fails on its own: the error is recorded and the loop continues
                // with the rest.
                resultado.Errores.Add($"Crear tabla '{instTabla.Tabla}': " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        // 2) Añadir campos a las tablas existentes
        foreach (var inst in instrucciones.Where(i => i.Comando == "AddCAMPO"))
        {
            // A missing table for a field is an error. For indexes (step 3) it is skipped
            // silently, and for ModZeroLength it is only reported as not applied.
            if (!tablasExistentes.Contains(inst.Tabla))
            {
                resultado.Errores.Add($"Campo '{inst.Campo}' de la tabla '{inst.Tabla}': la tabla no existe y el fichero no trae ninguna línea \"TABLA\" para crearla.");
                continue;
            }

            try
            {
                // Columns are reread for every instruction so that fields added earlier in this
                // loop are seen.
                var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, inst.Tabla);
                if (columnas.ContainsKey(inst.Campo))
                    continue; // ya existe → no hace nada

                EjecutarAlterTableAddColumn(connection, inst.Tabla, inst.Campo, inst.TipoCodigo, inst.Tamano);
                resultado.CamposAnadidos.Add($"{inst.Tabla}.{inst.Campo}");
            }
            catch (Exception ex)
            {
                resultado.Errores.Add($"Campo '{inst.Tabla}.{inst.Campo}': {DbEngineHelper.ExtraerDetalleError(ex)}");
            }
        }

        // 3) Índices (AddKEY / AddKEYUnica)
        var indicesPlanificados = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var inst in instrucciones.Where(i => i.Comando is "AddKEY" or "AddKEYUnica"))
        {
            bool unico = inst.Comando == "AddKEYUnica";
            if (!tablasExistentes.Contains(inst.Tabla))
                continue;
            var camposClave = inst.CamposClave.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (camposClave.Count == 0)
                continue;

            // Index names already chosen are tracked per table, so two indexes of the same table
            // in one run get different names from NombreDeIndiceDbq.
            if (!indicesPlanificados.TryGetValue(inst.Tabla, out var usados))
            {
                usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                indicesPlanificados[inst.Tabla] = usados;
            }
            string nombreIndice = NombreDeIndiceDbq.Calcular(inst.Tabla, inst.Campo, camposClave, usados);
            // The name is reserved before the attempt, so a failed index still occupies it for
            // later indexes of that table.
            usados.Add(nombreIndice);

            try
            {
                CrearIndice(connection, inst.Tabla, nombreIndice, camposClave, unico);
                resultado.IndicesCreados.Add($"{inst.Tabla} ({string.Join(", ", camposClave)})");
            }
            catch (Exception ex)
            {
                string detalle = DbEngineHelper.ExtraerDetalleError(ex);
                // Three outcomes. An index that already exists is recorded as not applied. A
                // unique index that fails for another reason is only a warning. Any other failure
                // is an error.
                if (unico && !MensajesActualizaEstructura.EsAlgoQueYaExiste(detalle))
                {
                    // Un índice único no se puede crear si la tabla ya tiene filas repetidas en esos campos.
                    // Sólo falla ese índice: el resto se aplica y esa tabla hay que repasarla a mano.
                    resultado.Avisos.Add($"No se ha podido hacer único el índice de '{inst.Tabla}' ({string.Join(", ", camposClave)}). " +
                        "Lo más probable es que esa tabla ya tenga filas repetidas en esos campos, de antes. " +
                        "Todo lo demás se ha aplicado igual; conviene mirarlo. Detalle: " + detalle);
                }
                else if (!MensajesActualizaEstructura.EsAlgoQueYaExiste(detalle))
                {
                    resultado.Errores.Add($"Índice de '{inst.Tabla}' ({string.Join(", ", camposClave)}): {detalle}");
                }
                else
                {
                    resultado.NoAplicaron.Add($"índice de {inst.Tabla} ({string.Join(", ", camposClave)}): ya existía");
                }
            }
        }

        // 4) Permitir cadenas de longitud cero (sólo Access)
        foreach (var inst in instrucciones.Where(i => i.Comando == "ModZeroLength"))
        {
            // A missing table or field is recorded as not applied rather than as an error, unlike
            // in steps 5 and 6.
            if (!tablasExistentes.Contains(inst.Tabla)) { resultado.NoAplicaron.Add($"{inst.Tabla}.{inst.Campo}: la tabla no existe aquí"); continue; }
            try
            {
                var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, inst.Tabla);
                if (!columnas.ContainsKey(inst.Campo)) { resultado.NoAplicaron.Add($"{inst.Tabla}.{inst.Campo}: el campo no existe aquí"); continue; }
                if (PermitirLongitudCero(connection, inst.Tabla, inst.Campo)) resultado.LongitudCeroPermitida.Add($"{inst.Tabla}.{inst.Campo}");
            }
            catch (Exception ex)
            {
                resultado.Errores.Add($"\"Permitir longitud cero\" de '{inst.Tabla}.{inst.Campo}': " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        // 5) Ampliar tamaños de columnas texto (nunca se achica, para no truncar datos)
        foreach (var inst in instrucciones.Where(i => i.Comando == "ModTamano"))
        {
            if (!tablasExistentes.Contains(inst.Tabla))
            {
                resultado.Errores.Add($"Ampliar tamaño de '{inst.Tabla}.{inst.Campo}': la tabla no existe en esta base de datos.");
                continue;
            }

            try
            {
                var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, inst.Tabla);
                if (!columnas.ContainsKey(inst.Campo))
                {
                    resultado.Errores.Add($"Ampliar tamaño de '{inst.Tabla}.{inst.Campo}': el campo no existe en esta base de datos.");
                    continue;
                }
                // A false result (already long enough, long text, not text, or size 0) is not
                // reported at all.
                if (AmpliarTamanoCampo(connection, inst.Tabla, inst.Campo, inst.Tamano))
                    resultado.TamanoAmpliado.Add($"{inst.Tabla}.{inst.Campo} → {inst.Tamano}");
            }
            catch (Exception ex)
            {
                resultado.Errores.Add($"Ampliar tamaño de '{inst.Tabla}.{inst.Campo}': " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        // 6) Convertir a texto largo
        foreach (var inst in instrucciones.Where(i => i.Comando == "ModATextoLargo"))
        {
            if (!tablasExistentes.Contains(inst.Tabla))
            {
                resultado.Errores.Add($"Convertir a Texto Largo '{inst.Tabla}.{inst.Campo}': la tabla no existe en esta base de datos.");
                continue;
            }
            try
            {
                // There is no field-existence check here: a missing field makes
                // ConvertirATextoLargo return false and nothing is reported.
                if (ConvertirATextoLargo(connection, inst.Tabla, inst.Campo))
                    resultado.ConvertidosATextoLargo.Add($"{inst.Tabla}.{inst.Campo}");
            }
            catch (Exception ex)
            {
                resultado.Errores.Add($"Convertir a Texto Largo '{inst.Tabla}.{inst.Campo}': " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        // PostgreSQL: las casillas Sí/No sin valor por defecto se ponen como en Access.
        if (DbEngineHelper.EsPostgres)
            PonerLasCasillasSiNoComoEnAccess(connection, resultado);

        // These commands are counted only, never executed.
        resultado.ConsultasOmitidas = instrucciones.Count(i => i.Comando == "CONSULTA");
        resultado.RenombradosBorradosOmitidos = instrucciones.Count(i => i.Comando is "DelCAMPO" or "CAMPO");

        // ConError is set before the VERI*FACTU and demo steps. Line 363 sets it again because
        // that step can still fail; a demo-repair failure only adds a warning and leaves ConError
        // unchanged.
        resultado.ConError = resultado.Errores.Count > 0;
        // Clears the cached catalog of every database once the structure steps have run, so no
        // reader relies on table shapes cached before these changes.
        CatalogoDeLaBaseDatos.OlvidarTodo(); // la base se acaba de tocar: las huellas guardadas son viejas

        try
        {
            // A warning is added only when the call returns more than zero.
            if (RegistroOficialRepository.MarcarVerifactuEnConexion(connection) > 0)
                resultado.Avisos.Add("VERI*FACTU: la empresa queda marcada para facturar siempre con registro (también desde un puesto con una versión anterior del programa).");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("VERI*FACTU: no se ha podido marcar el modo en Configuracion: " + DbEngineHelper.ExtraerDetalleError(ex));
            resultado.ConError = true;
        }

        // Runs last, after the new fields and indexes exist. It checks for the columns it needs
        // and does nothing if any is missing.
        RepararLaMarcaSinStocksDeLaDemostracion(connection, resultado);
        return resultado;
    }

    // ---------------------------------------------------------------------
    // Operaciones de base de datos
    // ---------------------------------------------------------------------

    private static void CrearTablaNueva(DbConnection connection, string tabla, List<Instruccion> camposConocidos)
    {
        // Una tabla sin ninguna AddCAMPO en el fichero se crea sólo con un campo Id.
        var campos = camposConocidos;
        // The column is built with type code 4 and size 4, exactly as written.
        if (campos.Count == 0)
            campos = [new Instruccion("AddCAMPO", tabla, "Id", 4, 4, "")];

        // All known fields go into a single CREATE TABLE, in the order the AddCAMPO lines appear
        // in the file.
        string sql = SqlDeEstructuraDbq.CrearTabla(tabla, campos.Select(c => (c.Campo, c.TipoCodigo, c.Tamano)), DbEngineHelper.EsPostgres);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void EjecutarAlterTableAddColumn(DbConnection connection, string tabla, string campo, int tipoCodigo, int tamano)
    {
        string sql = SqlDeEstructuraDbq.AnadirColumna(tabla, campo, tipoCodigo, tamano, DbEngineHelper.EsPostgres);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void CrearIndice(DbConnection connection, string tabla, string nombreIndice, List<string> camposClave, bool unico = false)
    {
        string sql = SqlDeEstructuraDbq.CrearIndice(nombreIndice, tabla, camposClave, DbEngineHelper.EsPostgres, unico);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Activa la propiedad nativa Jet OLEDB:Allow Zero Length del campo. Se hace por ADOX
    /// (ADOX.Catalog por ProgID, con late binding) para no añadir dependencias de compilación.
    /// En PostgreSQL no hace nada y devuelve false.
    /// </summary>
    private static bool PermitirLongitudCero(DbConnection connection, string tabla, string campo)
    {
        if (DbEngineHelper.EsPostgres)
            return false;
        // Checked before the ProgID lookup, because ADOX exists only through COM on Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Cambiar \"Permitir longitud cero\" de un campo Access solo está disponible en Windows (usa ADOX, que no existe en Linux).");

        var tipoAdox = Type.GetTypeFromProgID("ADOX.Catalog")
            ?? throw new InvalidOperationException(
                "No se encuentra ADOX (Microsoft ADO Extensions for DDL and Security) en este equipo. " +
                "Instala el \"Microsoft Access Database Engine Redistributable\" (el mismo que ya hace falta para el " +
                "proveedor " + ProveedorAccess.Nombre + ") y vuelve a intentarlo.");

        object catalogo = Activator.CreateInstance(tipoAdox)!;
        try
        {
            dynamic cat = catalogo;
            // ADOX opens its own connection from the connection string; it does not use the open
            // DbConnection.
            cat.ActiveConnection = connection.ConnectionString;
            dynamic columna = cat.Tables[tabla].Columns[campo];
            columna.Properties["Jet OLEDB:Allow Zero Length"].Value = true;
            return true;
        }
        finally
        {
            // Releases the COM catalog even when the table, column or property lookup throws.
            if (catalogo != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(catalogo);
        }
    }

    /// <summary>Amplía el tamaño de una columna de texto si es más pequeña que el nuevo tamaño. Devuelve true si amplió.</summary>
    private static bool AmpliarTamanoCampo(DbConnection connection, string tabla, string campo, int nuevoTamano)
    {
        // Size 0 comes from a missing or unparsable number in the file; it never triggers a
        // change.
        if (nuevoTamano <= 0) return false;

        var columnas = DbEngineHelper.ObtenerColumnasConTipo(connection, tabla);
        if (!columnas.TryGetValue(campo, out var info)) return false;
        if (!info.EsTexto) return false;
        // A MaxLength of 0 or less marks a text field with no length limit.
        if (info.MaxLength <= 0) return false; // ya es texto largo, no hay nada que ampliar
        // Only widening is allowed. For example, MaxLength 50 with nuevoTamano 100 widens the
        // field to 100, while MaxLength 100 with nuevoTamano 50 leaves it untouched, so no data is
        // truncated.
        if (info.MaxLength >= nuevoTamano) return false;

        DbEngineHelper.AsegurarLongitudCampoTexto(connection, tabla, campo, nuevoTamano);
        return true;
    }

    /// <summary>
    /// Convierte en texto largo un campo que hoy es de texto corto. Si ya es texto largo, o no es
    /// de texto, no hace nada. Devuelve true si lo convirtió.
    /// </summary>
    private static bool ConvertirATextoLargo(DbConnection connection, string tabla, string campo)
    {
        var columnas = DbEngineHelper.ObtenerColumnasConTipo(connection, tabla);
        if (!columnas.TryGetValue(campo, out var info)) return false;
        if (!info.EsTexto) return false;          // numérico/fecha/otro: no tocar
        if (info.MaxLength <= 0) return false;     // ya es texto largo (MEMO/varchar(max)/text)

        string tipo = DbEngineHelper.EsPostgres ? "text" : "LONGTEXT";
        string sql = DbEngineHelper.EsPostgres
            ? $"ALTER TABLE {DbEngineHelper.Comillas(tabla)} ALTER COLUMN {DbEngineHelper.Comillas(campo)} TYPE {tipo}"
            : $"ALTER TABLE {DbEngineHelper.Comillas(tabla)} ALTER COLUMN {DbEngineHelper.Comillas(campo)} {tipo}";
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        // Forgets the cached shape of this table so later reads pick up its new type.
        CatalogoDeLaBaseDatos.Olvidar(connection.ConnectionString, tabla); // acaba de cambiar de tipo
        return true;
    }

    // --- Casillas Sí/No como en Access (PostgreSQL) ---

    private static void PonerLasCasillasSiNoComoEnAccess(DbConnection connection, ResultadoActualizacion resultado)
    {
        // Columnas booleanas sin valor por defecto de las tablas del esquema actual, agrupadas por tabla.
        var casillasPorTabla = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        try
        {
            using var cmd = connection.CreateCommand();
            // Covers only base tables in the current schema, so views are excluded. Boolean
            // columns that already have a default are left alone.
            cmd.CommandText = "SELECT c.table_name, c.column_name FROM information_schema.columns c " +
                              "JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name " +
                              "WHERE c.table_schema = current_schema() AND t.table_type = 'BASE TABLE' " +
                              "AND c.data_type = 'boolean' AND c.column_default IS NULL ORDER BY c.table_name, c.ordinal_position";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string tabla = reader.GetString(0);
                if (!casillasPorTabla.TryGetValue(tabla, out var columnas)) casillasPorTabla[tabla] = columnas = [];
                columnas.Add(reader.GetString(1));
            }
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("Casillas Sí/No (PostgreSQL): no se ha podido leer el catálogo: " + DbEngineHelper.ExtraerDetalleError(ex));
            return;
        }

        int casillas = 0;
        foreach (var tablaConCasillas in casillasPorTabla)
        {
            try
            {
                // All statements for one table run in sequence. If one throws, the statements
                // already run for that table stay applied, and its columns are not added to the
                // count.
                foreach (string sql in SqlDeEstructuraDbq.SiNoComoEnAccess(tablaConCasillas.Key, tablaConCasillas.Value))
                {
                    using var cmd = connection.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                // Counts only the columns of tables whose statements all succeeded.
                casillas += tablaConCasillas.Value.Count;
            }
            catch (Exception ex)
            {
                resultado.Errores.Add($"Casillas Sí/No de '{tablaConCasillas.Key}' (PostgreSQL): " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }
        if (casillas > 0)
            resultado.Avisos.Add($"PostgreSQL: {casillas} casilla(s) Sí/No de {casillasPorTabla.Count} tabla(s) puestas como en Access («No» por defecto y ninguna vacía).");
    }

    // ---------------------------------------------------------------------
    // Parser del fichero .dbq (campos separados por ',', registros por salto de línea)
    // ---------------------------------------------------------------------

    internal static List<string[]> ParsearRegistrosCsv(string contenido)
    {
        var registros = new List<string[]>();
        var actual = new List<string>();
        int i = 0;
        int n = contenido.Length;

        while (i < n)
        {
            var sb = new StringBuilder();

            while (i < n && (contenido[i] == ' ' || contenido[i] == '\t')) i++;

            if (i < n && contenido[i] == '"')
            {
                i++;
                while (i < n)
                {
                    if (contenido[i] == '"')
                    {
                        if (i + 1 < n && contenido[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(contenido[i]);
                    i++;
                }
                while (i < n && contenido[i] != ',' && contenido[i] != '\n' && contenido[i] != '\r') i++;
            }
            else
            {
                while (i < n && contenido[i] != ',' && contenido[i] != '\n' && contenido[i] != '\r')
                {
                    sb.Append(contenido[i]);
                    i++;
                }
            }

            // Trimming here also removes spaces that sit inside quotes at the start or end of a
            // field.
            actual.Add(sb.ToString().Trim());

            // A comma keeps the same record open, so the next field is appended to it. This is why
            // a trailing comma yields a final empty field.
            if (i < n && contenido[i] == ',') { i++; continue; }

            while (i < n && (contenido[i] == '\r' || contenido[i] == '\n')) i++;
            // Records whose fields are all empty (for example a line holding only ",,") are
            // discarded. LeerInstrucciones therefore never sees a record of length zero.
            if (actual.Any(c => c.Length > 0)) registros.Add(actual.ToArray());
            actual = new List<string>();
        }

        // Adds the last record when the file does not end with a line break.
        if (actual.Any(c => c.Length > 0)) registros.Add(actual.ToArray());
        return registros;
    }
}
