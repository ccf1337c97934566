/*
 * Reads and writes sections and the printed documents attached to each section in the company
 * database, matching table and column names against the live schema before building each SQL
 * statement. Each data method opens its own connection from AppSession, finds the table by
 * case-insensitive name and loads its column set. Optional fields absent from that set are left
 * out of the SQL, and missing key fields throw. Values travel as numbered placeholders from
 * DbEngineHelper, so column or SET lists and parameter lists must be built in the same order.
 * Renaming or deleting a section also updates or deletes its documents inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Tablas.Secciones.Models;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Secciones.Repositories
{
    /// <summary>
    /// Keeps no state beyond the trace label, so every call looks up the table and column schema
    /// again on its own connection.
    /// </summary>
    public sealed class AccessSeccionesRepository
    {
        /// <summary>
        /// Passed as the first argument to every TrazaTiempos.Medir call in the two read methods,
        /// so their timed steps share one label.
        /// </summary>
        private const string Traza = "Secciones (datos)";

        // Identificador entrecomillado con las comillas del motor activo.
        private static string C(string identificador)
        {
            // Every table and column name placed into SQL text in this class passes through here;
            // values never do, as they are always sent as parameters.
            return DbEngineHelper.Comillas(identificador);
        }

        /// <summary>
        /// Returns every row of the sections table, ordered by its Seccion column. SELECT *
        /// together with the column set lets MapSeccion default any column the table lacks instead
        /// of failing.
        /// </summary>
        public List<Seccion> ObtenerSecciones()
        {
            using var cn = AppSession.CrearConexionEmpresa();
            // Opening runs inside its own timing block, so connection time is measured apart from
            // the schema read and the query.
            using (TrazaTiempos.Medir(Traza, "abrir la base de datos")) cn.Open();

            string tabla;
            HashSet<string> campos;
            using (TrazaTiempos.Medir(Traza, "leer la estructura de Secciones"))
            {
                // The column set loaded here is used both to pick the ORDER BY column and to map
                // each row.
                tabla = ResolverTabla(cn, "Secciones");
                campos = ObtenerCampos(cn, tabla);
            }

            using (TrazaTiempos.Medir(Traza, "consulta de Secciones"))
            {
                // Throws InvalidOperationException before any query runs if the table has no
                // Seccion column.
                string campoSeccion = ResolverCampo(campos, "Seccion");

                string sql = $"SELECT * FROM {C(tabla)} ORDER BY {C(campoSeccion)}";

                using var cmd = cn.CreateCommand();
                cmd.CommandText = sql;

                using var rd = cmd.ExecuteReader();
                var lista = new List<Seccion>();
                while (rd != null && rd.Read())
                    lista.Add(MapSeccion(rd, campos));

                return lista;
            }
        }

        /// <summary>
        /// Returns the documents of one section, ordered by TipoDoc. A blank or whitespace seccion
        /// is sent as a null value rather than as text.
        /// </summary>
        public List<DocumentoSeccion> ObtenerDocumentos(string seccion)
        {
            using var cn = AppSession.CrearConexionEmpresa();
            using (TrazaTiempos.Medir(Traza, "abrir la base de datos")) cn.Open();

            string tabla;
            HashSet<string> campos;
            using (TrazaTiempos.Medir(Traza, "leer la estructura de Documentos"))
            {
                tabla = ResolverTabla(cn, "Documentos");
                campos = ObtenerCampos(cn, tabla);
            }

            using (TrazaTiempos.Medir(Traza, "consulta de Documentos"))
            {
                string campoSeccion = ResolverCampo(campos, "Seccion");
                string campoTipoDoc = ResolverCampo(campos, "TipoDoc");

                // Placeholder 1 here pairs with the parameter named NombreParametro(1) added just
                // below.
                string sql = $"SELECT * FROM {C(tabla)} WHERE {C(campoSeccion)} = {DbEngineHelper.Placeholder(1)} ORDER BY {C(campoTipoDoc)}";

                using var cmd = cn.CreateCommand();
                cmd.CommandText = sql;
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorTexto(seccion));

                using var rd = cmd.ExecuteReader();
                var lista = new List<DocumentoSeccion>();
                while (rd != null && rd.Read())
                    lista.Add(MapDocumento(rd, campos));

                return lista;
            }
        }

        /// <summary>
        /// Obtiene los dispositivos ya guardados en Documentos para proponerlos
        /// en el desplegable de impresión por documento. No modifica estructura:
        /// si el campo no existe, devuelve una lista vacía.
        /// </summary>
        public List<string> ObtenerDispositivosConocidos()
        {
            using var cn = AppSession.CrearConexionEmpresa();
            // Unlike the two other read methods, no step here is timed.
            cn.Open();

            string tabla = ResolverTabla(cn, "Documentos");
            var campos = ObtenerCampos(cn, tabla);
            // The optional resolver returns null instead of throwing, which is what gives the
            // empty list when the column is missing.
            string? campoDispositivo = ResolverCampoOpcional(campos, "Dispositivo");

            if (string.IsNullOrWhiteSpace(campoDispositivo))
                return new List<string>();

            // The SQL filter only drops NULL and exact empty strings. Whitespace-only values are
            // removed in the loop, and case variants are merged afterwards.
            string sql = $"SELECT DISTINCT {C(campoDispositivo)} FROM {C(tabla)} " +
                         $"WHERE {C(campoDispositivo)} IS NOT NULL AND {C(campoDispositivo)} <> '' " +
                         $"ORDER BY {C(campoDispositivo)}";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;

            using var rd = cmd.ExecuteReader();
            var lista = new List<string>();

            while (rd != null && rd.Read())
            {
                // ToText trims the value and turns DBNull into an empty string, so a value of "
                // " ends up empty and is skipped.
                string item = ToText(rd[0]);
                if (!string.IsNullOrWhiteSpace(item))
                    lista.Add(item);
            }

            // Merges values that differ only in case or surrounding spaces, keeping the first in
            // ORDER BY order. For example, "LPT1" and "lpt1" both returned by the database leave a
            // single entry.
            return lista.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Validates and trims the section, rejects an existing code, then inserts one row with
        /// Oficial set to false. The existence check and the insert are separate statements with no
        /// transaction.
        /// </summary>
        public void InsertarSeccion(Seccion seccion)
        {
            // ValidarSeccion trims Codigo and NombreSeccion in place, so the duplicate check and
            // the insert both use the trimmed values.
            ValidarSeccion(seccion, alta: true);

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            string tabla = ResolverTabla(cn, "Secciones");
            var campos = ObtenerCampos(cn, tabla);
            string campoPkSeccion = ResolverCampo(campos, "Seccion");

            // Matching uses the database's = comparison, so whether "a" clashes with "A" depends
            // on the engine's collation.
            if (ExisteSeccion(cn, tabla, campoPkSeccion, seccion.Codigo))
                throw new InvalidOperationException($"Ya existe una sección con código '{seccion.Codigo}'.");

            var cols = new List<string>();
            var vals = new List<object?>();
            // The order of these calls fixes both the column order and the parameter order. cols
            // and vals always grow together because AddInsert skips absent columns in both lists.
            AddInsert(campos, cols, vals, "Seccion", seccion.Codigo);
            AddInsert(campos, cols, vals, "NombreSeccion", seccion.NombreSeccion);
            AddInsert(campos, cols, vals, "Oficial", false);
            AddSeccionNumeradores(campos, cols, vals, seccion, insert: true);

            // Example: if only Seccion, NombreSeccion and Oficial exist, cols holds three quoted
            // names and VALUES gets Placeholder(1), Placeholder(2) and Placeholder(3).
            string sql =
                $"INSERT INTO {C(tabla)} " +
                $"({string.Join(", ", cols)}) " +
                $"VALUES ({string.Join(", ", Enumerable.Range(1, cols.Count).Select(DbEngineHelper.Placeholder))})";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            // Parameters are numbered from 1 to match the placeholders, and blank strings are sent
            // as null through ValorParametro.
            AgregarParametros(cmd, vals, 1);
            int afectadas = cmd.ExecuteNonQuery();
            if (afectadas != 1)
                throw new InvalidOperationException($"No se ha insertado la sección. Filas afectadas: {afectadas}.");
        }

        /// <summary>
        /// codigoOriginal finds the row to change, and seccion may carry a new code. Documents of
        /// the section follow the new code inside the same transaction.
        /// </summary>
        public void ActualizarSeccion(string codigoOriginal, Seccion seccion)
        {
            ValidarSeccion(seccion, alta: false);

            // This check runs after ValidarSeccion, so an invalid seccion is reported before a
            // missing original key.
            if (string.IsNullOrWhiteSpace(codigoOriginal))
                throw new InvalidOperationException("No se puede guardar: falta la clave original de la sección.");

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            string tabla = ResolverTabla(cn, "Secciones");
            var campos = ObtenerCampos(cn, tabla);
            string campoPkSeccion = ResolverCampo(campos, "Seccion");

            // A new code that differs from the original only by case or by spaces skips the
            // duplicate check. Otherwise, on a case-insensitive engine, the row being edited would
            // be counted against itself.
            if (!codigoOriginal.Trim().Equals(seccion.Codigo.Trim(), StringComparison.OrdinalIgnoreCase)
                && ExisteSeccion(cn, tabla, campoPkSeccion, seccion.Codigo))
            {
                throw new InvalidOperationException($"Ya existe una sección con código '{seccion.Codigo}'.");
            }

            // AddSet numbers each placeholder from vals.Count after adding the value. With
            // Seccion, NombreSeccion and PresupuestoCliente present, the SET uses placeholders 1,
            // 2 and 3, and the WHERE uses 4.
            var sets = new List<string>();
            var vals = new List<object?>();
            AddSet(campos, sets, vals, "Seccion", seccion.Codigo);
            AddSet(campos, sets, vals, "NombreSeccion", seccion.NombreSeccion);
            AddSeccionNumeradores(campos, sets, vals, seccion, insert: false);

            // The SET list is never empty, because the Seccion column was already resolved and
            // AddSet for Seccion therefore always adds an entry.
            string sql = $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} WHERE {C(campoPkSeccion)} = {DbEngineHelper.Placeholder(vals.Count + 1)}";

            using var cmd = cn.CreateCommand();
            // The transaction starts after the duplicate check, so that check runs outside it.
            using var tx = cn.BeginTransaction();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            AgregarParametros(cmd, vals, 1);
            // The WHERE parameter is the original code, trimmed by ValorTexto, so the row is found
            // by its key before the rename.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(vals.Count + 1), ValorTexto(codigoOriginal));

            int afectadas = cmd.ExecuteNonQuery();
            // Throwing before Commit leaves the transaction uncommitted when the using block
            // disposes it.
            if (afectadas == 0)
                throw new InvalidOperationException("No se ha actualizado ninguna sección. Es posible que otro usuario la haya eliminado.");

            if (afectadas > 1)
                throw new InvalidOperationException($"Protección activada: el guardado habría afectado {afectadas} secciones.");

            // Los impresos de la sección siguen a su nuevo código.
            if (!codigoOriginal.Trim().Equals(seccion.Codigo, StringComparison.Ordinal))
                RenombrarDocumentosSeccion(cn, tx, codigoOriginal, seccion.Codigo);

            // One commit covers both the section update and the document rename.
            tx.Commit();
        }

        /// <summary>
        /// Deletes the section and all its documents in one transaction. Any exception rolls
        /// everything back and is then rethrown.
        /// </summary>
        public void EliminarSeccion(string seccion)
        {
            if (string.IsNullOrWhiteSpace(seccion))
                throw new InvalidOperationException("Selecciona una sección para eliminar.");

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            using var tx = cn.BeginTransaction();
            try
            {
                // Los impresos de la sección no pueden dejarse huérfanos.
                EliminarDocumentosSeccion(cn, tx, seccion);

                string tabla = ResolverTabla(cn, "Secciones");
                var campos = ObtenerCampos(cn, tabla);
                string campoPkSeccion = ResolverCampo(campos, "Seccion");

                string sql = $"DELETE FROM {C(tabla)} WHERE {C(campoPkSeccion)} = {DbEngineHelper.Placeholder(1)}";

                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorTexto(seccion));

                int afectadas = cmd.ExecuteNonQuery();
                if (afectadas == 0)
                    throw new InvalidOperationException("No se ha eliminado ninguna sección.");

                if (afectadas > 1)
                    throw new InvalidOperationException($"Protección activada: se iban a eliminar {afectadas} secciones.");

                tx.Commit();
            }
            catch
            {
                // A failure during rollback is swallowed so that throw rethrows the original
                // exception with its stack.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Deletes exactly one document identified by section and document type. It runs without a
        /// transaction and throws on zero or several matched rows.
        /// </summary>
        public void EliminarDocumento(string seccion, int tipoDoc)
        {
            if (string.IsNullOrWhiteSpace(seccion))
                throw new InvalidOperationException("Falta la sección del impreso.");

            if (tipoDoc <= 0)
                throw new InvalidOperationException("Falta el tipo de documento del impreso.");

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            string tabla = ResolverTabla(cn, "Documentos");
            var campos = ObtenerCampos(cn, tabla);
            string campoSeccion = ResolverCampo(campos, "Seccion");
            string campoTipoDoc = ResolverCampo(campos, "TipoDoc");

            string sql =
                $"DELETE FROM {C(tabla)} WHERE {C(campoSeccion)} = {DbEngineHelper.Placeholder(1)} " +
                $"AND {C(campoTipoDoc)} = {DbEngineHelper.Placeholder(2)}";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorTexto(seccion));
            // tipoDoc is sent as an int, so it skips the trimming and null conversion that text
            // values get.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), tipoDoc);

            int afectadas = cmd.ExecuteNonQuery();
            if (afectadas == 0)
                throw new InvalidOperationException("No se ha eliminado ningún impreso.");

            if (afectadas > 1)
                throw new InvalidOperationException($"Protección activada: se iban a eliminar {afectadas} impresos.");
        }

        /// <summary>
        /// Updates the document if a row with the same section and type exists, and inserts it
        /// otherwise. The check and the write are separate statements with no transaction.
        /// </summary>
        public void GuardarDocumento(DocumentoSeccion doc)
        {
            if (string.IsNullOrWhiteSpace(doc.Seccion))
                throw new InvalidOperationException("El documento debe tener sección.");

            if (doc.TipoDoc <= 0)
                throw new InvalidOperationException("El tipo de documento es obligatorio.");

            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            string tabla = ResolverTabla(cn, "Documentos");
            var campos = ObtenerCampos(cn, tabla);

            if (ExisteDocumento(cn, tabla, campos, doc.Seccion, doc.TipoDoc))
                ActualizarDocumento(cn, tabla, campos, doc);
            else
                InsertarDocumento(cn, tabla, campos, doc);
        }

        /// <summary>
        /// Builds the insert from whichever of the nine fields exist in the table. The "Diseño"
        /// column is filled from the Diseno property.
        /// </summary>
        private static void InsertarDocumento(DbConnection cn, string tabla, HashSet<string> campos, DocumentoSeccion doc)
        {
            var cols = new List<string>();
            var vals = new List<object?>();

            AddInsert(campos, cols, vals, "Seccion", doc.Seccion);
            AddInsert(campos, cols, vals, "TipoDoc", doc.TipoDoc);
            AddInsert(campos, cols, vals, "Documento", doc.Documento);
            AddInsert(campos, cols, vals, "Cabecera", doc.Cabecera);
            AddInsert(campos, cols, vals, "Diseño", doc.Diseno);
            AddInsert(campos, cols, vals, "Dispositivo", doc.Dispositivo);
            AddInsert(campos, cols, vals, "Agujas", doc.Agujas);
            AddInsert(campos, cols, vals, "NumCopias", doc.NumCopias);
            AddInsert(campos, cols, vals, "Usuario", doc.Usuario);

            string sql =
                $"INSERT INTO {C(tabla)} " +
                $"({string.Join(", ", cols)}) " +
                $"VALUES ({string.Join(", ", Enumerable.Range(1, cols.Count).Select(DbEngineHelper.Placeholder))})";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            AgregarParametros(cmd, vals, 1);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rewrites the non-key fields of one document. Seccion and TipoDoc appear only in the
        /// WHERE clause, so a document's section and type never change here.
        /// </summary>
        private static void ActualizarDocumento(DbConnection cn, string tabla, HashSet<string> campos, DocumentoSeccion doc)
        {
            var sets = new List<string>();
            var vals = new List<object?>();

            AddSet(campos, sets, vals, "Documento", doc.Documento);
            AddSet(campos, sets, vals, "Cabecera", doc.Cabecera);
            AddSet(campos, sets, vals, "Diseño", doc.Diseno);
            AddSet(campos, sets, vals, "Dispositivo", doc.Dispositivo);
            AddSet(campos, sets, vals, "Agujas", doc.Agujas);
            AddSet(campos, sets, vals, "NumCopias", doc.NumCopias);
            AddSet(campos, sets, vals, "Usuario", doc.Usuario);

            // The key placeholders follow the SET placeholders. With all seven SET columns
            // present, the SET uses 1 to 7 and the WHERE uses 8 and 9.
            string campoSeccion = ResolverCampo(campos, "Seccion");
            string campoTipoDoc = ResolverCampo(campos, "TipoDoc");

            string sql =
                $"UPDATE {C(tabla)} SET {string.Join(", ", sets)} " +
                $"WHERE {C(campoSeccion)} = {DbEngineHelper.Placeholder(vals.Count + 1)} AND {C(campoTipoDoc)} = {DbEngineHelper.Placeholder(vals.Count + 2)}";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            AgregarParametros(cmd, vals, 1);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(vals.Count + 1), ValorTexto(doc.Seccion));
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(vals.Count + 2), doc.TipoDoc);

            int afectadas = cmd.ExecuteNonQuery();
            if (afectadas == 0)
                throw new InvalidOperationException("No se ha actualizado ningún documento.");

            if (afectadas > 1)
                throw new InvalidOperationException($"Protección activada: el guardado habría afectado {afectadas} documentos.");
        }

        /// <summary>
        /// Deletes every document of the section inside the caller's transaction. Zero deleted rows
        /// is accepted, since a section may have no documents.
        /// </summary>
        private static void EliminarDocumentosSeccion(DbConnection cn, DbTransaction tx, string seccion)
        {
            string tabla = ResolverTabla(cn, "Documentos");
            var campos = ObtenerCampos(cn, tabla);
            string campoSeccion = ResolverCampo(campos, "Seccion");

            string sql = $"DELETE FROM {C(tabla)} WHERE {C(campoSeccion)} = {DbEngineHelper.Placeholder(1)}";

            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorTexto(seccion));
            cmd.ExecuteNonQuery();
        }

        private static void RenombrarDocumentosSeccion(DbConnection cn, DbTransaction tx, string seccionOriginal, string seccionNueva)
        {
            string tabla = ResolverTabla(cn, "Documentos");
            var campos = ObtenerCampos(cn, tabla);
            string campoSeccion = ResolverCampo(campos, "Seccion");

            // Placeholder 1 holds the new code and placeholder 2 the old one. The parameters are
            // added in that same order, which matters if the engine binds by position.
            string sql = $"UPDATE {C(tabla)} SET {C(campoSeccion)} = {DbEngineHelper.Placeholder(1)} WHERE {C(campoSeccion)} = {DbEngineHelper.Placeholder(2)}";

            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorTexto(seccionNueva));
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), ValorTexto(seccionOriginal));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Counts rows with the given key and returns true for any count above zero.
        /// </summary>
        private static bool ExisteSeccion(DbConnection cn, string tabla, string campoPk, string seccion)
        {
            string sql = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(campoPk)} = {DbEngineHelper.Placeholder(1)}";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorTexto(seccion));

            // ExecuteScalar may return different numeric types depending on the provider, so
            // Convert.ToInt32 with the invariant culture normalises it, and a null result counts
            // as 0.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// A blank seccion becomes null through ValorTexto. GuardarDocumento already rejects blank
        /// sections before calling this.
        /// </summary>
        private static bool ExisteDocumento(DbConnection cn, string tabla, HashSet<string> campos, string? seccion, int tipoDoc)
        {
            string campoSeccion = ResolverCampo(campos, "Seccion");
            string campoTipoDoc = ResolverCampo(campos, "TipoDoc");

            string sql = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(campoSeccion)} = {DbEngineHelper.Placeholder(1)} AND {C(campoTipoDoc)} = {DbEngineHelper.Placeholder(2)}";

            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), ValorTexto(seccion));
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), tipoDoc);

            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Trims both fields in place, then requires a code of exactly one character and a name of
        /// 1 to 50 characters. For example, "  A " becomes "A" and passes, while "AB" throws.
        /// </summary>
        private static void ValidarSeccion(Seccion seccion, bool alta)
        {
            seccion.Codigo = (seccion.Codigo ?? string.Empty).Trim();
            seccion.NombreSeccion = (seccion.NombreSeccion ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(seccion.Codigo))
                throw new InvalidOperationException("El código de sección es obligatorio.");

            if (seccion.Codigo.Length > 1)
                throw new InvalidOperationException("El código de sección solo admite 1 carácter.");

            if (string.IsNullOrWhiteSpace(seccion.NombreSeccion))
                throw new InvalidOperationException("La descripción de la sección es obligatoria.");

            if (seccion.NombreSeccion.Length > 50)
                throw new InvalidOperationException("La descripción de la sección no puede superar 50 caracteres.");
        }

        /// <summary>
        /// Adds the same twelve counter fields in the same order on both paths. Only the builder
        /// differs: a column list for INSERT, or SET pairs for UPDATE.
        /// </summary>
        private static void AddSeccionNumeradores(HashSet<string> campos, List<string> target, List<object?> vals, Seccion s, bool insert)
        {
            if (insert)
            {
                AddInsert(campos, target, vals, "PresupuestoCliente", s.PresupuestoCliente);
                AddInsert(campos, target, vals, "PedidoCliente", s.PedidoCliente);
                AddInsert(campos, target, vals, "FacturaCliente", s.FacturaCliente);
                AddInsert(campos, target, vals, "AbonoCliente", s.AbonoCliente);
                AddInsert(campos, target, vals, "AlbaranCliente", s.AlbaranCliente);
                AddInsert(campos, target, vals, "PresupuestoProveedor", s.PresupuestoProveedor);
                AddInsert(campos, target, vals, "PedidoProveedor", s.PedidoProveedor);
                AddInsert(campos, target, vals, "FacturaProveedor", s.FacturaProveedor);
                AddInsert(campos, target, vals, "AbonoProveedor", s.AbonoProveedor);
                AddInsert(campos, target, vals, "AlbaranProveedor", s.AlbaranProveedor);
                AddInsert(campos, target, vals, "Asiento", s.Asiento);
                AddInsert(campos, target, vals, "OrdenFabricacion", s.OrdenFabricacion);
            }
            else
            {
                AddSet(campos, target, vals, "PresupuestoCliente", s.PresupuestoCliente);
                AddSet(campos, target, vals, "PedidoCliente", s.PedidoCliente);
                AddSet(campos, target, vals, "FacturaCliente", s.FacturaCliente);
                AddSet(campos, target, vals, "AbonoCliente", s.AbonoCliente);
                AddSet(campos, target, vals, "AlbaranCliente", s.AlbaranCliente);
                AddSet(campos, target, vals, "PresupuestoProveedor", s.PresupuestoProveedor);
                AddSet(campos, target, vals, "PedidoProveedor", s.PedidoProveedor);
                AddSet(campos, target, vals, "FacturaProveedor", s.FacturaProveedor);
                AddSet(campos, target, vals, "AbonoProveedor", s.AbonoProveedor);
                AddSet(campos, target, vals, "AlbaranProveedor", s.AlbaranProveedor);
                AddSet(campos, target, vals, "Asiento", s.Asiento);
                AddSet(campos, target, vals, "OrdenFabricacion", s.OrdenFabricacion);
            }
        }

        /// <summary>
        /// A column missing from the table maps to an empty string or 0, so the section still loads
        /// from a table with fewer columns.
        /// </summary>
        private static Seccion MapSeccion(IDataRecord rd, HashSet<string> campos) => new()
        {
            Codigo = GetString(rd, campos, "Seccion"),
            NombreSeccion = GetString(rd, campos, "NombreSeccion"),
            PresupuestoCliente = GetInt(rd, campos, "PresupuestoCliente"),
            PedidoCliente = GetInt(rd, campos, "PedidoCliente"),
            FacturaCliente = GetInt(rd, campos, "FacturaCliente"),
            AbonoCliente = GetInt(rd, campos, "AbonoCliente"),
            AlbaranCliente = GetInt(rd, campos, "AlbaranCliente"),
            PresupuestoProveedor = GetInt(rd, campos, "PresupuestoProveedor"),
            PedidoProveedor = GetInt(rd, campos, "PedidoProveedor"),
            FacturaProveedor = GetInt(rd, campos, "FacturaProveedor"),
            AbonoProveedor = GetInt(rd, campos, "AbonoProveedor"),
            AlbaranProveedor = GetInt(rd, campos, "AlbaranProveedor"),
            Asiento = GetInt(rd, campos, "Asiento"),
            OrdenFabricacion = GetInt(rd, campos, "OrdenFabricacion")
        };

        /// <summary>
        /// TipoDocDescripcion is derived from the type number rather than read from the table. For
        /// example, TipoDoc 13 gives "Albarán Proveedor", and 8 gives "Tipo 8".
        /// </summary>
        private static DocumentoSeccion MapDocumento(IDataRecord rd, HashSet<string> campos)
        {
            int tipoDoc = GetInt(rd, campos, "TipoDoc");

            return new DocumentoSeccion
            {
                Seccion = GetString(rd, campos, "Seccion"),
                TipoDoc = tipoDoc,
                TipoDocDescripcion = TipoDocumentoTexto(tipoDoc),
                Documento = GetString(rd, campos, "Documento"),
                Cabecera = GetBool(rd, campos, "Cabecera"),
                Diseno = GetBool(rd, campos, "Diseño"),
                Dispositivo = GetString(rd, campos, "Dispositivo"),
                Agujas = GetBool(rd, campos, "Agujas"),
                NumCopias = GetInt(rd, campos, "NumCopias"),
                Usuario = GetString(rd, campos, "Usuario")
            };
        }

        /// <summary>
        /// Codes 1 to 7 are client documents and 11 to 16 supplier documents. Any other value, zero
        /// or negative included, falls back to "Tipo " plus the number, such as "Tipo -3".
        /// </summary>
        public static string TipoDocumentoTexto(int tipoDoc)
        {
            return tipoDoc switch
            {
                1 => "Presupuesto Cliente",
                2 => "Pedido Cliente",
                3 => "Albarán Cliente",
                4 => "Abono Cliente",
                5 => "Factura Cliente",
                6 => "Recibo Cliente",
                7 => "Ticket Cliente",
                11 => "Presupuesto Proveedor",
                12 => "Pedido Proveedor",
                13 => "Albarán Proveedor",
                14 => "Abono Proveedor",
                15 => "Factura Proveedor",
                16 => "Recibo Proveedor",
                _ => "Tipo " + tipoDoc.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Skips the field silently when the table lacks it. Otherwise it adds the quoted name in
        /// the schema's own spelling together with its value.
        /// </summary>
        private static void AddInsert(HashSet<string> campos, List<string> cols, List<object?> vals, string field, object? value)
        {
            string? real = ResolverCampoOpcional(campos, field);
            if (string.IsNullOrWhiteSpace(real))
                return;

            cols.Add(C(real));
            vals.Add(value);
        }

        /// <summary>
        /// The value is appended before the SET text is built, so vals.Count is already the new
        /// placeholder number.
        /// </summary>
        private static void AddSet(HashSet<string> campos, List<string> sets, List<object?> vals, string field, object? value)
        {
            string? real = ResolverCampoOpcional(campos, field);
            if (string.IsNullOrWhiteSpace(real))
                return;

            vals.Add(value);
            sets.Add($"{C(real)} = {DbEngineHelper.Placeholder(vals.Count)}");
        }

        /// <summary>
        /// Parameter names start at inicio, so they line up with placeholders numbered the same
        /// way.
        /// </summary>
        private static void AgregarParametros(DbCommand cmd, List<object?> valores, int inicio = 1)
        {
            for (int i = 0; i < valores.Count; i++)
            {
                DbEngineHelper.AgregarParametro(
                    cmd,
                    DbEngineHelper.NombreParametro(inicio + i),
                    ValorParametro(valores[i]));
            }
        }

        /// <summary>
        /// Strings are trimmed or turned into null. Other values such as bool and int are sent
        /// unchanged.
        /// </summary>
        private static object? ValorParametro(object? value)
        {
            if (value is not string s)
                return value;

            return ValorTexto(s);
        }

        /// <summary>
        /// "  x " becomes "x", and empty or whitespace text becomes null, so blank text is stored
        /// as null rather than as an empty string.
        /// </summary>
        private static object? ValorTexto(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Tries each given name in turn. A missing column, or any error while reading it, yields
        /// an empty string instead of an exception.
        /// </summary>
        private static string GetString(IDataRecord rd, HashSet<string> campos, params string[] names)
        {
            string? real = ResolverCampoOpcional(campos, names);
            if (string.IsNullOrWhiteSpace(real))
                return string.Empty;

            try { return ToText(rd[real]); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// ToText formats numbers with the current culture, so that culture is tried first and the
        /// invariant culture second. Empty or unparsable text yields 0.
        /// </summary>
        private static int GetInt(IDataRecord rd, HashSet<string> campos, params string[] names)
        {
            string text = GetString(rd, campos, names);

            if (int.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out int value))
                return value;

            if (int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return value;

            return 0;
        }

        /// <summary>
        /// bool.TryParse handles "True" and "False" in any case. Otherwise "1", "-1", "Sí" and "Si"
        /// count as true, and anything else, empty included, counts as false.
        /// </summary>
        private static bool GetBool(IDataRecord rd, HashSet<string> campos, params string[] names)
        {
            string text = GetString(rd, campos, names);

            if (bool.TryParse(text, out bool value))
                return value;

            return text == "1" || text == "-1" ||
                   text.Equals("Sí", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("Si", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("True", StringComparison.OrdinalIgnoreCase);
        }

        private static string ToText(object? value)
        {
            // Null and DBNull become an empty string, and any other value is converted with
            // ToString and trimmed.
            return value == null || value == DBNull.Value ? string.Empty : value.ToString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns the table name as spelled in the schema. If no name matches, the requested name
        /// is returned as given, so a missing table fails later at query time.
        /// </summary>
        private static string ResolverTabla(DbConnection cn, string tableName)
        {
            return DbEngineHelper.ObtenerNombresTablas(cn)
                .FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                ?? tableName;
        }

        /// <summary>
        /// Only the keys of the column map are kept, in a case-insensitive set, so lookups such as
        /// "seccion" match "Seccion".
        /// </summary>
        private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string campo in DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys)
                result.Add(campo);

            return result;
        }

        /// <summary>
        /// Same lookup as ResolverCampoOpcional, but a missing field throws with every requested
        /// name listed in the message.
        /// </summary>
        private static string ResolverCampo(HashSet<string> campos, params string[] names)
        {
            string? found = ResolverCampoOpcional(campos, names);
            if (string.IsNullOrWhiteSpace(found))
                throw new InvalidOperationException("No se encontró el campo: " + string.Join(", ", names));

            return found;
        }

        /// <summary>
        /// Returns the first requested name found, in the spelling stored in the set, so the SQL
        /// uses the schema's exact column name.
        /// </summary>
        private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] names)
        {
            foreach (string name in names)
            {
                string? found = campos.FirstOrDefault(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(found))
                    return found;
            }

            return null;
        }
    }
}
