using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Services;

namespace SolvaDor.Shared.Repositories
{
    /// <summary>
    /// Ficha y borrado de un cliente o de un proveedor.  El único acceso a BD de aquella ficha.
    /// </summary>
    public sealed class AccessTerceroRepository
    {
        /// <summary>Entrecomilla un nombre según el motor de la empresa.</summary>
        private static string C(string nombre) => DbEngineHelper.Comillas(nombre);

        // ------------------------------------------------------------------
        // Qué depende de un cliente o de un proveedor
        // ------------------------------------------------------------------

        /// <summary>
        /// Devuelve en qué tablas de la empresa está el cliente o el proveedor, y cuántos registros
        /// hay en cada una.  Una tabla que no existe en esa empresa cuenta como 0, nunca como fallo.
        /// </summary>
        public List<LoQueTieneUnTercero> LoQueTiene(QueEsUnTercero que, string codigo)
        {
            // An empty or blank code returns an empty list without opening a connection, so Borrar
            // then finds no reason to refuse and goes on to its own checks.
            var encontrado = new List<LoQueTieneUnTercero>();
            string cod = (codigo ?? "").Trim();
            if (cod.Length == 0) return encontrado;

            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            // The table set is read once and compared ignoring case, so a table named in a
            // different case still counts as present.
            var tablas = LasTablasQueHay(connection);

            // Sus movimientos.  Tabla o columna que falte => se cuenta como cero, no como fallo.
            foreach (var tabla in ReglasBorrarTercero.LasTablasQueMirar(que))
            {
                if (!tablas.Contains(tabla.Tabla)) continue;
                if (!TieneColumna(connection, tabla.Tabla, tabla.Columna)) continue;

                // Only tables with at least one matching row are listed; a count of zero adds
                // nothing.
                int n = Contar(connection, tabla.Tabla, tabla.Columna, cod);
                if (n > 0)
                    encontrado.Add(new LoQueTieneUnTercero
                    {
                        Tabla = tabla.Tabla,
                        ComoSeLlama = tabla.ComoSeLlama,
                        Cuantos = n,
                        Impide = tabla.Impide
                    });
            }

            // Su subcuenta contable: si ya se han hecho asientos con ella, no se puede borrar
            // y, sobre todo, no se puede quitar esa subcuenta sin romper el histórico contable.
            string subcuenta = ReglasBorrarTercero.LaSubcuentaDeUnTercero(cod);
            // An empty subcuenta means this code has no ledger account, so there are no ledger
            // entries to look for.
            if (subcuenta.Length > 0)
            {
                var apuntes = ReglasBorrarTercero.LaTablaDeLosApuntes();
                if (tablas.Contains(apuntes.Tabla) && TieneColumna(connection, apuntes.Tabla, apuntes.Columna))
                {
                    // Entries are matched on the subcuenta code, not on the customer or supplier
                    // code, because the ledger table only knows the account.
                    int n = Contar(connection, apuntes.Tabla, apuntes.Columna, subcuenta);
                    if (n > 0)
                        encontrado.Add(new LoQueTieneUnTercero
                        {
                            Tabla = apuntes.Tabla,
                            ComoSeLlama = apuntes.ComoSeLlama,
                            Cuantos = n,
                            Impide = true
                        });
                }
            }

            return encontrado;
        }

        // ------------------------------------------------------------------
        // La subcuenta contable
        // ------------------------------------------------------------------

        /// <summary>
        /// ¿Existe la subcuenta de cliente o de proveedor que le corresponde?
        /// </summary>
        public bool HayQueBorrarLaSubcuenta(string codigo)
        {
            string cuenta = ReglasBorrarTercero.LaSubcuentaDeUnTercero(codigo);
            if (cuenta.Length == 0) return false;

            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            // Without SubCuentas08 the company has no chart of accounts, so there is never a
            // subcuenta to delete.
            if (!LasTablasQueHay(connection).Contains("SubCuentas08")) return false;

            return ExisteLaSubcuenta(connection, null, cuenta);
        }

