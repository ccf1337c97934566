/*
 * Reads, saves and deletes email templates kept in the PlantillasCorreo table. Each public method
 * opens its own company connection, first creates the table if it is missing, then resolves the
 * table name and the columns by alias lists, so an existing table with other column names still
 * works. Reading swallows errors and returns the rows read so far, while saving and deleting let
 * exceptions reach the caller. Saving a template marked as default first clears that flag on every
 * row, so at most one row keeps it when the column exists.
 */
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using System.Data.Common;

namespace SolvaDor.Modules.Correo.Repositories;

public sealed class AccessPlantillasCorreoRepository
{
    /// <summary>
    /// The same literal name is used for the existence check, the CREATE TABLE and the name lookup.
    /// </summary>
    private const string TablaPlantillas = "PlantillasCorreo";

    /// <summary>Entrecomilla un identificador según el motor.</summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    public List<PlantillaCorreoDisponible> ObtenerPlantillas()
    {
        var plantillas = new List<PlantillaCorreoDisponible>();
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            AsegurarTabla(connection);

            string nombreTabla = ResolverTabla(connection, TablaPlantillas);
            var campos = ObtenerCamposTabla(connection, nombreTabla);
            // Id is optional when reading, whereas GuardarPlantilla throws if it is missing.
            string? campoId = ResolverCampoOpcional(campos, "Id");
            string? campoNombre = ResolverCampoOpcional(campos, "Nombre", "Titulo", "Título", "Plantilla");
            string? campoMensaje = ResolverCampoOpcional(campos, "Mensaje", "Cuerpo", "Texto", "Contenido");
            // Without a name column or a message column no template can be built, so the list is
            // returned empty.
            if (campoNombre == null || campoMensaje == null) return plantillas;

            string? campoDefecto = ResolverCampoOpcional(campos, "PorDefecto", "Defecto", "Predeterminada", "PorDefault");
            string? campoOrden = ResolverCampoOpcional(campos, "Orden", "Order");

            // Sorts by the order column when there is one, otherwise by name.
            string sql = campoOrden != null
                ? $"SELECT * FROM {C(nombreTabla)} ORDER BY {C(campoOrden)}"
                : $"SELECT * FROM {C(nombreTabla)} ORDER BY {C(campoNombre)}";

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            if (reader == null) return plantillas;

            while (reader.Read())
            {
                string nombre = Get(reader, campoNombre);
                string mensaje = Get(reader, campoMensaje);
                // Get trims the values. A row is dropped only when both name and message are
                // blank, so a row with just one of them is kept.
                if (string.IsNullOrWhiteSpace(nombre) && string.IsNullOrWhiteSpace(mensaje)) continue;

                // PorDefecto is false when there is no default column. Id and Orden are null when
                // their column is missing or the value does not parse as an integer.
                plantillas.Add(new PlantillaCorreoDisponible
                {
                    Id = campoId != null ? GetIntOrNull(reader, campoId) : null,
                    Nombre = nombre,
                    Mensaje = mensaje,
                    PorDefecto = campoDefecto != null && ToBool(Get(reader, campoDefecto)),
                    Orden = campoOrden != null ? GetIntOrNull(reader, campoOrden) : null
                });
            }
        }
        catch
        {
            // Se ignoran errores y se devuelven las plantillas leídas.
        }

