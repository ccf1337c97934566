using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;

using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Crm.Models;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Crm.Repositories;

/// <summary>
/// El embudo y su listado, leyendo y escribiendo la base.
/// </summary>
/// <remarks>
/// Si falta una tabla se crea con los nombres del VB6 —<c>CRMOportunidades</c>,
/// <c>CRMEstados</c>, <c>CRMOrigenes</c>, <c>CRMMotivosPerdida</c>— y, en los
/// catálogos, con sus valores de fábrica.
/// 
/// <para>Las lecturas son SELECT * sobre todas las filas de la tabla, y el
/// orden y los cruces se hacen en memoria.</para>
/// 
/// <para>El ejecutor de sentencias y el de consultas numeran los
/// placeholders con <see cref="DbEngineHelper"/> —en Access <c>?</c>, en
/// PostgreSQL <c>$N</c>—, así que el mismo SQL vale para los dos. Los
/// identificadores se entrecomillan según el motor: comillas dobles
/// —<c>"CRMEstados"</c>— para PostgreSQL y corchetes —<c>[CRMEstados]</c>—
/// para Access.</para>
/// </remarks>
public sealed class AccessCrmPipelineRepository
{
    public const string TablaOportunidades = "CRMOportunidades";
    public const string TablaEstados = "CRMEstados";
    public const string TablaOrigenes = "CRMOrigenes";
    public const string TablaMotivos = "CRMMotivosPerdida";

    /// <summary>
    /// Los presupuestos del SGC se ligan a la oportunidad por su columna
    /// <c>IdOportunidad</c>.
    /// </summary>
    public const string TablaPresupuestos = "VenPrev";
    public const string TablaAlbaranes = "VenAlba";

    /// <summary>
    /// Poner el nombre entre comillas del motor que corresponda.
    /// </summary>
    /// <remarks>
    /// Delega en <see cref="DbEngineHelper.Comillas"/>, que elige las comillas
    /// por el motor.
    /// </remarks>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    // ------------------------------------------------------------------
    //  Tablas
    // ------------------------------------------------------------------

