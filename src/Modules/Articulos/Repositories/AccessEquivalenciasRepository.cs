/*
 * Reads, adds and removes article equivalence links stored as (CodArticulo, Equivalencia) pairs in
 * the Equivalencias table, and treats each pair as valid in both directions. Reading gathers codes
 * from both columns, drops the article itself and repeats, then fills each code with description
 * and price from Articulos, stock totals from Stocks and one location. Every SQL text is built
 * with DbEngineHelper quoting, placeholders and parameter names, so the same code serves Access
 * and PostgreSQL. Each public method opens and disposes its own company connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Shared.Services;

//Repositorio ADO.NET de equivalencias (sustitutos) de artículos.
//Soporta tanto el motor Access como PostgreSQL.

namespace SolvaDor.Modules.Articulos.Repositories
{
    /// <summary>
    /// Holds no state; callers can use any instance, since every public method works on a fresh
    /// connection from AppSession.CrearConexionEmpresa.
    /// </summary>
    public sealed class AccessEquivalenciasRepository
    {
        /// <summary>Cita un identificador según el motor activo de la empresa.</summary>
        private static string C(string identificador) => SolvaDor.Shared.Data.DbEngineHelper.Comillas(identificador);
        /// <summary>
        /// A blank code returns an empty list without opening a connection.
        /// </summary>
        public List<ArticuloEquivalente> ObtenerEquivalencias(string codArticulo)
        {
            var resultado = new List<ArticuloEquivalente>();
            if (string.IsNullOrWhiteSpace(codArticulo)) return resultado;

            // The trimmed code is used for both queries and for excluding the article itself
            // later.
            string cod = codArticulo.Trim();

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // Cod. Relacionado = la columna Equivalencia de Equivalencias donde CodArticulo = el artículo
            var codigos = new List<string>();
            using (var cmd = cn.CreateCommand())
            {
                // Placeholder(1) and NombreParametro(1) must match, because the helper writes both
                // in the form the active engine expects.
                cmd.CommandText = $"SELECT {C("Equivalencia")} FROM {C("Equivalencias")} WHERE {C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)}";
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), cod);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    codigos.Add(ToText(reader[0]));
            }

            // Y también los artículos que tienen a este como su equivalencia (columna Equivalencia)
            using (var cmd = cn.CreateCommand())
            {
                // A link stored only as (other, this) is found here, so adding it once makes it
                // visible from both articles.
                cmd.CommandText = $"SELECT {C("CodArticulo")} FROM {C("Equivalencias")} WHERE {C("Equivalencia")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)}";
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), cod);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    codigos.Add(ToText(reader[0]));
            }

            // Drops blanks and the article itself, then removes case-insensitive repeats, keeping
            // the first occurrence. Example: for "A1", if the first query gives "B2" and "b2" and
            // the second gives "B2" and "C3", the list becomes "B2", "C3".
            codigos = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Where<string>(codigos, c => !string.IsNullOrWhiteSpace(c) && !string.Equals(c, cod, StringComparison.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase));

            // One ObtenerDatosArticulo call per code, each running three queries on the same open
            // connection; the order follows the filtered list.
            foreach (var codigo in codigos)
                resultado.Add(ObtenerDatosArticulo(cn, codigo));

            return resultado;
        }

        /// <summary>
        /// Starts from the code alone, so a code missing from Articulos or Stocks still yields an
        /// item with only CodEquivalente and whatever the later queries fill.
        /// </summary>
        private static ArticuloEquivalente ObtenerDatosArticulo(DbConnection cn, string codEquivalente)
        {
            var item = new ArticuloEquivalente { CodEquivalente = codEquivalente };

            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = $"SELECT {C("Descripcion")}, {C("PVP1")} FROM {C("Articulos")} WHERE {C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)}";
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), codEquivalente);
                using var reader = cmd.ExecuteReader();
                // Only the first matching Articulos row is read.
                if (reader.Read())
                {
                    item.Descripcion = ToText(reader["Descripcion"]);
                    // ToText formats with the current culture, so under a Spanish culture a price
                    // of 12.5 becomes "12,5".
                    item.Pvp1 = ToText(reader["PVP1"]);
                }
            }

            using (var cmd = cn.CreateCommand())
            {
                // Totals every Stocks row of the article. An aggregate without GROUP BY returns
                // one row even when nothing matches, with NULL sums, which ToText turns into empty
                // strings.
                cmd.CommandText = $"SELECT SUM({C("StockActual")}) AS St, SUM({C("PrevisionCompras")}) AS Pc, SUM({C("PrevisionVentas")}) AS Pv FROM {C("Stocks")} WHERE {C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)}";
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), codEquivalente);
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    item.StockActual = ToText(reader["St"]);
                    item.PrevisionCompras = ToText(reader["Pc"]);
                    item.PrevisionVentas = ToText(reader["Pv"]);
                }
            }

            // Localización: el primer registro de Stocks para ese artículo
            try
            {
                using var cmd = cn.CreateCommand();
                // Access takes TOP 1 after SELECT while PostgreSQL takes LIMIT 1 at the end; each
                // string is empty on the other engine.
                string top = SolvaDor.Shared.Data.DbEngineHelper.EsPostgres ? string.Empty : "TOP 1 ";
                string limit = SolvaDor.Shared.Data.DbEngineHelper.EsPostgres ? " LIMIT 1" : string.Empty;
                // Rows with NULL or empty Localizacion are skipped, so a non-empty location is
                // chosen when one exists.
                cmd.CommandText = $"SELECT {top}{C("Localizacion")} FROM {C("Stocks")} WHERE {C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)} AND {C("Localizacion")} IS NOT NULL AND {C("Localizacion")} <> ''{limit}";
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), codEquivalente);
                object? escalar = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, and DBNull for a NULL value;
                // both become an empty string.
                item.Localizacion = escalar == null || escalar == DBNull.Value ? string.Empty : ToText(escalar);
            }
            catch
            {
            }

            return item;
        }

        /// <summary>
        /// Blank codes or an article linked to itself throw InvalidOperationException; an existing
        /// link in either direction returns silently without inserting.
        /// </summary>
        public void Anadir(string codArticulo, string codEquivalente)
        {
            if (string.IsNullOrWhiteSpace(codArticulo) || string.IsNullOrWhiteSpace(codEquivalente))
                throw new InvalidOperationException("Indica un código de artículo válido.");

            string art = codArticulo.Trim();
            string eq = codEquivalente.Trim();

            // Compared case-insensitively, so "a1" and "A1" count as the same article.
            if (string.Equals(art, eq, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Un artículo no puede ser equivalente de sí mismo.");

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // No duplicar (comprobando ambas direcciones)
            using (var cmdCheck = cn.CreateCommand())
            {
                // Checks the pair as (art, eq) and as (eq, art); the four parameters below are
                // added in placeholder order 1 to 4 to match.
                cmdCheck.CommandText = $"SELECT COUNT(*) FROM {C("Equivalencias")} WHERE ({C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)} AND {C("Equivalencia")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(2)}) OR ({C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(3)} AND {C("Equivalencia")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(4)})";
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmdCheck, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), art);
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmdCheck, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(2), eq);
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmdCheck, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(3), eq);
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmdCheck, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(4), art);
                // Convert.ToInt32 accepts whatever numeric type COUNT(*) yields on each engine,
                // such as bigint on PostgreSQL.
                int existe = Convert.ToInt32(cmdCheck.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (existe > 0) return;
            }

            using var cmd = cn.CreateCommand();
            // Only one row, in the direction given, is stored; reading covers the reverse through
            // the second query of ObtenerEquivalencias.
            cmd.CommandText = $"INSERT INTO {C("Equivalencias")} ({C("CodArticulo")}, {C("Equivalencia")}) VALUES ({SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)}, {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(2)})";
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), art);
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(2), eq);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Unlike Anadir, blank codes return quietly instead of throwing.
        /// </summary>
        public void Borrar(string codArticulo, string codEquivalente)
        {
            if (string.IsNullOrWhiteSpace(codArticulo) || string.IsNullOrWhiteSpace(codEquivalente))
                return;

            string art = codArticulo.Trim();
            string eq = codEquivalente.Trim();

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            using var cmd = cn.CreateCommand();
            // Deletes the pair in both directions, so the link disappears whichever way it was
            // stored; with no matching rows nothing changes.
            cmd.CommandText = $"DELETE FROM {C("Equivalencias")} WHERE ({C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(1)} AND {C("Equivalencia")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(2)}) OR ({C("CodArticulo")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(3)} AND {C("Equivalencia")} = {SolvaDor.Shared.Data.DbEngineHelper.Placeholder(4)})";
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), art);
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(2), eq);
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(3), eq);
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(cmd, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(4), art);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Turns null and DBNull into an empty string, so callers and the model always receive
        /// text.
        /// </summary>
        private static string ToText(object? value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }
}
