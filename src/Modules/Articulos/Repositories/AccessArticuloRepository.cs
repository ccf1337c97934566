/*
 * Reads, creates and updates article records in the company database, and works out each article's
 * cost and sale price from real purchase and sale delivery-note lines. Every write method first
 * finds the real table and its columns, then maps each incoming value onto the first matching
 * column alias. Values with no column are reported to a shared list of unsaved fields. Inserts and
 * updates run inside one transaction, write a debug log whether they commit or roll back, and add
 * a log-book entry only after the commit. The cost-and-price path groups delivery-note lines by
 * article code and passes them to ReglasValorDeStock.
 */
using SolvaDor.Shared.Articulos;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;

namespace SolvaDor.Modules.Articulos.Repositories
{
    /// <summary>
    /// Article repository that copes with tables whose column names vary between databases: each
    /// method looks up the real columns and resolves every value through a list of aliases, so a
    /// missing column never puts an unknown name into the SQL.
    /// </summary>
    public class AccessArticuloRepository : IArticuloRepository
    {
        /// <summary>
        /// Lookup helper used only by ObtenerTodos; each repository instance owns its own helper.
        /// </summary>
        private readonly GenericAccessLookupRepository _genericRepository = new GenericAccessLookupRepository();

        /// <summary>
        /// Fixed target for the debug log of inserts and updates; EscribirLogSeguro overwrites it
        /// on every call, so it only ever holds the last save.
        /// </summary>
        private const string RutaLog = @"C:\FuentesIxtanex\solvaDor\debug_guardado_articulos.txt";
        /// <summary>
        /// Read from the session each time it is used; here it only appears in the debug log text,
        /// and connections are opened through AppSession.CrearConexionEmpresa instead.
        /// </summary>
        private static string RutaAccess => SolvaDor.Shared.Services.AppSession.RutaBaseDatosEmpresa;

        /// <summary>
        /// Builds the article list from the generic lookup rows; each property takes the first
        /// non-blank value among its alias columns, and the type description is always left empty.
        /// </summary>
        public List<Articulo> ObtenerTodos()
        {
            // The column list is fetched first because ObtenerRegistros needs it to know which
            // fields to read.
            List<LookupField> camposArticulos = _genericRepository.ObtenerCampos("Articulos");

            return _genericRepository
                .ObtenerRegistros("Articulos", camposArticulos)
                .Select(row => new Articulo
                {
                    Codigo = FirstValue(row, "CodArticulo", "CodigoArticulo"),
                    Nombre = FirstValue(row, "Descripcion", "NombreArticulo"),
                    CodTipoArticulo = FirstValue(row, "TipoArticulo", "CodTipo", "CodTipoArticulo"),
                    DescripcionTipoArticulo = ""
                })
                .ToList();
        }

