using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Estado del registro oficial: el entorno de la AEAT y el cambio a Producción, con sus
/// comprobaciones. Usa las columnas de Configuracion (ModoFacturacion, EntornoAeat y sus fechas)
/// y lee además los datos del emisor, del Productor del SIF y del certificado.
/// </summary>
public sealed class RegistroOficialRepository
{
    private const string TablaConfiguracion = "Configuracion";

    // Columnas del modo y del entorno en Configuracion.
    public const string CampoModo = "ModoFacturacion";
    public const string CampoEntorno = "EntornoAeat";
    public const string CampoFechaModo = "FechaModoOficial";
    public const string CampoFechaEntorno = "FechaEntornoProduccion";

    // Los registros oficiales y la causa de exención por defecto.
    public const string TablaRegistros = "RegistrosOficiales";
    public const string CampoCausaExencion = "CausaExencionPorDefecto";

    // La operación por defecto y el tope de la factura simplificada.
    public const string CampoClaveOperacion = "ClaveOperacionPorDefecto";
    public const string CampoDescripcionOperacion = "DescripcionOperacionPorDefecto";
    public const string CampoTopeSimplificada = "TopeFacturaSimplificada";

    // Los datos del Productor del SIF.
    public const string CampoNifProductor = "NifProductor";
    public const string CampoNombreProductor = "NombreProductor";
    public const string CampoNumeroInstalacion = "NumeroInstalacionSif";

    // El certificado con el que el programa firma sus XML ante la AEAT.
    public const string CampoCertificadoRuta = "CertificadoRuta";
    public const string CampoCertificadoPassword = "CertificadoPassword";