        return plantillas;
    }

    /// <summary>Inserta o actualiza una plantilla. Devuelve el Id de la plantilla.</summary>
    public int? GuardarPlantilla(PlantillaCorreoDisponible plantilla)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        AsegurarTabla(connection);

        string nombreTabla = ResolverTabla(connection, TablaPlantillas);
        var campos = ObtenerCamposTabla(connection, nombreTabla);
        // ResolverCampo throws InvalidOperationException listing the aliases, before any write is
        // done, when the Id, name or message column is missing.
        string campoId = ResolverCampo(campos, "Id");
        string campoNombre = ResolverCampo(campos, "Nombre", "Titulo", "Título", "Plantilla");
        string campoMensaje = ResolverCampo(campos, "Mensaje", "Cuerpo", "Texto", "Contenido");
        string? campoDefecto = ResolverCampoOpcional(campos, "PorDefecto", "Defecto", "Predeterminada", "PorDefault");
        string? campoOrden = ResolverCampoOpcional(campos, "Orden", "Order");

        // Si esta se marca como por defecto, desmarcamos las demás.
        if (plantilla.PorDefecto && campoDefecto != null)
        {
            // This clears the flag on every row, including the one being saved; the UPDATE or
            // INSERT below sets it again for this template.
            using var clear = connection.CreateCommand();
            clear.CommandText = $"UPDATE {C(nombreTabla)} SET {C(campoDefecto)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(clear, DbEngineHelper.NombreParametro(1), false);
            clear.ExecuteNonQuery();
        }

        // The presence of an Id chooses UPDATE over INSERT. The affected row count is not checked,
        // so an Id with no matching row is still returned.
        if (plantilla.Id.HasValue)
        {
            // UPDATE
            var columnas = new List<string> { C(campoNombre), C(campoMensaje) };
            // A null name or message is stored as an empty string.
            var valores = new List<object> { plantilla.Nombre ?? "", plantilla.Mensaje ?? "" };
            if (campoDefecto != null)
            {
                columnas.Add(C(campoDefecto));
                valores.Add(plantilla.PorDefecto);
            }
            if (campoOrden != null)
            {
                columnas.Add(C(campoOrden));
                // A missing order is stored as DBNull.
                valores.Add(plantilla.Orden ?? (object)DBNull.Value);
            }
            // With both optional columns present this gives four assignments using placeholders 1
            // to 4, and the WHERE below uses placeholder 5.
            string set = string.Join(", ", columnas.Select((col, i) => $"{col} = {DbEngineHelper.Placeholder(i + 1)}"));

            using var command = connection.CreateCommand();
            command.CommandText = $"UPDATE {C(nombreTabla)} SET {set} WHERE {C(campoId)} = {DbEngineHelper.Placeholder(valores.Count + 1)}";
            for (int i = 0; i < valores.Count; i++)
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), valores[i]);
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(valores.Count + 1), plantilla.Id.Value);
            command.ExecuteNonQuery();
            return plantilla.Id.Value;
        }
        else
        {
            // INSERT
            var columnas = new List<string> { C(campoNombre), C(campoMensaje) };
            // Id is left out so that the auto-numbered column assigns it.
            var valores = new List<object> { plantilla.Nombre ?? "", plantilla.Mensaje ?? "" };
            if (campoDefecto != null)
            {
                columnas.Add(C(campoDefecto));
                valores.Add(plantilla.PorDefecto);
            }
            if (campoOrden != null)
            {
                columnas.Add(C(campoOrden));
                valores.Add(plantilla.Orden ?? (object)DBNull.Value);
            }

            using (var command = connection.CreateCommand())
            {
                // Enumerable.Range(1, count) yields one numbered placeholder per column, for
                // example VALUES (placeholder 1, placeholder 2) for two columns.
                command.CommandText = $"INSERT INTO {C(nombreTabla)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", Enumerable.Range(1, columnas.Count).Select(DbEngineHelper.Placeholder))})";
                for (int i = 0; i < valores.Count; i++)
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), valores[i]);
                command.ExecuteNonQuery();
            }

            using var idCmd = connection.CreateCommand();
            // Both queries read the last generated id on the current session, lastval() on
            // PostgreSQL and @@IDENTITY otherwise, so they must run on the same open connection as
            // the INSERT.
            idCmd.CommandText = DbEngineHelper.EsPostgres ? "SELECT lastval()" : "SELECT @@IDENTITY";
            var idResult = idCmd.ExecuteScalar();
            // Null when nothing comes back; otherwise the numeric result is converted to int.
            return idResult != null && idResult != DBNull.Value ? Convert.ToInt32(idResult) : null;
        }
    }

    public void EliminarPlantilla(int id)
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        AsegurarTabla(connection);

        string nombreTabla = ResolverTabla(connection, TablaPlantillas);
        var campos = ObtenerCamposTabla(connection, nombreTabla);
        string? campoId = ResolverCampoOpcional(campos, "Id");
        // Without an Id column the delete quietly does nothing.
        if (campoId == null) return;

        using var command = connection.CreateCommand();
        command.CommandText = $"DELETE FROM {C(nombreTabla)} WHERE {C(campoId)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), id);
        // Deleting an id that does not exist affects no rows and raises no error.
        command.ExecuteNonQuery();
    }

    /// <summary>Crea la tabla PlantillasCorreo si no existe en la BD activa.</summary>
    private static void AsegurarTabla(System.Data.Common.DbConnection connection)
    {
        // The check ignores case, and an existing table is left as it is even if its columns
        // differ from the ones below.
        if (ExisteTabla(connection, TablaPlantillas)) return;

        // PostgreSQL gets quoted identifiers and a SERIAL key; the other engine gets bracketed
        // identifiers, a COUNTER key and MEMO and YESNO columns.
        string sql = DbEngineHelper.EsPostgres
            ? "CREATE TABLE \"PlantillasCorreo\" (\r\n" +
              "            \"Id\" SERIAL PRIMARY KEY,\r\n" +
              "            \"Nombre\" VARCHAR(150),\r\n" +
              "            \"Mensaje\" TEXT,\r\n" +
              "            \"PorDefecto\" BOOLEAN,\r\n" +
              "            \"Orden\" INTEGER\r\n" +
              "        )"
            : "CREATE TABLE [PlantillasCorreo] (\r\n" +
              "            [Id] COUNTER PRIMARY KEY,\r\n" +
              "            [Nombre] TEXT(150),\r\n" +
              "            [Mensaje] MEMO,\r\n" +
              "            [PorDefecto] YESNO,\r\n" +
              "            [Orden] LONG\r\n" +
              "        )";

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
        CatalogoDeLaBaseDatos.OlvidarLaBaseDatos(connection.ConnectionString);
    }

    private static bool ExisteTabla(System.Data.Common.DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerNombresTablas(connection)
            .Any(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Missing columns and NULL values both give an empty string, and other values are trimmed.
    /// </summary>
    private static string Get(DbDataReader reader, string name)
    {
        try
        {
            int ordinal = reader.GetOrdinal(name);
            if (ordinal >= 0 && !reader.IsDBNull(ordinal))
                return reader.GetValue(ordinal)?.ToString()?.Trim() ?? string.Empty;
        }
        catch (IndexOutOfRangeException)
        {
            // Se ignora; se devolverá vacío.
        }
        return string.Empty;
    }

    /// <summary>
    /// Parses the trimmed text, so "3" gives 3, while "" or "abc" give null.
    /// </summary>
    private static int? GetIntOrNull(DbDataReader reader, string name)
    {
        var value = Get(reader, name);
        return int.TryParse(value, out var n) ? n : null;
    }

    /// <summary>
    /// Matches the text of a stored flag: "True" from a boolean, "1" or "-1" from a number, or a
    /// yes word. Anything else, such as "0", "False" or "no", is false.
    /// </summary>
    private static bool ToBool(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.Trim();
        return v.Equals("true", StringComparison.OrdinalIgnoreCase)
            || v.Equals("sí", StringComparison.OrdinalIgnoreCase)
            || v.Equals("si", StringComparison.OrdinalIgnoreCase)
            || v.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || v.Equals("1")
            || v.Equals("-1");
    }

    /// <summary>
    /// Returns the database's own spelling of the table name, falling back to the given name.
    /// </summary>
    private static string ResolverTabla(System.Data.Common.DbConnection connection, string tableName)
    {
        return DbEngineHelper.ObtenerNombresTablas(connection)
            .FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            ?? tableName;
    }

    /// <summary>
    /// Copies the column names into a set that ignores case, so alias checks do not depend on
    /// spelling.
    /// </summary>
    private static HashSet<string> ObtenerCamposTabla(System.Data.Common.DbConnection connection, string tableName)
    {
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, tableName);

        foreach (var columna in columnas.Keys)
        {
            campos.Add(columna);
        }

        return campos;
    }

    /// <summary>
    /// The required form of the alias lookup, used when saving, where a missing column must stop
    /// the operation.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
    {
        var campo = ResolverCampoOpcional(campos, aliases);
        if (campo == null)
        {
            throw new InvalidOperationException("No se encontró el campo: " + string.Join(", ", aliases));
        }
        return campo;
    }

    /// <summary>
    /// The first alias found wins, and the column name is returned as the table spells it.
    /// </summary>
    private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] aliases)
    {
        foreach (var alias in aliases)
        {
            var campo = campos.FirstOrDefault(c => c.Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(campo)) return campo;
        }
        return null;
    }
}
