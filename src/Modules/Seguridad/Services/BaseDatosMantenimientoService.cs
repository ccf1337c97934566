using System.Data.OleDb;
using System.Text.RegularExpressions;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using Npgsql;

namespace SolvaDor.Modules.Seguridad.Services;

public class BaseDatosMantenimientoService
{
    /// <summary>
    /// Archivos .dbq con la estructura de la base de datos, que se aplican en este orden al crear
    /// una empresa o al repasar la estructura de una que ya existe. Se buscan en la carpeta del programa.
    /// </summary>
    public static readonly string[] FicherosDeEstructura = { "EstructuraInicial.dbq", "Actualiza.dbq" };

    /// <summary>
    /// Suelta las conexiones que el programa tiene abiertas (la agrupación de conexiones de OLE DB
    /// y los pools de Npgsql), para que el fichero Access no quede bloqueado y se pueda compactar.
    /// OLE DB solo existe en Windows: fuera de él no hay agrupación de Access que soltar.
    /// </summary>
    public void Desconectar()
    {
        if (OperatingSystem.IsWindows()) OleDbConnection.ReleaseObjectPool();
        NpgsqlConnection.ClearAllPools();
    }

    /// <summary>
    /// COMPACTAR y REPARAR.
    ///
    /// <para>Con PostgreSQL: VACUUM y REINDEX del esquema público.</para>
    ///
    /// <para>Con Access: se sueltan las conexiones, se compacta a un fichero aparte con JRO.JetEngine
    /// y se cambia uno por el otro. Si falla por la mitad no hay nada roto: queda el fichero viejo entero.</para>
    /// </summary>
    public string CompactarReparar(EmpresaInfo empresa)
    {
        // Any engine that is not Postgres is treated as Access, including a default or unset
        // Motor.
        if (empresa.Motor != MotorBaseDatos.Postgres)
            return CompactarRepararAccess(empresa);

        return CompactarRepararPostgres(empresa);
    }

    /// <summary>
    /// Access: compactar a otro fichero con JRO y cambiarlo por el que estaba.
    /// Solo en Windows — JRO es COM puro.
    /// </summary>
    private string CompactarRepararAccess(EmpresaInfo empresa)
    {
        // Checked before looking for the file, so on other platforms the user gets the platform
        // message rather than a missing-file one.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "Compactar/Reparar una base de datos Access solo está disponible en Windows "
                + "(usa JRO, el motor de compactado de Access, que no existe en Linux).");

        string rutaAccess = Path.Combine(empresa.PathFicheros, "DorneMex.accdb");
        if (!File.Exists(rutaAccess))
        {
            // Si la base de datos aún tiene el nombre antiguo, se le dice al usuario en lugar de
            // un FileNotFoundException a secas.
            string antiguo = Path.Combine(empresa.PathFicheros, "ixtanex.accdb");
            // The old file name is only used to give a clearer message; it is never renamed or
            // opened here.
            if (File.Exists(antiguo))
                throw new FileNotFoundException(
                    $"Esta empresa todavía tiene la base de datos con el nombre antiguo ({"ixtanex.accdb"}). "
                    + $"Renómbrala a {"DorneMex.accdb"} en la carpeta {empresa.PathFicheros} y vuelve a intentarlo.",
                    antiguo);
            throw new FileNotFoundException("No se encuentra la base de datos Access de esta empresa.", rutaAccess);
        }

        // Pooled OLE DB and Npgsql connections are released first; an open pooled handle keeps the
        // .accdb locked and both CompactDatabase and the later File.Move would fail.
        Desconectar();

        // JRO refuses to write onto an existing file, so a leftover temporary from an earlier
        // interrupted run is deleted before compacting.
        string rutaTemporal = rutaAccess + ".compactando.tmp";
        if (File.Exists(rutaTemporal))
            File.Delete(rutaTemporal);

        // Cadenas de conexión de origen y destino del compactado.
        ProveedorAccess.ComprobarQueHayUno();
        string cadenaOrigen   = ProveedorAccess.CadenaConexionSimple(rutaAccess);
        string cadenaDestino  = ProveedorAccess.CadenaConexionSimple(rutaTemporal);

