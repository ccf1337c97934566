/*
 * Reads and writes the budget table, where each row holds one month's amount for a year, version,
 * axis code, center and account, and the units table, which holds monthly quantities per center
 * and unit of measure. It also reads the actual amounts for a year from the imputations. Each
 * public method opens its own connection from _crearConexion and calls AsegurarTablas before any
 * other query. Validation and the shape of the rows to write come from the Reglas* classes. Saves
 * that replace several rows use one transaction: they delete the rows for the key, insert the new
 * months and roll back on any exception. The private helpers at the end number the ? placeholders,
 * bind positional parameters and turn result rows into case-insensitive dictionaries.
 */
using System.Data.Common;
using System.Globalization;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Datos;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>El presupuesto de centros y cuentas, mes a mes, y las unidades que sale cada centro en cada mes.</summary>
public sealed partial class AccessAnaliticaRepository
{
    #region El presupuesto: el anual tecleado y los doce meses, por centro y cuenta

    /// <summary>El presupuesto del ejercicio y la versión, con los doce meses como vengan.</summary>
    private static List<LineaDePresupuesto> PresupuestoEn(DbConnection cn, DbTransaction? tx,
        int ejercicio, int version, string codEje)
    {
        // Returns an empty list instead of failing when the budget table does not exist yet, so
        // callers see a missing table as no budget at all.
        var lista = new List<LineaDePresupuesto>();
        if (!ExisteTabla(cn, TablaPresupuestos))
            return lista;
        // A null or blank axis code is read as "1", so codEje " " and codEje "1" select the same
        // rows.
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";
        // A version of zero or less is read as version 1, so version 0 and version 1 return the
        // same lines.
        var ver = version <= 0 ? 1 : version;

        // Parameters are positional, so the three ? marks take ejercicio, ver and eje in exactly
        // the order of the list passed below.
        var sql =
            $"SELECT {C("Ejercicio")}, {C("Version")}, {C("CodEje")}, {C("CodCentro")}, " +
            $"{C("Cuenta")}, {C("Mes")}, {C("Importe")} FROM {C(TablaPresupuestos)} " +
            $"WHERE {C("Ejercicio")} = ? AND {C("Version")} = ? AND {C("CodEje")} = ?";

        foreach (var fila in LeerEn(cn, tx, sql, new List<object?> { ejercicio, ver, eje }))
        {
            // Each row becomes one line for one month of one center and account; an Importe that
            // cannot be converted reads as 0 through ADecimal instead of throwing.
            lista.Add(new LineaDePresupuesto
            {
                Ejercicio = AEntero(fila, "Ejercicio"),
                Version = AEntero(fila, "Version"),
                CodEje = ATexto(fila, "CodEje"),
                CodCentro = ATexto(fila, "CodCentro"),
                Cuenta = ATexto(fila, "Cuenta"),
                Mes = AEntero(fila, "Mes"),
                Importe = ADecimal(fila, "Importe"),
            });
        }
        return lista;
    }

    /// <summary>El presupuesto del ejercicio y el eje en todas sus versiones.</summary>
    private static List<LineaDePresupuesto> TodasLasVersionesEn(DbConnection cn, DbTransaction? tx,
        int ejercicio, string codEje)
    {
        // Unlike PresupuestoEn, there is no version filter, so the result mixes lines of every
        // version and callers must tell them apart by their Version field.
        var lista = new List<LineaDePresupuesto>();
        if (!ExisteTabla(cn, TablaPresupuestos))
            return lista;
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";

        // Only two placeholders here, bound to ejercicio and eje in that order.
        var sql =
            $"SELECT {C("Ejercicio")}, {C("Version")}, {C("CodEje")}, {C("CodCentro")}, " +
            $"{C("Cuenta")}, {C("Mes")}, {C("Importe")} FROM {C(TablaPresupuestos)} " +
            $"WHERE {C("Ejercicio")} = ? AND {C("CodEje")} = ?";

        foreach (var fila in LeerEn(cn, tx, sql, new List<object?> { ejercicio, eje }))
        {
            lista.Add(new LineaDePresupuesto
            {
                Ejercicio = AEntero(fila, "Ejercicio"),
                Version = AEntero(fila, "Version"),
                CodEje = ATexto(fila, "CodEje"),
                CodCentro = ATexto(fila, "CodCentro"),
                Cuenta = ATexto(fila, "Cuenta"),
                Mes = AEntero(fila, "Mes"),
                Importe = ADecimal(fila, "Importe"),
            });
        }
        return lista;
    }