    /// <summary>
    /// Every table and column name goes through engine-specific quoting before it is placed in SQL.
    /// Values always go as parameters.
    /// </summary>
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    // ------------------------------------------------------------------ configuración
    public EstadoConfiguracionOficial Leer()
    {
        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            return LeerInterno(cn, null, ColumnasConfiguracion(cn));
        }
        catch (Exception)
        {
            // Any failure to connect or read falls back to Pruebas with the last flag false, so
            // callers never get an exception from here.
            return new EstadoConfiguracionOficial(EntornoAeat.Pruebas, null, null, false);
        }
    }

    /// <summary>
    /// Igual que Leer, pero sobre una conexión que ya está abierta.
    /// </summary>
    public static EstadoConfiguracionOficial LeerEnConexion(DbConnection cn) =>
        LeerInterno(cn, null, ColumnasConfiguracion(cn));

    /// <summary>
    /// El NIF, la razón social y la causa de exención de la empresa — los datos del emisor de la
    /// factura, tal como están guardados en Configuracion, sobre una conexión ya abierta.
    /// </summary>
    public static (string Nif, string NombreRazon, string CausaExencion) LeerEmisorEnConexion(DbConnection cn)
    {
        Dictionary<string, int> columnas = ColumnasConfiguracion(cn);
        var campos = new List<string>();
        foreach (string campo in new[] { "NIF", "NombreFiscal", CampoCausaExencion })
            if (columnas.ContainsKey(campo)) campos.Add(campo);
        // If none of the three columns exist, empty strings are returned and no query is run.
        if (campos.Count == 0) return ("", "", "");
        using DbCommand cmd = cn.CreateCommand();
        string lista = string.Join(", ", campos.ConvertAll(c => C(c)));
        // PostgreSQL takes LIMIT, while the other engine uses TOP 1. Each query that reads the
        // first row repeats this choice.
        cmd.CommandText = DbEngineHelper.EsPostgres
            ? $"SELECT {lista} FROM {C(TablaConfiguracion)} LIMIT 1"
            : "SELECT TOP 1 " + lista + " FROM " + C(TablaConfiguracion);
        using DbDataReader rd = cmd.ExecuteReader();
        if (!rd.Read()) return ("", "", "");
        string Leer(string campo)
        {
            // Only the columns that exist were selected, so a value's position in campos is its
            // position in the reader. A column that is missing gives -1 and therefore "".
            int i = campos.IndexOf(campo);
            return i >= 0 && !rd.IsDBNull(i)
                ? (Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) ?? "").Trim()
                : "";
        }
        return (Leer("NIF"), Leer("NombreFiscal"), Leer(CampoCausaExencion));
    }

    /// <summary>
    /// El tope de la factura simplificada guardado en Configuracion; null si no hay columna,
    /// no hay valor o no se puede leer.
    /// </summary>
    public static decimal? LeerTopeSimplificadaEnConexion(DbConnection cn)
    {
        try
        {
            if (!ColumnasConfiguracion(cn).ContainsKey(CampoTopeSimplificada)) return null;
            using DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {C(CampoTopeSimplificada)} FROM {C(TablaConfiguracion)} LIMIT 1"
                : "SELECT TOP 1 " + C(CampoTopeSimplificada) + " FROM " + C(TablaConfiguracion);
            using DbDataReader rd = cmd.ExecuteReader();
            if (!rd.Read() || rd.IsDBNull(0)) return null;
            // A value that can't be turned into a decimal throws here, and the catch turns it into
            // null.
            return Convert.ToDecimal(rd.GetValue(0), CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>La clave de operación y la descripción por defecto.</summary>
    public static (string Clave, string Descripcion) LeerOperacionPorDefectoEnConexion(DbConnection cn)
    {
        try
        {
            Dictionary<string, int> columnas = ColumnasConfiguracion(cn);
            var campos = new List<string>();
            foreach (string campo in new[] { CampoClaveOperacion, CampoDescripcionOperacion })
                if (columnas.ContainsKey(campo)) campos.Add(campo);
            // Unlike the issuer read, this method turns any error into two empty strings.
            if (campos.Count == 0) return ("", "");
            using DbCommand cmd = cn.CreateCommand();
            string lista = string.Join(", ", campos.ConvertAll(c => C(c)));
            cmd.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {lista} FROM {C(TablaConfiguracion)} LIMIT 1"
                : "SELECT TOP 1 " + lista + " FROM " + C(TablaConfiguracion);
            using DbDataReader rd = cmd.ExecuteReader();
            if (!rd.Read()) return ("", "");
            string Leer(string campo)
            {
                int i = campos.IndexOf(campo);
                return i >= 0 && !rd.IsDBNull(i)
                    ? (Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) ?? "").Trim()
                    : "";
            }
            return (Leer(CampoClaveOperacion), Leer(CampoDescripcionOperacion));
        }
        catch (Exception)
        {
            return ("", "");
        }
    }

    /// <summary>
    /// Los datos del Productor del SIF: el NIF y la razón social del productor y el número de
    /// instalación de la empresa. Si la empresa aún no tiene número de instalación, se genera
    /// uno y se guarda en Configuracion.
    /// </summary>
    public static (string Nif, string Nombre, string Instalacion) LeerProductorEnConexion(DbConnection cn)
    {
        DatosProductorSif productor = DatosProductorSif.Actual;
        Dictionary<string, int> columnas = ColumnasConfiguracion(cn);
        // Without the installation column, the producer data is still returned but with an empty
        // installation, and nothing is generated.
        if (!columnas.ContainsKey(CampoNumeroInstalacion)) return (productor.Nif, productor.NombreRazon, "");

        string instalacion = "";
        using (DbCommand cmd = cn.CreateCommand())
        {
            cmd.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {C(CampoNumeroInstalacion)} FROM {C(TablaConfiguracion)} LIMIT 1"
                : "SELECT TOP 1 " + C(CampoNumeroInstalacion) + " FROM " + C(TablaConfiguracion);
            using DbDataReader rd = cmd.ExecuteReader();
            if (rd.Read())
                instalacion = rd.IsDBNull(0) ? "" : (Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim();
        }
        // Only a missing or blank number is replaced. Once a number is stored, later calls return
        // the same value.
        if (instalacion.Length == 0)
        {
            // This makes "INST-" plus the first 12 hex digits of a new Guid in upper case, 17
            // characters in all, for example "INST-3F9A0C7B12DE".
            instalacion = "INST-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            using DbCommand cmd = cn.CreateCommand();
            // The UPDATE has no WHERE, so it writes the number into every row of Configuracion.
            // The reads here only ever take the first row.
            cmd.CommandText = $"UPDATE {C(TablaConfiguracion)} SET {C(CampoNumeroInstalacion)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), instalacion);
            cmd.ExecuteNonQuery();
        }

        return (productor.Nif, productor.NombreRazon, instalacion);
    }

    /// <summary>
    /// El certificado de la empresa: ruta y contraseña. Si no se puede abrir la conexión de la
    /// empresa, se devuelve el que está guardado en este equipo.
    /// </summary>
    public (string Ruta, string Contrasena) LeerCertificado()
    {
        try
        {
            using DbConnection cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            return LeerCertificadoEnConexion(cn);
        }
        catch (Exception)
        {
            return CertificadoAeatService.Leer(AppSession.CurrentCompany?.Codigo ?? "");
        }
    }

    /// <summary>
    /// Ídem sobre una conexión ya abierta: junta la ruta compartida, la del equipo y la antigua
    /// de Configuracion, y elige con ElegirCertificado.
    /// </summary>
    public static (string Ruta, string Contrasena) LeerCertificadoEnConexion(DbConnection cn)
    {
        (string ruta, string contrasena) = CertificadoAeatService.Leer(AppSession.CurrentCompany?.Codigo ?? "");
        string rutaCompartida = "";
        // If the shared settings can't be read, the error is ignored and the shared path is "", so
        // the choice falls to the path on this machine or the old one.
        try
        {
            rutaCompartida = AccessAjustesVerifactuRepository.LeerEnConexion(cn, CampoCertificadoRuta);
        }
        catch (Exception)
        {
        }
        (string rutaAntigua, string contrasenaAntigua) = LeerCertificadoAntiguoEnConexion(cn);
        return ElegirCertificado(rutaCompartida, ruta, contrasena, rutaAntigua, contrasenaAntigua);
    }

    /// <summary>
    /// De dónde sale el certificado. La ruta: la compartida gana; si no hay, la del equipo; si
    /// tampoco, la antigua de Configuracion. La contraseña: la del equipo si hay, y si no, la
    /// antigua.
    /// </summary>
    public static (string Ruta, string Contrasena) ElegirCertificado(
        string rutaCompartida, string rutaLocal, string contrasenaLocal,
        string rutaAntigua, string contrasenaAntigua)
    {
        rutaCompartida = (rutaCompartida ?? "").Trim();
        rutaLocal = (rutaLocal ?? "").Trim();
        rutaAntigua = (rutaAntigua ?? "").Trim();
        // Passwords are not trimmed, unlike paths, so leading or trailing spaces are kept as
        // typed.
        contrasenaLocal ??= "";
        contrasenaAntigua ??= "";
        // Example: shared "", local "C:\\a.pfx", old "C:\\b.pfx" gives "C:\\a.pfx". Blank values
        // count as missing because they are trimmed first.
        string ruta = rutaCompartida.Length > 0 ? rutaCompartida : rutaLocal.Length > 0 ? rutaLocal : rutaAntigua;
        // The password does not follow the chosen path. The shared path can win while the password
        // comes from this machine, and the old password is used only if this machine has none.
        string contrasena = contrasenaLocal.Length > 0 ? contrasenaLocal : contrasenaAntigua;
        return (ruta, contrasena);
    }

    private static (string RutaAntigua, string ContrasenaAntigua) LeerCertificadoAntiguoEnConexion(DbConnection cn)
    {
        Dictionary<string, int> columnas = ColumnasConfiguracion(cn);
        if (!columnas.ContainsKey(CampoCertificadoRuta)) return ("", "");

        string compartido = "";
        string numeroComercio = "";
        string protegida = "";
        bool hayContrasena = columnas.ContainsKey(CampoCertificadoPassword);
        bool hayNumeroComercio = columnas.ContainsKey(CampoNumeroInstalacion);

        var campos = new List<string> { C(CampoCertificadoRuta) };
        if (hayContrasena) campos.Add(C(CampoCertificadoPassword));
        if (hayNumeroComercio) campos.Add(C(CampoNumeroInstalacion));
        using (DbCommand cmd = cn.CreateCommand())
        {
            string lista = string.Join(", ", campos);
            cmd.CommandText = DbEngineHelper.EsPostgres
                ? $"SELECT {lista} FROM {C(TablaConfiguracion)} LIMIT 1"
                : "SELECT TOP 1 " + lista + " FROM " + C(TablaConfiguracion);
            using DbDataReader rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                compartido = TextoLeido(rd, 0);
                // The reader index depends on which optional columns exist. Column 0 is always the
                // path, then the password if present, then the installation number. The order here
                // must match how campos was built.
                int c = 1;
                if (hayContrasena) protegida = TextoLeido(rd, c++);
                if (hayNumeroComercio) numeroComercio = TextoLeido(rd, c);
            }
        }
        // The installation number read in the same row is passed to Desproteger with the stored
        // password. If that column is missing, an empty string is passed.
        return (compartido, ProteccionContrasena.Desproteger(protegida, numeroComercio));
    }

    /// <summary>Guarda la ruta del certificado COMPARTIDA (en los ajustes de VeriFactu)
    /// y la contraseña del puesto (en el equipo, donde se teclea).</summary>
    public string GuardarCertificado(string ruta, string contrasena)
    {
        string empresa = AppSession.CurrentCompany?.Codigo ?? "";
        string rutaLimpia = (ruta ?? "").Trim();

        // La ruta va a los ajustes compartidos de VeriFactu. Si no se puede escribir ahí, la ruta
        // y la contraseña se guardan igualmente en este equipo y se devuelve un aviso.
        string avisoCompartido = "";
        try
        {
            new AccessAjustesVerifactuRepository().Guardar(CampoCertificadoRuta, rutaLimpia);
        }
        catch (Exception excCompartido)
        {
            // A failure to write the shared path does not stop the method. It is turned into a
            // warning returned to the caller.
            avisoCompartido =
                "La contraseña se ha guardado en este ordenador, pero la ruta del certificado no se ha " +
                "podido compartir con los demás puestos: " + excCompartido.Message + "\n\n" +
                "De momento la ruta vale solo aquí. Pasa Actualiza.dbq (Seleccione empresa > Actualizar) " +
                "y vuelve a guardar para que la hereden todos.";
        }

        // Saved on this machine in every case, including when sharing failed. An empty return
        // means both writes went through.
        CertificadoAeatService.Guardar(empresa, rutaLimpia, contrasena ?? "");
        return avisoCompartido;
    }

    /// <summary>
    /// Comprobación antes de dejar pasar a Producción: que haya un certificado configurado, que
    /// se pueda leer y que su contraseña valga. Devuelve null si sirve, o el motivo si no.
    /// </summary>
    private static string ComprobarCertificadoParaProduccion(DbConnection cn)
    {
        (string ruta, string contrasena) = LeerCertificadoParaComprobar(cn);
        // An empty path is refused before any attempt to load the certificate.
        if (ruta.Length == 0)
            return "Para pasar a Producción hace falta configurar antes el certificado electrónico " +
                "(grupo \"Certificado electrónico para la AEAT\" de esta misma pestaña). En Producción " +
                "las facturas son reales: sin certificado se emitirían y no habría forma de enviarlas " +
                "a la AEAT.";
        try
        {
            // Any exception from loading or checking the certificate is turned into a refusal
            // message, with the exception's text appended.
            using var cert = SolvaDor.Shared.Fiscal.Oficial.CertificadoCliente.CargarYComprobar(ruta, contrasena);
            return null;
        }
        catch (Exception ex)
        {
            return "El certificado configurado no sirve todavía, así que no se puede pasar a " +
                "Producción: " + ex.Message;
        }
    }

    /// <summary>
    /// El certificado con el que hay que comprobar: el de la conexión con la que se está
    /// trabajando, no necesariamente la de AppSession.
    /// </summary>
    private static (string Ruta, string Contrasena) LeerCertificadoParaComprobar(DbConnection cn)
        => LeerCertificadoEnConexion(cn);

    private static string TextoLeido(DbDataReader rd, int i)
        => !rd.IsDBNull(i) ? (Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) ?? "").Trim() : "";

    /// <summary>
    /// Marca la empresa como de VERI*FACTU: ModoFacturacion a "Oficial" si todavía no lo está.
    /// </summary>
    public static int MarcarVerifactuEnConexion(DbConnection cn)
    {
        if (!ColumnasConfiguracion(cn).ContainsKey(CampoModo)) return 0;
        using DbCommand cmd = cn.CreateCommand();
        // The IS NULL test is needed because "<> ?" is not true for NULL, so an empty mode would
        // never be set. The result is the number of rows changed: 0 when the mode is already
        // "Oficial" or the column is missing.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
            $"UPDATE {C(TablaConfiguracion)} SET {C(CampoModo)} = ? WHERE {C(CampoModo)} IS NULL OR {C(CampoModo)} <> ?");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), "Oficial");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), "Oficial");
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// ¿Esta empresa genera registros oficiales de alta al facturar?
    /// </summary>
    public static bool EmpresaActivaGeneraRegistros()
        => ReglasRegistroOficial.GeneraRegistros(
            new RegistroOficialRepository().Leer());

    public int ContarRegistros(EntornoAeat? entorno = null)
    {
        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        return ContarRegistrosInterno(cn, null, ColumnasRegistros(cn), entorno);
    }

    // ------------------------------------------------------------------ cambio de entorno
    /// <summary>
    /// Cambio de entorno de la AEAT, en una sola transacción.
    /// 
    ///   · A Producción: solo si la licencia lo permite, si las reglas del registro oficial lo
    ///     aceptan y si el certificado configurado sirve.
    ///   · A Pruebas: solo si las reglas lo aceptan según los registros emitidos en Producción.
    /// Cada cambio deja su nota en la vitácora.
    /// </summary>
    public EstadoConfiguracionOficial CambiarEntorno(EntornoAeat nuevo)
    {
        // El candado de la licencia se comprueba ANTES de tocar nada.
        if (nuevo == EntornoAeat.Produccion)
        {
            // The licence lock runs before any connection is opened. A blocked licence stops the
            // move to Production without touching the database.
            string bloqueo = Licencias.Services.LicenciaDelPrograma.PorQueNoSePuedePasarAProduccion();
            if (bloqueo != null)
                throw new InvalidOperationException(bloqueo);
        }

        EstadoConfiguracionOficial resultado;
        string nota;
        using (DbConnection cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            Dictionary<string, int> columnasConfig = ColumnasConfiguracion(cn);
            Dictionary<string, int> columnasRegistros = ColumnasRegistros(cn);
            // The certificate is checked before BeginTransaction because its reads on this
            // connection don't attach the transaction. Keep it above the transaction, or give
            // those commands the transaction. Only the move to Production is checked; the move
            // back to Pruebas leaves this null.
            string avisoCertificado = nuevo == EntornoAeat.Produccion ? ComprobarCertificadoParaProduccion(cn) : null;
            using DbTransaction tx = cn.BeginTransaction();

            try
            {
                EstadoConfiguracionOficial estado = LeerInterno(cn, tx, columnasConfig);

                string error;
                var campos = new List<(string campo, object valor)>();
                if (nuevo == EntornoAeat.Produccion)
                {
                    // Records counted inside the same transaction, so the rules see the same state
                    // the UPDATE will change.
                    int enviadosPruebas = ContarRegistrosInterno(cn, tx, columnasRegistros, EntornoAeat.Pruebas);
                    // Sin certificado válido tampoco se pasa.
                    error = ReglasRegistroOficial.ValidarPasoAProduccion(estado, enviadosPruebas) ?? avisoCertificado;
                    campos.Add((CampoEntorno, "Produccion"));
                    // Local time of this machine. The move back to Pruebas clears this date with
                    // DBNull.
                    campos.Add((CampoFechaEntorno, DateTime.Now));
                    nota = "Cambio de entorno de la AEAT: Pruebas → Producción.";
                }
                else
                {
                    int enviadosProduccion = ContarRegistrosInterno(cn, tx, columnasRegistros, EntornoAeat.Produccion);
                    error = ReglasRegistroOficial.ValidarVueltaAPruebas(estado, enviadosProduccion);
                    campos.Add((CampoEntorno, "Pruebas"));
                    campos.Add((CampoFechaEntorno, DBNull.Value));
                    nota = "Cambio de entorno de la AEAT: Producción → Pruebas (sin registros en Producción).";
                }

                // Throwing inside the try sends the refusal to the catch. There the transaction is
                // rolled back, so no column is changed when the rules or the certificate say no.
                if (error != null) throw new InvalidOperationException(error);

                Actualizar(cn, tx, campos);
                resultado = LeerInterno(cn, tx, columnasConfig);
                tx.Commit();
            }
            catch
            {
                // A failing rollback is swallowed so that the caller gets the first exception, not
                // the rollback error.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        // The log note is written only after Commit and after the connection is disposed. A
        // refused change leaves no note, and a failing log write does not undo the committed
        // change.
        new Documentos.Repositories.AccessVitacoraRepository()
            .RegistrarRegistroOficial(nota);
        return resultado;
    }

    // ------------------------------------------------------------------ internos
    private static Dictionary<string, int> ColumnasConfiguracion(DbConnection cn)
        => DbEngineHelper.ObtenerColumnasTabla(cn, TablaConfiguracion);

    private static Dictionary<string, int> ColumnasRegistros(DbConnection cn)
        => DbEngineHelper.ObtenerColumnasTabla(cn, TablaRegistros);

    private static EstadoConfiguracionOficial LeerInterno(DbConnection cn, DbTransaction tx, Dictionary<string, int> columnas)
    {
        // If any of the four columns is missing, the result is the same default as an unreadable
        // table: Pruebas, no dates, and the last flag false.
        if (!columnas.ContainsKey(CampoModo) || !columnas.ContainsKey(CampoEntorno)
            || !columnas.ContainsKey(CampoFechaModo) || !columnas.ContainsKey(CampoFechaEntorno))
            return new EstadoConfiguracionOficial(EntornoAeat.Pruebas, null, null, false);

        string lista = string.Join(", ", new[] { C(CampoModo), C(CampoEntorno), C(CampoFechaModo), C(CampoFechaEntorno) });
        using DbCommand cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbEngineHelper.EsPostgres
            ? $"SELECT {lista} FROM {C(TablaConfiguracion)} LIMIT 1"
            : "SELECT TOP 1 " + lista + " FROM " + C(TablaConfiguracion);
        using DbDataReader rd = cmd.ExecuteReader();
        // An empty Configuracion also gives the default state with the last flag false.
        if (!rd.Read()) return new EstadoConfiguracionOficial(EntornoAeat.Pruebas, null, null, false);
        // A NULL environment is passed on as null, and ReglasRegistroOficial.LeerEntorno decides
        // what that means.
        string entorno = rd.IsDBNull(1) ? null : Convert.ToString(rd.GetValue(1), CultureInfo.InvariantCulture);
        DateTime? modoDesde = rd.IsDBNull(2) ? null : Convert.ToDateTime(rd.GetValue(2), CultureInfo.InvariantCulture);
        DateTime? desde = rd.IsDBNull(3) ? null : Convert.ToDateTime(rd.GetValue(3), CultureInfo.InvariantCulture);
        return new EstadoConfiguracionOficial(
            ReglasRegistroOficial.LeerEntorno(entorno), modoDesde, desde, true);
    }

    private static int ContarRegistrosInterno(DbConnection cn, DbTransaction tx,
        Dictionary<string, int> columnas, EntornoAeat? entorno)
    {
        // An empty column map means the records table does not exist, so the count is 0 and no
        // query is run.
        if (columnas.Count == 0) return 0;
        using DbCommand cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM " + C(TablaRegistros);
        // When RegistrosOficiales has no Entorno column, the filter is dropped and every record is
        // counted, whatever the requested environment.
        if (entorno != null && columnas.ContainsKey("Entorno"))
        {
            cmd.CommandText += " WHERE " + C("Entorno") + " = " + DbEngineHelper.Placeholder(1);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1),
                ReglasRegistroOficial.Texto(entorno.Value));
        }
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static void Actualizar(DbConnection cn, DbTransaction tx, List<(string campo, object valor)> campos)
    {
        using (DbCommand compara = cn.CreateCommand())
        {
            compara.Transaction = tx;
            compara.CommandText = "SELECT COUNT(*) FROM " + C(TablaConfiguracion);
            // An UPDATE on an empty table changes nothing and raises no error. The rows are
            // counted first so that the change of environment never reports success while saving
            // nothing.
            if (Convert.ToInt32(compara.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                throw new InvalidOperationException("La tabla Configuracion está vacía: guarda primero los datos de la empresa.");
        }

        using DbCommand cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        var asignaciones = new List<string>();
        for (int i = 0; i < campos.Count; i++)
            asignaciones.Add(C(campos[i].campo) + " = " + DbEngineHelper.Placeholder(i + 1));
        // Placeholder numbers follow list order: the first field gets 1, the second gets 2. The
        // parameters below are added in the same order.
        cmd.CommandText = "UPDATE " + C(TablaConfiguracion) + " SET " + string.Join(", ", asignaciones);
        for (int i = 0; i < campos.Count; i++)
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), campos[i].valor);
        cmd.ExecuteNonQuery();
    }
}
