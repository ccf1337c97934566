using SolvaDor.Shared.Contabilidad;
using SolvaDor.Modules.Contabilidad.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>
/// Lo que el programa hace con la analítica: los centros, sus grupos, las reglas que deciden qué
/// centros pone solo el programa, las plantillas de reparto y los repartos ejecutados.
/// </summary>
public sealed partial class AccessAnaliticaRepository
{
    /// <summary>
    /// Los centros del eje, y los que no tienen eje, con lo que se les ha imputado en el periodo. La suma
    /// se hace en la base, agrupando por centro. Los centros sin imputaciones salen con importe cero.
    ///
    /// Lee en la conexión y la transacción que se le dan, sin abrir ninguna por su cuenta.
    /// </summary>
    private static List<LoQueTieneUnCentro> LoQueTienenLosCentros(DbConnection cn, DbTransaction? tx, DateTime desde, DateTime hasta, string codEje)
    {
        // An empty or null axis falls back to axis "1". The public methods apply the same rule.
        var eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";

        var centros = new Dictionary<string, (bool comun, bool baja)>(StringComparer.OrdinalIgnoreCase);

        // Los centros del eje y los que no tienen eje.
        if (ExisteTabla(cn, "CentrosCoste"))
        {
            foreach (var c in LeerCentrosEn(cn, tx))
            {
                // Centres on another axis are skipped. A centre with an empty axis is kept for
                // every axis.
                if (!string.Equals((c.CodEje ?? "").Trim(), eje, StringComparison.OrdinalIgnoreCase) && (c.CodEje ?? "").Trim().Length > 0)
                    continue;
                centros[(c.CodCentro ?? "").Trim()] = (c.Tipo == TipoDeCentro.Comun, !c.Activo);
            }
        }

        // Lo imputado en el periodo sale de la tabla de imputaciones, aunque su centro no esté dado de alta.
        var lo = new List<LoQueTieneUnCentro>();
        // Without the postings table the result is empty, even for centres that are registered.
        if (!ExisteTabla(cn, TablaImputaciones)) return lo;

        var sql =
            $"SELECT {C("CodCentro")} AS {C("Centro")}, SUM({C("Importe")}) AS {C("Suma")} " +
            $"FROM {C(TablaImputaciones)} " +
            $"WHERE {C("CodEje")} = ? AND (({C(LaFechaDeLasImputaciones(cn))} >= ? AND {C(LaFechaDeLasImputaciones(cn))} <= ?) OR " +
            $"({C(LaFechaDeLasImputaciones(cn))} IS NULL AND {C("FechaAsiento")} >= ? AND {C("FechaAsiento")} <= ?)) " +
            $"GROUP BY {C("CodCentro")}";

        // Both ends are truncated to the day and included. If the date column stores a time,
        // entries after midnight on the last day do not match.
        foreach (var f in LeerEn(cn, tx, sql, new List<object?> { eje, desde.Date, hasta.Date, desde.Date, hasta.Date }))
        {
            var codCentro = ATexto(f, "Centro");
            // Postings with an empty centre code are left out of the result.
            if (codCentro.Length == 0) continue;
            // A code that is not among the listed centres gets default values, so it is shown as
            // neither common nor inactive.
            var en = centros.TryGetValue(codCentro, out var ya) ? ya : default;
            lo.Add(new LoQueTieneUnCentro
            {
                CodEje = eje,
                CodCentro = codCentro,
                Importe = ADecimal(f, "Suma"),
                EsComun = en.comun,
                EstaDeBaja = en.baja
            });
        }

        // Registered centres with no postings are added with zero. Codes are compared ignoring
        // case, so a posted code is never listed twice.
        foreach (var kv in centros)
            if (!lo.Any(x => string.Equals(x.CodCentro, kv.Key, StringComparison.OrdinalIgnoreCase)))
                lo.Add(new LoQueTieneUnCentro { CodEje = eje, CodCentro = kv.Key, Importe = 0, EsComun = kv.Value.comun, EstaDeBaja = kv.Value.baja });
        return lo;
    }