    /// <summary>Todo lo que hay grabado de un ejercicio y un eje, en todas las versiones.</summary>
    public List<LineaDePresupuesto> PresupuestoDeTodasLasVersiones(int ejercicio, string codEje)
    {
        // The connection lives only for this call, and no transaction is passed because this is a
        // single read.
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);
        return TodasLasVersionesEn(cn, null, ejercicio, codEje);
    }

    /// <summary>Las versiones que tiene el presupuesto del ejercicio, como se ofrecen.</summary>
    public List<int> VersionesDelPresupuesto(int ejercicio, string codEje)
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        // Without a table, the offered versions are whatever LasQueSeOfrecen gives for null,
        // meaning no stored versions.
        if (!ExisteTabla(cn, TablaPresupuestos))
            return ReglasVersionesDePresupuesto.LasQueSeOfrecen(null);

        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";

        // DISTINCT yields each stored version once for the year and axis, and LasQueSeOfrecen
        // decides what is offered from that set.
        var filas = LeerEn(cn, null,
            $"SELECT DISTINCT {C("Version")} FROM {C(TablaPresupuestos)} " +
            $"WHERE {C("Ejercicio")} = ? AND {C("CodEje")} = ?",
            new List<object?> { ejercicio, eje });

        return ReglasVersionesDePresupuesto.LasQueSeOfrecen(filas.Select(f => AEntero(f, "Version")));
    }

    /// <summary>Abre una revisión de un presupuesto: copia las partidas de la versión
    /// <paramref name="versionOrigen"/> a la versión que sigue a la última que hay, dentro de una
    /// transacción, y devuelve cuál ha salido. Si la versión no se puede revisar, no se copia nada.</summary>
    public int CrearRevisionDelPresupuesto(int ejercicio, int versionOrigen, string codEje)
    {
        // The axis is normalized before the connection opens, so the read, the rules and the
        // inserts all use the same value.
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";

        using DbConnection cn = _crearConexion.Invoke();
        cn.Open();
        AsegurarTablas(cn);

        using DbTransaction tx = cn.BeginTransaction();
        try
        {
            // All versions are read through the same transaction as the inserts, so the next
            // number and the source lines come from the connection that will write the copy.
            var todas = TodasLasVersionesEn(cn, tx, ejercicio, eje);
            // Only the lines of versionOrigen are copied; the full list is still needed to compute
            // the next version number.
            var delOrigen = ReglasVersionesDePresupuesto.LasDeLaVersion(todas, versionOrigen);

            // A non-empty reason stops the method before anything is inserted; the exception
            // passes through the catch, which rolls back and rethrows it.
            var because = ReglasVersionesDePresupuesto.PorQueNoSePuedeRevisar(delOrigen);
            if (because.Length > 0)
                throw new InvalidOperationException(because);

            // The new number comes from the versions of every line of the year and axis, each
            // taken out with DeLaLinea, not only those of the source version.
            int nueva = ReglasVersionesDePresupuesto.LaSiguiente(
                todas.Select(ReglasVersionesDePresupuesto.DeLaLinea));

            foreach (var linea in ReglasVersionesDePresupuesto.LaCopia(delOrigen, nueva))
            {
                // The normalized eje is written instead of the line's own CodEje, so the copy
                // always lands under the axis that was asked for.
                EjecutarEn(cn, tx,
                    $"INSERT INTO {C(TablaPresupuestos)} ({C("Ejercicio")}, {C("Version")}, {C("CodEje")}, " +
                    $"{C("CodCentro")}, {C("Cuenta")}, {C("Mes")}, {C("Importe")}) VALUES (?,?,?,?,?,?,?)",
                    new List<object?> { linea.Ejercicio, linea.Version, eje, linea.CodCentro, linea.Cuenta, linea.Mes, linea.Importe });
            }

            // The commit happens only after every insert has succeeded, and the caller gets the
            // number of the new version.
            tx.Commit();
            return nueva;
        }
        catch
        {
            // Rollback is wrapped on its own so that a failure there does not hide the exception
            // that caused it; the bare throw rethrows the original one.
            try
            {
                tx.Rollback();
            }
            catch
            {
                // El fallo que ha llegado es el bueno.
            }

            throw;
        }
    }

    /// <summary>Borra una versión entera del presupuesto del ejercicio y el eje, si se puede borrar.</summary>
    public int BorrarVersionDelPresupuesto(int ejercicio, int version, string codEje)
    {
        // The rules are asked before any connection opens, so a version they refuse never reaches
        // the database; the version is not normalized here and goes to the rules and the DELETE as
        // given.
        string because = ReglasVersionesDePresupuesto.PorQueNoSePuedeBorrar(version);
        if (because.Length > 0)
            throw new InvalidOperationException(because);

        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";

        using DbConnection cn = _crearConexion.Invoke();
        cn.Open();
        AsegurarTablas(cn);

        // A single statement with no transaction; it returns the number of deleted rows, which is
        // 0 when that version had nothing for this year and axis.
        return EjecutarContando(cn,
            $"DELETE FROM {C(TablaPresupuestos)} WHERE {C("Ejercicio")} = ? " +
            $"AND {C("Version")} = ? AND {C("CodEje")} = ?",
            new List<object?> { ejercicio, version, eje });
    }

    /// <summary>Los ejercicios que tienen algún presupuesto, ordenados.</summary>
    public List<int> LosEjerciciosConPresupuesto()
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        var lista = new List<int>();
        // A missing table gives an empty list instead of an error.
        if (!ExisteTabla(cn, TablaPresupuestos))
            return lista;

        foreach (var fila in Leer(cn, "SELECT DISTINCT " + C("Ejercicio") + " FROM " + C(TablaPresupuestos)))
        {
            // Years of zero or less are skipped and never appear in the result.
            int e = AEntero(fila, "Ejercicio");
            if (e > 0)
                lista.Add(e);
        }
        // Sorted ascending in memory, because SELECT DISTINCT does not promise any order.
        lista.Sort();
        return lista;
    }

    /// <summary>Guarda el presupuesto de un centro y una cuenta de un ejercicio: borra lo que hubiera y escribe los meses.
    /// <paramref name="como"/> dice cómo han entrado los doce.</summary>
    public int GuardarPresupuesto(int ejercicio, int version, string codEje, string codCentro,
        string cuenta, decimal anual, IEnumerable<decimal> mesesTecleados, ComoVienenLosDoce como)
    {
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";
        // Version, center and account are normalized as in BorrarPresupuesto, so the DELETE below
        // matches exactly the key that is inserted.
        var ver = version <= 0 ? 1 : version;
        var centro = (codCentro ?? string.Empty).Trim();
        var cta = (cuenta ?? string.Empty).Trim();
        // A null sequence of months becomes an empty list, and the list is materialized once so
        // the rules and the writer see the same values.
        var tecleados = (mesesTecleados ?? Enumerable.Empty<decimal>()).ToList();

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        using var tx = cn.BeginTransaction();
        try
        {
            // The stored lines of this version and the centers are read inside the transaction and
            // given to PorQueNoSePuedeGuardar, which decides whether the save goes ahead.
            var todas = PresupuestoEn(cn, tx, ejercicio, ver, eje);
            var todos = LeerCentrosEn(cn, tx);
            var because = ReglasPresupuestos.PorQueNoSePuedeGuardar(centro, cta, ejercicio, anual, tecleados, todas, todos);
            if (because.Length > 0)
                throw new InvalidOperationException(because);

            // Every month of the key is deleted before the insert, so saving twice replaces the
            // months instead of duplicating them; if anything fails later, the rollback restores
            // the old months.
            EjecutarEn(cn, tx,
                $"DELETE FROM {C(TablaPresupuestos)} WHERE {C("Ejercicio")} = ? " +
                $"AND {C("Version")} = ? AND {C("CodEje")} = ? AND {C("CodCentro")} = ? " +
                $"AND {C("Cuenta")} = ?",
                new List<object?> { ejercicio, ver, eje, centro, cta });

            // The rules build the lines from the typed months and from how they came in; the
            // method returns how many lines were inserted.
            var doce = ReglasPresupuestos.ComoSeGuardanLosDoceMeses(ejercicio, ver, eje, centro, cta, tecleados, como);
            foreach (var linea in doce)
            {
                EjecutarEn(cn, tx,
                    $"INSERT INTO {C(TablaPresupuestos)} ({C("Ejercicio")}, {C("Version")}, {C("CodEje")}, " +
                    $"{C("CodCentro")}, {C("Cuenta")}, {C("Mes")}, {C("Importe")}) VALUES (?,?,?,?,?,?,?)",
                    new List<object?> { linea.Ejercicio, linea.Version, linea.CodEje, linea.CodCentro, linea.Cuenta, linea.Mes, linea.Importe });
            }

            tx.Commit();
            return doce.Count;
        }
        catch
        {
            try
            {
                tx.Rollback();
            }
            catch
            {
                // El fallo que ha llegado es el bueno.
            }

            throw;
        }
    }

    /// <summary>Borra el presupuesto de un centro, una cuenta y un ejercicio.</summary>
    public int BorrarPresupuesto(int ejercicio, int version, string codEje, string codCentro, string cuenta)
    {
        // Same normalization as GuardarPresupuesto, so a delete hits the rows a save wrote.
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";
        var ver = version <= 0 ? 1 : version;

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        // One statement with no transaction; the result is the number of month rows removed, which
        // is 0 if the key had none.
        return EjecutarContando(cn,
            $"DELETE FROM {C(TablaPresupuestos)} WHERE {C("Ejercicio")} = ? " +
            $"AND {C("Version")} = ? AND {C("CodEje")} = ? AND {C("CodCentro")} = ? " +
            $"AND {C("Cuenta")} = ?",
            new List<object?> { ejercicio, ver, eje, (codCentro ?? string.Empty).Trim(), (cuenta ?? string.Empty).Trim() });
    }

    #endregion

    #region Las unidades que sale cada centro

    /// <summary>Todo lo que hay grabado de un ejercicio y un eje de los de Unidades.</summary>
    public List<LineaDeUnidades> UnidadesDelEjercicio(int ejercicio, string codEje)
    {
        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        // Blank axis codes read as "1", the same as in the save and delete of units.
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";

        var lista = new List<LineaDeUnidades>();
        // Returns every stored month of every center and unit for the year and axis, unfiltered
        // and in the order the engine gives.
        foreach (var fila in LeerEn(cn, null,
            $"SELECT {C("Ejercicio")}, {C("CodEje")}, {C("CodCentro")}, {C("Unidad")}, {C("Mes")}, {C("Cantidad")} " +
            $"FROM {C(TablaUnidades)} WHERE {C("Ejercicio")} = ? AND {C("CodEje")} = ?",
            new List<object?> { ejercicio, eje }))
        {
            lista.Add(new LineaDeUnidades
            {
                Ejercicio = AEntero(fila, "Ejercicio"),
                CodEje = ATexto(fila, "CodEje"),
                CodCentro = ATexto(fila, "CodCentro"),
                Unidad = ATexto(fila, "Unidad"),
                Mes = AEntero(fila, "Mes"),
                Cantidad = ADecimal(fila, "Cantidad"),
            });
        }
        return lista;
    }

    /// <summary>Guarda las unidades de un centro y una unidad de medida de un ejercicio: borra lo
    /// que hubiera y escribe los meses.</summary>
    public int GuardarUnidades(int ejercicio, string codEje, string codCentro, string unidad,
        IReadOnlyList<decimal?> doce)
    {
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";
        var centro = (codCentro ?? string.Empty).Trim();
        // The unit goes through ComoSeGuardaLaUnidad before validation, delete and insert, and
        // BorrarUnidades does the same, so all of them compare against the same stored form.
        var medida = ReglasCosteUnitario.ComoSeGuardaLaUnidad(unidad);

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        using var tx = cn.BeginTransaction();
        try
        {
            // The centers are read inside the transaction so that validation and writing use the
            // same connection state; a non-empty reason aborts before the delete.
            var because = ReglasCosteUnitario.PorQueNoSePuedeGuardar(
                centro, medida, ejercicio, doce, LeerCentrosEn(cn, tx));
            if (because.Length > 0)
                throw new InvalidOperationException(because);

            // Deleting the key's months first makes the save a replacement; both steps commit or
            // roll back together.
            EjecutarEn(cn, tx,
                $"DELETE FROM {C(TablaUnidades)} WHERE {C("Ejercicio")} = ? AND {C("CodEje")} = ? " +
                $"AND {C("CodCentro")} = ? AND {C("Unidad")} = ?",
                new List<object?> { ejercicio, eje, centro, medida });

            // The months may hold nulls, and the rules decide which of them become lines; the
            // count returned is the number of lines inserted.
            var lineas = ReglasCosteUnitario.ComoSeGuardanLosDoceMeses(ejercicio, eje, centro, medida, doce);
            foreach (var linea in lineas)
            {
                EjecutarEn(cn, tx,
                    $"INSERT INTO {C(TablaUnidades)} ({C("Ejercicio")}, {C("CodEje")}, {C("CodCentro")}, {C("Unidad")}, {C("Mes")}, {C("Cantidad")}) " +
                    $"VALUES (?,?,?,?,?,?)",
                    new List<object?> { linea.Ejercicio, linea.CodEje, linea.CodCentro, linea.Unidad, linea.Mes, linea.Cantidad });
            }

            tx.Commit();
            return lineas.Count;
        }
        catch
        {
            try
            {
                tx.Rollback();
            }
            catch
            {
                // El fallo que ha llegado es el bueno.
            }

            throw;
        }
    }

    /// <summary>Borra las unidades de un centro, una unidad de medida y un ejercicio.</summary>
    public int BorrarUnidades(int ejercicio, string codEje, string codCentro, string unidad)
    {
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";

        using var cn = _crearConexion();
        cn.Open();
        AsegurarTablas(cn);

        // The unit is normalized here just as when it is saved, so the delete finds the stored
        // rows; the return is the number of rows removed.
        return EjecutarContando(cn,
            $"DELETE FROM {C(TablaUnidades)} WHERE {C("Ejercicio")} = ? AND {C("CodEje")} = ? " +
            $"AND {C("CodCentro")} = ? AND {C("Unidad")} = ?",
            new List<object?> { ejercicio, eje, (codCentro ?? string.Empty).Trim(), ReglasCosteUnitario.ComoSeGuardaLaUnidad(unidad) });
    }

    #endregion

    #region Lo real: las imputaciones del ejercicio

    /// <summary>Lo real de un ejercicio, sacado de las imputaciones del año entero. Un ejercicio
    /// fuera de rango toma el año en curso.</summary>
    public List<(string Concepto, string CodEje, string CodCentro, decimal Importe)> LoRealDelEjercicio(int ejercicio, string codEje)
    {
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";

        // Years outside 1900 to 2200 fall back to the current year, so ejercicio 0 or 1850 reads
        // the imputations of today's year from 1 January to 31 December.
        int año = ejercicio >= 1900 && ejercicio <= 2200 ? ejercicio : DateTime.Today.Year;
        // The whole calendar year of imputations for the axis is turned by LoRealDeLasImputaciones
        // into concept, axis, center and amount tuples.
        return ReglasPresupuestos.LoRealDeLasImputaciones(
            ImputacionesDelPeriodo(new DateTime(año, 1, 1), new DateTime(año, 12, 31), eje));
    }

    #endregion

    #region Grabar el presupuesto de golpe

    /// <summary>Mete en la tabla de presupuestos las líneas que llegan. Lo que le pasa a cada una lo dice
    /// <see cref="SolvaDor.Shared.Contabilidad.ReglasPresupuestoDelAnoAnterior"/>: las que no se pueden y las
    /// que quedan igual solo se cuentan; las demás se reescriben mes a mes. Todo dentro de una transacción.</summary>
    public LoQueHaEntrado GrabarPresupuestos(int ejercicio, int version, string codEje,
        IEnumerable<LoQueSeQuiereGrabar> loQueEntra)
    {
        var eje = (codEje ?? string.Empty).Trim();
        if (eje.Length == 0)
            eje = "1";
        var ver = version <= 0 ? 1 : version;
        // A null input becomes an empty list, and null entries are dropped before the rules
        // classify anything.
        var que = (loQueEntra ?? Enumerable.Empty<LoQueSeQuiereGrabar>())
            .Where(q => q != null)
            .ToList();
        // Each line processed adds to exactly one of these four counters.
        int creados = 0, actualizados = 0, igual = 0, malas = 0;

        using (var cn = _crearConexion())
        {
            cn.Open();
            AsegurarTablas(cn);

            using var tx = cn.BeginTransaction();
            try
            {
                // The stored lines of this version and the centers are read in the transaction, so
                // QueLePasaACadaUna classifies each incoming line against what is actually in the
                // table.
                var todas = PresupuestoEn(cn, tx, ejercicio, ver, eje);
                var todos = LeerCentrosEn(cn, tx);
                var quedara = ReglasPresupuestoDelAnoAnterior.QueLePasaACadaUna(que, ejercicio, todas, todos);

                foreach (var línea in quedara)
                {
                    // Lines that cannot be saved are only counted and issue no SQL.
                    if (línea.Que == QuePasaConElPresupuesto.NoSePuede)
                    {
                        malas++;
                        continue;
                    }

                    // Unchanged lines are counted without touching their rows.
                    if (línea.Que == QuePasaConElPresupuesto.Igual)
                    {
                        igual++;
                        continue;
                    }

                    // Center and account are trimmed so the DELETE and the inserts use the same
                    // key.
                    var centro = (línea.CodCentro ?? string.Empty).Trim();
                    var cta = (línea.Cuenta ?? string.Empty).Trim();

                    // Se borra lo que hubiera y se escriben los meses de uno en uno.
                    EjecutarEn(cn, tx,
                        $"DELETE FROM {C(TablaPresupuestos)} WHERE {C("Ejercicio")} = ? " +
                        $"AND {C("Version")} = ? AND {C("CodEje")} = ? AND {C("CodCentro")} = ? " +
                        $"AND {C("Cuenta")} = ?",
                        new List<object?> { ejercicio, ver, eje, centro, cta });

                    // Writes at most twelve months and never more than the line carries; with 10
                    // values, months 1 to 10 are inserted from Meses[0] to Meses[9], and months 11
                    // and 12 are left absent after the delete.
                    for (int mes = 1; mes <= 12 && mes <= línea.Meses.Count; mes++)
                    {
                        EjecutarEn(cn, tx,
                            $"INSERT INTO {C(TablaPresupuestos)} ({C("Ejercicio")}, {C("Version")}, {C("CodEje")}, " +
                            $"{C("CodCentro")}, {C("Cuenta")}, {C("Mes")}, {C("Importe")}) VALUES (?,?,?,?,?,?,?)",
                            new List<object?> { ejercicio, ver, eje, centro, cta, mes, línea.Meses[mes - 1] });
                    }

                    // Every written line that is not SeCrea is counted as an update.
                    if (línea.Que == QuePasaConElPresupuesto.SeCrea)
                        creados++;
                    else
                        actualizados++;
                }

                // A single commit covers every line, so a failure on any line undoes the lines
                // already written, and the exception reaches the caller instead of the counters.
                tx.Commit();
            }
            catch
            {
                try
                {
                    tx.Rollback();
                }
                catch
                {
                    // El fallo que ha llegado es el bueno.
                }

                throw;
            }
        }

        // The counters are returned only after a successful commit and after the connection is
        // closed.
        return new LoQueHaEntrado { Creados = creados, Actualizados = actualizados, Igual = igual, Malas = malas };
    }

    #endregion

    #region Partes comunes

    /// <summary>
    /// A missing column, null or DBNull gives 0; conversion uses the invariant culture, so the
    /// string "1.5" reads as 1.5, and anything Convert rejects also gives 0 instead of throwing.
    /// </summary>
    private static decimal ADecimal(Dictionary<string, object?> fila, string campo)
    {
        if (!fila.TryGetValue(campo, out var valor) || valor == null || valor is DBNull)
            return 0m;
        try
        {
            return Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0m;
        }
    }

    private static int AEntero(Dictionary<string, object?> fila, string campo) =>
        SolvaDor.Shared.Datos.ValoresDeAccess.Entero(fila, campo);

    private static bool ASiONo(Dictionary<string, object?> fila, string campo) =>
        SolvaDor.Shared.Datos.ValoresDeAccess.SiONo(fila, campo);

    private static DateTime? AFecha(Dictionary<string, object?> fila, string campo) =>
        SolvaDor.Shared.Datos.ValoresDeAccess.Fecha(fila, campo);

    private static string ATexto(Dictionary<string, object?> fila, string campo) =>
        SolvaDor.Shared.Datos.ValoresDeAccess.Texto(fila, campo);

    /// <summary>
    /// Column names are compared ignoring case, so "importe" matches a column named "Importe".
    /// </summary>
    private static bool TieneColumna(DbConnection connection, string tabla, string columna) =>
        DbEngineHelper.ObtenerColumnasTabla(connection, tabla).Keys.Any(n => string.Equals(n, columna, StringComparison.OrdinalIgnoreCase));

    /// <summary>La primera de las candidatas que exista en la tabla, o <see cref="string.Empty"/>.</summary>
    private static string ElCampoQueHaya(DbConnection connection, string tabla, params string[] candidatos)
    {
        // Candidates are tried in the order given and the first match wins; the name comes back as
        // the table spells it, so candidates ("Importe", "Valor") on a table with only "VALOR"
        // return "VALOR".
        var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, tabla).Keys.ToList();
        foreach (var candidato in candidatos)
        {
            var encontrado = columnas.FirstOrDefault(n => string.Equals(n, candidato, StringComparison.OrdinalIgnoreCase));
            if (encontrado != null)
                return encontrado;
        }
        return string.Empty;
    }

    /// <summary>
    /// Table names are compared ignoring case.
    /// </summary>
    private static bool ExisteTabla(DbConnection connection, string tabla) =>
        DbEngineHelper.ObtenerNombresTablas(connection).Any(n => string.Equals(n, tabla, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs the text as given, with no placeholder numbering, parameters or transaction.
    /// </summary>
    private static void Ddl(DbConnection connection, string sql)
    {
        using var comando = connection.CreateCommand();
        comando.CommandText = sql;
        comando.ExecuteNonQuery();
    }

    /// <summary>Lo mismo que <see cref="Ejecutar"/>, pero dice cuántas filas ha tocado la orden.</summary>
    private static int EjecutarContando(DbConnection connection, string sql, List<object?> parametros)
    {
        using var comando = connection.CreateCommand();
        // The ? marks are numbered and the parameters named from 1 in list order, so the i-th ?
        // takes the i-th value; a null value is sent as DBNull.Value.
        comando.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        int i = 1;
        foreach (var valor in parametros)
        {
            DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(i++), valor ?? DBNull.Value);
        }

        return comando.ExecuteNonQuery();
    }

    /// <summary>Como <see cref="EjecutarContando"/>, pero dentro de una transacción.</summary>
    private static int EjecutarContandoEn(DbConnection connection, DbTransaction? tx, string sql, List<object?> parametros)
    {
        using var comando = connection.CreateCommand();
        // The command joins the transaction only when one is given; with null, it runs outside any
        // transaction.
        if (tx != null)
            comando.Transaction = tx;
        comando.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        int i = 1;
        foreach (var valor in parametros)
        {
            DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(i++), valor ?? DBNull.Value);
        }

        return comando.ExecuteNonQuery();
    }

    /// <summary>El número que ha dado el último <c>INSERT</c> ejecutado en esta conexión.</summary>
    private static int ElUltimoNumeroQueHaDado(DbConnection cn, DbTransaction? tx)
    {
        using var comando = cn.CreateCommand();
        if (tx != null)
            comando.Transaction = tx;
        // Postgres: el último valor de secuencia de la sesión. Access: el último identificador.
        comando.CommandText = DbEngineHelper.EsPostgres ? "SELECT LASTVAL()" : "SELECT @@IDENTITY";
        // A null or DBNull result gives 0.
        var crudo = comando.ExecuteScalar();
        if (crudo == null || crudo is DBNull)
            return 0;
        // The value is parsed from its text with NumberStyles.Any; a value that does not fit in an
        // int gives 0 instead of throwing.
        return int.TryParse(crudo.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var id) ? id : 0;
    }

    /// <summary>Avisa si una orden no ha tocado exactamente una fila, que es lo que se espera.</summary>
    private static void ExigirUnaFila(int filas, string queSeHacia)
    {
        // Zero rows and more than one row give different messages; for example, filas 2 with
        // "actualizar" produces "Al actualizar se han tocado 2 filas en vez de una. No se sigue."
        if (filas == 1)
            return;
        throw new InvalidOperationException(filas == 0
            ? "No se ha encontrado la fila al " + queSeHacia + ": no se ha guardado nada."
            : $"Al {queSeHacia} se han tocado {filas} filas en vez de una. No se sigue.");
    }

    /// <summary>
    /// Same binding as EjecutarContando, but the count of affected rows is discarded.
    /// </summary>
    private static void Ejecutar(DbConnection connection, string sql, List<object?> parametros)
    {
        using (var comando = connection.CreateCommand())
        {
            comando.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int i = 1;
            foreach (var valor in parametros)
            {
                DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(i++), valor ?? DBNull.Value);
            }

            comando.ExecuteNonQuery();
        }
    }

    /// <summary>Como <see cref="Leer"/>, pero dentro de una transacción.</summary>
    private static List<Dictionary<string, object?>> LeerEn(DbConnection connection, DbTransaction? tx, string sql, List<object?>? parametros = null)
    {
        var resultados = new List<Dictionary<string, object?>>();

        using (var comando = connection.CreateCommand())
        {
            // The transaction is attached only when given, so the same helper serves reads inside
            // and outside a transaction.
            if (tx != null)
                comando.Transaction = tx;
            comando.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int i = 1;
            foreach (var valor in parametros ?? new List<object?>())
            {
                DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(i++), valor ?? DBNull.Value);
            }

            using var lector = comando.ExecuteReader();
            while (lector.Read())
            {
                // Keys ignore case, so AEntero(fila, "Ejercicio") finds the column however the
                // engine spells it; SQL NULL is stored as null, and if two columns share a name
                // ignoring case, the later one overwrites the earlier.
                var registro = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int j = 0; j < lector.FieldCount; j++)
                {
                    registro[lector.GetName(j)] = lector.IsDBNull(j) ? null : lector.GetValue(j);
                }

                resultados.Add(registro);
            }

            // The whole result is held in memory before the reader and the command are disposed,
            // so callers can use it after the connection closes.
            return resultados;
        }
    }

    /// <summary>Lee las filas de una consulta; los nombres de columna no distinguen mayúsculas.</summary>
    private static List<Dictionary<string, object?>> Leer(DbConnection connection, string sql, List<object?>? parametros = null)
    {
        // Same reading as LeerEn without a transaction; LosEjerciciosConPresupuesto uses it for
        // its plain year query.
        var resultados = new List<Dictionary<string, object?>>();

        using (var comando = connection.CreateCommand())
        {
            comando.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int i = 1;
            foreach (var valor in parametros ?? new List<object?>())
            {
                DbEngineHelper.AgregarParametro(comando, DbEngineHelper.NombreParametro(i++), valor ?? DBNull.Value);
            }

            using var lector = comando.ExecuteReader();
            while (lector.Read())
            {
                var registro = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int j = 0; j < lector.FieldCount; j++)
                {
                    registro[lector.GetName(j)] = lector.IsDBNull(j) ? null : lector.GetValue(j);
                }

                resultados.Add(registro);
            }

            return resultados;
        }
    }

    #endregion
}
