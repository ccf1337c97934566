/*
 * Decides whether a VERI*FACTU record may be annulled and reads and writes annulment rows in
 * RegistrosOficiales. ReglasAnulacionVerifactu.PorQueNoSePuede is a pure check that returns the
 * first reason an annulment is refused, or "" when it is allowed. In the repository, Crear always
 * throws, and FacturasAnuladas lists the invoices that have a non-rejected annulment. The private
 * helpers all take an open connection, an optional transaction and the table's column dictionary,
 * so each SQL statement only uses columns that exist in the current schema. Those helpers cover
 * reading an alta row, listing annulment states, detecting a registered subsanación, inserting an
 * annulment and marking its alta as annulled.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Por qué no se puede anular un registro, o "" si sí se puede. Función pura.
/// </summary>
public static class ReglasAnulacionVerifactu
{
    /// <summary>
    /// The checks run in a fixed order, and the first one that applies decides the answer. For
    /// example, an "Anulacion" record whose company has no NIF gets the "already an annulment"
    /// message, not the missing-NIF one.
    /// </summary>
    public static string PorQueNoSePuede(
        string? tipoRegistro,
        string? estado,
        string? nifDelRegistro,
        string? nifDeLaEmpresa,
        bool yaTieneAnulacion)
    {
        // Each input may be null: null becomes "" and surrounding spaces are trimmed, so " b123 "
        // and "B123" compare as equal in the case-insensitive NIF test below.
        string tipo = (tipoRegistro ?? "").Trim();
        string est = (estado ?? "").Trim();
        string nifR = (nifDelRegistro ?? "").Trim();
        string nifE = (nifDeLaEmpresa ?? "").Trim();

        // This is a case-insensitive prefix test, so any type starting with "Anula" counts as an
        // annulment record.
        if (tipo.StartsWith("Anula", StringComparison.OrdinalIgnoreCase))
        {
            return "Esto ya es un registro de anulación: no se anula una anulación. "
                + "Si la factura tiene que volver a existir, se emite otra factura, no se deshace esta.";
        }
        // The caller computes this flag, and it is checked before any NIF or state, so a second
        // annulment is refused even when the NIFs differ.
        if (yaTieneAnulacion)
        {
            return "Esta factura ya tiene su registro de anulación. Una factura solo se anula una vez.";
        }
        // This runs before the NIF comparison, so a missing company NIF produces this message and
        // not the mismatch one.
        if (nifE.Length == 0)
        {
            return "La empresa no tiene NIF guardado: sin NIF no se puede presentar nada a la AEAT.";
        }
        // An empty record NIF against a non-empty company NIF counts as a mismatch, and the
        // message shows it as "(vacío)".
        if (!string.Equals(nifR, nifE, StringComparison.OrdinalIgnoreCase))
        {
            // La anulación se presenta con el NIF del registro que anula y se firma con el
            // certificado de ese NIF, que ya no es el de la empresa.
            return "Este registro NO se puede anular, y tampoco hace falta."
                + Environment.NewLine + Environment.NewLine
                + $"Se emitió con el NIF {(nifR.Length == 0 ? "(vacío)" : nifR)} y la empresa tiene ahora el {nifE}. Una anulación se "
                + "presenta con el NIF del registro que anula y se firma con el certificado de ese NIF, que ya no tienes, "
                + "así que no hay manera de mandarla."
                + Environment.NewLine + Environment.NewLine
                + "Para estos registros la salida es OTRA, no un paso siguiente: "
                + "«Apartar los que no se pueden enviar». Con eso dejan de reintentarse y de contar como pendientes, "
                + "y se quedan igualmente en la lista y en la cadena. Hecho eso, ya está: no hay que anular nada después.";
        }
        // The set-aside check comes before the send-queue check, so a state that EstaApartado
        // recognises never reaches the later branches.
        if (ResultadoEnvioVerifactu.EstaApartado(est))
        {
            return $"Este registro está en «{est}»: ya se decidió que no se manda. "
                + "Si quieres anularlo de verdad, vuelve a ponerlo en la cola primero.";
        }
        // A state that is still waiting to be sent is refused, because the alta has not been
        // answered yet.
        if (ResultadoEnvioVerifactu.SePuedeEnviar(est))
        {
            return "Esta factura todavía no ha llegado a la AEAT: está esperando en la cola de envío. "
                + "Primero tiene que llegar el alta, y después se anula. Anular ahora dejaría un alta que "
                + "ya no se envía nunca y un hueco en la cadena que ve la AEAT, y eso no es anular: es esconder.";
        }
        // Any state not caught earlier passes only if EstaRegistrado accepts it or it equals
        // "Rechazado" ignoring case. Anything else is reported as unknown.
        if (!ResultadoEnvioVerifactu.EstaRegistrado(est)
            && !string.Equals(est, "Rechazado", StringComparison.OrdinalIgnoreCase))
        {
            return $"Este registro está en un estado que no reconozco («{est}»). "
                + "Solo se anula lo que la AEAT ya ha contestado: aceptado, aceptado con errores o rechazado. "
                + "Avísame con esta pantalla delante.";
        }

        // An empty string means "allowed", so callers must test for emptiness and not for null.
        return "";
    }
}

/// <summary>
/// Lo que quedó hecho al anular: qué factura, con qué huella y en qué posición, y si además el
/// registro de alta se marcó como anulado.
/// </summary>
public sealed class ResultadoAnulacion
{
    public string NumSerieFactura { get; init; } = "";
    public string Huella { get; init; } = "";
    public int Orden { get; init; }

    public bool SinRegistroPrevio { get; init; }
    public bool AltaMarcadaComoAnulada { get; init; }

    /// <summary>
    /// Cuántos registros de subsanación se apartaron al anular.
    /// </summary>
    public int SubsanacionesApartadas { get; init; }
}

/// <summary>
/// Registros de anulación de VERI*FACTU en la tabla RegistrosOficiales.
/// </summary>
public sealed class AccessAnulacionVerifactuRepository
{
    /// <summary>
    /// Every query in this class reaches the table through C(Tabla).
    /// </summary>
    public const string Tabla = "RegistrosOficiales";

    /// <summary>
    /// Every table and column name in the SQL below goes through this quoting helper.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// En esta versión gratuita no se emite ni se corrige nada: ni anulaciones ni subsanaciones de
    /// VERI*FACTU.
    /// </summary>
    public ResultadoAnulacion Crear(string entorno, string numSerieFactura)
        => throw new InvalidOperationException(
            "Esta es la edición gratuita de DorneMex, que no emite facturas: no crea registros "
            + "de VERI*FACTU (ni anulaciones ni subsanaciones) ni corrige los datos de una factura ya emitida.");

    /// <summary>
    /// Qué facturas tienen un registro de anulación no rechazado en este entorno (en todos si no
    /// se indica entorno). Si falla la consulta, devuelve las leídas hasta entonces.
    /// </summary>
    public HashSet<string> FacturasAnuladas(string entorno)
    {
        // The set ignores case, so "F-1" and "f-1" count as one invoice, both when rows are added
        // and when callers look them up.
        var anuladas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any exception is swallowed, so a failure partway through returns the invoices read until
        // then, possibly none.
        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            // Without a TipoRegistro column, annulments cannot be told apart from other rows, so
            // the set comes back empty.
            if (!DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).ContainsKey("TipoRegistro"))
            {
                return anuladas;
            }

            // NULL states are kept explicitly because in SQL a comparison like NULL <> 'Rechazado'
            // is not true, and those rows would otherwise be dropped.
            string sql = $"SELECT {C("NumSerieFactura")} FROM {C(Tabla)} "
                + $"WHERE {C("TipoRegistro")} = ? AND ({C("Estado")} IS NULL OR {C("Estado")} <> ?)";
            // The values follow the order of the ? marks: record type, excluded state, then the
            // optional environment.
            var p = new List<object?>() { "Anulacion", "Rechazado" };
            // A null or blank environment adds no filter, so annulments from every environment are
            // counted.
            if (!string.IsNullOrWhiteSpace(entorno))
            {
                sql += " AND " + C("Entorno") + " = ?";
                p.Add(entorno.Trim());
            }

            using DbCommand cmd = cn.CreateCommand();
            // Numbering happens after the optional environment clause is appended, so the third ?
            // is included and matches parameter 3 below.
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            int i = 1;
            foreach (object? v in p)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), v ?? DBNull.Value);
            }
            using DbDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Texto turns a NULL NumSerieFactura into "", so such a row adds "" to the set.
                anuladas.Add(Texto(rd, 0));
            }
        }
        catch (Exception)
        {
        }

        return anuladas;
    }

    /// <summary>
    /// Returns the first matching row unless some row's NifEmisor equals nifPreferido, in which
    /// case that row is returned at once. Returns null when no row matches.
    /// </summary>
    private static FilaRegistro? LeerRegistro(
        DbConnection cn,
        DbTransaction? tx,
        Dictionary<string, int> columnas,
        string entorno, string numSerie, string tipo, string nifPreferido)
    {
        // The optional columns are only selected when the schema has them, so the query also works
        // on tables without them.
        bool cliente = columnas.ContainsKey("CodCliente");
        bool factura = columnas.ContainsKey("NumFactura");
        bool seccion = columnas.ContainsKey("Seccion");

        // The six fixed columns take reader indexes 0 to 5, and the optional ones follow in the
        // order they are added here.
        var campos = new List<string>
        {
            C("Orden"), C("NifEmisor"), C("TipoRegistro"), C("NumSerieFactura"),
            C("FechaExpedicion"), C("Estado"),
        };
        if (cliente) campos.Add(C("CodCliente"));
        if (factura) campos.Add(C("NumFactura"));
        if (seccion) campos.Add(C("Seccion"));

        // Las filas sin TipoRegistro (nulo o vacío) se tratan como altas.
        string where = string.Equals(tipo, "Alta", StringComparison.OrdinalIgnoreCase)
            ? $"({C("TipoRegistro")} = ? OR {C("TipoRegistro")} IS NULL OR {C("TipoRegistro")} = '')"
            : C("TipoRegistro") + " = ?";

        using DbCommand cmd = cn.CreateCommand();
        // The WHERE always holds exactly three ? marks, including the widened "Alta" form, so it
        // matches the three parameters added below.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {string.Join(", ", campos)} FROM {C(Tabla)} " +
            $"WHERE {C("Entorno")} = ? AND {C("NumSerieFactura")} = ? AND {where}");
        cmd.Transaction = tx;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numSerie);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), tipo);

        FilaRegistro? primera = null;
        using DbDataReader rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // j starts just after the fixed columns and only advances for columns that are
            // present. For example, with NumFactura and Seccion but no CodCliente, NumFactura is
            // read at 6 and Seccion at 7.
            int j = 6;
            var fila = new FilaRegistro
            {
                Orden = Entero(rd, 0),
                NifEmisor = Texto(rd, 1),
                TipoRegistro = Texto(rd, 2),
                NumSerieFactura = Texto(rd, 3),
                FechaExpedicion = Texto(rd, 4),
                Estado = Texto(rd, 5),
                CodCliente = cliente ? Texto(rd, j++) : "",
                NumFactura = factura ? Texto(rd, j++) : "",
                Seccion = seccion ? Texto(rd, j) : "",
            };
            // The first row read is kept as a fallback in case no row matches the preferred NIF.
            primera ??= fila;

            // Entre filas con la misma serie prima la del NIF en curso. Si la serie se hubiera
            // reutilizado, el NIF del emisor es lo que distingue dos facturas distintas.
            if (nifPreferido.Length > 0
                && string.Equals(fila.NifEmisor, nifPreferido, StringComparison.OrdinalIgnoreCase))
            {
                return fila;
            }
        }

        // The query has no ORDER BY, so the "first" row is whatever order the engine returns. This
        // is also what comes back when nifPreferido is empty.
        return primera;
    }

    /// <summary>
    /// Estados de los registros de anulación de esa factura y ese NIF en el entorno.
    /// </summary>
    private static List<string?> EstadosDeLasAnulaciones(
        DbConnection cn, DbTransaction? tx, Dictionary<string, int> columnas,
        string entorno, string numSerie, string nif)
    {
        // Each state passes through Texto, so a NULL Estado appears in the list as "".
        var estados = new List<string?>();
        if (!columnas.ContainsKey("TipoRegistro"))
        {
            // instalación sin distribuir: nada que mirar
            return estados;
        }

        // The filter includes NifEmisor as well as the series, so annulments of the same series
        // under another NIF are not listed.
        using (DbCommand cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT {C("Estado")} FROM {C(Tabla)} "
                + $"WHERE {C("Entorno")} = ? AND {C("NifEmisor")} = ? AND {C("NumSerieFactura")} = ? AND {C("TipoRegistro")} = ?");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), nif);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), numSerie);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), "Anulacion");
            using DbDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                estados.Add(Texto(rd, 0));
            }

            return estados;
        }
    }

    /// <summary>
    /// Returns true as soon as one Subsanacion row for this environment, NIF and series is
    /// registered according to EstaRegistrado. It returns false when there is no such row or no
    /// TipoRegistro column.
    /// </summary>
    private static bool HaySubsanacionRegistrada(
        DbConnection cn, DbTransaction? tx, Dictionary<string, int> columnas,
        string entorno, string nif, string numSerie)
    {
        if (!columnas.ContainsKey("TipoRegistro"))
        {
            return false;
        }

        using DbCommand cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C("Estado")} FROM {C(Tabla)} "
            + $"WHERE {C("Entorno")} = ? AND {C("NifEmisor")} = ? AND {C("NumSerieFactura")} = ? AND {C("TipoRegistro")} = ?");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), nif);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), numSerie);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), "Subsanacion");
        using DbDataReader rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // basta con una subsanación en estado registrado
            if (ResultadoEnvioVerifactu.EstaRegistrado(Texto(rd, 0)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Column names and values are collected in pairs, and only for columns that exist, so campos
    /// and valores stay aligned index by index for the placeholders.
    /// </summary>
    private static void InsertarAnulacion(
        DbConnection cn, DbTransaction tx, Dictionary<string, int> columnas, string entorno,
        FilaRegistro alta, RegistroFacturacionAnulacionType anulacion,
        int orden, DateTimeOffset momento, string xml)
    {
        var campos = new List<string>();
        var valores = new List<object?>();
        void Anadir(string campo, object? valor)
        {
            // A value for a missing column is dropped silently, so the INSERT stays valid on a
            // table that lacks some of these columns.
            if (!columnas.ContainsKey(campo)) return;
            campos.Add(C(campo));
            valores.Add(valor);
        }

        // When there is no previous record in the chain, this is the first record: PrimerRegistro
        // is true and the three "Anterior" fields are stored empty.
        EncadenamientoFacturaAnteriorType? enc = anulacion.Encadenamiento.RegistroAnterior;

        Anadir("Orden", orden);
        Anadir("Entorno", entorno);
        // The NIF, client, invoice number and section come from the alta row, while the series and
        // issue date come from the annulment object.
        Anadir("NifEmisor", alta.NifEmisor);
        Anadir("TipoRegistro", "Anulacion");
        Anadir("NumSerieFactura", anulacion.IDFactura.NumSerieFacturaAnulada);
        Anadir("FechaExpedicion", anulacion.IDFactura.FechaExpedicionFacturaAnulada);
        // En la anulación no se informan: van vacíos.
        Anadir("TipoFactura", "");
        Anadir("CuotaTotal", 0d);
        Anadir("ImporteTotal", 0d);
        Anadir("FechaHoraGeneracion", anulacion.FechaHoraHusoGenRegistro);
        Anadir("Huella", anulacion.Huella);
        Anadir("HuellaAnterior", enc?.Huella ?? "");
        Anadir("NumSerieAnterior", enc?.NumSerieFactura ?? "");
        Anadir("FechaAnterior", enc?.FechaExpedicionFactura ?? "");
        Anadir("PrimerRegistro", enc == null);
        Anadir("CodCliente", alta.CodCliente);
        Anadir("NumFactura", alta.NumFactura);
        Anadir("Seccion", alta.Seccion);
        // The row is written as "Pendiente". FacturasAnuladas counts an annulment in any state
        // except "Rechazado", so the invoice shows as annulled right after this insert.
        Anadir("Estado", "Pendiente");
        // momento.DateTime keeps the clock time as given and drops the offset.
        Anadir("FechaAlta", momento.DateTime);
        Anadir("Xml", xml);

        // This can only happen when none of the columns above exist in the table.
        if (campos.Count == 0)
        {
            throw new InvalidOperationException("La tabla RegistrosOficiales no tiene ningún campo conocido. Aplica Actualiza.dbq.");
        }

        using DbCommand cmd = cn.CreateCommand();
        // One ? is generated per collected column before numbering, so the placeholder count
        // always equals the number of values.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"INSERT INTO {C(Tabla)} ({string.Join(", ", campos)}) VALUES ({string.Join(", ", campos.Select(_ => "?"))})");
        cmd.Transaction = tx;

        // Los textos de más de 255 caracteres (el XML) van como texto largo.
        int i = 1;
        foreach (object? valor in valores)
        {
            string nombre = DbEngineHelper.NombreParametro(i++);
            // Only strings longer than 255 characters take the long-text path; a string of exactly
            // 255 characters uses the normal parameter.
            if (valor is string s && s.Length > 255)
            {
                DbEngineHelper.AgregarParametroTextoLargo(cmd, nombre, s);
            }
            else
            {
                DbEngineHelper.AgregarParametro(cmd, nombre, valor ?? DBNull.Value);
            }
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets Estado to "Anulado" on the alta rows matching this environment, NIF and series. Rows
    /// with a NULL or empty TipoRegistro are treated as altas, the same rule LeerRegistro uses.
    /// </summary>
    private static void MarcarAltaComoAnulada(
        DbConnection cn, DbTransaction tx, Dictionary<string, int> columnas,
        string entorno, string nifEmisor, string numSerie)
    {
        // Marca el REGISTRO DE ALTA (TipoRegistro = Alta), no el último de la serie: el último puede
        // ser una subsanación y dejaría el alta suelta.
        // Va PARAMETRIZADA, igual que el resto del repositorio: NifEmisor y NumSerieFactura llegan de
        // datos de la factura y no se escriben concatenados en el texto del SQL.
        var sets = new List<string> { C("Estado") + " = " + DbEngineHelper.Placeholder(1) };
        // These two resets are written as literals, not placeholders, so the parameter numbers 1
        // to 5 stay the same whether or not the columns exist.
        if (columnas.ContainsKey("Intentos")) sets.Add(C("Intentos") + " = 0");
        if (columnas.ContainsKey("ProximoIntento")) sets.Add(C("ProximoIntento") + " = NULL");

        using DbCommand cmd = cn.CreateCommand();
        // Placeholder(n) is built directly here, without NumerarPlaceholders, and the parameters
        // are added 1 to 5 in the same order.
        cmd.CommandText = $"UPDATE {C(Tabla)} SET {string.Join(", ", sets)} "
            + $"WHERE {C("Entorno")} = {DbEngineHelper.Placeholder(2)} "
            + $"AND {C("NifEmisor")} = {DbEngineHelper.Placeholder(3)} "
            + $"AND {C("NumSerieFactura")} = {DbEngineHelper.Placeholder(4)} "
            + $"AND ({C("TipoRegistro")} = {DbEngineHelper.Placeholder(5)} OR {C("TipoRegistro")} IS NULL OR {C("TipoRegistro")} = '')";
        cmd.Transaction = tx;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), "Anulado");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), nifEmisor);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), numSerie);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), "Alta");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A failure while writing the log is swallowed so it never interrupts the caller.
    /// </summary>
    private static void Apuntar(string texto)
    {
        try
        {
            new AccessVitacoraRepository().RegistrarRegistroOficial(texto);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A NULL value becomes "" and any other value becomes an invariant-culture string with
    /// surrounding spaces trimmed.
    /// </summary>
    private static string Texto(DbDataReader rd, int i)
        => rd.IsDBNull(i) ? "" : (Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) ?? "").Trim();

    /// <summary>
    /// A NULL value becomes 0, while a value Convert.ToInt32 cannot convert throws.
    /// </summary>
    private static int Entero(DbDataReader rd, int i)
        => rd.IsDBNull(i) ? 0 : Convert.ToInt32(rd.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds one row read by LeerRegistro, and optional columns missing from the table stay "".
    /// </summary>
    private sealed class FilaRegistro
    {
        public int Orden { get; init; }
        public string NifEmisor { get; init; } = "";
        public string TipoRegistro { get; init; } = "";
        public string NumSerieFactura { get; init; } = "";
        public string FechaExpedicion { get; init; } = "";
        public string Estado { get; init; } = "";
        public string CodCliente { get; init; } = "";
        public string NumFactura { get; init; } = "";
        public string Seccion { get; init; } = "";
    }
}
