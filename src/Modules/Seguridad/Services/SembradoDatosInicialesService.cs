/*
 * Seeds a company database with the program's starting reference data, table by table, and records
 * the outcome in a Resultado. Sembrar first selects the company's engine and validates the
 * built-in source data, stopping before any connection is opened if that check reports problems.
 * It then opens one connection and reads the table names once. For each table it calls either
 * SembrarTabla, which fills a table only when it is empty, or CompletarTabla, which inserts only
 * rows whose key is missing, and it ends with the postal codes. Every insert goes through
 * InsertarFila, which drops columns the target table lacks, and any failure while seeding a table
 * is caught and recorded for that table alone.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Services
{
    // ---------------------------------------------------------------------------------------------
    //  SembradoDatosInicialesService - vuelca en la base de datos de ESTA empresa los datos
    //  iniciales del programa: paises y provincias, monedas, formas y tipos de pago, tipos de IVA,
    //  tipos de NIF, el plan de cuentas (cuentas y subcuentas), almacenes, el ejercicio, la seccion,
    //  los impresos, la configuracion, los valores por defecto y los codigos postales.
    //
    //  Los datos salen de SolvaDor.Shared.Datos.DatosInicialesEmpresa. Si esos datos no son coherentes,
    //  no se siembra nada y se deja el motivo en Resultado.Errores.
    //
    //  Solo rellena las tablas vacias: si ya tienen datos, se salta la tabla (asi no se duplican
    //  filas si se vuelve a pulsar). Paises, Provincias y CodigosPostales son la excepcion: a esas
    //  solo se les anaden las filas que les falten.
    //
    //  CodigosPostales: si existe CodigosPostales.csv junto al programa, se leen de ahi; si no, se
    //  usan los que trae el programa de serie.
    // ---------------------------------------------------------------------------------------------
    public sealed class SembradoDatosInicialesService
    {
        /// <summary>
        /// Outcome of one Sembrar call; the table lists hold names, some with a row-count suffix
        /// such as "Monedas (5)" or "Paises (+3)".
        /// </summary>
        public sealed class Resultado
        {
            /// <summary>
            /// Sembradas gets tables filled from empty, Completadas tables that received missing
            /// rows, YaTenianDatos tables left as they were, NoExisten tables absent from this
            /// database; Avisos and Errores hold free text rather than table names.
            /// </summary>
            public List<string> Sembradas { get; } = new List<string>();
            public List<string> Completadas { get; } = new List<string>();
            public List<string> YaTenianDatos { get; } = new List<string>();
            public List<string> NoExisten { get; } = new List<string>();
            public List<string> Avisos { get; } = new List<string>();
            public List<string> Errores { get; } = new List<string>();

            /// <summary>
            /// Only Errores counts here; warnings in Avisos never make this true.
            /// </summary>
            public bool ConError => Errores.Count > 0;

            /// <summary>
            /// Builds one sentence per non-empty table list and joins them; Avisos and Errores are
            /// not included, and YaTenianDatos contributes only its count. Example: Sembradas =
            /// {"Monedas (5)", "Ivas (4)"} and one untouched table give "2 tabla(s) rellenada(s):
            /// Monedas (5), Ivas (4). 1 ya tenía(n) datos y no se han tocado."
            /// </summary>
            public string Resumen()
            {
                var partes = new List<string>();
                if (Sembradas.Count > 0)
                {
                    partes.Add($"{Sembradas.Count} tabla(s) rellenada(s): {string.Join(", ", Sembradas)}");
                }
                if (Completadas.Count > 0)
                {
                    partes.Add($"{Completadas.Count} tabla(s) completada(s) con lo que les faltaba: {string.Join(", ", Completadas)}");
                }
                if (YaTenianDatos.Count > 0)
                {
                    partes.Add($"{YaTenianDatos.Count} ya tenía(n) datos y no se han tocado");
                }
                if (NoExisten.Count > 0)
                {
                    partes.Add($"{NoExisten.Count} no existe(n) en esta base de datos: {string.Join(", ", NoExisten)}");
                }
                // Reached when none of the four table lists has entries, whatever Errores holds,
                // so callers read ConError separately.
                if (partes.Count == 0)
                {
                    return "No había nada que rellenar.";
                }
                return string.Join(". ", partes) + ".";
            }
        }

        // Tablas en las que el sembrado no se conforma con "si ya tiene datos, ni la toco", sino
        // que solo mete las filas que le FALTAN.
        public static readonly string[] TablasQueSeCompletan = { "Paises", "Provincias", "CodigosPostales" };

        /// <summary>
        /// The engine is set before any connection is created or SQL text is built; anoDelEjercicio
        /// feeds both the Ejercicios row and the default values.
        /// </summary>
        public Resultado Sembrar(EmpresaInfo empresa, int anoDelEjercicio)
        {
            AppConfig.EstablecerMotorEmpresaActiva(empresa.Motor);
            var resultado = new Resultado();

            // Validating first means an inconsistent built-in dataset leaves the database
            // untouched and the result carries only this one error.
            var problemasDelFuente = DatosInicialesEmpresa.Comprobar();
            if (problemasDelFuente.Count > 0)
            {
                resultado.Errores.Add("Los datos iniciales del programa no son coherentes, así que no se ha sembrado nada " +
                    "(esto es un fallo del programa, no de tu base de datos): " + string.Join(" / ", problemasDelFuente));
                return resultado;
            }

            using var cn = DbEngineHelper.CrearConexionEmpresa(empresa);
            cn.Open();
            // Names are compared case-insensitively, so a table named "paises" still matches
            // "Paises" in every later lookup.
            var tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);

            // Countries are keyed by CodPais alone, and CodHacienda receives the same code as
            // CodPais.
            CompletarTabla(cn, tablas, resultado, "Paises", new[] { "CodPais" }, () => DatosInicialesEmpresa.Paises
                .Select(p => new List<(string Columna, object? Valor)>
                {
                    ("CodPais", p.Codigo), ("Pais", p.Nombre), ("CodMoneda", p.CodMoneda),
                    ("CodHacienda", p.Codigo)
                }).ToList());

            // Every province is written under country "ES" and keyed by the pair, so the same
            // province code under another country does not count as present.
            CompletarTabla(cn, tablas, resultado, "Provincias", new[] { "CodPais", "CodProvincia" }, () => DatosInicialesEmpresa.Provincias
                .Select(p => new List<(string Columna, object? Valor)>
                {
                    ("CodPais", "ES"), ("CodProvincia", p.Codigo), ("Provincia", p.Nombre)
                }).ToList());

            // The single value m.Valor goes into both ValorCompra and ValorVenta.
            SembrarTabla(cn, tablas, resultado, "Monedas", () => DatosInicialesEmpresa.Monedas
                .Select(m => new List<(string Columna, object? Valor)>
                {
                    ("CodMoneda", m.Codigo), ("Moneda", m.Nombre), ("Decimales", m.Decimales),
                    ("Genero", m.Genero), ("ValorCompra", m.Valor), ("ValorVenta", m.Valor)
                }).ToList());

            SembrarTabla(cn, tablas, resultado, "ModoPago", () => DatosInicialesEmpresa.FormasDePago
                .Select(f => new List<(string Columna, object? Valor)>
                {
                    ("CodPago", f.Codigo), ("Descripcion", f.Descripcion)
                }).ToList());

            SembrarTabla(cn, tablas, resultado, "TipoPago", () => DatosInicialesEmpresa.TiposDePago
                .Select(t => new List<(string Columna, object? Valor)>
                {
                    ("CodPago", t.Codigo), ("Descripcion", t.Descripcion),
                    ("NumVencimientos", t.NumVencimientos), ("PrimerVencimiento", t.PrimerVencimiento),
                    ("Intervalo", t.Intervalo), ("CodFormaPago", t.CodFormaPago)
                }).ToList());

            SembrarTabla(cn, tablas, resultado, "Ivas", () => DatosInicialesEmpresa.Ivas
                .Select(i => new List<(string Columna, object? Valor)>
                {
                    ("CodIva", i.Codigo), ("Descripcion", i.Descripcion), ("Iva", i.Iva),
                    ("Recargo", i.Recargo), ("SubcuentaCompras", i.SubcuentaCompras),
                    ("SubcuentaVentas", i.SubcuentaVentas), ("IvaAutorrepercutido", i.IvaAutorrepercutido)
                }).ToList());

            SembrarTabla(cn, tablas, resultado, "TipoNIF", () => DatosInicialesEmpresa.TiposDeNif
                .Select(n => new List<(string Columna, object? Valor)>
                {
                    ("TipoNIF", n.Codigo), ("Descripcion", n.Descripcion)
                }).ToList());

            SembrarTabla(cn, tablas, resultado, "Cuentas08", () => DatosInicialesEmpresa.Cuentas
                .Select(c => new List<(string Columna, object? Valor)>
                {
                    ("CodCuenta", c.Codigo), ("Titulo", c.Titulo), ("DebeHaber", c.DebeHaber),
                    ("CuentaExplotacion", c.CuentaExplotacion)
                }).ToList());

            // The marker column name contains spaces and parentheses; if the table has no column
            // under exactly that name, InsertarFila drops it and the rest of the row is still
            // written.
            SembrarTabla(cn, tablas, resultado, "SubCuentas08", () => DatosInicialesEmpresa.Subcuentas
                .Select(s => new List<(string Columna, object? Valor)>
                {
                    ("CodCuenta", s.Codigo), ("Titulo", s.Titulo), ("DebeHaber", s.DebeHaber),
                    ("CuentaExplotacion", s.CuentaExplotacion),
                    ("(C)li (P)ro (B)an (R)epr (E)m", s.Marca)
                }).ToList());

            // Every warehouse gets the fixed country "ES".
            SembrarTabla(cn, tablas, resultado, "Almacenes", () => DatosInicialesEmpresa.Almacenes
                .Select(a => new List<(string Columna, object? Valor)>
                {
                    ("CodAlmacen", a.Codigo), ("Descripcion", a.Descripcion), ("CodPais", "ES")
                }).ToList());

            // The year is turned into a code, name and start and end dates; one row is written,
            // marked as not closed.
            var (codigo, nombre, inicio, fin) = DatosInicialesEmpresa.Ejercicio(anoDelEjercicio);
            SembrarTabla(cn, tablas, resultado, "Ejercicios", () => new List<List<(string Columna, object? Valor)>>
            {
                new()
                {
                    ("CodEjercicio", codigo), ("Ejercicio", nombre), ("FechaInicio", inicio),
                    ("FechaFin", fin), ("Cerrado", false)
                }
            });

            // The one section row comes from FilaDeLaSeccion.
            SembrarTabla(cn, tablas, resultado, "Secciones", () => new List<List<(string Columna, object? Valor)>> { FilaDeLaSeccion() });

            // One row per print form, all under SeccionPorDefecto, which is the same code the
            // Secciones row uses, with fixed flags and one copy each.
            SembrarTabla(cn, tablas, resultado, "Documentos", () => DatosInicialesEmpresa.Impresos
                .Select(i => new List<(string Columna, object? Valor)>
                {
                    ("Seccion", DatosInicialesEmpresa.SeccionPorDefecto), ("TipoDoc", i.TipoDoc),
                    ("Documento", i.Documento), ("Cabecera", true), ("Diseño", false), ("Agujas", false),
                    ("NumCopias", 1)
                }).ToList());

            // Configuracion and Defecto each get a single row: every key/value pair becomes one
            // column of that row, so keys that are not columns of the table are dropped by
            // InsertarFila.
            SembrarTabla(cn, tablas, resultado, "Configuracion", () => new List<List<(string Columna, object? Valor)>>
            {
                DatosInicialesEmpresa.ValoresDeConfiguracion()
                    .Select(v => (v.Key, v.Value))
                    .ToList()
            });

            SembrarTabla(cn, tablas, resultado, "Defecto", () => new List<List<(string Columna, object? Valor)>>
            {
                DatosInicialesEmpresa.ValoresPorDefecto(anoDelEjercicio).Select(v => (v.Key, v.Value)).ToList()
            });

            // Postal codes go last through their own method because their rows come from either a
            // file or the built-in set.
            SembrarCodigosPostales(cn, tablas, resultado);

            return resultado;
        }

        /// <summary>
        /// Builds the row for the default section, named "General" and not official, with each of
        /// the twelve document counters listed in the loop set to NumeradorInicial.
        /// </summary>
        private static List<(string Columna, object? Valor)> FilaDeLaSeccion()
        {
            var fila = new List<(string, object?)> { ("Seccion", DatosInicialesEmpresa.SeccionPorDefecto), ("NombreSeccion", "General"), ("Oficial", false) };
            foreach (var campo in new[] { "PresupuestoCliente", "PedidoCliente", "FacturaCliente", "AbonoCliente", "AlbaranCliente", "PresupuestoProveedor", "PedidoProveedor", "FacturaProveedor", "AbonoProveedor", "AlbaranProveedor", "Asiento", "OrdenFabricacion" })
            {
                fila.Add((campo, DatosInicialesEmpresa.NumeradorInicial));
            }
            return fila;
        }

        // Una tabla que ya tiene datos se da por terminada; una vacia se rellena.
        private static void SembrarTabla(
            DbConnection cn,
            HashSet<string> tablas,
            Resultado resultado,
            string tabla,
            Func<List<List<(string Columna, object? Valor)>>> filas)
        {
            // A missing table is reported in NoExisten rather than as an error.
            if (!tablas.Contains(tabla))
            {
                resultado.NoExisten.Add(tabla);
                return;
            }

            try
            {
                // A single existing row makes the whole table count as done, even if it holds only
                // part of the data.
                if (TieneAlgunaFila(cn, tabla))
                {
                    resultado.YaTenianDatos.Add(tabla);
                    return;
                }

                // Columns are read once per table, so the same filter applies to every row
                // inserted below.
                var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
                int escritas = 0;
                // The row factory runs only here, after the emptiness check, so no data is built
                // for tables that are skipped.
                foreach (var fila in filas())
                {
                    if (InsertarFila(cn, tabla, columnas, fila))
                    {
                        escritas++;
                    }
                }
                // The count is rows actually inserted; rows with no matching column are not
                // counted, so a table can be listed with "(0)".
                resultado.Sembradas.Add(tabla + " (" + escritas + ")");
            }
            catch (Exception ex)
            {
                // Rows inserted before the failing one are not removed by this method; the table
                // then appears only in Errores.
                resultado.Errores.Add(tabla + ": " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        // Como SembrarTabla, pero no se da la tabla por hecha cuando ya tiene datos: solo se mira
        // que filas FALTAN (por las columnas clave que existan en la tabla) y se meten solo esas.
        // Si la tabla no tiene ninguna de las columnas clave, no se escribe nada para no duplicar.
        // Las claves se comparan normalizadas: sin espacios a los lados, en mayusculas y sin
        // distinguir null de vacio.
        private static void CompletarTabla(
            DbConnection cn,
            HashSet<string> tablas,
            Resultado resultado,
            string tabla,
            string[] columnasClave,
            Func<List<List<(string Columna, object? Valor)>>> filas)
        {
            if (!tablas.Contains(tabla))
            {
                resultado.NoExisten.Add(tabla);
                return;
            }

            try
            {
                // Only the key columns the table really has are used; for example, a Provincias
                // table without CodPais is compared by CodProvincia alone.
                var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
                var clavesReales = columnasClave.Where(columnas.ContainsKey).ToList();
                if (clavesReales.Count == 0)
                {
                    resultado.Avisos.Add(tabla + ": esta base de datos no tiene ninguna de las columnas de clave (" + string.Join(", ", columnasClave) + "), así que no se puede saber qué filas le faltan y no se ha escrito nada (antes eso que duplicarlas).");
                    return;
                }

                // All existing keys are loaded in one query before any insert.
                var yaEstan = ClavesQueYaEstan(cn, tabla, clavesReales);
                int escritas = 0;
                foreach (var fila in filas())
                {
                    // The row's key is built the same way as the stored ones, so ("es", " 28 ")
                    // and a stored ("ES", "28") produce the same string.
                    var clave = ClaveDeLaFila(fila, clavesReales);
                    if (yaEstan.Contains(clave))
                    {
                        continue;
                    }
                    if (InsertarFila(cn, tabla, columnas, fila))
                    {
                        escritas++;
                        // Recording the key after a successful insert also skips repeated keys
                        // within the supplied list itself.
                        yaEstan.Add(clave);
                    }
                }

                // When nothing was missing the table lands in YaTenianDatos, the same list
                // SembrarTabla uses for non-empty tables.
                if (escritas > 0)
                {
                    resultado.Completadas.Add(tabla + " (+" + escritas + ")");
                }
                else
                {
                    resultado.YaTenianDatos.Add(tabla);
                }
            }
            catch (Exception ex)
            {
                // Rows inserted before the failing one are not removed here; the message comes
                // from DbEngineHelper.ExtraerDetalleError.
                resultado.Errores.Add(tabla + ": " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        /// <summary>
        /// Selects only the key columns of every row and builds the set of composite keys; an
        /// ordinal comparer is enough because Normalizar already upper-cases each part.
        /// </summary>
        private static HashSet<string> ClavesQueYaEstan(DbConnection cn, string tabla, List<string> clavesReales)
        {
            var presentes = new HashSet<string>(StringComparer.Ordinal);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT " + string.Join(", ", clavesReales.Select(DbEngineHelper.Comillas)) + " FROM " + DbEngineHelper.Comillas(tabla);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var partes = new List<string>();
                for (int i = 0; i < clavesReales.Count; i++)
                {
                    // A NULL column is normalized to "", the same as an empty or whitespace value,
                    // in the order of clavesReales.
                    partes.Add(Normalizar(reader.IsDBNull(i) ? null : reader.GetValue(i)));
                }
                presentes.Add(string.Join(SeparadorDeClave, partes));
            }
            return presentes;
        }

        /// <summary>
        /// For each real key column, takes the first tuple whose name matches case-insensitively; a
        /// column the row does not supply gives "", which matches a stored NULL.
        /// </summary>
        private static string ClaveDeLaFila(List<(string Columna, object? Valor)> fila, List<string> clavesReales) =>
            string.Join(SeparadorDeClave, clavesReales.Select(c =>
            {
                foreach (var (columna, valor) in fila)
                {
                    if (string.Equals(columna, c, StringComparison.OrdinalIgnoreCase))
                    {
                        return Normalizar(valor);
                    }
                }
                return "";
            }));

        /// <summary>
        /// Invariant culture makes numbers format the same on any machine, so a stored integer 28
        /// and a supplied string "28" both become "28"; trimming and upper-casing make "es " equal
        /// "ES".
        /// </summary>
        private static string Normalizar(object? valor) =>
            Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture)?.Trim().ToUpperInvariant() ?? "";

        // Unit Separator: no es imprimible, asi que no colisiona con lo que traiga una clave de verdad.
        private const string SeparadorDeClave = "\u001F";

        /// <summary>
        /// On Postgres a single row is fetched with LIMIT 1; other engines count every row.
        /// </summary>
        private static bool TieneAlgunaFila(DbConnection cn, string tabla)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = DbEngineHelper.EsPostgres
                ? "SELECT 1 FROM " + DbEngineHelper.Comillas(tabla) + " LIMIT 1"
                : "SELECT COUNT(*) FROM " + DbEngineHelper.Comillas(tabla);
            var valor = cmd.ExecuteScalar();
            // Sin filas, Postgres devuelve null y el resto de motores devuelve 0.
            if (valor == null || valor == DBNull.Value)
            {
                return false;
            }
            // For Postgres any non-null result means a row exists; for other engines the count
            // must be above zero.
            return DbEngineHelper.EsPostgres || Convert.ToInt64(valor,System.Globalization.CultureInfo.InvariantCulture) > 0;
        }


        /// <summary>
        /// Builds a parameterized INSERT from only the columns present in the table, in the row's
        /// order; returns false without touching the database when no column matches, and callers
        /// then do not count the row.
        /// </summary>
        private static bool InsertarFila(DbConnection cn, string tabla, Dictionary<string, int> columnas, List<(string Columna, object? Valor)> fila)
        {
            var nombres = new List<string>();
            var valores = new List<object?>();
            foreach (var (columna, valor) in fila)
            {
                // Membership uses the dictionary returned by ObtenerColumnasTabla, with whatever
                // comparer it was built with.
                if (!columnas.ContainsKey(columna))
                {
                    continue;
                }
                nombres.Add(DbEngineHelper.Comillas(columna));
                valores.Add(valor);
            }

            if (nombres.Count == 0)
            {
                return false;
            }

            // Placeholders and parameter names are both numbered from 1 in value order, so with
            // three columns the values bind to positions 1, 2 and 3 and the i-th value pairs with
            // parameter i+1.
            var parametros = string.Join(", ", Enumerable.Range(1, nombres.Count).Select(DbEngineHelper.Placeholder));
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(tabla)} ({string.Join(", ", nombres)}) VALUES ({parametros})";
            for (int i = 0; i < valores.Count; i++)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
            }
            cmd.ExecuteNonQuery();
            return true;
        }

        // Primero CodigosPostales.csv (junto al programa), si existe; sin fichero se usan los que trae
        // el programa de serie. En ambos casos se filtran por las provincias conocidas. Coincide por
        // (CodPais, CodPostal): solo se anaden las parejas que falten (no se machaca nada).
        private static void SembrarCodigosPostales(DbConnection cn, HashSet<string> tablas, Resultado resultado)
        {
            // This check comes before any file is read, so nothing is loaded when the table is
            // absent; CompletarTabla repeats the same check later.
            if (!tablas.Contains("CodigosPostales"))
            {
                resultado.NoExisten.Add("CodigosPostales");
                return;
            }

            try
            {
                // The allowed provinces are the codes of the built-in province list; the reader
                // receives them to filter the rows it returns.
                var provinciasPermitidas = DatosInicialesEmpresa.Provincias.Select(p => p.Codigo).ToList();
                List<SolvaDor.Shared.Datos.CodigoPostalLeido> leidos;
                // The file is looked for in the application's base directory, not the current
                // working directory.
                var rutaDelFichero = Path.Combine(AppContext.BaseDirectory, "CodigosPostales.csv");
                if (File.Exists(rutaDelFichero))
                {
                    // The file is read as UTF-8 lines; the reader's own warnings are added after
                    // the notice saying the file was used.
                    leidos = SolvaDor.Shared.Datos.LectorCodigosPostales.Leer(File.ReadAllLines(rutaDelFichero, System.Text.Encoding.UTF8), out var avisosDelFichero, provinciasPermitidas);
                    resultado.Avisos.Add($"Los códigos postales se han leído del fichero \"CodigosPostales.csv\" " +
                        $"que hay junto al programa ({leidos.Count} fila(s)), no de los que trae el programa de serie.");
                    resultado.Avisos.AddRange(avisosDelFichero);
                }
                else
                {
                    leidos = SolvaDor.Shared.Datos.LectorCodigosPostales.CodigosPostalesDeSerie(out var avisosDeSerie, provinciasPermitidas);
                    resultado.Avisos.AddRange(avisosDeSerie);
                }

                // An empty result is a warning, not an error, and the table is then not listed in
                // any of the table lists.
                if (leidos.Count == 0)
                {
                    resultado.Avisos.Add("Los códigos postales se quedan sin rellenar: no se ha podido leer ninguna fila. Se puede poner un " +
                        "fichero \"CodigosPostales.csv\" junto al programa y volver a pulsar \"Rellenar datos iniciales\".");
                    return;
                }

                // Keyed by (CodPais, CodPostal), so a code already present for a country is left
                // as it is even when its city or province differs.
                CompletarTabla(cn, tablas, resultado, "CodigosPostales", new[] { "CodPais", "CodPostal" }, () => leidos
                    .Select(fila => new List<(string Columna, object? Valor)>
                    {
                        ("CodPais", fila.CodPais), ("CodPostal", fila.CodPostal), ("Ciudad", fila.Ciudad), ("CodProvincia", fila.CodProvincia)
                    }).ToList());
            }
            catch (Exception ex)
            {
                // This catches failures while reading or parsing the rows; database errors during
                // the insert are caught inside CompletarTabla.
                resultado.Errores.Add("CodigosPostales: " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

    }
}
