/*
 * Builds the dashboard figures for each department by reading whole tables from the company
 * database and aggregating them in memory. ObtenerDatos opens one connection and picks a builder
 * from the department value. Any exception inside it turns into a result that holds a single
 * warning. The builders locate tables by case-insensitive name among candidates, load every row
 * into a dictionary keyed by column name, and read values through the First helpers, which try
 * several column names in order and tolerate nulls or text. Invoice and receivable summaries are
 * computed once per call and then reused for KPIs, monthly series and top-10 rankings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Localization;
using SolvaDor.Modules.Dashboard.Models;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Crm;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Dashboard.Repositories;

public sealed class AccessDashboardRepository
{
    /// <summary>
    /// Every table and column name that this class concatenates into SQL passes through here, so
    /// quoting follows DbEngineHelper.Comillas for the current engine.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    // ---------- Helpers de lectura ----------

    private static string? ResolverTablaExistente(DbConnection cn, params string[] candidatos)
    {
        // Candidates are tried in the order given, and the first one that exists wins even if a
        // later one also exists. The returned name is the one stored in the database, not the
        // candidate. For example, with a table "venfacturas" and candidates ("VenFacturas",
        // "VenFact"), the result is "venfacturas". The result is null when no candidate matches.
        var tablas = DbEngineHelper.ObtenerNombresTablas(cn);
        foreach (var c in candidatos)
        {
            // The match ignores case, so "VENFACT" and "VenFact" are treated as the same table.
            var encontrada = tablas.FirstOrDefault(t => t.Equals(c, StringComparison.OrdinalIgnoreCase));
            if (encontrada is not null) return encontrada;
        }
        return null;
    }

    private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
    {
        // Builds a case-insensitive set from the keys returned by
        // DbEngineHelper.ObtenerColumnasTabla, so later Contains checks ignore the case of column
        // names.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys)
        {
            set.Add(col);
        }
        return set;
    }

    private static List<Dictionary<string, object?>> LeerFilas(DbConnection cn, string sql)
    {
        // The whole result is materialised before returning, so callers can run another query on
        // the same connection while iterating. Memory grows with the size of the table. The
        // command and reader are disposed here; the connection stays open and belongs to the
        // caller.
        var filas = new List<Dictionary<string, object?>>();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Rows use case-insensitive keys, so "fechafactura" and "FechaFactura" find the same
            // column. If a query returns two columns whose names differ only in case, the later
            // one overwrites the earlier.
            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rd.FieldCount; i++)
            {
                // DBNull becomes null, so the First helpers treat a null value and a missing
                // column the same way.
                fila[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            }
            filas.Add(fila);
        }
        return filas;
    }

    /// <summary>
    /// The order of names sets the priority. The first column that exists and is non-null wins,
    /// even if its text is blank. For example, with Total = null and LineaNeta = 12.5, First(row,
    /// "Total", "LineaNeta") returns the text of 12.5 formatted by ToString in the current culture.
    /// When nothing matches, the result is the empty string, so callers cannot tell a missing
    /// column from an empty value.
    /// </summary>
    private static string First(Dictionary<string, object?> row, params string[] names)
    {
        foreach (var n in names)
        {
            if (row.TryGetValue(n, out var v) && v is not null)
                return v.ToString() ?? "";
        }
        return "";
    }

    private static decimal FirstDecimal(Dictionary<string, object?> row, params string[] names)
    {
        // The value arrives as text from First, so numeric columns are formatted and then parsed
        // again.
        var s = First(row, names);
        // The current culture is tried first because First formats numbers with it. The invariant
        // culture is the fallback for text written with a dot decimal separator. NumberStyles.Any
        // also accepts currency symbols, group separators and parentheses.
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out var d)) return d;
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
        // An empty or unparseable value yields 0, so a missing amount adds nothing to sums. The
        // row itself is still processed.
        return 0m;
    }

    private static DateTime? FirstDate(Dictionary<string, object?> row, params string[] names)
    {
        // Unlike First, this helper moves on to the next name when a value exists but cannot be
        // read as a date. A column holding unparseable text therefore does not block a later
        // fallback column.
        foreach (var n in names)
        {
            if (!row.TryGetValue(n, out var v) || v is null) continue;
            // Native DateTime values from the provider are returned as they are. Only other types
            // go through text parsing in the current culture.
            if (v is DateTime dt) return dt;
            if (DateTime.TryParse(v.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed))
                return parsed;
        }
        return null;
    }

    private static bool FirstBool(Dictionary<string, object?> row, params string[] names)
    {
        // Recognises values in this order: "true"/"false" text in any case, then any number, where
        // a non-zero number means true. For example, "-1" and "1" give true, "0" gives false, and
        // an empty or missing column gives false.
        var s = First(row, names);
        if (bool.TryParse(s, out var b)) return b;
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d != 0;
        // Any text that is neither boolean nor numeric ends here and yields false.
        return string.Equals(s, "True", StringComparison.OrdinalIgnoreCase) || s == "-1";
    }

    private static string FormatearImporte(decimal valor)
        => valor.ToString("N2", CultureInfo.CurrentCulture) + " €";

    private static string FormatearEntero(decimal valor)
        => valor.ToString("N0", CultureInfo.CurrentCulture);

    private static string T(string clave, string porDefecto)
        => RuntimeI18n.T(clave, porDefecto);

    private static string TF(string clave, string porDefecto, params object[] valores)
        => string.Format(CultureInfo.CurrentCulture, T(clave, porDefecto), valores);

    private static string FormatearPorcentaje(decimal actual, decimal anterior)
    {
        // No percentage can be computed without a previous-year figure. Both years at zero show
        // "sin cambios"; only the previous year at zero shows the n/d text.
        if (anterior == 0)
            return actual == 0
                ? T("Dashboard.SinCambios", "sin cambios")
                : T("Dashboard.SinDatosAnioAnterior", "n/d (año anterior sin datos)");

        // Dividing by the absolute previous value keeps the sign meaningful when that value is
        // negative. For example, actual 1200 against 1000 gives 20 (▲ 20%), and actual 800 against
        // 1000 gives -20 (▼ 20%). Actual -250 against -500 gives (-250 + 500) / 500 × 100 = 50, an
        // upward change.
        var pct = (actual - anterior) / Math.Abs(anterior) * 100m;
        var signo = pct >= 0 ? "▲" : "▼";
        // The percentage shows at most one decimal ("0.#"). The arrow carries the direction, so
        // the number itself is written without a sign.
        return $"{signo} {TF("Dashboard.VsAnioAnterior", "{0}% vs {1} el año anterior", Math.Abs(pct).ToString("0.#", CultureInfo.CurrentCulture), FormatearImporte(anterior))}";
    }

    // ---------- Años disponibles (para el combo) ----------

    public List<int> ObtenerAniosDisponibles()
    {
        // The reversed comparer makes the list run from the newest year to the oldest. The set
        // also removes duplicate years.
        var anios = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        // The current year is added before any reading, so the returned list is never empty, even
        // with no invoices or a failed connection.
        anios.Add(DateTime.Today.Year);
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // Sales and purchase invoice tables both contribute years. Each name is resolved on
            // its own, so if two variants exist, for example "VenFacturas" and "VenFact", both are
            // read.
            foreach (var nombre in new[] { "VenFacturas", "VenFactura", "VenFact", "ComFacturas", "ComFactura", "ComFact" })
            {
                var tabla = ResolverTablaExistente(cn, nombre);
                if (tabla is null) continue;
                // Only FechaFactura is selected. If that column is missing in a table, the query
                // throws and the catch below ends the scan; the years collected so far are still
                // returned.
                foreach (var fila in LeerFilas(cn, "SELECT " + C("FechaFactura") + " FROM " + C(tabla)))
                {
                    var f = FirstDate(fila, "FechaFactura");
                    if (f is not null) anios.Add(f.Value.Year);
                }
            }
        }
        catch
        {
            // Si no se puede leer, se queda con el año actual únicamente.
        }
        return anios.ToList();
    }

    // ---------- Datos por departamento ----------

    public DashboardDatos ObtenerDatos(DashboardDepartamento departamento, int anio)
    {
        // The try block covers opening the connection as well as the whole builder, so connection
        // failures also surface as a dashboard warning.
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();

            // Any department value not listed here falls through to the general view. Cartera and
            // Almacen do not take the year.
            return departamento switch
            {
                DashboardDepartamento.Ventas => ObtenerVentasOCompras(cn, anio, esCliente: true),
                DashboardDepartamento.Compras => ObtenerVentasOCompras(cn, anio, esCliente: false),
                DashboardDepartamento.Contabilidad => ObtenerContabilidad(cn, anio),
                DashboardDepartamento.Cartera => ObtenerCartera(cn),
                DashboardDepartamento.Almacen => ObtenerAlmacen(cn),
                DashboardDepartamento.Crm => ObtenerCrm(cn, anio),
                _ => ObtenerGeneral(cn, anio),
            };
        }
        catch (Exception ex)
        {
            // Whatever the builder had produced before the failure is discarded. The caller
            // receives empty data with one warning that carries the exception message.
            var datos = new DashboardDatos();
            datos.Avisos.Add(T("Dashboard.Aviso.NoSeHanPodidoLeer", "No se han podido leer los datos del Dashboard. Motivo:") + " " + ex.Message);
            return datos;
        }
    }

    /// <summary>
    /// Resumen de la tabla de Facturas: el total de cada mes del año indicado y del año
    /// anterior, la suma por tercero y la última fecha de factura de cada tercero.
    /// </summary>
    private sealed class FacturaResumenAnual
    {
        public decimal TotalAnio { get; set; }
        public decimal TotalAnioAnterior { get; set; }
        public int NumFacturasAnio { get; set; }
        /// <summary>
        /// Index 0 is January and index 11 is December. Rows are placed at Month - 1, and the size
        /// is fixed at 12.
        /// </summary>
        public decimal[] TotalMesAnio { get; } = new decimal[12];
        public decimal[] TotalMesAnioAnterior { get; } = new decimal[12];
        /// <summary>
        /// Keyed by the trimmed party code, ignoring case. This map holds only invoices of the
        /// selected year.
        /// </summary>
        public Dictionary<string, (string Nombre, decimal Total)> PorTercero { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the latest invoice date of every party across all years. The inactivity ranking is
        /// built from it.
        /// </summary>
        public Dictionary<string, (string Nombre, DateTime UltimaFecha)> UltimaFechaPorTercero { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        public List<string> Avisos { get; } = new();
    }

    private static FacturaResumenAnual LeerFacturas(DbConnection cn, int anio, bool esCliente)
    {
        // Reads the whole invoice table once and routes each row into the current year, the
        // previous year or neither. Every dated row, in any year, also updates the last-date map.
        // Tickets that were replaced by an invoice are skipped before any of this. A missing table
        // returns an empty summary with one warning.
        var resultado = new FacturaResumenAnual();
        var nombreDepartamento = esCliente ? T("Dashboard.Clientes", "Clientes") : T("Dashboard.Proveedores", "Proveedores");
        var campoTercero = esCliente ? "CodCliente" : "CodProveedor";
        // The plural table name is tried first, then the shorter variants.
        var candidatos = esCliente
            ? new[] { "VenFacturas", "VenFactura", "VenFact" }
            : new[] { "ComFacturas", "ComFactura", "ComFact" };

        var tabla = ResolverTablaExistente(cn, candidatos);
        if (tabla is null)
        {
            resultado.Avisos.Add(TF("Dashboard.Aviso.SinFacturas", "No se ha encontrado la tabla de Facturas de {0}.", nombreDepartamento));
            return resultado;
        }

        // Only sales load the numbers of replaced tickets. Purchases use an empty set, so the skip
        // below never runs for them.
        var tickets = esCliente
            ? new SolvaDor.Modules.Tablas.Configuracion.Repositories.AccessSustitucionesRepository().NumerosDeTicketsSustituidos()
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tabla)))
        {
            var fecha = FirstDate(fila, "FechaFactura");
            // Rows without a readable FechaFactura are left out of every total and of the
            // last-date map.
            if (fecha is null) continue;

            // Un ticket sustituido por una factura ya está reflejado en esa factura;
            // contarlo aquí también lo duplicaría.
            if (tickets.Count > 0)
            {
                // The series-and-number value is trimmed before lookup. A blank number never
                // matches a replaced ticket.
                var numSerie = First(fila, "NumSerieFactura").Trim();
                if (numSerie.Length > 0 && tickets.Contains(numSerie))
                    continue;
            }

            // A missing or unparseable Total adds 0, but the row still counts in NumFacturasAnio.
            var total = FirstDecimal(fila, "Total");
            var tercero = First(fila, campoTercero).Trim();

            // Último movimiento por tercero, sea el año que sea, con independencia del año
            // seleccionado.
            if (!string.IsNullOrWhiteSpace(tercero))
            {
                var nombreActual = First(fila, "NombreFiscal", "NombreCliente", "NombreProveedor");
                // A newer date replaces the stored entry. An equal date keeps the entry that was
                // stored first, because the comparison is strict.
                if (!resultado.UltimaFechaPorTercero.TryGetValue(tercero, out var anterior)
                    || fecha.Value > anterior.UltimaFecha)
                {
                    // When the new row has no name, the previous name is carried over. When there
                    // was no previous entry, the default tuple's Nombre is null, and the ?? turns
                    // it into an empty string.
                    var nombreUltimo = !string.IsNullOrWhiteSpace(nombreActual) ? nombreActual : anterior.Nombre ?? string.Empty;
                    resultado.UltimaFechaPorTercero[tercero] = (nombreUltimo, fecha.Value);
                }
            }

            // With anio = N, a row dated in March of N adds to TotalMesAnio[2] and to the
            // per-party totals. A row from N-1 only feeds the previous-year arrays. Older rows
            // only updated the last-date map above.
            if (fecha.Value.Year == anio)
            {
                resultado.TotalMesAnio[fecha.Value.Month - 1] += total;
                resultado.TotalAnio += total;
                resultado.NumFacturasAnio++;

                if (!string.IsNullOrWhiteSpace(tercero))
                {
                    // The first non-blank name seen for a party is kept; later names are ignored
                    // once one exists.
                    var nombre = First(fila, "NombreFiscal", "NombreCliente", "NombreProveedor");
                    if (resultado.PorTercero.TryGetValue(tercero, out var existente))
                    {
                        resultado.PorTercero[tercero] = (
                            string.IsNullOrWhiteSpace(existente.Nombre) ? nombre : existente.Nombre,
                            existente.Total + total);
                    }
                    else
                    {
                        resultado.PorTercero[tercero] = (nombre, total);
                    }
                }
            }
            else if (fecha.Value.Year == anio - 1)
            {
                resultado.TotalMesAnioAnterior[fecha.Value.Month - 1] += total;
                resultado.TotalAnioAnterior += total;
            }
        }

        return resultado;
    }

    /// <summary>
    /// Top de artículos por facturación, para Ventas o Compras. Solo cuenta líneas de
    /// albaranes ya facturados (Facturado=True o con NumFactura/NFactura rellenado) cuya
    /// fecha de factura cae en el año indicado. El albarán se identifica por número,
    /// sección y tercero.
    /// </summary>
    private static (List<DashboardTopItem> Items, string? Error) LeerTopArticulos(DbConnection cn, int anio, bool esCliente, int top = 10)
    {
        var campoTercero = esCliente ? "CodCliente" : "CodProveedor";
        // Only the exact names VenAlba/ComAlba and VenAlbaLin/ComAlbaLin are accepted, ignoring
        // case. If either the header table or the lines table is missing, the result is an empty
        // list plus a warning.
        var tablaCabecera = ResolverTablaExistente(cn, esCliente ? "VenAlba" : "ComAlba");
        var tablaLineas = ResolverTablaExistente(cn, esCliente ? "VenAlbaLin" : "ComAlbaLin");
        if (tablaCabecera is null || tablaLineas is null)
        {
            return (new List<DashboardTopItem>(), esCliente
                ? T("Dashboard.Aviso.SinAlbaranesCliente", "No se ha encontrado la tabla de Albaranes de Clientes o sus líneas.")
                : T("Dashboard.Aviso.SinAlbaranesProveedor", "No se ha encontrado la tabla de Albaranes de Proveedores o sus líneas."));
        }

        // Albaranes realmente facturados: Facturado=True, o NumFactura/NFactura rellenado
        // (un 0 o vacío no cuenta).
        var albaranesFacturados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The first pass collects the keys of delivery notes that count as invoiced in the
        // selected year. The second pass only sums lines whose key is in that set.
        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tablaCabecera)))
        {
            var facturado = FirstBool(fila, "Facturado");
            var numFactura = First(fila, "NumFactura", "NFactura");
            // For example, Facturado false with NumFactura "0" is excluded. Facturado false with
            // NumFactura "125" is included. FirstBool treats "-1" or "True" in Facturado as
            // invoiced.
            var marcadoFacturado = facturado || (!string.IsNullOrWhiteSpace(numFactura) && numFactura.Trim() != "0");
            if (!marcadoFacturado) continue;

            // FechaFact is preferred, and FechaFactura is used only when FechaFact is absent, null
            // or unreadable. An invoiced note without either date is skipped.
            var fecha = FirstDate(fila, "FechaFact", "FechaFactura");
            if (fecha is null || fecha.Value.Year != anio) continue; // la fecha de verdad es la de la factura, igual que en LeerFacturas

            // The key parts are not trimmed, so header and line values must match exactly apart
            // from case. For example, a note "12" in section "A" for party "C001" becomes
            // "12|A|C001".
            var numAlbaran = First(fila, "NumAlbaran");
            var seccion = First(fila, "Seccion");
            var tercero = First(fila, campoTercero);
            // Clave completa: número + sección + tercero.
            albaranesFacturados.Add($"{numAlbaran}|{seccion}|{tercero}".ToUpperInvariant());
        }

        var porArticulo = new Dictionary<string, (string Nombre, decimal Cantidad, decimal Importe)>(StringComparer.OrdinalIgnoreCase);
        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tablaLineas)))
        {
            var numAlbaran = First(fila, "NumAlbaran");
            var seccion = First(fila, "Seccion");
            var tercero = First(fila, campoTercero);
            // Built the same way as the header key so that lines can be matched to the notes kept
            // above.
            var clave = $"{numAlbaran}|{seccion}|{tercero}".ToUpperInvariant();
            if (!albaranesFacturados.Contains(clave)) continue;

            // Lines without an article code cannot be grouped and are dropped.
            var codigo = First(fila, "CodArticulo").Trim();
            if (string.IsNullOrWhiteSpace(codigo)) continue;

            var descripcion = First(fila, "Descripcion");
            var cantidad = FirstDecimal(fila, "Cantidad");
            // Total is preferred. LineaNeta is used only when Total is missing or null, not when
            // Total holds unreadable text.
            var importe = FirstDecimal(fila, "Total", "LineaNeta");

            if (porArticulo.TryGetValue(codigo, out var existente))
            {
                // Quantities and amounts accumulate per article code, and the first non-blank
                // description is kept. Quantity is summed but not shown in the ranking; Valor
                // carries the amount.
                porArticulo[codigo] = (
                    string.IsNullOrWhiteSpace(existente.Nombre) ? descripcion : existente.Nombre,
                    existente.Cantidad + cantidad,
                    existente.Importe + importe);
            }
            else
            {
                porArticulo[codigo] = (descripcion, cantidad, importe);
            }
        }

        // El top de artículos se ordena por el importe de la línea.
        var items = porArticulo
            .OrderByDescending(kv => kv.Value.Importe)
            .Take(top)
            .Select(kv => new DashboardTopItem
            {
                Codigo = kv.Key,
                Nombre = kv.Value.Nombre,
                Valor = kv.Value.Importe,
                EsImporte = true,
            })
            .ToList();

        // A null error means both tables were found, even when no line qualified and the list is
        // empty.
        return (items, null);
    }

    /// <summary>
    /// Top de clientes o proveedores ordenado por días desde la última venta/compra
    /// (de más días a menos), no por importe. Usa la última fecha de factura de cada
    /// tercero en cualquier año, no solo en el año seleccionado.
    /// </summary>
    private static SolvaDor.Modules.Dashboard.Models.DashboardRanking ConstruirRankingInactivos(FacturaResumenAnual facturas, bool esCliente, int top = 10)
    {
        // Today is read once, so every party is measured against the same day.
        var hoy = DateTime.Today;
        var items = facturas.UltimaFechaPorTercero
            .Select(kv => new DashboardTopItem
            {
                Codigo = kv.Key,
                Nombre = string.IsNullOrWhiteSpace(kv.Value.Nombre) ? kv.Key : kv.Value.Nombre,
                Valor = Math.Max(0, (hoy - kv.Value.UltimaFecha.Date).Days),
                EsImporte = false,
            })
            .OrderByDescending(i => i.Valor)
            .Take(top)
            .ToList();

        return new SolvaDor.Modules.Dashboard.Models.DashboardRanking
        {
            Titulo = esCliente
                ? T("Dashboard.Top.ClientesInactivos", "Top 10 clientes inactivos (días desde la última venta)")
                : T("Dashboard.Top.ProveedoresInactivos", "Top 10 proveedores inactivos (días desde la última compra)"),
            Items = items,
        };
    }

    private DashboardDatos ObtenerVentasOCompras(DbConnection cn, int anio, bool esCliente)
    {
        // The result is filled in a fixed order: four KPIs, two monthly series (selected year,
        // then previous year) and three rankings (top parties, top articles, inactive parties).
        var datos = new DashboardDatos();
        var nombreDepartamento = esCliente ? T("Dashboard.Ventas", "Ventas") : T("Dashboard.Compras", "Compras");
        var nombreTercero = esCliente ? T("Dashboard.clientes", "clientes") : T("Dashboard.proveedores", "proveedores");

        // The invoice table is read once here and reused for the totals, both series, the party
        // ranking and the inactivity ranking. Articles come from the delivery-note tables instead.
        var resumen = LeerFacturas(cn, anio, esCliente);
        datos.Avisos.AddRange(resumen.Avisos);

        // The average is taken per invoice of the selected year. For example, 3 invoices totalling
        // 900 give 300. With no invoices, the result is 0 instead of a division by zero.
        var importeMedio = resumen.NumFacturasAnio > 0
            ? resumen.TotalAnio / resumen.NumFacturasAnio
            : 0m;

        // Subio is true on a tie as well, because the comparison is >=.
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = TF("Dashboard.TotalFacturado", "Total facturado ({0})", anio),
            Valor = FormatearImporte(resumen.TotalAnio),
            Subtexto = FormatearPorcentaje(resumen.TotalAnio, resumen.TotalAnioAnterior),
            Subio = resumen.TotalAnio >= resumen.TotalAnioAnterior,
            // En ventas, subir es bueno; en compras, bajar el gasto es bueno.
            SubtextoEsBueno = esCliente ? resumen.TotalAnio >= resumen.TotalAnioAnterior : resumen.TotalAnio <= resumen.TotalAnioAnterior,
        });
        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.NumFacturas", "Nº facturas"), Valor = FormatearEntero(resumen.NumFacturasAnio) });
        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.TicketMedio", "Ticket medio"), Valor = FormatearImporte(importeMedio) });

        // Sales use receivable receipts and purchases use payable ones. A missing receipts table
        // shows as a zero total, with its warning text in the subtitle.
        var resumenCartera = ObtenerCarteraResumen(cn, esCliente);
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = esCliente ? T("Dashboard.PendienteCobro", "Pendiente de cobro") : T("Dashboard.PendientePago", "Pendiente de pago"),
            Valor = FormatearImporte(resumenCartera.TotalPendiente),
            Subtexto = resumenCartera.Aviso,
        });

        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = TF("Dashboard.EtiquetaAnio", "{0} {1}", nombreDepartamento, anio),
            ColorHex = esCliente ? "#2563EB" : "#D97706",
            ValoresPorMes = resumen.TotalMesAnio,
        });
        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = TF("Dashboard.EtiquetaAnio", "{0} {1}", nombreDepartamento, anio - 1),
            ColorHex = "#94A3B8",
            ValoresPorMes = resumen.TotalMesAnioAnterior,
        });

        // Ranks parties by their invoiced total in the selected year. A party without a name is
        // shown by its code.
        var topTerceros = resumen.PorTercero
            .OrderByDescending(kv => kv.Value.Total)
            .Take(10)
            .Select(kv => new DashboardTopItem
            {
                Codigo = kv.Key,
                Nombre = string.IsNullOrWhiteSpace(kv.Value.Nombre) ? kv.Key : kv.Value.Nombre,
                Valor = kv.Value.Total,
            })
            .ToList();

        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = TF("Dashboard.Top.TerceroFacturacion", "Top 10 {0} por facturación", nombreTercero),
            Items = topTerceros,
        });

        // A missing delivery-note table adds a warning, but the article ranking is still added,
        // empty.
        var (topArticulos, errorArticulos) = LeerTopArticulos(cn, anio, esCliente, 10);
        if (errorArticulos is not null)
        {
            datos.Avisos.Add(errorArticulos);
        }

        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = esCliente
                ? T("Dashboard.Top.ArticulosVendidos", "Top 10 artículos más vendidos")
                : T("Dashboard.Top.ArticulosComprados", "Top 10 artículos más comprados"),
            Items = topArticulos,
        });

        // Top de cuánto hace que no se vende/compra, con independencia del año seleccionado.
        datos.Rankings.Add(ConstruirRankingInactivos(resumen, esCliente));

        return datos;
    }

    private DashboardDatos ObtenerGeneral(DbConnection cn, int anio)
    {
        // Reads both invoice tables and both receipt tables on the same connection and combines
        // them into one overview.
        var datos = new DashboardDatos();
        var ventas = LeerFacturas(cn, anio, esCliente: true);
        var compras = LeerFacturas(cn, anio, esCliente: false);
        datos.Avisos.AddRange(ventas.Avisos);
        datos.Avisos.AddRange(compras.Avisos);

        // For example, sales 10000 and purchases 7000 give a margin of 3000. With the previous
        // year at 8000 - 6000 = 2000, Subio is true. The previous margin is used only for that
        // comparison.
        var margen = ventas.TotalAnio - compras.TotalAnio;
        var margenAnterior = ventas.TotalAnioAnterior - compras.TotalAnioAnterior;

        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = TF("Dashboard.VentasAnio", "Ventas ({0})", anio),
            Valor = FormatearImporte(ventas.TotalAnio),
            Subtexto = FormatearPorcentaje(ventas.TotalAnio, ventas.TotalAnioAnterior),
            Subio = ventas.TotalAnio >= ventas.TotalAnioAnterior,
            SubtextoEsBueno = ventas.TotalAnio >= ventas.TotalAnioAnterior,
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = TF("Dashboard.ComprasAnio", "Compras ({0})", anio),
            Valor = FormatearImporte(compras.TotalAnio),
            Subtexto = FormatearPorcentaje(compras.TotalAnio, compras.TotalAnioAnterior),
            Subio = compras.TotalAnio >= compras.TotalAnioAnterior,
            SubtextoEsBueno = compras.TotalAnio <= compras.TotalAnioAnterior,
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.MargenBruto", "Margen bruto aproximado"),
            Valor = FormatearImporte(margen),
            Subtexto = T("Dashboard.MargenBruto.Sub", "Ventas − Compras del año, sin repartir gastos generales"),
            Subio = margen >= margenAnterior,
            SubtextoEsBueno = margen >= margenAnterior,
        });

        // Only the pending totals are used here; the Aviso text of each receipt summary is not
        // added to this tab's warnings.
        var cartera = ObtenerCarteraResumen(cn, esCliente: true);
        var carteraProveedor = ObtenerCarteraResumen(cn, esCliente: false);
        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.PendienteCobro", "Pendiente de cobro"), Valor = FormatearImporte(cartera.TotalPendiente) });
        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.PendientePago", "Pendiente de pago"), Valor = FormatearImporte(carteraProveedor.TotalPendiente) });

        // Only selected-year series are added here, one for sales and one for purchases, with no
        // previous-year lines.
        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = TF("Dashboard.VentasDelAnio", "Ventas {0}", anio),
            ColorHex = "#2563EB",
            ValoresPorMes = ventas.TotalMesAnio,
        });
        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = TF("Dashboard.ComprasDelAnio", "Compras {0}", anio),
            ColorHex = "#D97706",
            ValoresPorMes = compras.TotalMesAnio,
        });

        var topClientes = ventas.PorTercero
            .OrderByDescending(kv => kv.Value.Total)
            .Take(10)
            .Select(kv => new DashboardTopItem
            {
                Codigo = kv.Key,
                Nombre = string.IsNullOrWhiteSpace(kv.Value.Nombre) ? kv.Key : kv.Value.Nombre,
                Valor = kv.Value.Total,
            })
            .ToList();

        var topProveedores = compras.PorTercero
            .OrderByDescending(kv => kv.Value.Total)
            .Take(10)
            .Select(kv => new DashboardTopItem
            {
                Codigo = kv.Key,
                Nombre = string.IsNullOrWhiteSpace(kv.Value.Nombre) ? kv.Key : kv.Value.Nombre,
                Valor = kv.Value.Total,
            })
            .ToList();

        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = T("Dashboard.Top.ClientesFacturacion", "Top 10 clientes por facturación"),
            Items = topClientes,
        });
        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = T("Dashboard.Top.ProveedoresCompras", "Top 10 proveedores por compras"),
            Items = topProveedores,
        });

        // This view adds an article ranking for sales only.
        var (topArticulos, errorArticulos) = LeerTopArticulos(cn, anio, esCliente: true, 10);
        if (errorArticulos is not null)
        {
            datos.Avisos.Add(errorArticulos);
        }
        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = T("Dashboard.Top.ArticulosVendidos", "Top 10 artículos más vendidos"),
            Items = topArticulos,
        });

        return datos;
    }

    private DashboardDatos ObtenerContabilidad(DbConnection cn, int anio)
    {
        // Asientos is read twice and Apuntes once. The first pass selects the entries of the year,
        // the second maps every entry to its date, and the third sums the lines of the selected
        // entries.
        var datos = new DashboardDatos();
        var tablaAsientos = ResolverTablaExistente(cn, "Asientos");
        var tablaApuntes = ResolverTablaExistente(cn, "Apuntes");

        if (tablaAsientos is null || tablaApuntes is null)
        {
            datos.Avisos.Add(T("Dashboard.Aviso.SinAsientos", "No se han encontrado las tablas Asientos/Apuntes — no se puede mostrar Contabilidad."));
            return datos;
        }

        // Solo cuentan los apuntes de asientos cuya fecha cae en el año seleccionado.
        var asientoYSeccion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var numAsientos = 0;
        // numAsientos counts header rows dated in the year, while the set keeps distinct keys.
        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tablaAsientos)))
        {
            var fecha = FirstDate(fila, "FechaAsiento");
            if (fecha is null || fecha.Value.Year != anio) continue;
            var asiento = First(fila, "Asiento");
            var seccion = First(fila, "Seccion");
            // The key is "asiento|seccion" in upper case, the same shape used when reading
            // Apuntes.
            asientoYSeccion.Add($"{asiento}|{seccion}".ToUpperInvariant());
            numAsientos++;
        }

        // Agrupamos los apuntes por el mes de su asiento.
        var totalDebe = 0m;
        var totalHaber = 0m;
        var debePorMes = new decimal[12];
        var haberPorMes = new decimal[12];
        var porCuenta = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        // Fecha de cada asiento, para repartir después los apuntes por mes.
        var fechaPorAsiento = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Dates are collected for entries of every year. If a key repeats, the last row read sets
        // its date.
        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tablaAsientos)))
        {
            var fecha = FirstDate(fila, "FechaAsiento");
            if (fecha is null) continue;
            var clave = ($"{First(fila, "Asiento")}|{First(fila, "Seccion")}").ToUpperInvariant();
            fechaPorAsiento[clave] = fecha.Value;
        }

        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tablaApuntes)))
        {
            var clave = ($"{First(fila, "Asiento")}|{First(fila, "Seccion")}").ToUpperInvariant();
            // Lines whose entry is not dated in the selected year are skipped.
            if (!asientoYSeccion.Contains(clave)) continue;

            // CantidadD and CantidadH are preferred. Debe and Haber are the fallbacks when those
            // columns are missing or null.
            var debe = FirstDecimal(fila, "CantidadD", "Debe");
            var haber = FirstDecimal(fila, "CantidadH", "Haber");
            totalDebe += debe;
            totalHaber += haber;

            // The month comes from the entry's date, not from any date on the line itself.
            if (fechaPorAsiento.TryGetValue(clave, out var fechaDelAsiento))
            {
                debePorMes[fechaDelAsiento.Month - 1] += debe;
                haberPorMes[fechaDelAsiento.Month - 1] += haber;
            }

            var cuenta = First(fila, "CodCuenta");
            if (!string.IsNullOrWhiteSpace(cuenta))
            {
                // El movimiento de una cuenta es la suma de Debe y Haber, no su diferencia.
                porCuenta[cuenta] = porCuenta.GetValueOrDefault(cuenta) + debe + haber;
            }
        }

        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.NumAsientos", "Nº asientos"), Valor = FormatearEntero(numAsientos) });
        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.TotalDebe", "Total Debe"), Valor = FormatearImporte(totalDebe) });
        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.TotalHaber", "Total Haber"), Valor = FormatearImporte(totalHaber) });

        // Balancing tolerates less than one cent. For example, 0.004 shows "Cuadra", while 0.01
        // shows the review text. Subio marks an imbalance.
        var diferencia = totalDebe - totalHaber;
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Diferencia", "Diferencia (cuadre)"),
            Valor = FormatearImporte(diferencia),
            Subtexto = Math.Abs(diferencia) < 0.01m ? T("Dashboard.Cuadra", "Cuadra") : T("Dashboard.NoCuadra", "Revisar — no cuadra"),
            Subio = Math.Abs(diferencia) >= 0.01m,
            SubtextoEsBueno = Math.Abs(diferencia) < 0.01m,
        });

        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = T("Dashboard.Debe", "Debe"),
            ColorHex = "#DC2626",
            ValoresPorMes = debePorMes,
        });
        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = T("Dashboard.Haber", "Haber"),
            ColorHex = "#16A34A",
            ValoresPorMes = haberPorMes,
        });

        // No account names are read, so the account code serves as both code and name.
        var topCuentas = porCuenta
            .OrderByDescending(kv => kv.Value)
            .Take(10)
            .Select(kv => new DashboardTopItem { Codigo = kv.Key, Nombre = kv.Key, Valor = kv.Value })
            .ToList();

        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = T("Dashboard.Top.Cuentas", "Top 10 cuentas con más movimiento"),
            Items = topCuentas,
        });

        return datos;
    }

    /// <summary>
    /// Resumen de los recibos pendientes (Contabilizado = No) de clientes o de proveedores:
    /// total pendiente, recibos vencidos, suma por tercero y tramos de vencimiento.
    /// </summary>
    private sealed class CarteraResumen
    {
        /// <summary>
        /// Sum of the pending Importe values. It always equals the sum of Tramos, because every
        /// pending receipt adds to exactly one band.
        /// </summary>
        public decimal TotalPendiente { get; set; }
        /// <summary>
        /// Counts receipts past their due date. It is filled for payable receipts too, where it
        /// means unpaid.
        /// </summary>
        public int NumRecibosVencidosSinCobrar { get; set; }
        public string? Aviso { get; set; }
        public Dictionary<string, (string Nombre, decimal Total)> PorTercero { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index 0 is not yet due or without a due date, 1 is 1-30 days overdue, 2 is 31-60, 3 is
        /// 61-90 and 4 is more than 90.
        /// </summary>
        public decimal[] Tramos { get; } = new decimal[5];
    }

    private static CarteraResumen ObtenerCarteraResumen(DbConnection cn, bool esCliente)
    {
        // Only one table name is tried for each side. A missing table returns zero totals with the
        // warning in Aviso.
        var resultado = new CarteraResumen();
        var campoTercero = esCliente ? "CodCliente" : "CodProveedor";
        var candidatos = esCliente ? new[] { "VenRecibos" } : new[] { "ComRecibos" };

        var tabla = ResolverTablaExistente(cn, candidatos);
        if (tabla is null)
        {
            resultado.Aviso = "No se ha encontrado la tabla de Recibos de " + (esCliente ? "Clientes" : "Proveedores") + ".";
            return resultado;
        }

        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tabla)))
        {
            // A missing Contabilizado column reads as false, so such rows count as pending.
            var cobrado = FirstBool(fila, "Contabilizado"); // true = cobrado, false = pendiente
            if (cobrado) continue;

            var importe = FirstDecimal(fila, "Importe");
            resultado.TotalPendiente += importe;

            var vencimiento = FirstDate(fila, "FechaVencimiento");
            // A receipt due today is not yet overdue, because the comparison is strictly earlier
            // than today.
            if (vencimiento is not null && vencimiento.Value.Date < DateTime.Today)
                resultado.NumRecibosVencidosSinCobrar++;

            // Tramos de vencimiento tipo "aging".
            var diasVencidos = vencimiento is null ? 0 : (DateTime.Today - vencimiento.Value.Date).Days;
            // For example, due 45 days ago gives band 2, due 30 days ago gives band 1, and due
            // tomorrow gives -1 days, which is band 0. No due date also gives band 0.
            var tramo = diasVencidos <= 0 ? 0
                : diasVencidos <= 30 ? 1
                : diasVencidos <= 60 ? 2
                : diasVencidos <= 90 ? 3
                : 4;
            resultado.Tramos[tramo] += importe;

            var tercero = First(fila, campoTercero).Trim();
            if (!string.IsNullOrWhiteSpace(tercero))
            {
                // NombreF is tried first. The first non-blank name per party is kept while amounts
                // accumulate.
                var nombre = First(fila, "NombreF", "NombreFiscal", "NombreCliente", "NombreProveedor");
                if (resultado.PorTercero.TryGetValue(tercero, out var existente))
                    resultado.PorTercero[tercero] = (string.IsNullOrWhiteSpace(existente.Nombre) ? nombre : existente.Nombre, existente.Total + importe);
                else
                    resultado.PorTercero[tercero] = (nombre, importe);
            }
        }

        return resultado;
    }

    private static DashboardSerieCategorias ConstruirSerieAging(CarteraResumen resumen, string titulo)
    {
        // Labels and colours are in the same order as the Tramos indexes. The five entries must
        // match the array size of 5, or the lookup below would go out of range.
        var tramos = new[]
        {
            (T("Dashboard.Aging.AlDia", "Al día"), "#16A34A"),
            (T("Dashboard.Aging.1a30", "1-30 días"), "#84CC16"),
            (T("Dashboard.Aging.31a60", "31-60 días"), "#EAB308"),
            (T("Dashboard.Aging.61a90", "61-90 días"), "#F97316"),
            (T("Dashboard.Aging.Mas90", "+90 días"), "#DC2626"),
        };

        var barras = new List<DashboardBarraCategoria>();
        for (int i = 0; i < tramos.Length; i++)
        {
            barras.Add(new DashboardBarraCategoria
            {
                Etiqueta = tramos[i].Item1,
                Valor = resumen.Tramos[i],
                ColorHex = tramos[i].Item2,
            });
        }

        return new DashboardSerieCategorias { Titulo = titulo, Barras = barras };
    }

    private DashboardDatos ObtenerCartera(DbConnection cn)
    {
        // The receipt tables do not depend on the selected year, so this tab shows the position as
        // of today.
        var datos = new DashboardDatos();
        var resumenCliente = ObtenerCarteraResumen(cn, esCliente: true);
        var resumenProve = ObtenerCarteraResumen(cn, esCliente: false);

        if (resumenCliente.Aviso is not null) datos.Avisos.Add(resumenCliente.Aviso);
        if (resumenProve.Aviso is not null) datos.Avisos.Add(resumenProve.Aviso);

        // Cada departamento con su propio cuadro.
        if (resumenCliente.TotalPendiente != 0)
        {
            datos.SeriesCategorias.Add(ConstruirSerieAging(resumenCliente, T("Dashboard.AgingClientes", "Aging de saldos de clientes (pendiente de cobro)")));
        }
        if (resumenProve.TotalPendiente != 0)
        {
            datos.SeriesCategorias.Add(ConstruirSerieAging(resumenProve, T("Dashboard.AgingProveedores", "Aging de saldos de proveedores (pendiente de pago)")));
        }

        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.PendienteCobro", "Pendiente de cobro"), Valor = FormatearImporte(resumenCliente.TotalPendiente) });
        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.PendientePago", "Pendiente de pago"), Valor = FormatearImporte(resumenProve.TotalPendiente) });
        // Subio and SubtextoEsBueno flag any overdue receipt at all; zero overdue receipts counts
        // as good.
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.RecibosClienteVencidos", "Recibos de cliente vencidos sin cobrar"),
            Valor = FormatearEntero(resumenCliente.NumRecibosVencidosSinCobrar),
            Subio = resumenCliente.NumRecibosVencidosSinCobrar > 0,
            SubtextoEsBueno = resumenCliente.NumRecibosVencidosSinCobrar == 0,
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.RecibosProveedorVencidos", "Recibos de proveedor vencidos sin pagar"),
            Valor = FormatearEntero(resumenProve.NumRecibosVencidosSinCobrar),
            Subio = resumenProve.NumRecibosVencidosSinCobrar > 0,
            SubtextoEsBueno = resumenProve.NumRecibosVencidosSinCobrar == 0,
        });

        var topClientes = resumenCliente.PorTercero.OrderByDescending(kv => kv.Value.Total).Take(10)
            .Select(kv => new DashboardTopItem { Codigo = kv.Key, Nombre = string.IsNullOrWhiteSpace(kv.Value.Nombre) ? kv.Key : kv.Value.Nombre, Valor = kv.Value.Total })
            .ToList();
        var topProveedores = resumenProve.PorTercero.OrderByDescending(kv => kv.Value.Total).Take(10)
            .Select(kv => new DashboardTopItem { Codigo = kv.Key, Nombre = string.IsNullOrWhiteSpace(kv.Value.Nombre) ? kv.Key : kv.Value.Nombre, Valor = kv.Value.Total })
            .ToList();

        datos.Rankings.Add(new DashboardRanking { Titulo = T("Dashboard.Top.ClientesPendiente", "Top 10 clientes con más pendiente de cobro"), Items = topClientes });
        datos.Rankings.Add(new DashboardRanking { Titulo = T("Dashboard.Top.ProveedoresPendiente", "Top 10 proveedores con más pendiente de pago"), Items = topProveedores });

        return datos;
    }

    /// <summary>
    /// Oportunidades y presupuestos del CRM. La lectura y la suma salen de
    /// <see cref="ReglasPanelDelCrm"/>.
    /// </summary>
    private DashboardDatos ObtenerCrm(DbConnection cn, int anio)
    {
        // The CRM data comes from AccessCrmPipelineRepository rather than from queries on this
        // connection. ReglasPanelDelCrm.Resumir combines it with the year, and this method only
        // formats the result. The "situación de hoy" and "del año" labels tell which figures are
        // current and which belong to the year.
        var datos = new DashboardDatos();
        var repositorio = new AccessCrmPipelineRepository();

        var oportunidades = repositorio.ObtenerParaElListado();
        var estados = repositorio.ObtenerEstadosDelPipeline();
        var (albaranesFacturados, avisoFacturado) = repositorio.ObtenerAlbaranesFacturados();
        if (avisoFacturado is not null)
        {
            datos.Avisos.Add(avisoFacturado);
        }

        var motivosDePerdida = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var motivo in repositorio.ObtenerMotivosDePerdida())
        {
            // Loss reasons with an empty id are skipped. A repeated id keeps the last name read.
            if (motivo.Id.Length > 0)
            {
                motivosDePerdida[motivo.Id] = motivo.Nombre;
            }
        }

        var resumen = ReglasPanelDelCrm.Resumir(oportunidades, estados, albaranesFacturados, anio, motivosDePerdida);
        var etiquetaDeHoy = T("Dashboard.Crm.DeHoy", "situación de hoy");
        var etiquetaDel = TF("Dashboard.Crm.DelAno", "del año {0}", anio);

        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Crm.EnElEmbudo", "En el embudo"),
            Valor = FormatearImporte(resumen.AbiertoTotal),
            Subtexto = TF("Dashboard.Crm.EnElEmbudo.Sub", "{0} oportunidades abiertas · {1}", FormatearEntero(resumen.AbiertasCuantas), etiquetaDeHoy),
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Crm.Ponderado", "Previsión ponderada"),
            Valor = FormatearImporte(resumen.AbiertoPonderado),
            Subtexto = TF("Dashboard.Crm.Ponderado.Sub", "importe × probabilidad · {0}", etiquetaDeHoy),
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Crm.GanadoEstimado", "Ganado (estimado)"),
            Valor = FormatearImporte(resumen.GanadoEstimado),
            Subtexto = TF("Dashboard.Crm.Ganado.Sub", "{0} ganadas · {1}", FormatearEntero(resumen.GanadasCuantas), etiquetaDel),
        });

        // When there is no estimate to compare against, desviacion is null and Subio is left null,
        // so the KPI shows no direction.
        var desviacion = ReglasPanelDelCrm.DesviacionPorCien(resumen.GanadoEstimado, resumen.GanadoFacturado);
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Crm.Facturado", "Facturado de verdad"),
            Valor = FormatearImporte(resumen.GanadoFacturado),
            Subtexto = desviacion is not null
                ? TF("Dashboard.Crm.Facturado.Sub", "{0} % sobre lo estimado · {1}", desviacion.Value.ToString("0.#", CultureInfo.CurrentCulture), etiquetaDel)
                : TF("Dashboard.Crm.Facturado.SinComparar", "no hay estimado con el que comparar · {0}", etiquetaDel),
            Subio = desviacion is not null ? desviacion.Value >= 0 : null,
            SubtextoEsBueno = desviacion is null || desviacion.Value >= 0,
        });
        // This KPI appears only when some won opportunities have no invoice, so the number of KPIs
        // on this tab can vary.
        if (resumen.GanadasSinFacturar > 0)
        {
            datos.Kpis.Add(new DashboardKpi
            {
                Etiqueta = T("Dashboard.Crm.SinFacturar", "Ganadas sin ninguna factura"),
                Valor = FormatearEntero(resumen.GanadasSinFacturar),
                Subtexto = TF("Dashboard.Crm.SinFacturar.Sub", "sin presupuesto enlazado o sin facturar todavía · {0}", etiquetaDel),
                Subio = false,
                SubtextoEsBueno = false,
            });
        }

        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Crm.Perdido", "Perdido"),
            Valor = FormatearImporte(resumen.PerdidoEstimado),
            Subtexto = TF("Dashboard.Crm.Perdido.Sub", "{0} perdidas · {1}", FormatearEntero(resumen.PerdidasCuantas), etiquetaDel),
            Subio = resumen.PerdidasCuantas > 0,
            SubtextoEsBueno = false,
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Crm.Conversion", "Conversión"),
            Valor = resumen.ConversionPorCien is not null ? resumen.ConversionPorCien.Value.ToString("0.#", CultureInfo.CurrentCulture) + " %" : T("Dashboard.Crm.NoSeSabe", "—"),
            Subtexto = resumen.ConversionPorCien is not null
                ? TF("Dashboard.Crm.Conversion.Sub", "ganadas sobre cerradas · {0}", etiquetaDel)
                : TF("Dashboard.Crm.Conversion.SinCerrar", "no se ha cerrado nada todavía · {0}", etiquetaDel),
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.Crm.DiasMedios", "Días medios hasta ganar"),
            Valor = resumen.DiasMediosHastaGanar is not null ? FormatearEntero(Math.Round(resumen.DiasMediosHastaGanar.Value)) : T("Dashboard.Crm.NoSeSabe", "—"),
            Subtexto = TF("Dashboard.Crm.DiasMedios.Sub", "de alta a cierre · {0}", etiquetaDel),
        });

        var barras = new List<DashboardBarraCategoria>();
        // One bar per pipeline stage, in the order Resumir returns them. The chart is omitted when
        // there are no stages.
        foreach (var tramo in resumen.Embudo)
        {
            barras.Add(new DashboardBarraCategoria { Etiqueta = tramo.Nombre, Valor = tramo.Total, ColorHex = "#2563EB" });
        }
        if (barras.Count > 0)
        {
            datos.SeriesCategorias.Add(new DashboardSerieCategorias
            {
                Titulo = TF("Dashboard.Crm.Embudo.Titulo", "El embudo por estado ({0})", etiquetaDeHoy),
                Barras = barras,
            });
        }

        var estimadoPorMes = new decimal[12];
        var facturadoPorMes = new decimal[12];
        // Copies at most 12 months. If PorMes has fewer entries, the remaining months stay at
        // zero.
        for (var i = 0; i < 12 && i < resumen.PorMes.Count; i++)
        {
            estimadoPorMes[i] = resumen.PorMes[i].Estimado;
            facturadoPorMes[i] = resumen.PorMes[i].Facturado;
        }
        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = TF("Dashboard.Crm.Serie.Estimado", "Ganado estimado {0}", anio),
            ColorHex = "#94A3B8",
            ValoresPorMes = estimadoPorMes,
        });
        datos.SeriesMensuales.Add(new DashboardSerieMensual
        {
            Etiqueta = TF("Dashboard.Crm.Serie.Facturado", "Facturado {0}", anio),
            ColorHex = "#2563EB",
            ValoresPorMes = facturadoPorMes,
        });

        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = TF("Dashboard.Crm.Top.Clientes", "Top 10 clientes por oportunidad abierta ({0})", etiquetaDeHoy),
            Items = ConvertirRanking(resumen.TopClientesAbierto),
        });
        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = TF("Dashboard.Crm.Top.Responsables", "Abierto por responsable ({0})", etiquetaDeHoy),
            Items = ConvertirRanking(resumen.PorResponsableAbierto),
        });
        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = TF("Dashboard.Crm.Top.Motivos", "Por qué se pierde ({0})", etiquetaDel),
            Items = ConvertirRanking(resumen.MotivosDePerdida, T("Dashboard.Crm.SinMotivo", "(sin motivo apuntado)")),
        });

        return datos;
    }

    /// <summary>
    /// Convierte las mediciones del Panel del CRM (<see cref="ReglasPanelDelCrm.FilaDeRanking"/>)
    /// en las filas de ranking de la pestaña CRM — nombre vacío significa "no lo sé", y la
    /// fila se enseña con un nombre por defecto traducible en vez de en blanco.
    /// </summary>
    private static List<DashboardTopItem> ConvertirRanking(List<ReglasPanelDelCrm.FilaDeRanking> filas, string? nombreSiVacio = null)
    {
        // Keeps the incoming order and values. Only a name of length zero is replaced, not a
        // whitespace one, and nothing is replaced when nombreSiVacio is null.
        var items = new List<DashboardTopItem>();
        foreach (var fila in filas)
        {
            var nombre = fila.Nombre;
            if (nombre.Length == 0 && nombreSiVacio is not null)
            {
                nombre = nombreSiVacio;
            }
            items.Add(new DashboardTopItem
            {
                Codigo = fila.Codigo,
                Nombre = nombre,
                Valor = fila.Valor,
                EsImporte = fila.EsImporte,
            });
        }
        return items;
    }

    private DashboardDatos ObtenerAlmacen(DbConnection cn)
    {
        // Both tables are required. Articulos is checked first, so its warning is the one shown
        // when both are missing.
        var datos = new DashboardDatos();
        var tablaArticulos = ResolverTablaExistente(cn, "Articulos");
        var tablaStocks = ResolverTablaExistente(cn, "Stocks");

        if (tablaArticulos is null)
        {
            datos.Avisos.Add(T("Dashboard.Aviso.SinArticulos", "No se ha encontrado la tabla Articulos."));
            return datos;
        }
        if (tablaStocks is null)
        {
            datos.Avisos.Add(T("Dashboard.Aviso.SinStocks", "No se ha encontrado la tabla Stocks — no se puede valorar el stock."));
            return datos;
        }

        // Stock actual por artículo, sumando todas sus filas de Stocks.
        var stockPorArticulo = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Adds up every Stocks row per trimmed article code, ignoring case. For example, rows of 5
        // and -2 for the same article give 3.
        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tablaStocks)))
        {
            var codigo = First(fila, "CodArticulo").Trim();
            if (string.IsNullOrWhiteSpace(codigo)) continue;
            var stockActual = FirstDecimal(fila, "StockActual");
            stockPorArticulo[codigo] = stockPorArticulo.GetValueOrDefault(codigo) + stockActual;
        }

        var numArticulos = 0;
        var sinStock = 0;
        var valorTotalStock = 0m;
        var porValorStock = new List<DashboardTopItem>();
        var porMenorStock = new List<DashboardTopItem>();

        foreach (var fila in LeerFilas(cn, "SELECT * FROM " + C(tablaArticulos)))
        {
            // CodArticulo is preferred over CodigoArticulo. Rows without a code are skipped before
            // counting.
            var codigo = First(fila, "CodArticulo", "CodigoArticulo").Trim();
            if (string.IsNullOrWhiteSpace(codigo)) continue;
            // The count is taken before the Stockable check, so Stockable articles still count in
            // "Nº artículos".
            numArticulos++;

            // Los artículos marcados como Stockable no entran en la valoración ni en los rankings.
            if (FirstBool(fila, "Stockable"))
            {
                continue;
            }

            var descripcion = First(fila, "Descripcion", "NombreArticulo");
            var precioCoste = FirstDecimal(fila, "PrecioCoste");
            // Un artículo puede no llevar registro propio en Stocks (nunca se le movió ni se inventarió) — tratado como 0, no como un error.
            var stockActual = stockPorArticulo.GetValueOrDefault(codigo);

            // Zero or negative stock counts as out of stock.
            if (stockActual <= 0) sinStock++;

            // For example, 3 units at a cost of 12.50 give 37.50. Negative stock gives a negative
            // value, which lowers the total.
            var valorStock = stockActual * precioCoste;
            valorTotalStock += valorStock;

            // Articles with zero value, because of no stock or no cost, are left out of the value
            // ranking. Negative values stay in it.
            if (valorStock != 0)
            {
                porValorStock.Add(new DashboardTopItem
                {
                    Codigo = codigo,
                    Nombre = string.IsNullOrWhiteSpace(descripcion) ? codigo : descripcion,
                    Valor = valorStock,
                });
            }

            // Every article that is not Stockable enters this list, including those with zero or
            // negative stock. The ascending order below puts the most negative stock first.
            porMenorStock.Add(new DashboardTopItem
            {
                Codigo = codigo,
                Nombre = string.IsNullOrWhiteSpace(descripcion) ? codigo : descripcion,
                Valor = stockActual,
                EsImporte = false,
            });
        }

        datos.Kpis.Add(new DashboardKpi { Etiqueta = T("Dashboard.NumArticulos", "Nº artículos"), Valor = FormatearEntero(numArticulos) });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.ValorStock", "Valor total del stock"),
            Valor = FormatearImporte(valorTotalStock),
            Subtexto = T("Dashboard.ValorStock.Sub", "Stock actual × Precio de coste"),
        });
        datos.Kpis.Add(new DashboardKpi
        {
            Etiqueta = T("Dashboard.ArticulosSinStock", "Artículos sin stock"),
            Valor = FormatearEntero(sinStock),
            Subio = sinStock > 0,
            SubtextoEsBueno = sinStock == 0,
        });

        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = T("Dashboard.Top.ArticulosValor", "Top 10 artículos por valor de stock"),
            Items = porValorStock.OrderByDescending(i => i.Valor).Take(10).ToList(),
        });
        datos.Rankings.Add(new DashboardRanking
        {
            Titulo = T("Dashboard.Top.ArticulosMenosStock", "Top 10 artículos con menos stock"),
            Items = porMenorStock.OrderBy(i => i.Valor).Take(10).ToList(),
        });

        return datos;
    }
}
