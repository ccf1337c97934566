using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed partial class AccessAnaliticaRepository
{
    /// <summary>
    /// Por qué un centro no puede llevar apuntes en <paramref name="fecha"/>,
    /// o «» si puede. Si la analítica no está encendida, vale siempre.
    /// <para>
    /// Con el centro vacío y <paramref name="mirarSiEsObligatorio"/>, mira si
    /// la cuenta lo exige y si alguna regla de imputación automática se lo
    /// daría al apunte por su cuenta, su concepto y su sección.
    /// </para>
    /// </summary>
    public string PorQueNoValeElCentro(string? centro, DateTime fecha,
        string? cuenta = null, string? concepto = null, string? seccion = null,
        bool mirarSiEsObligatorio = false)
    {
        using var cn = _crearConexion();
        cn.Open();
        // With analysis switched off, every centre is accepted, including an empty one on an
        // account that would require it.
        if (EstadoDeLaAnalitica(cn, null) == SolvaDor.Shared.Contabilidad.ComoEstaLaAnalitica.Apagada) return "";

        var cod = (centro ?? "").Trim();
        if (cod.Length > 0)
        {
            var encontrado = ObtenerCentros().FirstOrDefault(c =>
                string.Equals((c.CodCentro ?? "").Trim(), cod, System.StringComparison.OrdinalIgnoreCase));
            // A code that is not among the centres gets no reason here, so it passes this check,
            // as an empty code does.
            if (encontrado is null) return "";
            var queImpide = ReglasMaestroDeCentros.SePuedeEscribir(encontrado, fecha);
            return queImpide.SePuede ? "" : cod + ": " + queImpide.Motivo;
        }

        // An empty centre is only checked against the account when asked to. Otherwise it is
        // accepted.
        if (!mirarSiEsObligatorio) return "";
        var uso = ReglasAnalitica.QueHaceLaAnaliticaCon(cuenta, RangosDeLaEmpresa(cn, null));
        // Only an account whose usage is Obligatoria can require a centre. Any other usage accepts
        // an empty one.
        if (uso != UsoDeLaAnalitica.Obligatoria) return "";
        // A temporary line is built from the account, concept and section, so the automatic
        // allocation rules can be tried on it.
        var apuntillo = new ApunteConAnalitica
        {
            CodCuenta = cuenta ?? "",
            Descripcion = concepto ?? "",
            Seccion = LaSeccionComoNumero(seccion)
        };
        // If some automatic rule would give a centre to this line, an empty centre is accepted.
        return ReglasImputacionAutomatica.LaQueGana(ObtenerReglas(),
            ReglasImputacionAutomatica.LoQueSeSabeDeEsteApunte(apuntillo), null) != null
            ? "" : string.Format(LanguageService.T("Analitica.Tramos.FaltaElCentro",
                "La cuenta {0} tiene el centro obligatorio: escribe uno."), cuenta);
    }

    /// <summary>
    /// Comprueba el centro por defecto de una ficha antes de guardarla: si no
    /// vale a día de hoy, la ficha no se guarda y se cuenta por qué. Si el
    /// centro está vacío, no se mira nada.
    /// </summary>
    public static void ExigirQueElCentroDeLaFichaValga(string? centro)
    {
        // An empty or blank centre on an account card is not checked at all.
        if (string.IsNullOrWhiteSpace(centro)) return;
        // The check uses today's date and a repository created with its default constructor.
        // Account and concept are not passed, so whether a centre is required is not checked.
        var cod = new AccessAnaliticaRepository().PorQueNoValeElCentro(centro!, System.DateTime.Today);
        if (cod.Length > 0)
            throw new System.InvalidOperationException(string.Format(
                LanguageService.T("Analitica.Centros.Ficha.NoVale",
                    "El centro de coste por defecto no vale. {0}"), cod));
    }

    // -----------------------------------------------------------------
    //  GRUPOS
    // -----------------------------------------------------------------

    /// <summary>Crea (si <paramref name="esNuevo"/>) o cambia un grupo.</summary>
    public void GuardarGrupo(GrupoDeCentros grupo, bool esNuevo)
    {
        if (grupo is null) throw new System.ArgumentNullException(nameof(grupo));
        var cod = (grupo.CodGrupo ?? "").Trim();
        if (cod.Length == 0)
            throw new System.InvalidOperationException("El grupo necesita un código.");
        if ((grupo.Nombre ?? "").Trim().Length == 0)
            throw new System.InvalidOperationException("El grupo necesita un nombre.");

        var delEje = ReglasEjesAnaliticos.LosGruposDelEje(ObtenerGrupos(), grupo.CodEje);
        // The duplicate check is only done on creation, only within the group's own axis, and
        // ignores case and outer spaces.
        if (esNuevo && delEje.Any(g => string.Equals((g.CodGrupo ?? "").Trim(), cod,
            System.StringComparison.OrdinalIgnoreCase)))
            throw new System.InvalidOperationException("Ya hay un grupo con ese código.");

        // The parent is checked against the groups of the same axis. That is where
        // ReglasMaestroDeCentros decides whether hanging the group there is allowed.
        var queImpide = ReglasMaestroDeCentros.SePuedeColgarDe(cod, grupo.GrupoPadre, delEje);
        if (!queImpide.SePuede) throw new System.InvalidOperationException(queImpide.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        var datos = ReglasMaestroDeCentros.LoQueSeGuardaDeUnGrupo(grupo);
        if (esNuevo)
        {
            Ejecutar(cn, $"INSERT INTO {C(TablaGrupos)} ({string.Join(", ", datos.Select(c => C(c.Columna)))}) " +
                         $"VALUES ({string.Join(", ", datos.Select(_ => "?"))})",
                datos.Select(c => c.Valor).ToList());
            return;
        }
        // CodGrupo y CodEje son la clave de la fila: no se cambian, van en el WHERE.
        var quitadas = datos.Where(c => !string.Equals(c.Columna, "CodGrupo", System.StringComparison.OrdinalIgnoreCase)
                                        && !string.Equals(c.Columna, "CodEje", System.StringComparison.OrdinalIgnoreCase)).ToList();
        var ps = quitadas.Select(c => c.Valor).ToList();
        // These parameters are added after the SET values, in the order of the WHERE clause:
        // CodEje first, then CodGrupo.
        ps.Add((grupo.CodEje ?? "").Trim());
        ps.Add(cod);
        // If no row is updated, for example because the group does not exist on that axis, the
        // save fails instead of being silently ignored.
        ExigirUnaFila(
            EjecutarContando(cn,
            $"UPDATE {C(TablaGrupos)} SET {string.Join(", ", quitadas.Select(c => C(c.Columna) + " = ?"))} " +
            $"WHERE {C("CodEje")} = ? AND {C("CodGrupo")} = ?",
                ps), "guardar el grupo " + cod);
    }

    /// <summary>
    /// Quita un grupo del eje, si las reglas del maestro de centros lo
    /// permiten con los centros y grupos de ese eje.
    /// </summary>
    public void BorrarGrupo(string? codEje, string? codGrupo)
    {
        var cod = (codGrupo ?? "").Trim();
        // The group code is trimmed, and the check uses only the centres and groups of the given
        // axis.
        var queImpide = ReglasMaestroDeCentros.SePuedeBorrarElGrupo(cod,
            ReglasEjesAnaliticos.LosCentrosDelEje(ObtenerCentros(), codEje),
            ReglasEjesAnaliticos.LosGruposDelEje(ObtenerGrupos(), codEje));
        if (!queImpide.SePuede) throw new System.InvalidOperationException(queImpide.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        ExigirUnaFila(EjecutarContando(cn, $"DELETE FROM {C(TablaGrupos)} WHERE {C("CodEje")} = ? AND {C("CodGrupo")} = ?",
            new List<object?> { (codEje ?? "").Trim(), cod }), "borrar el grupo " + cod);
    }

    // -----------------------------------------------------------------
    //  EJES
    // -----------------------------------------------------------------

    /// <summary>
    /// Los ejes que hay. Si no hay tabla de ejes, salen los que da
    /// <see cref="ReglasEjesAnaliticos.LosQueHay"/> sin filas.
    /// </summary>
    public List<EjeAnalitico> ObtenerEjes()
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        return LeerEjesEn(cn, null);
    }

    private static List<EjeAnalitico> LeerEjesEn(DbConnection cn, DbTransaction? tx)
    {
        // With no axes table, the defaults are returned and no query is run.
        if (!ExisteTabla(cn, TablaEjes)) return ReglasEjesAnaliticos.LosQueHay(null);
        var filas = LeerEn(cn, tx, $"SELECT {C("CodEje")}, {C("Nombre")}, {C("Orden")} FROM {C(TablaEjes)}");
        var ejes = new List<EjeAnalitico>();
        foreach (var fila in filas)
            ejes.Add(new EjeAnalitico { CodEje = ATexto(fila, "CodEje"), Nombre = ATexto(fila, "Nombre"), Orden = AEntero(fila, "Orden") });
        return ReglasEjesAnaliticos.LosQueHay(ejes);
    }

    /// <summary>
    /// Crea o cambia un eje — sólo el nombre: su código no cambia. Si
    /// <paramref name="codEje"/> llega vacío, se crea uno con el código que
    /// da <see cref="ReglasEjesAnaliticos.ElCodigoDelSiguiente"/>. Devuelve el
    /// código con el que queda el eje.
    /// </summary>
    public string GuardarEje(string? codEje, string? nombre)
    {
        var cod = (codEje ?? "").Trim();
        // An empty code means a new axis. The code comes from the existing axes, and the new name
        // goes through the new-axis checks.
        if (cod.Length == 0)
            return CrearEjeConSuCodigo(ReglasEjesAnaliticos.ElCodigoDelSiguiente(ObtenerEjes()), nombre);

        var todos = ObtenerEjes();
        var prueba = new EjeAnalitico
        {
            CodEje = cod,
            Nombre = (nombre ?? "").Trim(),
            Orden = todos.FirstOrDefault(e => string.Equals(e.CodEje, cod, System.StringComparison.OrdinalIgnoreCase))?.Orden ?? 0
        };
        var queImpide = ReglasEjesAnaliticos.SePuedeGuardar(prueba, todos, esUnoNuevo: false);
        if (!queImpide.SePuede) throw new System.InvalidOperationException(queImpide.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // Existence is checked against the table, not against the list. The list can contain axes
        // that come from ReglasEjesAnaliticos.LosQueHay with no row, and those get inserted here
        // with their Orden.
        var habia = LeerEn(cn, null, $"SELECT {C("CodEje")} FROM {C(TablaEjes)} WHERE {C("CodEje")} = ?", new List<object?> { cod }).Count > 0;
        if (!habia)
        {
            Ejecutar(cn, $"INSERT INTO {C(TablaEjes)} ({C("CodEje")}, {C("Nombre")}, {C("Orden")}) VALUES (?,?,?)",
                new List<object?> { cod, prueba.Nombre, prueba.Orden });
            return cod;
        }
        ExigirUnaFila(
            EjecutarContando(cn, $"UPDATE {C(TablaEjes)} SET {C("Nombre")} = ? WHERE {C("CodEje")} = ?",
                new List<object?> { prueba.Nombre, cod }), "guardar el eje " + cod);
        return cod;
    }

    /// <summary>
    /// Da de alta un eje con el código que se le pasa, detrás del último
    /// Orden, tras comprobar que se puede guardar como nuevo. Devuelve el
    /// código.
    /// </summary>
    internal string CrearEjeConSuCodigo(string? codEje, string? nombre)
    {
        var todos = ObtenerEjes();
        var prueba = new EjeAnalitico
        {
            CodEje = (codEje ?? "").Trim(),
            Nombre = (nombre ?? "").Trim(),
            Orden = todos.Select(e => e.Orden).DefaultIfEmpty(0).Max() + 1
        };
        var queImpide = ReglasEjesAnaliticos.SePuedeGuardar(prueba, todos, esUnoNuevo: true);
        if (!queImpide.SePuede) throw new System.InvalidOperationException(queImpide.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        Ejecutar(cn, $"INSERT INTO {C(TablaEjes)} ({C("CodEje")}, {C("Nombre")}, {C("Orden")}) VALUES (?,?,?)",
            new List<object?> { prueba.CodEje, prueba.Nombre, prueba.Orden });
        return prueba.CodEje;
    }

    /// <summary>
    /// Cuántas filas de cada tabla de la analítica cuelgan del eje
    /// <paramref name="codEje"/>. Se mira tabla por tabla, sólo en las que
    /// existen y llevan la columna CodEje.
    /// </summary>
    public LoQueTieneUnEje LoQueTieneElEje(string? codEje)
    {
        var cod = (codEje ?? "").Trim();
        // The connection is not in a using block because the local function Cuantas captures it.
        // The finally block disposes it.
        var cn = _crearConexion();
        int Cuantas(string tabla)
        {
            // A table that is missing, or that has no CodEje column, counts as 0 rows and never
            // blocks deletion.
            if (!ExisteTabla(cn, tabla) || !TieneColumna(cn, tabla, "CodEje")) return 0;
            var filas = LeerEn(cn, null, $"SELECT COUNT(*) AS {C("Cuantas")} FROM {C(tabla)} WHERE {C("CodEje")} = ?", new List<object?> { cod });
            // If COUNT returns no row, this counts as 0.
            return filas.Count == 0 ? 0 : AEntero(filas[0], "Cuantas");
        }
        try
        {
            cn.Open();
            AsegurarTablas(cn);
            return new LoQueTieneUnEje
            {
                Centros = Cuantas("CentrosCoste"),
                Grupos = Cuantas(TablaGrupos),
                Imputaciones = Cuantas(TablaImputaciones),
                Reglas = Cuantas(TablaReglas) + Cuantas(TablaReglasDestinos),
                Plantillas = Cuantas(TablaPlantillas),
                Repartos = Cuantas(TablaRepartos) + Cuantas(TablaRepartosHechos),
                Presupuestos = Cuantas(TablaPresupuestos),
                Unidades = Cuantas(TablaUnidades)
            };
        }
        finally { cn?.Dispose(); }
    }

    /// <summary>Quita un eje, si las reglas lo permiten con lo que tiene colgado.</summary>
    public void BorrarEje(string? codEje)
    {
        var cod = (codEje ?? "").Trim();
        var queImpide = ReglasEjesAnaliticos.SePuedeBorrar(cod, LoQueTieneElEje(cod));
        if (!queImpide.SePuede) throw new System.InvalidOperationException(queImpide.Motivo);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        ExigirUnaFila(EjecutarContando(cn, $"DELETE FROM {C(TablaEjes)} WHERE {C("CodEje")} = ?", new List<object?> { cod }), "borrar el eje " + cod);
    }

    /// <summary>
    /// Lo que pasaría al meter la analítica de un Excel, sin escribir nada:
    /// cada fila contra los apuntes y las imputaciones del período del
    /// fichero, los centros y el bloqueo, en el eje <paramref name="codEje"/>.
    /// </summary>
    public List<FilaDeAnaliticaLeida> LoQueVaAPasarConLaAnalitica(
        IEnumerable<string[]> filas, Dictionary<string, int> donde, int primeraFila, string? codEje = null)
    {
        var eje = ReglasEjesAnaliticos.ElEje(codEje);
        var lista = filas?.ToList() ?? new List<string[]>();
        var periodo = ReglasImportarAnaliticaDeApuntes.ElPeriodoDelFichero(lista, donde);
        var centros = ObtenerCentros();
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // With no date that can be read, the preview is built against empty lines and allocations.
        // Rows are still evaluated, but there is nothing to match them against.
        return ReglasImportarAnaliticaDeApuntes.LoQueVaAPasar(
            lista, donde,
            periodo is null ? new List<ApunteConAnalitica>() : LeerApuntesConAnalitica(cn, null, periodo.Value.Desde, periodo.Value.Hasta, eje),
            periodo is null ? new List<(ClaveDeUnApunte, ImputacionAnalitica)>() : LasImputacionesEntre(cn, null, periodo.Value.Desde, periodo.Value.Hasta),
            centros, ElBloqueo(cn, null), primeraFila, eje);
    }

    /// <summary>
    /// Mete la analítica de un Excel en los apuntes del eje
    /// <paramref name="codEje"/>.
    /// <para>
    /// Todo en una sola transacción, con el bloqueo y los centros leídos
    /// dentro de ella. Los cambios quedan en el historial y se devuelve la
    /// cuenta de lo imputado, sustituido, igual y las filas que no valían.
    /// </para>
    /// </summary>
    public LoQueHaEntradoDeAnalitica ImportarAnaliticaDeApuntes(
        IEnumerable<string[]> filas, Dictionary<string, int> donde, int primeraFila, string? codEje = null)
    {
        var eje = ReglasEjesAnaliticos.ElEje(codEje);
        var lista = filas?.ToList() ?? new List<string[]>();
        // The column map is checked before any row is read for dates. A missing column is reported
        // as such, not as "no date".
        var queImpide = ReglasImportarAnaliticaDeApuntes.PorQueNoSePuedeLeerElFichero(donde);
        if (queImpide.Length > 0) throw new InvalidOperationException(queImpide);
        var periodo = ReglasImportarAnaliticaDeApuntes.ElPeriodoDelFichero(lista, donde);
        if (periodo is null)
            throw new InvalidOperationException("El fichero no tiene ninguna fecha que se entienda.");

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        // If analysis is switched off, this throws before any transaction is opened, so nothing is
        // written.
        ExigirQueEsteEncendida(cn, null);
        using var tx = cn.BeginTransaction();
        try
        {
            var imputacionesAntes = LasImputacionesEntre(cn, tx, periodo.Value.Desde, periodo.Value.Hasta);
            var apuntesConAnalitica = LeerApuntesConAnalitica(cn, tx, periodo.Value.Desde, periodo.Value.Hasta, eje);
            // Lines that share a key are folded into one, and the first one read wins.
            // ToDictionary would throw on a duplicate key, so the grouping is needed.
            var apuntesPorClave = apuntesConAnalitica
                .GroupBy(a => ClaveDeUnApunte.De(a.FechaAsiento, a.Asiento, a.Seccion, a.Apunte))
                .ToDictionary(g => g.Key, g => g.First());
            // The locks and centres are read with the same transaction as the writes, so the plan
            // and the writes see the same data.
            var planDeLaminut = ReglasImportarAnaliticaDeApuntes.LoQueVaAPasar(
                lista, donde, apuntesConAnalitica, imputacionesAntes, LeerCentrosEn(cn, tx), ElBloqueo(cn, tx), primeraFila, eje);
            var queSeEscribe = ReglasImportarAnaliticaDeApuntes.LoQueSeEscribe(planDeLaminut, eje);

            foreach (var (clave, reparto) in queSeEscribe)
            {
                // The line's allocations on this axis are deleted before the new split is written,
                // so the result replaces them rather than adding to them. Both steps run in the
                // same transaction.
                BorrarLasDeUnApunte(cn, tx, clave.FechaAsiento, clave.Asiento, clave.Seccion, clave.Apunte, eje);
                EscribirLasDeUnApunte(cn, tx, clave.FechaAsiento, clave.Asiento, clave.Seccion, clave.Apunte,
                    apuntesPorClave.TryGetValue(clave, out var apunte) ? apunte.FechaAnalitica : null,
                    apunte?.MesesAnalitica ?? 1, reparto);
            }
            // This is read back inside the transaction, after the writes, so the history compares
            // the state before and after this import. Changes made by others after the commit are
            // not included.
            var huellasDespues = LasImputacionesEntre(cn, tx, periodo.Value.Desde, periodo.Value.Hasta);
            DejarEnElHistorialLoQueHaCambiado(cn, tx, imputacionesAntes, huellasDespues,
                PorQueCambioLaAnalitica.Importacion, queSeEscribe.Keys.ToList());
            // The counts come from the plan, not from the database, and are only returned after a
            // successful commit.
            tx.Commit();
            var (imputados, sustituidos, iguales, malos) = ReglasImportarAnaliticaDeApuntes.LaCuenta(planDeLaminut);
            return new LoQueHaEntradoDeAnalitica { Imputados = imputados, Sustituidos = sustituidos, Iguales = iguales, FilasMalas = malos };
        }
        catch
        {
            // A failed rollback is ignored, so the caller gets the exception that broke the
            // import, not the rollback error.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Los apuntes del período a los que les falta la analítica en el eje
    /// <paramref name="codEje"/>.
    /// </summary>
    public List<ApunteConAnalitica> LosPendientesDelPeriodo(DateTime desde, DateTime hasta, string? codEje = null)
    {
        var eje = ReglasEjesAnaliticos.ElEje(codEje);
        return ReglasPanelesDeAnalitica.LosPendientes(ApuntesConAnalitica(desde, hasta, eje));
    }
}
