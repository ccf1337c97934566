using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Repositories
{
    /// <summary>
    /// Registra en la tabla Vitacora de la BBDD de empresa las operaciones realizadas (documentos,
    /// entidades, conexiones, desconexiones, incidencias, copias de seguridad, importaciones,
    /// licencias) y la lee con los filtros del buscador. Es informativo: si falla no impide la operación.
    /// </summary>
    public sealed class AccessVitacoraRepository
    {
        /// <summary>
        /// Identificador escapado con las comillas propias del motor activo (Access o Postgres).
        /// </summary>
        private static string C(string identificador) =>
            SolvaDor.Shared.Data.DbEngineHelper.Comillas(identificador);

        /// <summary>
        /// Código de TipoDocumento de la Vitacora: Presupuesto=1, Pedido=2, Albarán=3, Factura=4
        /// en ventas, y 5 a 8 en el mismo orden en compras; 0 si no se reconoce.
        /// </summary>
        public static string ObtenerCodigoTipoDocumento(DocumentoConfig config)
        {
            // Compras se decide solo por «proveedor» en el contexto; el tipo se elige por
            // prioridad Factura > Albarán > Pedido > Presupuesto, así que un texto con «factura» y
            // «pedido» cuenta como factura.
            var compras = EsProveedor(config);
            if (EsFactura(config)) return compras ? "8" : "4";
            if (EsAlbaran(config)) return compras ? "7" : "3";
            if (EsPedido(config)) return compras ? "6" : "2";
            if (EsPresupuesto(config)) return compras ? "5" : "1";
            // Con la cadena de predicados actual no se llega aquí, porque EsPresupuesto es cierto
            // cuando fallan los demás; solo sirve como valor de reserva.
            return "0";
        }

        /// <summary>
        /// Registra (siempre, sin comprobar ningún ajuste) la desconexión del usuario en la empresa
        /// que se deja, con su propia conexión. Es best-effort, nunca detiene el cambio.
        /// </summary>
        public void RegistrarDesconexionEnEmpresa(EmpresaInfo empresaQueSeDeja)
        {
            try
            {
                // Se abre una conexión propia a la empresa que se deja, porque la de sesión puede
                // apuntar ya a la nueva; así la baja queda en la BBDD correcta.
                using var connection = DbEngineHelper.CrearConexionEmpresa(empresaQueSeDeja);
                connection.Open();
                RegistrarSiempre(
                    connection,
                    VitacoraAccion.Baja,
                    TipoSesion,
                    $"Desconexión de usuario (cambio de empresa, se deja: {empresaQueSeDeja.NombreEmpresa})");
            }
            catch (Exception ex)
            {
                // Se traga cualquier fallo (apertura, nombre nulo) para que el cambio de empresa
                // siga adelante.
                EscribirLogDiagnostico($"ERROR en RegistrarDesconexionEnEmpresa (se ignora): {ex}");
            }
        }

        /// <summary>
        /// Registra siempre una incidencia, sin mirar ningún ajuste; un mensaje vacío o solo con
        /// espacios no deja ni fila ni traza de diagnóstico.
        /// </summary>
        public void RegistrarIncidencia(string mensaje)
        {
            // Un mensaje vacío se descarta antes de tocar la BBDD.
            if (string.IsNullOrWhiteSpace(mensaje)) return;

            EscribirLogDiagnostico($"RegistrarIncidencia llamado (siempre se registra, sin comprobar ningún ajuste). Mensaje='{mensaje}'.");
                    RegistrarSiempre(null, VitacoraAccion.Alta, TipoIncidencia, mensaje);
        }

        /// <summary>
        /// Registra siempre la copia de seguridad como Modificación; un mensaje vacío se ignora.
        /// </summary>
        public void RegistrarCopiaSeguridad(string mensaje)
        {
            if (string.IsNullOrWhiteSpace(mensaje)) return;
                    RegistrarSiempre(null, VitacoraAccion.Modificacion, TipoCopiaSeguridad, mensaje);
        }

        /// <summary>
        /// Registra (siempre, sin comprobar el ajuste «Vitácora») la importación, recibiendo la
        /// conexión y transacción ya abiertas: así el registro se confirma o revierte junto con
        /// el resto de la importación.
        /// </summary>
        internal void RegistrarImportacion(
            DbConnection connection,
            DbTransaction transaction,
            string usuario,
            string mensaje)
        {
            // Un mensaje en blanco no registra nada y tampoco usa la transacción.
            if (string.IsNullOrWhiteSpace(mensaje)) return;
            // El usuario explícito sustituye al de la sesión; si viene en blanco, RegistrarSiempre
            // usa el actual.
            RegistrarSiempre(
                connection,
                VitacoraAccion.Alta,
                TipoImportacion,
                mensaje,
                transaction,
                usuario);
        }

        /// <summary>
        /// Registra (siempre, sin comprobar el ajuste «Vitácora») la operación «Registro Oficial».
        /// </summary>
        public void RegistrarRegistroOficial(string mensaje)
        {
            if (string.IsNullOrWhiteSpace(mensaje)) return;
            RegistrarSiempre(
                null,
                VitacoraAccion.Modificacion,
                TipoRegistroOficial,
                mensaje);
        }

        /// <summary>
        /// Registra (siempre, sin comprobar el ajuste «Vitácora») una operación de gestión de licencias.
        /// </summary>
        public void RegistrarLicencia(string mensaje)
        {
            if (string.IsNullOrWhiteSpace(mensaje)) return;
            RegistrarSiempre(
                null,
                VitacoraAccion.Modificacion,
                TipoLicencia,
                mensaje);
        }

        /// <summary>
        /// Busca en el contexto en minúsculas (ver Contexto), así que coincide sin distinguir
        /// mayúsculas.
        /// </summary>
        private static bool EsProveedor(DocumentoConfig config) =>
            Contexto(config).Contains("proveedor");

        private static bool EsFactura(DocumentoConfig config) =>
            config.EsFactura || Contexto(config).Contains("factura");

        /// <summary>
        /// El prefijo «alba» coincide tanto con «albarán» como con «albaran» sin tilde.
        /// </summary>
        private static bool EsAlbaran(DocumentoConfig config) =>
            !EsFactura(config) && Contexto(config).Contains("alba");

        /// <summary>
        /// Un documento sin texto «pedido» cuenta como pedido si usa el campo Pedido y este vale
        /// true; &amp;&amp; se evalúa antes que ||.
        /// </summary>
        private static bool EsPedido(DocumentoConfig config) =>
            !EsFactura(config) && !EsAlbaran(config) && (Contexto(config).Contains("pedido") || config.UsaCampoPedido && config.ValorPedido);

        private static bool EsPresupuesto(DocumentoConfig config) =>
            !EsFactura(config) && !EsAlbaran(config) && !EsPedido(config);

        /// <summary>
        /// Nombre descriptivo del tipo de documento según el contexto del DocumentoConfig
        /// (Presupuesto/Pedido/Albarán/Factura + Ventas/Compras).
        /// </summary>
        public static string ObtenerNombreTipoDocumento(DocumentoConfig config)
        {
            var tipo = EsProveedor(config) ? "Compras" : "Ventas";
            if (EsFactura(config)) return $"Factura {tipo}";
            if (EsAlbaran(config)) return $"Albarán {tipo}";
            if (EsPedido(config)) return $"Pedido {tipo}";
            return $"Presupuesto {tipo}";
        }

        /// <summary>
        /// Códigos de TipoDocumento conocidos y su nombre descriptivo.
        /// </summary>
        public static readonly (string Codigo, string Nombre)[] TiposConocidos =
        {
            ("1", "Presupuesto Ventas"), ("2", "Pedido Ventas"), ("3", "Albarán Ventas"), ("4", "Factura Ventas"),
            ("5", "Presupuesto Compras"), ("6", "Pedido Compras"), ("7", "Albarán Compras"), ("8", "Factura Compras"),
            (TipoArticulo, "Artículo"), (TipoProveedor, "Proveedor"), (TipoCliente, "Cliente"), (TipoSesion, "Sesión"),
            (TipoIncidencia, "Incidencia"), (TipoRegistroOficial, "Registro oficial"), (TipoCopiaSeguridad, "Copia de seguridad"),
            (TipoImportacion, "Importación"), (TipoLicencia, "Licencia")
        };

        /// <summary>
        /// Debe mantenerse en paralelo con TiposConocidos; se recortan los espacios, un código
        /// vacío o nulo da «(sin tipo)» y uno desconocido se muestra tal cual.
        /// </summary>
        public static string ObtenerNombreTipoPorCodigo(string? codigo) =>
            codigo?.Trim() switch
            {
                "1" => "Presupuesto Ventas",
                "2" => "Pedido Ventas",
                "3" => "Albarán Ventas",
                "4" => "Factura Ventas",
                "5" => "Presupuesto Compras",
                "6" => "Pedido Compras",
                "7" => "Albarán Compras",
                "8" => "Factura Compras",
                TipoArticulo => "Artículo",
                TipoProveedor => "Proveedor",
                TipoSesion => "Sesión",
                TipoCliente => "Cliente",
                TipoIncidencia => "Incidencia",
                TipoRegistroOficial => "Registro oficial",
                TipoCopiaSeguridad => "Copia de seguridad",
                TipoImportacion => "Importación",
                TipoLicencia => "Licencia",
                "" or null => "(sin tipo)",
                _ => $"(código {codigo})"
            };

        /// <summary>
        /// Junta enum, título, texto y tabla en un solo texto en minúsculas invariantes; los nulos
        /// pasan a vacío para que Join y Contains no fallen.
        /// </summary>
        private static string Contexto(DocumentoConfig config) =>
            string.Join(" ", [
                config.TipoDocumento.ToString(),
                config.TituloVentana ?? string.Empty,
                config.TextoTipoDocumento ?? string.Empty,
                config.TablaCabecera ?? string.Empty
            ]).ToLowerInvariant();

        // Códigos de TipoDocumento para las operaciones sin relación con
        // presupuesto/pedido/albarán/factura.
        public const string TipoSesion = "12";
        /// <summary>
        /// Los códigos caben en dos caracteres porque la columna TipoDocumento se recorta a 2 al
        /// insertar; un código de tres cifras quedaría truncado.
        /// </summary>
        public const string TipoArticulo = "10";
        public const string TipoProveedor = "11";
        public const string TipoCliente = "13";
        public const string TipoIncidencia = "14";
        public const string TipoRegistroOficial = "15";
        /// <summary>
        /// Copias de seguridad. Registro informativo, siempre se registra.
        /// </summary>
        public const string TipoCopiaSeguridad = "16";
        /// <summary>
        /// Importaciones, registradas dentro de la misma transacción que la importación.
        /// </summary>
        public const string TipoImportacion = "17";
        /// <summary>
        /// Gestión de licencias. Registro informativo, siempre se registra sin mirar el ajuste «Vitácora».
        /// </summary>
        public const string TipoLicencia = "18";
        /// <summary>
        /// Conexión y desconexión se registran siempre, sin mirar ningún ajuste, con la conexión de
        /// la empresa activa.
        /// </summary>
        public void RegistrarConexion(string nombreEmpresa)
        {
            EscribirLogDiagnostico($"RegistrarConexion llamado (siempre se registra, sin comprobar ningún ajuste). Empresa='{nombreEmpresa}'.");
                    RegistrarSiempre(
                null,
                VitacoraAccion.Alta,
                TipoSesion,
                $"Conexión de usuario (empresa: {nombreEmpresa})");
        }

        public void RegistrarDesconexion(string nombreEmpresa)
        {
            EscribirLogDiagnostico($"RegistrarDesconexion llamado (siempre se registra, sin comprobar ningún ajuste). Empresa='{nombreEmpresa}'.");
                    RegistrarSiempre(
                null,
                VitacoraAccion.Baja,
                TipoSesion,
                $"Desconexión de usuario (empresa: {nombreEmpresa})");
        }

/// <summary>
/// Traza en un fichero junto al ejecutable; registra también los mensajes de observaciones
/// completos, sin recortar.
/// </summary>
private static void EscribirLogDiagnostico(string texto)
        {
            try
            {
                var logPath = Path.Combine(AppContext.BaseDirectory, "diagnostico_vitacora.txt");
                // Si la escritura falla, por ejemplo por carpeta sin permisos, se pierde la traza
                // en silencio.
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} {texto}{Environment.NewLine}");
            }
            catch
            {
                // El log de diagnóstico nunca debe romper la operación que diagnostica.
            }
        }

        /// <summary>
        /// Registra una operación de un documento (alta/modificación/borrado) si el ajuste
        /// «Vitácora» de Valores por defecto está activado.
        /// </summary>
        public void Registrar(VitacoraAccion accion, DocumentoConfig config, string observaciones)
        {
            try
            {
                // Se leen los ajustes en cada llamada, así que un cambio del ajuste «Vitácora» se
                // aplica al momento.
                var usarVitacora = new AccessValoresPorDefectoRepository().Obtener().Vitacora;
                EscribirLogDiagnostico($"Registrar llamado. Accion={accion}, TipoDocumento={ObtenerCodigoTipoDocumento(config)} ({ObtenerNombreTipoDocumento(config)}), UsarVitacora={usarVitacora}, Observaciones='{observaciones}'");

                // Con la Vitácora desactivada solo queda la traza de diagnóstico, no la fila.
                if (!usarVitacora) return;
                RegistrarSiempre(null, accion, ObtenerCodigoTipoDocumento(config), observaciones);
            }
            catch (Exception ex)
            {
                EscribirLogDiagnostico($"ERROR en Registrar (se ignora): {ex}");
            }
        }

        /// <summary>
        /// Ajuste propio de la categoría según el código de la Vitacora (Artículo, Proveedor,
        /// Cliente); cualquier otro código no tiene ajuste propio y se considera activo.
        /// </summary>
        private static bool CategoriaIndividualActiva(
            SolvaDor.Modules.Tablas.ValoresPorDefecto.Models.ValoresPorDefecto valores,
            string codigoTipo)
        {
            if (codigoTipo == TipoArticulo) return valores.VitacoraArticulos;
            if (codigoTipo == TipoProveedor) return valores.VitacoraProveedores;
            if (codigoTipo == TipoCliente) return valores.VitacoraClientes;
            return true;
        }

        /// <summary>
        /// Exige a la vez el ajuste general y el de la categoría; los códigos sin ajuste propio
        /// solo dependen del general.
        /// </summary>
        public void RegistrarEntidad(VitacoraAccion accion, string codigoTipo, string observaciones)
        {
            try
            {
                var valores = new AccessValoresPorDefectoRepository().Obtener();
                var vitacoraGeneral = valores.Vitacora;
                var categoriaActiva = CategoriaIndividualActiva(valores, codigoTipo);
                EscribirLogDiagnostico($"RegistrarEntidad llamado. Accion={accion}, TipoDocumento={codigoTipo}, UsarVitacora={vitacoraGeneral}, CategoriaIndividualActiva={categoriaActiva}, Observaciones='{observaciones}'");

                if (!vitacoraGeneral || !categoriaActiva) return;
                RegistrarSiempre(null, accion, codigoTipo, observaciones);
            }
            catch (Exception ex)
            {
                EscribirLogDiagnostico($"ERROR en RegistrarEntidad (se ignora): {ex}");
            }
        }

        /// <summary>
        /// Igual que RegistrarEntidad, pero lee los ajustes e inserta por la conexión del llamador,
        /// que debe estar ya abierta y que no se cierra aquí.
        /// </summary>
        public void RegistrarEntidadEnConexion(
            DbConnection connection,
            VitacoraAccion accion,
            string codigoTipo,
            string observaciones)
        {
            try
            {
                // Los ajustes se leen de esta misma conexión, que puede ser de otra empresa
                // distinta de la activa.
                var valores = new AccessValoresPorDefectoRepository().Obtener(connection);
                var vitacoraGeneral = valores.Vitacora;
                var categoriaActiva = CategoriaIndividualActiva(valores, codigoTipo);
                EscribirLogDiagnostico($"RegistrarEntidadEnConexion llamado. Accion={accion}, TipoDocumento={codigoTipo}, UsarVitacora={vitacoraGeneral}, CategoriaIndividualActiva={categoriaActiva}, Observaciones='{observaciones}'");

                if (!vitacoraGeneral || !categoriaActiva) return;
                RegistrarSiempre(connection, accion, codigoTipo, observaciones);
            }
            catch (Exception ex)
            {
                EscribirLogDiagnostico($"ERROR en RegistrarEntidadEnConexion (se ignora): {ex}");
            }
        }

        /// <summary>
        /// Escribe una fila en la tabla Vitacora SIN comprobar el ajuste «Vitácora». Usa la
        /// conexión indicada o, si no hay, una propia con la empresa activa (Access o PostgreSQL).
        /// </summary>
        private void RegistrarSiempre(
            DbConnection? connection,
            VitacoraAccion accion,
            string codigoTipoDocumento,
            string observaciones,
            DbTransaction? transaction = null,
            string? usuario = null)
        {
            // Solo se cierra la conexión creada aquí; la recibida sigue siendo del llamador.
            DbConnection? ownedConnection = null;
            try
            {
                var conn = connection;
                if (connection is null)
                {
                    conn = AppSession.CrearConexionEmpresa();
                    ownedConnection = conn;
                }

                // Una conexión recibida no se abre aquí: debe llegar ya abierta.
                if (ownedConnection is not null) ownedConnection.Open();

                var tabla = ResolverTabla(conn!, "Vitacora");
                var esPostgreSql = conn is Npgsql.NpgsqlConnection;
                EscribirLogDiagnostico($"RegistrarSiempre: motor={(esPostgreSql ? "Postgres" : "Access")}. Tabla resuelta='{tabla}'.");

                using var command = conn!.CreateCommand();
                // Sin asignar la transacción, un comando sobre una conexión con transacción
                // abierta falla, y la fila no se confirmaría ni revertiría con la importación.
                if (transaction is not null) command.Transaction = transaction;
                command.CommandText =
                    $@"INSERT INTO {C(tabla)} ({C("Usuario")}, {C("Fecha")}, {C("Accion")}, {C("TipoDocumento")}, {C("Observaciones")}) " +
                    $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)})";
                // Los recortes igualan los anchos de columna: Usuario 20, Accion 2, TipoDocumento
                // 2, Observaciones 255. Por ejemplo, un texto de 300 caracteres se guarda con los
                // 255 primeros.
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), RecortarTexto(string.IsNullOrWhiteSpace(usuario) ? ObtenerUsuarioActual() : usuario, 20));
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), DateTime.Now);
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(3), RecortarTexto(((int)accion).ToString(), 2));
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(4), RecortarTexto(codigoTipoDocumento, 2));
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(5), RecortarTexto(observaciones, 255));

                var filasAfectadas = command.ExecuteNonQuery();
                EscribirLogDiagnostico($"INSERT ejecutado correctamente. Filas afectadas={filasAfectadas}.");
            }
            catch (Exception ex)
            {
                // Dentro de la transacción de importación en PostgreSQL el fallo se propaga al
                // llamador, porque la transacción ha quedado inservible; en los demás casos se traga.
                EscribirLogDiagnostico($"ERROR al escribir la fila (se ignora): {ex}");
                if (transaction?.Connection is Npgsql.NpgsqlConnection) throw;
            }
            finally
            {
                ownedConnection?.Dispose();
            }
        }

        /// <summary>
        /// Un nulo pasa a vacío; por ejemplo RecortarTexto("abc", 2) da "ab".
        /// </summary>
        private static string RecortarTexto(string? texto, int longitudMaxima)
        {
            texto = texto ?? string.Empty;
            return texto.Length <= longitudMaxima ? texto : texto[..longitudMaxima];
        }

        private static string ObtenerUsuarioActual() =>
            AppSession.UsuarioActualOElDeWindows();

        /// <summary>
        /// Filtros del buscador de Vitacora (todos opcionales): rango de fechas, usuario,
        /// tipo de operación, código de TipoDocumento (TiposConocidos) y un
        /// fragmento de texto dentro de Observaciones.
        /// </summary>
        public sealed class VitacoraFiltro
        {
            public DateTime? FechaDesde { get; set; }
            public DateTime? FechaHasta { get; set; }
            public string? Usuario { get; set; }
            public VitacoraAccion? Accion { get; set; }
            public string? CodigoTipo { get; set; }
            public string? TextoObservaciones { get; set; }
        }

        /// <summary>Una fila de la Vitacora, ya con los campos en sus tipos reales.</summary>
        public sealed class VitacoraFila
        {
            public DateTime? Fecha { get; set; }
            public string Usuario { get; set; } = "";
            public VitacoraAccion? Accion { get; set; }
            public string CodigoTipo { get; set; } = "";
            public string Observaciones { get; set; } = "";
        }

        /// <summary>
        /// Lee la Vitacora de la empresa activa aplicando el filtro, ordenada por fecha
        /// descendente (lo más reciente primero). Sin ningún criterio, devuelve la Vitacora entera.
        /// </summary>
        public List<VitacoraFila> ObtenerFiltrado(VitacoraFiltro filtro)
        {
            var resultado = new List<VitacoraFila>();
            try
            {
                using var connection = AppSession.CrearConexionEmpresa();
                connection.Open();
                var tabla = ResolverTabla(connection, "Vitacora");
                // Si la tabla no existe se devuelve la lista vacía en lugar de lanzar un error de
                // SQL.
                if (!DbEngineHelper.ObtenerNombresTablas(connection).Any(n => n.Equals(tabla, StringComparison.OrdinalIgnoreCase)))
                    return resultado;

                var condiciones = new List<string>();
                var parametros = new List<object?>();
                int contadorParam = 1;

                if (filtro.FechaDesde is not null)
                {
                    condiciones.Add($"{C("Fecha")} >= {DbEngineHelper.Placeholder(contadorParam++)}");
                    // Desde el comienzo del día indicado: la hora de FechaDesde se descarta.
                    parametros.Add(filtro.FechaDesde.Value.Date);
                }
                if (filtro.FechaHasta is not null)
                {
                    condiciones.Add($"{C("Fecha")} <= {DbEngineHelper.Placeholder(contadorParam++)}");
                    // Hasta el final del día incluido: 5/3 pasa a 5/3 23:59:59. Las filas en el
                    // último segundo fraccionario quedan fuera.
                    parametros.Add(filtro.FechaHasta.Value.Date.AddDays(1).AddSeconds(-1));
                }
                if (filtro.Accion is not null)
                {
                    condiciones.Add($"{C("Accion")} = {DbEngineHelper.Placeholder(contadorParam++)}");
                    // Accion se guarda como texto, así que se compara con el entero convertido en
                    // cadena.
                    parametros.Add(((int)filtro.Accion.Value).ToString());
                }
                if (!string.IsNullOrWhiteSpace(filtro.CodigoTipo))
                {
                    condiciones.Add($"{C("TipoDocumento")} = {DbEngineHelper.Placeholder(contadorParam++)}");
                    parametros.Add(filtro.CodigoTipo.Trim());
                }

                var sql = $"SELECT {C("Usuario")}, {C("Fecha")}, {C("Accion")}, {C("TipoDocumento")}, {C("Observaciones")} FROM {C(tabla)}";
                if (condiciones.Count > 0)
                    sql += " WHERE " + string.Join(" AND ", condiciones);

                using var command = connection.CreateCommand();
                command.CommandText = sql;
                // Los parámetros se añaden en el orden de los marcadores, del 1 en adelante, como
                // exigen los marcadores posicionales de OleDb.
                for (int i = 0; i < parametros.Count; i++)
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), parametros[i]);

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var usuario = reader.IsDBNull(0) ? "" : reader.GetValue(0)?.ToString() ?? "";
                    DateTime? fecha = null;
                    if (!reader.IsDBNull(1))
                    {
                        try { fecha = Convert.ToDateTime(reader.GetValue(1)); }
                        catch { /* fecha no reconocida, se deja en null */ }
                    }
                    var accionNum = reader.IsDBNull(2) ? "" : reader.GetValue(2)?.ToString()?.Trim() ?? "";
                    // Un valor que no es un número definido en VitacoraAccion deja Accion en null
                    // en vez de descartar la fila.
                    VitacoraAccion? accion = int.TryParse(accionNum, out var a) && Enum.IsDefined(typeof(VitacoraAccion), a)
                        ? (VitacoraAccion)a
                        : null;
                    var codigoTipo = reader.IsDBNull(3) ? "" : reader.GetValue(3)?.ToString()?.Trim() ?? "";
                    var observaciones = reader.IsDBNull(4) ? "" : reader.GetValue(4)?.ToString() ?? "";

                    // Usuario y Observaciones se filtran aquí, por fragmento y sin distinguir
                    // mayúsculas/minúsculas.
                    if (!string.IsNullOrWhiteSpace(filtro.Usuario) &&
                        usuario.IndexOf(filtro.Usuario.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (!string.IsNullOrWhiteSpace(filtro.TextoObservaciones) &&
                        observaciones.IndexOf(filtro.TextoObservaciones.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    resultado.Add(new VitacoraFila
                    {
                        Fecha = fecha,
                        Usuario = usuario,
                        Accion = accion,
                        CodigoTipo = codigoTipo,
                        Observaciones = observaciones
                    });
                }
            }
            catch
            {
                // No conseguir leer la Vitacora (base de datos inaccesible, columna con nombre
                // distinto...) no debe abortar el buscador.
            }

            // Más reciente primero; las fechas sin dato van al final.
            return resultado
                .OrderByDescending(f => f.Fecha ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// Busca en la Vitacora las altas con el código de traspaso indicado cuyas Observaciones
        /// acaban en <paramref name="sufijoDestino"/> y devuelve el número de origen (el «Nº n a …»
        /// del texto) de la más reciente; null si no hay ninguna o no se puede leer la Vitacora.
        /// </summary>
        public static int? BuscarNumeroOrigenPorSufijo(string codigoTipoTraspaso, string sufijoDestino)
        {
            try
            {
                using var connection = AppSession.CrearConexionEmpresa();
                connection.Open();
                var tabla = ResolverTabla(connection, "Vitacora");
                if (!DbEngineHelper.ObtenerNombresTablas(connection).Any(n => n.Equals(tabla, StringComparison.OrdinalIgnoreCase)))
                    return null;

                using var command = connection.CreateCommand();
                command.CommandText =
                    $"SELECT {C("Observaciones")}, {C("Fecha")} FROM {C(tabla)} " +
                    $"WHERE {C("Accion")} = {DbEngineHelper.Placeholder(1)} AND {C("TipoDocumento")} = {DbEngineHelper.Placeholder(2)}";
                // "1" es el texto con que se guarda la acción de alta, por lo que este valor
                // depende de la numeración de VitacoraAccion.
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), "1");
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codigoTipoTraspaso);
                using var reader = command.ExecuteReader();
                if (reader is null)
                    return null;

                var candidatos = new List<(DateTime Fecha, int NumeroOrigen)>();
                while (reader.Read())
                {
                    var observaciones = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0)?.ToString() ?? string.Empty;
                    // El sufijo se compara sin distinguir mayúsculas y debe estar al final del
                    // texto.
                    if (!observaciones.EndsWith(sufijoDestino, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Ejemplo: «Traspaso Nº 42 a Factura 7» da 42. Los números iguales a cero,
                    // negativos o demasiado grandes para int se saltan.
                    var m = Regex.Match(observaciones, @"Nº\s*(\d+)\s+a\s+");
                    if (!m.Success || !int.TryParse(m.Groups[1].Value, out var num) || num <= 0)
                        continue;
                    var fecha = DateTime.MinValue;
                    if (!reader.IsDBNull(1))
                    {
                        try { fecha = Convert.ToDateTime(reader.GetValue(1)); }
                        catch { /* fecha no reconocida → cae al final por MinValue */ }
                    }
                    candidatos.Add((fecha, num));
                }
                // Si hay fechas repetidas, gana la primera que devuelve la BBDD, porque
                // OrderByDescending es estable.
                return candidatos.Count > 0 ? candidatos.OrderByDescending(c => c.Fecha).First().NumeroOrigen : null;
            }
            catch
            {
                // Mejor esfuerzo: si no se puede leer la Vitacora se devuelve null y el llamador
                // usa el comportamiento por defecto.
                return null;
            }
        }

        /// <summary>
        /// Nombre real de la tabla en la BBDD, resuelto sin distinguir mayúsculas/minúsculas.
        /// </summary>
        private static string ResolverTabla(DbConnection connection, string nombre)
        {
            // Si no se encuentra, se devuelve el nombre pedido, y las consultas siguientes fallan
            // o se saltan con la comprobación de existencia.
            foreach (var item in DbEngineHelper.ObtenerNombresTablas(connection))
            {
                if (item.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return nombre;
        }
}
}