        // JRO is reached by ProgID and late binding, so the program has no compile-time dependency
        // on it; a null type means the component is not registered on this machine.
        Type? tipoJro = Type.GetTypeFromProgID("JRO.JetEngine");
        if (tipoJro == null)
            throw new InvalidOperationException(
                "No se encuentra JRO (Jet and Replication Objects) en este equipo. "
                + "Instala el \"Microsoft Access Database Engine Redistributable\" (el mismo que ya hace falta para el proveedor "
                + ProveedorAccess.Nombre + ") y vuelve a intentarlo.");

        // InvokeMember with InvokeMethod calls the COM method by name; the arguments are the
        // source and destination connection strings, in that order.
        object? jro = Activator.CreateInstance(tipoJro);
        try
        {
            // CompactDatabase(fuente, destino): escribe un fichero nuevo compactado y reparado;
            // el fichero de origen no se toca hasta que el compactado ha ido bien.
            tipoJro.InvokeMember("CompactDatabase",
                System.Reflection.BindingFlags.InvokeMethod,
                null, jro, new object[] { cadenaOrigen, cadenaDestino });
        }
        finally
        {
            // The COM object is released even when CompactDatabase throws, so the engine does not
            // keep either file open after a failure.
            if (jro != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(jro);
        }

        // El fichero de antes de compactar se deja guardado junto al nuevo, no se borra.
        string backup = rutaAccess + $".antes_de_compactar_{DateTime.Now:yyyyMMdd_HHmmss}.bak";
        // The old file is renamed aside before the compacted one takes its name; if the second
        // move fails, the database exists only under the backup name and must be renamed back by
        // hand.
        File.Move(rutaAccess, backup);
        File.Move(rutaTemporal, rutaAccess);

        return "Base de datos compactada y reparada correctamente.\n\n"
            + "Por seguridad, la copia de antes de compactar se ha guardado junto a la base de datos como:\n"
            + Path.GetFileName(backup);
    }

    /// <summary>
    /// PostgreSQL: VACUUM para recuperar espacio y actualizar estadísticas, y REINDEX para
    /// reconstruir los índices.
    /// </summary>
    private string CompactarRepararPostgres(EmpresaInfo empresa)
    {
        // Without a database name the connection string would point at the server default, so the
        // work stops here instead.
        if (string.IsNullOrWhiteSpace(empresa.BaseDatosPostgres))
            throw new InvalidOperationException("Esta empresa no tiene configurado el nombre de su base de datos PostgreSQL.");

        string cadena = DbEngineHelper.CalcularCadenaConexionPostgres(
            AppConfig.Postgres.Host, AppConfig.Postgres.Puerto, AppConfig.Postgres.Usuario,
            AppConfig.Postgres.ObtenerContrasenaEnClaro(), empresa.BaseDatosPostgres);

        using var conexion = new NpgsqlConnection(cadena);
        conexion.Open();

        using var vacuum = conexion.CreateCommand();
        // VACUUM cannot run inside a transaction block, so each statement is its own command on a
        // connection with no transaction open.
        vacuum.CommandText = "VACUUM (ANALYZE);";
        vacuum.ExecuteNonQuery();

        using var reindex = conexion.CreateCommand();
        // REINDEX SCHEMA only touches the public schema; tables in other schemas keep their
        // indexes as they are.
        reindex.CommandText = "REINDEX SCHEMA public;";
        reindex.ExecuteNonQuery();

        return "VACUUM (recupera espacio) y REINDEX (reconstruye índices) del esquema \"public\" ejecutados correctamente.";
    }

    /// <summary>
    /// Entra en una empresa que ya existe: busca su base de datos en la carpeta que se le ha dado.
    /// No crea ninguna base de datos.
    /// </summary>
    public string ConectarAccess(string carpeta)
    {
        // BuscarAccessExistente creates the folder when it does not exist, so even a failed
        // connect leaves an empty folder behind.
        string? existente = BuscarAccessExistente(carpeta, out string normalizada);
        if (existente == null)
        {
            throw new InvalidOperationException(
                $"En esa carpeta no hay ninguna base de datos del programa ({normalizada}).\n\n" +
                "Busco un fichero llamado DorneMex.accdb y no está.\n\n" +
                "Comprueba que la ruta es la correcta (y que la unidad de red está conectada). " +
                "Si lo que quieres es empezar una empresa desde cero, usa el botón \"Nueva empresa\".");
        }

        return $"Conectada a la base de datos de esa carpeta ({Path.GetFileName(existente)}).";
    }