    /// <summary>
    /// Crear las cuatro tablas del CRM y sus catálogos iniciales, si hace falta.
    /// </summary>
    public void AsegurarTablasDelCrm()
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);
    }

    /// <summary>
    /// Igual que <see cref="AsegurarTablasDelCrm()"/>, pero sobre una conexión
    /// que ya está abierta. Para el actualizador de empresas.
    /// </summary>
    /// <param name="connection">La conexión a la base de datos del módulo, abierta.</param>
    public static void AsegurarTablasDelCrm(DbConnection connection) => AsegurarTablas(connection);

    private static void AsegurarTablas(DbConnection connection)
    {
        // The three catalogues are made before CRMOportunidades. Each step checks on its own
        // whether its table exists, so a database that lacks only some of them gets just those
        // created.
        AsegurarTablaEstados(connection);
        AsegurarTablaOrigenes(connection);
        AsegurarTablaMotivos(connection);
        AsegurarTablaOportunidades(connection);
    }

    /// <summary>
    /// Creates CRMEstados only when it is missing. On a table that already exists, the factory
    /// states are never inserted again, so edits or deletions made by the user are kept.
    /// </summary>
    private static void AsegurarTablaEstados(DbConnection connection)
    {
        if (ExisteTabla(connection, TablaEstados)) return;

        // The two DDL texts must list the same columns. The readers and writers use a single set
        // of column names for both engines.
        Ddl(connection, DbEngineHelper.EsPostgres
            ? "CREATE TABLE \"CRMEstados\" (\r\n" +
              "                \"IdEstado\" VARCHAR(20) NOT NULL PRIMARY KEY,\r\n" +
              "                \"Nombre\" VARCHAR(40),\r\n" +
              "                \"Orden\" INTEGER,\r\n" +
              "                \"Probabilidad\" NUMERIC(19,4),\r\n" +
              "                \"EsInicial\" BOOLEAN,\r\n" +
              "                \"EsGanado\" BOOLEAN,\r\n" +
              "                \"EsPerdido\" BOOLEAN,\r\n" +
              "                \"Activo\" BOOLEAN\r\n" +
              "            )"
            : "CREATE TABLE [CRMEstados] (\r\n" +
              "                [IdEstado] TEXT(20) NOT NULL PRIMARY KEY,\r\n" +
              "                [Nombre] TEXT(40),\r\n" +
              "                [Orden] LONG,\r\n" +
              "                [Probabilidad] CURRENCY,\r\n" +
              "                [EsInicial] YESNO,\r\n" +
              "                [EsGanado] YESNO,\r\n" +
              "                [EsPerdido] YESNO,\r\n" +
              "                [Activo] YESNO\r\n" +
              "            )");

        // Tras crear la tabla, lo que se sabía de esta base ya no vale.
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        // Recién creada la tabla, se cargan los estados de fábrica.
        foreach (EstadoDelPipeline e in ReglasPipeline.EstadosDeFabrica())
        {
            // The parameter list follows the column list one by one. Each ? is numbered in that
            // order by Ejecutar.
            Ejecutar(connection,
                $"INSERT INTO {C(TablaEstados)} ({C("IdEstado")}, {C("Nombre")}, {C("Orden")}, {C("Probabilidad")}, {C("EsInicial")}, {C("EsGanado")}, {C("EsPerdido")}, {C("Activo")}) " +
                "VALUES (?,?,?,?,?,?,?,?)",
                new List<object?> { e.Id, e.Nombre, e.Orden, e.Probabilidad, e.EsInicial, e.EsGanado, e.EsPerdido, e.Activo });
        }
    }

    /// <summary>
    /// Same pattern as the states: create, forget the cached catalogue, then load the factory
    /// values only on creation.
    /// </summary>
    private static void AsegurarTablaOrigenes(DbConnection connection)
    {
        if (ExisteTabla(connection, TablaOrigenes)) return;

        Ddl(connection, DbEngineHelper.EsPostgres
            ? "CREATE TABLE \"CRMOrigenes\" (\r\n" +
              "                \"IdOrigen\" VARCHAR(20) NOT NULL PRIMARY KEY,\r\n" +
              "                \"Nombre\" VARCHAR(40),\r\n" +
              "                \"Orden\" INTEGER,\r\n" +
              "                \"Activo\" BOOLEAN\r\n" +
              "            )"
            : "CREATE TABLE [CRMOrigenes] (\r\n" +
              "                [IdOrigen] TEXT(20) NOT NULL PRIMARY KEY,\r\n" +
              "                [Nombre] TEXT(40),\r\n" +
              "                [Orden] LONG,\r\n" +
              "                [Activo] YESNO\r\n" +
              "            )");

        // The database catalogue is forgotten right after the CREATE, so that ExisteTabla and the
        // column lookups that follow see the new table.
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        foreach ((string id, string nombre, int orden) in ReglasPipeline.OrigenesDeFabrica())
        {
            // Every factory origin is inserted as active.
            Ejecutar(connection,
                $"INSERT INTO {C(TablaOrigenes)} ({C("IdOrigen")}, {C("Nombre")}, {C("Orden")}, {C("Activo")}) " +
                "VALUES (?,?,?,?)",
                new List<object?> { id, nombre, orden, true });
        }
    }

    /// <summary>
    /// Same pattern as the origins, for the lost-reason catalogue.
    /// </summary>
    private static void AsegurarTablaMotivos(DbConnection connection)
    {
        if (ExisteTabla(connection, TablaMotivos)) return;

        Ddl(connection, DbEngineHelper.EsPostgres
            ? "CREATE TABLE \"CRMMotivosPerdida\" (\r\n" +
              "                \"IdMotivo\" VARCHAR(20) NOT NULL PRIMARY KEY,\r\n" +
              "                \"Nombre\" VARCHAR(40),\r\n" +
              "                \"Orden\" INTEGER,\r\n" +
              "                \"Activo\" BOOLEAN\r\n" +
              "            )"
            : "CREATE TABLE [CRMMotivosPerdida] (\r\n" +
              "                [IdMotivo] TEXT(20) NOT NULL PRIMARY KEY,\r\n" +
              "                [Nombre] TEXT(40),\r\n" +
              "                [Orden] LONG,\r\n" +
              "                [Activo] YESNO\r\n" +
              "            )");

        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        foreach ((string id, string nombre, int orden) in ReglasPipeline.MotivosDePerdidaDeFabrica())
        {
            // Every factory lost reason is inserted as active.
            Ejecutar(connection,
                $"INSERT INTO {C(TablaMotivos)} ({C("IdMotivo")}, {C("Nombre")}, {C("Orden")}, {C("Activo")}) " +
                "VALUES (?,?,?,?)",
                new List<object?> { id, nombre, orden, true });
        }
    }

    /// <summary>
    /// La tabla del propio CRM y los índices de la pantalla principal.
    /// </summary>
    private static void AsegurarTablaOportunidades(DbConnection connection)
    {
        // Only a missing table gets created. An existing CRMOportunidades is never altered here,
        // and its indexes are not created again.
        if (ExisteTabla(connection, TablaOportunidades)) return;

        // The key is autonumbered on both engines (SERIAL / COUNTER). Insertar relies on that to
        // read back the new key.
        Ddl(connection, DbEngineHelper.EsPostgres
            ? "CREATE TABLE \"CRMOportunidades\" (\r\n" +
              "                \"IdOportunidad\" SERIAL PRIMARY KEY,\r\n" +
              "                \"CodCliente\" VARCHAR(15),\r\n" +
              "                \"CodContacto\" VARCHAR(20),\r\n" +
              "                \"Titulo\" VARCHAR(120),\r\n" +
              "                \"Descripcion\" TEXT,\r\n" +
              "                \"IdEstado\" VARCHAR(20),\r\n" +
              "                \"ImporteEstimado\" NUMERIC(19,4),\r\n" +
              "                \"Probabilidad\" NUMERIC(19,4),\r\n" +
              "                \"FechaAlta\" TIMESTAMP,\r\n" +
              "                \"FechaCierrePrevista\" TIMESTAMP,\r\n" +
              "                \"FechaCierreReal\" TIMESTAMP,\r\n" +
              "                \"UsuarioCreador\" VARCHAR(20),\r\n" +
              "                \"UsuarioResponsable\" VARCHAR(20),\r\n" +
              "                \"CodRepresentante\" VARCHAR(15),\r\n" +
              "                \"IdOrigen\" VARCHAR(20),\r\n" +
              "                \"Prioridad\" SMALLINT,\r\n" +
              "                \"IdMotivoPerdida\" VARCHAR(20),\r\n" +
              "                \"Competidor\" VARCHAR(60),\r\n" +
              "                \"Observaciones\" TEXT,\r\n" +
              "                \"Archivada\" BOOLEAN,\r\n" +
              "                \"FechaModificacion\" TIMESTAMP,\r\n" +
              "                \"UsuarioModificacion\" VARCHAR(20),\r\n" +
              "                \"IdProyecto\" INTEGER\r\n" +
              "            )"
            : "CREATE TABLE [CRMOportunidades] (\r\n" +
              "                [IdOportunidad] COUNTER PRIMARY KEY,\r\n" +
              "                [CodCliente] TEXT(15),\r\n" +
              "                [CodContacto] TEXT(20),\r\n" +
              "                [Titulo] TEXT(120),\r\n" +
              "                [Descripcion] LONGTEXT,\r\n" +
              "                [IdEstado] TEXT(20),\r\n" +
              "                [ImporteEstimado] CURRENCY,\r\n" +
              "                [Probabilidad] CURRENCY,\r\n" +
              "                [FechaAlta] DATETIME,\r\n" +
              "                [FechaCierrePrevista] DATETIME,\r\n" +
              "                [FechaCierreReal] DATETIME,\r\n" +
              "                [UsuarioCreador] TEXT(20),\r\n" +
              "                [UsuarioResponsable] TEXT(20),\r\n" +
              "                [CodRepresentante] TEXT(15),\r\n" +
              "                [IdOrigen] TEXT(20),\r\n" +
              "                [Prioridad] SHORT,\r\n" +
              "                [IdMotivoPerdida] TEXT(20),\r\n" +
              "                [Competidor] TEXT(60),\r\n" +
              "                [Observaciones] LONGTEXT,\r\n" +
              "                [Archivada] YESNO,\r\n" +
              "                [FechaModificacion] DATETIME,\r\n" +
              "                [UsuarioModificacion] TEXT(20),\r\n" +
              "                [IdProyecto] LONG\r\n" +
              "            )");

        // The catalogue is forgotten before the indexes are created, so that the index DDL runs
        // against the table just made.
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);

        // Los índices de la pantalla principal; si fallan no pasa nada.
        CrearIndice(connection, "IdxCliente", TablaOportunidades, "CodCliente");
        CrearIndice(connection, "IdxEstado", TablaOportunidades, "IdEstado");
        CrearIndice(connection, "IdxResponsable", TablaOportunidades, "UsuarioResponsable");
    }

    /// <summary>
    /// Any DbException from the CREATE INDEX is swallowed on purpose. A missing index only slows
    /// the lists and never blocks the setup.
    /// </summary>
    private static void CrearIndice(DbConnection connection, string nombre, string tabla, string campo)
    {
        try
        {
            Ddl(connection, $"CREATE INDEX {C(nombre)} ON {C(tabla)} ({C(campo)})");
        }
        catch (DbException)
        {
            // El índice ya existe o el motor no lo acepta: no debe impedir
            // que se guarde nada.
        }
    }

    // ------------------------------------------------------------------
    //  Catálogos (CRMEstados / CRMOrigenes / CRMMotivosPerdida)
    // ------------------------------------------------------------------

    /// <summary>
    /// Los estados del embudo, ordenados por lo que dice su propio campo
    /// <c>Orden</c>.
    /// </summary>
    /// <remarks>
    /// No ordena el motor: se ordena en memoria por <c>Orden</c> y, a igualdad,
    /// por el nombre.
    /// </remarks>
    public List<CrmListaItem> ObtenerEstados()
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        // Every public read first makes sure the tables exist, so the first use on a new company
        // creates them and loads the factory values.
        connection.Open();
        AsegurarTablas(connection);

        var resultado = new List<CrmListaItem>();
        foreach (Dictionary<string, object?> fila in Leer(connection, "SELECT * FROM " + C(TablaEstados)))
        {
            resultado.Add(new CrmListaItem
            {
                Id = Texto(fila, "IdEstado"),
                Nombre = Texto(fila, "Nombre"),
                Orden = Entero(fila, "Orden"),
                Probabilidad = Numero(fila, "Probabilidad"),
                EsInicial = Si(fila, "EsInicial"),
                EsGanado = Si(fila, "EsGanado"),
                EsPerdido = Si(fila, "EsPerdido"),
                Activo = Si(fila, "Activo")
            });
        }
        // Equal Orden values fall back to the name under the current culture. For example, two
        // states with Orden 2, "Propuesta" and "Negociación", come out as Negociación, Propuesta.
        return resultado.OrderBy(i => i.Orden).ThenBy(i => i.Nombre, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Orígenes de la oportunidad, por el orden de su propio campo.
    /// </summary>
    public List<CrmListaItem> ObtenerOrigenes() => ObtenerListaSimple(TablaOrigenes, "IdOrigen");

    /// <summary>
    /// Motivos de pérdida, por el orden de su propio campo.
    /// </summary>
    public List<CrmListaItem> ObtenerMotivosDePerdida() => ObtenerListaSimple(TablaMotivos, "IdMotivo");

    /// <summary>
    /// Shared reader for the two simple catalogues. They differ only in the name of the key column.
    /// </summary>
    private List<CrmListaItem> ObtenerListaSimple(string tabla, string campoId)
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        var resultado = new List<CrmListaItem>();
        foreach (Dictionary<string, object?> fila in Leer(connection, "SELECT * FROM " + C(tabla)))
        {
            resultado.Add(new CrmListaItem
            {
                Id = Texto(fila, campoId),
                Nombre = Texto(fila, "Nombre"),
                Orden = Entero(fila, "Orden"),
                Activo = Si(fila, "Activo")
            });
        }
        // Same ordering as the states: by Orden, then by name under the current culture.
        return resultado.OrderBy(i => i.Orden).ThenBy(i => i.Nombre, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Guarda un estado del embudo: lo crea si su código no está y, si ya está, lo sobreescribe.
    /// </summary>
    public void GuardarEstado(CrmListaItem item)
    {
        // A null item or a blank code is ignored silently, with no insert and no error.
        if (item == null || string.IsNullOrWhiteSpace(item.Id)) return;
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        // The code is trimmed before both the lookup and the write, so " GAN " and "GAN" are the
        // same state.
        string codigo = item.Id.Trim();
        // An existence check followed by UPDATE or INSERT, rather than a single statement. This
        // form works the same on Access and PostgreSQL.
        bool yaExiste = Leer(connection,
            $"SELECT {C("IdEstado")} FROM {C(TablaEstados)} WHERE {C("IdEstado")} = ?",
            new List<object?> { codigo }).Count > 0;

        if (yaExiste)
        {
            Ejecutar(connection,
                $"UPDATE {C(TablaEstados)} SET {C("Nombre")} = ?, {C("Orden")} = ?, {C("Probabilidad")} = ?, " +
                $"{C("EsInicial")} = ?, {C("EsGanado")} = ?, {C("EsPerdido")} = ?, {C("Activo")} = ? " +
                $"WHERE {C("IdEstado")} = ?",
                new List<object?>
                {
                    item.Nombre ?? "", item.Orden, item.Probabilidad,
                    item.EsInicial, item.EsGanado, item.EsPerdido, item.Activo, codigo
                });
        }
        else
        {
            Ejecutar(connection,
                $"INSERT INTO {C(TablaEstados)} ({C("IdEstado")}, {C("Nombre")}, {C("Orden")}, {C("Probabilidad")}, {C("EsInicial")}, {C("EsGanado")}, {C("EsPerdido")}, {C("Activo")}) " +
                "VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                new List<object?>
                {
                    codigo, item.Nombre ?? "", item.Orden, item.Probabilidad,
                    item.EsInicial, item.EsGanado, item.EsPerdido, item.Activo
                });
        }
    }

    /// <summary>
    /// Escribe el <c>Orden</c> de cada estado que se le pasa, sin tocar nada más.
    /// </summary>
    /// <remarks>
    /// Cada estado se guarda con el <c>Orden</c> que trae, aunque no haya cambiado,
    /// así que lo que hay en la base queda siempre pisado. Se saltan los que no
    /// tienen código.
    /// </remarks>
    public void GuardarElOrdenDeLosEstados(IEnumerable<CrmListaItem> estados)
    {
        // A null sequence does nothing. A state whose code is not in the table updates zero rows
        // and raises no error.
        if (estados == null) return;
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        foreach (CrmListaItem item in estados)
        {
            // Items that are null or have no code are skipped. The rest are written one UPDATE at
            // a time.
            if (item == null || string.IsNullOrWhiteSpace(item.Id)) continue;
            Ejecutar(connection,
                $"UPDATE {C(TablaEstados)} SET {C("Orden")} = ? WHERE {C("IdEstado")} = ?",
                new List<object?> { item.Orden, item.Id.Trim() });
        }
    }

    /// <summary>
    /// Borra un estado del embudo por su código. Lo hace el catálogo de estados (CrmEstado).
    /// </summary>
    /// <param name="id">El código del estado del embudo, como en su tabla CRMEstados.</param>
    public void BorrarEstado(string id) => BorrarDeLaLista(TablaEstados, "IdEstado", id);

    /// <summary>
    /// Guarda un origen de la oportunidad. Lo hace el catálogo de orígenes (CrmOrigen).
    /// </summary>
    /// <param name="item">El origen a guardar: código, nombre, orden y si está activo.</param>
    public void GuardarOrigen(CrmListaItem item) => GuardarEnLaLista(TablaOrigenes, "IdOrigen", item);

    /// <summary>
    /// Borra un origen de la oportunidad por su código. Lo hace el catálogo de orígenes (CrmOrigen).
    /// </summary>
    /// <param name="id">El código del origen, como en su tabla CRMOrigenes.</param>
    public void BorrarOrigen(string id) => BorrarDeLaLista(TablaOrigenes, "IdOrigen", id);

    /// <summary>
    /// Guarda un motivo de pérdida. Lo hace el catálogo de motivos de pérdida (CrmMotivoPerdida).
    /// </summary>
    /// <param name="item">El motivo de pérdida a guardar: código, nombre, orden y si está activo.</param>
    public void GuardarMotivo(CrmListaItem item) => GuardarEnLaLista(TablaMotivos, "IdMotivo", item);

    /// <summary>
    /// Borra un motivo de pérdida por su código. Lo hace el catálogo de motivos de pérdida (CrmMotivoPerdida).
    /// </summary>
    /// <param name="id">El código del motivo de pérdida, como en su tabla CRMMotivosPerdida.</param>
    public void BorrarMotivo(string id) => BorrarDeLaLista(TablaMotivos, "IdMotivo", id);

    /// <summary>
    /// Upsert shared by origins and lost reasons. The rules are the same as GuardarEstado: trimmed
    /// code, a null name becomes "", and blank codes are ignored.
    /// </summary>
    private void GuardarEnLaLista(string tabla, string campoId, CrmListaItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Id)) return;
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        string codigo = item.Id.Trim();
        bool yaExiste = Leer(connection,
            $"SELECT {C(campoId)} FROM {C(tabla)} WHERE {C(campoId)} = ?",
            new List<object?> { codigo }).Count > 0;

        if (yaExiste)
        {
            Ejecutar(connection,
                $"UPDATE {C(tabla)} SET {C("Nombre")} = ?, {C("Orden")} = ?, {C("Activo")} = ? " +
                $"WHERE {C(campoId)} = ?",
                new List<object?> { item.Nombre ?? "", item.Orden, item.Activo, codigo });
        }
        else
        {
            Ejecutar(connection,
                $"INSERT INTO {C(tabla)} ({C(campoId)}, {C("Nombre")}, {C("Orden")}, {C("Activo")}) " +
                "VALUES (?, ?, ?, ?)",
                new List<object?> { codigo, item.Nombre ?? "", item.Orden, item.Activo });
        }
    }

    /// <summary>
    /// A blank code does nothing. The code is trimmed before the DELETE, and a code that is not
    /// found deletes nothing.
    /// </summary>
    private void BorrarDeLaLista(string tabla, string campoId, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);
        Ejecutar(connection,
            $"DELETE FROM {C(tabla)} WHERE {C(campoId)} = ?",
            new List<object?> { id.Trim() });
    }

    /// <summary>
    /// Cuántas oportunidades usan cada código de una columna, para el recuento "En uso: N".
    /// </summary>
    /// <remarks>
    /// Cuenta sobre CRMOportunidades, y el campo —<c>IdEstado</c>, <c>IdOrigen</c> o
    /// <c>IdMotivoPerdida</c>— se pasa como texto. Si el campo no está en la tabla o la
    /// lectura falla, vuelve vacío y sin medir, y los catálogos siguen en pie.
    /// </remarks>
    /// <returns>Los usos de cada código, y si ha podido medir.</returns>
    public (Dictionary<string, int> usos, bool medido) CuantasOportunidadesUsan(string campo)
    {
        // Codes are counted without regard to case. For example, "gan" and "GAN" add up to the
        // same entry.
        var usos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(campo)) return (usos, false);

        try
        {
            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            AsegurarTablas(connection);

            // The field name goes into the SQL as an identifier and cannot be a parameter. It is
            // used only if it really is a column of CRMOportunidades.
            var columnas = new HashSet<string>(
                DbEngineHelper.ObtenerColumnasTabla(connection, TablaOportunidades).Keys,
                StringComparer.OrdinalIgnoreCase);
            // An unknown column returns not measured rather than throwing, so the caller can hide
            // the "En uso" count.
            if (!columnas.Contains(campo)) return (usos, false);

            foreach (Dictionary<string, object?> fila in Leer(
                connection, "SELECT " + C(campo) + " FROM " + C(TablaOportunidades)))
            {
                // Blank codes are not counted. Otherwise empty links would show up as a use.
                string codigo = Texto(fila, campo).Trim();
                if (codigo.Length == 0) continue;
                // TryGetValue leaves n at 0 for a new code, so the first time a code appears it is
                // stored as 1.
                usos.TryGetValue(codigo, out int n);
                usos[codigo] = n + 1;
            }
            return (usos, true);
        }
        catch (Exception ex)
        {
            // No se detiene al catálogo: se registra la incidencia y se vuelve sin medir.
            IncidenciaHelper.Registrar("[CRM CUENTA R755] " + ex);
            // Any failure, including opening the connection, ends up here with whatever was
            // counted so far and measured set to false.
            return (usos, false);
        }
    }

    // ------------------------------------------------------------------
    //  Oportunidades
    // ------------------------------------------------------------------

    /// <summary>
    /// Los estados del embudo, ordenados, en la forma que espera el motor del pipeline.
    /// </summary>
    public List<EstadoDelPipeline> ObtenerEstadosDelPipeline() =>
        ObtenerEstados().Select(i => new EstadoDelPipeline
        {
            Id = i.Id,
            Nombre = i.Nombre,
            Orden = i.Orden,
            Probabilidad = i.Probabilidad,
            EsInicial = i.EsInicial,
            EsGanado = i.EsGanado,
            EsPerdido = i.EsPerdido,
            Activo = i.Activo
        }).ToList();

    /// <summary>
    /// Las oportunidades, opcionalmente de un cliente, sin las archivadas salvo
    /// que se pidan, de la más reciente a la más antigua.
    /// </summary>
    public List<Oportunidad> ObtenerOportunidades(string? codCliente = null, bool incluirArchivadas = false)
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        string sql = "SELECT * FROM " + C(TablaOportunidades);
        var parametros = new List<object?>();
        // Only the customer filter goes to the engine, as a parameter with the code trimmed. The
        // archived filter is applied in memory after mapping.
        if (!string.IsNullOrWhiteSpace(codCliente))
        {
            sql += " WHERE " + C("CodCliente") + " = ?";
            parametros.Add(codCliente.Trim());
        }

        List<Oportunidad> result = Leer(connection, sql, parametros).Select(Mapear).ToList();
        // Archived rows are dropped after the read unless incluirArchivadas is set.
        if (!incluirArchivadas) result = result.Where(o => !o.Archivada).ToList();

        // Opportunities with no FechaAlta are treated as DateTime.MinValue and go last. On equal
        // dates, the higher key comes first.
        return result
            .OrderByDescending(o => o.FechaAlta ?? DateTime.MinValue)
            .ThenByDescending(o => o.IdOportunidad)
            .ToList();
    }

    /// <summary>
    /// Una oportunidad por su clave, o <c>null</c> si no existe.
    /// </summary>
    public Oportunidad? ObtenerOportunidad(int idOportunidad)
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        List<Dictionary<string, object?>> rows = Leer(connection,
            $"SELECT * FROM {C(TablaOportunidades)} WHERE {C("IdOportunidad")} = ?",
            new List<object?> { idOportunidad });
        // If several rows came back, only the first is mapped.
        return rows.Count == 0 ? null : Mapear(rows[0]);
    }

    /// <summary>
    /// Inserta la oportunidad y devuelve la clave autonumérica que le han dado.
    /// </summary>
    /// <remarks>
    /// La clave se pide al motor justo después del INSERT —<c>@@IDENTITY</c> en
    /// Access y <c>LASTVAL()</c> en PostgreSQL—; si no llega una clave válida,
    /// el objeto se queda con la que ya tenía.
    /// </remarks>
    /// <returns>La clave de la oportunidad que se ha dado de alta.</returns>
    public int Insertar(Oportunidad o, string usuario)
    {
        // The connection is opened and the tables ensured before the defaults are applied.
        if (o == null) throw new ArgumentNullException(nameof(o));

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        // The defaults are written into the caller's object, so the caller sees the creation date
        // and users that were filled in.
        if (o.FechaAlta == null) o.FechaAlta = DateTime.Now;
        // A blank creator or owner takes the current user. A null user becomes "".
        if (string.IsNullOrWhiteSpace(o.UsuarioCreador)) o.UsuarioCreador = usuario ?? "";
        if (string.IsNullOrWhiteSpace(o.UsuarioResponsable)) o.UsuarioResponsable = usuario ?? "";

        // The column list and the placeholder marks are built from CamposDeEscritura. With its 22
        // names this gives 22 "?".
        string columnas = string.Join(", ", CamposDeEscritura.Select(C));
        string marcas = string.Join(",", CamposDeEscritura.Select(_ => "?"));
        Ejecutar(connection,
            $"INSERT INTO {C(TablaOportunidades)} ({columnas}) VALUES ({marcas})",
            ValoresDeEscritura(o));

        // El motor contesta en su propia sintaxis: @@IDENTITY en Access y
        // LASTVAL() en PostgreSQL.
        List<Dictionary<string, object?>> identidad = Leer(connection,
            DbEngineHelper.EsPostgres ? "SELECT LASTVAL()" : "SELECT @@IDENTITY");
        // The first value that parses as a positive integer is taken. Anything else, such as an
        // empty result or 0, leaves o.IdOportunidad as it was.
        if (identidad.Count > 0)
        {
            foreach (object? valor in identidad[0].Values)
            {
                if (valor != null
                    && int.TryParse(valor.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out int id)
                    && id > 0)
                {
                    o.IdOportunidad = id;
                    break;
                }
            }
        }
        // The key is returned and is also written into the object.
        return o.IdOportunidad;
    }

    /// <summary>
    /// Guarda todos los campos de la oportunidad con un único UPDATE.
    /// </summary>
    public void Actualizar(Oportunidad o, string usuario)
    {
        if (o == null) throw new ArgumentNullException(nameof(o));

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        // The modification stamp is set on the object before the values are built, so it goes out
        // in the same UPDATE.
        o.FechaModificacion = DateTime.Now;
        o.UsuarioModificacion = usuario ?? "";

        // La clave va la última, detrás de los valores, como su ? en el WHERE.
        string asignacion = string.Join(", ", CamposDeEscritura.Select(c => C(c) + " = ?"));
        List<object?> valores = ValoresDeEscritura(o);
        // The key is added after the 22 values because its ? is the last one in the text.
        valores.Add(o.IdOportunidad);
        Ejecutar(connection,
            $"UPDATE {C(TablaOportunidades)} SET {asignacion} WHERE {C("IdOportunidad")} = ?",
            valores);
    }

    /// <summary>
    /// Archiva o desarchiva una oportunidad por su clave.
    /// </summary>
    /// <remarks>
    /// Es un UPDATE de la marca y de los datos de modificación, no un
    /// <see cref="Actualizar"/> entero: el resto de la fila no se toca.
    /// </remarks>
    public void Archivar(int idOportunidad, bool archivada, string usuario)
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        // Only Archivada and the two modification fields change. The parameter order follows the ?
        // in the text.
        Ejecutar(connection,
            $"UPDATE {C(TablaOportunidades)} SET {C("Archivada")} = ?, " +
            $"{C("FechaModificacion")} = ?, {C("UsuarioModificacion")} = ? " +
            $"WHERE {C("IdOportunidad")} = ?",
            new List<object?> { archivada, DateTime.Now, usuario ?? "", idOportunidad });
    }

    /// <summary>
    /// The order of this list must match ValoresDeEscritura item by item. The parameters are
    /// positional, so a mismatch writes values into the wrong columns.
    /// </summary>
    private static readonly string[] CamposDeEscritura =
    {
        "CodCliente", "CodContacto", "Titulo", "Descripcion",
        "IdEstado", "ImporteEstimado", "Probabilidad",
        "FechaAlta", "FechaCierrePrevista", "FechaCierreReal",
        "UsuarioCreador", "UsuarioResponsable", "CodRepresentante",
        "IdOrigen", "Prioridad", "IdMotivoPerdida", "Competidor",
        "Observaciones", "Archivada", "FechaModificacion",
        "UsuarioModificacion", "IdProyecto"
    };

    /// <summary>
    /// Null text is written as "", and null dates as DBNull. Probability and priority pass through
    /// the same ReglasPipeline rules used when reading.
    /// </summary>
    private static List<object?> ValoresDeEscritura(Oportunidad o) => new()
    {
        o.CodCliente ?? "", o.CodContacto ?? "", o.Titulo ?? "", o.Descripcion ?? "",
        o.IdEstado ?? "", o.ImporteEstimado,
        ReglasPipeline.ProbabilidadAcotada(o.Probabilidad),
        (object?)o.FechaAlta ?? DBNull.Value, (object?)o.FechaCierrePrevista ?? DBNull.Value,
        (object?)o.FechaCierreReal ?? DBNull.Value,
        o.UsuarioCreador ?? "", o.UsuarioResponsable ?? "", o.CodRepresentante ?? "",
        o.IdOrigen ?? "", ReglasPipeline.PrioridadNormalizada(o.Prioridad),
        o.IdMotivoPerdida ?? "", o.Competidor ?? "", o.Observaciones ?? "",
        o.Archivada, (object?)o.FechaModificacion ?? DBNull.Value,
        o.UsuarioModificacion ?? "", o.IdProyecto
    };

    /// <summary>
    /// Missing or unreadable columns fall back to "", 0, false or null through the helpers.
    /// Probability and priority are normalised again when read.
    /// </summary>
    private static Oportunidad Mapear(Dictionary<string, object?> fila) => new()
    {
        IdOportunidad = Entero(fila, "IdOportunidad"),
        CodCliente = Texto(fila, "CodCliente"),
        CodContacto = Texto(fila, "CodContacto"),
        Titulo = Texto(fila, "Titulo"),
        Descripcion = Texto(fila, "Descripcion"),
        IdEstado = Texto(fila, "IdEstado"),
        ImporteEstimado = Numero(fila, "ImporteEstimado"),
        Probabilidad = ReglasPipeline.ProbabilidadAcotada(Numero(fila, "Probabilidad")),
        FechaAlta = Fecha(fila, "FechaAlta"),
        FechaCierrePrevista = Fecha(fila, "FechaCierrePrevista"),
        FechaCierreReal = Fecha(fila, "FechaCierreReal"),
        UsuarioCreador = Texto(fila, "UsuarioCreador"),
        UsuarioResponsable = Texto(fila, "UsuarioResponsable"),
        CodRepresentante = Texto(fila, "CodRepresentante"),
        IdOrigen = Texto(fila, "IdOrigen"),
        Prioridad = ReglasPipeline.PrioridadNormalizada(Entero(fila, "Prioridad")),
        IdMotivoPerdida = Texto(fila, "IdMotivoPerdida"),
        Competidor = Texto(fila, "Competidor"),
        Observaciones = Texto(fila, "Observaciones"),
        Archivada = Si(fila, "Archivada"),
        FechaModificacion = Fecha(fila, "FechaModificacion"),
        UsuarioModificacion = Texto(fila, "UsuarioModificacion"),
        IdProyecto = Entero(fila, "IdProyecto")
    };

    // ------------------------------------------------------------------
    //  El listado de la pantalla principal
    // ------------------------------------------------------------------

    /// <summary>
    /// Todas las oportunidades aplanadas con el nombre de su cliente, el del
    /// estado y su próxima actividad.
    /// </summary>
    /// <remarks>
    /// No hay paginación: se carga la tabla entera. Las actividades se miran en
    /// la propia tabla Incidencias comparando DateTime en memoria: las fechas de
    /// Access y PostgreSQL no se comparan bien como texto.
    /// </remarks>
    public List<OportunidadDelListado> ObtenerParaElListado()
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        AsegurarTablas(connection);

        List<Oportunidad> oportunidades =
            Leer(connection, "SELECT * FROM " + C(TablaOportunidades)).Select(Mapear).ToList();
        // With no opportunities, the customer, state and activity reads are skipped.
        if (oportunidades.Count == 0) return new List<OportunidadDelListado>();

        // Nombres de cliente y de estado en un barrido, no un SELECT por cliente.
        Dictionary<string, string> clientes =
            NombresDeCliente(connection, oportunidades.Select(o => o.CodCliente));
        // State names are looked up without regard to case. Rows with no code are left out.
        var estados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, object?> fila in Leer(connection, "SELECT * FROM " + C(TablaEstados)))
        {
            string codigo = Texto(fila, "IdEstado");
            if (codigo.Length > 0) estados[codigo] = Texto(fila, "Nombre");
        }

        (Dictionary<int, DateTime> proximas, Dictionary<int, DateTime> proximasFuturas) =
            ProximasActividades(connection, DateTime.Now);

        var resultado = new List<OportunidadDelListado>(oportunidades.Count);
        foreach (Oportunidad o in oportunidades)
        {
            resultado.Add(new OportunidadDelListado
            {
                IdOportunidad = o.IdOportunidad,
                CodCliente = o.CodCliente,
                NombreCliente = clientes.TryGetValue(o.CodCliente, out string? nombre) ? nombre : "",
                Titulo = o.Titulo,
                Descripcion = o.Descripcion,
                IdEstado = o.IdEstado,
                NombreEstado = estados.TryGetValue(o.IdEstado, out string? estado) ? estado : "",
                ImporteEstimado = o.ImporteEstimado,
                Probabilidad = o.Probabilidad,
                FechaAlta = o.FechaAlta,
                FechaCierrePrevista = o.FechaCierrePrevista,
                FechaCierreReal = o.FechaCierreReal,
                UsuarioResponsable = o.UsuarioResponsable,
                CodRepresentante = o.CodRepresentante,
                IdOrigen = o.IdOrigen,
                Prioridad = o.Prioridad,
                Competidor = o.Competidor,
                IdMotivoPerdida = o.IdMotivoPerdida,
                Observaciones = o.Observaciones,
                Archivada = o.Archivada,
                ProximaActividad = proximas.TryGetValue(o.IdOportunidad, out DateTime fecha) ? fecha : null,
                ProximaActividadPorDelante = proximasFuturas.TryGetValue(o.IdOportunidad, out DateTime fechaFutura) ? fechaFutura : null
            });
        }
        return resultado;
    }

    /// <summary>
    /// El nombre de un cliente por su código —un barrido sobre la tabla de
    /// clientes—, o vacío si no está.
    /// </summary>
    public string NombreDeUnCliente(string codCliente)
    {
        // A blank code returns "" without opening a connection.
        if (string.IsNullOrWhiteSpace(codCliente)) return "";

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        // The lookup key is trimmed, matching how NombresDeCliente stores its keys.
        return NombresDeCliente(connection, new[] { codCliente })
            .TryGetValue(codCliente.Trim(), out string? nombre)
            ? nombre
            : "";
    }

    /// <summary>
    /// Nombre de cada cliente pedido, por su código. Las columnas de código y
    /// de nombre se buscan entre varios nombres posibles de la tabla Clientes.
    /// </summary>
    private static Dictionary<string, string> NombresDeCliente(
        DbConnection connection,
        IEnumerable<string> codigos)
    {
        // Keys are the trimmed codes as they are read from Clientes, and the lookup ignores case.
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Blank codes are dropped and duplicates merge. If nothing is left, no table is read.
        var pedidos = new HashSet<string>(
            codigos.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()),
            StringComparer.OrdinalIgnoreCase);
        if (pedidos.Count == 0) return resultado;

        // The real name of the Clientes table is taken from the catalogue, whatever its case. If
        // there is no such table, the result is empty.
        string tabla = DbEngineHelper.ObtenerNombresTablas(connection)
                           .FirstOrDefault(n => n.Equals("Clientes", StringComparison.OrdinalIgnoreCase))
                       ?? "";
        if (tabla.Length == 0) return resultado;

        var columnas = new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(connection, tabla).Keys,
            StringComparer.OrdinalIgnoreCase);
        // The candidates are tried in the order given, and the first column that exists wins. For
        // example, a table with both Codigo and Cod uses Codigo.
        string? columnaCodigo = Alguna(columnas, "CodCliente", "Codigo", "Cod");
        string? columnaNombre = Alguna(columnas, "Nombre", "NombreCliente", "RazonSocial", "NombreFiscal");
        if (columnaCodigo == null || columnaNombre == null) return resultado;

        foreach (Dictionary<string, object?> fila in Leer(
            connection, $"SELECT {C(columnaCodigo)}, {C(columnaNombre)} FROM {C(tabla)}"))
        {
            string codigo = Texto(fila, columnaCodigo);
            // Only the requested codes are kept. If a code appears twice, the later row's name
            // wins.
            if (codigo.Length > 0 && pedidos.Contains(codigo)) resultado[codigo] = Texto(fila, columnaNombre);
        }

        return resultado;
    }

    /// <summary>
    /// La fecha de vencimiento más próxima de las actividades sin terminar de cada
    /// oportunidad y, aparte, la más próxima que aún no ha vencido.
    /// </summary>
    /// <remarks>
    /// Lee la propia tabla Incidencias. Si no existe, o no trae <c>IdOportunidad</c>
    /// y <c>FechaVencimiento</c>, no marca nada.
    /// </remarks>
    /// <returns>
    /// Dos diccionarios por el id de la oportunidad: el primero, la próxima
    /// actividad, sea o no futura; el segundo, solo entre las que no están
    /// vencidas respecto a <paramref name="ahora"/>.
    /// </returns>
    private static (Dictionary<int, DateTime> proximas, Dictionary<int, DateTime> proximasFuturas)
        ProximasActividades(DbConnection connection, DateTime ahora)
    {
        // The first dictionary keeps the earliest due date of any pending activity. The second
        // keeps it only among those not yet overdue.
        var proximas = new Dictionary<int, DateTime>();
        var proximasFuturas = new Dictionary<int, DateTime>();

        string tabla = DbEngineHelper.ObtenerNombresTablas(connection)
                           .FirstOrDefault(n => n.Equals("Incidencias", StringComparison.OrdinalIgnoreCase))
                       ?? "";
        if (tabla.Length == 0) return (proximas, proximasFuturas);

        var columnas = new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(connection, tabla).Keys,
            StringComparer.OrdinalIgnoreCase);
        // Both columns are needed to link an activity to an opportunity and place it in time.
        // Without either, nothing is marked.
        if (!columnas.Contains("IdOportunidad") || !columnas.Contains("FechaVencimiento"))
        {
            return (proximas, proximasFuturas);
        }

        bool tieneColumnaCompletada = columnas.Contains("Completada");
        // Completada and Estado are selected only when they exist. Texto and Si then return "" or
        // false for them.
        string select = C("IdOportunidad") + ", " + C("FechaVencimiento")
                        + (tieneColumnaCompletada ? ", " + C("Completada") : "")
                        + (columnas.Contains("Estado") ? ", " + C("Estado") : "");

        // The closed flag of each Incidencias state is read once for the whole pass.
        Dictionary<string, string> cerradoPorEstado = EstadosCerradosDeIncidencias(connection);

        foreach (Dictionary<string, object?> fila in Leer(connection, "SELECT " + select + " FROM " + C(tabla)))
        {
            int oportunidad = Entero(fila, "IdOportunidad");
            // Activities not linked to an opportunity (id 0 or unreadable) are skipped, as are
            // those with no due date.
            if (oportunidad <= 0) continue;
            DateTime? vence = Fecha(fila, "FechaVencimiento");
            if (vence == null) continue;

            bool completada = tieneColumnaCompletada && Si(fila, "Completada");
            string estado = Texto(fila, "Estado");
            // The state code is looked up as read. A state that is not in the catalogue passes
            // null.
            string? cerrado = cerradoPorEstado.TryGetValue(estado, out string? c) ? c : null;
            // Activities that are completed, or whose state is flagged as closed, do not count as
            // next.
            if (ReglasPipeline.ActividadCompletada(completada, cerrado)) continue;

            // The earliest date is kept. For example, due dates of the 10th and the 5th leave the
            // 5th.
            if (!proximas.TryGetValue(oportunidad, out DateTime actual) || vence.Value < actual)
                proximas[oportunidad] = vence.Value;
            // Only activities that are not overdue relative to ahora feed the second dictionary.
            // The false passes the completed flag as not completed, because those activities were
            // already skipped above.
            if (!ReglasPipeline.EstaVencida(vence, false, ahora))
            {
                if (!proximasFuturas.TryGetValue(oportunidad, out DateTime actualFutura) || vence.Value < actualFutura)
                    proximasFuturas[oportunidad] = vence.Value;
            }
        }

        return (proximas, proximasFuturas);
    }

    /// <summary>
    /// El indicador de cerrado de cada código de estado, leído de la tabla
    /// Estados. Vacío si la tabla o sus columnas no están.
    /// </summary>
    private static Dictionary<string, string> EstadosCerradosDeIncidencias(DbConnection connection)
    {
        // Keys ignore case. With no Estados table, no code column or no Cerrado column, the result
        // is empty.
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string tabla = DbEngineHelper.ObtenerNombresTablas(connection)
                           .FirstOrDefault(n => n.Equals("Estados", StringComparison.OrdinalIgnoreCase))
                       ?? "";
        if (tabla.Length == 0) return resultado;

        var columnas = new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(connection, tabla).Keys,
            StringComparer.OrdinalIgnoreCase);
        // The first code column that exists among Estado, Codigo and Cod is used.
        string? columnaCodigo = Alguna(columnas, "Estado", "Codigo", "Cod");
        if (columnaCodigo == null || !columnas.Contains("Cerrado")) return resultado;

        foreach (Dictionary<string, object?> fila in Leer(
            connection, $"SELECT {C(columnaCodigo)}, {C("Cerrado")} FROM {C(tabla)}"))
        {
            string codigo = Texto(fila, columnaCodigo);
            // The flag is kept as raw text. How it is read is left to ReglasPipeline.
            if (codigo.Length > 0) resultado[codigo] = Texto(fila, "Cerrado");
        }

        return resultado;
    }

    /// <summary>
    /// El primer nombre de una lista que exista entre las columnas de la tabla,
    /// o <c>null</c> si no está ninguno.
    /// </summary>
    private static string? Alguna(HashSet<string> columnasDeLaTabla, params string[] nombres) =>
        nombres.FirstOrDefault(columnasDeLaTabla.Contains);

    // ------------------------------------------------------------------
    //  Las actividades del CRM (Incidencias)
    // ------------------------------------------------------------------

    /// <summary>
    /// Las actividades de una oportunidad.
    /// </summary>
    /// <returns>Vacío si la oportunidad es 0 o no tiene ninguna.</returns>
    public List<ActividadDelCrm> ActividadesDeLaOportunidad(int idOportunidad)
    {
        // Ids of zero or below return empty without reading Incidencias.
        if (idOportunidad <= 0) return new List<ActividadDelCrm>();

        return ActividadesDelCrm(a => a.IdOportunidad == idOportunidad);
    }

    /// <summary>
    /// Cada actividad de la oportunidad junto con la fila de Incidencias de la que sale.
    /// </summary>
    public List<(CrmIncidencia incidencia, ActividadDelCrm actividad)> ActividadesConSuFila(int idOportunidad)
    {
        var resultado = new List<(CrmIncidencia, ActividadDelCrm)>();
        // Ids of zero or below return empty without reading anything.
        if (idOportunidad <= 0) return resultado;

        // These pairs are built without customer names, because no names dictionary is passed.
        Dictionary<string, string> cerradoPorEstado = CerradoDeCadaEstado();
        foreach (CrmIncidencia a in TodasLasIncidencias())
        {
            if (a.IdOportunidad == idOportunidad) resultado.Add((a, ComoActividad(a, cerradoPorEstado)));
        }
        return resultado;
    }

    /// <summary>
    /// Las incidencias convertidas en actividades del CRM, con el nombre de su cliente.
    /// </summary>
    /// <param name="filtro">
    /// Si se le pasa, se queda con las fichas que cumplen, y solo de esas se resuelve el
    /// nombre de su cliente.
    /// </param>
    public List<ActividadDelCrm> ActividadesDelCrm(Func<CrmIncidencia, bool>? filtro = null)
    {
        // El indicador de cerrado de cada estado, leído una vez para todas las filas.
        Dictionary<string, string> cerradoPorEstado = CerradoDeCadaEstado();

        var resultado = new List<ActividadDelCrm>();
        var quedan = new List<CrmIncidencia>();
        // Every incidence is read and the filter is applied in memory.
        foreach (CrmIncidencia fila in TodasLasIncidencias())
        {
            if (filtro == null || filtro(fila)) quedan.Add(fila);
        }

        // Los nombres de los clientes se resuelven después y en un solo barrido de la
        // tabla, no con una conexión por actividad.
        Dictionary<string, string> nombresDeCliente = NombresDeLosClientesDe(quedan);

        foreach (CrmIncidencia fila in quedan)
        {
            resultado.Add(ComoActividad(fila, cerradoPorEstado, nombresDeCliente));
        }
        return resultado;
    }

    /// <summary>
    /// Los nombres de todas las fichas de una vez, o vacío si falla: el panel
    /// sigue mostrando las actividades, solo sin la columna del cliente.
    /// </summary>
    private static Dictionary<string, string> NombresDeLosClientesDe(IEnumerable<CrmIncidencia> incidencias)
    {
        // Any failure while resolving names gives an empty dictionary instead of propagating.
        try
        {
            using DbConnection connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            return NombresDeCliente(connection, incidencias.Select(i => i.CodCliente));
        }
        catch (Exception)
        {
            // En vacío el panel sigue mostrando las actividades, solo sin el
            // nombre del cliente: más vale eso que no pintar ninguna.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Una ficha de Incidencias como actividad que el resto del módulo entiende,
    /// con el indicador de cerrado de su estado y el nombre de su cliente.
    /// </summary>
    /// <param name="nombresDeCliente">
    /// El nombre de cada cliente por su código, ya resuelto para todas las
    /// actividades. Si falta o no trae el cliente, el nombre queda vacío.
    /// </param>
    public static ActividadDelCrm ComoActividad(
        CrmIncidencia i,
        IReadOnlyDictionary<string, string>? cerradoPorEstado,
        IReadOnlyDictionary<string, string>? nombresDeCliente = null)
    {
        // Both fields start empty, so a missing dictionary, code or entry leaves them as "".
        string cerradoDelEstado = "";
        string nombreDelCliente = "";

        // Codes are trimmed before the lookup, matching the trimmed keys of NombresDeCliente.
        if (nombresDeCliente != null
            && !string.IsNullOrWhiteSpace(i.CodCliente)
            && nombresDeCliente.TryGetValue(i.CodCliente.Trim(), out string? nombre))
        {
            nombreDelCliente = nombre;
        }
        // The state is trimmed the same way before its closed flag is looked up.
        if (cerradoPorEstado != null
            && !string.IsNullOrWhiteSpace(i.Estado)
            && cerradoPorEstado.TryGetValue(i.Estado.Trim(), out string? cerrado))
        {
            cerradoDelEstado = cerrado;
        }

        return new ActividadDelCrm
        {
            IdOportunidad = i.IdOportunidad,
            CodCliente = i.CodCliente,
            NombreCliente = nombreDelCliente,
            Asunto = i.Asunto,
            Tipo = i.Tipo,
            Estado = i.Estado,
            CerradoDelEstado = cerradoDelEstado,
            Fecha = i.Fecha,
            FechaVencimiento = i.FechaVencimiento,
            Completada = i.Completada,
            FechaCompletada = i.FechaCompletada,
            Prioridad = i.Prioridad,
            Realiza = i.Realiza,
            Crea = i.Crea,
            Observaciones = i.Observaciones
        };
    }

    /// <summary>
    /// Cada código de estado de Incidencias y su indicador de cerrado, tal como
    /// lo declara el catálogo de la empresa. Vacío si el catálogo no está.
    /// </summary>
    public Dictionary<string, string> CerradoDeCadaEstado()
    {
        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // Tables are not ensured here. Only the Incidencias side catalogue is read.
        return EstadosCerradosDeIncidencias(connection);
    }

    private List<CrmIncidencia> TodasLasIncidencias()
    {
        // Incidencias are read through AccessCrmRepository, each call with its own instance.
        var incidencias = new AccessCrmRepository();
        return incidencias.ObtenerTodasLasIncidencias();
    }

    // ------------------------------------------------------------------
    //  Los presupuestos y pedidos del SGC ligados a una oportunidad
    // ------------------------------------------------------------------

    /// <summary>
    /// Los presupuestos y pedidos, con la oportunidad a la que están ligados y
    /// si han pasado ya a pedido.
    /// </summary>
    /// <remarks>
    /// Vacío si VenPrev no está o no tiene todavía la columna
    /// <c>IdOportunidad</c>: el embudo sigue siendo usable sin el puente.
    /// </remarks>
    public List<PresupuestoDelCrm> ObtenerPresupuestos()
    {
        var resultado = new List<PresupuestoDelCrm>();

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        // The CRM tables are not ensured here. VenPrev belongs to sales and is only read if it
        // exists.
        if (!ExisteTabla(connection, TablaPresupuestos)) return resultado;

        var columnas = new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(connection, TablaPresupuestos).Keys,
            StringComparer.OrdinalIgnoreCase);
        // Without the link column, the result is empty rather than a list of unlinked quotes.
        if (!columnas.Contains("IdOportunidad")) return resultado;

        // The notes column is looked for under either spelling, and the first one found is used.
        string? columnaObservaciones = Alguna(columnas, "Observaciones", "Observacions");
        // Without the Pedido column, every row counts as not yet an order.
        bool tieneIndicadorDePedido = columnas.Contains("Pedido");

        foreach (Dictionary<string, object?> fila in Leer(connection, "SELECT * FROM " + C(TablaPresupuestos)))
        {
            resultado.Add(new PresupuestoDelCrm
            {
                Numero = Entero(fila, "Numero"),
                CodCliente = Texto(fila, "CodCliente"),
                NombreCliente = Texto(fila, "NombreCliente"),
                Fecha = Fecha(fila, "Fecha"),
                Total = Numero(fila, "Total"),
                IdOportunidad = Entero(fila, "IdOportunidad"),
                EsPedido = tieneIndicadorDePedido && Si(fila, "Pedido"),
                Observaciones = columnaObservaciones == null ? "" : Texto(fila, columnaObservaciones)
            });
        }
        return resultado;
    }

    /// <summary>
    /// Liga un presupuesto o pedido a la oportunidad indicada —<c>0</c> lo
    /// desliga— reescribiendo su columna <c>IdOportunidad</c>. No hace nada si
    /// VenPrev o esa columna no están.
    /// </summary>
    public void EnlazarPresupuesto(string codCliente, int numero, int idOportunidad)
    {
        // A blank customer or a number of zero or below does nothing.
        if (string.IsNullOrWhiteSpace(codCliente) || numero <= 0) return;

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();
        if (!ExisteTabla(connection, TablaPresupuestos)) return;

        var columnas = new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(connection, TablaPresupuestos).Keys,
            StringComparer.OrdinalIgnoreCase);
        if (!columnas.Contains("IdOportunidad")) return;

        Ejecutar(connection,
            $"UPDATE {C(TablaPresupuestos)} SET {C("IdOportunidad")} = ? " +
            $"WHERE {C("CodCliente")} = ? AND {C("Numero")} = ?",
            new List<object?> { idOportunidad <= 0 ? 0 : idOportunidad, codCliente.Trim(), numero });
    }

    /// <summary>
    /// Los albaranes ya facturados que vienen de un pedido ligado a una
    /// oportunidad, con su importe y su fecha de factura.
    /// </summary>
    /// <remarks>
    /// La segunda parte devuelta dice por qué no se ha podido calcular, o es
    /// <see langword="null"/> si sí.
    /// </remarks>
    public (List<ReglasPanelDelCrm.AlbaranFacturadoDeOportunidad> albaranes, string? motivoDeNoCalcular) ObtenerAlbaranesFacturados()
    {
        var resultado = new List<ReglasPanelDelCrm.AlbaranFacturadoDeOportunidad>();

        using DbConnection connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        // Each early return gives an empty list with a reason the panel can show to the user.
        if (!ExisteTabla(connection, TablaPresupuestos) || !ExisteTabla(connection, TablaAlbaranes))
            return (resultado, "No se ha encontrado VenPrev o VenAlba: el panel no puede decir cuánto se ha facturado.");

        var columnasPedidos = new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(connection, TablaPresupuestos).Keys,
            StringComparer.OrdinalIgnoreCase);
        if (!columnasPedidos.Contains("IdOportunidad"))
            return (resultado, "Falta la columna IdOportunidad en VenPrev: pase «Actualizar» para que el panel pueda seguir lo facturado.");

        var columnasAlbaranes = new HashSet<string>(
            DbEngineHelper.ObtenerColumnasTabla(connection, TablaAlbaranes).Keys,
            StringComparer.OrdinalIgnoreCase);
        // The four columns are checked in order, and the reason names the first one missing.
        foreach (string campo in new[] { "NumPedido", "NumAlbaran", "NumFactura", "CodCliente" })
        {
            if (!columnasAlbaranes.Contains(campo))
                return (resultado, "Falta la columna " + campo + " en VenAlba: el panel no puede decir cuánto se ha facturado.");
        }

        // Seccion is used only if it exists. When a table lacks it, that side uses "", so both
        // keys still agree when neither table has it.
        bool seccionEnPedidos = columnasPedidos.Contains("Seccion");
        bool seccionEnAlbaranes = columnasAlbaranes.Contains("Seccion");
        // FechaFactura is preferred over Fecha, and Total over BaseImponible.
        string? columnaFecha = Alguna(columnasAlbaranes, "FechaFactura", "Fecha");
        string? columnaTotal = Alguna(columnasAlbaranes, "Total", "BaseImponible");
        if (columnaFecha == null || columnaTotal == null)
            return (resultado, "Falta la fecha o el total en VenAlba: el panel no puede repartir lo facturado por meses.");

        // La clave del pedido: sección, cliente y número, sin los espacios del relleno.
        var oportunidadPorPedido = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only quotes linked to an opportunity and with a positive number enter the map. A
        // repeated key keeps the last row read.
        foreach (Dictionary<string, object?> pedido in Leer(connection, "SELECT * FROM " + C(TablaPresupuestos)))
        {
            int idOportunidad = Entero(pedido, "IdOportunidad");
            if (idOportunidad <= 0) continue;
            int numero = Entero(pedido, "Numero");
            if (numero <= 0) continue;
            string seccion = seccionEnPedidos ? Texto(pedido, "Seccion") : "";
            oportunidadPorPedido[ClaveDelPedido(seccion, Texto(pedido, "CodCliente"), numero)] = idOportunidad;
        }
        // No linked orders is not an error: the list is empty and there is no reason.
        if (oportunidadPorPedido.Count == 0)
            return (resultado, null);

        foreach (Dictionary<string, object?> albaran in Leer(connection, "SELECT * FROM " + C(TablaAlbaranes)))
        {
            // Delivery notes without an order number cannot match any key.
            int numeroDelPedido = Entero(albaran, "NumPedido");
            if (numeroDelPedido <= 0) continue;

            string codCliente = Texto(albaran, "CodCliente");
            string seccion = seccionEnAlbaranes ? Texto(albaran, "Seccion") : "";
            string clave = ClaveDelPedido(seccion, codCliente, numeroDelPedido);

            // The key built here must follow the same rule as the one from VenPrev, or no delivery
            // note will match.
            if (!oportunidadPorPedido.TryGetValue(clave, out int idOportunidad)) continue;
            // Lo que todavía no tiene factura no está facturado.
            if (Texto(albaran, "NumFactura").Length == 0) continue;
            // Invoiced delivery notes with no readable date are left out, because the panel
            // spreads the amounts by month.
            DateTime? fecha = Fecha(albaran, columnaFecha);
            if (fecha == null) continue;

            resultado.Add(new ReglasPanelDelCrm.AlbaranFacturadoDeOportunidad
            {
                IdOportunidad = idOportunidad,
                ClaveAlbaran = codCliente.Trim() + "|" + Texto(albaran, "NumAlbaran"),
                Importe = Numero(albaran, columnaTotal),
                FechaFactura = fecha
            });
        }

        return (resultado, null);
    }

    /// <summary>
    /// Each part is trimmed and joined with "|". For example, (" A ", "C01 ", 7) gives "A|C01|7",
    /// and a null section gives "|C01|7".
    /// </summary>
    private static string ClaveDelPedido(string seccion, string codCliente, int numero)
        => (seccion ?? "").Trim() + "|" + (codCliente ?? "").Trim() + "|"
           + numero.ToString(CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------
    //  Utilidades
    // ------------------------------------------------------------------

    private static bool ExisteTabla(DbConnection connection, string tabla) =>
        DbEngineHelper.ObtenerNombresTablas(connection).Any(n => string.Equals(n, tabla, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// DDL runs without parameters, with the text passed as it is.
    /// </summary>
    private static void Ddl(DbConnection connection, string sql)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    // Ejecutor de sentencias con parámetros posicionales: numera los ? del
    // texto en el orden de la lista y crea cada parámetro con la convención
    // de nombres del motor en que corre.
    private static void Ejecutar(DbConnection connection, string sql, List<object?> parametros)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        // Parameters are numbered from 1, in list order, to match the placeholders numbered in the
        // text.
        int i = 1;
        foreach (object? p in parametros)
        {
            // A null value goes out as DBNull.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), p ?? DBNull.Value);
        }
        command.ExecuteNonQuery();
    }

    // Lector: cada consulta se arma con una lista de objetos de parámetro.
    private static List<Dictionary<string, object?>> Leer(DbConnection connection, string sql, List<object?>? parametros = null)
    {
        var resultado = new List<Dictionary<string, object?>>();
        using DbCommand command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        int n = 1;
        // A null list means a query with no parameters.
        foreach (object? p in parametros ?? new List<object?>())
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(n++), p ?? DBNull.Value);
        }
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column names ignore case, so "codcliente" from PostgreSQL is found as "CodCliente".
            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // DBNull becomes null, so that all helpers treat it like a missing column.
                fila[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            resultado.Add(fila);
        }
        return resultado;
    }

    /// <summary>
    /// A missing column or a null value gives "". Anything else is converted to text and trimmed.
    /// </summary>
    private static string Texto(Dictionary<string, object?> fila, string campo) =>
        fila.TryGetValue(campo, out object? valor) && valor != null ? (valor.ToString() ?? "").Trim() : "";

    /// <summary>
    /// Text that does not parse gives 0. For example, "12" gives 12 and "" gives 0.
    /// </summary>
    private static int Entero(Dictionary<string, object?> fila, string campo) =>
        int.TryParse(Texto(fila, campo), NumberStyles.Any, CultureInfo.InvariantCulture, out int v) ? v : 0;

    private static decimal Numero(Dictionary<string, object?> fila, string campo)
    {
        string texto = Texto(fila, campo);
        // Texto uses ToString in the current culture, so that culture is tried first. For example,
        // "1,5" under a Spanish culture gives 1.5, and the invariant culture is the fallback.
        if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal d)) return d;
        if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
        // Values that parse in neither culture give 0.
        return 0m;
    }

    private static DateTime? Fecha(Dictionary<string, object?> fila, string campo)
    {
        if (!fila.TryGetValue(campo, out object? valor) || valor == null) return null;
        // A DateTime from the provider is returned as it is. Anything else is parsed as text in
        // the current culture, and null if it does not parse.
        if (valor is DateTime d) return d;
        return DateTime.TryParse(valor.ToString(), out DateTime parsed) ? parsed : (DateTime?)null;
    }

    private static bool Si(Dictionary<string, object?> fila, string campo)
    {
        if (!fila.TryGetValue(campo, out object? valor) || valor == null) return false;
        // Native booleans pass straight through. Other values are read as text by
        // ReglasPipeline.EsSi. A missing value is false.
        if (valor is bool b) return b;
        return ReglasPipeline.EsSi(valor.ToString());
    }
}
