/*
 * Fills the demo company's bank reconciliation with ready-made data and reports the outcome in a
 * Resultado instead of throwing. It first checks that the demo data is consistent, that the needed
 * tables exist, that the company carries the demo marker and that it has no bank movements yet. On
 * one connection it adds missing accounts and subaccounts with plain SQL and reads the pending
 * receipts. It then goes through the repository to save two bank accounts, missing rules and
 * aliases, import two statements with balances, and write a CSV statement for the user to import.
 * The same connection factory serves both stages.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Mete en la conciliación bancaria de la empresa de DEMOSTRACIÓN todo lo que
/// necesita para enseñarla sola: dos cuentas bancarias, sus reglas, un montón de
/// alias y dos extractos importados ya con movimientos pendientes.
/// No hace nada si la empresa ya tiene movimientos bancarios.
/// </summary>
public sealed class SembradoConciliacionDemostracionService
{
    /// <summary>Nombre con el que el extracto de prueba queda escrito en la carpeta de la empresa.</summary>
    public const string NombreDelFicheroDeExtracto = "Extracto_demostracion_para_importar.csv";

    /// <summary>
    /// Returns a Resultado: NoSeHaHecho is set when a precondition stops the seeding, and Errores
    /// when a step fails. Only a null empresa throws. The avisar callback, if given, receives the
    /// name of each step as it starts.
    /// </summary>
    public Resultado Sembrar(EmpresaInfo empresa, DateTime hoy, Action<string>? avisar = null)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        var resultado = new Resultado();
        // A factory rather than an open connection, so each stage opens and disposes its own, and
        // the repository gets the same factory.
        Func<DbConnection> conexion = () => DbEngineHelper.CrearConexionEmpresa(empresa);

        // Antes que nada, datos que no cuadran no se meten.
        List<string> fallos = DatosConciliacionDemostracion.Comprobar();
        // Stops before touching the database, so inconsistent demo data never leaves a half-seeded
        // company.
        if (fallos.Count > 0)
        {
            resultado.Errores.Add("los datos de la demostración no son coherentes (fallo del programa): "
                + string.Join(" / ", fallos));
            return resultado;
        }

        // 1) Las cuentas que hagan falta en el plan (subcuentas y cuentas que le faltan).
        List<ReciboPendienteDemo> pendientes;
        try
        {
            using DbConnection cn = conexion();
            cn.Open();
            HashSet<string> tablas = new(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);
            foreach (string necesaria in new[] { "MovimientosBancarios", "ReglasConciliacion", "AliasConciliacion", "CuentasBanc", "SubCuentas08", "Clientes" })
            {
                if (!tablas.Contains(necesaria))
                {
                    resultado.NoSeHaHecho = "no se ha metido porque esta base de datos no tiene la tabla " + necesaria + " (pasa «Actualizar»).";
                    return resultado;
                }
            }

            if (!EsLaDeDemostracion(cn))
            {
                resultado.NoSeHaHecho = "no se ha metido porque esta empresa no es la de demostración (ningún cliente lleva su marca).";
                return resultado;
            }

            // This check makes the seeding run at most once with success: after step 4 imports
            // movements, a second call stops here. A run that failed earlier can be repeated,
            // because steps 1 to 3 skip what already exists.
            if (Contar(cn, "MovimientosBancarios") > 0)
            {
                resultado.NoSeHaHecho = "no se ha metido porque esta empresa YA TIENE movimientos bancarios.";
                return resultado;
            }

            avisar?.Invoke("Subcuentas y cuentas de las reglas");
            // AnadirSiFalta takes the first field, CodCuenta, as the key for deciding whether a
            // row is already there.
            int cuentas = AnadirSiFalta(cn, "Cuentas08", DatosConciliacionDemostracion.Cuentas.Select(c => new List<(string, object?)>
            {
                ("CodCuenta", c.Codigo), ("Titulo", c.Titulo), ("DebeHaber", c.DebeHaber), ("CuentaExplotacion", c.CuentaExplotacion)
            }));
            int subcuentas = AnadirSiFalta(cn, "SubCuentas08", DatosConciliacionDemostracion.Subcuentas.Select(s => new List<(string, object?)>
            {
                ("CodCuenta", s.Codigo), ("Titulo", s.Titulo), ("DebeHaber", s.DebeHaber), ("CuentaExplotacion", s.CuentaExplotacion),
                ("(C)li (P)ro (B)an (R)epr (E)m", string.IsNullOrEmpty(s.Marca) ? null : s.Marca)
            }));
            if (subcuentas + cuentas > 0)
            {
                resultado.Hecho.Add(subcuentas + " subcuentas y " + cuentas + " cuentas nuevas");
            }

            // Reads customer receipts first and then supplier receipts on the same open
            // connection. The list is later fed to the generator of movements and aliases.
            pendientes = LeerPendientes(cn, esCliente: true).Concat(LeerPendientes(cn, esCliente: false)).ToList();
        }
        catch (Exception error)
        {
            // Any failure in step 1 ends the call with this single error. Nothing from the
            // repository steps has run yet.
            resultado.Errores.Add("preparando las cuentas: " + DbEngineHelper.ExtraerDetalleError(error));
            return resultado;
        }

        // From here on, an exception anywhere jumps to the outer catch, and whatever was already
        // recorded in Hecho stays in the summary.
        var repositorio = new AccessConciliacionBancariaRepository(conexion);

        // 2) Las dos cuentas bancarias propias.
        try
        {
            avisar?.Invoke("Cuentas bancarias propias");
            HashSet<string> cuentasQueHay = new(repositorio.ObtenerCuentasBanco().Select(c => c.CodCuentaBanco), StringComparer.OrdinalIgnoreCase);
            foreach ((string codigo, string descripcion, string iban) in new[]
            {
                ("5720000000", DatosConciliacionDemostracion.DescripcionCorriente, DatosConciliacionDemostracion.IbanCorriente),
                ("5720000002", DatosConciliacionDemostracion.DescripcionAhorro, DatosConciliacionDemostracion.IbanAhorro)
            })
            {
                // Both accounts use the same code as bank code and ledger account. esNueva is
                // false when the code already exists, so an existing account is saved as an update
                // rather than inserted again.
                repositorio.GuardarCuentaBanco(new CuentaBancoPropia
                {
                    CodCuentaBanco = codigo, CodCuenta = codigo, Descripcion = descripcion, Iban = iban, Activa = true
                }, esNueva: !cuentasQueHay.Contains(codigo));
            }
            // Added even when both accounts already existed, because both were saved anyway.
            resultado.Hecho.Add("2 cuentas bancarias propias (corriente y ahorro)");

            avisar?.Invoke("Reglas de conciliación");
            // Rules are matched by pattern, ignoring case. A demo rule whose pattern already
            // exists is skipped, even if the stored rule points to another account.
            HashSet<string> reglasQueHay = new(repositorio.ObtenerReglas().Select(r => r.PatronConcepto), StringComparer.OrdinalIgnoreCase);
            int reglasNuevas = 0;
            foreach (ReglaDemo regla in DatosConciliacionDemostracion.Reglas.Where(r => !reglasQueHay.Contains(r.Patron)))
            {
                repositorio.GuardarRegla(new ReglaConciliacion
                {
                    PatronConcepto = regla.Patron,
                    TipoMovimiento = regla.TipoMovimiento,
                    CodCuenta = regla.CodCuenta,
                    ConciliarAutomatico = regla.Automatica,
                    Activa = true
                });
                reglasNuevas++;
            }

            if (reglasNuevas > 0)
            {
                resultado.Hecho.Add(reglasNuevas + " reglas");
            }

            // 3) Los alias de clientes y proveedores, sacados de los recibos pendientes.
            (List<MovimientoDemo> movimientos, List<AliasDemo> alias) = DatosConciliacionDemostracion.Generar(hoy, pendientes);
            // With fewer than 9 customer receipts or fewer than 5 supplier receipts, seeding still
            // goes on. For example, 7 and 6 give the warning "7 de clientes, 6 de proveedores".
            if (pendientes.Count(p => p.EsCliente) < 9 || pendientes.Count(p => !p.EsCliente) < 5)
            {
                resultado.Avisos.Add( "Hay pocos recibos pendientes ("
                    + pendientes.Count(p => p.EsCliente) + " de clientes, "
                    + pendientes.Count(p => !p.EsCliente) + " de proveedores): "
                    + "algunos tipos de cobro y pago no salen.");
            }

            avisar?.Invoke("Alias de clientes y proveedores");
            // Same deduplication as for the rules: an alias whose pattern already exists, in any
            // case, is not saved again.
            HashSet<string> aliasQueHay = new(repositorio.ObtenerAlias().Select(a => a.PatronConcepto), StringComparer.OrdinalIgnoreCase);
            int aliasNuevos = 0;
            foreach (AliasDemo alias_Uno in alias.Where(a => !aliasQueHay.Contains(a.Patron)))
            {
                repositorio.GuardarAlias(new AliasConciliacion
                {
                    PatronConcepto = alias_Uno.Patron,
                    EsCliente = alias_Uno.EsCliente,
                    CodTercero = alias_Uno.CodTercero,
                    NombreTercero = alias_Uno.NombreTercero,
                    Activa = true
                });
                aliasNuevos++;
            }
            if (aliasNuevos > 0)
            {
                resultado.Hecho.Add(aliasNuevos + " alias");
            }

            // 4) Los dos extractos, con sus saldos.
            avisar?.Invoke("Dos extractos importados");
            // Balances are looked up by MovimientoDemo. A movement with no entry gets a null
            // Saldo.
            Dictionary<MovimientoDemo, decimal> saldos = DatosConciliacionDemostracion.Saldos(movimientos);
            // Both batches go into the current account 5720000000, in batch order. Movements with
            // any other Lote value are not imported here.
            foreach (int lote in new[] { 1, 2 })
            {
                List<MovimientoBancario> lineas = movimientos.Where(m => m.Lote == lote).Select(m => new MovimientoBancario
                {
                    CodCuentaBanco = "5720000000",
                    FechaMov = m.Fecha,
                    Concepto = m.Concepto,
                    Importe = m.Importe,
                    Saldo = saldos.TryGetValue(m, out decimal saldo) ? saldo : null,
                    Referencia = m.Referencia,
                    HashLinea = SolvaDor.Modules.Bancos.Services.ExtractoImportService.CalcularHash(
                        "5720000000", m.Fecha, m.Concepto, m.Importe, m.Referencia)
                }).ToList();
                var resultadoImportacion = repositorio.ImportarMovimientos("5720000000", lineas);
                // Only new lines are counted. Repeated lines are left out of the count and
                // reported as a warning.
                resultado.Movimientos += resultadoImportacion.Nuevos;
                if (resultadoImportacion.Duplicados.Count > 0)
                {
                    resultado.Avisos.Add("El extracto " + lote + " traía " + resultadoImportacion.Duplicados.Count + " líneas repetidas y se han descartado.");
                }
            }
            resultado.Hecho.Add(resultado.Movimientos + " movimientos en dos extractos importados, todos pendientes de conciliar");

            // 5) El extracto para probar la importación. Se deja en la carpeta de ficheros de la
            //    empresa y no se borra: el usuario lo importa desde «Importar extracto…» para probarlo.
            avisar?.Invoke("El extracto para probar la importación");
            try
            {
                // A blank company folder falls back to the system temp folder.
                string carpeta = string.IsNullOrWhiteSpace(empresa.PathFicheros) ? Path.GetTempPath() : empresa.PathFicheros;
                string ruta = Path.Combine(carpeta, NombreDelFicheroDeExtracto);
                // Writes with a UTF-8 byte order mark and overwrites any earlier file with the
                // same name.
                File.WriteAllText(ruta, DatosConciliacionDemostracion.Csv(movimientos), new UTF8Encoding(true));
                resultado.FicheroDeExtracto = ruta;
            }
            catch (Exception errorFichero)
            {
                // A file failure only adds a warning. FicheroDeExtracto stays null, so Resumen
                // says nothing about the file.
                resultado.Avisos.Add("No se ha podido dejar el extracto de prueba en la carpeta de la empresa: " + errorFichero.Message);
            }
        }
        catch (Exception error)
        {
            // Catches failures from steps 2 to 5. Steps completed before the failure are not
            // undone.
            resultado.Errores.Add(DbEngineHelper.ExtraerDetalleError(error));
        }

        return resultado;
    }

    /// <summary>
    /// Quotes a table or column name in the form the database engine expects. Every SQL text in
    /// this class goes through it.
    /// </summary>
    private static string C(string nombre) => DbEngineHelper.Comillas(nombre);

    private static int Contar(DbConnection cn, string tabla)
    {
        using DbCommand comando = cn.CreateCommand();
        comando.CommandText = "SELECT COUNT(*) FROM " + C(tabla);
        // A null scalar counts as 0. Convert.ToInt32 accepts whatever integer type the provider
        // returns for COUNT.
        return Convert.ToInt32(comando.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>Sólo la empresa de demostración lleva esta marca en las observaciones de sus clientes.</summary>
    private static bool EsLaDeDemostracion(DbConnection cn)
    {
        // A Clientes table without an Observaciones column can never carry the marker, so the
        // company is not treated as the demo one.
        if (!DbEngineHelper.ObtenerColumnasTabla(cn, "Clientes").ContainsKey("Observaciones"))
        {
            return false;
        }

        using DbCommand comando = cn.CreateCommand();
        // The marker must match the whole Observaciones value exactly. It is passed as a
        // parameter, not written into the SQL.
        comando.CommandText = "SELECT COUNT(*) FROM " + C("Clientes") + " WHERE " + C("Observaciones") + " = " + DbEngineHelper.Placeholder(1);
        DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(1), "DATOS DE DEMOSTRACIÓN generados por el programa. No son de ninguna empresa real.");
        return Convert.ToInt32(comando.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Los recibos de cliente o de proveedor que siguen pendientes, con su tercero y su referencia.</summary>
    private static List<ReciboPendienteDemo> LeerPendientes(DbConnection cn, bool esCliente)
    {
        // The flag picks the sales or the purchase tables and the matching code column for the
        // join.
        string tablaRecibos = esCliente ? "VenRecibos" : "ComRecibos";
        string tablaTerceros = esCliente ? "Clientes" : "Proveedores";
        string campoCodigo = esCliente ? "CodCliente" : "CodProveedor";
        HashSet<string> tablas = new(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);
        var resultado = new List<ReciboPendienteDemo>();
        // If either table is missing, an empty list comes back without an error. Sembrar then only
        // warns that there are few receipts.
        if (!tablas.Contains(tablaRecibos) || !tablas.Contains(tablaTerceros))
        {
            return resultado;
        }

        using DbCommand comando = cn.CreateCommand();
        comando.CommandText = "SELECT R." + C(campoCodigo) + ", T." + C("Nombre") + ", R." + C("NumFactura") + ", R." + C("NumRecibo") + ", R." + C("Importe") + ", R." + C("FechaVencimiento")
            + " FROM " + C(tablaRecibos) + " R INNER JOIN " + C(tablaTerceros) + " T ON R." + C(campoCodigo) + " = T." + C(campoCodigo)
            + " WHERE R." + C("Contabilizado") + " = " + DbEngineHelper.Placeholder(1);
        // Only receipts whose Contabilizado is false count as pending. The value goes in as a
        // boolean parameter.
        DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(1), false);
        using DbDataReader lector = comando.ExecuteReader();
        while (lector.Read())
        {
            // Null columns become empty text, 0 or today's date. That date is DateTime.Today, not
            // the hoy passed to Sembrar.
            string codigo = lector.IsDBNull(0) ? "" : lector.GetValue(0).ToString()!.Trim();
            string nombre = lector.IsDBNull(1) ? "" : lector.GetValue(1).ToString()!.Trim();
            string factura = lector.IsDBNull(2) ? "" : lector.GetValue(2).ToString()!.Trim();
            int numero = lector.IsDBNull(3) ? 0 : Convert.ToInt32(lector.GetValue(3), CultureInfo.InvariantCulture);
            // Amounts are rounded to cents, for example 120.456 becomes 120.46.
            decimal importe = lector.IsDBNull(4) ? 0 : Math.Round(Convert.ToDecimal(lector.GetValue(4), CultureInfo.InvariantCulture), 2);
            DateTime vence = lector.IsDBNull(5) ? DateTime.Today : Convert.ToDateTime(lector.GetValue(5), CultureInfo.InvariantCulture);
            // A receipt without a third-party code is dropped, because an alias could not point to
            // anyone.
            if (codigo.Length > 0)
            {
                resultado.Add(new ReciboPendienteDemo(esCliente, codigo, nombre, factura, numero, importe, vence));
            }
        }
        return resultado;
    }

    /// <summary>
    /// Añade las filas cuyo código (el primer campo) aún no está en la tabla, con sólo
    /// las columnas que la tabla tiene.
    /// </summary>
    private static int AnadirSiFalta(DbConnection cn, string tabla, IEnumerable<List<(string Campo, object? Valor)>> filas)
    {
        // Column names found in the table. They are used to leave out fields the table does not
        // have.
        Dictionary<string, int> columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
        HashSet<string> quehayYa = new(StringComparer.OrdinalIgnoreCase);
        // The block closes the reader before any INSERT runs on the same connection. Existing
        // codes are trimmed and compared ignoring case.
        using (DbCommand consulta = cn.CreateCommand())
        {
            consulta.CommandText = "SELECT " + C("CodCuenta") + " FROM " + C(tabla);
            using DbDataReader lector = consulta.ExecuteReader();
            while (lector.Read())
            {
                if (!lector.IsDBNull(0))
                {
                    quehayYa.Add(lector.GetValue(0).ToString()!.Trim());
                }
            }
        }

        int anadidas = 0;
        foreach (List<(string Campo, object? Valor)> fila in filas)
        {
            // The key is the first field's value as text, with null treated as an empty string.
            if (quehayYa.Contains(fila[0].Valor?.ToString() ?? ""))
            {
                continue;
            }
            // Fields for missing columns are dropped. For example, a Cuentas08 table without
            // CuentaExplotacion gets a three-column insert.
            List<(string Campo, object? Valor)> conocidas = fila.Where(c => columnas.ContainsKey(c.Campo)).ToList();
            using DbCommand insertar = cn.CreateCommand();
            insertar.CommandText = "INSERT INTO " + C(tabla) + " (" + string.Join(", ", conocidas.Select(c => C(c.Campo))) + ") VALUES ("
                + string.Join(", ", Enumerable.Range(1, conocidas.Count).Select(DbEngineHelper.Placeholder)) + ")";
            for (int i = 0; i < conocidas.Count; i++)
            {
                // A null value is sent as DBNull.Value.
                DbEngineHelper.AgregarParametro(insertar, DbEngineHelper.NombreParametro(i + 1), conocidas[i].Valor ?? DBNull.Value);
            }
            insertar.ExecuteNonQuery();
            anadidas++;
        }
        return anadidas;
    }

    /// <summary>Resumen de lo que se ha hecho o de por qué no se ha hecho nada.</summary>
    public sealed class Resultado
    {
        /// <summary>
        /// When set, a precondition stopped everything, and Resumen shows only this text.
        /// </summary>
        public string? NoSeHaHecho { get; set; }
        public List<string> Hecho { get; } = new();
        public List<string> Avisos { get; } = new();
        public List<string> Errores { get; } = new();
        public int Movimientos { get; set; }
        public string? FicheroDeExtracto { get; set; }

        /// <summary>
        /// Builds a single line: errors first, then what was done, then the test file, then the
        /// warnings, all joined with spaces. If there is none of these, it reports that nothing was
        /// added.
        /// </summary>
        public string Resumen()
        {
            if (NoSeHaHecho != null)
            {
                return "Conciliación bancaria: " + NoSeHaHecho;
            }

            var frases = new List<string>();
            if (Errores.Count > 0)
            {
                frases.Add("ATENCION, HAN QUEDADO COSAS SIN METER EN LA CONCILIACION: " + string.Join(" / ", Errores));
            }
            if (Hecho.Count > 0)
            {
                frases.Add("Conciliación bancaria: " + string.Join(", ", Hecho) + ".");
            }
            if (FicheroDeExtracto != null)
            {
                frases.Add("Para probar «Importar extracto…» hay un extracto nuevo en " + FicheroDeExtracto + " (dos de sus líneas ya están importadas: tiene que descartarlas).");
            }
            frases.AddRange(Avisos);
            return frases.Count == 0 ? "Conciliación bancaria: no se ha metido nada." : string.Join(" ", frases);
        }
    }
}
