using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Services;

namespace SolvaDor.Shared.Repositories;

/// <summary>
/// Repositorio para la baja logica y el borrado fisico.
/// </summary>
public sealed class AccessBajaYBorradoRepository
{
    private static string C(string nombre)
    {
        return DbEngineHelper.Comillas(nombre);
    }

    /// <summary>
    /// Pone (o quita) la marca de baja en una ficha. NO borra la ficha: solo
    /// marca qui\u00e9n est\u00e1 dado de baja y desde cu\u00e1ndo, para poder volver a
    /// activarla sin perder nada (facturas, recibos y el resto siguen ah\u00ed).
    /// columnaCodigo dice qu\u00e9 columna es la ficha (CodCliente, CodProveedor
    /// o CodArticulo), porque cada tabla la llama distinto.
    /// </summary>
    public void MarcarBaja(string tabla, string columnaCodigo, string codigo, bool deBaja, DateTime hoy)
    {
        // The code is trimmed, so a code made only of spaces counts as no record chosen.
        var clave = (codigo ?? "").Trim();
        if (clave.Length == 0)
            throw new InvalidOperationException("No hay ninguna ficha elegida.");

        using var con = AppSession.CrearConexionEmpresa();
        con.Open();
        using var transaccion = con.BeginTransaction();
        try
        {
            using var comando = con.CreateCommand();
            comando.Transaction = transaccion;
            // Table and column names cannot be parameters, so they are quoted through C; only the
            // values are passed as parameters.
            comando.CommandText = $"UPDATE {C(tabla)} SET {C("DadoDeBaja")} = {DbEngineHelper.Placeholder(1)}, " +
                                  $"{C("FechaBaja")} = {DbEngineHelper.Placeholder(2)} " +
                                  $"WHERE {C(columnaCodigo)} = {DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(1), deBaja);
            // Al reactivar se limpia la fecha: la ficha vuelve a estar de alta de verdad.
            DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(2), deBaja ? (object)hoy.Date : DBNull.Value);
            DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(3), clave);
            var modificadas = comando.ExecuteNonQuery();

            // Si no tocamos exactamente una fila se deshace: la base de datos
            // tiene que cuadrar siempre, poner de baja a muchos a la vez no.
            if (modificadas != 1)
            {
                throw new InvalidOperationException("Al cambiar la baja de " + clave + " se han tocado " +
                                                    modificadas.ToString() + " filas en vez de una. No se ha cambiado nada.");
            }
            transaccion.Commit();
        }
        catch
        {
            // A failed rollback is swallowed so the original exception is the one that reaches the
            // caller.
            try { transaccion.Rollback(); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>Lo que tiene un art\u00edculo por tablas dependientes (facturas,
    /// hist\u00f3rico de ventas, pron\u00f3stico, combinaciones...). Una tabla que no
    /// exista en esta base de datos se salta.</summary>
    public List<LoQueTieneUnArticulo> LoQueTieneUnArticulo(string codigo)
    {
        var resultado = new List<LoQueTieneUnArticulo>();
        var valor = (codigo ?? "").Trim();
        if (valor.Length == 0)
            return resultado;

        using var con = AppSession.CrearConexionEmpresa();
        con.Open();

        var tablasQueHay = LasTablasQueHay(con);

        foreach (var fuente in ReglasBorrarArticulo.LasTablasQueMirar())
        {
            // Tables or columns missing from this database are skipped, so the result only lists
            // sources that really exist.
            if (!tablasQueHay.Contains(fuente.Tabla) || !TieneColumna(con, fuente.Tabla, fuente.Columna)) continue;
            var n = Contar(con, fuente.Tabla, fuente.Columna, valor);
            if (n > 0) resultado.Add(new LoQueTieneUnArticulo { Tabla = fuente.Tabla, Columna = fuente.Columna, ComoSeLlama = fuente.ComoSeLlama, Cuantos = n, SeBorraConEl = fuente.SeBorraConEl });
        }
        return resultado;
    }

    /// <summary>Borra el art\u00edculo y las filas dependientes que se borran con
    /// \u00e9l, todo en una sola transacci\u00f3n.</summary>
    public int BorrarArticulo(string codigo)
    {
        var valor = (codigo ?? "").Trim();
        if (valor.Length == 0)
            throw new InvalidOperationException("No hay ning\u00fan art\u00edculo elegido.");

        var borradas = 0;

        using var con = AppSession.CrearConexionEmpresa();
        con.Open();

        using var transaccion = con.BeginTransaction();
        try
        {
            // The table list is read after the transaction opens, on the same connection.
            var tablasQueHay = LasTablasQueHay(con);

            // Only sources marked SeBorraConEl are deleted; other dependent rows are left
            // untouched.
            foreach (var fuente in ReglasBorrarArticulo.LasTablasQueMirar().Where(x => x.SeBorraConEl))
            {
                if (!tablasQueHay.Contains(fuente.Tabla) || !TieneColumna(con, fuente.Tabla, fuente.Columna)) continue;
                // Dependent rows are deleted before the article itself so no rows are left
                // pointing at a deleted article.
                borradas += Ejecutar(con, transaccion, $"DELETE FROM {C(fuente.Tabla)} WHERE {C(fuente.Columna)} = ?", valor);
            }

            var articuloBorrado = Ejecutar(con, transaccion, $"DELETE FROM {C("Articulos")} WHERE {C("CodArticulo")} = ?", valor);
            // If the article row is missing or duplicated, the dependent deletes done above are
            // rolled back too.
            if (articuloBorrado != 1)
            {
                throw new InvalidOperationException("Al borrar el art\u00edculo " + valor + " se han tocado " +
                                                    articuloBorrado.ToString() + " filas en vez de una. No se ha borrado nada.");
            }
            borradas += articuloBorrado;

            transaccion.Commit();
            // Returns the dependent rows plus the article row, e.g. 4 invoice lines and 1 article
            // give 5.
            return borradas;
        }
        catch
        {
            try { transaccion.Rollback(); } catch (Exception) { }
            throw;
        }
    }

    private static int Contar(System.Data.Common.DbConnection cn, string tabla, string columna, string valor)
    {
        using var comando = cn.CreateCommand();
        // Runs outside any transaction; only used for counting what an article has.
        comando.CommandText = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(columna)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(1), valor);
        var resultado = comando.ExecuteScalar();
        // A null or non-numeric scalar counts as 0, so the source is then left out of the result.
        return resultado == null || resultado is DBNull ? 0 : (int.TryParse(resultado.ToString(), out var n) ? n : 0);
    }

    private static int Ejecutar(System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction tx, string sql, string valor)
    {
        using var comando = cn.CreateCommand();
        comando.Transaction = tx;
        // Every "?" in the SQL is replaced, so callers must pass SQL with exactly one placeholder.
        comando.CommandText = sql.Replace("?", DbEngineHelper.Placeholder(1));
        DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(1), valor);
        return comando.ExecuteNonQuery();
    }

    /// <summary>Todas las tablas que hay en la base de datos de la empresa,
    /// para no fiarse solo de lo que diga el diccionario.</summary>
    private static HashSet<string> LasTablasQueHay(System.Data.Common.DbConnection cn)
    {
        return new HashSet<string>(
            DbEngineHelper.ObtenerNombresTablas(cn),
            StringComparer.OrdinalIgnoreCase);
    }

    private static bool TieneColumna(System.Data.Common.DbConnection cn, string tabla, string columna)
    {
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
        return columnas.Keys.Any(nombre => string.Equals(nombre, columna, StringComparison.OrdinalIgnoreCase));
    }

}