        /// <summary>
        /// Da de alta, si hace falta, la subcuenta contable de un cliente o de un proveedor recién dados de alta
        /// (430… para unos, 400… para los otros).
        ///
        /// ¡**CREA registros nuevos** en **SubCuentas08**!  Si el cliente o el proveedor no se han guardado,
        /// esa subcuenta queda huérfana: no pertenece a ninguno y no se borra con él.
        ///
        /// Si falla, NO tumba el alta del tercero, que ya se ha grabado: devuelve el aviso para que la pantalla lo muestre.
        /// </summary>
        public string CrearLaSubcuentaSiHaceFalta(QueEsUnTercero que, string codigo, string nombre)
        {
            LaSubcuentaDeUnTerceroNueva nueva = ReglasBorrarTercero.LaSubcuentaQueSeCrea(que, codigo, nombre);
            // A null from the rules means this kind of party or code gets no subcuenta; the empty
            // string tells the caller there is nothing to report.
            if (nueva == null) return "";

            try
            {
                using var connection = AppSession.CrearConexionEmpresa();
                connection.Open();

                // Sin plan de cuentas contable, o sin esa fila, no se hace nada.
                if (!LasTablasQueHay(connection).Contains("SubCuentas08")) return "";
                // If the account already exists it is left as it is, and the empty return tells
                // the caller nothing new was created.
                if (ExisteLaSubcuenta(connection, null, nueva.CodCuenta)) return "";

                var nombres = new List<string> { "CodCuenta", "Titulo", "CuentaExplotacion" };
                var valores = new List<object> { nueva.CodCuenta, nueva.Titulo, nueva.CuentaExplotacion };

                // El tipo de tercero solo se graba si la tabla tiene esa columna.
                if (TieneColumna(connection, "SubCuentas08", "(C)li (P)ro (B)an (R)epr (E)m"))
                {
                    nombres.Add("(C)li (P)ro (B)an (R)epr (E)m");
                    valores.Add(nueva.TipoTercero);
                }

                using var command = connection.CreateCommand();
                command.CommandText =
                    "INSERT INTO " + C("SubCuentas08")
                    + " (" + string.Join(", ", nombres.Select(C)) + ")"
                    + " VALUES (" + string.Join(", ", Enumerable.Range(1, nombres.Count).Select(DbEngineHelper.Placeholder)) + ")";

                // Parameters are added in the same order as the placeholders, numbered from 1,
                // because some engines bind by position.
                for (int i = 0; i < valores.Count; i++)
                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), valores[i] ?? DBNull.Value);

