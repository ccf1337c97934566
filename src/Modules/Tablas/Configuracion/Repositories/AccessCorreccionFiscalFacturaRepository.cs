using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// El resultado de abrir la corrección de una factura.
/// </summary>
public sealed class ResultadoLecturaCorreccionFiscal
{
    public bool SePuede       { get; init; }
    public string PorQueNo    { get; init; } = "";

    /// <summary>Aviso que hay que dar antes de guardar.</summary>
    public string Advertencia { get; init; } = "";

    // Lo que tiene ahora la factura.
    public DatosFiscalesDeLaFactura Actuales        { get; init; } = null!;
    // Lo que dice ahora la ficha de ese cliente, para copiárselo de un botón.
    public DatosFiscalesDeLaFactura SegunLaFicha    { get; init; }
    public DateTime FechaExpedicion                 { get; init; }

    // El ancho del campo del nombre en la tabla de facturas.
    public int MaxNombre                            { get; init; } = 120;

    public string NumSerieFactura                   { get; init; } = "";

    public static ResultadoLecturaCorreccionFiscal No(string motivo) => new() { PorQueNo = motivo };
}

public sealed class ResultadoGuardadoCorreccionFiscal
{
    public bool Guardado                                    { get; init; }
    public string PorQueNo                                  { get; init; } = "";
    public IReadOnlyList<string> Cambios                    { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ProblemasDelDestinatario   { get; init; } = Array.Empty<string>();
    public string Apunte                                    { get; init; } = "";

    public static ResultadoGuardadoCorreccionFiscal No(string motivo)
        => new() { PorQueNo = motivo };
}

/// <summary>
/// Acceso a la base de datos de la pantalla "Corregir datos fiscales": comprueba si una factura
/// ya emitida admite corregir los datos fiscales de su destinatario y lee lo que tiene ahora y
/// lo que dice la ficha del cliente. En esta edición la corrección no se guarda.
/// </summary>
public sealed class AccessCorreccionFiscalFacturaRepository
{
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Lo que lee la pantalla al abrirse: lo actual, lo que diría la ficha del cliente, la fecha
    /// de expedición y si esa factura admite corrección.
    /// </summary>
    public ResultadoLecturaCorreccionFiscal LeerParaCorregir(string entorno, string numSerieFactura)
    {
        string ent = (entorno ?? "").Trim();
        string numero = (numSerieFactura ?? "").Trim();
        if (numero.Length == 0)
            return ResultadoLecturaCorreccionFiscal.No("No se ha dicho qué factura hay que corregir.");

        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            return LeerInterno(cn, null, ent, numero);
        }
        catch (Exception exc)
        {
            // Any failure while opening or reading becomes a No result with the exception text, so
            // callers never see an exception from here.
            return ResultadoLecturaCorreccionFiscal.No("No se ha podido comprobar esta factura: " + exc.Message);
        }
    }

    private static ResultadoLecturaCorreccionFiscal LeerInterno(DbConnection cn, DbTransaction? tx, string ent, string numero)
    {
        var cols = DbEngineHelper.ObtenerColumnasTabla(cn, "RegistrosOficiales");
        if (cols.Count == 0)
            return ResultadoLecturaCorreccionFiscal.No("Esta base de datos no tiene la tabla de registros de VERI*FACTU.");

        string tablaFacturas = AccessSubsanacionVerifactuRepository.TablaDeFacturas(cn);
        if (tablaFacturas.Length == 0)
            return ResultadoLecturaCorreccionFiscal.No("No se encuentra la tabla de facturas de venta en esta base de datos.");

        // Order matters: whether an alta record exists is checked before asking Decidir, so a
        // number the AEAT never received gets its own message instead of whatever Decidir would
        // say about an empty situation.
        var (estado, fechaExp, situacion, hayAlta) =
            AccessSubsanacionVerifactuRepository.SituacionYFechaDe(cn, tx, cols, ent, numero);

        if (!hayAlta)
            return ResultadoLecturaCorreccionFiscal.No(
                $"No hay ningún registro de alta de la factura {numero} en el entorno {ent}, así que no hay ningún " +
                $"rechazo de la AEAT que corregir.");

        var decision = CorreccionDatosFiscalesFactura.Decidir(situacion);
        if (!decision.SePuede)
            return ResultadoLecturaCorreccionFiscal.No(decision.PorQueNo);

        // The invoice row is read only after the fiscal decision, since an invoice with an alta
        // record may still have been deleted from the sales table.
        var fila = AccessSubsanacionVerifactuRepository.FilaDeLaFactura(cn, tx, tablaFacturas, numero);
        if (fila.Count == 0)
            return ResultadoLecturaCorreccionFiscal.No(
                "La factura " + numero + " ya no está en la tabla de facturas: no hay nada que corregir.");

        // SegunLaFicha can be null when the invoice has no CodCliente, the customer is not found
        // or reading fails; the screen must allow for that.
        return new ResultadoLecturaCorreccionFiscal
        {
            SePuede            = true,
            Advertencia        = decision.Advertencia,
            Actuales           = DatosDeLaFila(fila),
            SegunLaFicha       = FichaDelCliente(cn, tx, fila),
            FechaExpedicion    = fechaExp,
            MaxNombre          = AnchoDelNombre(cn, tablaFacturas),
            NumSerieFactura    = numero
        };
    }

