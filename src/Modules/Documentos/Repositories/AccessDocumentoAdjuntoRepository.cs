using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Repositories
{
    /// <summary>
    /// Documentos adjuntos. Tanto los documentos de venta como las oportunidades del CRM
    /// guardan sus adjuntos en la misma tabla "DocumentosAdjuntos", distinguidos por su tipo
    /// de documento.
    /// </summary>
    public sealed class AccessDocumentoAdjuntoRepository
    {
        /// <summary>Clave "TipoDocumento" que distingue los adjuntos de oportunidades del CRM
        /// de los de documentos de venta -- ambos comparten la tabla "DocumentosAdjuntos".</summary>
        public const string TipoActividadCrm = "20";

        /// <summary>Tamaño a partir del cual se avisa antes de adjuntar un fichero:
        /// 200 KB = 200 × 1024 bytes.</summary>
        public const long AvisoTamanoBytes = 200L * 1024;

        /// <summary>
        /// The existence checks compare against this name ignoring case, and the real spelling is
        /// then taken from the catalog.
        /// </summary>
        private const string NombreTabla = "DocumentosAdjuntos";

        /// <summary>Envuelve con las comillas del motor activo el nombre de una tabla/columna
        /// ya resuelto contra el nombre real de la base de datos.</summary>
        private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

        /// <summary>Nombre real de una tabla en la empresa actual, ignorando mayúsculas/minúsculas;
        /// devuelve el nombre tal cual si no existe.</summary>
        private static string ResolverTabla(DbConnection cn, string nombre)
        {
            // Falls back to the requested name, so a missing table surfaces as an error from the
            // query itself rather than here.
            return DbEngineHelper.ObtenerNombresTablas(cn)
                       .FirstOrDefault(n => n.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                   ?? nombre;
        }

        /// <summary>
        /// Conjunto de nombres reales de columna de una tabla, leídos del catálogo de la base
        /// de datos, sin distinguir mayúsculas/minúsculas.
        /// </summary>
        private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
        {
            return new HashSet<string>(DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Nombre real de una columna presente en la tabla, ignorando mayúsculas/
        /// minúsculas. Devuelve el propio nombre pedido si no se encuentra.</summary>
        private static string ResolverCampo(HashSet<string> campos, string candidato)
        {
            // Falls back to the requested name, so a missing column surfaces as an SQL error when
            // the statement runs.
            return campos.FirstOrDefault(c => c.Equals(candidato, StringComparison.OrdinalIgnoreCase))
                   ?? candidato;
        }

        /// <summary>
        /// Punto de trazado de diagnóstico; actualmente no escribe nada.
        /// </summary>
        private static void Traza(string mensaje)
        {
        }

        /// <summary>Traza el tipo con que el catálogo describe una columna, o que no aparece
        /// en él.</summary>
        private static void TrazaColumna(Dictionary<string, DbEngineHelper.ColumnaInfo> tipos, string campoResuelto, string etiqueta)
        {
            if (tipos.TryGetValue(campoResuelto, out var info))
                Traza($"Columna {etiqueta} (resuelta como '{campoResuelto}'): EsTexto={info.EsTexto}, EsNumerico={info.EsNumerico}, EsFechaHora={info.EsFechaHora}, EsBooleano={info.EsBooleano}, MaxLength={info.MaxLength}");
            else
                Traza($"Columna {etiqueta} (resuelta como '{campoResuelto}'): NO aparece en ObtenerColumnasConTipo -- ValorSegunTipoColumna la deja tal cual viene.");
        }

        /// <summary>
        /// Ajusta un valor al tipo real de su columna antes de pasarlo como parámetro: un valor
        /// numérico va como texto si la columna es de texto, y un valor de texto va como entero
        /// si la columna es numérica y el texto es un número. Si la columna no aparece en el
        /// catálogo, el valor se devuelve tal cual.
        /// </summary>
        private static object ValorSegunTipoColumna(
            Dictionary<string, DbEngineHelper.ColumnaInfo> tipos,
            string campoResuelto,
            object valorComoViene,
            bool valorEsNumericoPorDefecto)
        {
            // The lookup uses the resolved name, so the caller must resolve the column with
            // ResolverCampo before calling this.
            if (!tipos.TryGetValue(campoResuelto, out var info))
                return valorComoViene;

            // For example, Numero 15 sent to a text column goes as "15". Invariant culture keeps
            // it free of group separators.
            if (info.EsTexto && valorEsNumericoPorDefecto)
                return Convert.ToString(valorComoViene, CultureInfo.InvariantCulture) ?? string.Empty;

            if (info.EsNumerico && !valorEsNumericoPorDefecto)
            {
                string texto = (valorComoViene?.ToString() ?? string.Empty);
                // NumberStyles.Any also accepts signs, spaces and separators, so " 1,000 " parses
                // as 1000 under invariant culture. Text that isn't a number is sent as it came,
                // and null becomes DBNull.
                return int.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out int n)
                    ? (object)n
                    : (object)valorComoViene ?? DBNull.Value;
            }

            return valorComoViene;
        }

        private static void Ejecutar(DbConnection cn, string sql, List<object> parametros)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < parametros.Count; i++)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), parametros[i] ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        private static int SiguienteCodigo(DbConnection cn, string tabla, string campoClave)
        {
            // El siguiente código es el más alto existente + 1
            string sql = "SELECT MAX(" + C(campoClave) + ") FROM " + C(tabla);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            object r = cmd.ExecuteScalar();
            if (r == null || r == DBNull.Value) return 1;
            return Convert.ToInt32(r, CultureInfo.InvariantCulture) + 1;
        }

        private static string GetString(DbDataReader rd, string campo)
        {
            try
            {
                int i = rd.GetOrdinal(campo);
                // GetOrdinal throws when the column is absent; the catch turns a missing column or
                // an unconvertible value into the default.
                if (i >= 0 && !rd.IsDBNull(i)) return rd.GetValue(i)?.ToString() ?? string.Empty;
            }
            catch { }
            return string.Empty;
        }

        private static int GetInt(DbDataReader rd, string campo)
        {
            try
            {
                int i = rd.GetOrdinal(campo);
                if (i >= 0 && !rd.IsDBNull(i)) return Convert.ToInt32(rd.GetValue(i), CultureInfo.InvariantCulture);
            }
            catch { }
            return 0;
        }

        private static long GetLong(DbDataReader rd, string campo)
        {
            try
            {
                int i = rd.GetOrdinal(campo);
                if (i >= 0 && !rd.IsDBNull(i)) return Convert.ToInt64(rd.GetValue(i), CultureInfo.InvariantCulture);
            }
            catch { }
            return 0;
        }

        private static DateTime GetDate(DbDataReader rd, string campo)
        {
            try
            {
                int i = rd.GetOrdinal(campo);
                if (i >= 0 && !rd.IsDBNull(i)) return Convert.ToDateTime(rd.GetValue(i), CultureInfo.InvariantCulture);
            }
            catch { }
            // A missing or unreadable date becomes the current time, so such rows sort as the
            // newest in the lists.
            return DateTime.Now;
        }

        /// <summary>
        /// Carpeta donde se guardan los ficheros adjuntos de ESTA empresa: la carpeta de
        /// ficheros configurada (EmpresaInfo.PathFicheros) + "Documentos"; la subcarpeta por
        /// tercero se añade al guardar.
        /// </summary>
        private static string ResolverCarpetaBaseEmpresa()
        {
            var empresa = AppSession.CurrentCompany
                ?? throw new InvalidOperationException("No hay ninguna empresa seleccionada -- no se puede determinar dónde guardar el fichero adjunto.");
            // A missing path is refused before anything is copied, so no file is left behind
            // without a record.
            if (string.IsNullOrWhiteSpace(empresa.PathFicheros))
                throw new InvalidOperationException(
                    "Esta empresa no tiene configurada una carpeta de ficheros (campo \"Path\" en Permisos > Empresas) -- " +
                    (empresa.Motor == SolvaDor.Shared.Config.MotorBaseDatos.Postgres
                        ? "esto es normal en una empresa con motor Postgres, donde ese campo no se usa. De momento, adjuntar documentos solo está disponible para empresas con motor Access; dilo si hace falta también para Postgres."
                        : "revisa la ficha de la empresa en Permisos > Empresas."));
            string carpeta = Path.Combine(empresa.PathFicheros, "Documentos");
            // CreateDirectory does nothing if the folder already exists, so calling this every
            // time is harmless.
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        /// <summary>Sustituye por '_' los caracteres no válidos para nombre de carpeta.
        /// Si el resultado queda vacío, se usa un nombre genérico en su lugar.</summary>
        private static string SanearNombreCarpeta(string texto)
        {
            // Only the invalid file-name characters of the current OS are replaced, so ".." stays
            // as it is. The text is trimmed first, so the folder matches the trimmed CodTercero
            // that gets stored.
            string saneado = new string((texto ?? string.Empty).Trim()
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
                .ToArray());
            return string.IsNullOrWhiteSpace(saneado) ? "SinCodigo" : saneado;
        }

        /// <summary>
        /// Lista los adjuntos de un documento concreto (tipo + serie + número) -- ordenados
        /// del más reciente al más antiguo. Si la tabla aún no existe en esta base de datos,
        /// devuelve lista vacía sin consultar nada.
        /// </summary>
        public List<DocumentoAdjunto> ObtenerAdjuntos(string tipoDocumento, string seccion, int numero)
        {
            Traza($"ObtenerAdjuntos INICIO. tipoDocumento='{tipoDocumento}', seccion='{seccion}', numero={numero}");
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            bool existe = DbEngineHelper.ObtenerNombresTablas(cn).Any(n => n.Equals(NombreTabla, StringComparison.OrdinalIgnoreCase));
            // Checking for the table first lets a database without DocumentosAdjuntos show an
            // empty list instead of an SQL error.
            if (!existe)
            {
                Traza("La tabla 'DocumentosAdjuntos' todavía no existe en esta base de datos -- se devuelve lista vacía sin consultar nada.");
                return new List<DocumentoAdjunto>();
            }
            string tabla = ResolverTabla(cn, NombreTabla);
            var campos = ObtenerCampos(cn, tabla);
            var tipos = DbEngineHelper.ObtenerColumnasConTipo(cn, tabla);
            string campoSeccion = ResolverCampo(campos, "Seccion");
            string campoNumero = ResolverCampo(campos, "Numero");
            string campoTipo = ResolverCampo(campos, "TipoDocumento");
            Traza($"Tabla resuelta='{tabla}'. Campos resueltos: TipoDocumento='{campoTipo}', Seccion='{campoSeccion}', Numero='{campoNumero}'.");
            TrazaColumna(tipos, campoTipo, "TipoDocumento");
            TrazaColumna(tipos, campoSeccion, "Seccion");
            TrazaColumna(tipos, campoNumero, "Numero");
            string sql =
                $"SELECT * FROM {C(tabla)} WHERE {C(campoTipo)} = {DbEngineHelper.Placeholder(1)} " +
                $"AND {C(campoSeccion)} = {DbEngineHelper.Placeholder(2)} " +
                $"AND {C(campoNumero)} = {DbEngineHelper.Placeholder(3)}";
            using var cmdTrima = cn.CreateCommand();
            cmdTrima.CommandText = sql;
            // TipoDocumento and Seccion come as text and Numero as an int; each is converted to
            // the column's real type so the comparison works whether the column is text or
            // numeric.
            object paramTipo = ValorSegunTipoColumna(tipos, campoTipo, tipoDocumento, valorEsNumericoPorDefecto: false);
            object paramSeccion = ValorSegunTipoColumna(tipos, campoSeccion, seccion, valorEsNumericoPorDefecto: false);
            object paramNumero = ValorSegunTipoColumna(tipos, campoNumero, numero, valorEsNumericoPorDefecto: true);
            Traza($"SQL='{sql}'. Parametro1 TipoDocumento: valor='{paramTipo}' tipo.NET={paramTipo.GetType().Name}. " +
                  $"Parametro2 Seccion: valor='{paramSeccion}' tipo.NET={paramSeccion.GetType().Name}. " +
                  $"Parametro3 Numero: valor='{paramNumero}' tipo.NET={paramNumero.GetType().Name}.");
            DbEngineHelper.AgregarParametro(cmdTrima, DbEngineHelper.NombreParametro(1), paramTipo);
            DbEngineHelper.AgregarParametro(cmdTrima, DbEngineHelper.NombreParametro(2), paramSeccion);
            DbEngineHelper.AgregarParametro(cmdTrima, DbEngineHelper.NombreParametro(3), paramNumero);
            DbDataReader lector;
            try
            {
                lector = cmdTrima.ExecuteReader();
            }
            catch (Exception ex)
            {
                Traza("ExecuteReader LANZÓ EXCEPCIÓN: " + ex.GetType().Name + ": " + DbEngineHelper.ExtraerDetalleError(ex));
                // The error is traced and then rethrown unchanged, so callers still see the
                // original exception.
                throw;
            }
            using (lector)
            {
                var lista = new List<DocumentoAdjunto>();
                while (lector.Read()) lista.Add(Mapear(lector));
                Traza($"ObtenerAdjuntos FIN. Filas devueltas={lista.Count}.");
                // Rows are sorted in memory rather than with ORDER BY, so an unreadable date,
                // which becomes now, still sorts at the top.
                return lista.OrderByDescending(a => a.FechaAdjunto).ToList();
            }
        }

        private static DocumentoAdjunto Mapear(DbDataReader rd)
        {
            return new DocumentoAdjunto
            {
                CodAdjunto = GetInt(rd, "CodAdjunto"),
                TipoDocumento = GetString(rd, "TipoDocumento"),
                Seccion = GetString(rd, "Seccion"),
                Numero = GetInt(rd, "Numero"),
                CodTercero = GetString(rd, "CodTercero"),
                NombreFichero = GetString(rd, "NombreFichero"),
                RutaFichero = GetString(rd, "RutaFichero"),
                TamanoBytes = GetLong(rd, "TamanoBytes"),
                FechaAdjunto = GetDate(rd, "FechaAdjunto"),
                Usuario = GetString(rd, "Usuario")
            };
        }

        /// <summary>
        /// Lista los adjuntos de una oportunidad del CRM -- comparte tabla con los de
        /// documentos, se filtra por TipoDocumento='20' y Seccion=identificador de la oportunidad.
        /// </summary>
        public List<DocumentoAdjunto> ObtenerAdjuntosDeOportunidad(int idOportunidad)
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            bool existe = DbEngineHelper.ObtenerNombresTablas(cn).Any(n => n.Equals(NombreTabla, StringComparison.OrdinalIgnoreCase));
            if (!existe) return new List<DocumentoAdjunto>();
            string tabla = ResolverTabla(cn, NombreTabla);
            var campos = ObtenerCampos(cn, tabla);
            var tipos = DbEngineHelper.ObtenerColumnasConTipo(cn, tabla);
            string campoTipo = ResolverCampo(campos, "TipoDocumento");
            string campoSeccion = ResolverCampo(campos, "Seccion");
            string sql = $"SELECT * FROM {C(tabla)} WHERE {C(campoTipo)} = {DbEngineHelper.Placeholder(1)} AND {C(campoSeccion)} = {DbEngineHelper.Placeholder(2)}";
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorSegunTipoColumna(tipos, campoTipo, TipoActividadCrm, valorEsNumericoPorDefecto: false));
            // The opportunity id goes in Seccion as invariant text, for example 42 becomes "42",
            // and Numero is not filtered. AgregarAdjunto must be called with the same Seccion text
            // and type "20" for the attachment to appear here.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), ValorSegunTipoColumna(tipos, campoSeccion, idOportunidad.ToString(CultureInfo.InvariantCulture), valorEsNumericoPorDefecto: false));
            using var rd = cmd.ExecuteReader();
            var lista = new List<DocumentoAdjunto>();
            while (rd.Read()) lista.Add(Mapear(rd));
            return lista.OrderByDescending(a => a.FechaAdjunto).ToList();
        }

        /// <summary>
        /// Copia el fichero elegido a la subcarpeta del tercero (creándola si no existe), con
        /// la fecha y hora delante del nombre; si ya existe un fichero con ese nombre, se le
        /// añade además un ordinal. Devuelve el registro ya guardado en la tabla
        /// DocumentosAdjuntos de esta empresa.
        /// </summary>
        public DocumentoAdjunto AgregarAdjunto(string tipoDocumento, string seccion, int numero, string codTercero, string rutaOrigen)
        {
            Traza($"AgregarAdjunto INICIO. tipoDocumento='{tipoDocumento}', seccion='{seccion}', numero={numero}, codTercero='{codTercero}', rutaOrigen='{rutaOrigen}'");
            // A missing source is refused before any folder is created or any code is reserved.
            if (!File.Exists(rutaOrigen))
                throw new FileNotFoundException("No se encuentra el fichero a adjuntar.", rutaOrigen);

            string baseEmpresa = ResolverCarpetaBaseEmpresa();
            string subcarpeta = SanearNombreCarpeta(codTercero);
            string carpetaDestino = Path.Combine(baseEmpresa, subcarpeta);
            Directory.CreateDirectory(carpetaDestino);

            string nombre = Path.GetFileName(rutaOrigen);
            // The timestamp has one-second resolution. For example, "factura.pdf" becomes
            // "20240101_093000_factura.pdf", and a clash within the same second becomes
            // "..._1_factura.pdf", then "_2_", and so on.
            string stampado = $"{DateTime.Now:yyyyMMdd_HHmmss}_{nombre}";
            string rutaDestino = Path.Combine(carpetaDestino, stampado);
            int ordinal = 1;
            while (File.Exists(rutaDestino))
            {
                // The time is read again on each try, so the loop also ends once the clock moves
                // to the next second.
                rutaDestino = Path.Combine(carpetaDestino, $"{DateTime.Now:yyyyMMdd_HHmmss}_{ordinal}_{nombre}");
                ordinal++;
            }
            // The file is copied before the row is inserted; if the INSERT fails, the copy stays
            // in the folder with no record.
            File.Copy(rutaOrigen, rutaDestino);

            // The size is taken from the copy, not the source, so the stored value matches what is
            // on disk.
            long tamano = new FileInfo(rutaDestino).Length;
            var adjunto = new DocumentoAdjunto
            {
                TipoDocumento = tipoDocumento,
                Seccion = seccion,
                Numero = numero,
                CodTercero = codTercero.Trim(),
                NombreFichero = nombre,
                RutaFichero = Path.Combine("Documentos", subcarpeta, Path.GetFileName(rutaDestino)),
                TamanoBytes = tamano,
                FechaAdjunto = DateTime.Now,
                Usuario = AppSession.CurrentUser?.Usuario ?? string.Empty
            };

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            // Cada columna se resuelve contra el nombre real con que está creada en la tabla:
            // CodAdjunto, TipoDocumento, Seccion, Numero, CodTercero, NombreFichero,
            // RutaFichero, TamanoBytes, FechaAdjunto, Usuario.
            string tabla = ResolverTabla(cn, NombreTabla);
            var campos = ObtenerCampos(cn, tabla);
            var tipos = DbEngineHelper.ObtenerColumnasConTipo(cn, tabla);
            string campoSeccion = ResolverCampo(campos, "Seccion");
            string campoNumero = ResolverCampo(campos, "Numero");
            string campoTipo = ResolverCampo(campos, "TipoDocumento");
            string campoCodAdjunto = ResolverCampo(campos, "CodAdjunto");
            string campoCodTercero = ResolverCampo(campos, "CodTercero");
            string campoNombreFichero = ResolverCampo(campos, "NombreFichero");
            string campoRuta = ResolverCampo(campos, "RutaFichero");
            string campoTamano = ResolverCampo(campos, "TamanoBytes");
            string campoFecha = ResolverCampo(campos, "FechaAdjunto");
            string campoUsuario = ResolverCampo(campos, "Usuario");
            // The key is computed here, not by the database, so CodAdjunto must be a plain numeric
            // column; with an auto-increment column the INSERT would conflict.
            adjunto.CodAdjunto = SiguienteCodigo(cn, tabla, campoCodAdjunto);
            Traza($"Tabla resuelta='{tabla}'. CodAdjunto asignado={adjunto.CodAdjunto}. Campos resueltos: TipoDocumento='{campoTipo}', Seccion='{campoSeccion}', Numero='{campoNumero}', CodTercero='{campoCodTercero}', NombreFichero='{campoNombreFichero}', RutaFichero='{campoRuta}', TamanoBytes='{campoTamano}', FechaAdjunto='{campoFecha}', Usuario='{campoUsuario}'.");
            TrazaColumna(tipos, campoTipo, "TipoDocumento");
            TrazaColumna(tipos, campoSeccion, "Seccion");
            TrazaColumna(tipos, campoNumero, "Numero");
            TrazaColumna(tipos, campoCodAdjunto, "CodAdjunto");
            TrazaColumna(tipos, campoCodTercero, "CodTercero");
            TrazaColumna(tipos, campoNombreFichero, "NombreFichero");
            TrazaColumna(tipos, campoRuta, "RutaFichero");
            TrazaColumna(tipos, campoTamano, "TamanoBytes");
            TrazaColumna(tipos, campoFecha, "FechaAdjunto");
            TrazaColumna(tipos, campoUsuario, "Usuario");
            string sql =
                $"INSERT INTO {C(tabla)} ({C(campoCodAdjunto)}, {C(campoTipo)}, {C(campoSeccion)}, {C(campoNumero)}, " +
                $"{C(campoCodTercero)}, {C(campoNombreFichero)}, {C(campoRuta)}, {C(campoTamano)}, {C(campoFecha)}, {C(campoUsuario)}) " +
                $"VALUES ({string.Join(", ", Enumerable.Range(1, 10).Select(DbEngineHelper.Placeholder))})";
            object paramTipo = ValorSegunTipoColumna(tipos, campoTipo, adjunto.TipoDocumento, valorEsNumericoPorDefecto: false);
            object paramSeccion = ValorSegunTipoColumna(tipos, campoSeccion, adjunto.Seccion, valorEsNumericoPorDefecto: false);
            // Only these three values are adapted to the column type; the other columns are sent
            // with their .NET types as they are.
            object paramNumero = ValorSegunTipoColumna(tipos, campoNumero, adjunto.Numero, valorEsNumericoPorDefecto: true);
            Traza($"SQL='{sql}'.");
            Traza($"Valores enviados -- CodAdjunto: valor='{adjunto.CodAdjunto}' tipo.NET={adjunto.CodAdjunto.GetType().Name}. " +
                  $"TipoDocumento: valor='{paramTipo}' tipo.NET={paramTipo.GetType().Name}. " +
                  $"Seccion: valor='{paramSeccion}' tipo.NET={paramSeccion.GetType().Name}. " +
                  $"Numero: valor='{paramNumero}' tipo.NET={paramNumero.GetType().Name}.");
            Traza($"Valores enviados -- CodTercero: valor='{adjunto.CodTercero}' tipo.NET={adjunto.CodTercero.GetType().Name}. " +
                  $"NombreFichero: valor='{adjunto.NombreFichero}' tipo.NET={adjunto.NombreFichero.GetType().Name}. " +
                  $"RutaFichero: valor='{adjunto.RutaFichero}' tipo.NET={adjunto.RutaFichero.GetType().Name}, longitud={adjunto.RutaFichero.Length}.");
            Traza($"Valores enviados -- TamanoBytes: valor='{adjunto.TamanoBytes}' tipo.NET={adjunto.TamanoBytes.GetType().Name}. " +
                  $"FechaAdjunto: valor='{adjunto.FechaAdjunto:O}' tipo.NET={adjunto.FechaAdjunto.GetType().Name}. " +
                  $"Usuario: valor='{adjunto.Usuario}' tipo.NET={adjunto.Usuario.GetType().Name}.");
            try
            {
                Ejecutar(cn, sql, new List<object>
                {
                    adjunto.CodAdjunto, paramTipo, paramSeccion, paramNumero,
                    adjunto.CodTercero, adjunto.NombreFichero, adjunto.RutaFichero, adjunto.TamanoBytes, adjunto.FechaAdjunto, adjunto.Usuario
                });
            }
            catch (Exception ex)
            {
                Traza("INSERT LANZÓ EXCEPCIÓN: " + ex.GetType().Name + ": " + DbEngineHelper.ExtraerDetalleError(ex));
                throw;
            }
            Traza($"AgregarAdjunto FIN correcto. CodAdjunto={adjunto.CodAdjunto}, RutaFichero='{adjunto.RutaFichero}'.");
            return adjunto;
        }

        /// <summary>Carpeta real donde están los ficheros de un tercero concreto de esta
        /// empresa (creándola si no existe).</summary>
        public string ObtenerCarpetaAdjuntos(string codTercero)
        {
            string saneado = SanearNombreCarpeta(codTercero);
            string carpeta = Path.Combine(ResolverCarpetaBaseEmpresa(), saneado);
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        /// <summary>Ruta absoluta del fichero de un adjunto concreto (RutaFichero es relativa a
        /// PathFicheros de la empresa).</summary>
        public string ObtenerRutaAbsoluta(DocumentoAdjunto adjunto)
        {
            var empresa = AppSession.CurrentCompany ?? throw new InvalidOperationException("No hay ninguna empresa seleccionada.");
            // PathFicheros is not checked here; if it is empty, the result is just the relative
            // path.
            return Path.Combine(empresa.PathFicheros, adjunto.RutaFichero);
        }

        /// <summary>
        /// Borra el fichero físico, si existe, y el registro de la tabla; un fallo al borrar
        /// el fichero no impide borrar el registro.
        /// </summary>
        public void EliminarAdjunto(DocumentoAdjunto adjunto)
        {
            try
            {
                string ruta = ObtenerRutaAbsoluta(adjunto);
                // The file is removed first and any error is swallowed, so a locked or missing
                // file never blocks removing the record.
                if (File.Exists(ruta)) File.Delete(ruta);
            }
            catch { }

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            string tabla = ResolverTabla(cn, NombreTabla);
            var campos = ObtenerCampos(cn, tabla);
            string campoClave = ResolverCampo(campos, "CodAdjunto");
            string sql = $"DELETE FROM {C(tabla)} WHERE {C(campoClave)} = {DbEngineHelper.Placeholder(1)}";
            // Deletion is by CodAdjunto alone, so the code must be unique in the table.
            Ejecutar(cn, sql, new List<object> { adjunto.CodAdjunto });
        }
    }
}