                command.ExecuteNonQuery();
                // On success the caller gets the new account code; on failure it gets the text
                // starting with AVISO, and an empty string means nothing was done.
                return nueva.CodCuenta;
            }
            catch (Exception ex)
            {
                // The exception is swallowed on purpose, because the party is already saved and
                // this must not undo it; only the warning goes back.
                _ = ex;
                return "AVISO: el " + ReglasBorrarTercero.ComoSeLlama(que) + " se ha dado de alta, pero no se ha podido crear su subcuenta contable "
                    + nueva.CodCuenta + ". Créala en Contabilidad → Subcuentas antes de facturarle.";
            }
        }

        // ------------------------------------------------------------------
        // Borrar
        // ------------------------------------------------------------------

        /// <summary>
        /// Borra un cliente o un proveedor, y lo que cuelga de él sin impedir el borrado.
        /// Lanza <see cref="InvalidOperationException"/> con el MOTIVO exacto si no se puede
        /// (como hace Access: «no se puede borrar un registro que está relacionado...») y NO borra nada.
        /// Devuelve cuántas filas han desaparecido en total (las suyas, las dependientes y la subcuenta).
        /// </summary>
        public int Borrar(QueEsUnTercero que, string codigo)
        {
            string cod = (codigo ?? "").Trim();

            // The reason check runs before any connection or transaction is opened, so a refused
            // delete never touches the data.
            string donde = ReglasBorrarTercero.PorQueNoSePuedeBorrar(que, cod, LoQueTiene(que, cod));
            if (donde.Length > 0) throw new InvalidOperationException(donde);

            string subcuenta = ReglasBorrarTercero.LaSubcuentaDeUnTercero(cod);
            int borradas = 0;

            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();
            // Dependants, subcuenta and the party row go in one transaction, so a failure at any
            // step leaves all of them in place.
            using var transaction = connection.BeginTransaction();
            try
            {
                var tablas = LasTablasQueHay(connection);

                // 1. Lo que cuelga de él y no impide el borrado.
                foreach (var dependiente in ReglasBorrarTercero.LasTablasQueMirar(que).Where(x => !x.Impide))
                {
                    if (!tablas.Contains(dependiente.Tabla)) continue;
                    if (!TieneColumna(connection, dependiente.Tabla, dependiente.Columna)) continue;

                    borradas += EjecutarEn(connection, transaction,
                        $"DELETE FROM {C(dependiente.Tabla)} WHERE {C(dependiente.Columna)} = ?", cod);
                }

                // 2. Su subcuenta contable (430… o 400…) si aún existe.
                if (subcuenta.Length > 0 && tablas.Contains("SubCuentas08"))
                {
                    // The existence check runs inside the transaction so it sees the same state as
                    // the DELETE that follows.
                    if (ExisteLaSubcuenta(connection, transaction, subcuenta))
                        borradas += EjecutarEn(connection, transaction,
                            $"DELETE FROM {C("SubCuentas08")} WHERE {C("CodCuenta")} = ?", subcuenta);
                }

                // 3. El cliente o el proveedor.  Si no existía, no se «borra» en silencio: se avisa.
                int filas = EjecutarEn(connection, transaction,
                    $"DELETE FROM {C(ReglasBorrarTercero.LaTablaDelTercero(que))} "
                    + $"WHERE {C(ReglasBorrarTercero.LaColumnaDelTercero(que))} = ?", cod);
                // Zero rows means the code was not on file, and more than one means the code is
                // not unique; either way the throw rolls back the dependant and subcuenta deletes
                // already made.
                if (filas != 1)
                    throw new InvalidOperationException("Al borrar el " + ReglasBorrarTercero.ComoSeLlama(que) + " "
                        + cod + " se han tocado " + filas + " filas en vez de una. No se ha borrado nada.");
                borradas += filas;

                transaction.Commit();
            }
            catch
            {
                // A failing Rollback is ignored so that the original exception is the one
                // rethrown.
                try { transaction.Rollback(); } catch (Exception ex) { _ = ex; }
                throw;
            }

            return borradas;
        }

        // ------------------------------------------------------------------
        // SQL
        // ------------------------------------------------------------------

        /// <summary>Cuántos registros hay en esa tabla con ese valor.</summary>
        private static int Contar(DbConnection cn, string tabla, string columna, string valor)
        {
            using var command = cn.CreateCommand();
            command.CommandText = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(columna)} = "
                + DbEngineHelper.Placeholder(1);
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), valor);

            object raw = command.ExecuteScalar();
            // COUNT(*) comes back as int, long or decimal depending on the engine, so it is read
            // through its text; anything unreadable counts as 0.
            return raw == null || raw is DBNull ? 0 : (int.TryParse(raw.ToString(), out int n) ? n : 0);
        }

        /// <summary>
        /// Manda la sentencia dentro de la transacción, si la hay, con un único parámetro.
        /// </summary>
        private static int EjecutarEn(DbConnection cn, DbTransaction tx, string sql, string valor)
        {
            using var command = cn.CreateCommand();
            if (tx != null) command.Transaction = tx;
            // Every ? in the SQL becomes the first placeholder, so the text may hold only the one
            // parameter passed here.
            command.CommandText = sql.Replace("?", DbEngineHelper.Placeholder(1));
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), valor);
            return command.ExecuteNonQuery();
        }

        private static bool ExisteLaSubcuenta(DbConnection cn, DbTransaction tx, string cuenta)
        {
            using var command = cn.CreateCommand();
            if (tx != null) command.Transaction = tx;
            command.CommandText = $"SELECT COUNT(*) FROM {C("SubCuentas08")} WHERE {C("CodCuenta")} = "
                + DbEngineHelper.Placeholder(1);
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), cuenta);

            object raw = command.ExecuteScalar();
            // The same engine-neutral reading of COUNT(*) as in Contar; a null or unreadable
            // result means the account does not exist.
            return raw != null && !(raw is DBNull)
                && int.TryParse(raw.ToString(), out int n) && n > 0;
        }

        // ------------------------------------------------------------------
        // Lo que hay en la base
        // ------------------------------------------------------------------

        private static HashSet<string> LasTablasQueHay(DbConnection cn)
        {
            return new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);
        }

        private static bool TieneColumna(DbConnection cn, string tabla, string columna)
        {
            return DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys
                .Any(n => string.Equals(n, columna, StringComparison.OrdinalIgnoreCase));
        }
    }
}
