using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// <para>
/// EL CRM DE DEMOSTRACIÓN DE UNA EMPRESA (<c>CRMOportunidades</c> + su actividad), que se mete
/// DESDE <c>Herramientas · Demostración</c> cuando el CRM no se ha probado todavía.
/// </para>
/// <para>
/// <b>QUÉ HACE, Y LO QUE NO.</b> No borra NINGUNA oportunidad existente y TAMPOCO las actividades que
/// pertenezcan a ellas (<c>IdOportunidad &gt; 0</c>). Si el CRM no está vacío, NO se mete nada y se lo
/// dice al usuario con las tablas que ya tienen datos.
/// </para>
/// </summary>
public sealed class SembradoCrmDemostracionService
{
    // Los pasos que cuenta el aviso de progreso, en el orden en que se meten.
    public static readonly string[] PasosDelSembrado =
    {
        "Comprobando que el CRM está vacío",
        "Oportunidades del embudo",
        "Actividades, vencidas y próximas",
        "Enlace con los presupuestos ya sembrados",
    };

    public const string TablaOportunidades = "CRMOportunidades";
    public const string TablaActividades = "Incidencias";

    // CUÁNTOS presupuestos, como mucho, se enlazan con una oportunidad de las ganadas.
    public const int PresupuestosQueSeEnlazan = 8;

    /// <summary>
    /// Lo que ha pasado al meter el CRM de demostración en una empresa, con el detalle de LO QUE NO SE
    /// HA HECHO: el aviso no puede decir «hecho» lo que quede a medias.
    /// </summary>
    public sealed class Resultado
    {
        public List<string> Sembradas { get; } = new();
        public List<string> NoExisten { get; } = new();
        public List<string> Avisos { get; } = new();
        public List<string> Errores { get; } = new();
        public List<string> OcupadasQueHanImpedidoSembrar { get; } = new();

        public bool ConError => Errores.Count > 0;
        /// <summary>
        /// This is true only when existing data blocked the seeding. Errors are reported through
        /// ConError instead.
        /// </summary>
        public bool NoSeHaHechoNada => OcupadasQueHanImpedidoSembrar.Count > 0;

        public string Resumen()
        {
            // A blocked seeding takes precedence: the summary then mentions nothing else.
            if (NoSeHaHechoNada)
                return "NO se ha metido el CRM de demostración, porque esta empresa YA TIENE datos de CRM: "
                    + string.Join(", ", OcupadasQueHanImpedidoSembrar) + ".";

            var partes = new List<string>();
            if (ConError)
                partes.Add("ATENCION, HAN QUEDADO COSAS SIN METER: " + string.Join(" / ", Errores));
            if (Sembradas.Count > 0)
                partes.Add("CRM: " + string.Join(", ", Sembradas) + ".");
            if (NoExisten.Count > 0)
                partes.Add("No existen en esta base de datos: " + string.Join(", ", NoExisten) + ".");
            if (Avisos.Count > 0)
                partes.AddRange(Avisos);

            // Example: with no lists filled, the text says nothing was added instead of returning
            // an empty string.
            return partes.Count == 0 ? "No se ha metido nada del CRM." : string.Join(" ", partes);
        }
    }

    /// <summary>
    /// Mete las oportunidades de venta y la actividad de demostración del CRM. Si falta la tabla
    /// <c>CRMOportunidades</c>, se crean antes las tablas del CRM.
    /// <para>
    /// Si <c>CRMOportunidades</c> ya tiene filas, o <c>Incidencias</c> ya tiene actividades con
    /// <c>IdOportunidad &gt; 0</c>, no se mete nada y se dice lo que ha impedido hacerlo.
    /// </para>
    /// </summary>
    public Resultado Sembrar(EmpresaInfo empresa, DateTime hoy, Action<string>? avisar = null)
    {
        ArgumentNullException.ThrowIfNull(empresa);

        AppConfig.EstablecerMotorEmpresaActiva(empresa.Motor);
        var resultado = new Resultado();
        var progreso = new ProgresoDeSembrado(PasosDelSembrado, avisar);

        using var cn = DbEngineHelper.CrearConexionEmpresa(empresa);
        cn.Open();

        // Table names are compared ignoring case, so the check doesn't depend on how the engine
        // reports their case.
        var tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);

