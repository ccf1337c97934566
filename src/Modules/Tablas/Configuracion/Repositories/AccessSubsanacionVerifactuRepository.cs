/*
 * Checks whether an already-registered Verifactu sales invoice can be corrected (a "subsanación"),
 * and explains why when it cannot. `Comprobar` opens a company connection and runs the gates in
 * order, stopping at the first that fails: the schema of the RegistrosOficiales table, the
 * company's fiscal data, the original non-annulment record, its situation at AEAT, and the invoice
 * row. When every gate passes, it rebuilds the invoice from its row and validates it, returning a
 * result that may still carry problems and warnings. `Crear` always throws, so this repository
 * never writes a correction. The internal helpers expose the table lookup, row reading and
 * situation reading to other code that supplies its own connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Instances hold no state: each public method opens its own company connection, and the static
/// helpers work on whatever connection and optional transaction they are given.
/// </summary>
public sealed class AccessSubsanacionVerifactuRepository
{
    /// <summary>
    /// Name of the table holding the official Verifactu records; every query and schema check here
    /// targets it.
    /// </summary>
    public const string Tabla = "RegistrosOficiales";

    /// <summary>
    /// Quotes a table or column name for the current database engine; every identifier placed in
    /// SQL text here goes through it.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Never throws: a blank invoice number is rejected before any connection is opened, and any
    /// exception is turned into a negative result carrying its message. A null environment becomes
    /// "" and is used as the filter as it is.
    /// </summary>
    public ResultadoComprobacionCorreccion Comprobar(string entorno, string numSerieFactura)
    {
        var ent = (entorno ?? "").Trim();
        var numero = (numSerieFactura ?? "").Trim();
        if (numero.Length == 0)
        {
            return ResultadoComprobacionCorreccion.No("No se ha dicho qué factura hay que corregir.");
        }

        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            // The schema must pass first, because the later queries name columns and tables that
            // only this check confirms exist; it also fills in the column map and the resolved
            // invoice and client table names.
            var avisoEsquema = RevisarEsquema(cn, out var columnas, out var tablaFacturas, out var tablaClientes);
            if (avisoEsquema.Length > 0)
            {
                return ResultadoComprobacionCorreccion.No(avisoEsquema);
            }

            // Company data is read outside any transaction, which is why the analysis below runs
            // with a null transaction.
            var datos = LeerDatosFiscalesSinTransaccion(cn, numero);
            return Analizar(cn, tx: null, columnas, tablaFacturas, tablaClientes, datos, ent, numero);
        }
        catch (Exception ex)
        {
            return ResultadoComprobacionCorreccion.No("No se ha podido comprobar el registro: " + ex.Message);
        }
    }

    /// <summary>
    /// Always throws InvalidOperationException, so callers get an exception rather than a result
    /// and no correction record is created.
    /// </summary>
    public ResultadoSubsanacion Crear(string entorno, string numSerieFactura) =>
        throw new InvalidOperationException("Esta es la edición gratuita de MIAerp, que no emite facturas: no crea registros de VERI*FACTU (ni anulaciones ni subsanaciones) ni corrige los datos de una factura ya emitida.");

    /// <summary>
    /// Runs the gates one after another, each returning a negative result with its reason. Only
    /// when all of them pass does it build the full result. Validation errors and warnings do not
    /// stop it; they are attached to that result for the caller to show.
    /// </summary>
    private static ResultadoComprobacionCorreccion Analizar(
        System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction? tx,
        Dictionary<string, int> columnas, string tablaFacturas, string tablaClientes,
        DatosFiscalesDeLaEmpresa datos, string ent, string numero)
    {
        var nifEmp = datos.NifEmpresa;
        var nombreEmp = datos.NombreEmpresa;
        var causaExencion = datos.CausaExencion;
        var nifProductor = datos.NifProductor;
        var nombreProductor = datos.NombreProductor;

        var numeroInstalacion = datos.NumeroInstalacion;
        // The company's and producer's fiscal data are checked before any record is read; a
        // non-empty text means something is missing or invalid, and the check stops here.
        var problema = ComprobadorDatosFiscales.TextoParaNoEmitir(ComprobadorDatosFiscales.Revisar(
            nifEmp, nombreEmp, nifProductor, nombreProductor, numeroInstalacion, VerifactuQr.EsNifValido));
        if (problema.Length > 0) return ResultadoComprobacionCorreccion.No(problema);

        // The company NIF is passed as the preferred issuer, so a record from the company's own
        // NIF wins over one from any other issuer.
        var original = LeerRegistroOriginal(cn, tx, columnas, ent, numero, nifEmp);
        if (original is null)
        {
            return ResultadoComprobacionCorreccion.No($"No hay ningún registro de alta de la factura {numero} en el entorno {ent}.");
        }

        // The situation is read for the original's issuer NIF, which may differ from the company's
        // when no row matched it; `Decidir` receives both NIFs to judge that case.
        var situacion = LeerSituacion(cn, tx, ent, numero, original.NifEmisor);
        var decision = ReglasSubsanacionVerifactu.Decidir(original.TipoRegistro, original.NifEmisor, nifEmp, situacion);
        if (!decision.SePuede)
        {
            return ResultadoComprobacionCorreccion.No(decision.PorQueNo);
        }

        // An empty dictionary is how `LeerFactura` signals that no row was found.
        var filaFactura = LeerFactura(cn, tx, tablaFacturas, numero);
        if (filaFactura.Count == 0)
        {
            return ResultadoComprobacionCorreccion.No(
                "La factura " + numero + " ya no está en la tabla de facturas, así que no hay de dónde sacar los datos corregidos.");
        }

        DateTime fechaOriginal;
        // The expedition date has to be reused exactly, so an unreadable stored date becomes a
        // negative result rather than being replaced.
        try { fechaOriginal = FechaDesdeTexto(original.FechaExpedicion); }
        catch (InvalidOperationException ex) { return ResultadoComprobacionCorreccion.No(ex.Message); }

        // Builds the substitute-invoice block from the invoices this one replaces, using the
        // original date and the operation date stored on the invoice row (null if missing or
        // unreadable).
        var bloqueF3 = FacturaSustitutiva.DeLaFacturaEmitida(
            datos.Sustituidas, fechaOriginal, FechaGuardada(filaFactura, "FechaOperacion"));

        // The invoice is rebuilt with the original's issuer NIF, number and date, so the
        // correction keeps the original's identity; an empty stored invoice type falls back to
        // "F1".
        var alta = MapeoFacturaVerifactu.DesdeFila(
            filaFactura, original.NifEmisor, nombreEmp, fechaOriginal,
            original.NumSerieFactura, original.TipoFactura.Length > 0 ? original.TipoFactura : "F1",
            causaExencion, datos.ClaveOperacion, bloqueF3);

        // Validated against today's date and the company's simplified-invoice limit; the outcome
        // only fills the problem and warning lists below.
        var validacion = VerifactuValidador.Validar(alta, DateTime.Today, VerifactuQr.EsNifValido, datos.TopeSimplificada);
        // The invoice row's own description wins. A null or blank value falls back to the
        // company's default description, and to "" if that is null too.
        var descripcion = (Convert.ToString(Valor(filaFactura, "DescripcionOperacion"), CultureInfo.InvariantCulture) ?? "").Trim();
        if (descripcion.Length == 0) descripcion = datos.DescripcionOperacion?.Trim() ?? "";

        // May be null when there is no client table, no client code or a read error; the result
        // then carries no comparison.
        var cotejoConLaFicha = CotejarConLaFicha(cn, tx, tablaClientes, filaFactura, alta);

        var resultado = new ResultadoComprobacionCorreccion
        {
            Decision = decision,
            Original = original,
            Factura = alta,
            DescripcionOperacion = descripcion,
            CotejoConLaFicha = cotejoConLaFicha,
            NifEmpresa = nifEmp,
            NombreEmpresa = nombreEmp,
            NifProductor = nifProductor,
            NombreProductor = nombreProductor,
            NumeroInstalacion = numeroInstalacion,
        };
        resultado.ProblemasDeLaFactura.AddRange(validacion.Errores);
        resultado.AvisosDeLaFactura.AddRange(validacion.Avisos);
        return resultado;
    }

    /// <summary>
    /// Snapshot of the company's fiscal settings for one check. Strings default to "" and the
    /// substituted list to empty, so readers need no null checks unless a caller sets null.
    /// </summary>
    private sealed class DatosFiscalesDeLaEmpresa
    {
        public string NifEmpresa { get; init; } = "";
        public string NombreEmpresa { get; init; } = "";
        public string CausaExencion { get; init; } = "";
        public string NifProductor { get; init; } = "";
        public string NombreProductor { get; init; } = "";
        public string NumeroInstalacion { get; init; } = "";
        public string ClaveOperacion { get; init; } = "";
        public string DescripcionOperacion { get; init; } = "";
        public decimal? TopeSimplificada { get; init; }
        /// <summary>
        /// Invoice numbers that the checked invoice replaces, each with its operation date when
        /// known.
        /// </summary>
        public IReadOnlyList<(string NumSerieFactura, DateTime? FechaOperacion)> Sustituidas { get; init; }
            = Array.Empty<(string, DateTime?)>();
    }

    /// <summary>
    /// Reads every company setting through the same open connection and without a transaction; the
    /// substitution list is specific to the invoice number given.
    /// </summary>
    private static DatosFiscalesDeLaEmpresa LeerDatosFiscalesSinTransaccion(
        System.Data.Common.DbConnection cn, string numSerieFactura)
    {
        var (nifEmp, nombreEmp, causaExencion) = RegistroOficialRepository.LeerEmisorEnConexion(cn);
        var (nifProductor, nombreProductor, numeroInstalacion) = RegistroOficialRepository.LeerProductorEnConexion(cn);
        var (claveOperacion, descripcionOperacion) = RegistroOficialRepository.LeerOperacionPorDefectoEnConexion(cn);
        return new DatosFiscalesDeLaEmpresa
        {
            NifEmpresa = nifEmp,
            NombreEmpresa = nombreEmp,
            CausaExencion = causaExencion,
            NifProductor = nifProductor,
            NombreProductor = nombreProductor,
            NumeroInstalacion = numeroInstalacion,
            ClaveOperacion = claveOperacion,
            DescripcionOperacion = descripcionOperacion,
            TopeSimplificada = RegistroOficialRepository.LeerTopeSimplificadaEnConexion(cn),
            Sustituidas = AccessSustitucionesRepository.SustituidasPor(cn, numSerieFactura),
        };
    }

    /// <summary>
    /// Returns "" when the schema is usable, otherwise the message for the first problem found. The
    /// checks go in order: table present, TipoRegistro column, its length, required columns,
    /// invoice table. The out values are only meaningful when "" is returned. A missing client
    /// table is not an error: it stays "" and disables the client comparison.
    /// </summary>
    private static string RevisarEsquema(System.Data.Common.DbConnection cn,
        out Dictionary<string, int> columnas, out string tablaFacturas, out string tablaClientes)
    {
        // An empty column map is treated as the table not existing.
        columnas = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
        tablaFacturas = "";
        tablaClientes = "";
        if (columnas.Count == 0)
        {
            return "La tabla RegistrosOficiales no existe. Pasa Actualiza.dbq en esta empresa.";
        }
        if (!columnas.ContainsKey("TipoRegistro"))
        {
            return "Esta base de datos no tiene el campo TipoRegistro en RegistrosOficiales, y sin él no se puede distinguir un alta de su subsanación. Pasa Actualiza.dbq en esta empresa y vuelve a intentarlo.";
        }
        // Runs before the required-column check, because a column too short to hold "Subsanacion"
        // would cut off stored corrections.
        var reparacion = PorQueNoCabeElTipo(cn);
        if (reparacion.Length > 0)
        {
            return reparacion;
        }
        // Columns that every record query or insert here depends on.
        foreach (var campo in new[] { "Orden", "Entorno", "NifEmisor", "NumSerieFactura", "FechaExpedicion", "Huella", "Estado", "Xml" })
        {
            if (!columnas.ContainsKey(campo))
            {
                return "A la tabla RegistrosOficiales le falta el campo " + campo + ". Pasa Actualiza.dbq en esta empresa.";
            }
        }
        tablaFacturas = ResolverTablaFacturas(cn);
        if (tablaFacturas.Length == 0)
        {
            return "No se encuentra la tabla de facturas de venta en esta base de datos.";
        }
        tablaClientes = ResolverTablaClientes(cn);
        return "";
    }

    /// <summary>
    /// Returns the invoice numbers that have a correction record, compared case-insensitively. A
    /// null or blank environment means all environments. If the TipoRegistro column is missing the
    /// set is empty, and any exception is swallowed so the caller gets whatever rows were read
    /// before it.
    /// </summary>
    public HashSet<string> FacturasSubsanadas(string entorno)
    {
        var resultado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).ContainsKey("TipoRegistro"))
            {
                return resultado;
            }
            using var cmd = cn.CreateCommand();
            // Each "?" is numbered by `NumerarPlaceholders` and bound in list order with names
            // 1..n, so the argument list must follow the order of the placeholders.
            var consulta = $"SELECT {C("NumSerieFactura")} FROM {C(Tabla)} WHERE {C("TipoRegistro")} = ?";
            var args = new List<object?> { "Subsanacion" };
            if (!string.IsNullOrWhiteSpace(entorno))
            {
                consulta += " AND " + C("Entorno") + " = ?";
                args.Add(entorno.Trim());
            }
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(consulta);
            var k = 1;
            foreach (var a in args)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(k++), a ?? DBNull.Value);
            }
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // A NULL invoice number is read as "", so "" can appear in the set.
                resultado.Add(Texto(rd, 0));
            }
        }
        catch (Exception)
        {
        }
        return resultado;
    }

    /// <summary>
    /// Picks the original record among the non-annulment rows for this environment and number. Rows
    /// come in Orden order and later rows overwrite earlier ones. The choice goes to the last
    /// registered row of the preferred NIF, then the last row of that NIF, then the last row of any
    /// issuer. For example, rows from the company NIF in states Registrado then Pendiente return
    /// the Registrado one. With no rows it returns null.
    /// </summary>
    private static RegistroOriginal? LeerRegistroOriginal(System.Data.Common.DbConnection cn,
        System.Data.Common.DbTransaction? tx, Dictionary<string, int> columnas,
        string entorno, string numSerie, string nifPreferido)
    {
        // Optional columns are only selected when the table has them, so older schemas still work.
        var tieneCliente = columnas.ContainsKey("CodCliente");
        var tieneNum = columnas.ContainsKey("NumFactura");
        var tieneSeccion = columnas.ContainsKey("Seccion");
        var tieneXml = columnas.ContainsKey("Xml");

        var campos = new List<string>
        {
            C("Orden"), C("NifEmisor"), C("TipoRegistro"), C("NumSerieFactura"), C("FechaExpedicion"),
            C("TipoFactura"), C("CuotaTotal"), C("ImporteTotal"), C("Estado"),
        };
        if (tieneCliente) campos.Add(C("CodCliente"));
        if (tieneNum) campos.Add(C("NumFactura"));
        if (tieneSeccion) campos.Add(C("Seccion"));
        if (tieneXml) campos.Add(C("Xml"));

        using var cmd = cn.CreateCommand();
        // The IS NULL branch keeps rows with no type: comparing NULL with <> is not true in SQL,
        // so those rows would otherwise be dropped.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {string.Join(", ", campos)} FROM {C(Tabla)} " +
            $"WHERE {C("Entorno")} = ? AND {C("NumSerieFactura")} = ? " +
            $"AND ({C("TipoRegistro")} <> ? OR {C("TipoRegistro")} IS NULL) " +
            $"ORDER BY {C("Orden")}");
        cmd.Transaction = tx;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numSerie);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), "Anulacion");

        RegistroOriginal? registradoDeEmpresa = null;
        RegistroOriginal? deEmpresa = null;
        RegistroOriginal? cualquiera = null;
        var nifEmp = (nifPreferido ?? "").Trim();

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Optional columns start at index 9, after the nine fixed ones, and are read in the
            // same order they were appended, with each present column moving the index forward.
            var i = 9;
            var fila = new RegistroOriginal
            {
                Orden = Entero(rd, 0),
                NifEmisor = Texto(rd, 1),
                TipoRegistro = Texto(rd, 2),
                NumSerieFactura = Texto(rd, 3),
                FechaExpedicion = Texto(rd, 4),
                TipoFactura = Texto(rd, 5),
                CuotaTotal = Decimal(rd, 6),
                ImporteTotal = Decimal(rd, 7),
                Estado = Texto(rd, 8),
                CodCliente = tieneCliente ? Texto(rd, i++) : "",
                NumFactura = tieneNum ? Texto(rd, i++) : "",
                Seccion = tieneSeccion ? Texto(rd, i++) : "",
                Xml = tieneXml ? Texto(rd, i) : "",
            };
            cualquiera = fila;
            // An empty preferred NIF skips this branch, so only the "any row" fallback applies.
            if (nifEmp.Length > 0 && string.Equals(fila.NifEmisor, nifEmp, StringComparison.OrdinalIgnoreCase))
            {
                deEmpresa = fila;
                if (ResultadoEnvioVerifactu.EstaRegistrado(fila.Estado)) registradoDeEmpresa = fila;
            }
        }
        return registradoDeEmpresa ?? deEmpresa ?? cualquiera;
    }

    /// <summary>
    /// Folds every row of this invoice for one issuer, in Orden order, into flags. Set-aside rows
    /// only mark `HayAlgoApartado`, and only for non-annulments. A row counts as pending when it
    /// can be sent and is neither registered nor rejected. `UltimoIntentoRechazado` follows the
    /// latest non-annulment row that was registered or rejected: Registrado then Rechazado gives
    /// true, the reverse gives false.
    /// </summary>
    private static SituacionFacturaEnAeat LeerSituacion(System.Data.Common.DbConnection cn,
        System.Data.Common.DbTransaction? tx, string entorno, string numSerie, string nif)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"SELECT {C("TipoRegistro")}, {C("Estado")}, {C("Orden")} FROM {C(Tabla)} " +
            $"WHERE {C("Entorno")} = ? AND {C("NumSerieFactura")} = ? AND {C("NifEmisor")} = ? " +
            $"ORDER BY {C("Orden")}");
        cmd.Transaction = tx;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numSerie);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), nif);

        var altaEnAeat = false;
        var anulacionEnAeat = false;
        var hayPendiente = false;
        var hayApartado = false;
        var ultimoRechazado = false;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var tipo = Texto(rd, 0);
            var estado = Texto(rd, 1);
            // A prefix check, so any type starting with "Anula" counts as an annulment, ignoring
            // case.
            var esAnulacion = tipo.StartsWith("Anula", StringComparison.OrdinalIgnoreCase);
            var registrado = ResultadoEnvioVerifactu.EstaRegistrado(estado);
            var rechazado = string.Equals(estado, "Rechazado", StringComparison.OrdinalIgnoreCase);
            if (ResultadoEnvioVerifactu.EstaApartado(estado))
            {
                if (!esAnulacion) hayApartado = true;
                continue;
            }
            if (!registrado && !rechazado && ResultadoEnvioVerifactu.SePuedeEnviar(estado)) hayPendiente = true;
            if (esAnulacion)
            {
                if (registrado) anulacionEnAeat = true;
            }
            else
            {
                if (registrado) altaEnAeat = true;
                if (registrado || rechazado) ultimoRechazado = rechazado;
            }
        }
        return new SituacionFacturaEnAeat
        {
            AltaEnAeat = altaEnAeat,
            AnulacionEnAeat = anulacionEnAeat,
            HayAlgoEsperandoRespuesta = hayPendiente,
            HayAlgoApartado = hayApartado,
            UltimoIntentoRechazado = ultimoRechazado,
        };
    }

    /// <summary>
    /// Returns only the first matching row as a case-insensitive column-to-value map with DBNull
    /// turned into null; when no row matches the map is empty.
    /// </summary>
    private static Dictionary<string, object?> LeerFactura(System.Data.Common.DbConnection cn,
        System.Data.Common.DbTransaction? tx, string tabla, string numSerie)
    {
        var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT * FROM {C(tabla)} WHERE {C("NumSerieFactura")} = ?");
        cmd.Transaction = tx;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), numSerie);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read())
        {
            return fila;
        }
        for (var i = 0; i < rd.FieldCount; i++)
        {
            fila[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
        }
        return fila;
    }

    /// <summary>
    /// Returns a message only when the column's declared length is known and shorter than
    /// "Subsanacion" (11 characters): a length of 10 triggers it, 11 or more passes. A missing
    /// column, an unknown length (0 or less) or any exception gives "" so the check never blocks on
    /// its own.
    /// </summary>
    private static string PorQueNoCabeElTipo(System.Data.Common.DbConnection cn)
    {
        try
        {
            var columnas = DbEngineHelper.ObtenerColumnasConTipo(cn, Tabla);
            if (!columnas.TryGetValue("TipoRegistro", out var tipo) || tipo.MaxLength <= 0) return "";
            if (tipo.MaxLength >= "Subsanacion".Length) return "";
        }
        catch (Exception)
        {
            return "";
        }
        return "El campo RegistrosOficiales.TipoRegistro de esta base de datos es demasiado corto para guardar «Subsanacion» (se creó con 10 caracteres, cuando lo único que se guardaba era «Alta»). Pasa Actualiza.dbq en esta empresa —la release556 lo amplía a 20— y vuelve a intentarlo. Sin eso, la corrección se guardaría recortada y el programa dejaría de reconocerla.";
    }

    /// <summary>
    /// Compares the rebuilt invoice's recipient with the client record. It returns null when there
    /// is nothing to compare or the read fails. A client code with no matching record is passed to
    /// `Comparar` with all values null and the found flag false.
    /// </summary>
    private static CotejoFacturaFicha? CotejarConLaFicha(
        System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction? tx,
        string tablaClientes, Dictionary<string, object?> filaFactura, FacturaVerifactu factura)
    {
        if (tablaClientes.Length == 0)
        {
            return null;
        }

        var codCliente = ValorTexto(filaFactura, "CodCliente");
        if (codCliente.Length == 0)
        {
            return null;
        }

        try
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT * FROM {C(tablaClientes)} WHERE {C("CodCliente")} = ?");
            cmd.Transaction = tx;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCliente);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read())
            {
                return CotejoFacturaFicha.Comparar(null, null, null, null, null, null, false);
            }
            var ficha = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < rd.FieldCount; i++)
            {
                ficha[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            }
            // The country comes from CodPais, or from Pais when that is blank.
            var codigoPais = ValorTexto(ficha, "CodPais");
            if (codigoPais.Length == 0) codigoPais = ValorTexto(ficha, "Pais");
            // Client columns are tried in order: NIF, CIF, then CifNif for the tax id, and
            // NombreFiscal then Nombre for the name.
            return CotejoFacturaFicha.Comparar(
                factura.NifDestinatario, factura.NombreDestinatario, factura.CodigoPaisDestinatario,
                ValorTexto(ficha, "NIF", "CIF", "CifNif"), ValorTexto(ficha, "NombreFiscal", "Nombre"),
                codigoPais, true);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first listed column whose value is present, not DBNull and non-blank after
    /// trimming; otherwise "".
    /// </summary>
    private static string ValorTexto(Dictionary<string, object?> fila, params string[] nombres)
    {
        foreach (var nombre in nombres)
        {
            if (fila.TryGetValue(nombre, out var valor) && valor is not null && valor is not DBNull)
            {
                var texto = (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim();
                if (texto.Length > 0) return texto;
            }
        }
        return "";
    }

    /// <summary>
    /// Tries the candidate names in order and returns the first table that has a CodCliente column,
    /// or "" if none does.
    /// </summary>
    private static string ResolverTablaClientes(System.Data.Common.DbConnection cn)
    {
        foreach (var tabla in new[] { "Clientes", "Cliente" })
        {
            if (DbEngineHelper.ObtenerColumnasTabla(cn, tabla).ContainsKey("CodCliente")) return tabla;
        }
        return "";
    }

    /// <summary>
    /// Tries the candidate names in order and returns the first table that has a NumSerieFactura
    /// column, or "" if none does.
    /// </summary>
    private static string ResolverTablaFacturas(System.Data.Common.DbConnection cn)
    {
        foreach (var tabla in new[] { "VenFacturas", "VenFactura", "VenFact" })
        {
            if (DbEngineHelper.ObtenerColumnasTabla(cn, tabla).ContainsKey("NumSerieFactura")) return tabla;
        }
        return "";
    }

    /// <summary>
    /// Prefers the detailed comparison of the stored XML with the new XML. When that returns null,
    /// it compares only the two totals as text, formatting the original's decimals the same way as
    /// the hash so an ordinal match means the same amount. An empty list means no difference was
    /// found.
    /// </summary>
    private static List<string>? CompararConElOriginal(RegistroOriginal original, RegistroFacturacionAltaType alta, string xmlNuevo)
    {
        var detalle = ResumenRegistroAlta.Comparar(original.Xml, xmlNuevo);
        if (detalle is not null) return detalle;

        var diferencias = new List<string>();
        var cuota = alta.CuotaTotal;
        var importe = alta.ImporteTotal;
        var cuotaOriginal = VerifactuHuella.FormatearImporte(original.CuotaTotal);
        var importeOriginal = VerifactuHuella.FormatearImporte(original.ImporteTotal);
        if (!string.Equals(cuotaOriginal, cuota, StringComparison.Ordinal))
            diferencias.Add("la cuota total pasa de " + cuotaOriginal + " a " + cuota);
        if (!string.Equals(importeOriginal, importe, StringComparison.Ordinal))
            diferencias.Add("el importe total pasa de " + importeOriginal + " a " + importe);
        return diferencias;
    }

    /// <summary>
    /// Builds an INSERT with only the columns the table actually has, storing the record as a
    /// pending "Subsanacion". The chaining columns come from the previous record, or are empty with
    /// PrimerRegistro true when there is none. It throws if no known column exists, and must run
    /// inside the given transaction.
    /// </summary>
    private static void Insertar(System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction tx,
        Dictionary<string, int> columnas, string entorno, RegistroOriginal original,
        RegistroFacturacionAltaType alta, int orden, DateTimeOffset momento, string xml)
    {
        var fields = new List<string>();
        var values = new List<object?>();
        void add(string campo, object? valor)
        {
            if (!columnas.ContainsKey(campo))
            {
                return;
            }
            fields.Add(C(campo));
            values.Add(valor);
        }

        var anterior = alta.Encadenamiento.RegistroAnterior;
        add("Orden", orden);
        add("Entorno", entorno);
        add("NifEmisor", original.NifEmisor);
        add("TipoRegistro", "Subsanacion");
        add("NumSerieFactura", alta.IDFactura.NumSerieFactura);
        add("FechaExpedicion", alta.IDFactura.FechaExpedicionFactura);
        add("TipoFactura", alta.TipoFactura);
        // Totals are held as invariant text on the record type and stored as doubles.
        add("CuotaTotal", Convert.ToDouble(alta.CuotaTotal, CultureInfo.InvariantCulture));
        add("ImporteTotal", Convert.ToDouble(alta.ImporteTotal, CultureInfo.InvariantCulture));
        add("FechaHoraGeneracion", alta.FechaHoraHusoGenRegistro);
        add("Huella", alta.Huella);
        add("HuellaAnterior", anterior?.Huella ?? "");
        add("NumSerieAnterior", anterior?.NumSerieFactura ?? "");
        add("FechaAnterior", anterior?.FechaExpedicionFactura ?? "");
        add("PrimerRegistro", anterior is null);
        add("CodCliente", original.CodCliente);
        add("NumFactura", original.NumFactura);
        add("Seccion", original.Seccion);
        add("Estado", "Pendiente");
        // The generation moment is stored as its local clock value, without the offset.
        add("FechaAlta", momento.DateTime);
        add("Xml", xml);

        if (fields.Count == 0)
        {
            throw new InvalidOperationException("La tabla RegistrosOficiales no tiene ningún campo conocido. Aplica Actualiza.dbq.");
        }

        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders($"INSERT INTO {C(Tabla)} ({string.Join(", ", fields)}) VALUES ({string.Join(", ", fields.Select(_ => "?"))})");
        cmd.Transaction = tx;
        var i = 1;
        foreach (var valor in values)
        {
            var nombre = DbEngineHelper.NombreParametro(i++);
            // Texts over 255 characters, such as the XML, go through the long-text parameter
            // helper instead of the standard one.
            if (valor is string texto && texto.Length > 255)
            {
                DbEngineHelper.AgregarParametroTextoLargo(cmd, nombre, texto);
            }
            else
            {
                DbEngineHelper.AgregarParametro(cmd, nombre, valor ?? DBNull.Value);
            }
        }
        cmd.ExecuteNonQuery();
    }

    /// <summary>La fecha de expedición del original, para heredarla; el registro la guarda DD-MM-AAAA y AEAT exige la misma en la subsanación.</summary>
    private static DateTime FechaDesdeTexto(string? texto)
    {
        // Only the exact two-digit dd-MM-yyyy form is accepted; slashes or a day without its
        // leading zero fail and raise the error below.
        if (DateTime.TryParseExact((texto ?? "").Trim(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
        {
            return fecha.Date;
        }
        throw new InvalidOperationException(
            "La fecha de expedición guardada en el registro («" + texto + "») no se entiende, y tiene que ir idéntica en la subsanación. Avísame con esta pantalla delante.");
    }

    /// <summary>
    /// Writes a line to the log repository and swallows any failure, so logging can never interrupt
    /// the caller.
    /// </summary>
    private static void Apuntar(string texto)
    {
        try
        {
            new Documentos.Repositories.AccessVitacoraRepository().RegistrarRegistroOficial(texto);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// NULL becomes "", and other values are converted with the invariant culture and trimmed.
    /// </summary>
    private static string Texto(System.Data.Common.DbDataReader rd, int i) =>
        rd.IsDBNull(i) ? "" : (Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) ?? "").Trim();
    /// <summary>
    /// A missing column and a DBNull value both give null.
    /// </summary>
    private static object? Valor(Dictionary<string, object?> fila, string campo) => fila.TryGetValue(campo, out var valor) && valor is not DBNull ? valor : null;
    /// <summary>
    /// A stored DateTime keeps only its date part. Other values are parsed as text in the current
    /// culture, and anything unparseable or missing gives null.
    /// </summary>
    private static DateTime? FechaGuardada(Dictionary<string, object?> fila, string campo) =>
        Valor(fila, campo) switch
        {
            DateTime fecha => fecha.Date,
            null => null,
            object otro when DateTime.TryParse(Convert.ToString(otro, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, DateTimeStyles.None, out var convertida) => convertida.Date,
            _ => null,
        };
    /// <summary>
    /// NULL becomes 0; a non-numeric value throws from Convert.
    /// </summary>
    private static int Entero(System.Data.Common.DbDataReader rd, int i) => rd.IsDBNull(i) ? 0 : Convert.ToInt32(rd.GetValue(i), CultureInfo.InvariantCulture);
    /// <summary>
    /// NULL becomes 0m; a non-numeric value throws from Convert.
    /// </summary>
    private static decimal Decimal(System.Data.Common.DbDataReader rd, int i) => rd.IsDBNull(i) ? 0m : Convert.ToDecimal(rd.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// Lets other code in the assembly resolve the invoice table the same way the schema check
    /// does.
    /// </summary>
    internal static string TablaDeFacturas(System.Data.Common.DbConnection cn) => ResolverTablaFacturas(cn);

    /// <summary>
    /// Same row read as `LeerFactura`, so an empty map still means no invoice row.
    /// </summary>
    internal static Dictionary<string, object?> FilaDeLaFactura(System.Data.Common.DbConnection cn,
        System.Data.Common.DbTransaction? tx, string tabla, string numSerie)
    {
        return LeerFactura(cn, tx, tabla, numSerie);
    }

    /// <summary>
    /// With no preferred NIF, the original is the last non-annulment row of any issuer. When there
    /// is none, it returns an empty NIF, today's date, a default situation and false. An unreadable
    /// stored date falls back to today instead of failing, unlike the check in `Analizar`.
    /// </summary>
    internal static (string NifEmisor, DateTime Fecha, SituacionFacturaEnAeat Situacion, bool HayRegistro)
        SituacionYFechaDe(System.Data.Common.DbConnection cn, System.Data.Common.DbTransaction? tx,
            Dictionary<string, int> columnas, string entorno, string numSerie)
    {
        var original = LeerRegistroOriginal(cn, tx, columnas, entorno, numSerie, nifPreferido: "");
        if (original is null)
        {
            return ("", DateTime.Today, new SituacionFacturaEnAeat(), false);
        }

        DateTime fecha;
        try { fecha = FechaDesdeTexto(original.FechaExpedicion); }
        catch (InvalidOperationException) { fecha = DateTime.Today; }

        return (original.NifEmisor, fecha, LeerSituacion(cn, tx, entorno, numSerie, original.NifEmisor), true);
    }
}