        // ============================================================
        //  COSTES Y VENTAS CALCULADOS DESDE LAS COMPRAS Y LAS VENTAS REALES.
        //  Dos consultas que cuelgan las líneas de su albarán; las reglas están
        //  en ReglasValorDeStock.
        // ============================================================
        public static Dictionary<string, CosteYVentaCalculados> CostesYVentasCalculados(
            DbConnection cn, IEnumerable<string> codigosArticulo, DateTime hoy)
        {
            // Drops null and blank codes, trims the rest and removes duplicates without regard to
            // case; for example " a1", "A1" and "" leave the single code "a1", the first spelling
            // seen.
            List<string> codigos = (codigosArticulo ?? Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Case-insensitive keys let callers look up "A1" even when the entry was stored as
            // "a1".
            Dictionary<string, CosteYVentaCalculados> resultado =
                new Dictionary<string, CosteYVentaCalculados>(StringComparer.OrdinalIgnoreCase);
            // With no usable code there is nothing to query, so the empty dictionary returns
            // before either database query runs.
            if (codigos.Count == 0)
            {
                return resultado;
            }

            // El coste de compra sale de TODAS las compras (albaranes de un proveedor).
            Dictionary<string, List<LineaDeAlbaran>> compras = LasLineasDeAlbaran(cn,
                tabla: "ComAlba", tablaLineas: "ComAlbaLin", campoTercero: "CodProveedor",
                codigos: codigos, desde: null);

            // El precio de venta, solo de los que siguen vigentes.
            Dictionary<string, List<LineaDeAlbaran>> ventas = LasLineasDeAlbaran(cn,
                tabla: "VenAlba", tablaLineas: "VenAlbaLin", campoTercero: "CodCliente",
                codigos: codigos,
                desde: ReglasValorDeStock.DesdeCuandoSeMiranLasVentas(hoy));

            // Every requested code gets an entry, even one with no purchase or sale lines; in that
            // case GetValueOrDefault passes null to the ReglasValorDeStock rules.
            foreach (string codigo in codigos)
            {
                resultado[codigo] = new CosteYVentaCalculados(
                    ReglasValorDeStock.CosteMedioPonderado(compras.GetValueOrDefault(codigo)),
                    ReglasValorDeStock.PrecioMedioDeVenta(ventas.GetValueOrDefault(codigo)));
            }
            // The caller's connection is used as given; nothing in this method opens or closes it.
            return resultado;
        }

        /// <summary>
        /// Las líneas de los albaranes (o albaranes de depósito) de varios artículos, con lo que
        /// cada una lleva para saber qué pagó de verdad, agrupadas por código de artículo.
        ///
        /// Son dos consultas iguales salvo la tabla y el campo del tercero (el proveedor o el
        /// cliente).
        /// </summary>
        private static Dictionary<string, List<LineaDeAlbaran>> LasLineasDeAlbaran(DbConnection cn,
            string tabla, string tablaLineas, string campoTercero,
            List<string> codigos, DateTime? desde)
        {
            // Grouping is case-insensitive, so lines whose codes differ only in case go into the
            // same list.
            var resultado = new Dictionary<string, List<LineaDeAlbaran>>(StringComparer.OrdinalIgnoreCase);
            // Column names of the lines table; optional line columns that are absent are read as
            // SQL NULL through DeLaLinea, so the same reader positions hold whatever the schema
            // has.
            var columnasL = SolvaDor.Shared.Data.DbEngineHelper.ObtenerColumnasTabla(cn, tablaLineas);
            // Returns the qualified column when the lines table has it, otherwise a literal NULL,
            // which keeps the select list at eight columns in a fixed order.
            string DeLaLinea(string col) => columnasL.ContainsKey(col) ? "L." + C(col) : "NULL";
            var columnas = SolvaDor.Shared.Data.DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
            // No columns for either table is treated as no data at all, and an empty grouping is
            // returned instead of running a query that would fail.
            if (columnasL.Count == 0 || columnas.Count == 0)
            {
                return resultado;
            }

            // Lines join their header on third party, note number and section; code, quantity and
            // price are required columns, the rest fall back to NULL. With three codes,
            // placeholders 1 to 3 fill the IN list, and a date filter, if any, uses placeholder 4.
            string sql = "SELECT L." + C("CodArticulo") + ", L." + C("Cantidad") + ", L." + C("Precio") + ", "
                           + DeLaLinea("BaseImponible") + ", " + DeLaLinea("Descuento1") + ", " + DeLaLinea("Descuento2") + ", " + DeLaLinea("Descuento3") + ", "
                           + (columnas.ContainsKey("AlbaranDeposito") ? "A." + C("AlbaranDeposito") : "NULL") +
                           " FROM " + C(tablaLineas) + " AS L INNER JOIN " + C(tabla) + " AS A ON (L." + C(campoTercero) + " = A." + C(campoTercero) + " "
                           + "AND L." + C("NumAlbaran") + " = A." + C("NumAlbaran") + " AND L." + C("Seccion") + " = A." + C("Seccion") + ") "
                           + "WHERE L." + C("CodArticulo") + " IN (" + string.Join(", ", Enumerable.Range(1, codigos.Count).Select(DbEngineHelper.Placeholder)) + ")"
                           + (desde == null ? "" : " AND A." + C("FechaAlbaran") + " >= " + DbEngineHelper.Placeholder(codigos.Count + 1));

            using DbCommand command = cn.CreateCommand();
            // Parameters must be added in the same order as the placeholders: codes first as 1 to
            // n, then the date as n+1.
            command.CommandText = sql;
            for (int i = 0; i < codigos.Count; i++)
            {
                // Each code is sent as a parameter, never spliced into the SQL text.
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), codigos[i]);
            }
            if (desde != null)
            {
                // Only added when a start date was given, matching the extra date condition
                // appended to the SQL.
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(codigos.Count + 1), desde.Value);
            }

            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The code is converted with the invariant culture and trimmed, so a stored "A1 "
                // groups with "A1"; a NULL code becomes "".
                string codigo = System.Convert.ToString(reader[0], System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
                // Lines without an article code cannot be grouped and are skipped.
                if (codigo.Length == 0)
                {
                    continue;
                }
                // The list for a code is created on its first line and reused for every later line
                // of that code.
                if (!resultado.TryGetValue(codigo, out List<LineaDeAlbaran>? lineas))
                {
                    resultado[codigo] = lineas = new List<LineaDeAlbaran>();
                }
                // DecimalDeLaBase turns NULL into 0, so a missing discount column counts as no discount.
                // BaseImponible alone stays null, which keeps "no base" distinct from a base of
                // zero. A NULL deposit flag counts as not a deposit.
                lineas.Add(new LineaDeAlbaran(
                    Cantidad: DecimalDeLaBase(reader[1]),
                    Precio: DecimalDeLaBase(reader[2]),
                    BaseImponible: reader[3] is DBNull ? (decimal?)null : DecimalDeLaBase(reader[3]),
                    Descuento1: DecimalDeLaBase(reader[4]),
                    Descuento2: DecimalDeLaBase(reader[5]),
                    Descuento3: DecimalDeLaBase(reader[6]),
                    DeDeposito: !(reader[7] is DBNull) && System.Convert.ToBoolean(reader[7], System.Globalization.CultureInfo.InvariantCulture)));
            }
            return resultado;
        }

        /// <summary>
        /// Creates one article row with whatever columns the real table has; all string values
        /// arrive as text and are trimmed, turned to NULL when blank, or parsed as numbers by the
        /// number helpers.
        /// </summary>
        public void InsertarArticuloCompleto(
            string codArticulo,
            string nombreArticulo,
            string codTipoArticulo,
            string codFamilia,
            string codSubFamilia,
            string codProveedor,
            string codIva,
            string codArticuloProveedor,
            string tipoUnidad,
            string unidadBulto,
            string peso,
            string volumen,
            string comision,
            string ecoTasa,
            string codMercanciaIntrastat,
            string codNatAdicCombIntrastat,
            string codAcabado,
            string codLibre,
            string codLibre1,
            string codLibre2,
            string codLibre3,
            string precioCoste,
            string precioCosteMedio,
            string precioVentaMedio,
            string pvp1,
            string pvp2,
            string pvp3,
            string pvp4,
            string pvpIva,
            string descuento1,
            string descuento2,
            string descuento3,
            string descuento4,
            string descuento5,
            string descuento6,
            string contrapartidaCompras,
            string contrapartidaVentas,
            string observaciones,
            string descripcionAmpliada,
            string imagenArchivo,
            string entrada,
            string fechaBaja,
            bool stockable,
            bool dadoDeBaja,
            bool deposito,
            bool imprimirDescAmpliada,
            string codCentroCoste = "")
        {
            // Called before the code check and before any connection opens.
            SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ExigirQueElCentroDeLaFichaValga(codCentroCoste);
            // The code is the key used for the duplicate check and the insert, so a blank code
            // stops everything before any database work.
            if (string.IsNullOrWhiteSpace(codArticulo))
            {
                throw new InvalidOperationException("No se puede crear el artículo: falta el código.");
            }

            // The log is built in memory and written once, at commit or at rollback, so a failed
            // save still leaves a trace of the SQL and the resolved columns.
            var log = new StringBuilder();
            log.AppendLine($"=== Alta Articulo {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            log.AppendLine($"RutaAccess: {RutaAccess}");
            log.AppendLine($"CodArticulo nuevo: {codArticulo}");

            using (DbConnection connection = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa())
            {
                // All reads and the insert below share this one transaction, so the duplicate
                // check and the insert see the same state.
                connection.Open();

                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Resolver tabla real sin cargar DataTable y verificar duplicados por código.
                        string tableName = ResolverTablaArticulo(connection);

                        // Case-insensitive set of the real column names; every alias lookup below
                        // checks against it.
                        HashSet<string> campos = ObtenerCamposTabla(connection, tableName);

                        // The code column is required; if neither alias exists, ResolverCampo
                        // throws and the catch rolls back.
                        string campoCod = ResolverCampo(campos, "CodArticulo", "CodigoArticulo");
                        // Optional: when the table has no description column, the name is left out
                        // of the insert and is not reported as an unsaved field.
                        string? campoDescripcion = ResolverCampoOpcional(campos, "Descripcion", "NombreArticulo");

                        // The supplier reference column is looked up first by exact alias, in list
                        // order, and only if none matches by the pattern below, so an exact name
                        // always wins over a guess.
                        string? campoSuReferencia = ResolverCampoOpcionalDinamico(
                            campos,
                            new[]
                            {
                                "CodArticuloProveedor",
                                "CodigoArticuloProveedor",
                                "CodArticuloP",
                                "CodArticuloProveed",
                                "CodArtProveedor",
                                "ReferenciaProveedor",
                                "SuReferencia",
                                "SuReferenciaProveedor",
                                "SuRef",
                                "ReferProveedor",
                                "Referencia",
                                "Su Referencia"
                            },
                            campo =>
                            {
                                // The pattern works on the name with spaces, underscores, dots and
                                // hyphens removed and in lower case; for example "Referencia_Prov"
                                // becomes "referenciaprov", which contains "refer" and not
                                // "familia", so it matches.
                                string normalizado = Normalizar(campo);
                                return (normalizado.Contains("refer") && !normalizado.Contains("familia"))
                                    || (normalizado.Contains("articulo") && normalizado.Contains("prov"))
                                    || (normalizado.Contains("art") && normalizado.Contains("prov"));
                            });

                        log.AppendLine($"Tabla real: {tableName}");
                        log.AppendLine($"Campo codigo: {campoCod}");

                        // Counts rows with the same trimmed code; the insert is refused below if
                        // any exist.
                        string sqlExiste = $"SELECT COUNT(*) FROM {C(tableName)} WHERE {C(campoCod)} = {DbEngineHelper.Placeholder(1)}";
                        using (DbCommand cmdExiste = connection.CreateCommand())
                        {
                            cmdExiste.Transaction = transaction;
                            cmdExiste.CommandText = sqlExiste;
                            DbEngineHelper.AgregarParametro(cmdExiste, DbEngineHelper.NombreParametro(1), codArticulo.Trim());

                            object result = cmdExiste.ExecuteScalar();
                            // A null or DBNull count is taken as zero instead of failing the
                            // conversion.
                            long total = result == null || result == DBNull.Value
                                ? 0
                                : System.Convert.ToInt64(result, System.Globalization.CultureInfo.InvariantCulture);

                            // Throwing inside the try sends control to the catch, which rolls back
                            // and logs before passing the exception on.
                            if (total > 0)
                            {
                                throw new InvalidOperationException(
                                    "Ya existe un artículo con el código '" + codArticulo.Trim() + "'.");
                            }
                        }

                        // Construir INSERT dinámico según campos reales de la tabla.
                        List<string> columnasInsert = new List<string> { campoCod };
                        // columnasInsert and values are parallel lists: entry i of one belongs to
                        // entry i of the other, and the VALUES placeholders are numbered from that
                        // order.
                        List<object?> values = new List<object?> { codArticulo.Trim() };

                        // A blank name is stored as NULL instead of an empty string.
                        if (!string.IsNullOrWhiteSpace(campoDescripcion))
                        {
                            columnasInsert.Add(campoDescripcion);
                            values.Add(string.IsNullOrWhiteSpace(nombreArticulo) ? DBNull.Value : nombreArticulo.Trim());
                        }

                        // Text helpers receive the supplier reference column as the column to
                        // skip, so no other field can claim it through an alias; that column is
                        // filled once at the end with codArticuloProveedor.
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "TipoArticulo", "CodTipoArticulo", "CodTipo" }, codTipoArticulo, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodFamilia" }, codFamilia, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodSubFamil", "CodSubFamilia", "CodSubFam" }, codSubFamilia, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodProveedc", "CodProveec", "CodProveedor" }, codProveedor, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodIva", "CodIvaRepercutido" }, codIva, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "TipoUnidad" }, tipoUnidad, campoSuReferencia);

                        // Number helpers take no column to skip; their values go through
                        // ParseNumberOrDbNull before being stored.
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "UnidadBulto" }, unidadBulto);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Peso" }, peso);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Volumen" }, volumen);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Comision" }, comision);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "ECOTasa", "ECOtasa", "EcoTasa" }, ecoTasa);

                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodNatCombIntrastat", "CodMercanciaIntrastat" }, codMercanciaIntrastat, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodNatAdicCombIntrastat" }, codNatAdicCombIntrastat, campoSuReferencia);

                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodAcabado" }, codAcabado, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodLibre" }, codLibre, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodLibre1" }, codLibre1, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodLibre2" }, codLibre2, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodLibre3" }, codLibre3, campoSuReferencia);

                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PrecioCoste" }, precioCoste);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PrecioCosteMedio" }, precioCosteMedio);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PrecioVentaMedio" }, precioVentaMedio);

                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PVP1" }, pvp1);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PVP2" }, pvp2);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PVP3" }, pvp3);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PVP4" }, pvp4);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "PVP+Iva", "PVPIva", "PvpIva" }, pvpIva);

                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Descuento1" }, descuento1);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Descuento2" }, descuento2);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Descuento3" }, descuento3);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Descuento4" }, descuento4);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Descuento5" }, descuento5);
                        AddInsertNumberIfExists(campos, columnasInsert, values, new[] { "Descuento6" }, descuento6);

                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "ContrapartidaCompras" }, contrapartidaCompras, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "ContrapartidaVentas" }, contrapartidaVentas, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "CodCentroCoste" }, codCentroCoste, campoSuReferencia);

                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "Observaciones" }, observaciones, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "DescripcionAmpliada" }, descripcionAmpliada, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "Imagen", "ImagenArchivo" }, imagenArchivo, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "Entrada" }, entrada, campoSuReferencia);
                        AddInsertTextIfExists(campos, columnasInsert, values, new[] { "FechaBaja" }, fechaBaja, campoSuReferencia);

                        // Booleans are always written when their column exists, since false is a
                        // real value and not an empty one.
                        AddInsertBoolIfExists(campos, columnasInsert, values, new[] { "Stockable" }, stockable);
                        AddInsertBoolIfExists(campos, columnasInsert, values, new[] { "DadoDeBaja" }, dadoDeBaja);
                        AddInsertBoolIfExists(campos, columnasInsert, values, new[] { "Deposito" }, deposito);
                        AddInsertBoolIfExists(campos, columnasInsert, values, new[] { "ImprimirDescAmpliada" }, imprimirDescAmpliada);

                        // The reference column is appended last, and only if it is not already
                        // listed, so it never appears twice in the column list.
                        if (!string.IsNullOrWhiteSpace(campoSuReferencia) &&
                            !columnasInsert.Any(c => c.Equals(campoSuReferencia, StringComparison.OrdinalIgnoreCase)))
                        {
                            columnasInsert.Add(campoSuReferencia);
                            values.Add(string.IsNullOrWhiteSpace(codArticuloProveedor)
                                ? DBNull.Value
                                : codArticuloProveedor.Trim());
                        }

                        // Placeholders run 1 to n in column order; with code, description and two
                        // more columns the SQL has four columns and placeholders 1 to 4.
                        string sqlInsert =
                            $"INSERT INTO {C(tableName)} " +
                            $"({string.Join(", ", columnasInsert.Select(C))}) " +
                            $"VALUES ({string.Join(", ", Enumerable.Range(1, columnasInsert.Count).Select(DbEngineHelper.Placeholder))})";

                        using (DbCommand cmdInsert = connection.CreateCommand())
                        {
                            cmdInsert.Transaction = transaction;
                            cmdInsert.CommandText = sqlInsert;

                            // Parameter i+1 takes values[i], matching the placeholder written for
                            // the same position above.
                            for (int i = 0; i < values.Count; i++)
                            {
                                DbEngineHelper.AgregarParametro(cmdInsert, DbEngineHelper.NombreParametro(i + 1), values[i]);
                            }

                            log.AppendLine("SQL INSERT: " + sqlInsert);
                            int filas = cmdInsert.ExecuteNonQuery();
                            log.AppendLine($"Filas insertadas: {filas}");

                            // Anything but exactly one inserted row is treated as a failure and
                            // rolled back.
                            if (filas != 1)
                            {
                                throw new InvalidOperationException($"No se pudo crear el artículo. Filas afectadas: {filas}");
                            }
                        }

                        transaction.Commit();
                        log.AppendLine("Transaction: COMMIT");
                        EscribirLogSeguro(log.ToString());
                    }
                    catch
                    {
                        // A failing rollback is ignored so that the original exception, not the
                        // rollback error, is the one rethrown.
                        try { transaction.Rollback(); } catch { }
                        log.AppendLine("Transaction: ROLLBACK");
                        EscribirLogSeguro(log.ToString());
                        throw;
                    }

                    // The log-book entry runs after the commit and outside the rollback path; if
                    // it fails, the article stays created and the error is dropped.
                    try
                    {
                        new SolvaDor.Modules.Documentos.Repositories.AccessVitacoraRepository().RegistrarEntidad(
                            SolvaDor.Modules.Documentos.Repositories.VitacoraAccion.Alta,
                            "10",
                            "Alta de Artículo " + codArticulo.Trim());
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Updates an existing article found by its original code; the code itself is never
        /// changed, since it only appears in WHERE clauses.
        /// </summary>
        public void ActualizarArticuloCompleto(
            string codArticuloOriginal,
            string nombreArticulo,

            string codTipoArticulo,
            string codFamilia,
            string codSubFamilia,
            string codProveedor,
            string codIva,

            string codArticuloProveedor,

            string tipoUnidad,
            string unidadBulto,
            string peso,
            string volumen,
            string comision,
            string ecoTasa,

            string codMercanciaIntrastat,
            string codNatAdicCombIntrastat,
            string codAcabado,

            string codLibre,
            string codLibre1,
            string codLibre2,
            string codLibre3,

            string precioCoste,
            string precioCosteMedio,
            string precioVentaMedio,

            string pvp1,
            string pvp2,
            string pvp3,
            string pvp4,
            string pvpIva,

            string descuento1,
            string descuento2,
            string descuento3,
            string descuento4,
            string descuento5,
            string descuento6,

            string contrapartidaCompras,
            string contrapartidaVentas,
            string observaciones,
            string descripcionAmpliada,
            string imagenArchivo,

            string entrada,
            string fechaBaja,

            bool stockable,
            bool dadoDeBaja,
            bool deposito,
            bool imprimirDescAmpliada,
            string codCentroCoste = "")
        {
            // Called before the code check and before any connection opens, as in the insert.
            SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository.ExigirQueElCentroDeLaFichaValga(codCentroCoste);
            // The original code identifies the row in every statement below, so a blank one stops
            // the save before the database is touched.
            if (string.IsNullOrWhiteSpace(codArticuloOriginal))
            {
                throw new InvalidOperationException("No se puede guardar: el código original del artículo está vacío.");
            }

            var log = new StringBuilder();
            log.AppendLine($"=== Guardado Articulos {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            log.AppendLine($"RutaAccess: {RutaAccess}");
            log.AppendLine($"CodArticuloOriginal: {codArticuloOriginal}");
            log.AppendLine($"CodArticuloProveedor recibido: '{codArticuloProveedor}'");

            // Acumula los campos cuyo valor cambió realmente en este Guardar, para
            // registrarlos en vitácora una sola vez al final. El registro es informativo:
            // un fallo no deshace el guardado del artículo.
            string cambiosDetectados = "";

            using (DbConnection connection = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa())
            {
                connection.Open();

                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Resolver tabla real sin cargar todo y verificar existencia antes de actualizar.
                        string tableName = ResolverTablaArticulo(connection);

                        // Case-insensitive set of the real column names; every alias lookup below
                        // checks against it.
                        HashSet<string> campos = ObtenerCamposTabla(connection, tableName);

                        // Required; if neither alias exists, ResolverCampo throws and the catch
                        // rolls back.
                        string campoCod = ResolverCampo(campos, "CodArticulo", "CodigoArticulo");

                        // Same two-step resolution as the insert: exact aliases in list order
                        // first, then the name pattern.
                        string? campoSuReferencia = ResolverCampoOpcionalDinamico(
                            campos,
                            new[]
                            {
                                "CodArticuloProveedor",
                                "CodigoArticuloProveedor",
                                "CodArticuloP",
                                "CodArticuloProveed",
                                "CodArtProveedor",
                                "ReferenciaProveedor",
                                "SuReferencia",
                                "SuReferenciaProveedor",
                                "SuRef",
                                "ReferProveedor",
                                "Referencia",
                                "Su Referencia"
                            },
                            campo =>
                            {
                                string normalizado = Normalizar(campo);
                                return (normalizado.Contains("refer") && !normalizado.Contains("familia"))
                                    || (normalizado.Contains("articulo") && normalizado.Contains("prov"))
                                    || (normalizado.Contains("art") && normalizado.Contains("prov"));
                            });

                        log.AppendLine($"Tabla real: {tableName}");
                        log.AppendLine($"Campo codigo: {campoCod}");
                        // Sorted column list in the log, so the aliases can be checked against the
                        // real schema when a field fails to save.
                        log.AppendLine("Campos Access: " + string.Join(", ", campos.OrderBy(c => c)));
                        log.AppendLine($"Campo SuReferencia resuelto: {campoSuReferencia ?? "NO ENCONTRADO"}");

                        // Diagnóstico del campo Imagen en el log
                        bool tieneCampoImagen = campos.Any(c =>
                            c.Equals("Imagen", StringComparison.OrdinalIgnoreCase) ||
                            c.Equals("ImagenArchivo", StringComparison.OrdinalIgnoreCase));
                        log.AppendLine($"[IMAGEN V148] ¿La tabla tiene un campo 'Imagen' o 'ImagenArchivo'?: {tieneCampoImagen}");
                        log.AppendLine($"[IMAGEN V148] Valor recibido para imagenArchivo: '{imagenArchivo}'");

                        // Foto del registro ANTES de tocarlo, para comparar después y
                        // grabar la vitácora solo si algún valor cambia de verdad.
                        Dictionary<string, string?> valoresAntes =
                            new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                        try
                        {
                            // SELECT * keeps every column by its database name; the dictionary is
                            // case-insensitive, so later lookups by the resolved column name find
                            // the value whatever its spelling.
                            string sqlAntes = $"SELECT * FROM {C(tableName)} WHERE {C(campoCod)} = {DbEngineHelper.Placeholder(1)}";
                            using (DbCommand cmdAntes = connection.CreateCommand())
                            {
                                cmdAntes.Transaction = transaction;
                                cmdAntes.CommandText = sqlAntes;
                                DbEngineHelper.AgregarParametro(cmdAntes, DbEngineHelper.NombreParametro(1), codArticuloOriginal.Trim());
                                using (DbDataReader reader = cmdAntes.ExecuteReader())
                                {
                                    // Only the first row is read; if the code does not exist the
                                    // snapshot stays empty, and any non-blank new value will then
                                    // count as changed.
                                    if (reader.Read())
                                    {
                                        for (int i = 0; i < reader.FieldCount; i++)
                                        {
                                            string nombreCampo = reader.GetName(i);
                                            object valorLeido = reader.GetValue(i);
                                            // NULL is kept as null and other values are converted
                                            // with the invariant culture, so they can be compared
                                            // with the new values as text.
                                            valoresAntes[nombreCampo] = valorLeido is DBNull
                                                ? null
                                                : System.Convert.ToString(valorLeido, System.Globalization.CultureInfo.InvariantCulture);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Si la lectura inicial falla, se sigue sin la foto previa del registro.
                        }

                        // Actualizar Su referencia de forma explícita para evitar sobreescribir otro campo parecido por alias.
                        if (!string.IsNullOrWhiteSpace(campoSuReferencia))
                        {
                            string sqlRef = $"UPDATE {C(tableName)} SET {C(campoSuReferencia)} = {DbEngineHelper.Placeholder(1)} WHERE {C(campoCod)} = {DbEngineHelper.Placeholder(2)}";

                            using (DbCommand cmdRef = connection.CreateCommand())
                            {
                                cmdRef.Transaction = transaction;
                                cmdRef.CommandText = sqlRef;

                                // A blank supplier reference is written as NULL, not as an empty
                                // string.
                                DbEngineHelper.AgregarParametro(cmdRef, DbEngineHelper.NombreParametro(1), string.IsNullOrWhiteSpace(codArticuloProveedor) ? DBNull.Value : codArticuloProveedor.Trim());
                                DbEngineHelper.AgregarParametro(cmdRef, DbEngineHelper.NombreParametro(2), codArticuloOriginal.Trim());

                                int filasRef = cmdRef.ExecuteNonQuery();

                                log.AppendLine($"SQL SuReferencia: {sqlRef}");
                                log.AppendLine($"Filas SuReferencia afectadas: {filasRef}");

                                // Requiring exactly one row makes this update the point where an
                                // unknown original code stops the save and rolls back, when the
                                // table has a reference column.
                                if (filasRef != 1)
                                {
                                    throw new InvalidOperationException($"No se pudo actualizar Su Referencia. Filas afectadas: {filasRef}");
                                }
                            }
                        }

                        // Actualizar resto de campos; los vacíos se guardan como nulos.
                        List<string> sets = new List<string>();
                        List<object?> values = new List<object?>();
                        List<string> camposActualizados = new List<string>();

                        // The description goes through the text helper, so a blank name is stored
                        // as NULL; the reference column is skipped here because it was already
                        // written above.
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "Descripcion", "NombreArticulo" }, nombreArticulo, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "TipoArticulo", "CodTipoArticulo", "CodTipo" }, codTipoArticulo, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodFamilia" }, codFamilia, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodSubFamil", "CodSubFamilia", "CodSubFam" }, codSubFamilia, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodProveedc", "CodProveec", "CodProveedor" }, codProveedor, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodIva", "CodIvaRepercutido" }, codIva, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "TipoUnidad" }, tipoUnidad, campoSuReferencia);

                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "UnidadBulto" }, unidadBulto);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Peso" }, peso);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Volumen" }, volumen);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Comision" }, comision);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "ECOTasa", "ECOtasa", "EcoTasa" }, ecoTasa);

                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodNatCombIntrastat", "CodMercanciaIntrastat" }, codMercanciaIntrastat, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodNatAdicCombIntrastat" }, codNatAdicCombIntrastat, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodAcabado" }, codAcabado, campoSuReferencia);

                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodLibre" }, codLibre, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodLibre1" }, codLibre1, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodLibre2" }, codLibre2, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodLibre3" }, codLibre3, campoSuReferencia);

                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PrecioCoste" }, precioCoste);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PrecioCosteMedio" }, precioCosteMedio);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PrecioVentaMedio" }, precioVentaMedio);

                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PVP1" }, pvp1);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PVP2" }, pvp2);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PVP3" }, pvp3);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PVP4" }, pvp4);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "PVP+Iva", "PVPIva", "PvpIva" }, pvpIva);

                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Descuento1" }, descuento1);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Descuento2" }, descuento2);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Descuento3" }, descuento3);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Descuento4" }, descuento4);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Descuento5" }, descuento5);
                        AddSetNumberIfExists(campos, sets, values, camposActualizados, new[] { "Descuento6" }, descuento6);

                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "ContrapartidaCompras" }, contrapartidaCompras, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "ContrapartidaVentas" }, contrapartidaVentas, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "CodCentroCoste" }, codCentroCoste, campoSuReferencia);

                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "Observaciones" }, observaciones, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "DescripcionAmpliada" }, descripcionAmpliada, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "Imagen", "ImagenArchivo" }, imagenArchivo, campoSuReferencia);

                        // Diagnóstico de si se ha añadido Imagen al SET
                        log.AppendLine($"[IMAGEN V148] ¿Se ha añadido 'Imagen'/'ImagenArchivo' a la lista de campos a actualizar?: {camposActualizados.Any(c => c.Equals("Imagen", StringComparison.OrdinalIgnoreCase) || c.Equals("ImagenArchivo", StringComparison.OrdinalIgnoreCase))}");

                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "Entrada" }, entrada, campoSuReferencia);
                        AddSetTextIfExists(campos, sets, values, camposActualizados, new[] { "FechaBaja" }, fechaBaja, campoSuReferencia);

                        AddSetBoolIfExists(campos, sets, values, camposActualizados, new[] { "Stockable" }, stockable);
                        AddSetBoolIfExists(campos, sets, values, camposActualizados, new[] { "DadoDeBaja" }, dadoDeBaja);
                        AddSetBoolIfExists(campos, sets, values, camposActualizados, new[] { "Deposito" }, deposito);
                        AddSetBoolIfExists(campos, sets, values, camposActualizados, new[] { "ImprimirDescAmpliada" }, imprimirDescAmpliada);

                        // When none of the aliases exist in the table there is nothing to set, and
                        // the statement is skipped instead of sending an UPDATE with an empty SET.
                        if (sets.Count > 0)
                        {
                            // Set k uses placeholder k and the WHERE code takes the next number:
                            // with three sets the code is placeholder 4.
                            string sql = $"UPDATE {C(tableName)} SET {string.Join(", ", sets)} WHERE {C(campoCod)} = {DbEngineHelper.Placeholder(values.Count + 1)}";

                            using (DbCommand command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = sql;

                                for (int i = 0; i < values.Count; i++)
                                {
                                    DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i]);
                                }

                                // Added last so its number matches the one written into the WHERE
                                // clause.
                                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(values.Count + 1), codArticuloOriginal.Trim());

                                // The row count of this update is written to the log only.
                                int filas = command.ExecuteNonQuery();

                                log.AppendLine("Campos que se van a actualizar: " + string.Join(", ", camposActualizados));
                                log.AppendLine("SQL resto: " + sql);
                                log.AppendLine($"Filas resto afectadas: {filas}");
                            }
                        }

                        // Relectura de Su referencia en LA MISMA transacción, para dejar en el
                        // log el valor que ha quedado grabado.
                        string? valorSuRefAccessActual = null;

                        if (!string.IsNullOrWhiteSpace(campoSuReferencia))
                        {
                            string sql = $"SELECT {C(campoSuReferencia)} FROM {C(tableName)} WHERE {C(campoCod)} = {DbEngineHelper.Placeholder(1)}";

                            using (DbCommand cmdVerificar = connection.CreateCommand())
                            {
                                cmdVerificar.Transaction = transaction;
                                cmdVerificar.CommandText = sql;
                                DbEngineHelper.AgregarParametro(cmdVerificar, DbEngineHelper.NombreParametro(1), codArticuloOriginal.Trim());

                                object v = cmdVerificar.ExecuteScalar();
                                // No row (null) and a stored NULL both become "", so the log shows
                                // an empty value in either case.
                                valorSuRefAccessActual = v == DBNull.Value ? "" : v?.ToString() ?? "";
                                log.AppendLine($"Valor verificado en Access para {campoSuReferencia}: '{valorSuRefAccessActual}'");
                            }
                        }

                        // Se decide si guardar UNA vitácora unificada comparando el valor
                        // anterior con el nuevo.
                        List<string> cambiosAccion = new List<string>();

                        if (!string.IsNullOrWhiteSpace(campoSuReferencia))
                        {
                            // If the snapshot failed or has no such column, the old value is null,
                            // which compares equal to a blank new reference.
                            valoresAntes.TryGetValue(campoSuReferencia, out string? suRefAnterior);
                            // Trimmed the same way as the value written above, so the comparison
                            // sees what was actually stored.
                            string suRefNueva = string.IsNullOrWhiteSpace(codArticuloProveedor) ? "" : codArticuloProveedor.Trim();
                            if (!string.Equals(NormalizarValorParaComparar(suRefAnterior), NormalizarValorParaComparar(suRefNueva), StringComparison.OrdinalIgnoreCase))
                            {
                                cambiosAccion.Add($"{campoSuReferencia}: '{suRefAnterior}' → '{suRefNueva}'");
                            }
                        }

                        // Index i lines up camposActualizados with values, so values[i] is the new
                        // value of that column.
                        for (int i = 0; i < camposActualizados.Count; i++)
                        {
                            string campo = camposActualizados[i];
                            valoresAntes.TryGetValue(campo, out string? valorAnterior);
                            object? valorNuevoObj = values[i];
                            // NULL and DBNull compare as "", so a field going from NULL to blank
                            // is not reported as a change.
                            string valorNuevo = valorNuevoObj == null || valorNuevoObj is DBNull
                                ? ""
                                : System.Convert.ToString(valorNuevoObj, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                            // Both sides are normalised and compared ignoring case; for example
                            // old "3" and new 3.00m (text "3.00") both become "3" and no change is
                            // recorded.
                            if (!string.Equals(NormalizarValorParaComparar(valorAnterior), NormalizarValorParaComparar(valorNuevo), StringComparison.OrdinalIgnoreCase))
                            {
                                cambiosAccion.Add($"{campo}: '{valorAnterior}' → '{valorNuevo}'");
                            }
                        }

                        // One summary string of all real changes, separated by "; "; empty when
                        // nothing differs.
                        cambiosDetectados = string.Join("; ", cambiosAccion);

                        transaction.Commit();
                        log.AppendLine("Transaction: COMMIT");
                        log.AppendLine($"[VITACORA V442] Cambios detectados: '{cambiosDetectados}'");
                        EscribirLogSeguro(log.ToString());
                    }
                    catch
                    {
                        try { transaction.Rollback(); } catch { }
                        log.AppendLine("Transaction: ROLLBACK");
                        EscribirLogSeguro(log.ToString());
                        throw;
                    }

                    // The log-book entry is written only after the commit and only when something
                    // really changed; its failure is swallowed.
                    if (!string.IsNullOrWhiteSpace(cambiosDetectados))
                    {
                        try
                        {
                            new SolvaDor.Modules.Documentos.Repositories.AccessVitacoraRepository().RegistrarEntidad(
                                SolvaDor.Modules.Documentos.Repositories.VitacoraAccion.Modificacion,
                                "10",
                                "Modificación de Artículo " + codArticuloOriginal.Trim() + ": " + cambiosDetectados);
                        }
                        catch
                        {
                            // Registro informativo: no interrumpe el flujo.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a stored or new value into a canonical text so that formatting differences are not
        /// counted as changes; null and blank both become "".
        /// </summary>
        private static string NormalizarValorParaComparar(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return "";
            string normalizado = valor.Trim();

            // Los valores numéricos se comparan como número, sin ceros finales
            // (p. ej. "3" y "3.0000").
            if (decimal.TryParse(normalizado,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal dec))
            {
                // G29 drops trailing zeros, so "3.0000" and "3" both give "3".
                return dec.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Los booleanos (true/false) se comparan como 1/0.
            if (bool.TryParse(normalizado, out bool blBool))
            {
                // Booleans converted to text arrive as "True"/"False", and become "1"/"0" here.
                return blBool ? "1" : "0";
            }
            if (normalizado == "-1") // Access True
            {
                return "1";
            }

            return normalizado;
        }

        /// <summary>
        /// Returns the first non-blank value among the given columns in order; a column that exists
        /// but holds only whitespace passes to the next name, and "" comes back when none has a
        /// value.
        /// </summary>
        private static string FirstValue(LookupRow row, params string[] fieldNames)
        {
            foreach (string fieldName in fieldNames)
            {
                string value = row.GetString(fieldName);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return "";
        }

        /// <summary>
        /// Adds a text column and its value to the insert lists when an alias resolves. With no
        /// column, the value is checked by the shared loss rule and, if worth a warning, the first
        /// alias is recorded as unsaved.
        /// </summary>
        private static void AddInsertTextIfExists(
            HashSet<string> campos,
            List<string> columnas,
            List<object?> values,
            string[] aliases,
            string? value,
            string? exclude = null)
        {
            string? campo = ResolverCampoOpcional(campos, aliases);

            if (string.IsNullOrWhiteSpace(campo))
            {
                if (SolvaDor.Shared.Data.PerdidaAlGuardar.MerecePenaAvisar(value))
                {
                    SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
                }
                return;
            }

            // The column to skip is the supplier reference column; a match is dropped without any
            // unsaved-field notice, because that column is filled separately.
            if (!string.IsNullOrWhiteSpace(exclude) && campo.Equals(exclude, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            columnas.Add(campo);
            // Blank text is stored as NULL, the rest is trimmed.
            values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
        }

        /// <summary>
        /// Same as the text version but with no column to skip; the loss check is given the parsed
        /// value, the same one that would have been stored.
        /// </summary>
        private static void AddInsertNumberIfExists(
            HashSet<string> campos,
            List<string> columnas,
            List<object?> values,
            string[] aliases,
            string? value)
        {
            string? campo = ResolverCampoOpcional(campos, aliases);

            if (string.IsNullOrWhiteSpace(campo))
            {
                if (SolvaDor.Shared.Data.PerdidaAlGuardar.MerecePenaAvisar(ParseNumberOrDbNull(value)))
                {
                    SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
                }
                return;
            }

            columnas.Add(campo);
            values.Add(ParseNumberOrDbNull(value));
        }

        /// <summary>
        /// Booleans are stored as given; the loss check gets the raw bool when the column is
        /// missing.
        /// </summary>
        private static void AddInsertBoolIfExists(
            HashSet<string> campos,
            List<string> columnas,
            List<object?> values,
            string[] aliases,
            bool value)
        {
            string? campo = ResolverCampoOpcional(campos, aliases);

            if (string.IsNullOrWhiteSpace(campo))
            {
                if (SolvaDor.Shared.Data.PerdidaAlGuardar.MerecePenaAvisar(value))
                {
                    SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
                }
                return;
            }

            columnas.Add(campo);
            values.Add(value);
        }

        /// <summary>
        /// SET counterpart of the insert helper: it writes the column and its placeholder into
        /// sets, and records the column in camposActualizados for the change comparison.
        /// </summary>
        private static void AddSetTextIfExists(
            HashSet<string> campos,
            List<string> sets,
            List<object?> values,
            List<string> camposActualizados,
            string[] aliases,
            string? value,
            string? exclude = null)
        {
            string? campo = ResolverCampoOpcional(campos, aliases);

            if (string.IsNullOrWhiteSpace(campo))
            {
                if (SolvaDor.Shared.Data.PerdidaAlGuardar.MerecePenaAvisar(value))
                {
                    SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
                }
                return;
            }

            if (!string.IsNullOrWhiteSpace(exclude) && campo.Equals(exclude, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The placeholder number is taken before the value is added, so this set uses the
            // position the value is about to take.
            sets.Add(C(campo) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
            values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
            camposActualizados.Add(campo);
        }

        /// <summary>
        /// Numeric SET: the value is parsed the same way as on insert, and the placeholder is
        /// numbered before the value is added.
        /// </summary>
        private static void AddSetNumberIfExists(
            HashSet<string> campos,
            List<string> sets,
            List<object?> values,
            List<string> camposActualizados,
            string[] aliases,
            string? value)
        {
            string? campo = ResolverCampoOpcional(campos, aliases);

            if (string.IsNullOrWhiteSpace(campo))
            {
                if (SolvaDor.Shared.Data.PerdidaAlGuardar.MerecePenaAvisar(ParseNumberOrDbNull(value)))
                {
                    SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
                }
                return;
            }

            sets.Add(C(campo) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
            values.Add(ParseNumberOrDbNull(value));
            camposActualizados.Add(campo);
        }

        /// <summary>
        /// Boolean SET: the value is stored as given, with its placeholder numbered before the
        /// value is added.
        /// </summary>
        private static void AddSetBoolIfExists(
            HashSet<string> campos,
            List<string> sets,
            List<object?> values,
            List<string> camposActualizados,
            string[] aliases,
            bool value)
        {
            string? campo = ResolverCampoOpcional(campos, aliases);

            if (string.IsNullOrWhiteSpace(campo))
            {
                if (SolvaDor.Shared.Data.PerdidaAlGuardar.MerecePenaAvisar(value))
                {
                    SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
                }
                return;
            }

            sets.Add(C(campo) + " = " + DbEngineHelper.Placeholder(values.Count + 1));
            values.Add(value);
            camposActualizados.Add(campo);
        }

        /// <summary>
        /// Reads a number typed with dots as thousands separators and a comma as the decimal mark;
        /// for example "1.234,56" becomes "1234,56", then "1234.56", then the decimal 1234.56.
        /// Blank becomes DBNull.
        /// </summary>
        private static object ParseNumberOrDbNull(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return DBNull.Value;
            }

            string limpio = value.Trim()
                .Replace(".", "")
                .Replace(",", ".");

            if (decimal.TryParse(
                limpio,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal result))
            {
                return result;
            }

            // Text that still does not parse is returned trimmed, so the parameter carries a
            // string instead of a number.
            return value.Trim();
        }

        /// <summary>
        /// Required variant: throws, naming every alias, when none exists in the table.
        /// </summary>
        private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
        {
            string? campo = ResolverCampoOpcional(campos, aliases);

            if (string.IsNullOrWhiteSpace(campo))
            {
                throw new InvalidOperationException(
                    "No se encontró ninguno de estos campos: " + string.Join(", ", aliases));
            }

            return campo;
        }

        /// <summary>
        /// The order of aliases is their priority; the result is the column's own spelling from the
        /// table, not the alias, so the SQL uses the real name.
        /// </summary>
        private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] aliases)
        {
            foreach (string alias in aliases)
            {
                string? campo = campos.FirstOrDefault(c => c.Equals(alias, StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrWhiteSpace(campo))
                {
                    return campo;
                }
            }

            return null;
        }

        /// <summary>
        /// Falls back to the first column in the set that passes the pattern; if several match, the
        /// winner follows the set's enumeration order, which HashSet does not specify.
        /// </summary>
        private static string? ResolverCampoOpcionalDinamico(
            HashSet<string> campos,
            string[] aliases,
            Func<string, bool> predicate)
        {
            string? campoAlias = ResolverCampoOpcional(campos, aliases);

            if (!string.IsNullOrWhiteSpace(campoAlias))
            {
                return campoAlias;
            }

            return campos.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Only removes spaces, underscores, dots and hyphens and lowers the case; accents and
        /// other characters are kept.
        /// </summary>
        private static string Normalizar(string value)
        {
            return value
                .Replace(" ", "")
                .Replace("_", "")
                .Replace(".", "")
                .Replace("-", "")
                .ToLowerInvariant();
        }

        /// <summary>
        /// Every table and column name passes through this before it is put into SQL text; values
        /// always go as parameters.
        /// </summary>
        private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

        /// <summary>
        /// Prefers "Articulos", then "Articulo", ignoring case; if neither is listed it still
        /// returns "Articulos", and when no columns come back for that name, ResolverCampo later
        /// throws.
        /// </summary>
        private static string ResolverTablaArticulo(DbConnection connection)
        {
            List<string> tableNames = DbEngineHelper.ObtenerNombresTablas(connection);

            return tableNames.FirstOrDefault(name => name.Equals("Articulos", StringComparison.OrdinalIgnoreCase))
                ?? tableNames.FirstOrDefault(name => name.Equals("Articulo", StringComparison.OrdinalIgnoreCase))
                ?? "Articulos";
        }

        /// <summary>
        /// Case-insensitive so that alias lookups match whatever case the database reports.
        /// </summary>
        private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
        {
            return new HashSet<string>(
                DbEngineHelper.ObtenerColumnasTabla(connection, tableName).Keys,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the folder if needed and replaces the whole file; any failure is swallowed so
        /// that logging can never turn a committed save into an error.
        /// </summary>
        private static void EscribirLogSeguro(string content)
        {
            try
            {
                string? directory = Path.GetDirectoryName(RutaLog);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(RutaLog, content, Encoding.UTF8);
            }
            catch
            {
                // Nunca bloquear guardado/actualización por fallo de log.
            }
        }

        /// <summary>
        /// NULL, DBNull and null all become 0, so missing quantities, prices and discounts count as
        /// zero; a value that Convert.ToDecimal cannot read throws and stops the reader loop.
        /// </summary>
        internal static decimal DecimalDeLaBase(object v)
        {
            if (v != null && !(v is DBNull))
            {
                return System.Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
            }

            return 0m;
        }
    }
}