        progreso.Empieza("Comprobando que el CRM está vacío");
        if (!tablas.Contains(TablaOportunidades))
        {
            // Si falta la tabla de oportunidades, se crean las del CRM antes de seguir.
            try
            {
                AccessCrmPipelineRepository.AsegurarTablasDelCrm(cn);
                // The set is read again because the one taken before creating the tables no longer
                // matches the database.
                tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                resultado.Errores.Add("No se han podido crear las tablas del CRM, así que no se ha metido nada: "
                    + DbEngineHelper.ExtraerDetalleError(ex));
                return resultado;
            }

            // The tables were just created but the opportunities table still isn't listed. This is
            // reported as missing, not as an error.
            if (!tablas.Contains(TablaOportunidades))
            {
                resultado.NoExisten.Add(TablaOportunidades);
                return resultado;
            }
        }

        try
        {
            if (CuantasFilas(cn, TablaOportunidades) > 0) resultado.OcupadasQueHanImpedidoSembrar.Add(TablaOportunidades);
            // El CRM de demostración SOLO se mete con la oportunidad y su actividad juntas: si ya hay
            // actividades colgadas de oportunidades, no sembramos.
            if (tablas.Contains(TablaActividades) && CuantasActividadesDeOportunidad(cn) > 0)
                resultado.OcupadasQueHanImpedidoSembrar.Add(TablaActividades + " (con oportunidad)");
        }
        catch (Exception ex)
        {
            // Si no se ha podido contar, no nos atrevemos a meter nada: las tablas pueden estar YA LLENAS
            // y el sembrado las dobla.
            resultado.Errores.Add("No se ha podido comprobar si el CRM está vacío, así que no se ha metido nada: "
                + DbEngineHelper.ExtraerDetalleError(ex));
        }

        // Stop if any table is occupied or the check itself failed. Seeding on top of unknown
        // contents could duplicate data.
        if (resultado.NoSeHaHechoNada || resultado.ConError)
            return resultado;

        // Se siembra sobre los clientes y representantes que ya tiene la empresa.
        var codigosClientes = LeerCodigos(cn, tablas, "Clientes", "CodCliente", 40);
        // Every opportunity needs a client code, so with no clients nothing is generated at all.
        if (codigosClientes.Count == 0)
        {
            resultado.Avisos.Add("Esta empresa no tiene clientes, así que no se ha metido el CRM. Mete primero los datos de demostración (los terceros y el catálogo).");
            return resultado;
        }

        var codigosRepresentantes = LeerCodigos(cn, tablas, "Representantes", "CodRepresentante", 6);

        progreso.Empieza("Oportunidades del embudo");
        var usuario = UsuarioActual();
        // hoy.Date drops the time of day, so the generated dates don't depend on when the seeding
        // runs.
        var oportunidades = CrmDemostracionEmpresa.Generar(codigosClientes, codigosRepresentantes, usuario, "COMERCIAL", hoy.Date);

