/*
 * Keeps the importers' matching templates and import batches in two company tables. Each row holds
 * the whole object as long text, plus a few key columns used to find it. Every public call opens
 * its own connection and looks up the table's real name without regard to case. When the table is
 * missing, listing returns an empty list, deleting a template does nothing, and saving throws with
 * the FaltaLaTabla message. Saving deletes the row with the same key and inserts the new one
 * inside a single transaction, so an error leaves the earlier version in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.IO;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Importacion.Plantillas;
using SolvaDor.Shared.Importacion.Proceso;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Importacion.Repositories;

// <summary>
// Las dos tablas que guardan el trabajo de los importadores: las plantillas de emparejado y los
// lotes importados. Su contenido va como texto largo.
// </summary>
public sealed class AccessImportacionRepository
{
    /// <summary>
    /// These names only feed the missing-table messages; each NombreDeLaTabla searches for the same
    /// text written out as a literal.
    /// </summary>
    public const string TablaPlantillas = "ImportacionPlantillas";
    public const string TablaLotes = "ImportacionLotes";

    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    private static bool ExisteTabla(DbConnection cn, string tabla)
        => DbEngineHelper.ObtenerNombresTablas(cn).Any(t => string.Equals(t, tabla, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the name as the database spells it, falling back to the requested name when nothing
    /// matches.
    /// </summary>
    private static string NombreReal(DbConnection cn, string tabla)
        => DbEngineHelper.ObtenerNombresTablas(cn).FirstOrDefault(t => string.Equals(t, tabla, StringComparison.OrdinalIgnoreCase)) ?? tabla;

    // <summary>
    // Si falta la tabla, el mensaje lleva al usuario a «Actualizar» en Utilidades, que es lo que la crea.
    // </summary>
    internal static string FaltaLaTabla(string tabla)
        => $"La tabla «{tabla}» no está en esta empresa. Pasa «Actualizar» en Utilidades para crearla y vuelve a abrir el importador.";
}

/// <summary>
/// Las plantillas de emparejado, en la tabla <c>ImportacionPlantillas</c> de cada empresa.
/// </summary>
public sealed class AlmacenPlantillasDeLaEmpresa : IAlmacenPlantillas
{
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Matches templates by Destino through ExpresionTextoTolerante on the column, and a null
    /// destino is searched as an empty string.
    /// </summary>
    public IReadOnlyList<PlantillaEmparejado> Listar(string destino)
    {
        var salida = new List<PlantillaEmparejado>();

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = NombreDeLaTabla(cn);
        // An empty name means the table does not exist, so there is nothing to list rather than an
        // error.
        if (tabla.Length == 0) return salida;

        using var command = cn.CreateCommand();
        command.CommandText = $"SELECT {C("Contenido")} FROM {C(tabla)} " +
                              $"WHERE {DbEngineHelper.ExpresionTextoTolerante("Destino")} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), destino ?? "");

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A null or empty Contenido is skipped here, before DeTexto is ever tried.
            var contenido = reader.IsDBNull(0) ? "" : reader.GetValue(0)?.ToString() ?? "";
            if (contenido.Length == 0) continue;

            // Una plantilla rota no tendría que tumbar la lista entera. Se salta.
            try { salida.Add(PlantillaEmparejado.DeTexto(contenido)); }
            catch (Exception) { /* plantilla ilegible: no aparece */ }
        }
        return salida;
    }

    /// <summary>
    /// A template is identified by the pair Destino and Nombre; saving one with an existing pair
    /// replaces it.
    /// </summary>
    public void Guardar(PlantillaEmparejado plantilla)
    {
        if (plantilla == null) throw new ArgumentNullException(nameof(plantilla));

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = NombreDeLaTabla(cn);
        // Unlike Listar and Borrar, saving fails loudly, because otherwise the user's template
        // would be lost without notice.
        if (tabla.Length == 0) throw new InvalidOperationException(AccessImportacionRepository.FaltaLaTabla(AccessImportacionRepository.TablaPlantillas));

        using var tx = cn.BeginTransaction();
        try
        {
            // Se sustituye entera, no se toca columna a columna.
            Borrar(cn, tx, tabla, plantilla.Destino, plantilla.Nombre);

            using var command = cn.CreateCommand();
            command.Transaction = tx;
            command.CommandText =
                $"INSERT INTO {C(tabla)} ({C("Destino")}, {C("Nombre")}, {C("Contenido")}, {C("Usuario")}, {C("Fecha")}) " +
                $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)})";

            // Text is cut to the column widths: Destino 30, Nombre 100, Usuario 50; a
            // 120-character name is stored as its first 100 characters.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), Recortar(plantilla.Destino, 30));
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), Recortar(plantilla.Nombre, 100));
            DbEngineHelper.AgregarParametroTextoLargo(command, DbEngineHelper.NombreParametro(3), plantilla.ATexto());
            // A blank Usuario on the template is replaced by the current session user.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(4), Recortar(string.IsNullOrWhiteSpace(plantilla.Usuario) ? AppSession.UsuarioActualOElDeWindows() : plantilla.Usuario, 50));
            // Fecha is the local time of the save, not anything carried by the template.
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(5), DateTime.Now);

            command.ExecuteNonQuery();
            tx.Commit();
        }
        catch
        {
            // A failed rollback is ignored so that the exception rethrown is the one that broke
            // the save.
            try { tx.Rollback(); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>
    /// Runs without a transaction and does not check how many rows went; a missing table or missing
    /// template both end quietly.
    /// </summary>
    public void Borrar(string destino, string nombre)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var tabla = NombreDeLaTabla(cn);
        if (tabla.Length == 0) return;
        Borrar(cn, null, tabla, destino, nombre);
    }

    /// <summary>
    /// Called with tx from Guardar, so the delete and the insert commit together, and with null
    /// when called on its own.
    /// </summary>
    private static void Borrar(DbConnection cn, DbTransaction? tx, string tabla, string destino, string nombre)
    {
        using var command = cn.CreateCommand();
        if (tx != null) command.Transaction = tx;
        command.CommandText = $"DELETE FROM {C(tabla)} WHERE {DbEngineHelper.ExpresionTextoTolerante("Destino")} = {DbEngineHelper.Placeholder(1)} " +
                              $"AND {DbEngineHelper.ExpresionTextoTolerante("Nombre")} = {DbEngineHelper.Placeholder(2)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), destino ?? "");
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), nombre ?? "");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an empty string when the table is absent; callers test Length for that.
    /// </summary>
    private static string NombreDeLaTabla(DbConnection cn)
    {
        var real = DbEngineHelper.ObtenerNombresTablas(cn)
            .FirstOrDefault(t => string.Equals(t, "ImportacionPlantillas", StringComparison.OrdinalIgnoreCase)) ?? "";
        return real;
    }

    /// <summary>
    /// A null becomes an empty string, and longer text keeps only its first characters:
    /// Recortar("abcdef", 4) gives "abcd".
    /// </summary>
    private static string Recortar(string? texto, int maximo)
    {
        if (texto == null) texto = "";
        return texto.Length <= maximo ? texto : texto.Substring(0, maximo);
    }
}