    /// <summary>
    /// Guarda la corrección.
    /// </summary>
    public ResultadoGuardadoCorreccionFiscal Guardar(string entorno, string numSerieFactura, DatosFiscalesDeLaFactura nuevos)
    {
        // The null check runs even though nothing is saved, so a null argument still fails the
        // same way whatever the save does.
        if (nuevos is null) throw new ArgumentNullException(nameof(nuevos));
        // Guardarraíl: esta edición no emite facturas; nunca crea registros fiscales ni
        // corrige los datos de una ya emitida.
        return ResultadoGuardadoCorreccionFiscal.No(
            "Esta es la edición gratuita de DorneMex, que no emite facturas: no crea registros " +
            "de VERI*FACTU (ni anulaciones ni subsanaciones) ni corrige los datos de una factura ya emitida.");
    }

    /// <summary>
    /// Lo único que se cambia de la factura: sus 7 columnas fiscales del destinatario, las que
    /// tenga.
    /// </summary>
    private static void Escribir(DbConnection cn, DbTransaction tx, string tablaFacturas, string numero, DatosFiscalesDeLaFactura nuevos)
    {
        var cols = DbEngineHelper.ObtenerColumnasTabla(cn, tablaFacturas);
        var asigna = new List<string>();
        var valores = new List<object?>();
        // Placeholders and values are built in the order of ColumnasQueSeCorrigen, skipping
        // columns the table lacks; both lists must stay in step.
        foreach (var c in ColumnasQueSeCorrigen)
        {
            if (!cols.ContainsKey(c)) continue;
            asigna.Add(C(c) + " = ?");
            valores.Add(ValorDe(c, nuevos));
        }
        if (asigna.Count == 0)
            throw new InvalidOperationException("Esta base de datos no tiene ninguna de las columnas fiscales de la factura, así que no hay nada que corregir.");

        using var upd = cn.CreateCommand();
        upd.Transaction = tx;
        upd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {C(tablaFacturas)} SET {string.Join(", ", asigna)} WHERE {C("NumSerieFactura")} = ?");
        // Positions 1..n go to the SET values and the last to the invoice number in WHERE. With 3
        // columns present, the values are 1, 2 and 3 and the number is 4.
        int pi = 1;
        // Null values are sent as DBNull so the column is set to NULL.
        foreach (var v in valores) DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(pi++), v ?? DBNull.Value);
        DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(pi), numero);
        upd.ExecuteNonQuery();
    }

    /// <summary>El valor de una columna en los datos nuevos de la corrección.</summary>
    private static object? ValorDe(string columna, DatosFiscalesDeLaFactura d) => columna switch
    {
        "NIF"               => d.Nif,
        "NombreFiscal"      => d.NombreFiscal,
        "Pais"              => d.CodigoPais,
        "IntraComunitario"  => d.Comunitario,
        "ExtraComunitario"  => d.Extracomunitario,
        "SujetoPasivo"      => d.SujetoPasivo,
        "TerritorioSinIva"  => d.TerritorioSinIva,
        _ => throw new InvalidOperationException("Columna no prevista en la corrección fiscal: " + columna)
    };

    /// <summary>
    /// Ensancha los campos NIF y NombreFiscal si no caben; si la base de datos no lo permite, no
    /// hace nada.
    /// </summary>
    private static void AsegurarSitio(DbConnection cn, string tablaFacturas, DatosFiscalesDeLaFactura nuevos)
    {
        try
        {
            // The width only grows. A 20-character NIF asks for 20, but a 9-character one still
            // asks for at least 15; names ask for at least 50.
            DbEngineHelper.AsegurarLongitudCampoTexto(cn, tablaFacturas, "NIF",
                Math.Max(15, (nuevos.Nif ?? "").Trim().Length));
            DbEngineHelper.AsegurarLongitudCampoTexto(cn, tablaFacturas, "NombreFiscal",
                Math.Max(50, (nuevos.NombreFiscal ?? "").Trim().Length));
        }
        catch (Exception) { /* si no se puede ensanchar, no se hace nada */ }
    }

    /// <summary>
    /// Cuántos caracteres caben de verdad en el campo del nombre de la factura; 120 si no se
    /// puede mirar.
    /// </summary>
    private static int AnchoDelNombre(DbConnection cn, string tablaFacturas)
    {
        try
        {
            var info = DbEngineHelper.ObtenerColumnasConTipo(cn, tablaFacturas);
            // Only a text column with a positive length counts; anything else, or a failed lookup,
            // falls back to 120.
            if (info.TryGetValue("NombreFiscal", out var c) && c.EsTexto && c.MaxLength > 0)
                return c.MaxLength;
        }
        catch (Exception) { /* no se ha podido mirar */ }
        return 120;
    }

    /// <summary>
    /// The same mapping serves invoice rows and Clientes rows. The country takes CodPais and Pais
    /// together, and the community flag accepts any of three column spellings, true if any is true.
    /// </summary>
    private static DatosFiscalesDeLaFactura DatosDeLaFila(IReadOnlyDictionary<string, object?> fila) => new()
    {
        Nif            = Txt(fila, "NIF"),
        NombreFiscal   = Txt(fila, "NombreFiscal"),
        CodigoPais     = DestinatarioFactura.NormalizarPais(new[] { Txt(fila, "CodPais"), Txt(fila, "Pais") }),
        Comunitario    = Si(fila, "IntraComunitario") || Si(fila, "Intracomunitario") || Si(fila, "Comunitario"),
        Extracomunitario = Si(fila, "ExtraComunitario"),
        SujetoPasivo   = Si(fila, "SujetoPasivo"),
        TerritorioSinIva = Si(fila, "TerritorioSinIva")
    };

    /// <summary>Lo que diría hoy la ficha del cliente de esa factura, para copiárselo de un botón.</summary>
    private static DatosFiscalesDeLaFactura? FichaDelCliente(DbConnection cn, DbTransaction? tx, IReadOnlyDictionary<string, object?> filaFactura)
    {
        try
        {
            string cod = Txt(filaFactura, "CodCliente");
            if (cod.Length == 0) return null;
            using var q = cn.CreateCommand();
            q.Transaction = tx;
            q.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT * FROM {C("Clientes")} WHERE {C("CodCliente")} = ?");
            DbEngineHelper.AgregarParametro(q, DbEngineHelper.NombreParametro(1), cod);
            using var rd = q.ExecuteReader();
            if (!rd.Read()) return null;
            // Column names are matched case-insensitively, so Txt and Si find fields whatever case
            // the engine reports.
            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rd.FieldCount; i++)
                fila[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            return DatosDeLaFila(fila);
        }
        catch (Exception) { return null; }
    }

    private static string Txt(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        // A missing column and a NULL value both read as an empty string, and the text is trimmed.
        if (!fila.TryGetValue(campo, out var v) || v is null) return "";
        return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    private static bool Si(IReadOnlyDictionary<string, object?> fila, string campo)
    {
        if (!fila.TryGetValue(campo, out var v) || v is null) return false;
        // Native booleans are taken as they are; other types go through their invariant text.
        if (v is bool b) return b;
        string t = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
        // True for "-1" (how Access stores true), "1" and text starting with T, S or V in any
        // case. Everything else is false, e.g. "0", "No" or "".
        return t is "-1" or "1" || t.StartsWith("T", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("S", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("V", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This list fixes which columns Escribir may touch and in what order their parameters go.
    /// </summary>
    internal static readonly string[] ColumnasQueSeCorrigen =
        { "NIF", "NombreFiscal", "Pais", "IntraComunitario", "ExtraComunitario", "SujetoPasivo", "TerritorioSinIva" };
}
