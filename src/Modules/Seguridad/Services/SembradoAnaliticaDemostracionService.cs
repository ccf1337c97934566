using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Services;

/// <summary>
/// Mete una analítica de prueba realista: centros de coste con grupos, la delegación de cada cliente,
/// ventas imputadas a su delegación, las compras de almacén con una regla, una plantilla por metros
/// con dos versiones, repartos de fin de mes, presupuestos y unidades para el coste unitario.
/// </summary>
/// <remarks>
/// No toca ningún saldo: imputa a centros de coste apuntes que ya existen; el debe y el haber de cada
/// cuenta quedan como estaban.
/// </remarks>
public sealed class SembradoAnaliticaDemostracionService
{
    /// <summary>Un único eje.</summary>
    private const string Eje = "1";

    /// <summary>
    /// Los pasos del sembrado, con los mensajes del progreso.
    /// </summary>
    public static readonly string[] PasosDelSembrado =
    {
        "Comprobando que la analítica está vacía",
        "Centros y grupos",
        "Ventas a la delegación de cada cliente",
        "Compras al almacén, con una regla",
        "Plantilla por metros, con dos versiones",
        "Repartos de fin de mes",
        "Presupuestos",
        "Unidades para el coste unitario"
    };

    /// <summary>
    /// Mete los datos SOLO si esta empresa no tiene analítica ninguna —ni un centro, ni una imputación,
    /// ni un presupuesto—. Si ya hay algo, no mete nada y lo dice.
    /// </summary>
    public Resultado Sembrar(EmpresaInfo empresa, DateTime hoy, Action<string>? avisar = null)
    {
        ArgumentNullException.ThrowIfNull(empresa);

        // Todo este sembrado trabaja sobre la empresa recibida por parámetro, así que se fija su motor.
        AppConfig.EstablecerMotorEmpresaActiva(empresa.Motor);

        var resultado = new Resultado();

        var progreso = new ProgresoDeSembrado(PasosDelSembrado, avisar);

        hoy = hoy.Date;
        var repo = new AccessAnaliticaRepository(() => DbEngineHelper.CrearConexionEmpresa(empresa));

        // ¿La analítica está vacía? Mira los centros, los grupos, las plantillas, las reglas, los
        // repartos, las imputaciones Y los presupuestos.
        progreso.Empieza("Comprobando que la analítica está vacía");

        List<(DateTime Fecha, object? Asiento, object? Seccion, object? NumApunte, string Cuenta, decimal Debe)>? apuntes;
        Dictionary<string, int> clientes;

        try
        {
            repo.AsegurarTablasDeLaAnalitica();

            var (_, imputaciones, _, _) = repo.LoDelInterruptor();
            if (imputaciones > 0) resultado.OcupadasQueHanImpedidoSembrar.Add($"imputaciones ({imputaciones})");
            if (repo.ObtenerCentros().Count > 0) resultado.OcupadasQueHanImpedidoSembrar.Add("centros de coste");
            if (repo.ObtenerGrupos().Count > 0) resultado.OcupadasQueHanImpedidoSembrar.Add("grupos de centros");
            if (repo.ObtenerPlantillas().Count > 0) resultado.OcupadasQueHanImpedidoSembrar.Add("plantillas de reparto");
            if (repo.ObtenerReglas().Count > 0) resultado.OcupadasQueHanImpedidoSembrar.Add("reglas de imputación");
            if (repo.ObtenerRepartos().Count > 0) resultado.OcupadasQueHanImpedidoSembrar.Add("repartos periódicos");
            // Budgets count as existing data too, checked for every year the sample would fill, so
            // a rerun never writes over a budget.
            foreach (var (ejercicio, _) in AnaliticaDemostracionEmpresa.LosPresupuestos(hoy))
                if (repo.PresupuestoDelEjercicio(ejercicio, 1, Eje).Count > 0) resultado.OcupadasQueHanImpedidoSembrar.Add($"presupuestos de {ejercicio}");

            // If anything already exists, nothing at all is written; the caller sees the list of
            // what blocked it, and that is not an error.
            if (resultado.NoSeHaHechoNada) return resultado;

            // Los clientes y los asientos de la demostración, para imputar las ventas. Se leen antes
            // de escribir, y en su propia conexión.
            using var cn = DbEngineHelper.CrearConexionEmpresa(empresa);
            // Clients and entries are read before any write, on their own connection, so later
            // steps work from the data as it stood before seeding.
            cn.Open();
            clientes = LosClientesDeLaDemostracion(cn);
            apuntes = LosApuntes(cn);
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("No se ha podido comprobar si la analítica está vacía, así que no se ha metido nada: " + DbEngineHelper.ExtraerDetalleError(ex));
            return resultado;
        }

        // Without the demo clients or entries there is nothing to attach sales to, so the step
        // stops here with a warning rather than an error.
        if (clientes.Count == 0 || apuntes.Count == 0)
        {
            resultado.Avisos.Add("Esta empresa no tiene los clientes o los asientos de la demostración, así que no se ha metido la analítica. Mete primero los datos de demostración completos.");
            return resultado;
        }

        progreso.Empieza("Centros y grupos");

        // ── Los centros y los grupos ──────────────────────────────────────────────────────────────
        try
        {
            // Con el interruptor apagado no se registra nada de las imputaciones.
            repo.GuardarElInterruptor(true);

            foreach (var grupo in AnaliticaDemostracionEmpresa.Grupos)
                repo.GuardarGrupo(grupo, esNuevo: true);

            var centros = AnaliticaDemostracionEmpresa.Centros(hoy);
            foreach (var centro in centros)
                repo.GuardarCentro(centro, esNuevo: true);

            resultado.Sembradas.Add($"grupos ({AnaliticaDemostracionEmpresa.Grupos.Count})");
            resultado.Sembradas.Add($"centros ({centros.Count})");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("Centros y grupos: " + DbEngineHelper.ExtraerDetalleError(ex));
            // Every later step imputes to these centres, so a failure here ends the run instead of
            // going on.
            return resultado; // sin centros no se puede imputar nada
        }

        progreso.Empieza("Ventas a la delegación de cada cliente");

        // ── La delegación de cada cliente, y las ventas a su centro ───────────────────────────────
        //
        // Sobre los apuntes que la demostración ya metió: a la delegación del cliente si la tiene.
        // Los que no la tienen se quedan sin centro a propósito, para el panel de pendientes.
        try
        {
            int conDelegacion = PonerElCentroALosClientes(empresa, clientes, hoy);
            resultado.Sembradas.Add($"clientes con su delegación ({conDelegacion})");

            var (imputadas, sinCentro) = ImputarLasVentas(empresa, apuntes, clientes, hoy);
            resultado.Sembradas.Add($"ventas imputadas ({imputadas})");
            if (sinCentro > 0)
                resultado.Avisos.Add($"{sinCentro} apunte(s) de venta se quedan SIN centro a propósito (clientes sin " +
                                     "delegación): son los que enseña el panel de pendientes.");
        }
        catch (Exception ex)
        {
            // A failure in sales is recorded but the run goes on; the rule, template and budgets
            // do not depend on sales imputations.
            resultado.Errores.Add("Ventas: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        // The earliest entry date is where the rule and the monthly allocations start. apuntes is
        // known to be non-empty here, so Min cannot throw.
        var desde = apuntes.Min(a => a.Fecha);
        // The last purchase date (accounts starting with 600) on or before today; with no
        // purchases it falls back to today. From that month on nothing is allocated, so the
        // warehouse keeps a balance of shared costs.
        var fiscal = apuntes.Where(a => a.Cuenta.StartsWith("600", StringComparison.Ordinal) && a.Fecha <= hoy)
                            .Select(a => a.Fecha).DefaultIfEmpty(hoy).Max();

        progreso.Empieza("Compras al almacén, con una regla");

        // ── La regla de las compras al almacén ────────────────────────────────────────────────────
        //
        // Se guarda la regla y se aplica a lo que ya hay, desde el primer apunte hasta hoy.
        try
        {
            int idRegla = repo.GuardarRegla(AnaliticaDemostracionEmpresa.LaRegla(), esNueva: true);
            int aplicadas = repo.RecalcularLaRegla(idRegla, desde, hoy, Eje).Item2;
            resultado.Sembradas.Add($"regla «compras al almacén» aplicada a {aplicadas} apunte(s)");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("Regla de las compras: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        progreso.Empieza("Plantilla por metros, con dos versiones");

        // ── La plantilla por metros, con dos versiones ────────────────────────────────────────────
        //
        // La cabecera con las líneas de siempre, y una versión de este año con sus propias líneas.
        int idPlantilla = 0;
        try
        {
            var plantilla = AnaliticaDemostracionEmpresa.LaPlantilla();
            // Las dos versiones se cuelgan de UNA plantilla: es para lo que sirven las versiones.
            idPlantilla = repo.GuardarPlantilla(plantilla, AnaliticaDemostracionEmpresa.LineasDeSiempre(), esNuevo: true);

            // The version must exist before the second save, because that save needs its id to
            // attach this year's lines to it.
            int idVersionActual = repo.GuardarVersion(AnaliticaDemostracionEmpresa.LaVersionDeEsteAno(idPlantilla, hoy), true);
            repo.GuardarPlantilla(new PlantillaDeReparto
            {
                IdPlantilla = idPlantilla, CodPlantilla = plantilla.CodPlantilla, Nombre = plantilla.Nombre,
                CodEje = plantilla.CodEje, Como = plantilla.Como, Activo = plantilla.Activo
            }, AnaliticaDemostracionEmpresa.LineasDeEsteAno(), esNuevo: false, idVersion: idVersionActual);
            resultado.Sembradas.Add("plantilla por metros (2 versiones)");

            // El centro «DEL06», con su detalle.
            var centroConDetalle = AnaliticaDemostracionEmpresa.Centros(hoy, conLaBaja: true).First(c => c.CodCentro == "DEL06");
            repo.GuardarCentro(centroConDetalle, esNuevo: false);
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("Plantilla: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        progreso.Empieza("Repartos de fin de mes");

        // ── Los repartos de fin de mes ────────────────────────────────────────────────────────────
        //
        // El reparto mensual, mes a mes. Desde el último mes con compras se deja sin repartir a
        // propósito, para que el almacén tenga saldo de comunes.
        if (idPlantilla > 0)
        {
            try
            {
                // The allocation is saved once, then run month by month. A failing month is
                // recorded and the loop goes on, so one bad month does not stop the others.
                repo.GuardarReparto(AnaliticaDemostracionEmpresa.ElReparto(idPlantilla), esNuevo: true);
                int meses = 0;
                decimal movidos = 0;
                var fallidos = new List<string>();

                foreach (var (inicio, fin) in AnaliticaDemostracionEmpresa.LosMesesQueSeReparten(desde, hoy, fiscal))
                {
                    try
                    {
                        var (_, apuntesMovidos, importe) = repo.EjecutarElReparto(inicio, fin, Eje, rehacerSiYaEsta: false);
                        // Only months that actually moved entries are counted, and only their
                        // amounts are summed.
                        if (apuntesMovidos > 0) { meses++; movidos += importe; }
                    }
                    catch (Exception ex)
                    {
                        fallidos.Add(inicio.ToString("MM/yyyy", CultureInfo.InvariantCulture) + ": " + ex.Message);
                    }
                }

                resultado.Sembradas.Add($"repartos de fin de mes ({meses}, {AnaliticaDemostracionEmpresa.Dinero(movidos)} movidos)");
                resultado.Avisos.Add("Desde " + fiscal.ToString("MM/yyyy", CultureInfo.CurrentCulture) +
                    " (el último mes con compras) se deja SIN repartir a propósito: el almacén tiene saldo, que es " +
                    "lo que enseñan el panel de comunes sin repartir y el panel resumen. Pruébalo con «Repartos de " +
                    "fin de mes».");
                if (fallidos.Count > 0)
                    resultado.Avisos.Add($"{fallidos.Count} mes(es) sin reparto: " + string.Join(" / ", fallidos.Take(3)) + (fallidos.Count > 3 ? "…" : ""));
            }
            catch (Exception ex)
            {
                resultado.Errores.Add("Repartos: " + DbEngineHelper.ExtraerDetalleError(ex));
            }
        }

        progreso.Empieza("Presupuestos");

        // ── Los presupuestos ──────────────────────────────────────────────────────────────────────
        try
        {
            int creados = 0;

            // Por cada ejercicio, el nuevo según lo real del ejercicio anterior. Si el anterior no
            // tiene nada, no se crea.
            foreach (var (ejercicio, importe) in AnaliticaDemostracionEmpresa.LosPresupuestos(hoy))
            {
                // Each year's budget is built from the actual figures of the year before; a year
                // with no actuals is skipped.
                var lineas = repo.LoRealDelEjercicio(ejercicio - 1, Eje);
                if (lineas.Count == 0) continue;

                var conFaltaEn = ReglasPresupuestoDelAnoAnterior.LoQueSeTraeDelAnoAnterior(
                    lineas, ejercicio - 1, ejercicio,
                    ElNivelDelPresupuesto.PorCentro, importe,
                    repo.PresupuestoDelEjercicio(ejercicio, 1, Eje), repo.ObtenerCentros());

                var filas = ReglasPresupuestoDelAnoAnterior.LasQueSeGraban(conFaltaEn)
                    .Select(f => new LoQueSeQuiereGrabar { CodCentro = f.CodCentro, Cuenta = f.Cuenta, Meses = f.Meses })
                    .ToList();
                // If nothing is left to save after the rules, the year is skipped without writing.
                if (filas.Count == 0) continue;

                repo.GrabarPresupuestos(ejercicio, 1, Eje, filas);
                creados += filas.Count;
            }

            // Un centro con su presupuesto a mano: «DEL05» (Málaga), en el ejercicio en curso, con una
            // anualidad de 42.000 € repartida en doce meses.
            decimal importeMalaga = new(42000);
            // This centre's budget is set by hand for the current year: 42,000 split over twelve
            // months, about 3,500 a month.
            repo.GuardarPresupuesto(hoy.Year, 1, Eje, "DEL05", "", importeMalaga,
                ReglasPresupuestos.ElAnualEnDoceMeses(importeMalaga), ComoVienenLosDoce.TodoIngreso);

            resultado.Sembradas.Add($"presupuestos ({creados} centro(s) desde lo real del año anterior, y Málaga a mano)");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("Presupuestos: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        progreso.Empieza("Unidades para el coste unitario");

        // ── Las unidades para el coste unitario, mes a mes ────────────────────────────────────────
        //
        // Cuántas personas hay en cada delegación y cuántos pedidos ha gestionado el almacén.
        try
        {
            int grabadas = 0;
            // GuardarUnidades returns how many months it stored; the sum is what the summary
            // reports.
            foreach (var (mes, etiqueta, texto, valores) in AnaliticaDemostracionEmpresa.LasUnidades(hoy))
                grabadas += repo.GuardarUnidades(mes, Eje, etiqueta, texto, valores);

            resultado.Sembradas.Add($"unidades para el coste unitario ({grabadas} meses: personas por delegación y " +
                "pedidos del almacén; a Zaragoza le falta el mes pasado a propósito, para ver el aviso)");
        }
        catch (Exception ex)
        {
            resultado.Errores.Add("Unidades: " + DbEngineHelper.ExtraerDetalleError(ex));
        }

        return resultado;
    }

    // ══════════════════════════════════════════════════════════════════════════════════════════════
    #region Los datos que se leen

    /// <summary>Los clientes de la demostración que ya hay en la empresa, por código.</summary>
    private static Dictionary<string, int> LosClientesDeLaDemostracion(DbConnection cn)
    {
        // Lo que hay en la empresa, por código.
        var enLaEmpresa = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT " + DbEngineHelper.Comillas("CodCliente") + " FROM " + DbEngineHelper.Comillas("Clientes");
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string codigo = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                // Codes are trimmed and blank ones skipped; the set ignores case, as the lookup
                // below does.
                if (!string.IsNullOrWhiteSpace(codigo)) enLaEmpresa.Add(codigo.Trim());
            }
        }

        // Y a cada uno, el ÍNDICE que tiene en la lista de clientes de la demostración: es el que
        // decide su delegación y el centro de sus ventas.
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var clientes = DatosDemostracionEmpresa.Clientes;
        for (int i = 0; i < clientes.Count; i++)
            if (enLaEmpresa.Contains(clientes[i].Codigo)) indices[clientes[i].Codigo] = i;

        return indices;
    }

    /// <summary>Los apuntes que ya hay en la empresa, con su saldo (debe menos haber).</summary>
    private static List<(DateTime Fecha, object? Asiento, object? Seccion, object? NumApunte, string Cuenta, decimal Debe)> LosApuntes(DbConnection cn)
    {
        string C(string x) => DbEngineHelper.Comillas(x);
        var apuntes = new List<(DateTime, object?, object?, object?, string, decimal)>();

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Seccion")}, {C("Apunte")}, {C("CodCuenta")}, " +
                          $"{C("CantidadD")}, {C("CantidadH")} FROM {C("Apuntes")}";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Entries with no date are dropped, since grouping and the monthly ranges need one.
            if (reader.IsDBNull(0)) continue;
            var fecha = Convert.ToDateTime(reader.GetValue(0), CultureInfo.InvariantCulture);
            var debe = reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture);
            var haber = reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetValue(6), CultureInfo.InvariantCulture);
            // Null entry, section and line numbers stay null so they can be passed back unchanged
            // when writing the imputation. The last value is debit minus credit, e.g. 0 debit and
            // 120 credit gives -120.
            apuntes.Add((fecha, reader.IsDBNull(1) ? null : reader.GetValue(1),
                               reader.IsDBNull(2) ? null : reader.GetValue(2),
                               reader.IsDBNull(3) ? null : reader.GetValue(3),
                               (Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture) ?? "").Trim(), debe - haber));
        }
        return apuntes;
    }

    #endregion
    // ══════════════════════════════════════════════════════════════════════════════════════════════
    #region Las delegaciones y las ventas

    // El centro de un cliente y el de una venta se calculan en un solo sitio —AnaliticaDemostracionEmpresa.

    /// <summary>
    /// Pone a cada cliente sembrado su delegación por defecto.
    /// Comprueba que la columna exista: en una empresa vieja puede faltar.
    /// </summary>
    private static int PonerElCentroALosClientes(EmpresaInfo empresa, Dictionary<string, int> indices, DateTime hoy)
    {
        string C(string x) => DbEngineHelper.Comillas(x);
        using var cn = DbEngineHelper.CrearConexionEmpresa(empresa);
        cn.Open();
        // Older companies may lack the default-centre column; then no client is changed and the
        // count is 0.
        if (!DbEngineHelper.ObtenerColumnasTabla(cn, "Clientes").ContainsKey("CentroCosteDefecto"))
            return 0;

        int cambiados = 0;
        foreach (var (codigo, indice) in indices)
        {
            var centro = AnaliticaDemostracionEmpresa.ElCentroDelCliente(indice, hoy);
            // An empty centre means this client gets no branch, and its sales stay without one.
            if (centro.Length == 0) continue;

            // No machaca lo que ya estuviera: solo pone donde no hay nada.
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C("Clientes")} SET {C("CentroCosteDefecto")} = {DbEngineHelper.Placeholder(1)} " +
                              $"WHERE {C("CodCliente")} = {DbEngineHelper.Placeholder(2)} " +
                              $"AND ({C("CentroCosteDefecto")} IS NULL OR {C("CentroCosteDefecto")} = '')";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), centro);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), codigo);
            cambiados += cmd.ExecuteNonQuery();
        }
        return cambiados;
    }

    /// <summary>
    /// Imputa las líneas de VENTAS (cuentas 7) al centro de la delegación de su cliente, al 100 %.
    /// </summary>
    /// <remarks>
    /// Apunte por apunte y en una sola transacción, sin anular ni reanotar los asientos.
    /// </remarks>
    private static (int imputadas, int sinCentro) ImputarLasVentas(
        EmpresaInfo empresa,
        List<(DateTime Fecha, object? Asiento, object? Seccion, object? NumApunte, string Cuenta, decimal Debe)> apuntes,
        Dictionary<string, int> indices, DateTime hoy)
    {
        int imputadas = 0;
        int sinCentro = 0;

        using var cn = DbEngineHelper.CrearConexionEmpresa(empresa);
        cn.Open();
        // All sales imputations go in one transaction: either every line is written or none is.
        using var tx = cn.BeginTransaction();
        try
        {
            // Se agrupan por asiento: la fecha, el número de asiento y la sección.
            foreach (var asientos in apuntes
                .GroupBy(a => (a.Fecha.Date, Convert.ToString(a.Asiento, CultureInfo.InvariantCulture), Convert.ToString(a.Seccion, CultureInfo.InvariantCulture))))
            {
                // El cliente del asiento: el primer 430. Si no hay ninguno, no se imputa.
                var cliente = asientos.Select(a => a.Cuenta).FirstOrDefault(c => c.StartsWith("430", StringComparison.Ordinal));
                // An entry with no 430 line has no client and is skipped whole; neither counted as
                // imputed nor as lacking a centre.
                if (cliente == null) continue;

                // Las líneas de las VENTAS (7…) con importe. Un cliente sin delegación NO se imputa:
                // se queda en los pendientes.
                foreach (var apunte in asientos.Where(a => a.Cuenta.StartsWith("7", StringComparison.Ordinal) && a.Debe != 0))
                {
                    var centro = indices.TryGetValue(cliente, out int indice)
                        ? AnaliticaDemostracionEmpresa.ElCentroDeLaVenta(indice, apunte.Fecha, hoy) : "";
                    if (centro.Length == 0) { sinCentro++; continue; }

                    // Each line goes 100% to the one centre, tagged as coming from the third
                    // party.
                    imputadas += AccessAnaliticaRepository.EscribirLasDeUnApunte(cn, tx, apunte.Fecha, apunte.Asiento, apunte.Seccion,
                        apunte.NumApunte, null, 1,
                        ReglasAnalitica.Repartir(apunte.Debe, new List<LineaDeReparto>
                        {
                            new() { CodEje = Eje, CodCentro = centro, Porcentaje = 100m }
                        }, OrigenDeLaImputacion.DelTercero));
                }
            }
            tx.Commit();
        }
        catch
        {
            // A rollback failure is swallowed so the original exception is the one rethrown.
            try { tx.Rollback(); } catch (Exception) { }
            throw;
        }

        return (imputadas, sinCentro);
    }

    #endregion
    // ══════════════════════════════════════════════════════════════════════════════════════════════

    /// <summary>Lo que ha hecho: por una parte lo metido, por otra lo que ya hay y por eso no se ha
    /// metido nada, y por otra los errores.</summary>
    public sealed class Resultado
    {
        public List<string> Sembradas { get; } = new();
        public List<string> Avisos { get; } = new();
        public List<string> Errores { get; } = new();

        /// <summary>
        /// Lo que ya hay en la empresa y por eso NO se ha metido nada.
        /// </summary>
        public List<string> OcupadasQueHanImpedidoSembrar { get; } = new();

        public bool ConError => Errores.Count > 0;

        /// <summary>«No se ha sembrado» no es un error: es que ya hay datos y no se tocan.</summary>
        public bool NoSeHaHechoNada => OcupadasQueHanImpedidoSembrar.Count > 0;

        public string Resumen()
        {
            // When blocked, the summary only lists what blocked it; the other lists are empty in
            // that case.
            if (NoSeHaHechoNada)
                return "NO se ha metido la analítica de demostración, porque esta empresa YA TIENE analítica: " +
                       string.Join(", ", OcupadasQueHanImpedidoSembrar) + ".";

            var partes = new List<string>();
            if (ConError) partes.Add("ATENCION, HAN QUEDADO COSAS SIN METER EN LA ANALITICA: " + string.Join(" / ", Errores));
            if (Sembradas.Count > 0) partes.Add("Analítica: " + string.Join(", ", Sembradas) + ".");
            if (Avisos.Count > 0) partes.AddRange(Avisos);
            // Errors go first so a partial run is noticed before what was written.
            return partes.Count == 0 ? "No se ha metido nada de la analítica." : string.Join(" ", partes);
        }
    }
}
