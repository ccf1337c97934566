/*
 * Keeps the VERI*FACTU record chain of RegistrosOficiales, one chain per NIF and environment, and
 * guards it against two writers at once and against a database that lags behind its witness. A
 * writer calls CogerElTurno inside its transaction and then LeerUltimo. LeerUltimo takes the
 * chain's end from the table, or on the non-PostgreSQL path a newer end noted by ApuntarFinal in
 * ConfiguracionVerifactu. In production it also checks that end against the witness handled by
 * TestigoCadenaVerifactu. SeguirConEstaBaseDeDatos re-pins that witness by hand, first raising
 * series counters the witness remembered higher. All SQL runs on the caller's connection and, when
 * given, its transaction.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;
#pragma warning disable CS8602

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Guardar los registros VERI*FACTU <b>dentro de la propia base de datos</b>,
/// <c>RegistrosOficiales</c>, y encadenarlos: cada registro lleva <b>la huella del
/// anterior</b>.
///
/// <para>Si dos escritores leen a la vez el último registro y escriben el mismo número, la
/// cadena se queda <b>partida en dos</b>. Por eso todos los escritores <b>cogen primero el
/// turno</b> — un <c>UPDATE</c> de la fila de <c>Configuracion</c> al principio de la
/// transacción — y solo entonces leen el último de la cadena y escriben, <b>todo en la misma
/// transacción</b>.</para>
///
/// <para>La cadena se sigue por <b>NIF</b> y <b>entorno</b>, no por el código de empresa.</para>
/// </summary>
public static class CadenaVerifactuEnBaseDatos
{
    /// <summary>
    /// Name of the chain table; every query here quotes it through C before use.
    /// </summary>
    public const string Tabla = "RegistrosOficiales";

    /// <summary>
    /// Key/value table where ApuntarFinal notes the chain end, one row per ClaveFinal key, and
    /// where LeerFinalApuntado reads it back.
    /// </summary>
    private const string TablaAjustes = "ConfiguracionVerifactu";

    /// <summary>Los códigos de Access que significan que la base está bloqueada por otro.</summary>
    private static readonly HashSet<string> CodigosDeBloqueoAccess = new(StringComparer.Ordinal)
    {
        "3218", "3260", "3186", "3187", "3188", "3189", "3197"
    };

    /// <summary>
    /// Every table and column name goes through DbEngineHelper's quoting, so one SQL text can serve
    /// both engine branches below.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary><b>El turno de la cadena.</b> No basta con coger el último de la cadena y escribir:
    /// si dos lo cogen a la vez escriben el <b>mismo</b> número. Por eso se saca <b>el turno
    /// antes</b>, con el <c>UPDATE</c> de <c>Configuracion</c> (que no cambia nada pero bloquea la
    /// fila) dentro de la transacción.
    /// </summary>
    public static void CogerElTurno(DbConnection cn, DbTransaction tx)
    {
        if (cn is null) throw new ArgumentNullException(nameof(cn));
        // The row lock taken here lasts only as long as this transaction, so without one the turn
        // would be released as soon as the statement finished.
        if (tx is null) throw new ArgumentNullException(nameof(tx), "El turno solo tiene sentido dentro de una transacción.");

        // "no-op" a propósito: no cambia nada, pero bloquea la fila de Configuracion.
        var bloquear = $"UPDATE {C("Configuracion")} SET {C("NIF")} = {C("NIF")}";

        // On PostgreSQL the server does the waiting: SET LOCAL applies the lock timeout to this
        // transaction only, so a 30 s EsperaMaxima becomes '30000ms' and an UPDATE still blocked
        // after that fails with a lock error.
        if (DbEngineHelper.EsPostgres)
        {
            // El motor espera el bloqueo hasta EsperaMaxima y luego da la alerta.
            Ejecutar(cn, tx, $"SET LOCAL lock_timeout = '{(int)EsperaMaxima.TotalMilliseconds}ms'");
            int filas;
            // Only lock errors are turned into MensajeOcupado; any other DbException escapes the
            // filter and propagates unchanged.
            try { filas = Ejecutar(cn, tx, bloquear); }
            catch (DbException ex) when (EsBloqueo(ex))
            {
                throw new InvalidOperationException(MensajeOcupado, ex);
            }
            // Zero rows touched means Configuracion has no row, so nothing was locked and the turn
            // would protect nothing; ComprobarFila throws in that case.
            ComprobarFila(filas);
            return;
        }

        // Access: se reintenta el UPDATE hasta EsperaMaxima.
        var sw = Stopwatch.StartNew();
        var intentos = 0;
        // On the other path a locked row fails at once, so the UPDATE is retried every 150 ms. A
        // lock error seen once 30 s have passed throws MensajeOcupado, and a non-lock error leaves
        // the loop through the exception filter.
        while (true)
        {
            intentos++;
            try
            {
                ComprobarFila(Ejecutar(cn, tx, bloquear));
                return;
            }
            catch (DbException ex) when (EsBloqueo(ex))
            {
                // The elapsed time is checked only after a failed attempt, so the total wait can
                // run a little past EsperaMaxima by the length of the last try.
                if (sw.Elapsed >= EsperaMaxima)
                {
                    throw new InvalidOperationException(MensajeOcupado, ex);
                }
                // Blocks the calling thread between tries while keeping the transaction open.
                System.Threading.Thread.Sleep(150);
            }
        }
    }

    /// <summary>El mensaje cuando no se consigue el turno en <see cref="EsperaMaxima"/>.</summary>
    public const string MensajeOcupado =
        "Otro puesto está emitiendo una factura (o un registro de VERI*FACTU) en este mismo momento " +
        "y no ha terminado en 30 segundos. No se ha guardado nada. Vuelve a intentarlo dentro de un momento.";

    /// <summary>Cuánto se espera el turno antes de dar la alerta.</summary>
    public static readonly TimeSpan EsperaMaxima = TimeSpan.FromSeconds(30);

    /// <summary>¿Es un bloqueo de la base y no un error de verdad? En Access se miran los
    /// <c>SQLState</c> de todos los <c>OleDbError</c>; en PostgreSQL, el <c>SqlState</c>
    /// <c>55P03</c>.</summary>
    public static bool EsBloqueo(Exception ex)
    {
        // Walks the whole InnerException chain, so a lock error wrapped inside another exception
        // still counts as a lock.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is OleDbException ole)
            {
                // Leer los <c>OleDbError</c> y no solo el primero.
                foreach (OleDbError err in ole.Errors)
                {
                    // Every OleDbError in the collection is checked, not just the first; a null
                    // SQLState is compared as an empty string, which is not in the set.
                    if (CodigosDeBloqueoAccess.Contains(err.SQLState ?? "")) return true;
                }
            }
            // Checked for every exception in the chain, OleDbException included, since it is also
            // a DbException.
            if (e is DbException db && string.Equals(db.SqlState, "55P03", StringComparison.Ordinal))
            {
                return true;
            }
        }
        // No lock code was found at any depth, so the caller treats the exception as a real error.
        return false;
    }

    /// <summary>
    /// Guards CogerElTurno: the no-op UPDATE has no WHERE, so its row count is the number of
    /// Configuracion rows.
    /// </summary>
    private static void ComprobarFila(int filas)
    {
        if (filas < 1)
        {
            throw new InvalidOperationException(
                "La tabla Configuracion está vacía (no tiene la fila de la empresa). Sin ella no se puede escribir en VERI*FACTU: guarda primero los datos de la empresa.");
        }
    }

    /// <summary>
    /// Runs one statement inside the given transaction and returns the affected-row count that
    /// ComprobarFila relies on.
    /// </summary>
    private static int Ejecutar(DbConnection cn, DbTransaction tx, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd.ExecuteNonQuery();
    }

    /// <summary>El último registro de la cadena de este NIF y este entorno, para encadenar el
    /// que viene después. Si el último no tiene huella, no se guarda nada.
    ///
    /// <para>Dentro de una transacción se comprueba antes el testigo de la cadena
    /// (<see cref="PorQueNoSePuedeEscribir(DbConnection, DbTransaction, string, string)"/>).</para>
    /// </summary>
    public static (RegistroAnterior? RegistroAnterior, int UltimoOrden, DateTimeOffset? FechaHoraGeneracion)
        LeerUltimo(DbConnection cn, DbTransaction? tx,
                   Func<string, bool> tieneCampo, string nif, string entorno)
    {
        // tieneCampo is supplied by the caller and reports whether RegistrosOficiales has a
        // column; these three are needed to read the end at all.
        if (!tieneCampo("Orden") || !tieneCampo("Huella") || !tieneCampo("NumSerieFactura"))
        {
            throw new InvalidOperationException(
                "A la tabla RegistrosOficiales le faltan campos de la cadena (Orden, Huella o NumSerieFactura). " +
                "Pulsa «Actualizar» en Seleccione empresa.");
        }

        // The trimmed NIF and environment are used both for the query and as the issuer in
        // RegistroAnterior; null becomes an empty string.
        var nifEmisor = (nif ?? "").Trim();
        var entornoNorm = (entorno ?? "").Trim();

        // FechaHoraGeneracion is optional; without the column the end's timestamp reads as empty
        // and the returned date is null.
        var final = LeerFinalAlDia(cn, tx, tieneCampo("FechaHoraGeneracion"), nifEmisor, entornoNorm);
        // The witness check runs only inside a transaction, normally after CogerElTurno. Passing
        // the end already read avoids a second read that could differ.
        if (tx is not null)
        {
            var motivo = PorQueNoSePuedeEscribir(cn, tx, nifEmisor, entornoNorm, final);
            if (motivo is not null) throw new InvalidOperationException(motivo);
        }

        // An empty chain returns no previous record and UltimoOrden 0.
        if (final is null)
        {
            // Primer registro de la cadena: <c>RegistroAnterior</c> nulo → huella vacía.
            return (null, 0, null);
        }

        var (orden, numSerieAnterior, fechaAnterior, huellaAnterior, fechaHoraAnterior) = final;

        // Texto turns a NULL Huella into an empty string, so a NULL hash also ends up here and
        // nothing is chained after it.
        if (huellaAnterior.Length == 0)
        {
            throw new InvalidOperationException(
                $"El último registro de la cadena de VERI*FACTU (orden {orden}, factura {numSerieAnterior}) no tiene huella, así que la cadena está rota y no se le puede encadenar nada detrás. " +
                "No se ha guardado nada. Revísalo en Ver registros → Comprobar la cadena.");
        }

        // An empty or unparsable timestamp gives null instead of throwing; parsing uses the
        // invariant culture.
        DateTimeOffset? fechaParseada = DateTimeOffset.TryParse(
                fechaHoraAnterior, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto)
            ? dto
            : null;

        var ra = new RegistroAnterior
        {
            IdEmisorFactura = nifEmisor,
            NumSerieFactura = numSerieAnterior,
            FechaExpedicionFactura = fechaAnterior,
            Huella = huellaAnterior,
        };
        // Orden is the end's own order, which may come from the noted end rather than the table.
        return (ra, orden, fechaParseada);
    }

    /// <summary>La clave con la que se apunta el final de la cadena de este NIF y entorno.</summary>
    public static string ClaveFinal(string nif, string entorno)
        => "FinalDeLaCadena|" + (nif ?? "").Trim().ToUpperInvariant() + "|" + (entorno ?? "").Trim();

    /// <summary>El final de la cadena: el último de la tabla o, si es más nuevo, el apuntado
    /// (solo dentro de una transacción y fuera de PostgreSQL).</summary>
    public static FinalDeCadena? LeerFinalAlDia(DbConnection cn, DbTransaction? tx, bool hayFechaGeneracion, string nif, string entorno)
    {
        // The table's row with the highest Orden for this NIF and environment.
        var deLaTabla = LeerFinalDeLaTabla(cn, tx, hayFechaGeneracion, nif, entorno);
        // The noted end is read only inside a transaction and never on PostgreSQL; reading it also
        // locks its row in ConfiguracionVerifactu.
        var apuntado = tx is not null && !DbEngineHelper.EsPostgres ? LeerFinalApuntado(cn, tx, nif, entorno) : null;
        // The noted end wins only when its order is strictly higher. For example, a table end of
        // 41 and a noted 42 returns 42, while a noted 41 or lower returns the table's row.
        if (apuntado is not null && (deLaTabla is null || apuntado.Orden > deLaTabla.Orden))
        {
            return apuntado;
        }
        return deLaTabla;
    }

    /// <summary>Apuntar el final de la cadena en la tabla de ajustes (no en PostgreSQL). Un fallo
    /// que no sea un bloqueo no para la escritura.</summary>
    public static void ApuntarFinal(DbConnection cn, DbTransaction tx, string nif, string entorno, FinalDeCadena? fin)
    {
        // Nothing is noted on PostgreSQL or when there is no end to note.
        if (DbEngineHelper.EsPostgres || fin is null) return;

        var clave = ClaveFinal(nif, entorno);
        // This is an upsert: an UPDATE by key, then an INSERT when no row matched. Lock errors
        // fail the filter below and propagate so the caller's transaction fails; any other failure
        // is swallowed and leaves the noted end as it was.
        try
        {
            int filas;
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {C(TablaAjustes)} SET {C("Valor")} = ? WHERE {C("Clave")} = ?");
                // The stored value is FinalDeCadena.Texto(), the pipe-joined form that Desde
                // parses back.
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fin.Texto());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), clave);
                filas = cmd.ExecuteNonQuery();
            }
            // Zero rows means this key has never been noted, so a new row is inserted.
            if (filas == 0)
            {
                using var ins = cn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = DbEngineHelper.NumerarPlaceholders($"INSERT INTO {C(TablaAjustes)} ({C("Clave")}, {C("Valor")}) VALUES (?, ?)");
                DbEngineHelper.AgregarParametro(ins, DbEngineHelper.NombreParametro(1), clave);
                DbEngineHelper.AgregarParametro(ins, DbEngineHelper.NombreParametro(2), fin.Texto());
                ins.ExecuteNonQuery();
            }
        }
        catch (Exception ex) when (!EsBloqueo(ex))
        {
        }
    }

    private static FinalDeCadena? LeerFinalApuntado(DbConnection cn, DbTransaction tx, string nif, string entorno)
    {
        var clave = ClaveFinal(nif, entorno);
        try
        {
            // The no-op UPDATE locks the key's row before it is read, so a second writer waits
            // instead of reading the same end. If the key does not exist yet, nothing is locked.
            using (var bloqueo = cn.CreateCommand())
            {
                bloqueo.Transaction = tx;
                bloqueo.CommandText = DbEngineHelper.NumerarPlaceholders($"UPDATE {C(TablaAjustes)} SET {C("Valor")} = {C("Valor")} WHERE {C("Clave")} = ?");
                DbEngineHelper.AgregarParametro(bloqueo, DbEngineHelper.NombreParametro(1), clave);
                bloqueo.ExecuteNonQuery();
            }
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT {C("Valor")} FROM {C(TablaAjustes)} WHERE {C("Clave")} = ?");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), clave);
            var valor = cmd.ExecuteScalar();
            // A missing row or NULL value gives null, and a malformed value gives null through
            // Desde.
            return valor is null || valor == DBNull.Value
                ? null
                : FinalDeCadena.Desde(Convert.ToString(valor, CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // Any failure, lock errors included, reads as nothing noted, so LeerFinalAlDia falls
            // back to the table's end.
            return null;
        }
    }

    private static FinalDeCadena? LeerFinalDeLaTabla(DbConnection cn, DbTransaction? tx, bool hayFechaGeneracion, string nif, string entorno)
    {
        // FechaHoraGeneracion is appended as the fifth column only when it exists, which is why
        // index 4 is read only in that case.
        var columnas = string.Join(", ",
            new[] { C("Orden"), C("NumSerieFactura"), C("FechaExpedicion"), C("Huella") }
                .Concat(hayFechaGeneracion ? new[] { C("FechaHoraGeneracion") } : Array.Empty<string>()));
        var filtro = C("NifEmisor") + " = ? AND " + C("Entorno") + " = ?";
        // Same query for both engines, with the highest Orden first; only the row-limit syntax
        // differs (LIMIT 1 or TOP 1).
        var sql = DbEngineHelper.EsPostgres
            ? $"SELECT {columnas} FROM {C(Tabla)} WHERE {filtro} ORDER BY {C("Orden")} DESC LIMIT 1"
            : $"SELECT TOP 1 {columnas} FROM {C(Tabla)} WHERE {filtro} ORDER BY {C("Orden")} DESC";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        cmd.Transaction = tx;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), nif);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), entorno);
        using var rd = cmd.ExecuteReader();
        // No rows for this NIF and environment means an empty chain.
        if (!rd.Read()) return null;
        // A NULL Orden reads as 0, which ComprobarTestigo treats as no end at all.
        return new FinalDeCadena(
            rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture),
            Texto(rd, 1),
            Texto(rd, 2),
            Texto(rd, 3),
            hayFechaGeneracion ? Texto(rd, 4) : "");
    }

    /// <summary>El motivo por el que no se puede escribir en la cadena de producción, o
    /// <c>null</c> si se puede.</summary>
    public static string? PorQueNoSePuedeEscribir(DbConnection cn, DbTransaction tx, string nif, string entorno)
        => PorQueNoSePuedeEscribir(cn, tx, nif, entorno, null);

    private static string? PorQueNoSePuedeEscribir(DbConnection cn, DbTransaction tx, string nif, string entorno, FinalDeCadena? finAlDia)
    {
        // Test environments are never blocked by the witness.
        if (ReglasRegistroOficial.EsEntornoDePruebas(entorno)) return null;

        ResultadoTestigoCadena? resultado;
        try
        {
            // Compares only and does not save the witness, reusing the end the caller already read
            // when one is passed.
            resultado = ComprobarTestigo(cn, tx, nif, entorno, false, finAlDia);
        }
        catch (Exception)
        {
            // If the witness check fails for any reason, writing is allowed rather than blocked.
            return null;
        }
        // Only a result flagged as an alarm blocks the write; no result or a non-alarm result
        // returns null.
        if (resultado is null || !resultado.EsAlarma) return null;

        return "No se puede emitir ni registrar nada en VERI*FACTU (Producción) en esta empresa ahora mismo."
               + Environment.NewLine + Environment.NewLine + resultado.Explicacion();
    }

    /// <summary>Comparar el final de la cadena con el testigo guardado y, si se pide y procede,
    /// guardar el testigo nuevo.</summary>
    public static ResultadoTestigoCadena? ComprobarTestigo(DbConnection cn, DbTransaction? tx, string nif, string entorno,
                                                           bool guardarSiEstaBien, FinalDeCadena? finAlDia = null)
    {
        // Null values become empty strings, and an empty NIF or environment skips the check with a
        // null result.
        var nifEmisor = (nif ?? "").Trim();
        var entornoNorm = (entorno ?? "").Trim();
        if (nifEmisor.Length == 0 || entornoNorm.Length == 0) return null;

        // When the caller passes no end, it is read without the generation date, since only Orden
        // and Huella are compared.
        var final = finAlDia ?? LeerFinalAlDia(cn, tx, false, nifEmisor, entornoNorm);
        // An empty chain, or an end whose Orden is 0 or less, has nothing to compare.
        if (final is null || final.Orden <= 0) return null;

        // The installation number picks the witness key; when it is empty, ClaveTestigo falls back
        // to the company code.
        var instalacion = LeerInstalacion(cn, tx);
        var testigo = LeerTestigo(instalacion, nifEmisor, entornoNorm);
        // The hash this database holds at the witness's order: empty with no witness, the end's
        // own hash when the orders match, and otherwise looked up. For example, with the witness
        // at 40 and the end at 42, row 40's hash is read.
        var huellaDelTestigo = testigo.EstaVacio
            ? ""
            : testigo.Orden == final.Orden
                ? final.Huella
                : HuellaDelOrden(cn, tx, nifEmisor, entornoNorm, testigo.Orden);

        var resultado = TestigoCadenaVerifactu.Comparar(testigo.Orden, testigo.Huella, final.Orden, final.Huella, huellaDelTestigo);
        // Saved only when the caller asks and Comparar says so, keeping for each series the higher
        // of the remembered and current counters.
        if (guardarSiEstaBien && resultado.HayQueGuardar)
        {
            TestigoCadenaVerifactu.Guardar(ClaveTestigo(instalacion), nifEmisor, entornoNorm, new TestigoGuardado
            {
                Orden = final.Orden,
                Huella = final.Huella,
                Series = Unir(testigo.Series, LeerSeries(cn, tx)),
            });
        }
        return resultado;
    }

    /// <summary>Fijar a mano el testigo en el último registro de esta base de datos. En
    /// producción, antes se suben los contadores de serie que el testigo recordaba más altos,
    /// para no repetir números.</summary>
    public static string SeguirConEstaBaseDeDatos(DbConnection cn, string nif, string entorno)
    {
        var nifEmisor = (nif ?? "").Trim();
        var entornoNorm = (entorno ?? "").Trim();

        // Reads the table's end directly and outside any transaction; a noted end in
        // ConfiguracionVerifactu is not consulted here.
        var final = LeerFinalDeLaTabla(cn, null, false, nifEmisor, entornoNorm);
        if (final is null || final.Orden <= 0)
        {
            return "Todavía no hay ningún registro en esta cadena: no hay nada que fijar.";
        }

        var instalacion = LeerInstalacion(cn, null);
        var testigo = LeerTestigo(instalacion, nifEmisor, entornoNorm);
        var produccion = !ReglasRegistroOficial.EsEntornoDePruebas(entornoNorm);
        var subidos = new List<string>();

        // Counters are raised only in production and only when the witness remembers some series.
        if (produccion && testigo.Series.Count > 0)
        {
            // Its own transaction takes the turn, so no invoice is issued while counters are
            // compared and raised.
            using var tx = cn.BeginTransaction();
            try
            {
                CogerElTurno(cn, tx);
                var actuales = LeerSeries(cn, tx);
                foreach (var s in testigo.Series)
                {
                    // A series is identified by section, letter and year together.
                    var actual = actuales.FirstOrDefault(a => a.Seccion == s.Seccion && a.Letra == s.Letra && a.Anio == s.Anio);
                    // A counter already at or above the remembered value is left alone.
                    if (actual is not null && actual.Ultimo >= s.Ultimo) continue;

                    using var cmd = cn.CreateCommand();
                    cmd.Transaction = tx;
                    if (actual is not null)
                    {
                        // The WHERE also requires the counter read a moment ago. For example, with
                        // the witness at 120 and the database at 115, the row is set to 120 only
                        // if it still holds 115; otherwise zero rows match.
                        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                            $"UPDATE {C("SeriesFacturacion")} SET {C("Ultimo")} = ? WHERE {C("Seccion")} = ? AND {C("Letra")} = ? AND {C("Anio")} = ? AND {C("Ultimo")} = ?");
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), s.Ultimo);
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), s.Seccion);
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), s.Letra);
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), s.Anio);
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), actual.Ultimo);
                    }
                    else
                    {
                        // A series the witness remembers but this database lacks is inserted with
                        // the remembered counter.
                        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                            $"INSERT INTO {C("SeriesFacturacion")} ({C("Seccion")}, {C("Letra")}, {C("Anio")}, {C("Ultimo")}) VALUES (?, ?, ?, ?)");
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), s.Seccion);
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), s.Letra);
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), s.Anio);
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), s.Ultimo);
                    }
                    var filas = cmd.ExecuteNonQuery();
                    // Any count other than one row aborts, and the rollback below undoes every
                    // counter already raised in this loop.
                    if (filas != 1)
                    {
                        throw new InvalidOperationException(
                            $"No se ha podido subir el contador de la serie {s.Seccion}-{s.Letra}{s.Anio} (filas tocadas: {filas}). No se ha cambiado nada.");
                    }
                    // Inserted series are reported as rising from 0.
                    subidos.Add($"{s.Seccion}-{s.Letra}{s.Anio}: de {actual?.Ultimo ?? 0} a {s.Ultimo}");
                }
                tx.Commit();
            }
            catch
            {
                // A failed rollback is ignored so that the original exception is the one rethrown.
                try { tx.Rollback(); } catch (Exception) { }
                throw;
            }
        }

        // The witness is saved after the commit and outside any transaction, with series merged
        // from freshly read counters.
        var guardado = TestigoCadenaVerifactu.Guardar(ClaveTestigo(instalacion), nifEmisor, entornoNorm, new TestigoGuardado
        {
            Orden = final.Orden,
            Huella = final.Huella,
            Series = Unir(testigo.Series, LeerSeries(cn, null)),
        });
        // A failed save throws, but counters already committed above stay raised.
        if (!guardado)
        {
            throw new InvalidOperationException("No se ha podido guardar el testigo. Comprueba que se puede escribir en la carpeta del programa.");
        }

        return $"Testigo de la cadena VERI*FACTU vuelto a fijar a mano en el registro nº {final.Orden} ({entornoNorm}, NIF {nifEmisor})"
               + (testigo.EstaVacio ? "" : $"; antes estaba en el nº {testigo.Orden}")
               + (subidos.Count > 0 ? ". Contadores subidos para no repetir números: " + string.Join("; ", subidos) : "")
               + ".";
    }

    /// <summary>
    /// When nothing is found under the installation key, the current company's code is tried as the
    /// key.
    /// </summary>
    private static TestigoGuardado LeerTestigo(string instalacion, string nif, string entorno)
    {
        var testigo = TestigoCadenaVerifactu.Leer(ClaveTestigo(instalacion), nif, entorno);
        if (!testigo.EstaVacio) return testigo;

        var codigo = AppSession.CurrentCompany?.Codigo ?? "";
        if (codigo.Length != 0) return TestigoCadenaVerifactu.Leer(codigo, nif, entorno);
        return testigo;
    }

    /// <summary>
    /// Same order of preference used for saving: the installation number, then the company code,
    /// then an empty string.
    /// </summary>
    private static string ClaveTestigo(string instalacion)
        => instalacion.Length > 0 ? instalacion : AppSession.CurrentCompany?.Codigo ?? "";

    /// <summary>
    /// Starts from the current counters, adds remembered series that are missing now and keeps the
    /// higher counter where both exist; a series at 5 in the database and 8 in the witness ends at
    /// 8.
    /// </summary>
    private static List<SerieTestigo> Unir(IReadOnlyList<SerieTestigo> antes, List<SerieTestigo> ahora)
    {
        var resultado = new List<SerieTestigo>(ahora);
        foreach (var s in antes)
        {
            var i = resultado.FindIndex(a => a.Seccion == s.Seccion && a.Letra == s.Letra && a.Anio == s.Anio);
            if (i < 0) resultado.Add(s);
            else if (resultado[i].Ultimo < s.Ultimo) resultado[i] = s;
        }
        return resultado;
    }

    /// <summary>
    /// All rows with that order are joined with "+", so a duplicated order gives a combined string
    /// rather than one hash, and no row gives an empty string.
    /// </summary>
    private static string HuellaDelOrden(DbConnection cn, DbTransaction? tx, string nif, string entorno, int orden)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C("Huella")} FROM {C(Tabla)} WHERE {C("NifEmisor")} = ? AND {C("Entorno")} = ? AND {C("Orden")} = ?");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), nif);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), orden);
        using var rd = cmd.ExecuteReader();
        var huellas = new List<string>();
        while (rd.Read())
        {
            huellas.Add(Texto(rd, 0));
        }
        return string.Join("+", huellas);
    }

    /// <summary>
    /// Trimmed NumeroInstalacionSif of the first Configuracion row; NULL, no row or any error gives
    /// an empty string, which makes the keys fall back to the company code.
    /// </summary>
    private static string LeerInstalacion(DbConnection cn, DbTransaction? tx)
    {
        try
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {C("NumeroInstalacionSif")} FROM {C("Configuracion")} LIMIT 1"
                : "SELECT TOP 1 " + C("NumeroInstalacionSif") + " FROM " + C("Configuracion");
            var valor = cmd.ExecuteScalar();
            return valor is null || valor == DBNull.Value
                ? ""
                : (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim();
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Every counter in SeriesFacturacion, with NULL year or counter read as 0; on any error, the
    /// rows read so far are returned, possibly none.
    /// </summary>
    private static List<SerieTestigo> LeerSeries(DbConnection cn, DbTransaction? tx)
    {
        var series = new List<SerieTestigo>();
        try
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"SELECT {C("Seccion")}, {C("Letra")}, {C("Anio")}, {C("Ultimo")} FROM {C("SeriesFacturacion")}";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var anio = rd.IsDBNull(2) ? 0 : Convert.ToInt32(rd.GetValue(2), CultureInfo.InvariantCulture);
                var ultimo = rd.IsDBNull(3) ? 0 : Convert.ToInt32(rd.GetValue(3), CultureInfo.InvariantCulture);
                series.Add(new SerieTestigo(Texto(rd, 0), Texto(rd, 1), anio, ultimo));
            }
        }
        catch (Exception)
        {
        }
        return series;
    }

    /// <summary>
    /// NULL becomes an empty string; other values are converted with the invariant culture and
    /// trimmed.
    /// </summary>
    private static string Texto(DbDataReader rd, int i)
        => rd.IsDBNull(i) ? "" : (Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) ?? "").Trim();

    /// <summary>El último eslabón de la cadena.</summary>
    public sealed record FinalDeCadena(int Orden, string NumSerieFactura, string FechaExpedicion, string Huella, string FechaHoraGeneracion)
    {
        /// <summary>
        /// Pipe-joined five fields, the form ApuntarFinal stores and Desde reads back.
        /// </summary>
        public string Texto()
            => string.Join("|", Orden.ToString(CultureInfo.InvariantCulture), NumSerieFactura, FechaExpedicion, Huella, FechaHoraGeneracion);

        /// <summary>
        /// Needs at least five parts and a positive order, and extra parts are ignored. For
        /// example, "42|A1|x|h|" gives Orden 42 with an empty generation time, while "0|…" or fewer
        /// than five parts gives null.
        /// </summary>
        public static FinalDeCadena? Desde(string? texto)
        {
            var partes = (texto ?? "").Split('|');
            if (partes.Length < 5
                || !int.TryParse(partes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var orden)
                || orden <= 0)
            {
                return null;
            }
            return new FinalDeCadena(orden, partes[1], partes[2], partes[3], partes[4]);
        }
    }
}