/// <summary>
/// La bitácora de los lotes de importación, en la tabla <c>ImportacionLotes</c> de cada empresa.
/// </summary>
public sealed class RegistroLotesDeLaEmpresa : IRegistroLotes
{
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    private readonly Func<DbConnection> _crearConexion;

    /// <param name="crearConexion">La conexión (sin abrir) a la base de los lotes; sin ella, la de la empresa abierta.</param>
    public RegistroLotesDeLaEmpresa(Func<DbConnection>? crearConexion = null)
    {
        _crearConexion = crearConexion ?? AppSession.CrearConexionEmpresa;
    }

    /// <summary>
    /// Reads every batch with no filter, parses each, and sorts newest first by Fecha, breaking
    /// ties by Id in descending ordinal order.
    /// </summary>
    public IReadOnlyList<LoteImportacion> Listar()
    {
        var salida = new List<LoteImportacion>();

        using var cn = _crearConexion();
        cn.Open();
        var tabla = NombreDeLaTabla(cn);
        if (tabla.Length == 0) return salida;

        using var command = cn.CreateCommand();
        command.CommandText = $"SELECT {C("Contenido")} FROM {C(tabla)}";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Null or empty content is skipped the same way as in the template listing.
            var contenido = reader.IsDBNull(0) ? "" : reader.GetValue(0)?.ToString() ?? "";
            if (contenido.Length == 0) continue;
            try { salida.Add(LoteImportacion.DeTexto(contenido)); }
            catch (Exception) { /* lote ilegible: no aparece, y no tumba la lista */ }
        }

