/*
 * Reads and writes the lines of balance-sheet layouts stored in a company database table, and
 * computes each line's totals from journal entries. Every public method opens its own connection
 * through AppSession and looks up the real table and column names case-insensitively. It then
 * builds SQL with identifiers quoted by C and parameters formatted by DbEngineHelper. On the
 * calculation path, CalcularBalance loads the lines of one balance and gets per-account
 * debit-minus-credit balances for the period and for the same period a year earlier. Both sets go
 * to MotorBalance, and GuardarResultados can then write the resulting totals back inside a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories;

public sealed class AccessBalanceRepository
{
    /// <summary>
    /// Every table and column name is passed through this quoting before it is interpolated into
    /// SQL text; values always travel as parameters instead.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Groups all lines by CodBalance and names each group after the description of its line with
    /// the lowest OrdenCalculo, then ClaveImpresion. For example, balance 3 whose first line has a
    /// blank description becomes "3 - Balance 3".
    /// </summary>
    public List<BalanceDisponible> ObtenerBalancesDisponibles()
    {
        var lineas = ObtenerTodasLasLineas();

        return lineas
            .GroupBy(l => l.CodBalance)
            .Select(g =>
            {
                var primera = g.OrderBy(l => l.OrdenCalculo).ThenBy(l => l.ClaveImpresion).FirstOrDefault();
                var nombre = !string.IsNullOrWhiteSpace(primera?.Descripcion) ? primera!.Descripcion : $"Balance {g.Key}";
                return new BalanceDisponible { CodBalance = g.Key, Nombre = $"{g.Key} - {nombre}" };
            })
            .OrderBy(b => b.CodBalance)
            .ToList();
    }

    /// <summary>
    /// Filters the full read in memory. LINQ OrderBy is stable, so lines with equal OrdenCalculo
    /// keep the order the query returned them in.
    /// </summary>
    public List<LineaBalance> ObtenerLineas(int codBalance)
    {
        return ObtenerTodasLasLineas()
            .Where(l => l.CodBalance == codBalance)
            .OrderBy(l => l.OrdenCalculo)
            .ToList();
    }

    /// <summary>
    /// Reads every row of the Balances table. Missing columns or values that cannot be converted
    /// fall back to "", 0, false or 0m through the Get helpers instead of failing the read.
    /// </summary>
    private List<LineaBalance> ObtenerTodasLasLineas()
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tablaBal = ResolverTabla(cn, "Balances");
        // With no Balances table, callers see no balances at all, so ObtenerSiguienteCodBalance
        // then yields 1.
        if (string.IsNullOrWhiteSpace(tablaBal)) return new List<LineaBalance>();

        var cB = ObtenerCampos(cn, tablaBal);
        // ResolverCampo returns the column's stored casing when found, or the requested name
        // unchanged otherwise.
        string cBalB = ResolverCampo(cB, "CodBalance");

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {C(tablaBal)} ORDER BY {C(cBalB)}, {C(ResolverCampo(cB, "OrdenCalculo"))}";

        using var rd = cmd.ExecuteReader();
        var resultado = new List<LineaBalance>();
        while (rd.Read())
        {
            resultado.Add(new LineaBalance
            {
                CodBalance    = GetInt(rd, cB, "CodBalance"),
                CodLinea      = GetString(rd, cB, "CodLinea"),
                ClaveImpresion = GetInt(rd, cB, "ClaveImpresion"),
                OrdenCalculo  = GetInt(rd, cB, "OrdenCalculo"),
                Descripcion   = GetString(rd, cB, "Descripcion"),
                NumSangria    = GetInt(rd, cB, "NumSangria"),
                Operaciones   = GetString(rd, cB, "Operaciones"),
                DebeHaber     = GetBool(rd, cB, "DebeHaber"),
                TotalActual   = GetDecimal(rd, cB, "TotalActual"),
                TotalAnterior = GetDecimal(rd, cB, "TotalAnterior")
            });
        }
        return resultado;
    }

    /// <summary>
    /// Inserts the line when esNueva is true; otherwise it updates the row found by its original
    /// CodBalance and CodLinea, which lets both key values be changed. Null Descripcion and
    /// Operaciones are stored as "", CodLinea is trimmed, and the total columns are not touched in
    /// either branch.
    /// </summary>
    public void GuardarLinea(LineaBalance l, bool esNueva, int? codBalanceOriginal = null, string? codLineaOriginal = null)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tablaBal = ResolverTabla(cn, "Balances");
        var cB = ObtenerCampos(cn, tablaBal);
        string b  = ResolverCampo(cB, "CodBalance");
        string lin = ResolverCampo(cB, "CodLinea");
        string cli = ResolverCampo(cB, "ClaveImpresion");
        string oc  = ResolverCampo(cB, "OrdenCalculo");
        string des = ResolverCampo(cB, "Descripcion");
        string ns  = ResolverCampo(cB, "NumSangria");
        string ops = ResolverCampo(cB, "Operaciones");
        string dh  = ResolverCampo(cB, "DebeHaber");

        if (esNueva)
        {
            using var cmd = cn.CreateCommand();
            // Placeholders 1 to 8 map to the eight columns in the listed order, and the parameters
            // below are added in that same order.
            cmd.CommandText = $"INSERT INTO {C(tablaBal)} ({C(b)}, {C(lin)}, {C(cli)}, {C(oc)}, {C(des)}, {C(ns)}, {C(ops)}, {C(dh)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)}, {DbEngineHelper.Placeholder(6)}, {DbEngineHelper.Placeholder(7)}, {DbEngineHelper.Placeholder(8)})";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), l.CodBalance);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), l.CodLinea.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), l.ClaveImpresion);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), l.OrdenCalculo);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), l.Descripcion ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), l.NumSangria);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), l.Operaciones ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8), l.DebeHaber);
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = cn.CreateCommand();
            // The WHERE uses the original key from parameters 9 and 10. For example, renaming line
            // "A1" to "A2" in balance 2 passes codLineaOriginal "A1", so the old row is matched.
            // Every row sharing that key pair is updated.
            cmd.CommandText = $"UPDATE {C(tablaBal)} SET {C(b)} = {DbEngineHelper.Placeholder(1)}, {C(lin)} = {DbEngineHelper.Placeholder(2)}, {C(cli)} = {DbEngineHelper.Placeholder(3)}, {C(oc)} = {DbEngineHelper.Placeholder(4)}, {C(des)} = {DbEngineHelper.Placeholder(5)}, {C(ns)} = {DbEngineHelper.Placeholder(6)}, {C(ops)} = {DbEngineHelper.Placeholder(7)}, {C(dh)} = {DbEngineHelper.Placeholder(8)} WHERE {C(b)} = {DbEngineHelper.Placeholder(9)} AND {C(lin)} = {DbEngineHelper.Placeholder(10)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), l.CodBalance);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), l.CodLinea.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), l.ClaveImpresion);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), l.OrdenCalculo);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), l.Descripcion ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), l.NumSangria);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), l.Operaciones ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8), l.DebeHaber);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(9), codBalanceOriginal ?? l.CodBalance);
            // When no original is supplied, the current values serve as the key, so the update
            // matches the row by its unchanged identity.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(10), (codLineaOriginal ?? l.CodLinea).Trim());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes every row with this CodBalance and CodLinea pair; codLinea is trimmed to match the
    /// trimmed value the save methods write.
    /// </summary>
    public void EliminarLinea(int codBalance, string codLinea)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tablaBal = ResolverTabla(cn, "Balances");
        var cB = ObtenerCampos(cn, tablaBal);
        string b = ResolverCampo(cB, "CodBalance");
        string lin = ResolverCampo(cB, "CodLinea");

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"DELETE FROM {C(tablaBal)} WHERE {C(b)} = {DbEngineHelper.Placeholder(1)} AND {C(lin)} = {DbEngineHelper.Placeholder(2)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codBalance);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), codLinea.Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The next code is one above the highest existing code, not the first gap: codes 1, 2 and 5
    /// give 6, and no balances give 1.
    /// </summary>
    public int ObtenerSiguienteCodBalance()
    {
        var disponibles = ObtenerBalancesDisponibles();
        return disponibles.Count == 0 ? 1 : disponibles.Max(b => b.CodBalance) + 1;
    }

    /// <summary>
    /// Works on clones of the stored lines. The copy loop indexes both result lists by position, so
    /// it relies on MotorBalance.Calcular returning one total per line in the same order.
    /// </summary>
    public List<LineaBalance> CalcularBalance(int codBalance, DateTime desde, DateTime hasta)
    {
        var lineas = ObtenerLineas(codBalance).Select(l => l.Clone()).ToList();

        var saldosActuales  = ObtenerSaldosPorCuenta(desde, hasta);
        // The comparison period is the same range shifted back one calendar year by AddYears.
        var saldosAnteriores = ObtenerSaldosPorCuenta(
            desde.AddYears(-1),
            hasta.AddYears(-1));

        var totalesActuales  = MotorBalance.Calcular(lineas, saldosActuales);
        var totalesAnteriores = MotorBalance.Calcular(lineas, saldosAnteriores);

        for (int i = 0; i < lineas.Count; i++)
        {
            lineas[i].TotalActual  = totalesActuales[i];
            lineas[i].TotalAnterior = totalesAnteriores[i];
        }

        return lineas;
    }

    /// <summary>
    /// First sums debits and credits per account over the whole period and adds them. Then, for
    /// each entry returned by ObtenerAsientosExcluidos, it sums that entry's lines and subtracts
    /// them, leaving those entries out of the balance. Account keys are trimmed and compared
    /// case-insensitively.
    /// </summary>
    private static Dictionary<string, decimal> ObtenerSaldosPorCuenta(DateTime desde, DateTime hasta)
    {
        var saldos = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tablaApuntes = ResolverTabla(cn, "Apuntes");
        // With no Apuntes table, every account balance is absent, and MotorBalance receives an
        // empty dictionary.
        if (string.IsNullOrWhiteSpace(tablaApuntes)) return saldos;

        var cAP = ObtenerCampos(cn, tablaApuntes);
        string ciFecA = ResolverCampo(cAP, "FechaAsiento");
        string ciAsA  = ResolverCampo(cAP, "Asiento");
        string ciSecA = ResolverCampo(cAP, "Seccion");
        string ciCueA = ResolverCampo(cAP, "CodCuenta");
        string ciCarA = ResolverCampo(cAP, "CantidadD");
        string ciAboA = ResolverCampo(cAP, "CantidadH");

        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = $"SELECT {C(ciCueA)}, SUM({C(ciCarA)}), SUM({C(ciAboA)}) FROM {C(tablaApuntes)} " +
                              $"WHERE {C(ciFecA)} >= {DbEngineHelper.Placeholder(1)} AND {C(ciFecA)} <= {DbEngineHelper.Placeholder(2)} " +
                              $"GROUP BY {C(ciCueA)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), desde.Date);
            // The upper bound is the last whole second of the end day, so entries stamped at any
            // time on hasta's date are included.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), hasta.Date.AddDays(1).AddSeconds(-1));

            AcumularSaldos(cmd, saldos, +1);
        }

        // Runs on the same connection after the first reader has been disposed at the end of the
        // using block.
        var excluidos = ObtenerAsientosExcluidos(cn, desde, hasta);
        foreach (var (fechaAsiento, numAsiento, seccion) in excluidos)
        {
            // Section is filtered only when the excluded entry had a section value and the Apuntes
            // table has that column. Otherwise the entry is matched by day and number alone.
            bool tieneSeccion = seccion != null && cAP.Contains(ciSecA);

            using var cmd = cn.CreateCommand();
            // Narrows to the entry's own day with a half-open range from midnight to the next
            // midnight, plus its number and optional section. The sums returned are the amounts to
            // remove.
            cmd.CommandText =
                $"SELECT {C(ciCueA)}, SUM({C(ciCarA)}), SUM({C(ciAboA)}) FROM {C(tablaApuntes)} " +
                $"WHERE {C(ciFecA)} >= {DbEngineHelper.Placeholder(1)} AND {C(ciFecA)} < {DbEngineHelper.Placeholder(2)} " +
                $"AND {C(ciAsA)} = {DbEngineHelper.Placeholder(3)}" +
                (tieneSeccion ? $" AND {C(ciSecA)} = {DbEngineHelper.Placeholder(4)}" : "") +
                " GROUP BY " + C(ciCueA);

            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fechaAsiento.Date);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), fechaAsiento.Date.AddDays(1));
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), numAsiento);
            if (tieneSeccion)
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), seccion!);

            AcumularSaldos(cmd, saldos, -1);
        }

        return saldos;
    }

    /// <summary>
    /// Each result row is account, debit sum and credit sum; it adds signo × (debit − credit) to
    /// the account. For example, an account with debit 1000 and credit 400 gains +600. An excluded
    /// entry on it with debit 200 then applies −200, leaving 400. Rows with a null or blank account
    /// are skipped, and null sums count as 0.
    /// </summary>
    private static void AcumularSaldos(DbCommand cmd, Dictionary<string, decimal> saldos, int signo)
    {
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            string cuenta = rd.IsDBNull(0)
                ? ""
                : Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (cuenta.Length == 0) continue;

            decimal debe  = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd.GetValue(1), CultureInfo.InvariantCulture);
            decimal haber = rd.IsDBNull(2) ? 0m : Convert.ToDecimal(rd.GetValue(2), CultureInfo.InvariantCulture);

            saldos[cuenta] = saldos.GetValueOrDefault(cuenta) + signo * (debe - haber);
        }
    }

    /// <summary>
    /// Returns the date, number and optional section of entries of Tipo "R" or "C" in the period.
    /// It returns an empty list when the Asientos table or its Tipo column is missing, in which
    /// case nothing is subtracted.
    /// </summary>
    private static List<(DateTime fecha, object numAsiento, object? seccion)> ObtenerAsientosExcluidos(
        DbConnection cn, DateTime desde, DateTime hasta)
    {
        var lista = new List<(DateTime, object, object?)>();

        string tablaAs = ResolverTabla(cn, "Asientos");
        if (string.IsNullOrWhiteSpace(tablaAs)) return lista;

        var cAS = ObtenerCampos(cn, tablaAs);
        if (!cAS.Contains("Tipo")) return lista;

        string fa = ResolverCampo(cAS, "FechaAsiento");
        string ae = ResolverCampo(cAS, "Asiento");
        string ti = ResolverCampo(cAS, "Tipo");
        // The section column is resolved even when absent, but it is only added to the SELECT, and
        // only read at index 2, when tieneSeccion is true.
        bool   tieneSeccion = cAS.Contains("Seccion");
        string se = ResolverCampo(cAS, "Seccion");

        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $"SELECT {C(fa)}, {C(ae)}{(tieneSeccion ? ", " + C(se) : "")} FROM {C(tablaAs)} " +
            $"WHERE {C(fa)} >= {DbEngineHelper.Placeholder(1)} AND {C(fa)} <= {DbEngineHelper.Placeholder(2)} " +
            $"AND ({C(ti)} = {DbEngineHelper.Placeholder(3)} OR {C(ti)} = {DbEngineHelper.Placeholder(4)})";

        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), desde.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), hasta.Date.AddDays(1).AddSeconds(-1));
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), "R");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), "C");

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Rows without a date or number cannot be matched against Apuntes, so they are
            // skipped.
            if (rd.IsDBNull(0) || rd.IsDBNull(1)) continue;
            var fecha = Convert.ToDateTime(rd.GetValue(0), CultureInfo.InvariantCulture);
            object? sec = tieneSeccion && !rd.IsDBNull(2) ? rd.GetValue(2) : null;
            lista.Add((fecha, rd.GetValue(1), sec));
        }
        return lista;
    }

    /// <summary>Fija el total de cada fila en la tabla Balances y guarda la referencia del periodo en el campo Operaciones de la línea de título.</summary>
    public string? GuardarResultados(int codBalance, IReadOnlyList<LineaBalance> lineas, DateTime desde, DateTime hasta)
    {
        // Returns null on success, or a message when the table or either total column is missing,
        // in which case nothing is written. A database error rolls back the transaction and is
        // rethrown.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tablaBal = ResolverTabla(cn, "Balances");
        if (string.IsNullOrWhiteSpace(tablaBal)) return "No se encuentra la tabla Balances.";

        var cB = ObtenerCampos(cn, tablaBal);
        if (!cB.Contains("TotalActual") || !cB.Contains("TotalAnterior"))
            return "La tabla Balances de esta empresa no tiene los campos TotalActual/TotalAnterior; el cálculo se muestra en pantalla pero no se ha podido guardar para el impreso.";

        string b  = ResolverCampo(cB, "CodBalance");
        string lin = ResolverCampo(cB, "CodLinea");
        string oc = ResolverCampo(cB, "OrdenCalculo");
        string cli = ResolverCampo(cB, "ClaveImpresion");
        string ops = ResolverCampo(cB, "Operaciones");
        string tA = ResolverCampo(cB, "TotalActual");
        string tAn = ResolverCampo(cB, "TotalAnterior");

        // Builds the period text with dd/MM/yyyy under the invariant culture, so the separator is
        // always "/"; the previous period is shifted back one year as in CalcularBalance.
        string referencia = string.Format(CultureInfo.InvariantCulture,
            "Del {0:dd/MM/yyyy} al {1:dd/MM/yyyy} (anterior: del {2:dd/MM/yyyy} al {3:dd/MM/yyyy})",
            desde, hasta, desde.AddYears(-1), hasta.AddYears(-1));

        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var l in lineas)
            {
                // Only lines whose trimmed CodLinea is "TIT", in any case, get the period
                // reference written over their Operaciones.
                bool esTitulo = string.Equals(l.CodLinea?.Trim(), "TIT", StringComparison.OrdinalIgnoreCase);

                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;

                // Each row is matched on CodBalance, CodLinea, OrdenCalculo and ClaveImpresion.
                // Non-title statements skip placeholder 3 and parameter 3 is added only for
                // titles, so the placeholders present and the parameters added stay in the same
                // order.
                cmd.CommandText = esTitulo
                    ? $"UPDATE {C(tablaBal)} SET {C(tA)} = {DbEngineHelper.Placeholder(1)}, {C(tAn)} = {DbEngineHelper.Placeholder(2)}, {C(ops)} = {DbEngineHelper.Placeholder(3)} " +
                      $"WHERE {C(b)} = {DbEngineHelper.Placeholder(4)} AND {C(lin)} = {DbEngineHelper.Placeholder(5)} AND {C(oc)} = {DbEngineHelper.Placeholder(6)} AND {C(cli)} = {DbEngineHelper.Placeholder(7)}"
                    : $"UPDATE {C(tablaBal)} SET {C(tA)} = {DbEngineHelper.Placeholder(1)}, {C(tAn)} = {DbEngineHelper.Placeholder(2)} " +
                      $"WHERE {C(b)} = {DbEngineHelper.Placeholder(4)} AND {C(lin)} = {DbEngineHelper.Placeholder(5)} AND {C(oc)} = {DbEngineHelper.Placeholder(6)} AND {C(cli)} = {DbEngineHelper.Placeholder(7)}";

                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), l.TotalActual);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), l.TotalAnterior);
                if (esTitulo) DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), referencia);
                // The key uses the codBalance argument, not each line's own CodBalance.
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), codBalance);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), (l.CodLinea ?? "").Trim());
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), l.OrdenCalculo);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), l.ClaveImpresion);
                cmd.ExecuteNonQuery();
            }

            // Commits only after every line is updated, so a failure on any line leaves all totals
            // as they were.
            tx.Commit();
            return null;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }
    /// <summary>
    /// Adds each template balance whose title is not yet the description of an existing "TIT" line,
    /// and returns the added and skipped titles. When nothing needs adding, no connection is
    /// opened. A missing Balances table surfaces here as an exception, unlike in the read methods.
    /// </summary>
    public (List<string> añadidas, List<string> existentes) CargarPlantillasPgc()
    {
        var añadidas    = new List<string>();
        var existentes  = new List<string>();

        // Conjunto de títulos ya existentes (comparación sin distinguir mayúsculas)
        var lineasExistentes = ObtenerTodasLasLineas();
        var titulosExistentes = new HashSet<string>(
            lineasExistentes
                .Where(l => string.Equals(l.CodLinea?.Trim(), "TIT", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Descripcion.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // El siguiente CodBalance libre
        int siguienteCod = lineasExistentes.Count == 0
            ? 1
            : lineasExistentes.Max(l => l.CodBalance) + 1;

        // Preparar la lista de líneas nuevas resolviendo los títulos a añadir
        var lineasNuevas = new List<LineaBalance>();
        // Titles are handled in the template list's order, which fixes which new balance gets
        // which code.
        foreach (var titulo in PlantillasBalancePgc.Titulos)
        {
            if (titulosExistentes.Contains(titulo))
            {
                existentes.Add(titulo);
                continue;
            }
            // Post-increment gives this template the current code and the next one the following
            // code: with an existing maximum of 4, two missing templates get 5 and 6.
            lineasNuevas.AddRange(PlantillasBalancePgc.Construir(titulo, siguienteCod++));
            añadidas.Add(titulo);
        }

        if (lineasNuevas.Count == 0)
            return (añadidas, existentes);

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        string tabla = ResolverTabla(cn, "Balances");
        if (string.IsNullOrWhiteSpace(tabla))
            throw new InvalidOperationException("No se encuentra la tabla Balances en la base de datos de esta empresa.");

        var cB  = ObtenerCampos(cn, tabla);
        string b   = ResolverCampo(cB, "CodBalance");
        string lin = ResolverCampo(cB, "CodLinea");
        string cli = ResolverCampo(cB, "ClaveImpresion");
        string oc  = ResolverCampo(cB, "OrdenCalculo");
        string des = ResolverCampo(cB, "Descripcion");
        string ns  = ResolverCampo(cB, "NumSangria");
        string ops = ResolverCampo(cB, "Operaciones");
        string dh  = ResolverCampo(cB, "DebeHaber");

        using var tx = cn.BeginTransaction();
        try
        {
            foreach (var l in lineasNuevas)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                // Values are inserted exactly as the template builds them, without the trimming
                // and null replacement GuardarLinea applies.
                cmd.CommandText =
                    $"INSERT INTO {C(tabla)} ({C(b)}, {C(lin)}, {C(cli)}, {C(oc)}, {C(des)}, {C(ns)}, {C(ops)}, {C(dh)}) " +
                    $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)}, {DbEngineHelper.Placeholder(6)}, {DbEngineHelper.Placeholder(7)}, {DbEngineHelper.Placeholder(8)})";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), l.CodBalance);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), l.CodLinea);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), l.ClaveImpresion);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), l.OrdenCalculo);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), l.Descripcion);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), l.NumSangria);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), l.Operaciones);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(8), l.DebeHaber);
                cmd.ExecuteNonQuery();
            }
            // All template lines are committed together; any failed insert rolls back every one of
            // them.
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        return (añadidas, existentes);
    }

    /// <summary>
    /// Table names are compared case-insensitively.
    /// </summary>
    private static HashSet<string> ObtenerNombresTablas(DbConnection cn) =>
        new(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the table name in its stored casing, or "" when absent; callers test for the empty
    /// string.
    /// </summary>
    private static string ResolverTabla(DbConnection cn, string tableName)
    {
        var tablas = ObtenerNombresTablas(cn);
        return tablas.FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// An empty set for a blank table name lets callers continue without querying the schema.
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
    {
        var res = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(tabla)) return res;
        foreach (var c in DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys) res.Add(c);
        return res;
    }

    /// <summary>
    /// Tries each candidate in order and returns the stored casing of the first match. Otherwise it
    /// returns the first candidate as given, so a missing column makes the SQL fail in the engine
    /// and makes a Get helper's lookup fail into its default. No candidates give "".
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] candidatos)
    {
        foreach (var candidato in candidatos)
        {
            var encontrado = campos.FirstOrDefault(c => c.Equals(candidato, StringComparison.OrdinalIgnoreCase));
            if (encontrado is not null) return encontrado;
        }
        return candidatos.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// DBNull, a missing column or any conversion error gives ""; other values are converted to
    /// text and trimmed.
    /// </summary>
    private static string GetString(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try { var val = rd[ResolverCampo(campos, nombre)]; return val is DBNull ? "" : val.ToString()?.Trim() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Convert.ToBoolean treats any nonzero number as true and parses "True"/"False"; anything it
    /// cannot convert yields false.
    /// </summary>
    private static bool GetBool(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try { var val = rd[ResolverCampo(campos, nombre)]; return val is not DBNull && Convert.ToBoolean(val); }
        catch { return false; }
    }

    /// <summary>
    /// Convert.ToInt32 rounds fractional values to the nearest even integer, so 2.5 becomes 2 and
    /// 3.5 becomes 4; failures yield 0.
    /// </summary>
    private static int GetInt(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try { var val = rd[ResolverCampo(campos, nombre)]; return val is DBNull ? 0 : Convert.ToInt32(val); }
        catch { return 0; }
    }

    /// <summary>
    /// Uses the invariant culture, so textual values must use "." as the decimal separator;
    /// failures yield 0m.
    /// </summary>
    private static decimal GetDecimal(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try { var val = rd[ResolverCampo(campos, nombre)]; return val is DBNull ? 0m : Convert.ToDecimal(val, CultureInfo.InvariantCulture); }
        catch { return 0m; }
    }
}