    /// <summary>
    /// Lo que se repartiría en el periodo, SIN escribir nada: los repartos que se harían, lo que queda sin
    /// repartir, lo que espera al cierre y los centros con lo que tiene cada uno.
    /// </summary>
    public (List<LoQueHaceUnReparto> hecho, List<(string centro, decimal importe)> quedaSinRepartir, List<(string centro, decimal importe)> esperaAlCierre, List<LoQueTieneUnCentro> centros) SimularElReparto(
        DateTime desde, DateTime hasta, string codEje)
    {
        var eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        var centros = LoQueTienenLosCentros(cn, null, desde, hasta, eje);
        var repartos = ObtenerRepartos();
        var lineasPorPlantilla = LineasDeLasPlantillas(hasta);
        var plantillas = ObtenerPlantillas();
        // Las filas se leen desde el principio de la pasada que abarca este periodo.
        var desde0 = ReglasRepartosPeriodicos.ElPrincipioDeLaPasada(repartos, eje, desde, hasta);
        var filas = LasFilasDelPeriodo(cn, null, desde0, hasta, eje);

        var hecho = ReglasRepartosPeriodicos.LoQueSeVaARepartir(repartos, eje, filas, centros, desde, hasta,
            id => plantillas.FirstOrDefault(p => p.IdPlantilla == id),
            id => lineasPorPlantilla.TryGetValue(id, out var ls) ? ls : null, 0);
        return (hecho,
            ReglasRepartosPeriodicos.LoQueQuedaSinRepartir(filas, centros, hecho, desde, hasta),
            ReglasRepartosPeriodicos.LoQueEsperaAlCierre(filas, centros, hecho, desde, hasta),
            centros);
    }

    /// <summary>
    /// Lo que ya hay repartido para un periodo y eje: el Id del último reparto, su fecha, lo que se
    /// repartió y cuántas imputaciones hubo. Todo a cero si no hay ninguno.
    /// </summary>
    public (int idUltimoReparto, DateTime fechaDelReparto, decimal importeRepartido, int imputacionesNuevas) ElRepartoQueYaHay(
        DateTime desde, DateTime hasta, string codEje)
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        if (!ExisteTabla(cn, TablaRepartosHechos)) return (0, default, 0m, 0);