    /// <summary>
    /// Crea una base de datos nueva y VACÍA en esa carpeta y la deja con su estructura.
    /// Si en la carpeta ya hay una base de datos del programa, no crea nada.
    /// </summary>
    public string CrearAccess(string carpeta, Action<string>? avisar = null)
    {
        // The existing-database check comes before the platform check, so on Linux a folder that
        // already holds a database still gets the "already exists" message.
        string? existente = BuscarAccessExistente(carpeta, out string normalizada);
        if (existente != null)
        {
            throw new InvalidOperationException(
                $"En esa carpeta YA hay una base de datos del programa ({Path.GetFileName(existente)}).\n\n" +
                "No se crea nada encima: si es la empresa que buscas, usa el botón \"Conectar empresa\". " +
                "Si de verdad quieres una empresa nueva, elige una carpeta vacía.");
        }

        // Crear una base de datos Access nueva necesita ADOX, que solo existe en Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "Crear una base de datos Access nueva solo está disponible en Windows (usa ADOX, que no existe en Linux). "
                + "Si la empresa ya existe en otro puesto, copia su carpeta completa (con el .accdb dentro) a esta carpeta y usa \"Conectar empresa\".");

        string pathAccess = Path.Combine(normalizada, "DorneMex.accdb");

        Type? tipoAdox = Type.GetTypeFromProgID("ADOX.Catalog");
        if (tipoAdox == null)
            throw new InvalidOperationException(
                "No se encuentra ADOX (Microsoft ADO Extensions for DDL and Security) en este equipo. "
                + "Instala el \"Microsoft Access Database Engine Redistributable\" (el mismo que ya hace falta para el proveedor "
                + ProveedorAccess.Nombre + ") y vuelve a intentarlo.");

        object? adox = Activator.CreateInstance(tipoAdox);
        try
        {
            // ADOX Catalog.Create makes the .accdb file from the provider connection string; it
            // fails if the file is already there, which the earlier check rules out.
            string cadenaAdox = ProveedorAccess.CadenaConexionSimple(pathAccess);
            tipoAdox.InvokeMember("Create",
                System.Reflection.BindingFlags.InvokeMethod,
                null, adox, new object[] { cadenaAdox });
        }
        finally
        {
            if (adox != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(adox);
        }

        // The folder name becomes the company name; trailing separators are trimmed first so that
        // Path.GetFileName does not return an empty string for "C:\Empresas\Nueva\".
        string opcional = AplicarEstructuraInicial(avisar, new EmpresaInfo
        {
            NombreEmpresa = Path.GetFileName(normalizada.TrimEnd(Path.DirectorySeparatorChar)),
            PathFicheros = normalizada
        });

        // Runs after the structure so that a failure here only adds a line to the summary and
        // never undoes the database.
        string carpetaImpresos = CopiarImpresosALaEmpresa(normalizada, avisar);

        return $"Creada una base de datos nueva y vacía en {pathAccess}.\n{opcional}\n{carpetaImpresos}";
    }

    /// <summary>
    /// Crea dentro de la carpeta de la empresa la carpeta WELBEVIO_Listados para su logo y sus impresos
    /// propios, con un LEEME.txt que explica para qué sirve.
    ///
    /// No es imprescindible: si falla, la empresa se crea igualmente y se devuelve el aviso.
    /// </summary>
    internal static string CopiarImpresosALaEmpresa(string carpetaEmpresa, Action<string>? avisar = null)
    {
        try
        {
            string destino = Path.Combine(carpetaEmpresa.Trim(), "WELBEVIO_Listados");
            Directory.CreateDirectory(destino);
            EscribirLeemeDeImpresosDeLaEmpresa(destino);
            return "Creada la carpeta " + destino
                + " para el logo y los impresos propios de esta empresa (lo explica el fichero LEEME.txt de esa carpeta).";
        }
        catch (Exception ex)
        {
            return "No se ha podido crear la carpeta de impresos de la empresa (" + ex.Message
                + "). La empresa funcionará igual, con los impresos del programa.";
        }
    }