        // El más reciente el primero.
        return salida.OrderByDescending(l => l.Fecha).ThenByDescending(l => l.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A batch is identified by Id alone; saving it again, for example after marking it undone,
    /// replaces the whole row.
    /// </summary>
    public void Guardar(LoteImportacion lote)
    {
        if (lote == null) throw new ArgumentNullException(nameof(lote));

        using var cn = _crearConexion();
        cn.Open();
        var tabla = NombreDeLaTabla(cn);
        // Saving fails when the table is missing so the batch record is not lost silently.
        if (tabla.Length == 0) throw new InvalidOperationException(AccessImportacionRepository.FaltaLaTabla(AccessImportacionRepository.TablaLotes));

        // Se sustituye entero: el lote se escribe completo cada vez.
        using var tx = cn.BeginTransaction();
        try
        {
            using (var borra = cn.CreateCommand())
            {
                borra.Transaction = tx;
                borra.CommandText = $"DELETE FROM {C(tabla)} WHERE {DbEngineHelper.ExpresionTextoTolerante("Id")} = {DbEngineHelper.Placeholder(1)}";
                // A null Id is matched as an empty string, the same value Recortar writes for it
                // below.
                DbEngineHelper.AgregarParametro(borra, DbEngineHelper.NombreParametro(1), lote.Id ?? "");
                borra.ExecuteNonQuery();
            }

            using var inserta = cn.CreateCommand();
            inserta.Transaction = tx;
            inserta.CommandText =
                $"INSERT INTO {C(tabla)} ({C("Id")}, {C("Fecha")}, {C("Usuario")}, {C("Destino")}, {C("Fichero")}, {C("Contenido")}, {C("Deshecho")}) " +
                $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)}, {DbEngineHelper.Placeholder(6)}, {DbEngineHelper.Placeholder(7)})";

            // Cut to column widths: Id and Destino 30, Usuario 50, Fichero 255.
            DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(1), Recortar(lote.Id, 30));
            DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(2), lote.Fecha);
            DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(3), Recortar(lote.Usuario, 50));
            DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(4), Recortar(lote.Destino, 30));
            // El fichero va solo por su nombre, sin la carpeta.
            DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(5), Recortar(SoloElNombre(lote.Fichero), 255));
            DbEngineHelper.AgregarParametroTextoLargo(inserta, DbEngineHelper.NombreParametro(6), lote.ATexto());
            // Deshecho stays NULL while the batch has not been undone; otherwise it holds the time
            // from DeshechoEl.
            DbEngineHelper.AgregarParametro(inserta, DbEngineHelper.NombreParametro(7), lote.DeshechoEl.HasValue ? (object)lote.DeshechoEl.Value : DBNull.Value);
            inserta.ExecuteNonQuery();

            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>
    /// Keeps only the file name, so a path ending in "datos\enero.csv" gives "enero.csv"; a blank
    /// path gives an empty string, and a path Path.GetFileName rejects with ArgumentException is
    /// kept whole.
    /// </summary>
    private static string SoloElNombre(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return "";
        try { return Path.GetFileName(ruta) ?? ruta; }
        catch (ArgumentException) { return ruta; }
    }

    /// <summary>
    /// Same lookup as for templates, for the batch table, returning an empty string when it is
    /// absent.
    /// </summary>
    private static string NombreDeLaTabla(DbConnection cn)
    {
        var real = DbEngineHelper.ObtenerNombresTablas(cn)
            .FirstOrDefault(t => string.Equals(t, "ImportacionLotes", StringComparison.OrdinalIgnoreCase)) ?? "";
        return real;
    }

    private static string Recortar(string? texto, int maximo)
    {
        if (texto == null) texto = "";
        return texto.Length <= maximo ? texto : texto.Substring(0, maximo);
    }
}