        // Las oportunidades se meten UNA A UNA y se recoge el IdOportunidad del INSERT: sin él la actividad
        // de demostración no sabría a qué oportunidad colgarse.
        var idsInsertados = new List<int>();
        try
        {
            var columnasOportunidades = DbEngineHelper.ObtenerColumnasTabla(cn, TablaOportunidades);
            foreach (var o in oportunidades)
            {
                InsertarFila(cn, TablaOportunidades, columnasOportunidades,
                    new List<(string Nombre, object? Valor)>
                    {
                        ("CodCliente", o.CodCliente),
                        ("Titulo", o.Titulo),
                        ("Descripcion", o.Descripcion),
                        ("IdEstado", o.IdEstado),
                        ("ImporteEstimado", o.ImporteEstimado),
                        ("Probabilidad", o.Probabilidad),
                        ("FechaAlta", o.FechaAlta),
                        ("FechaCierrePrevista", o.FechaCierrePrevista),
                        ("FechaCierreReal", o.FechaCierreReal),
                        ("UsuarioCreador", o.UsuarioResponsable),
                        ("UsuarioResponsable", o.UsuarioResponsable),
                        ("CodRepresentante", o.CodRepresentante),
                        ("IdOrigen", o.IdOrigen),
                        ("Prioridad", o.Prioridad),
                        ("IdMotivoPerdida", o.IdMotivoPerdida),
                        ("Competidor", o.Competidor),
                        ("Archivada", o.Archivada),
                        ("FechaModificacion", o.FechaModificacion),
                        ("UsuarioModificacion", o.UsuarioResponsable)
                    });
                // The id is read straight after each insert, so idsInsertados stays in the same
                // order as oportunidades. The activities and the quote linking look it up by that
                // position.
                idsInsertados.Add(UltimoIdInsertado(cn));
            }
            resultado.Sembradas.Add($"{TablaOportunidades} ({oportunidades.Count})");
        }
        catch (Exception ex)
        {
            // Opportunities inserted before the failure stay in the table. Without their ids, no
            // activities or links are attempted.
            resultado.Errores.Add("Oportunidades: " + DbEngineHelper.ExtraerDetalleError(ex));
            return resultado;
        }

        progreso.Empieza("Actividades, vencidas y próximas");

