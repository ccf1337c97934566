/*
 * Loads four years of demonstration documents into an empty company database by writing rows
 * straight into its tables: quotes and orders, delivery notes, sales and purchase invoices,
 * VERI*FACTU records, the receivables and payables portfolio, journal entries, stock, and the
 * section counters. Sembrar is the only public entry point. It checks that none of the document
 * tables has rows, that the company is not in Production and that it has clients. It then builds
 * all documents and accounting in memory and validates them before any insert. After that it calls
 * one writer per table group in a fixed order. Every writer reports into one shared Resultado and
 * inserts through InsertarFila, which drops the columns a table lacks.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// MONTA los <i>documentos</i> de demostración en una empresa: presupuestos, pedidos, albaranes y
/// facturas de 4 años <i>hacia atrás</i> (de "hace 4 años" a hoy), cada factura con su <b>registro
/// oficial de VERI*FACTU</b>, su <b>cobro/pago</b> y su <b>asiento</b>.
/// <para><b>Se mete EN BLOQUE</b>, directo a las tablas: NO pasa por las pantallas.</para>
/// <para>Los registros oficiales se escriben en estado <b>"Demostración"</b>: no se envían a la AEAT.</para>
/// </summary>
public sealed class SembradoDocumentosDemostracionService
{
    /// <summary>
    /// Collects what happened in one run. Each writer appends here instead of throwing, so a
    /// failure in one table is recorded and the later steps in Sembrar still run.
    /// </summary>
    public sealed class Resultado
    {
        /// <summary>
        /// One entry per table written, formatted as "Table (n)" with n the number of rows actually
        /// inserted; Resumen relies on that exact "(0)" suffix to spot empty tables.
        /// </summary>
        public List<string> Sembradas { get; } = new();
        /// <summary>
        /// Names of tables the writers looked for and did not find in this database; a missing
        /// table is skipped, never treated as an error.
        /// </summary>
        public List<string> NoExisten { get; } = new();
        /// <summary>
        /// Informational messages shown after the main summary, such as the VERI*FACTU notice or
        /// the outcome of raising the section counters.
        /// </summary>
        public List<string> Avisos { get; } = new();
        /// <summary>
        /// Failures that stopped a table or a whole step; any entry here makes ConError true.
        /// </summary>
        public List<string> Errores { get; } = new();

        /// <summary>Tablas que YA TENÍAN documentos: si una sola está ocupada, no se mete nada (ver <see cref="Sembrar"/>).</summary>
        public List<string> OcupadasQueHanImpedidoSembrar { get; } = new();

        public bool ConError => Errores.Count > 0;
        /// <summary>
        /// True as soon as the emptiness guard found one occupied table, which is the only case
        /// where Sembrar stops before preparing anything and without an error.
        /// </summary>
        public bool NoSeHaHechoNada => OcupadasQueHanImpedidoSembrar.Count > 0;

        /// <summary>
        /// Builds the single message for the user. An occupied company gets its own message listing
        /// the blocking tables. Otherwise errors come first, then written tables, missing tables
        /// and notices. A "(0)" warning is inserted at the very front; for example, Sembradas
        /// ["VenPrev (12)", "VenPrevLin (0)"] produces a leading warning naming VenPrevLin.
        /// </summary>
        public string Resumen()
        {
            if (NoSeHaHechoNada)
            {
                return "NO se han metido los documentos de demostración, porque esta empresa YA TIENE DOCUMENTOS: "
                     + string.Join(", ", OcupadasQueHanImpedidoSembrar)
                     + ".";
            }

            var partes = new List<string>();
            if (ConError) partes.Add("HAN QUEDADO COSAS SIN METER: " + string.Join(" / ", Errores));
            if (Sembradas.Count > 0) partes.Add("Documentos: " + string.Join(", ", Sembradas) + ".");
            if (NoExisten.Count > 0) partes.Add("No existen en esta base de datos: " + string.Join(", ", NoExisten) + ".");
            if (Avisos.Count > 0) partes.AddRange(Avisos);
            if (partes.Count == 0) return "No se ha metido ningún documento.";

            // "(0)" sueltos = tabla que SÍ existe pero de la que no se ha metido ninguna fila.
            var vacias = Sembradas.Where(x => x.EndsWith("(0)", StringComparison.Ordinal)).ToList();
            // Insert(0, …) puts the zero-row warning ahead of even the error list, and Replace
            // strips " (0)" so only the bare table names are shown.
            if (vacias.Count > 0)
                partes.Insert(0, "⚠ ATENCIÓN: estas tablas se han quedado con CERO filas: "
                             + string.Join(", ", vacias.Select(x => x.Replace(" (0)", ""))) + ".");
            return string.Join(" ", partes);
        }
    }

    /// <summary>
    /// The sixteen tables the emptiness guard checks. Clientes, Secciones and Configuracion are
    /// read later but are not in this list, so rows in them do not block the load.
    /// </summary>
    public static readonly string[] TablasDeDocumentos =
    {
        "VenPrev", "VenPrevLin", "VenAlba", "VenAlbaLin", "VenFacturas",
        "ComPrev", "ComPrevLin", "ComAlba", "ComAlbaLin", "ComFacturas",
        "RegistrosOficiales", "VenRecibos", "ComRecibos", "Asientos", "Apuntes", "Stocks"
    };

    /// <summary>Los numeradores de la sección que se suben, para no chocar con los documentos de 4 años.</summary>
    public static readonly string[] NumeradoresQueSeSuben =
    {
        "PresupuestoCliente", "PedidoCliente", "AlbaranCliente", "FacturaCliente",
        "PresupuestoProveedor", "PedidoProveedor", "AlbaranProveedor", "FacturaProveedor",
        "Asiento"
    };

    /// <summary>Los pasos del empujón, en el MISMO orden en el que se escriben.</summary>
    public static readonly string[] PasosDelSembrado =
    {
        "Comprobando que la empresa está vacía",
        "Preparando los documentos de 4 años",
        "Presupuestos y pedidos de cliente",
        "Albaranes de cliente",
        "Facturas de cliente",
        "Presupuestos y pedidos a proveedor",
        "Albaranes de proveedor",
        "Facturas de proveedor",
        "Registros oficiales de VERI*FACTU",
        "Cartera de cobros y pagos",
        "Asientos y apuntes de contabilidad",
        "Existencias de almacén"
    };

    /// <summary>
    /// Mete los documentos de 4 años hacia atrás. <b>NINGUNA tabla puede tener filas</b>: o esta
    /// empresa es la de pruebas, vacía de punta a punta, o no se mete nada.
    /// </summary>
    public Resultado Sembrar(EmpresaInfo empresa, DateTime hoy, Action<string>? avisar = null)
    {
        // Sets the engine of the target company before the connection is opened and before any
        // statement is built from it.
        AppConfig.EstablecerMotorEmpresaActiva(empresa.Motor);
        var r = new Resultado();
        // The step names passed to Empieza below are the same strings as PasosDelSembrado and are
        // used in the same order.
        var progreso = new ProgresoDeSembrado(PasosDelSembrado, avisar);

        using DbConnection cn = DbEngineHelper.CrearConexionEmpresa(empresa);
        cn.Open();
        // Table names are compared ignoring case, so every later Contains check tolerates a
        // database whose table names differ only in case.
        var tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);

        progreso.Empieza("Comprobando que la empresa está vacía");

        // Guardián tabla a tabla: no se comprueba si ciertos documentos están metidos, sino si LA TABLA
        // ESTÁ VACÍA. Si tiene una sola fila, esta empresa NO es para meter nada y se dice cuál.
        foreach (var tabla in TablasDeDocumentos)
        {
            // A missing table does not block anything: it is only listed in NoExisten, and the
            // matching writer will skip it again later.
            if (!tablas.Contains(tabla))
            {
                r.NoExisten.Add(tabla);
                continue;
            }
            try
            {
                // Every table is checked even after an occupied one is found, so the final message
                // lists all the tables that block the load, not just the first.
                if (CuantasFilas(cn, tabla) > 0) r.OcupadasQueHanImpedidoSembrar.Add(tabla);
            }
            catch (Exception ex)
            {
                r.Errores.Add($"No se ha podido comprobar si {tabla} está vacía, así que no se ha metido nada: {DbEngineHelper.ExtraerDetalleError(ex)}");
            }
        }
        // Stops before touching any row if a table is occupied or a count failed. When the count
        // cannot be trusted, nothing is written.
        if (r.NoSeHaHechoNada || r.ConError) return r;

        // Si la empresa factura en PRODUCCIÓN se PLANTA: meter registros de mentira en el libro de una
        // empresa REAL es justo lo que este guardián existe para evitar.
        try
        {
            // Reads the official-register settings through this same open connection. Any failure
            // to read them also stops the load, so a company whose environment is unknown is
            // treated like one in Production.
            if (RegistroOficialRepository.LeerEnConexion(cn).Entorno == EntornoAeat.Produccion)
            {
                r.Errores.Add("Esta empresa factura en PRODUCCIÓN (de verdad, contra la AEAT), así que no se le meten documentos de demostración: serían facturas inventadas en sus libros, con números de su serie. La demostración es para una empresa de prueba, en el entorno de Pruebas.");
                return r;
            }
        }
        catch (Exception ex)
        {
            r.Errores.Add($"No se ha podido comprobar si esta empresa factura en Producción, así que no se ha metido nada: {DbEngineHelper.ExtraerDetalleError(ex)}");
            return r;
        }
        // Clients are required because the generated documents point at client codes. The table
        // being absent and having zero rows give the same notice.
        if (!tablas.Contains("Clientes") || CuantasFilas(cn, "Clientes") == 0)
        {
            r.Avisos.Add("Esta empresa no tiene clientes, así que no se han metido documentos. Mete primero los datos de demostración (los terceros y el catálogo).");
            return r;
        }

        progreso.Empieza("Preparando los documentos de 4 años");

        // Todo se prepara ANTES de escribir ninguna fila, en memoria: si algo no cuadra, no se ha hecho nada.
        string nif = LeerNifDeLaEmpresa(cn, tablas);
        // Generation depends on today's year and date, so the four-year span is always anchored to
        // the day of the run. Comprobar returns a list of inconsistencies, and only the first five
        // are shown to keep the message readable.
        var datos = DocumentosDemostracionEmpresa.Generar(hoy.Year, hoy.Date, nif);
        var incoherencia = DocumentosDemostracionEmpresa.Comprobar(datos);
        if (incoherencia.Count > 0)
        {
            r.Errores.Add("Los documentos de demostración que genera el programa no son coherentes, así que no se ha metido ninguno (esto es un fallo del programa): "
                          + string.Join(" / ", incoherencia.Take(5)));
            return r;
        }
        // La contabilidad también se prepara y se comprueba antes de escribir ninguna fila.
        var conta = ContabilidadDemostracionEmpresa.Generar(datos, hoy.Date);
        // The accounting is derived from the same generated documents, so its journal-entry and
        // receipt numbers match the invoices written later.
        var descuadre = ContabilidadDemostracionEmpresa.Comprobar(datos, conta, hoy.Date);
        if (descuadre.Count > 0)
        {
            r.Errores.Add("La contabilidad de demostración que genera el programa no cuadra, así que no se ha metido nada (esto es un fallo del programa): "
                          + string.Join(" / ", descuadre.Take(5)));
            return r;
        }

        progreso.Empieza("Presupuestos y pedidos de cliente");
        EscribirPrev(cn, tablas, r, datos, compra: false);
        // After each step the whole cumulative summary is sent as progress detail, not only the
        // rows of that step.
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Albaranes de cliente");
        EscribirAlba(cn, tablas, r, datos, compra: false);
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Facturas de cliente");
        EscribirFacturasVenta(cn, tablas, r, datos, conta, nif);
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Presupuestos y pedidos a proveedor");
        EscribirPrev(cn, tablas, r, datos, compra: true);
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Albaranes de proveedor");
        EscribirAlba(cn, tablas, r, datos, compra: true);
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Facturas de proveedor");
        EscribirFacturasCompra(cn, tablas, r, datos, conta);
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Registros oficiales de VERI*FACTU");
        EscribirRegistros(cn, tablas, r, datos, nif);
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Cartera de cobros y pagos");
        EscribirRecibos(cn, tablas, r, conta);
        progreso.Detalle(r.Resumen());

        // AL FINAL: las facturas, el VERI*FACTU y los recibos ya están escritos.
        progreso.Empieza("Asientos y apuntes de contabilidad");
        EscribirContabilidad(cn, tablas, r, conta);
        // Runs after the journal entries because the Asiento counter comes from
        // conta.SiguienteAsiento.
        SubirNumeradores(cn, tablas, r, datos, conta);
        progreso.Detalle(r.Resumen());

        progreso.Empieza("Existencias de almacén");
        // Stock runs last. EscribirStocks validates against the delivery notes itself, so a
        // mismatch there adds an error after everything else has already been written.
        EscribirStocks(cn, tablas, r, datos);
        progreso.Detalle(r.Resumen());

        return r;
    }

    // Existencias: se calculan a partir de los documentos, en el almacén 01.
    private static void EscribirStocks(DbConnection cn, HashSet<string> tablas, Resultado r, DocumentosDemostracionEmpresa.Resultado datos)
    {
        // Stock is computed in memory from every generated document for warehouse "01", the same
        // warehouse code the header and line writers put on every document.
        var stock = StocksDemostracionEmpresa.Generar(datos.Documentos, "01");
        var descuadreStocks = StocksDemostracionEmpresa.Comprobar(datos.Documentos, stock, "01");
        // Validation runs before checking whether the Stocks table exists, so a generator mismatch
        // is reported as an error even on a database without that table.
        if (descuadreStocks.Count > 0)
        {
            r.Errores.Add("Las existencias que genera el programa no cuadran con los albaranes, así que no se ha metido ninguna (esto es un fallo del programa): "
                          + string.Join(" / ", descuadreStocks.Take(5)));
            return;
        }
        if (!tablas.Contains("Stocks")) { r.NoExisten.Add("Stocks"); return; }
        try
        {
            // Columns are read once per table and reused for every row; InsertarFila uses them to
            // drop fields the table does not have.
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "Stocks");
            int n = 0;
            foreach (var s in stock)
            {
                var fila = new List<(string, object?)>
                {
                    ("CodAlmacen", s.CodAlmacen),
                    ("CodArticulo", s.CodArticulo),
                    ("StockActual", s.StockActual),
                    ("PrevisionCompras", s.PrevisionCompras),
                    ("PrevisionVentas", s.PrevisionVentas),
                    ("StockMaximo", s.StockMaximo),
                    ("StockMinimo", s.StockMinimo),
                    ("Localizacion", s.Localizacion),
                };
                if (InsertarFila(cn, "Stocks", columnas, fila)) n++;
            }
            // n counts only rows where at least one column matched, so a table with none of these
            // columns reports "(0)" and is flagged by Resumen.
            r.Sembradas.Add($"{"Stocks"} ({n})");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"Stocks: {DbEngineHelper.ExtraerDetalleError(ex)}");
        }
    }

    // ----- PRESUPUESTOS y PEDIDOS -----

    private static void EscribirPrev(DbConnection cn, HashSet<string> tablas, Resultado r,
        DocumentosDemostracionEmpresa.Resultado datos, bool compra)
    {
        // Quotes and orders share one header table and one line table per side. The Pedido flag
        // separates them, and for orders NumPresupuesto carries the number of the source quote.
        string tabla = compra ? "ComPrev" : "VenPrev";
        string tablaLin = compra ? "ComPrevLin" : "VenPrevLin";
        string campoTercero = compra ? "CodProveedor" : "CodCliente";
        // Both types go into the same list, so headers and lines for quotes and orders are written
        // in one pass through Escribir.
        var docs = datos.Documentos.Where(d => d.EsCompra == compra
                                               && (d.Tipo == TipoDocDemostracion.Presupuesto
                                                || d.Tipo == TipoDocDemostracion.Pedido)).ToList();

        // Both NombreCliente and NombreProveedor are supplied. The sales table keeps the first and
        // the purchase table keeps the second, because InsertarFila discards whichever column is
        // absent.
        Escribir(cn, tablas, r, tabla, tablaLin, docs,
            d => new List<(string, object?)>
            {
                (campoTercero, d.CodTercero),
                ("Numero", d.Numero),
                ("Fecha", d.Fecha),
                ("Seccion", d.Seccion),
                ("CodAlmacen", "01"),
                ("CodRepresentante", d.CodRepresentante),
                ("NombreCliente", d.NombreTercero),    // NOT NULL
                ("NombreProveedor", d.NombreTercero),  // NOT NULL
                ("CodFormaPago", d.CodFormaPago),
                ("CodTipoPago", d.CodTipoPago),
                ("CodMoneda", "EUR"),
                ("CodDireccion", "001"),
                ("Emitido", true),
                ("Pedido", d.EsPedido),
                ("Servido", d.Servido),
                ("NumPresupuesto", d.NumeroOrigen),
                ("FechaEntrega", (object?)d.FechaEntrega ?? DBNull.Value),
            }.Concat(TotalesDeLaCabecera(d)).ToList(),
            d => d.Numero,
            campoTercero);
    }

    /// <summary>Los totales de la cabecera: el total, los tramos de IVA, la retención y los descuentos.</summary>
    private static List<(string, object?)> TotalesDeLaCabecera(DocumentoDemostracion d)
    {
        // Shared by quotes, orders and delivery notes; the total goes in the Total column and zero
        // amounts become NULL through ImporteONulo.
        var fila = new List<(string, object?)> { ("Total", d.TotalBruto) };
        AnadirTramos(fila, d);
        fila.Add(("TIRPF", ImporteONulo(d.Irpf)));
        fila.Add(("TDesCo", ImporteONulo(d.DescuentoComercial)));
        fila.Add(("TDesPP", ImporteONulo(d.DescuentoPP)));
        // The IRPF percentage is always written as NULL in these headers, while the withheld
        // amount goes in TIRPF.
        fila.Add(("PorcentajeIRPF", DBNull.Value));
        return fila;
    }

    /// <summary>Un importe a cero se escribe como nulo.</summary>
    private static object ImporteONulo(decimal valor) => valor != 0m ? valor : DBNull.Value;

    // ----- ALBARANES -----

    private static void EscribirAlba(DbConnection cn, HashSet<string> tablas, Resultado r,
        DocumentosDemostracionEmpresa.Resultado datos, bool compra)
    {
        string tabla = compra ? "ComAlba" : "VenAlba";
        string tablaLin = compra ? "ComAlbaLin" : "VenAlbaLin";
        string campoTercero = compra ? "CodProveedor" : "CodCliente";
        // Delivery notes use the document's own De filter, and their lines are keyed by NumAlbaran
        // instead of the default Numero.
        var docs = datos.De(TipoDocDemostracion.Albaran, compra).ToList();

        Escribir(cn, tablas, r, tabla, tablaLin, docs,
            d =>
            {
                // The invoice number is written as text, and only when the note is invoiced and
                // has a positive number. For example, an invoiced note with NumFactura 57 stores
                // "57", and an uninvoiced one stores NULL.
                var fila = new List<(string, object?)>
                {
                    (campoTercero, d.CodTercero),
                    ("NumAlbaran", d.Numero),
                    ("FechaAlbaran", d.Fecha),
                    ("Seccion", d.Seccion),
                    ("CodAlmacen", "01"),
                    ("CodRepresentante", d.CodRepresentante),
                    ("NumPedido", d.NumeroOrigen),
                    ("NombreCliente", d.NombreTercero),
                    ("NombreProveedor", d.NombreTercero),
                    ("CodFormaPago", d.CodFormaPago),
                    ("CodTipoPago", d.CodTipoPago),
                    ("CodMoneda", "EUR"),
                    ("CodDireccion", "001"),
                    ("Emitido", true),
                    ("Facturado", d.Facturado),
                    ("NumFactura", d.Facturado && d.NumFactura > 0
                        ? (object)d.NumFactura.ToString(CultureInfo.InvariantCulture)
                        : DBNull.Value),
                    ("FechaFactura", (object?)d.FechaFactura ?? DBNull.Value),
                };
                // The header totals are appended after the delivery-note fields, so both lists end
                // up in one INSERT.
                return fila.Concat(TotalesDeLaCabecera(d)).ToList();
            },
            d => d.Numero,
            campoTercero,
            campoNumeroLinea: "NumAlbaran");
    }

    // ----- FACTURAS -----

    private static void EscribirFacturasVenta(DbConnection cn, HashSet<string> tablas, Resultado r,
        DocumentosDemostracionEmpresa.Resultado datos, ContabilidadDemostracionEmpresa.Resultado conta, string nif)
    {
        // Unlike quotes and notes, invoices have no line table here; only the header row is
        // written.
        if (!tablas.Contains("VenFacturas"))
        {
            r.NoExisten.Add("VenFacturas");
            return;
        }

        // The client master list of the demo data supplies the fiscal name and NIF. The lookup
        // ignores case to match the case-insensitive handling of table names.
        var clientes = DatosDemostracionEmpresa.Clientes.ToDictionary(c => c.Codigo, StringComparer.OrdinalIgnoreCase);

        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "VenFacturas");
            int n = 0;
            foreach (var f in datos.De(TipoDocDemostracion.Factura, compra: false))
            {
                // A code missing from the master list leaves cli null. NombreFiscal then falls
                // back to the document's name and NIF is written as an empty string.
                clientes.TryGetValue(f.CodTercero, out var cli);

                // Contabilizada, Asiento and FechaAsiento all come from the same map keyed by
                // invoice number. An invoice without an entry is written as not posted, with
                // Asiento 0 and a NULL FechaAsiento.
                var fila = new List<(string, object?)>
                {
                    ("CodCliente", f.CodTercero),
                    ("NumFactura", f.Numero),
                    ("Seccion", f.Seccion),
                    ("FechaFactura", f.Fecha),
                    ("NombreFiscal", cli?.NombreFiscal ?? f.NombreTercero),
                    ("NIF", cli?.Nif ?? ""),
                    ("CodMoneda", "EUR"),
                    ("CodFormaPago", f.CodFormaPago),
                    ("CodTipoPago", f.CodTipoPago),
                    ("CodRepresentante", f.CodRepresentante),
                    ("TComision", f.Comision),
                    ("Pais", "ESPAÑA"),
                    ("Total", f.Total),
                    ("TipoFactura", "N"),
                    ("NumSerieFactura", f.NumSerieFactura),
                    // El QR de su registro (de pruebas, como los registros de demostración).
                    ("UrlQrVerifactu", VerifactuQr.ConstruirUrl(nif, f.NumSerieFactura, f.Fecha, f.Total, true, EntornoVerifactu.Pruebas)),
                    // CONTABILIZADA: solo las que traen asiento.
                    ("Contabilizada", conta.AsientoDeLaFacturaDeVenta.ContainsKey(f.Numero)),
                    ("Asiento", conta.AsientoDeLaFacturaDeVenta.TryGetValue(f.Numero, out var ae) ? ae.Item1 : 0),
                    ("FechaAsiento", conta.AsientoDeLaFacturaDeVenta.TryGetValue(f.Numero, out var fa) ? (object)fa.Item2 : DBNull.Value),
                    ("Simplificada", false),
                    ("Rectificativa", false),
                    ("IntraComunitario", false),
                    ("ExtraComunitario", false),
                    ("SujetoPasivo", false),
                    ("TerritorioSinIva", false),
                };
                // Invoices use the three VAT bands plus their own discount block. Unlike the other
                // headers, DescuentosYRetencionDeLaFactura writes zero amounts as 0 and not as
                // NULL.
                AnadirTramos(fila, f);
                fila.AddRange(DescuentosYRetencionDeLaFactura(f));
                if (InsertarFila(cn, "VenFacturas", columnas, fila)) n++;
            }
            r.Sembradas.Add($"{"VenFacturas"} ({n})");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"VenFacturas: {DbEngineHelper.ExtraerDetalleError(ex)}");
        }
    }

    private static void EscribirFacturasCompra(DbConnection cn, HashSet<string> tablas, Resultado r,
        DocumentosDemostracionEmpresa.Resultado datos, ContabilidadDemostracionEmpresa.Resultado conta)
    {
        if (!tablas.Contains("ComFacturas"))
        {
            r.NoExisten.Add("ComFacturas");
            return;
        }

        // Same lookup as for clients. The purchase NumFactura and NOrden come from the helper
        // functions, but the accounting map is still keyed by f.Numero.
        var proveedores = DatosDemostracionEmpresa.Proveedores.ToDictionary(c => c.Codigo, StringComparer.OrdinalIgnoreCase);
        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "ComFacturas");
            int n = 0;
            foreach (var f in datos.De(TipoDocDemostracion.Factura, compra: true))
            {
                proveedores.TryGetValue(f.CodTercero, out var prov);
                // Purchase invoices carry no VERI*FACTU fields or QR; only sales invoices receive
                // official records.
                var fila = new List<(string, object?)>
                {
                    ("CodProveedor", f.CodTercero),
                    ("NombreFiscal", prov?.NombreFiscal ?? f.NombreTercero),
                    ("NIF", prov?.Nif ?? ""),
                    ("NumFactura", DocumentosDemostracionEmpresa.ReferenciaDeFacturaDeCompra(f)),
                    ("NOrden", DocumentosDemostracionEmpresa.NumeroDeLaFacturaEnSusRecibos(f)),
                    ("Seccion", f.Seccion),
                    ("FechaFactura", f.Fecha),
                    ("CodMoneda", "EUR"),
                    ("CodFormaPago", f.CodFormaPago),
                    ("CodTipoPago", f.CodTipoPago),
                    ("Total", f.Total),
                    ("Contabilizada", conta.AsientoDeLaFacturaDeCompra.ContainsKey(f.Numero)),
                    ("Asiento", conta.AsientoDeLaFacturaDeCompra.TryGetValue(f.Numero, out var ac) ? ac.Item1 : 0),
                    ("FechaAsiento", conta.AsientoDeLaFacturaDeCompra.TryGetValue(f.Numero, out var fac) ? (object)fac.Item2 : DBNull.Value),
                };
                AnadirTramos(fila, f);
                fila.AddRange(DescuentosYRetencionDeLaFactura(f));
                if (InsertarFila(cn, "ComFacturas", columnas, fila)) n++;
            }
            r.Sembradas.Add($"{"ComFacturas"} ({n})");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"ComFacturas: {DbEngineHelper.ExtraerDetalleError(ex)}");
        }
    }

    /// <summary>Los tres tramos de IVA de un documento: la base, el tipo y la cuota de cada uno.</summary>
    private static void AnadirTramos(List<(string, object?)> fila, DocumentoDemostracion d)
    {
        // Always emits the five columns of bands 1 to 3, even if the document has fewer. For
        // example, a document with two bands fills bands 1 and 2 and writes NULL for all five
        // columns of band 3, because every zero becomes NULL.
        for (int i = 1; i <= 3; i++)
        {
            // Guarding by Count avoids an index error when the document has fewer than three
            // bands.
            var tr = d.Tramos.Count >= i ? d.Tramos[i - 1] : null;
            string s = i.ToString(CultureInfo.InvariantCulture);
            fila.Add(("BaseImponible" + s, ImporteONulo(tr?.Base ?? 0m)));
            fila.Add(("Iva" + s, ImporteONulo(tr?.Porcentaje ?? 0m)));
            fila.Add(("TIva" + s, ImporteONulo(tr?.Cuota ?? 0m)));
            fila.Add(("RE" + s, ImporteONulo(tr?.PorcentajeRecargo ?? 0m)));
            fila.Add(("TRE" + s, ImporteONulo(tr?.CuotaRecargo ?? 0m)));
        }
    }

    /// <summary>Los descuentos y la retención de la factura, con su bruto.</summary>
    private static IEnumerable<(string, object?)> DescuentosYRetencionDeLaFactura(DocumentoDemostracion f) => new (string, object?)[]
    {
        ("Bruto",          f.Bruto),
        ("Descuento1",     0m),
        ("Descuento2",     0m),
        ("Descuento3",     0m),
        ("TDesCo",         f.DescuentoComercial),
        ("DescuentoPP",    0m),
        ("TDesPP",         f.DescuentoPP),
        ("IRPF",           0m),
        ("PorcentajeIRPF", 0m),
        ("TIRPF",          f.Irpf),
        ("TotalIRPF",      f.Irpf),
    };

    // ----- VERI*FACTU -----

    private static void EscribirRegistros(DbConnection cn, HashSet<string> tablas, Resultado r,
        DocumentosDemostracionEmpresa.Resultado datos, string nif)
    {
        if (!tablas.Contains("RegistrosOficiales"))
        {
            r.NoExisten.Add("RegistrosOficiales");
            return;
        }

        try
        {
            // Records are written in the order datos.Registros gives them. Huella, HuellaAnterior
            // and the previous-record fields are copied exactly as generated, so this table
            // receives the chain as it was built in memory.
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "RegistrosOficiales");
            int n = 0;
            foreach (var reg in datos.Registros)
            {
                // Entorno is fixed to "Pruebas" and NifEmisor is the NIF read at the start, which
                // matches the test environment used for the invoice QR codes.
                var fila = new List<(string, object?)>
                {
                    ("Orden", reg.Orden),
                    ("Entorno", "Pruebas"),
                    ("NifEmisor", nif),
                    ("TipoRegistro", "Alta"),
                    ("NumSerieFactura", reg.NumSerieFactura),
                    ("FechaExpedicion", reg.FechaExpedicion),
                    ("TipoFactura", reg.TipoFactura),
                    ("CuotaTotal", reg.CuotaTotal),
                    ("ImporteTotal", reg.ImporteTotal),
                    ("FechaHoraGeneracion", reg.FechaHoraGeneracion),
                    ("Huella", reg.Huella),
                    ("HuellaAnterior", reg.HuellaAnterior),
                    ("NumSerieAnterior", reg.NumSerieAnterior),
                    ("FechaAnterior", reg.FechaAnterior),
                    ("PrimerRegistro", reg.PrimerRegistro),
                    ("CodCliente", reg.CodCliente),
                    ("NumFactura", reg.NumFactura),
                    ("Seccion", reg.Seccion),
                    // DEMOSTRACIÓN: no salen a la AEAT.
                    ("Estado", "Demostración"),
                    ("FechaAlta", System.DateTimeOffset
                        .ParseExact(reg.FechaHoraGeneracion, "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)
                        .DateTime),
                    ("Intentos", 0),
                };
                // FechaAlta is parsed from the generation timestamp with the offset format. Its
                // DateTime keeps the clock time and drops the offset. A string that does not match
                // throws, which is caught below and stops the remaining records.
                if (InsertarFila(cn, "RegistrosOficiales", columnas, fila)) n++;
            }
            r.Sembradas.Add($"{"RegistrosOficiales"} ({n})");
            // The notice is added only when at least one record was actually inserted.
            if (n > 0)
                r.Avisos.Add($"Los {n} registros de VERI*FACTU de demostración están en estado «"
                             + "Demostración»: tienen su huella y su cadena, pero NO se envían a la AEAT. Es a propósito.");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"RegistrosOficiales: {DbEngineHelper.ExtraerDetalleError(ex)}");
        }
    }

    // ----- La cartera de cobros y pagos (VenRecibos y ComRecibos) -----

    private static void EscribirRecibos(DbConnection cn, HashSet<string> tablas, Resultado r,
        ContabilidadDemostracionEmpresa.Resultado conta)
    {
        // Sales receipts are written first, then purchase receipts, each from the same list split
        // by EsCompra. A missing or failing table does not stop the other one.
        foreach (var compra in new[] { false, true })
        {
            string tabla = compra ? "ComRecibos" : "VenRecibos";
            string campoTercero = compra ? "CodProveedor" : "CodCliente";
            if (!tablas.Contains(tabla)) { r.NoExisten.Add(tabla); continue; }
            try
            {
                var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
                int n = 0;
                foreach (var x in conta.Recibos.Where(x => x.EsCompra == compra))
                {
                    // For posted receipts the ! operators require FechaAsiento and Asiento to be
                    // present. FechaValor reuses the posting date. Unposted receipts get NULL in
                    // all three fields.
                    var fila = new List<(string, object?)>
                    {
                        ("Seccion", x.Seccion),
                        ("NumFactura", x.NumFactura),
                        ("NumRecibo", x.NumRecibo),
                        (campoTercero, x.CodTercero),
                        ("FechaEmision", x.FechaEmision),
                        ("FechaVencimiento", x.FechaVencimiento),
                        ("Importe", x.Importe),
                        ("CodMoneda", "EUR"),
                        ("CodPago", x.CodPago),
                        ("CodRepresentante", x.CodRepresentante),
                        ("Emitido", true),
                        ("Realizado", x.Cobrado),
                        ("Contabilizado", x.Contabilizado),
                        ("FechaAsiento", x.Contabilizado ? (object)x.FechaAsiento!.Value : DBNull.Value),
                        ("Asiento", x.Contabilizado ? (object)x.Asiento! : DBNull.Value),
                        ("FechaValor", x.Contabilizado ? (object)x.FechaAsiento!.Value : DBNull.Value),
                        ("Manual", false),
                    };
                    if (InsertarFila(cn, tabla, columnas, fila)) n++;
                }
                r.Sembradas.Add($"{tabla} ({n})");
            }
            catch (Exception ex)
            {
                r.Errores.Add($"{tabla}: {DbEngineHelper.ExtraerDetalleError(ex)}");
            }
        }
    }

    // ----- Los ASIENTOS y los APUNTES, el diario -----

    private static void EscribirContabilidad(DbConnection cn, HashSet<string> tablas, Resultado r,
        ContabilidadDemostracionEmpresa.Resultado conta)
    {
        // Headers go into Asientos first. If that table is missing or fails, the method returns
        // and Apuntes is not written, so no lines end up without a header.
        if (!tablas.Contains("Asientos")) { r.NoExisten.Add("Asientos"); return; }
        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "Asientos");
            int n = 0;
            foreach (var a in conta.Asientos)
            {
                var fila = new List<(string, object?)>
                {
                    ("FechaAsiento", a.FechaAsiento),
                    ("Asiento", a.Asiento),
                    ("Seccion", a.Seccion),
                    ("Tipo", string.IsNullOrEmpty(a.Tipo) ? null : a.Tipo),
                };
                if (InsertarFila(cn, "Asientos", columnas, fila)) n++;
            }
            r.Sembradas.Add($"{"Asientos"} ({n})");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"Asientos: {DbEngineHelper.ExtraerDetalleError(ex)}");
            return;
        }

        // Lines are walked inside each entry in the order Generar produced them, with each line
        // carrying its own entry number and line number.
        if (!tablas.Contains("Apuntes")) { r.NoExisten.Add("Apuntes"); return; }
        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "Apuntes");
            int n = 0;
            // Empty Tipo or CentroCoste values are stored as NULL, so the columns never receive
            // empty strings.
            foreach (var a in conta.Asientos)
                foreach (var ap in a.Apuntes)
                {
                    var fila = new List<(string, object?)>
                    {
                        ("FechaAsiento", ap.FechaAsiento),
                        ("Asiento", ap.Asiento),
                        ("Apunte", ap.Apunte),
                        ("Seccion", ap.Seccion),
                        ("CodCuenta", ap.CodCuenta),
                        ("Descripcion", ap.Descripcion),
                        ("CantidadD", ap.Debe),
                        ("CantidadH", ap.Haber),
                        ("Divisa", "EUR"),
                        ("CentroCoste", string.IsNullOrEmpty(ap.CentroCoste) ? (object)DBNull.Value : ap.CentroCoste),
                    };
                    if (InsertarFila(cn, "Apuntes", columnas, fila)) n++;
                }
            r.Sembradas.Add($"{"Apuntes"} ({n})");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"Apuntes: {DbEngineHelper.ExtraerDetalleError(ex)}");
        }
    }

    // ----- Los NUMERADORES de la sección, por encima de los documentos de 4 años -----

    private static void SubirNumeradores(DbConnection cn, HashSet<string> tablas, Resultado r,
        DocumentosDemostracionEmpresa.Resultado datos, ContabilidadDemostracionEmpresa.Resultado conta)
    {
        // Raises the counters of the section so the first real document numbers after the demo
        // ones. Without the Secciones table this is only a notice, not an error.
        if (!tablas.Contains("Secciones"))
        {
            r.Avisos.Add("No hay tabla Secciones: los numeradores se han quedado como estaban.");
            return;
        }
        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "Secciones");
            var sets = new List<string>();
            var vals = new List<object?>();
            foreach (var campo in NumeradoresQueSeSuben)
            {
                // Only counters that exist as columns in this database are updated. The document
                // counters are also skipped when the generator produced no next value for them.
                if (!columnas.ContainsKey(campo)) continue;
                int siguiente;
                if (campo == "Asiento")
                {
                    siguiente = conta.SiguienteAsiento;
                }
                else if (!datos.SiguientesNumeradores.TryGetValue(campo, out siguiente)) continue;

                // Placeholders are numbered in the order fields are added, and the WHERE clause
                // takes the next number. For example, with all nine fields present, SET uses
                // placeholders 1 to 9 and the section filter uses 10.
                sets.Add($"{DbEngineHelper.Comillas(campo)} = {DbEngineHelper.Placeholder(sets.Count + 1)}");
                vals.Add(siguiente);
            }
            if (sets.Count == 0)
            {
                r.Avisos.Add("Esta base de datos no tiene los campos de numerador de Secciones.");
                return;
            }
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {DbEngineHelper.Comillas("Secciones")} SET {string.Join(", ", sets)} " +
                              $"WHERE {DbEngineHelper.Comillas("Seccion")} = {DbEngineHelper.Placeholder(sets.Count + 1)}";
            for (int i = 0; i < vals.Count; i++)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), vals[i]);
            // The last parameter holds the section code "0" for the WHERE clause. Its number is
            // vals.Count + 1, which matches the placeholder built from sets.Count + 1.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(vals.Count + 1), "0");
            // Zero affected rows means no section "0" was found. That is reported as a warning,
            // not an error, because nothing failed.
            int n = cmd.ExecuteNonQuery();
            r.Avisos.Add(n > 0
                ? "Los numeradores de la sección se han subido por encima de la demostración, " +
                  "para que la primera factura que hagas no choque con las de ejemplo."
                : "⚠ No se ha podido subir los numeradores (no se ha encontrado la sección): " +
                  "la primera factura que hagas podría chocar con una de ejemplo.");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"Secciones (numeradores): {DbEngineHelper.ExtraerDetalleError(ex)}");
        }
    }

    // ----- El motor de la escritura -----

    /// <summary>
    /// Escribe una cabecera y su tabla de líneas. Si falta la tabla de cabecera o falla su escritura,
    /// no se escriben las líneas.
    /// </summary>
    private static void Escribir(DbConnection cn, HashSet<string> tablas, Resultado r,
        string tabla, string tablaLin,
        List<DocumentoDemostracion> docs,
        Func<DocumentoDemostracion, List<(string, object?)>> cabecera,
        Func<DocumentoDemostracion, int> numero,
        string campoTercero,
        string campoNumeroLinea = "Numero")
    {
        // Writes every header first, then every line. A failure in the header table returns before
        // the lines, so no lines are written whose header might be missing.
        if (!tablas.Contains(tabla))
        {
            r.NoExisten.Add(tabla);
            return;
        }
        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);
            int n = 0;
            foreach (var d in docs)
                if (InsertarFila(cn, tabla, columnas, cabecera(d))) n++;
            r.Sembradas.Add($"{tabla} ({n})");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"{tabla}: {DbEngineHelper.ExtraerDetalleError(ex)}");
            return;
        }

        // A missing line table is listed in NoExisten while the headers already written stay in
        // place.
        if (!tablas.Contains(tablaLin))
        {
            r.NoExisten.Add(tablaLin);
            return;
        }
        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tablaLin);
            int n = 0;
            foreach (var d in docs)
                foreach (var l in d.Lineas)
                {
                    // Each line repeats the party code, the section and the document number from
                    // its header. CantidadServida equals the quantity only when the document is
                    // marked Servido and is 0 otherwise. Recargo and CuotaRecargo are always
                    // written as 0.
                    var fila = new List<(string, object?)>
                    {
                        (campoTercero, d.CodTercero),
                        (campoNumeroLinea, numero(d)),
                        ("NumLinea", l.NumLinea),
                        ("Seccion", d.Seccion),
                        ("CodAlmacen", "01"),
                        ("CodArticulo", l.CodArticulo),
                        ("Descripcion", l.Descripcion),
                        ("Cantidad", l.Cantidad),
                        ("CantidadServida", d.Servido ? l.Cantidad : 0m),
                        ("Precio", l.Precio),
                        ("Descuento1", l.Descuento),
                        ("CodIVA", l.CodIva),
                        ("Iva", l.PorcentajeIva),
                        ("Recargo", 0m),
                        ("ImporteBruto", l.ImporteBruto),
                        ("ImporteDescuento", l.ImporteDescuento),
                        ("BaseImponible", l.BaseImponible),
                        ("CuotaIva", l.CuotaIva),
                        ("CuotaRecargo", 0m),
                        ("Total", l.Total),
                    };
                    if (InsertarFila(cn, tablaLin, columnas, fila)) n++;
                }
            r.Sembradas.Add($"{tablaLin} ({n})");
        }
        catch (Exception ex)
        {
            r.Errores.Add($"{tablaLin}: {DbEngineHelper.ExtraerDetalleError(ex)}");
        }
    }

    // ----- Utilidades -----

    private static string LeerNifDeLaEmpresa(DbConnection cn, HashSet<string> tablas)
    {
        try
        {
            // Falls back to the demonstration NIF in four cases: no Configuracion table, no NIF
            // column, an empty or null value, or any exception while reading.
            if (!tablas.Contains("Configuracion")) return NifDeDemostracion.Cif('B', 1);
            var col = DbEngineHelper.ObtenerColumnasTabla(cn, "Configuracion");
            if (!col.ContainsKey("NIF")) return NifDeDemostracion.Cif('B', 1);
            using var cmd = cn.CreateCommand();
            // PostgreSQL limits with LIMIT 1, while every other engine uses TOP 1. Without ORDER
            // BY the query reads whichever row the engine returns first.
            cmd.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {DbEngineHelper.Comillas("NIF")} FROM {DbEngineHelper.Comillas("Configuracion")} LIMIT 1"
                : "SELECT TOP 1 " + DbEngineHelper.Comillas("NIF") + " FROM " + DbEngineHelper.Comillas("Configuracion");
            // Convert.ToString turns a DBNull result into an empty string, and Trim removes
            // padding, so both cases lead to the fallback.
            string nif = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture)?.Trim() ?? "";
            return nif == "" ? NifDeDemostracion.Cif('B', 1) : nif;
        }
        catch (Exception)
        {
            return NifDeDemostracion.Cif('B', 1);
        }
    }

    private static int CuantasFilas(DbConnection cn, string tabla)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + DbEngineHelper.Comillas(tabla);
        object? o = cmd.ExecuteScalar();
        // A null or DBNull result counts as zero rows. The guard only cares whether the count is
        // greater than zero.
        return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// INSERT solo con las columnas que <i>existen</i> en la tabla (así sobrevive a cualquier
    /// base de datos distinta con menos columnas).
    /// </summary>
    private static bool InsertarFila(DbConnection cn, string tabla,
        Dictionary<string, int> columnas, List<(string, object?)> fila)
    {
        var cols = new List<string>();
        var vals = new List<object?>();
        // The fields are filtered against the table's columns in their given order. For example, a
        // five-field row for a table that has three of those columns becomes an INSERT with three
        // columns and placeholders 1 to 3.
        foreach (var (nombre, valor) in fila)
        {
            if (!columnas.ContainsKey(nombre)) continue;
            cols.Add(DbEngineHelper.Comillas(nombre));
            vals.Add(valor);
        }
        // With no matching column nothing is executed and false is returned, so the callers do not
        // count the row.
        if (cols.Count == 0) return false;

        // Placeholders and parameter names share the same 1-based numbering, so the i-th value
        // binds to the i-th column.
        string marcas = string.Join(", ", Enumerable.Range(1, cols.Count).Select(DbEngineHelper.Placeholder));
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(tabla)} ({string.Join(", ", cols)}) VALUES ({marcas})";
        for (int i = 0; i < vals.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), vals[i]);
        // The number of affected rows is ignored: once the statement runs without throwing, the
        // row counts as inserted, and any database error propagates to the caller's catch.
        cmd.ExecuteNonQuery();
        return true;
    }
}
