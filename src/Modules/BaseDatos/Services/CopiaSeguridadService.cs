/*
 * Creates, lists, verifies, restores and prunes zip backups of a company: its Access database file
 * or a PostgreSQL dump, selected company subfolders, and optionally the program's catalogue and
 * configuration files. CrearCopia streams every file through AnadirFichero, which records the
 * path, size and SHA-256 in a manifest that is written last as copia.json. VerificarCopia,
 * ListarCopias and Restaurar all depend on reading that manifest back. Restaurar maps each entry
 * to a destination through RutaDestinoDe and CombinarSeguro. Before an Access backup overwrites
 * anything, it compares the VERI*FACTU chains in the current database with those in the backup.
 * PostgreSQL dumps and restores are delegated to caller callbacks, which return an empty string on
 * success and an error text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using SolvaDor.Modules.BaseDatos.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial;

namespace SolvaDor.Modules.BaseDatos.Services
{
    /// <summary>
    /// The instance methods shown use no instance fields, only the static options and constants, so
    /// one instance can serve any number of calls.
    /// </summary>
    public sealed class CopiaSeguridadService
    {
        /// <summary>
        /// Indented output keeps copia.json readable when the zip is opened in any archive viewer.
        /// The options object is shared by every serialization.
        /// </summary>
        private static readonly JsonSerializerOptions OpcionesJson = new() { WriteIndented = true };

        /// <summary>
        /// Together with PrefijoCopia, this forms the search pattern prefix*ext. FechaUltimaCopia,
        /// ListarCopias and AplicarRetencion use that pattern, so only files named this way are
        /// ever listed or deleted.
        /// </summary>
        public const string ExtensionCopia = ".zip";
        public const string PrefijoCopia = "solvaDor_";
        /// <summary>
        /// The three top-level folders inside the zip. RutaDestinoDe uses the same prefixes on
        /// restore: bd/ goes to the company folder, empresa/ goes to the company folder keeping
        /// subpaths, and catalogo/ goes to the program folder.
        /// </summary>
        private const string CarpetaBd = "bd/";
        private const string CarpetaEmpresaZip = "empresa/";
        private const string CarpetaCatalogo = "catalogo/";
        /// <summary>
        /// Pairs each company subfolder with the ContenidoCopia flag that selects it. Adjuntos and
        /// Listados each select two folders. The order here is the order in which folders are added
        /// to the zip.
        /// </summary>
        private static IEnumerable<(string Carpeta, Func<ContenidoCopia, bool> Incluida)> SubcarpetasEmpresa()
        {
            yield return ("Documentos", c => c.Adjuntos);
            yield return ("Clientes", c => c.Adjuntos);
            yield return ("listados", c => c.Listados);
            yield return ("WELBEVIO_Listados", c => c.Listados);
            yield return ("Remesas", c => c.Remesas);
            yield return ("ImagenesArticulos", c => c.ImagenesArticulos);
        }

        /// <summary>
        /// Company code " AB 01" becomes "solvaDor_AB01_" followed by the local time as
        /// yyyyMMdd_HHmmss and ".zip". The invariant culture keeps the digits the same on any
        /// system. Two backups in the same second produce the same name, which RutaLibre resolves.
        /// </summary>
        public static string NombreParaCopia(string codigoEmpresa, DateTime cuando) =>
            PrefijoCopia + Sanear(codigoEmpresa) + "_" + cuando.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ExtensionCopia;

        /// <summary>
        /// Returns the first free path: the name itself, then name_2, name_3 and so on up to
        /// name_999, always ending in ExtensionCopia. It throws IOException once all of those
        /// exist.
        /// </summary>
        private static string RutaLibre(string carpeta, string nombre)
        {
            var ruta = Path.Combine(carpeta, nombre);
            if (!File.Exists(ruta)) return ruta;
            var baseNombre = Path.GetFileNameWithoutExtension(nombre);
            for (var i = 2; i < 1000; i++)
            {
                ruta = Path.Combine(carpeta, baseNombre + "_" + i.ToString(CultureInfo.InvariantCulture) + ExtensionCopia);
                if (!File.Exists(ruta)) return ruta;
            }

            throw new IOException("Hay demasiadas copias con el mismo nombre en la carpeta de destino.");
        }

        /// <summary>
        /// Keeps only letters, digits, '-' and '_', so the result can go inside a file name. "A/B
        /// 1" gives "AB1". Null, blank, or fully stripped text gives "empresa".
        /// </summary>
        private static string Sanear(string texto)
        {
            var limpio = (texto ?? "").Trim();
            if (limpio.Length == 0) return "empresa";
            var letras = limpio.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray();
            return letras.Length == 0 ? "empresa" : new string(letras);
        }

        /// <summary>
        /// Writes straight to the final zip path. Every failure route removes that zip, so no
        /// half-written file with the backup name is left behind. Null origen or contenido throw
        /// before the try block; every later error becomes a failed ResultadoCopia. On success it
        /// fills RutaZip, the zip size, the file count and the duration.
        /// </summary>
        public ResultadoCopia CrearCopia(
            OrigenCopia origen,
            ContenidoCopia contenido,
            string carpetaDestino,
            string motivo,
            Func<string, string>? volcarPostgres = null,
            Action<string>? progreso = null)
        {
            // Started before the argument checks so that Duracion also covers calls that fail
            // early.
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            var r = new ResultadoCopia();
            if (origen is null) throw new ArgumentNullException(nameof(origen));
            if (contenido is null) throw new ArgumentNullException(nameof(contenido));

            if (string.IsNullOrWhiteSpace(carpetaDestino))
                return Fallo(r, "No hay ninguna carpeta de destino configurada para las copias.", reloj);

            // One timestamp is used for both the file name and the manifest dates, so the two
            // always agree.
            var ahora = DateTime.Now;
            var rutaTemporal = "";
            string? rutaDump = null;
            try
            {
                Directory.CreateDirectory(carpetaDestino);
                rutaTemporal = RutaLibre(carpetaDestino, NombreParaCopia(origen.CodigoEmpresa, ahora));

                // The manifest is created before any file is read and filled by AnadirFichero as
                // entries are added. UsuariosConectados is only measured for Access; PostgreSQL
                // records 0.
                var manifiesto = new ManifiestoCopia
                {
                    VersionPrograma = origen.VersionPrograma,
                    FechaUtc = ahora.ToUniversalTime(),
                    FechaTexto = ahora.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                    CodigoEmpresa = origen.CodigoEmpresa,
                    NombreEmpresa = origen.NombreEmpresa,
                    Motor = origen.EsPostgres ? "Postgres" : "Access",
                    BaseDatosPostgres = origen.BaseDatosPostgres,
                    CarpetaEmpresaOriginal = origen.CarpetaEmpresa,
                    Motivo = motivo,
                    Usuario = origen.Usuario,
                    Equipo = NombreEquipo(),
                    UsuariosConectados = origen.EsPostgres ? 0 : UsuariosConectadosAccess(origen.RutaBaseDatosAccess),
                    Contenido = contenido.Clonar()
                };

                // The ZipArchive owns the FileStream and closes it when disposed. The archive is
                // only complete on disk once this block ends, which is why the size is read after
                // it.
                using (var zip = new ZipArchive(new FileStream(rutaTemporal, FileMode.Create, FileAccess.Write, FileShare.None), ZipArchiveMode.Create))
                {
                    // ---- la base de datos --------------------------------------------------
                    if (contenido.BaseDatos)
                    {
                        if (origen.EsPostgres)
                        {
                            // The zip file already exists when this returns. It is deleted in
                            // finally, once the zip has been closed.
                            if (volcarPostgres is null)
                                return Fallo(r, "Esta empresa es de PostgreSQL y no se ha podido preparar el volcado (falta pg_dump).", reloj, rutaTemporal);
                            // A GUID name in the temp folder avoids clashing with other backups.
                            // The finally block deletes this file whatever the outcome.
                            rutaDump = Path.Combine(Path.GetTempPath(), "solvaDor_dump_" + Guid.NewGuid().ToString("N") + ".dump");
                            progreso?.Invoke("Volcando la base de datos de PostgreSQL con pg_dump…");
                            // The callback must write the dump at the given path. A non-empty
                            // return is the error text; an empty return with no file is caught by
                            // the next check.
                            var avisoVuelco = volcarPostgres(rutaDump);
                            if (avisoVuelco.Length > 0)
                                return Fallo(r, "No se ha podido volcar la base de datos de PostgreSQL: " + avisoVuelco, reloj, rutaTemporal);
                            if (!File.Exists(rutaDump))
                                return Fallo(r, "pg_dump no ha dejado ningún fichero de volcado.", reloj, rutaTemporal);

                            // The entry is named after the database, not the random temp file.
                            // Database "conta 2" is stored as bd/conta2.dump.
                            var nombreDump = Sanear(origen.BaseDatosPostgres) + ".dump";
                            manifiesto.NombreBaseDatos = nombreDump;
                            manifiesto.RutaBaseDatos = CarpetaBd + nombreDump;
                            AnadirFichero(zip, rutaDump, manifiesto.RutaBaseDatos, manifiesto);
                        }
                        else
                        {
                            // Missing company subfolders are skipped, but a missing Access file
                            // aborts the whole backup.
                            if (!File.Exists(origen.RutaBaseDatosAccess))
                                return Fallo(r, $"No se encuentra la base de datos de la empresa en \"{origen.RutaBaseDatosAccess}\".", reloj, rutaTemporal);

                            // The original file name is kept in the manifest so that restore
                            // recreates the database under the same name.
                            var nombre = Path.GetFileName(origen.RutaBaseDatosAccess);
                            manifiesto.NombreBaseDatos = nombre;
                            manifiesto.RutaBaseDatos = CarpetaBd + nombre;
                            progreso?.Invoke("Copiando la base de datos…");
                            AnadirFichero(zip, origen.RutaBaseDatosAccess, manifiesto.RutaBaseDatos, manifiesto);
                        }
                    }

                    // ---- las carpetas de la empresa ----------------------------------------
                    foreach (var (carpeta, incluida) in SubcarpetasEmpresa())
                    {
                        // Unselected or absent folders are skipped silently. Unreadable files
                        // inside a folder become entries in r.Avisos instead of aborting the
                        // backup.
                        if (!incluida(contenido)) continue;
                        var origenCarpeta = Path.Combine(origen.CarpetaEmpresa, carpeta);
                        if (!Directory.Exists(origenCarpeta)) continue;
                        progreso?.Invoke("Copiando " + carpeta + "…");
                        AnadirCarpeta(zip, origenCarpeta, CarpetaEmpresaZip + carpeta + "/", manifiesto, r);
                    }

                    // ---- el catálogo de empresas y la configuración ------------------------
                    if (contenido.CatalogoYConfiguracion)
                    {
                        progreso?.Invoke("Copiando el catálogo de empresas y la configuración…");
                        // RutaPermisos may be empty. Catalogue files are stored flat under
                        // catalogo/, by file name only.
                        if (origen.RutaPermisos.Length > 0 && File.Exists(origen.RutaPermisos))
                            AnadirFichero(zip, origen.RutaPermisos, CarpetaCatalogo + Path.GetFileName(origen.RutaPermisos), manifiesto);
                        // A fixed list taken from the program folder; any that do not exist are
                        // skipped without a warning.
                        foreach (var fichero in new[] { "BBDD.txt", "config.txt", "Actualiza.dbq", "EstructuraInicial.dbq" })
                        {
                            var ruta = Path.Combine(origen.CarpetaPrograma, fichero);
                            if (File.Exists(ruta)) AnadirFichero(zip, ruta, CarpetaCatalogo + fichero, manifiesto);
                        }
                    }

                    // Counts only files actually added, so a selection whose files all turned out
                    // to be missing ends as a failure and the zip is removed.
                    if (manifiesto.Ficheros.Count == 0)
                        return Fallo(r, "No se ha copiado nada: revisa lo que has marcado, no existe ninguno de esos ficheros.", reloj, rutaTemporal);

                    // Written last so it lists every file added. Its presence is what
                    // LeerManifiesto, VerificarCopia and Restaurar treat as the mark of a finished
                    // backup.
                    var entrada = zip.CreateEntry("copia.json", CompressionLevel.Optimal);
                    using var salida = entrada.Open();
                    JsonSerializer.Serialize(salida, manifiesto, OpcionesJson);
                }

                var info = new FileInfo(rutaTemporal);
                r.Correcto = true;
                r.RutaZip = rutaTemporal;
                // This is the compressed size of the zip on disk. manifiesto.TotalBytes holds the
                // sum of the original file sizes.
                r.Bytes = info.Length;
                r.Ficheros = manifiesto.Ficheros.Count;
                r.Duracion = reloj.Elapsed;
                r.Mensaje = $"Copia hecha: {manifiesto.Ficheros.Count} fichero(s), {CopiaSeguridadTextos.Tamano(info.Length)}, en {reloj.Elapsed.TotalSeconds:N1} s.";
                return r;
            }
            catch (Exception ex)
            {
                // Una copia a medias no sirve y además puede confundirse con una buena.
                try { if (rutaTemporal.Length > 0 && File.Exists(rutaTemporal)) File.Delete(rutaTemporal); } catch (Exception) { /* ya está a medias */ }
                // Fallo also deletes rutaTemporal, so this removal of the partial zip is attempted
                // twice, each time ignoring errors.
                return Fallo(r, "No se ha podido hacer la copia: " + ex.Message, reloj, rutaTemporal);
            }
            finally
            {
                // Runs for every route where Correcto stayed false, including the early returns
                // from inside the using block. The dump is removed in all cases, success included.
                if (!r.Correcto && rutaTemporal.Length > 0)
                {
                    try { if (File.Exists(rutaTemporal)) File.Delete(rutaTemporal); } catch (Exception) { /* ya está a medias */ }
                }
                if (rutaDump is not null)
                {
                    try { if (File.Exists(rutaDump)) File.Delete(rutaDump); } catch (Exception) { /* no es grave */ }
                }
            }
        }

        /// <summary>
        /// Marks the result as failed, stores the message and elapsed time, and returns the same
        /// object so callers can write `return Fallo(...)`. When a zip path is given, it tries to
        /// delete that file and ignores errors.
        /// </summary>
        private static ResultadoCopia Fallo(ResultadoCopia r, string mensaje, System.Diagnostics.Stopwatch reloj, string rutaZip = "")
        {
            if (rutaZip.Length > 0)
            {
                try { if (File.Exists(rutaZip)) File.Delete(rutaZip); } catch (Exception) { /* ya está a medias */ }
            }
            r.Correcto = false;
            r.Mensaje = mensaje;
            r.Duracion = reloj.Elapsed;
            return r;
        }

        /// <summary>
        /// Recursive over all subfolders. Entry names are relative and use forward slashes, so
        /// Documentos\2\a.pdf becomes empresa/Documentos/2/a.pdf. A file that throws is reported in
        /// resultado.Avisos and is not added to the manifest.
        /// </summary>
        private static void AnadirCarpeta(ZipArchive zip, string carpeta, string prefijo, ManifiestoCopia manifiesto, ResultadoCopia resultado)
        {
            foreach (var ruta in Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories))
            {
                var relativa = Path.GetRelativePath(carpeta, ruta).Replace('\\', '/');
                try { AnadirFichero(zip, ruta, prefijo + relativa, manifiesto); }
                catch (Exception ex)
                {
                    resultado.Avisos.Add($"No se ha podido copiar \"{relativa}\": {ex.Message}");
                }
            }
        }

        /// <summary>Mete un fichero en el .zip y lo apunta en el manifiesto con su huella.</summary>
        private static void AnadirFichero(ZipArchive zip, string rutaFisica, string rutaEnZip, ManifiestoCopia manifiesto)
        {
            // Opened before the entry is created, so a file that cannot be opened leaves no entry
            // in the zip.
            using var origen = new FileStream(rutaFisica, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var entrada = zip.CreateEntry(rutaEnZip, CompressionLevel.Optimal);
            // FileShare.ReadWrite|Delete: leemos el instante en que está, aunque nadie lo haya cerrado.
            long bytes;
            byte[] hash;
            using (var sha = SHA256.Create())
            using (var salida = entrada.Open())
            {
                // One pass over the file feeds each block to both the zip entry and the hash. The
                // recorded hash therefore matches exactly the bytes stored, even if the file
                // changes while it is being read.
                var buffer = new byte[81920];
                bytes = 0;
                int leidos;
                while ((leidos = origen.Read(buffer, 0, buffer.Length)) > 0)
                {
                    salida.Write(buffer, 0, leidos);
                    sha.TransformBlock(buffer, 0, leidos, null, 0);
                    bytes += leidos;
                }
                // An empty final block closes the hash. Convert.ToHexString gives uppercase hex,
                // and VerificarCopia compares ignoring case.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                hash = sha.Hash ?? Array.Empty<byte>();
            }

            manifiesto.Ficheros.Add(new FicheroCopia
            {
                Ruta = rutaEnZip,
                Bytes = bytes,
                Sha256 = Convert.ToHexString(hash)
            });
            // TotalBytes accumulates the uncompressed sizes of every file recorded.
            manifiesto.TotalBytes += bytes;
        }

        /// <summary>
        /// Returns an empty string if the machine name cannot be read. TextoPuesto then simply
        /// leaves out the machine part.
        /// </summary>
        private static string NombreEquipo()
        {
            try { return Environment.MachineName; }
            catch (Exception) { return ""; }
        }

        /// <summary>Un fichero que se borra solo al cerrar el turno de copia.</summary>
        public const string FicheroTurno = "copia_en_curso.lock";

        /// <summary>Una copia larga deja de ser «en curso» a las 45 min.</summary>
        public static readonly TimeSpan TurnoCaducado = TimeSpan.FromMinutes(45);

        /// <summary>
        /// The returned stream is the lock itself; disposing it deletes the file because of
        /// DeleteOnClose. Returns null in these cases: the folder is blank, an existing lock is
        /// younger than TurnoCaducado, a stale lock cannot be deleted, or creation fails. The
        /// caller must dispose the result to release the turn.
        /// </summary>
        public IDisposable? TomarTurno(string carpeta)
        {
            if (string.IsNullOrWhiteSpace(carpeta)) return null;
            var ruta = Path.Combine(carpeta, FicheroTurno);
            try
            {
                Directory.CreateDirectory(carpeta);
                if (File.Exists(ruta))
                {
                    // ¿Lo soltó un equipo que se fue a mitad de una copia?
                    var antiguedad = DateTime.UtcNow - new FileInfo(ruta).LastWriteTimeUtc;
                    if (antiguedad < TurnoCaducado) return null;
                    try { File.Delete(ruta); }
                    catch (Exception) { return null; }
                }

                // FileShare.None = el cerrojo. Nadie más puede ni abrir el fichero.
                var flujo = new FileStream(ruta, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128, FileOptions.DeleteOnClose);
                // The lock holds the machine name and local time, so anyone opening it can see who
                // holds the turn.
                var quien = Encoding.UTF8.GetBytes($"{NombreEquipo()} {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                flujo.Write(quien, 0, quien.Length);
                flujo.Flush();
                return flujo;
            }
            catch (Exception)
            {
                // No hay turno: no es que falle la copia, es que ya hay otra en marcha.
                return null;
            }
        }

        /// <summary>
        /// Looks for a .laccdb file next to the database, then an .ldb file. The estimate is the
        /// lock file length divided by 64, at least 1 when the file is not empty: 0 bytes gives 0,
        /// 40 gives 1, 200 gives 3. Any error gives 0.
        /// </summary>
        public int UsuariosConectadosAccess(string rutaAccdb)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rutaAccdb)) return 0;
                var laccdb = Path.ChangeExtension(rutaAccdb, ".laccdb");
                if (!File.Exists(laccdb))
                    laccdb = Path.ChangeExtension(rutaAccdb, ".ldb");
                if (!File.Exists(laccdb)) return 0;

                // FileShare.ReadWrite: miramos sin que nos lo impida el propio fichero.
                using var leido = new FileStream(laccdb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var bytes = leido.Length;
                return bytes <= 0 ? 0 : (int)Math.Max(1, bytes / 64);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses only file modification times, never manifests. Returns the newest local time among
        /// the matching zips, or null when the folder is blank, missing, empty or unreadable.
        /// </summary>
        public DateTime? FechaUltimaCopia(string carpeta)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return null;
                DateTime? ultima = null;
                foreach (var fichero in Directory.EnumerateFiles(carpeta, PrefijoCopia + "*" + ExtensionCopia))
                {
                    var hora = File.GetLastWriteTime(fichero);
                    if (ultima is null || hora > ultima) ultima = hora;
                }
                return ultima;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Lo que dice una copia (su <c>copia.json</c>), o <c>null</c> si no tiene o está dañada.</summary>
        public ManifiestoCopia? LeerManifiesto(string rutaZip)
        {
            // Every error is folded into null: missing file, invalid zip or bad JSON. Callers
            // cannot tell a backup with no manifest from a damaged one.
            try
            {
                using var zip = ZipFile.OpenRead(rutaZip);
                var entrada = zip.GetEntry("copia.json");
                if (entrada is null) return null;
                using var flujo = entrada.Open();
                return JsonSerializer.Deserialize<ManifiestoCopia>(flujo);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Las copias que ya hay en una carpeta, las más nuevas la primera.</summary>
        public List<CopiaExistente> ListarCopias(string carpeta)
        {
            // Every matching zip is listed, even without a manifest. In that case the date falls
            // back to the file time, the text fields stay empty, and Problema explains why. Each
            // zip is opened to read its manifest, so the cost grows with the number of backups.
            var lista = new List<CopiaExistente>();
            if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return lista;

            foreach (var ruta in Directory.EnumerateFiles(carpeta, PrefijoCopia + "*" + ExtensionCopia))
            {
                var info = new FileInfo(ruta);
                var m = LeerManifiesto(ruta);
                lista.Add(new CopiaExistente
                {
                    Ruta = ruta,
                    Nombre = info.Name,
                    Fecha = m?.FechaUtc.ToLocalTime() ?? info.LastWriteTime,
                    Bytes = info.Length,
                    Empresa = m?.NombreEmpresa ?? "",
                    Motor = m?.Motor ?? "",
                    Motivo = m?.Motivo ?? "",
                    Contenido = m?.Contenido.Resumen() ?? "",
                    NumeroFicheros = m?.Ficheros.Count ?? 0,
                    Puesto = m is null ? "" : TextoPuesto(m),
                    Problema = m is null ? "Copia incompleta o dañada: no tiene manifiesto." : ""
                });
            }

            // Newest first, comparing the date shown: the manifest time converted to local time,
            // or the file time.
            lista.Sort((a, b) => b.Fecha.CompareTo(a.Fecha));
            return lista;
        }

        /// <summary>
        /// Usuario "u1", Equipo "PC1" and UsuariosConectados 3 give "u1 (PC1) — con 2 persona(s)
        /// más dentro". One is subtracted because the count includes whoever made the backup; 0 or
        /// 1 adds nothing.
        /// </summary>
        private static string TextoPuesto(ManifiestoCopia m)
        {
            var quien = m.Usuario.Length > 0 ? m.Usuario : "(sin usuario)";
            if (m.Equipo.Length > 0) quien += " (" + m.Equipo + ")";
            if (m.UsuariosConectados > 1) quien += " — con " + (m.UsuariosConectados - 1) + " persona(s) más dentro";
            return quien;
        }

        /// <summary>
        /// Recomputes the SHA-256 of each decompressed entry listed in the manifest and compares it
        /// with the recorded hash. Entries in the zip but not in the manifest are not checked.
        /// Missing entries and mismatches become warnings, and Correcto is true only when there are
        /// none.
        /// </summary>
        public ResultadoCopia VerificarCopia(string rutaZip, Action<string>? progreso = null)
        {
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            var r = new ResultadoCopia { RutaZip = rutaZip };
            try
            {
                using var zip = ZipFile.OpenRead(rutaZip);
                var entradaManifiesto = zip.GetEntry("copia.json");
                if (entradaManifiesto is null)
                    return Fallo(r, "Esta copia no tiene manifiesto: se quedó a medias o no la ha hecho solvaDor.", reloj);

                ManifiestoCopia? manifiesto;
                using (var flujo = entradaManifiesto.Open())
                    manifiesto = JsonSerializer.Deserialize<ManifiestoCopia>(flujo);
                if (manifiesto is null)
                    return Fallo(r, "El manifiesto de la copia está dañado y no se puede leer.", reloj);

                var comprobados = 0;
                foreach (var fichero in manifiesto.Ficheros)
                {
                    var entrada = zip.GetEntry(fichero.Ruta);
                    if (entrada is null) { r.Avisos.Add("Falta dentro de la copia: " + fichero.Ruta); continue; }

                    using var flujo = entrada.Open();
                    // Hashes the decompressed content, the same bytes AnadirFichero hashed when
                    // copying. A change in compression alone would not produce a mismatch.
                    var hash = Convert.ToHexString(SHA256.HashData(flujo));
                    if (!string.Equals(hash, fichero.Sha256, StringComparison.OrdinalIgnoreCase))
                        r.Avisos.Add("No cuadra (el fichero ha cambiado o está dañado): " + fichero.Ruta);

                    comprobados++;
                    // Reports progress every 50 files: after 50, 100 and so on, but not at the
                    // final count unless it is a multiple of 50.
                    if (comprobados % 50 == 0) progreso?.Invoke($"Comprobados {comprobados} de {manifiesto.Ficheros.Count}…");
                }

                // Counts only entries that were found and hashed; missing entries are excluded.
                // Bytes is the size of the zip itself.
                r.Ficheros = comprobados;
                r.Bytes = new FileInfo(rutaZip).Length;
                r.Duracion = reloj.Elapsed;
                r.Correcto = r.Avisos.Count == 0;
                r.Mensaje = r.Correcto
                    ? $"Copia correcta: {comprobados} fichero(s) comprobados uno a uno, todos cuadran."
                    : $"Copia CON PROBLEMAS: {r.Avisos.Count} de {manifiesto.Ficheros.Count} fichero(s) no cuadran. No te fíes de esta copia.";
                return r;
            }
            catch (Exception ex)
            {
                return Fallo(r, "No se ha podido comprobar la copia: " + ex.Message, reloj);
            }
        }

        /// <summary>
        /// Order matters: read the manifest, check the destination, run the VERI*FACTU check before
        /// any write, extract every entry, and only then hand the PostgreSQL dump to
        /// restaurarPostgres. Extracted files overwrite existing ones. Entries mapped to null are
        /// skipped. restaurarPostgres follows the same contract as volcarPostgres: an empty string
        /// means success.
        /// </summary>
        public ResultadoCopia Restaurar(
            string rutaZip,
            DestinoRestauracion destino,
            Func<string, string>? restaurarPostgres = null,
            Action<string>? progreso = null)
        {
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            var r = new ResultadoCopia { RutaZip = rutaZip };
            string? rutaDumpTemporal = null;
            try
            {
                // The manifest is read through its own zip handle; the archive is then reopened
                // below for extraction.
                var manifiesto = LeerManifiesto(rutaZip);
                if (manifiesto is null)
                    return Fallo(r, "Esta copia no tiene manifiesto: no se puede restaurar a ciegas.", reloj);

                if (string.IsNullOrWhiteSpace(destino.CarpetaEmpresa))
                    return Fallo(r, "No se ha indicado la carpeta donde restaurar.", reloj);

                Directory.CreateDirectory(destino.CarpetaEmpresa);

                using var zip = ZipFile.OpenRead(rutaZip);
                var n = 0;

                // VERI*FACTU (Producción): se comprueba ANTES de tocar nada —
                // una restauración a medias es justo lo que más se quiere evitar.
                var porque = PorQueNoRestaurarEncimaDeVerifactu(zip, manifiesto, destino, r);
                if (porque is not null)
                    return Fallo(r, porque, reloj);

                foreach (var entrada in zip.Entries)
                {
                    // Skips the manifest and directory entries; folders are created by ExtraerA as
                    // files need them.
                    if (entrada.FullName == "copia.json" || entrada.FullName.EndsWith("/", StringComparison.Ordinal))
                        continue;

                    // The out flag, held here in esCatalogo, is set only for the PostgreSQL dump
                    // under bd/. That entry goes to a temp file instead of the company folder and
                    // is counted later, only if pg_restore succeeds.
                    var destinoSolucion = RutaDestinoDe(entrada.FullName, manifiesto, destino, out var esCatalogo);
                    if (destinoSolucion is null) continue;

                    if (esCatalogo)
                    {
                        rutaDumpTemporal = Path.Combine(Path.GetTempPath(), "solvaDor_restore_" + Guid.NewGuid().ToString("N") + ".dump");
                        ExtraerA(entrada, rutaDumpTemporal);
                    }
                    else
                    {
                        progreso?.Invoke("Restaurando " + entrada.FullName + "…");
                        ExtraerA(entrada, destinoSolucion);
                        n++;
                    }
                }

                // The dump is restored after every other file and counts as one file in n.
                if (rutaDumpTemporal is not null)
                {
                    if (restaurarPostgres is null)
                        return Fallo(r, "Esta copia es de PostgreSQL y no se ha podido restaurar (falta pg_restore).", reloj);
                    progreso?.Invoke("Restaurando la base de datos de PostgreSQL con pg_restore…");
                    var avisoRestauracion = restaurarPostgres(rutaDumpTemporal);
                    if (avisoRestauracion.Length > 0)
                        return Fallo(r, "No se ha podido restaurar la base de datos de PostgreSQL: " + avisoRestauracion, reloj);
                    n++;
                }

                r.Correcto = true;
                r.Ficheros = n;
                r.Duracion = reloj.Elapsed;
                r.Mensaje = $"Restauración hecha: {n} fichero(s) devueltos a su sitio, de la copia del {manifiesto.FechaTexto}.";
                return r;
            }
            catch (Exception ex)
            {
                return Fallo(r, "No se ha podido restaurar: " + ex.Message, reloj);
            }
            finally
            {
                // The temp dump is deleted on every route, whether the restore succeeded or not.
                if (rutaDumpTemporal is not null)
                {
                    try { if (File.Exists(rutaDumpTemporal)) File.Delete(rutaDumpTemporal); } catch (Exception) { /* no es grave */ }
                }
            }
        }

        /// <summary>
        /// Si restaurar esta copia dejaría la base de datos de Access por detrás de los
        /// registros de VERI*FACTU de Producción que ya existen, devuelve por qué no.
        /// <c>null</c> = se puede restaurar.
        /// </summary>
        private static string? PorQueNoRestaurarEncimaDeVerifactu(
            ZipArchive zip,
            ManifiestoCopia manifiesto,
            DestinoRestauracion destino,
            ResultadoCopia resultado)
        {
            // The check applies only to Access backups on Windows. It also returns null when the
            // backup has no database entry, or when nothing exists yet at the destination path.
            if (string.Equals(manifiesto.Motor, "Postgres", StringComparison.OrdinalIgnoreCase)) return null;
            if (!OperatingSystem.IsWindows()) return null; // OleDb solo funciona en Windows

            var entradaBd = zip.Entries.FirstOrDefault(e =>
                e.FullName.StartsWith(CarpetaBd, StringComparison.Ordinal) && !e.FullName.EndsWith("/", StringComparison.Ordinal));
            if (entradaBd is null) return null;
            string? rutaBdHoy;
            bool esCatalogo;
            rutaBdHoy = RutaDestinoDe(entradaBd.FullName, manifiesto, destino, out esCatalogo);
            if (rutaBdHoy is null || !File.Exists(rutaBdHoy)) return null; // nada que pisar → nada que proteger

            // The backup's database is extracted to a uniquely named temp file with the same
            // extension as the current one, so it can be opened the same way.
            var rutaBdCopia = Path.Combine(Path.GetTempPath(), "solvaDor_comprobar_" + Guid.NewGuid().ToString("N") + Path.GetExtension(rutaBdHoy));
            try
            {
                Dictionary<(string Nif, string Entorno), int> actual; // el valor = nº del registro (Orden) más alto que hay AHORA
                // If the current database cannot be opened, the restore goes ahead and only a
                // warning is added.
                try { actual = FinalesDeLasCadenas(rutaBdHoy); }
                catch (Exception no) { resultado.Avisos.Add("No se ha podido abrir la base de datos de ahora para compararla con la copia (" + no.Message + "). Se restaura igual; si tenía registros de VERI*FACTU en Producción más nuevos que la copia, el programa no dejará facturar hasta resolverlo."); return null; }

                // An empty map means the current database has no RegistrosOficiales table or no
                // rows in it.
                if (actual.Count == 0) return null; // no hay VERI*FACTU aquí: no hay cadena que proteger

                ExtraerA(entradaBd, rutaBdCopia);
                var enCopia = FinalesDeLasCadenas(rutaBdCopia);

                var masNuevos = new List<string>();
                foreach (var cadena in actual)
                {
                    // Compared chain by chain. If the current maximum Orden is 120 and the
                    // backup's is 118, restoring would go back, so the chain is reported; 120 or
                    // more passes. A chain missing from the backup counts as 0. Chains that exist
                    // only in the backup are ignored because the loop runs over the current ones.
                    var none = enCopia.TryGetValue(cadena.Key, out var num) ? num : 0;
                    if (none >= cadena.Value) continue; // la copia es del mismo registro o de uno posterior: la cadena seguiría igual
                    var det = $"NIF {cadena.Key.Nif}, {cadena.Key.Entorno}: ahora la cadena va por el registro nº {cadena.Value} y la copia por el nº {none}";
                    // Test-environment chains, as decided by
                    // ReglasRegistroOficial.EsEntornoDePruebas, only add a warning. Only
                    // production chains block the restore.
                    if (ReglasRegistroOficial.EsEntornoDePruebas(cadena.Key.Entorno))
                        resultado.Avisos.Add("VERI*FACTU (Pruebas): " + det + ". Se restaura igual: en Pruebas no tiene consecuencias.");
                    else
                        masNuevos.Add(det);
                }

                // A non-null text means Restaurar stops before writing anything, listing each
                // production chain that would go back.
                if (masNuevos.Count == 0) return null;

                return "NO SE HA RESTAURADO NADA. Esta copia es ANTERIOR a registros de VERI*FACTU de Producción que ya existen:"
                       + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", masNuevos)
                       + Environment.NewLine + Environment.NewLine
                       + "Esos registros (y sus facturas) ya están en la AEAT. Si se restaurara la copia, el programa volvería a usar sus números oficiales "
                       + "para facturas distintas. Busca una copia más reciente, o restáurala en OTRA carpeta para consultarla sin tocar la empresa.";
            }
            finally
            {
                // El pool de OleDb mantiene abierto el fichero: se suelta antes de borrarlo.
                try { OleDbConnection.ReleaseObjectPool(); }
                catch (Exception) { /* no es grave */ }
                // The temp copy is deleted only after the pool release above. If deletion still
                // fails, the file is left in the temp folder.
                try { if (File.Exists(rutaBdCopia)) File.Delete(rutaBdCopia); } // mejor esfuerzo; no es grave
                catch (Exception) { /* no hay prisa por borrarla */ }
            }
        }

        /// <summary>
        /// El final de cada cadena (NIF+Entorno): el <c>Orden</c> más alto que tiene registrado
        /// en la tabla <c>RegistrosOficiales</c> del fichero de Access indicado.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static Dictionary<(string Nif, string Entorno), int> FinalesDeLasCadenas(string rutaAccdb)
        {
            // The schema check runs first, so a database without RegistrosOficiales returns an
            // empty map instead of failing on the query. Any error opening the file reaches the
            // caller. NULL NIF or Entorno become "", values are trimmed so trailing spaces do not
            // split one chain into two, and a NULL maximum becomes 0.
            var finales = new Dictionary<(string, string), int>();
            using (var connection = new OleDbConnection(ProveedorAccess.CadenaConexion(rutaAccdb)))
            {
                connection.Open();
                using (var tablas = connection.GetSchema("Tables"))
                {
                    var existe = tablas.Rows.Cast<DataRow>().Any(f => string.Equals(
                        Convert.ToString(f["TABLE_NAME"], System.Globalization.CultureInfo.InvariantCulture),
                        "RegistrosOficiales", StringComparison.OrdinalIgnoreCase));
                    if (!existe) return finales;
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT [NifEmisor], [Entorno], MAX([Orden]) FROM [RegistrosOficiales] GROUP BY [NifEmisor], [Entorno]";
                    using (var lector = command.ExecuteReader())
                    {
                        while (lector.Read())
                        {
                            var nif = lector.IsDBNull(0) ? "" : (Convert.ToString(lector.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim();
                            var entorno = lector.IsDBNull(1) ? "" : (Convert.ToString(lector.GetValue(1), CultureInfo.InvariantCulture) ?? "").Trim();
                            var mayor = lector.IsDBNull(2) ? 0 : Convert.ToInt32(lector.GetValue(2), CultureInfo.InvariantCulture);
                            finales[(nif, entorno)] = mayor;
                        }
                    }
                }
            }

            return finales;
        }

        /// <summary>
        /// Dónde tiene que volver un fichero del .zip. <c>esVolcadoPostgres</c> aparta la base
        /// de datos volcada por pg_dump, que se restaura aparte, con pg_restore.
        /// Devuelve <c>null</c> para los ficheros que no hay que tocar.
        /// </summary>
        private static string? RutaDestinoDe(string entrada, ManifiestoCopia manifiesto, DestinoRestauracion destino, out bool esVolcadoPostgres)
        {
            // "empresa/Documentos/a.pdf" maps to the company folder plus Documentos/a.pdf.
            // "bd/x.accdb" maps to the company folder plus the name recorded in the manifest, or
            // x.accdb if that name is empty. For PostgreSQL it returns the marker "(postgres)",
            // which callers only use as a non-null value. catalogo/ entries map only when
            // requested and a program folder is set; anything else gives null.
            esVolcadoPostgres = false;
            if (entrada.StartsWith(CarpetaBd, StringComparison.Ordinal))
            {
                if (string.Equals(manifiesto.Motor, "Postgres", StringComparison.OrdinalIgnoreCase))
                {
                    esVolcadoPostgres = true;
                    return "(postgres)";
                }
                var nombre = manifiesto.NombreBaseDatos.Length > 0 ? manifiesto.NombreBaseDatos : Path.GetFileName(entrada);
                return CombinarSeguro(destino.CarpetaEmpresa, nombre);
            }
            if (entrada.StartsWith(CarpetaEmpresaZip, StringComparison.Ordinal))
            {
                return CombinarSeguro(destino.CarpetaEmpresa, entrada[CarpetaEmpresaZip.Length..]);
            }
            if (entrada.StartsWith(CarpetaCatalogo, StringComparison.Ordinal))
            {
                if (!destino.RestaurarCatalogoYConfiguracion) return null;
                if (string.IsNullOrWhiteSpace(destino.CarpetaPrograma)) return null;
                return CombinarSeguro(destino.CarpetaPrograma, entrada[CarpetaCatalogo.Length..]);
            }
            return null;
        }

        /// <summary>Combina sin salirse de la carpeta: un zip no manda en tu disco.</summary>
        private static string? CombinarSeguro(string carpetaBase, string relativa)
        {
            // With base C:\E, the entry "../x" resolves to C:\x, which does not start with
            // "C:\E\", so it gives null. A rooted entry path replaces the base in Path.Combine and
            // is rejected the same way. The comparison ignores case, and the base folder itself is
            // accepted.
            var nativa = relativa.Replace('/', Path.DirectorySeparatorChar);
            var resultado = Path.GetFullPath(Path.Combine(carpetaBase, nativa));
            var baseFull = Path.GetFullPath(carpetaBase);
            if (!resultado.StartsWith(baseFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                      StringComparison.OrdinalIgnoreCase) && !string.Equals(resultado, baseFull, StringComparison.OrdinalIgnoreCase))
                return null;
            return resultado;
        }

        /// <summary>
        /// Creates missing parent folders and overwrites any existing file at the destination.
        /// </summary>
        private static void ExtraerA(ZipArchiveEntry entrada, string rutaDestino)
        {
            var carpeta = Path.GetDirectoryName(rutaDestino);
            if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
            using var origen = entrada.Open();
            using var destinoFlujo = new FileStream(rutaDestino, FileMode.Create, FileAccess.Write, FileShare.None);
            origen.CopyTo(destinoFlujo);
        }

        /// <summary>
        /// Borra las copias más viejas cuando ya hay <paramref name="maximo"/>. Solo las de
        /// solvaDor (por el prefijo), y la más nueva no se toca nunca: el zip que se acaba de
        /// hacer tiene que sobrevivir aunque <paramref name="maximo"/> sea tontería.
        /// </summary>
        public List<string> AplicarRetencion(string carpeta, int maximo)
        {
            // Keeps the newest maximo files by last write time and tries to delete the rest. With
            // 7 backups and maximo 5, the 2 oldest go. A maximo of 0 or less disables pruning. The
            // returned list holds only files actually deleted; those that fail are kept without
            // notice.
            var borradas = new List<string>();
            if (maximo <= 0 || string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return borradas;

            var ordenadas = Directory.EnumerateFiles(carpeta, PrefijoCopia + "*" + ExtensionCopia)
                .Select(r => new FileInfo(r))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            for (var i = maximo; i < ordenadas.Count; i++)
            {
                try { ordenadas[i].Delete(); borradas.Add(ordenadas[i].Name); }
                catch (Exception) { /* si no se puede borrar, mejor dejarla que romper la copia nueva */ }
            }
            return borradas;
        }
    }
}