        var actividades = CrmDemostracionEmpresa.GenerarActividades(oportunidades, usuario, hoy.Date);
        int sembradaActividades = 0;
        try
        {
            // A missing activity table is not an error. The opportunities already inserted remain
            // and the summary lists the table as missing.
            if (!tablas.Contains(TablaActividades))
            {
                resultado.NoExisten.Add(TablaActividades);
            }
            else
            {
                var columnasActividades = DbEngineHelper.ObtenerColumnasTabla(cn, TablaActividades);
                foreach (var a in actividades)
                {
                    // La actividad se enlaza con el id de la oportunidad de esta misma serie.
                    if (a.IndiceOportunidad < 0 || a.IndiceOportunidad >= idsInsertados.Count) continue;

                    InsertarFila(cn, TablaActividades, columnasActividades, new List<(string Nombre, object? Valor)>
                    {
                        ("CodCliente", a.CodCliente),
                        ("Tipo", a.Tipo),
                        ("Crea", a.Realiza),
                        ("Realiza", a.Realiza),
                        ("Fecha", a.Fecha),
                        ("Estado", a.Completada ? "C" : "A"),
                        ("Asunto", a.Asunto),
                        ("Observaciones", a.Observaciones),
                        ("IdOportunidad", idsInsertados[a.IndiceOportunidad]),
                        ("FechaVencimiento", a.FechaVencimiento),
                        ("Completada", a.Completada),
                        ("FechaCompletada", a.FechaCompletada),
                        ("Prioridad", a.Prioridad)
                    });
                    sembradaActividades++;
                }
                // The count is of activities actually inserted, which can be fewer than those
                // generated.
                resultado.Sembradas.Add($"{TablaActividades} ({sembradaActividades})");
            }
        }
        catch (Exception ex)
        {
            // A failure here doesn't stop the quote linking below, which only needs the
            // opportunity ids.
            resultado.Errores.Add("Actividades: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        // LO ÚLTIMO QUE SE TOCA: los presupuestos que ya existen se enlazan con una oportunidad de las que
        // se acaban de sembrar. No se meten presupuestos nuevos; si no se enlaza ninguno, un aviso lo dice.
        progreso.Empieza("Enlace con los presupuestos ya sembrados");
        try
        {
            int enlazados = EnlazarPresupuestos(cn, tablas, oportunidades, idsInsertados);
            resultado.Sembradas.Add($"presupuestos enlazados ({enlazados})");
            if (enlazados == 0)
                resultado.Avisos.Add("No se ha podido enlazar ningún presupuesto con una oportunidad, así que la columna «Facturado» del panel y de los informes saldrá a cero. Suele ser que esta empresa todavía no tiene los documentos de demostración.");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("Enlace con presupuestos: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        return resultado;
    }

    /// <summary>
    /// Enlaza, en las oportunidades GANADAS, hasta <see cref="PresupuestosQueSeEnlazan"/> presupuestos libres
    /// con el identificador de la oportunidad de la serie.
    /// </summary>
    private static int EnlazarPresupuestos(DbConnection cn, HashSet<string> tablas,
        IReadOnlyList<OportunidadDemostracion> oportunidades, IReadOnlyList<int> ids)
    {
        if (!tablas.Contains("VenPrev")) return 0;
        if (!DbEngineHelper.ObtenerColumnasTabla(cn, "VenPrev").ContainsKey("IdOportunidad")) return 0;

        int enlazados = 0;
        // SOLO LAS GANADAS LLEVAN PRESUPUESTO, y las de cierre más reciente primero.
        var porImporte = Enumerable.Range(0, oportunidades.Count)
            .OrderByDescending(k => oportunidades[k].FechaCierreReal ?? DateTime.MinValue).ToArray();
        foreach (var indice in porImporte)
        {
            // The quote limit (PresupuestosQueSeEnlazan) counts only successful links, not the
            // opportunities looked at.
            if (enlazados >= PresupuestosQueSeEnlazan) break;
            // Only opportunities with IdEstado "GANADO" that also received an id take part.
            if (oportunidades[indice].IdEstado != "GANADO" || indice >= ids.Count) continue;

            // EL PRESUPUESTO QUE YA HAYA LLEVADO A FACTURA; y si no, el primer presupuesto del cliente que
            // esté libre.
            var (codCliente, numero) = ElPresupuestoQueLlegoAFactura(cn, tablas,
                oportunidades[indice].CodCliente, oportunidades[indice].FechaCierreReal ?? oportunidades[indice].FechaModificacion);
            // Fallback: if no invoiced quote matches, take any still unlinked quote of the same
            // client.
            if (codCliente is null)
                (codCliente, numero) = PrimerPresupuestoLibre(cn, oportunidades[indice].CodCliente);

            if (codCliente is not null)
            {
                using var upd = cn.CreateCommand();
                upd.CommandText = $"UPDATE {DbEngineHelper.Comillas("VenPrev")} " +
                                  $"SET {DbEngineHelper.Comillas("IdOportunidad")} = {DbEngineHelper.Placeholder(1)} " +
                                  $"WHERE {DbEngineHelper.Comillas("CodCliente")} = {DbEngineHelper.Placeholder(2)} " +
                                  $"AND {DbEngineHelper.Comillas("Numero")} = {DbEngineHelper.Placeholder(3)}";
                DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(1), ids[indice]);
                DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(2), codCliente);
                DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(3), numero);
                // The link is counted only when the UPDATE really changed a row.
                if (upd.ExecuteNonQuery() > 0) enlazados++;
            }
        }

        return enlazados;
    }

    /// <summary>
    /// El presupuesto del cliente que LLEGÓ A FACTURA: el número de pedido de un albarán de venta con
    /// factura y fecha de factura que coincide con un presupuesto todavía sin enlazar. De entre ellos, el
    /// del mismo año que <paramref name="cuando"/> y, después, el de fecha más cercana.
    /// <para>
    /// La tabla de los albaranes se lee de <c>VenAlba</c>; sin las columnas no hay filtro y se devuelve nulo.
    /// </para>
    /// </summary>
    private static (string? CodCliente, int Numero) ElPresupuestoQueLlegoAFactura(
        DbConnection cn, HashSet<string> tablas, string codCliente, DateTime cuando)
    {
        if (!tablas.Contains("VenAlba")) return (null, 0);
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, "VenAlba");
        if (!columnas.ContainsKey("NumPedido") || !columnas.ContainsKey("NumFactura")
            || !columnas.ContainsKey("FechaFactura")) return (null, 0);