    /// <summary>
    /// Un LEEME.txt dentro de la carpeta, para que quien la vea sepa para qué sirve.
    /// </summary>
    private static void EscribirLeemeDeImpresosDeLaEmpresa(string carpetaDestino)
    {
        string ruta = Path.Combine(carpetaDestino, "LEEME.txt");

        string contenido =
            "IMPRESOS DE ESTA EMPRESA (WELBEVIO_Listados)\r\n" +
            "=======================================\r\n" +
            "\r\n" +
            "Para que sirve esta carpeta:\r\n" +
            "\r\n" +
            "  - El LOGO de la empresa (Anagrama.png). Se pone desde Tablas -> Empresas.\r\n" +
            "  - Impresos y listados PROPIOS de esta empresa, con un nombre de fichero que el\r\n" +
            "    programa no traiga.\r\n" +
            "\r\n" +
            "COMO BUSCA EL PROGRAMA UN IMPRESO:\r\n" +
            "  1) WELBEVIO_Listados junto al programa\r\n" +
            "  2) Listados     junto al programa\r\n" +
            "  3) esta carpeta y la carpeta 'listados' de la empresa\r\n" +
            "\r\n" +
            "Gana el primero que tenga el fichero. O sea: si aqui hay un fichero con el MISMO\r\n" +
            "nombre que uno del programa, se usa el del programa, que es el que se mantiene al dia\r\n" +
            "y recibe los arreglos. El menu de listados (Znodelistmn.txt) tambien es siempre el\r\n" +
            "del programa.\r\n" +
            "\r\n" +
            "Si quieres retocar un impreso del programa para esta empresa, guarda tu version aqui\r\n" +
            "con OTRO nombre (por ejemplo FacturaMiEmpresa.txt) y eligela en Tablas -> Secciones.\r\n";

        File.WriteAllText(ruta, contenido, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Mira si en esa carpeta ya hay una base de datos del programa.
    /// Devuelve su ruta (Access) si la hay, o null si la carpeta no la tiene todavía
    /// (creándola si no existe).
    /// </summary>
    private static string? BuscarAccessExistente(string carpeta, out string normalizada)
    {
        if (string.IsNullOrWhiteSpace(carpeta))
            throw new InvalidOperationException("Indica la carpeta donde está (o donde se va a crear) la base de datos de la empresa.");

        // Only surrounding whitespace is removed; the path is not made absolute, so a relative
        // path resolves against the current directory.
        normalizada = carpeta.Trim();
        if (!Directory.Exists(normalizada))
        {
            // A folder that did not exist cannot hold a database, so null is returned without
            // looking for the file.
            Directory.CreateDirectory(normalizada);
            return null;
        }

        string path = Path.Combine(normalizada, "DorneMex.accdb");
        if (!File.Exists(path))
            return null;

        return path;
    }

    /// <summary>
    /// Entra en una empresa que ya existe en el servidor PostgreSQL.
    /// Mira en «pg_database» si la base de datos está ahí; no crea nada.
    /// </summary>
    public string ConectarPostgres(string nombreBaseDatos, string carpeta)
    {
        // The name is validated before any server round trip; everything after this uses the
        // trimmed name.
        string nombreLimpio = ValidarNombrePostgres(nombreBaseDatos);
        PrepararCarpetaDeLaEmpresa(carpeta);

        // Comprobar que la base de datos existe, antes de nada.
        if (!ExisteBaseDatosPostgres(nombreLimpio))
        {
            throw new InvalidOperationException(
                $"En el servidor PostgreSQL no hay ninguna base de datos que se llame \"{nombreLimpio}\".\n\n" +
                "Comprueba el nombre (distingue mayúsculas de minúsculas) y que estás apuntando al servidor correcto. " +
                "Si lo que quieres es empezar una empresa desde cero, usa el botón \"Nueva empresa\".");
        }

        return $"Conectada a la base de datos PostgreSQL \"{nombreLimpio}\".";
    }

    /// <summary>
    /// Crea una base de datos NUEVA y vacía en el servidor PostgreSQL y la deja con su estructura.
    /// Antes del <c>CREATE DATABASE</c> comprueba que la base de datos NO existe.
    /// </summary>
    public string CrearPostgres(string nombreBaseDatos, string carpeta, Action<string>? avisar = null)
    {
        string nombreLimpio = ValidarNombrePostgres(nombreBaseDatos);
        PrepararCarpetaDeLaEmpresa(carpeta);

        // Freno: si ya existe, no se crea nada encima.
        if (ExisteBaseDatosPostgres(nombreLimpio))
        {
            throw new InvalidOperationException(
                $"En el servidor PostgreSQL YA hay una base de datos que se llama \"{nombreLimpio}\".\n\n" +
                "No se crea nada encima: si es la empresa que buscas, usa el botón \"Conectar empresa\". " +
                "Si de verdad quieres una empresa nueva, elige otro nombre.");
        }

        using (var conexionMantenimiento = AbrirConexionDeMantenimientoPostgres())
        using (var comando = conexionMantenimiento.CreateCommand())
        {
            // The name is put into the SQL as a quoted identifier because CREATE DATABASE takes no
            // parameters; ValidarNombrePostgres has already limited it to letters, digits and
            // underscores, so it cannot break the quoting. Quoting also keeps capital letters, so
            // "Empresa1" and "empresa1" are different databases.
            comando.CommandText = $"CREATE DATABASE \"{nombreLimpio}\"";
            comando.ExecuteNonQuery();
        }

        // PathFicheros is the untrimmed folder as typed, while PrepararCarpetaDeLaEmpresa created
        // the trimmed one.
        string opcional = AplicarEstructuraInicial(avisar, new EmpresaInfo
        {
            NombreEmpresa = nombreLimpio,
            BaseDatosPostgres = nombreLimpio,
            PathFicheros = carpeta,
            Motor = MotorBaseDatos.Postgres
        });

        string carpetaImpresos = CopiarImpresosALaEmpresa(carpeta, avisar);

        return $"Creada la base de datos PostgreSQL \"{nombreLimpio}\", vacía.\n{opcional}\n{carpetaImpresos}";
    }

    /// <summary>
    /// Solo letras, números y guiones bajos: el nombre acaba metido dentro de un <c>CREATE DATABASE</c>.
    /// </summary>
    private static string ValidarNombrePostgres(string nombreBaseDatos)
    {
        if (string.IsNullOrWhiteSpace(nombreBaseDatos))
            throw new InvalidOperationException("Indica el nombre de la base de datos PostgreSQL de la empresa.");

        string limpio = nombreBaseDatos.Trim();
        // Anchored at both ends so that the whole name must match; any accented letter, space,
        // quote or hyphen is rejected. Example: "empresa_2" passes, "empresa-2" does not.
        if (!Regex.IsMatch(limpio, @"^[A-Za-z0-9_]+$"))
            throw new InvalidOperationException(
                "El nombre de la base de datos solo puede tener letras, números y guion bajo (_), sin espacios ni acentos.");

        return limpio;
    }

    /// <summary>
    /// Exige la carpeta de la empresa y la crea si no existe.
    /// </summary>
    private static void PrepararCarpetaDeLaEmpresa(string? carpeta)
    {
        if (string.IsNullOrWhiteSpace(carpeta))
            throw new InvalidOperationException("Indica la carpeta de la empresa (para sus listados y demás ficheros).");

        // CreateDirectory also creates any missing parent folders.
        if (!Directory.Exists(carpeta.Trim()))
            Directory.CreateDirectory(carpeta.Trim());
    }

    /// <summary>
    /// Abre una conexión AL SERVIDOR, contra la base de datos de mantenimiento ("postgres").
    /// </summary>
    private static NpgsqlConnection AbrirConexionDeMantenimientoPostgres()
    {
        var cadena = DbEngineHelper.CalcularCadenaConexionPostgres(
            AppConfig.Postgres.Host,
            AppConfig.Postgres.Puerto,
            AppConfig.Postgres.Usuario,
            AppConfig.Postgres.ObtenerContrasenaEnClaro(),
            "postgres");

        // The caller owns the open connection and must dispose it.
        var conexion = new NpgsqlConnection(cadena);
        conexion.Open();
        return conexion;
    }

    /// <summary>
    /// Busca la base de datos en el catálogo <c>pg_database</c> del servidor.
    /// </summary>
    private static bool ExisteBaseDatosPostgres(string nombre)
    {
        using var conexion = AbrirConexionDeMantenimientoPostgres();
        using var comando = conexion.CreateCommand();
        // The name goes in as a parameter, and datname is compared exactly, with case.
        comando.CommandText = "SELECT 1 FROM pg_database WHERE datname = @nombre";
        DbEngineHelper.AgregarParametro(comando, "nombre", nombre);
        // ExecuteScalar returns null when there are no rows, so any returned value means the
        // database exists.
        return comando.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Recién creada la empresa (sea de Access o de PostgreSQL), aplica la estructura de los ficheros
    /// de <see cref="FicherosDeEstructura"/>, rellena los datos iniciales y marca VERI*FACTU.
    /// Los errores no cortan el proceso: se devuelven como aviso al final.
    /// </summary>
    private static string AplicarEstructuraInicial(Action<string>? avisar, EmpresaInfo empresaNueva)
    {
        ProgresoDeSembrado.Fase(avisar, "Creando las tablas de la empresa");

        var avisos = new List<string>();
        int tablas = 0, campos = 0;
        var errores = new List<string>();
        var otrosAvisos = new List<string>();
        // The files are applied in array order, and a failure in one file does not stop the next;
        // its message is collected in errores.
        foreach (string nombre in FicherosDeEstructura)
        {
            try
            {
                // The .dbq files are looked up in the program folder, not in the current
                // directory.
                string ruta = Path.Combine(AppContext.BaseDirectory, nombre);
                // A new service is created for each file, so nothing carries over from one file to
                // the next.
                var servicio = new DbEstructuraUpdateService();
                var instrucciones = servicio.LeerInstrucciones(ruta);
                var resultado = servicio.ActualizarEmpresa(empresaNueva, instrucciones);
                tablas += resultado.TablasCreadas.Count;
                campos += resultado.CamposAnadidos.Count;
                foreach (string e in resultado.Errores)  errores.Add(nombre + ": " + e);
                foreach (string a in resultado.Avisos)   otrosAvisos.Add(nombre + ": " + a);
            }
            catch (Exception ex)
            {
                errores.Add(nombre + ": " + ex.Message);
            }
        }
        avisos.Add($"Estructura aplicada: {tablas} tabla(s), {campos} campo(s).");

        ProgresoDeSembrado.Fase(avisar, "Rellenando países, provincias, IVAs, formas de pago, monedas y plan de cuentas");
        // Seeding runs even when the structure had errors; SembrarDatosIniciales never throws, it
        // returns its own warning text.
        avisos.Add(SembrarDatosIniciales(empresaNueva));

        // Y las marcas de VERI*FACTU en la base de datos nueva.
        try
        {
            // A separate connection is opened only for the VERI*FACTU marks, and it is disposed
            // when the try block ends.
            using var conexionVerifactu = DbEngineHelper.CrearConexionEmpresa(empresaNueva);
            conexionVerifactu.Open();
            RegistroOficialRepository.MarcarVerifactuEnConexion(conexionVerifactu);
        }
        catch (Exception exV)
        {
            errores.Add("VERI*FACTU: " + DbEngineHelper.ExtraerDetalleError(exV));
        }

        // The per-file warnings go after the summaries, and the error block goes last so it is the
        // final thing the user reads.
        avisos.AddRange(otrosAvisos);

        if (errores.Count > 0)
            avisos.Add("Aviso: al aplicar la estructura hubo algún error. La empresa está creada y los datos iniciales se han " +
                       "rellenado igualmente; si falta algo, usa \"Rellenar datos iniciales\" en Administrar base de datos:\n" +
                       string.Join("\n", errores));

        return string.Join("\n", avisos);
    }

    /// <summary>
    /// Mete los datos iniciales (países, provincias, IVAs, formas de pago, monedas, plan de cuentas...)
    /// y devuelve el resumen. Si falla, devuelve el aviso en lugar de lanzar.
    /// </summary>
    private static string SembrarDatosIniciales(EmpresaInfo empresaNueva)
    {
        try
        {
            var resultado = new SembradoDatosInicialesService()
                .Sembrar(empresaNueva, DateTime.Today.Year);

            var partes = new List<string>
            {
                "Datos iniciales: " + resultado.Resumen()
            };
            partes.AddRange(resultado.Avisos);
            if (resultado.ConError)
                partes.Add("No se ha podido rellenar todo: " + string.Join(" / ", resultado.Errores));
            return string.Join("\n", partes);
        }
        catch (Exception ex)
        {
            return "Aviso: la base de datos se ha creado bien, pero no se han podido rellenar los datos iniciales " +
                   "(países, IVAs, formas de pago...): " + ex.Message + ". Se pueden meter a mano desde Tablas.";
        }
    }

    /// <summary>
    /// Repasa la estructura de una empresa (crea lo que falte) y le mete los datos iniciales.
    /// </summary>
    public string RellenarDatosIniciales(EmpresaInfo empresa, Action<string>? avisar = null)
    {
        ArgumentNullException.ThrowIfNull(empresa);

        ProgresoDeSembrado.Fase(avisar, "Repasando la estructura de la base de datos");

        var avisos = new List<string>();
        int tablas = 0, campos = 0;
        var errores = new List<string>();
        var otrosAvisos = new List<string>();

        foreach (string nombre in FicherosDeEstructura)
        {
            try
            {
                string ruta = Path.Combine(AppContext.BaseDirectory, nombre);
                var servicio = new DbEstructuraUpdateService();
                var instrucciones = servicio.LeerInstrucciones(ruta);
                var resultado = servicio.ActualizarEmpresa(empresa, instrucciones);

                tablas += resultado.TablasCreadas.Count;
                campos += resultado.CamposAnadidos.Count;
                foreach (string e in resultado.Errores) errores.Add(nombre + ": " + e);
                foreach (string a in resultado.Avisos)  otrosAvisos.Add(nombre + ": " + a);
            }
            catch (Exception ex)
            {
                errores.Add(nombre + ": " + ex.Message);
            }
        }

        // The counts only say what was missing; a run that creates nothing reports the structure
        // as complete even if some files had errors, which are listed below.
        avisos.Add(tablas == 0 && campos == 0
            ? "Estructura: ya estaba completa, no ha hecho falta crear nada."
            : $"Estructura completada: {tablas} tabla(s) y {campos} campo(s) que faltaban.");

        ProgresoDeSembrado.Fase(avisar, "Rellenando países, provincias, IVAs, formas de pago, monedas y plan de cuentas");
        avisos.Add(SembrarDatosIniciales(empresa));

        avisos.AddRange(otrosAvisos);

        if (errores.Count > 0)
            avisos.Add("Aviso: al repasar la estructura hubo algún error (lo de arriba sí se ha hecho):\n" +
                       string.Join("\n", errores));

        return string.Join("\n", avisos);
    }

    /// <summary>
    /// Una empresa de DEMOSTRACIÓN completa: estructura y datos iniciales, clientes, proveedores y
    /// catálogo, documentos con cartera y contabilidad, CRM, analítica y conciliación bancaria.
    /// Cada fase que falla deja su aviso y no impide las siguientes.
    /// </summary>
    public string MeterDatosDeDemostracion(EmpresaInfo empresa, Action<string>? avisar = null)
    {
        ArgumentNullException.ThrowIfNull(empresa);

        ProgresoDeSembrado.Fase(avisar, "Estructura y datos de partida");
        // The demo always starts by checking the structure and seeding the initial data, because
        // the phases that follow need those tables and master data.
        var avisos = new List<string> { RellenarDatosIniciales(empresa, avisar) };

        ProgresoDeSembrado.Fase(avisar, "Clientes, proveedores y catálogo");
        try
        {
            // Each phase is in its own try block, so one that throws does not stop the phases
            // after it.
            var resultado = new SembradoDemostracionService().Sembrar(empresa, avisar);
            avisos.Add(resultado.Resumen());
        }
        catch (Exception ex)
        {
            avisos.Add("No se han podido meter los datos de demostración: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        // Los documentos van después de los catálogos: sin clientes ni productos no hay documentos que escribir.
        ProgresoDeSembrado.Fase(avisar, "Documentos de cuatro años, cartera y contabilidad");
        try
        {
            // All dated phases get DateTime.Today, so the generated dates move with the day the
            // demo is loaded.
            var sembradoDocumentos = new SembradoDocumentosDemostracionService()
                .Sembrar(empresa, DateTime.Today, avisar);
            avisos.Add(sembradoDocumentos.Resumen());
        }
        catch (Exception ex)
        {
            avisos.Add("No se han podido meter los documentos de demostración: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        ProgresoDeSembrado.Fase(avisar, "El CRM: oportunidades y actividades");
        try
        {
            var sembradoCrm = new SembradoCrmDemostracionService()
                .Sembrar(empresa, DateTime.Today, avisar);
            avisos.Add(sembradoCrm.Resumen());
        }
        catch (Exception ex)
        {
            avisos.Add("No se ha podido meter el CRM de demostración: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        ProgresoDeSembrado.Fase(avisar, "La analítica: centros, repartos y presupuestos");
        try
        {
            var sembradoAnalitica = new SembradoAnaliticaDemostracionService()
                .Sembrar(empresa, DateTime.Today, avisar);
            avisos.Add(sembradoAnalitica.Resumen());
        }
        catch (Exception ex)
        {
            avisos.Add("No se ha podido meter la analítica de demostración: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        ProgresoDeSembrado.Fase(avisar, "La conciliación bancaria: cuentas, reglas y extractos");
        try
        {
            var sembradoConciliacion = new SembradoConciliacionDemostracionService()
                .Sembrar(empresa, DateTime.Today, avisar);
            avisos.Add(sembradoConciliacion.Resumen());
        }
        catch (Exception ex)
        {
            avisos.Add("No se ha podido meter la conciliación bancaria de demostración: "
                + DbEngineHelper.ExtraerDetalleError(ex));
        }

        // Dónde han entrado los datos, con un aviso cuando no es la empresa que se tiene abierta.
        avisos.Add(DondeHanEntrado(empresa));

        ProgresoDeSembrado.Final(avisar, "TERMINADO. Ya puedes cerrar esta ventana.");

        // Environment.NewLine joins the phases, while each phase's own text uses "\n".
        return string.Join(Environment.NewLine, avisos);
    }

    /// <summary>
    /// Dice en qué empresa han entrado los datos y cuál está abierta ahora mismo.
    /// </summary>
    private static string DondeHanEntrado(EmpresaInfo empresa)
    {
        try
        {
            // Falls back to the code when the name is blank, so the message always names the
            // company somehow.
            string nombreSembrada = string.IsNullOrWhiteSpace(empresa.NombreEmpresa) ? empresa.Codigo : empresa.NombreEmpresa;

            EmpresaInfo? abierta = AppSession.CurrentCompany;
            // Codes are compared trimmed and ignoring case; a null code counts as empty, so two
            // companies with no code are treated as the same one.
            if (abierta != null &&
                string.Equals((abierta.Codigo ?? "").Trim(), (empresa.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                return "Los datos están en la empresa «" + nombreSembrada + "», que es la que tienes abierta: " +
                       "ciérrala y vuelve a entrar para verlos.";

            string queEstaAbierta = abierta == null
                ? "ahora mismo no tienes ninguna empresa abierta"
                : "ahora mismo tienes abierta «" + (string.IsNullOrWhiteSpace(abierta.NombreEmpresa) ? abierta.Codigo : abierta.NombreEmpresa) + "»";

            return "⚠ OJO: los datos han entrado en la empresa «" + nombreSembrada + "», y " + queEstaAbierta + ". " +
                   "No los vas a ver hasta que ENTRES EN ESA EMPRESA (menú de empresas). No es que no se hayan metido.";
        }
        catch (Exception)
        {
            // Es solo un aviso: no ha de tumbar nada.
            return "";
        }
    }
}