        var eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";
        var f = Leer(cn,
            $"SELECT {C("IdReparto")}, {C("Cuando")}, {C("Importe")}, {C(TablaImputaciones)} " +
            $"FROM {C(TablaRepartosHechos)} WHERE {C("CodEje")} = ? AND {C("FechaDesde")} = ? " +
            $"AND {C("FechaHasta")} = ? ORDER BY {C("IdReparto")} DESC",
            new List<object?> { eje, desde.Date, hasta.Date });
        // No allocation for exactly this axis and period returns zeros and a default date. Callers
        // tell this case apart by Id 0.
        if (f.Count == 0) return (0, default, 0m, 0);
        // A missing date falls back to today. A missing amount or count is read through the
        // helpers.
        return (AEntero(f[0], "IdReparto"), AFecha(f[0], "Cuando") ?? DateTime.Today, ADecimal(f[0], "Importe"), AEntero(f[0], TablaImputaciones));
    }

    /// <summary>
    /// Los repartos que ya se han hecho, del más reciente al más antiguo: el Id, el eje, el periodo que se
    /// repartió, cuándo se hizo, el usuario, lo que se repartió y cuántas imputaciones hubo.
    /// </summary>
    public List<(int IdReparto, string CodEje, DateTime Desde, DateTime Hasta, DateTime Hecho, string Usuario, decimal Movido, int Cuantas)> RepartosHechos()
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        var lista = new List<(int, string, DateTime, DateTime, DateTime, string, decimal, int)>();
        // Without the allocations table the list is empty.
        if (!ExisteTabla(cn, TablaRepartosHechos)) return lista;

        var filas = Leer(cn,
            $"SELECT {C("IdReparto")}, {C("CodEje")}, {C("FechaDesde")}, {C("FechaHasta")}, {C("Cuando")}, {C("Usuario")}, {C("Importe")}, {C(TablaImputaciones)} " +
            $"FROM {C(TablaRepartosHechos)} ORDER BY {C("IdReparto")} DESC", null);
        foreach (var f in filas)
            lista.Add((AEntero(f, "IdReparto"), ATexto(f, "CodEje"), AFecha(f, "FechaDesde") ?? DateTime.Today, AFecha(f, "FechaHasta") ?? DateTime.Today,
                AFecha(f, "Cuando") ?? DateTime.Today, ATexto(f, "Usuario"), ADecimal(f, "Importe"), AEntero(f, TablaImputaciones)));
        return lista;
    }

    #region La configuración de la analítica y su copia

    /// <summary>
    /// Toda la configuración de la analítica de este programa guardado: ejes, grupos, centros, plantillas
    /// con sus versiones y líneas, reglas, repartos y los rangos de cuentas de la empresa.
    /// </summary>
    public ConfiguracionDeAnalitica LaConfiguracion()
    {
        List<RangoDeCuentasAnaliticas> tramos;
        // This connection is closed before the Obtener calls, which are made outside it.
        using (var cn = _crearConexion())
        {
            cn.Open();
            AsegurarTablas(cn);
            tramos = RangosDeLaEmpresa(cn, null);
        }
        return new ConfiguracionDeAnalitica
        {
            Ejes = ObtenerEjes(), Grupos = ObtenerGrupos(), Centros = ObtenerCentros(),
            Plantillas = ObtenerPlantillas(), Versiones = VersionesDeLasPlantillas(), Lineas = LineasDeTodasLasVersiones(),
            Reglas = ObtenerReglas(), Repartos = ObtenerRepartos(),
            Tramos = tramos
        };
    }

    /// <summary>
    /// Lo que se pasaría de <paramref name="origen"/> a este programa, sin tocar nada.
    /// </summary>
    public List<LoQueSeCopia> LoQueVaAPasarAlCopiarDe(AccessAnaliticaRepository origen, QueSeQuiereCopiar quiere) =>
        ReglasCopiarConfiguracion.LoQueVaAPasar(origen.LaConfiguracion(), LaConfiguracion(), quiere, ReglasAnalitica.RangosDeFabrica());

    /// <summary>
    /// Copia a este programa guardado lo que de la configuración de <paramref name="origen"/> se puede
    /// copiar, y devuelve cada elemento con lo que ha pasado con él.
    /// </summary>
    public List<LoQueSeCopia> CopiarLaConfiguracionDe(AccessAnaliticaRepository origen, QueSeQuiereCopiar quiere)
    {
        var cfgDeLaPaginaWeb = origen.LaConfiguracion();
        var loDeEsteProgramaGuardado = LaConfiguracion();
        var lista = ReglasCopiarConfiguracion.LoQueVaAPasar(cfgDeLaPaginaWeb, loDeEsteProgramaGuardado, quiere, ReglasAnalitica.RangosDeFabrica());

        var idDe = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in loDeEsteProgramaGuardado.Plantillas) idDe[(p.CodPlantilla ?? "").Trim()] = p.IdPlantilla;
        // El Id aquí de una plantilla de la configuración de origen, por su código; 0 si no está.
        int IdDeLaPlantillaCopiada(int idOrigen)
        {
            var cod = (cfgDeLaPaginaWeb.Plantillas.FirstOrDefault(x => x.IdPlantilla == idOrigen)?.CodPlantilla ?? "").Trim();
            return cod.Length > 0 && idDe.TryGetValue(cod, out var id) ? id : 0;
        }

        // Los grupos que no se han podido copiar: los centros que cuelgan de ellos no se copian.
        var gruposFallidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only items marked SeCopia are attempted. The rest keep the state that LoQueVaAPasar gave
        // them.
        foreach (var d in lista.Where(x => x.Pasa == QuePasaAlCopiar.SeCopia))
        {
            try
            {
                switch (d.Origen)
                {
                    case EjeAnalitico ej: CrearEjeConSuCodigo(ej.CodEje, ej.Nombre); break;
                    case GrupoDeCentros gr: GuardarGrupo(gr, esNuevo: true); break;
                    case CentroDeCoste ctc:
                        // A centre is refused here only if its group failed earlier in this same
                        // loop. A group that comes later in the list, or is never tried, does not
                        // block its centres.
                        if (gruposFallidos.Contains((ctc.CodGrupo ?? "").Trim()))
                            throw new InvalidOperationException("Su grupo «" + ctc.CodGrupo!.Trim() + "» no se ha podido copiar.");
                        GuardarCentro(ctc, esNuevo: true); break;
                    case PlantillaDeReparto p:
                        var cabecera = ReglasCopiarConfiguracion.CopiaDe(p, 0);
                        // The base lines are looked up with the indexer, so a template with no
                        // entry for version 0 throws here. The catch below then marks the template
                        // as NoSePuede.
                        var lineas = cfgDeLaPaginaWeb.Lineas[(p.IdPlantilla, 0)]
                            .Select(ReglasCopiarConfiguracion.CopiaDe).ToList();
                        var idNueva = GuardarPlantilla(cabecera, lineas, esNuevo: true);
                        // The new Id replaces any Id of a template with the same code. Later rules
                        // and allocations in the loop can then point at the copied template.
                        idDe[p.CodPlantilla.Trim()] = idNueva;

                        if (cfgDeLaPaginaWeb.Versiones.TryGetValue(p.IdPlantilla, out var versiones))
                            foreach (var v in versiones.Where(ver => ver.IdVersion != 0))
                            {
                                var idver = GuardarVersion(ReglasCopiarConfiguracion.CopiaDe(v, idNueva), esNueva: true);
                                var lineasV = cfgDeLaPaginaWeb.Lineas.TryGetValue((p.IdPlantilla, v.IdVersion), out var ls2)
                                    ? ls2.Select(ReglasCopiarConfiguracion.CopiaDe).ToList() : new List<LineaDePlantilla>();
                                // La versión se copia aunque no tenga líneas; sólo se guardan las que tiene.
                                if (lineasV.Count > 0) GuardarPlantilla(ReglasCopiarConfiguracion.CopiaDe(p, idNueva), lineasV, esNuevo: false, idVersion: idver);
                            }
                        break;
                    case ReglaDeImputacion rg:
                        GuardarRegla(ReglasCopiarConfiguracion.CopiaDe(rg, rg.IdPlantilla > 0 ? IdDeLaPlantillaCopiada(rg.IdPlantilla) : 0, IdDeLaPlantillaCopiada), esNueva: true);
                        break;
                    case RepartoPeriodico rp:
                        GuardarReparto(ReglasCopiarConfiguracion.CopiaDe(rp, rp.IdPlantilla > 0 ? IdDeLaPlantillaCopiada(rp.IdPlantilla) : 0), esNuevo: true);
                        break;
                    case List<RangoDeCuentasAnaliticas> rangos:
                        GuardarRangos(rangos);
                        break;
                }
                // Each item is saved on its own, with no surrounding transaction. Items copied
                // before a failure stay copied.
                d.Pasa = QuePasaAlCopiar.Copiado;
            }
            catch (Exception ex)
            {
                d.Pasa = QuePasaAlCopiar.NoSePuede;
                d.PorQueNo = DbEngineHelper.ExtraerDetalleError(ex);
                // Only a failed group is recorded, so that its centres are refused instead of
                // being saved under a missing group.
                if (d.Origen is GrupoDeCentros grFallido) gruposFallidos.Add((grFallido.CodGrupo ?? "").Trim());
            }
        }
        return lista;
    }

    #endregion



    #region Qué pasaría con una factura

    /// <summary>
    /// Lo que el programa sabría de una factura con esta cuenta, este tercero y este artículo: el centro
    /// por defecto de cada uno, si existen, y las reglas, plantillas, rangos y ejes con que decidiría.
    /// <para>
    /// Se lee en una transacción que se deshace al salir: <b>no se escribe nada</b>.
    /// </para>
    /// </summary>
    public LoQueSabeElPrograma LoQueSabeParaProbar(string cuenta, string codTercero, bool esProveedor, string codArticulo)
    {
        var cuentaFija = (cuenta ?? "").Trim();
        var tercero = (codTercero ?? "").Trim();
        var articulo = (codArticulo ?? "").Trim();
        // Las plantillas se enseñan por su nombre.
        var nombreDePlantilla = ObtenerPlantillas().ToDictionary(p => p.IdPlantilla, ReglasPlantillasDeReparto.ComoSeLlama);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        using var tx = cn.BeginTransaction();
        try
        {
            var lo = LoDeLasReglas(cn, tx);
            // The lookups take arrays, so a single code is wrapped in one. A blank code is passed
            // as it is.
            var centrosDeCuenta = SolvaDor.Modules.Documentos.Repositories.AccessDocumentoRepository.ResolverCentrosCosteDefectoDeSubcuentas(
                cn, tx, new[] { cuentaFija });
            var centrosDeArticulo = SolvaDor.Modules.Documentos.Repositories.AccessDocumentoRepository.CentrosPorDefectoDeLosArticulos(
                cn, tx, new[] { articulo });

            bool Existe(string tabla, string columna, string valor)
            {
                // An empty value counts as existing, since there is nothing to check. A missing
                // table counts as not existing. Only a non-empty value in an existing table gets a
                // COUNT query.
                if (valor.Length == 0 || !ExisteTabla(cn, tabla)) return valor.Length == 0;
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(columna)} = ?");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), valor);
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }

            return new LoQueSabeElPrograma
            {
                CentroDeLaSubcuenta = centrosDeCuenta.TryGetValue(cuentaFija, out var ccc) ? ccc : "",
                CentroDelArticulo = centrosDeArticulo.TryGetValue(articulo, out var cca) ? cca : "",
                CentroDelTercero = tercero.Length == 0
                    ? ""
                    : SolvaDor.Modules.Documentos.Repositories.AccessDocumentoRepository.CentroPorDefectoDelTercero(
                        cn, tx, tercero, esProveedor),
                ExisteLaSubcuenta = Existe("SubCuentas08", "CodCuenta", cuentaFija),
                ExisteElArticulo = Existe("Articulos", "CodArticulo", articulo),
                ExisteElTercero = Existe(esProveedor ? "Proveedores" : "Clientes",
                    esProveedor ? "CodProveedor" : "CodCliente", tercero),
                Reglas = lo.Reglas,
                PlantillasConLineas = new HashSet<int>(lo.LineasPorPlantilla.Keys),
                Tramos = RangosDeLaEmpresa(cn, tx),
                TiposExcluidos = TiposAsiento.ExcluidosDeBalances.ToList(),
                NombresDePlantillas = nombreDePlantilla,
                Ejes = lo.Ejes
            };
        }
        finally { tx.Rollback(); }
    }

    #endregion


    #region Los centros de cada usuario

    /// <summary>
    /// Los centros asignados a cada usuario.
    /// </summary>
    public List<(string usuario, string codigo)> LosCentrosDeLosUsuarios()
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        var filas = new List<(string, string)>();
        // Without the table, no user has centres assigned.
        if (!ExisteTabla(cn, TablaCentrosDeUsuario)) return filas;
        foreach (var f in Leer(cn, $"SELECT {C("Usuario")}, {C("Codigo")} FROM {C(TablaCentrosDeUsuario)}", null))
            filas.Add((ATexto(f, "Usuario"), ATexto(f, "Codigo")));
        return filas;
    }

    /// <summary>Los centros que puede ver el usuario de la sesión (la regla, en <c>ReglasCentrosDelUsuario</c>).</summary>
    public HashSet<string> LosCentrosQueVeElUsuario()
    {
        // Without a session user, the name is null and the user is not an administrator.
        var quien = AppSession.CurrentUser?.Usuario;
        var administrador = AppSession.CurrentUser?.Administrador ?? false;
        return ReglasCentrosDelUsuario.LosQuePuedeVer(quien, administrador,
            LosCentrosDeLosUsuarios(), ObtenerCentros(), ObtenerGrupos());
    }

    /// <summary>
    /// Sustituye los centros asignados a un usuario por los marcados, si las reglas lo permiten.
    /// </summary>
    public void GuardarLosCentrosDeUnUsuario(string usuario, IEnumerable<string> codigos)
    {
        // Codes are trimmed, empties dropped and duplicates removed ignoring case. The inserts
        // below then never repeat a code.
        var markados = (codigos ?? Enumerable.Empty<string>())
            .Select(c => (c ?? "").Trim()).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Si las reglas no permiten guardarlo, no se toca lo que había.
        var adentro = ReglasCentrosDelUsuario.PorQueNoSePuedeGuardar(usuario,
            AppSession.CurrentUser?.Administrador ?? false, markados, ObtenerCentros(), ObtenerGrupos());
        // The check throws before any connection is opened, so the previous assignments stay as
        // they were.
        if (adentro.Length > 0) throw new InvalidOperationException(adentro);

        var u = usuario.Trim();
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        using var tx = cn.BeginTransaction();
        try
        {
            // The case-insensitive delete removes the user's rows however the name was stored. New
            // rows use the trimmed name as given.
            var upper = DbEngineHelper.EsPostgres ? "UPPER" : "UCase";
            // Delete and inserts share one transaction, so a failure leaves the old assignment
            // intact.
            EjecutarEn(cn, tx, $"DELETE FROM {C(TablaCentrosDeUsuario)} WHERE {upper}({C("Usuario")}) = ?",
                new List<object?> { u.ToUpperInvariant() });
            foreach (var c in markados)
                EjecutarEn(cn, tx, $"INSERT INTO {C(TablaCentrosDeUsuario)} ({C("Usuario")}, {C("Codigo")}) VALUES (?,?)",
                    new List<object?> { u, c });
            tx.Commit();
        }
        catch { try { tx.Rollback(); } catch (Exception) { } throw; }
    }

    #endregion

    /// <summary>
    /// Los repartos ya hechos del eje (el 1 si no se da ninguno), con el periodo de cada uno.
    /// </summary>
    private List<(int idReparto, DateTime desde, DateTime hasta)> LasPasadasDelEje(string codEje)
    {
        var eje = (codEje ?? "").Trim();
        if (eje.Length == 0) eje = "1";
        // The result keeps the newest-first order of RepartosHechos, and axes are compared
        // ignoring case.
        return RepartosHechos()
            .Where(p => string.Equals((p.CodEje ?? "").Trim(), eje, StringComparison.OrdinalIgnoreCase))
            .Select(p => (p.IdReparto, p.Desde, p.Hasta)).ToList();
    }
}