        var conFactura = new List<(int Numero, DateTime Fecha)>();
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("NumPedido")}, {DbEngineHelper.Comillas("NumFactura")}, {DbEngineHelper.Comillas("FechaFactura")} FROM {DbEngineHelper.Comillas("VenAlba")} " +
                              $"WHERE {DbEngineHelper.Comillas("CodCliente")} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCliente);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Rows with no order number or no invoice date can't be matched or ranked, so they
                // are skipped.
                if (rd.IsDBNull(0) || rd.IsDBNull(2)) continue;
                int numero = Convert.ToInt32(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
                string factura = rd.IsDBNull(1) ? "" : (Convert.ToString(rd.GetValue(1), System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
                // An invoice number that is empty or "0", or an order number of 0 or less, counts
                // as not invoiced.
                if (numero <= 0 || factura.Length == 0 || factura == "0") continue;
                conFactura.Add((numero, Convert.ToDateTime(rd.GetValue(2), System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        // Only quotes with IdOportunidad null or 0 are free, so a quote already linked earlier in
        // this run is not reused.
        var libres = new HashSet<int>();
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("Numero")} FROM {DbEngineHelper.Comillas("VenPrev")} " +
                              $"WHERE {DbEngineHelper.Comillas("CodCliente")} = {DbEngineHelper.Placeholder(1)} " +
                              $"AND ({DbEngineHelper.Comillas("IdOportunidad")} IS NULL OR {DbEngineHelper.Comillas("IdOportunidad")} = 0)";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCliente);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                if (!rd.IsDBNull(0)) libres.Add(Convert.ToInt32(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture));
        }

        // Quotes from the same year as cuando come first, then the closest date. Example: with
        // cuando in year Y, an invoice 200 days later in Y wins over one 10 days earlier in Y-1.
        var escogido = conFactura
            .Where(f => libres.Contains(f.Numero))
            .OrderBy(f => f.Fecha.Year == cuando.Year ? 0 : 1)
            .ThenBy(f => Math.Abs((f.Fecha - cuando).TotalDays))
            .Select(f => (int?)f.Numero)
            .FirstOrDefault();

        // (null, 0) means nothing matched, and the caller then falls back to the first free quote.
        return escogido is null ? (null, 0) : (codCliente, escogido.Value);
    }

    /// <summary>El primer presupuesto del cliente que no está ya enlazado, por el orden en que la base lo tenga.</summary>
    private static (string? CodCliente, int Numero) PrimerPresupuestoLibre(DbConnection cn, string codCliente)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("CodCliente")}, {DbEngineHelper.Comillas("Numero")} " +
                          $"FROM {DbEngineHelper.Comillas("VenPrev")} " +
                          $"WHERE {DbEngineHelper.Comillas("CodCliente")} = {DbEngineHelper.Placeholder(1)} " +
                          $"AND ({DbEngineHelper.Comillas("IdOportunidad")} IS NULL " +
                          $"OR {DbEngineHelper.Comillas("IdOportunidad")} = 0)";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCliente);
        using var rd = cmd.ExecuteReader();
        return rd.Read()
            ? (Convert.ToString(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture),
               Convert.ToInt32(rd.GetValue(1), System.Globalization.CultureInfo.InvariantCulture))
            : (null, 0);
    }

    private static string UsuarioActual()
    {
        try
        {
            string u = AppSession.UsuarioActualOElDeWindows() ?? "";
            // A blank user name, or any exception when reading it, gives "DEMO".
            return string.IsNullOrWhiteSpace(u) ? "DEMO" : u.Trim();
        }
        catch (Exception)
        {
            return "DEMO";
        }
    }

    /// <summary>Hasta <paramref name="cuantos"/> códigos de <paramref name="tabla"/> que existan en esta empresa.</summary>
    private static List<string> LeerCodigos(DbConnection cn, HashSet<string> tablas, string tabla, string columna, int cuantos)
    {
        var codigos = new List<string>();
        // A missing table gives an empty list, and so does any read error caught below.
        if (!tablas.Contains(tabla)) return codigos;
        try
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT " + DbEngineHelper.Comillas(columna) + " FROM " + DbEngineHelper.Comillas(tabla);
            using var rd = cmd.ExecuteReader();
            // Reading stops after cuantos codes, for example 40 clients. Blank codes are skipped
            // and don't count towards the limit.
            while (rd.Read() && codigos.Count < cuantos)
            {
                string v = Convert.ToString(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                if (!string.IsNullOrWhiteSpace(v)) codigos.Add(v.Trim());
            }
        }
        catch (Exception) { }
        return codigos;
    }

    private static int CuantasFilas(DbConnection cn, string tabla)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM " + DbEngineHelper.Comillas(tabla);
        object? resultado = cmd.ExecuteScalar();
        // A null or DBNull count is taken as 0.
        return resultado == null || resultado == DBNull.Value ? 0 : Convert.ToInt32(resultado, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Cuántas filas de la actividad YA TIENEN oportunidad. Si hay alguna, la actividad del CRM ya se ha metido por su lado y no nos metemos encima.</summary>
    private static int CuantasActividadesDeOportunidad(DbConnection cn)
    {
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, TablaActividades);
        // Without an IdOportunidad column no activity can belong to an opportunity, so it returns
        // 0 and doesn't block seeding.
        if (!columnas.ContainsKey("IdOportunidad")) return 0;

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {DbEngineHelper.Comillas(TablaActividades)} " +
                          $"WHERE {DbEngineHelper.Comillas("IdOportunidad")} > 0";
        object? resultado = cmd.ExecuteScalar();
        return resultado == null || resultado == DBNull.Value ? 0 : Convert.ToInt32(resultado, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>El identificador que ha recibido la última fila metida.</summary>
    private static int UltimoIdInsertado(DbConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.EsPostgres ? "SELECT lastval()" : "SELECT @@IDENTITY";
        object? resultado = cmd.ExecuteScalar();
        // On PostgreSQL this runs lastval(), otherwise @@IDENTITY, and both depend on the INSERT
        // just run on this same connection. A null or DBNull result becomes 0.
        return resultado == null || resultado == DBNull.Value ? 0 : Convert.ToInt32(resultado, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Mete una fila SÓLO con las columnas que la tabla tenga (las demás se quedan por defecto), así no
    /// depende de que la tabla traiga exactamente todas las columnas de la clase. Devuelve false si no había
    /// ninguna columna conocida que rellenar.
    /// </summary>
    private static bool InsertarFila(DbConnection cn, string tabla, Dictionary<string, int> columnas,
        List<(string Nombre, object? Valor)> fila)
    {
        var columnasFinales = new List<string>();
        var valores = new List<object?>();

        foreach (var (nombre, valor) in fila)
        {
            // Columns the table lacks are dropped together with their value, so the column and
            // value lists stay aligned.
            if (!columnas.ContainsKey(nombre)) continue;
            columnasFinales.Add(DbEngineHelper.Comillas(nombre));
            valores.Add(valor);
        }

        // With no known column there is no valid INSERT, so it returns false without running
        // anything.
        if (columnasFinales.Count == 0) return false;

        // Placeholders are numbered from 1 in column order. For example, three columns give
        // Placeholder(1) to Placeholder(3), matching NombreParametro(i + 1).
        string placeholders = string.Join(", ", Enumerable.Range(1, columnasFinales.Count)
            .Select(DbEngineHelper.Placeholder));

        using var com = cn.CreateCommand();
        com.CommandText = $"INSERT INTO {DbEngineHelper.Comillas(tabla)} ({string.Join(", ", columnasFinales)}) VALUES ({placeholders})";
        for (int i = 0; i < valores.Count; i++)
            DbEngineHelper.AgregarParametro(com, DbEngineHelper.NombreParametro(i + 1), valores[i]);
        com.ExecuteNonQuery();
        return true;
    }
}
