using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Services;

/// <summary>
/// La cola de envío a la AEAT: los registros de <c>RegistrosOficiales</c> que aún no han llegado,
/// lo que la AEAT contestó de cada uno y los reintentos. El estado de cada registro va en
/// <c>Estado</c> (ver <see cref="ResultadoEnvioVerifactu"/>); el turno de reintento, en
/// <c>Intentos</c> y <c>ProximoIntento</c>.
/// </summary>
public sealed class AccessEnvioVerifactuRepository
{
    public const string Tabla = "RegistrosOficiales";

    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);

    /// <summary>Resumen de la cola para el aviso de la ventana principal.</summary>
    public sealed class ResumenCola
    {
        /// <summary>Registros de este NIF que se han intentado mandar y no han llegado.</summary>
        public int SinLlegar { get; init; }
        public int Rechazados { get; init; }
        public int AceptadosConErrores { get; init; }
        /// <summary>Registros esperando envío que se emitieron con otro NIF.</summary>
        public int DeOtroNif { get; init; }
        /// <summary>Registros de este NIF apartados como «No enviable».</summary>
        public int Apartados { get; init; }
        /// <summary>El último motivo apuntado de lo que no ha llegado o fue rechazado.</summary>
        public string UltimoMotivo { get; init; } = "";
        /// <summary>Un registro sin llegar con registros posteriores ya aceptados.</summary>
        public bool Hueco { get; init; }
        public string HuecoDesde { get; init; } = "";
        public string HuecoNombre { get; init; } = "";
        public int HuecoAdelantadas { get; init; }
        /// <summary>La cola no se ha podido leer (distinto de «está vacía»).</summary>
        public bool NoSeHaPodidoLeer { get; init; }
        public string MotivoDelFallo { get; init; } = "";
    }

    /// <summary>Lo que hay en la cola de un entorno, para explicar por qué sale o no sale algo.</summary>
    public sealed class DiagnosticoCola
    {
        public int TotalEnEntorno { get; init; }
        public int DelNif { get; init; }
        public int Enviables { get; init; }
        public int Esperando { get; init; }
        public int Apartados { get; init; }
        public int ApartadosDeOtroNif { get; init; }
        public int SinXml { get; init; }
        public Dictionary<string, int> NifsEncontrados { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Qué se apartaría (otro NIF) y qué se recuperaría (apartado y del NIF de hoy).</summary>
    public sealed class AjusteNoEnviables
    {
        public int Apartados { get; init; }
        public int Recuperados { get; init; }
        public Dictionary<string, int> NifsApartados { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public bool HayAlgoQueHacer => Apartados > 0 || Recuperados > 0;
    }

    private sealed class Fila
    {
        public int Orden;
        public string Entorno = "";
        public string Nif = "";
        public string Tipo = "";
        public string NumSerie = "";
        public string FechaExpedicion = "";
        public string Estado = "";
        public string Xml = "";
        public int Intentos;
        public DateTime? ProximoIntento;
        public string Codigo = "";
        public string Error = "";

        public bool Enviable => ResultadoEnvioVerifactu.SePuedeEnviar(Estado);
        public bool Registrado => ResultadoEnvioVerifactu.EstaRegistrado(Estado);
        public bool Rechazado => string.Equals(Estado, ResultadoEnvioVerifactu.EstadoRechazado, StringComparison.OrdinalIgnoreCase);
        public bool NoEnviable => string.Equals(Estado, ResultadoEnvioVerifactu.EstadoNoEnviable, StringComparison.OrdinalIgnoreCase);
        public bool EsperandoTurno(DateTime ahora) => ProximoIntento is { } p && p > ahora;
        public bool DelNif(string nif) => string.Equals(Nif, (nif ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// La clave con la que se empareja un registro con la respuesta de la AEAT: la clase de
    /// registro (Alta, Subsanacion o Anulacion) y el número de serie.
    /// </summary>
    public static string Clave(string tipoRegistro, string numSerieFactura)
    {
        string t = (tipoRegistro ?? "").Trim();
        string clase = t.StartsWith("Anula", StringComparison.OrdinalIgnoreCase) ? "Anulacion"
            : t.StartsWith("Subsan", StringComparison.OrdinalIgnoreCase) ? "Subsanacion"
            : "Alta";
        return clase + "|" + (numSerieFactura ?? "").Trim();
    }

    // ------------------------------------------------------------------
    // Lectura
    // ------------------------------------------------------------------

    /// <summary>Las filas del entorno (o de todos, con entorno vacío), en el orden de la cadena.</summary>
    private static List<Fila> LeerFilas(DbConnection cn, string entorno)
    {
        var filas = new List<Fila>();
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
        if (columnas.Count == 0) return filas;

        var campos = new[] { "Orden", "Entorno", "NifEmisor", "TipoRegistro", "NumSerieFactura", "FechaExpedicion",
            "Estado", "Xml", "Intentos", "ProximoIntento", "CodigoErrorAeat", "ErrorAeat" }
            .Where(columnas.ContainsKey).ToList();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {string.Join(", ", campos.Select(C))} FROM {C(Tabla)}";
        if (!string.IsNullOrWhiteSpace(entorno) && columnas.ContainsKey("Entorno"))
        {
            cmd.CommandText += $" WHERE {C("Entorno")} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno.Trim());
        }
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            object? V(string campo)
            {
                int i = campos.IndexOf(campo);
                return i < 0 || rd.IsDBNull(i) ? null : rd.GetValue(i);
            }
            string T(string campo) => (Convert.ToString(V(campo), CultureInfo.InvariantCulture) ?? "").Trim();
            filas.Add(new Fila
            {
                Orden = V("Orden") is { } o ? Convert.ToInt32(o, CultureInfo.InvariantCulture) : 0,
                Entorno = T("Entorno"),
                Nif = T("NifEmisor"),
                Tipo = T("TipoRegistro"),
                NumSerie = T("NumSerieFactura"),
                FechaExpedicion = T("FechaExpedicion"),
                Estado = T("Estado"),
                Xml = Convert.ToString(V("Xml"), CultureInfo.InvariantCulture) ?? "",
                Intentos = V("Intentos") is { } n ? Convert.ToInt32(n, CultureInfo.InvariantCulture) : 0,
                ProximoIntento = V("ProximoIntento") is DateTime p ? p : null,
                Codigo = T("CodigoErrorAeat"),
                Error = T("ErrorAeat"),
            });
        }
        return filas.OrderBy(f => f.Orden).ToList();
    }

    private static List<Fila> Filas(string entorno)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        return LeerFilas(cn, entorno);
    }

    /// <summary>
    /// Los registros de este NIF que hay que mandar, en el orden de la cadena. Con
    /// <paramref name="respetarEspera"/>, los que esperan su turno de reintento no salen.
    /// </summary>
    public List<RegistroParaEnviar> LeerPendientes(string entorno, string nif, int limite, bool respetarEspera = true)
    {
        var ahora = DateTime.Now;
        return Filas(entorno)
            .Where(f => f.DelNif(nif) && f.Enviable && f.Xml.Trim().Length > 0
                        && (!respetarEspera || !f.EsperandoTurno(ahora)))
            .Take(Math.Max(0, limite))
            .Select(f => new RegistroParaEnviar
            {
                TipoRegistro = f.Tipo,
                Entorno = f.Entorno,
                NifEmisor = f.Nif,
                NumSerieFactura = f.NumSerie,
                Xml = f.Xml,
                Orden = f.Orden,
                Intentos = f.Intentos,
                // Un código de error de la AEAT solo se apunta cuando ella lo rechazó.
                YaLoRechazoLaAeat = f.Codigo.Length > 0,
            })
            .ToList();
    }

    public DiagnosticoCola Diagnosticar(string entorno, string nif)
    {
        var ahora = DateTime.Now;
        var filas = Filas(entorno);
        var delNif = filas.Where(f => f.DelNif(nif)).ToList();
        var enviables = delNif.Where(f => f.Enviable).ToList();
        var nifs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in filas) nifs[f.Nif] = nifs.TryGetValue(f.Nif, out var n) ? n + 1 : 1;
        return new DiagnosticoCola
        {
            TotalEnEntorno = filas.Count,
            DelNif = delNif.Count,
            Enviables = enviables.Count,
            Esperando = enviables.Count(f => f.EsperandoTurno(ahora)),
            Apartados = delNif.Count(f => ResultadoEnvioVerifactu.EstaApartado(f.Estado)),
            ApartadosDeOtroNif = filas.Count(f => !f.DelNif(nif) && ResultadoEnvioVerifactu.EstaApartado(f.Estado)),
            SinXml = enviables.Count(f => f.Xml.Trim().Length == 0),
            NifsEncontrados = nifs,
        };
    }

    /// <summary>Cuántos esperan su turno de reintento y cuándo le toca al primero.</summary>
    public (int Cuantos, DateTime? Proximo) ResumenEnEspera(string entorno, string nif)
    {
        var ahora = DateTime.Now;
        var esperando = Filas(entorno).Where(f => f.DelNif(nif) && f.Enviable && f.EsperandoTurno(ahora)).ToList();
        return (esperando.Count, esperando.Count == 0 ? null : esperando.Min(f => f.ProximoIntento));
    }

    /// <summary>Lo que se vigila para el aviso: nunca lanza, dice si no se ha podido leer.</summary>
    public ResumenCola LeerResumenCola(string entorno, string nif)
    {
        try
        {
            var filas = Filas(entorno);
            var delNif = filas.Where(f => f.DelNif(nif)).ToList();
            var sinLlegar = delNif.Where(f => f.Enviable && f.Intentos > 0).ToList();
            var rechazados = delNif.Where(f => f.Rechazado).ToList();
            var motivo = sinLlegar.Concat(rechazados).OrderBy(f => f.Orden).LastOrDefault();

            // Hueco: el primer registro que no ha llegado con alguno posterior ya dentro.
            var atascado = delNif.FirstOrDefault(f => (f.Enviable || f.Rechazado)
                && delNif.Any(g => g.Orden > f.Orden && g.Registrado));
            return new ResumenCola
            {
                SinLlegar = sinLlegar.Count,
                Rechazados = rechazados.Count,
                AceptadosConErrores = delNif.Count(f => string.Equals(f.Estado,
                    ResultadoEnvioVerifactu.EstadoAceptadoConErrores, StringComparison.OrdinalIgnoreCase)),
                DeOtroNif = filas.Count(f => !f.DelNif(nif) && f.Enviable),
                Apartados = delNif.Count(f => f.NoEnviable),
                UltimoMotivo = motivo == null ? "" : (motivo.Codigo.Length > 0 ? motivo.Codigo + " " : "") + motivo.Error,
                Hueco = atascado != null,
                HuecoNombre = atascado?.NumSerie ?? "",
                HuecoDesde = atascado == null ? "" : "factura del " + atascado.FechaExpedicion,
                HuecoAdelantadas = atascado == null ? 0 : delNif.Count(g => g.Orden > atascado.Orden && g.Registrado),
            };
        }
        catch (Exception ex)
        {
            return new ResumenCola { NoSeHaPodidoLeer = true, MotivoDelFallo = ex.Message };
        }
    }

    /// <summary>Conteos por estado de los registros del entorno.</summary>
    public ResumenEnvios Resumen(string entorno)
    {
        var filas = Filas(entorno);
        return new ResumenEnvios
        {
            Pendientes = filas.Count(f => f.Enviable && !string.Equals(f.Estado, ResultadoEnvioVerifactu.EstadoErrorEnvio, StringComparison.OrdinalIgnoreCase)),
            ConError = filas.Count(f => string.Equals(f.Estado, ResultadoEnvioVerifactu.EstadoErrorEnvio, StringComparison.OrdinalIgnoreCase)),
            Aceptados = filas.Count(f => f.Registrado),
            Rechazados = filas.Count(f => f.Rechazado),
            Apartados = filas.Count(f => ResultadoEnvioVerifactu.EstaApartado(f.Estado)),
        };
    }

    /// <summary>Cuántos registros hay con un NIF, en total y en Producción.</summary>
    public (int Total, int Produccion) ContarPorNif(string nif)
    {
        var filas = Filas("").Where(f => f.DelNif(nif)).ToList();
        return (filas.Count, filas.Count(f => string.Equals(f.Entorno, "Produccion", StringComparison.OrdinalIgnoreCase)));
    }

    // ------------------------------------------------------------------
    // Escritura
    // ------------------------------------------------------------------

    /// <summary>Actualiza un registro (por entorno, NIF, orden y número) con los campos que existan.</summary>
    private static int Actualizar(DbConnection cn, string entorno, string nif, int orden, string numSerie,
        List<(string Campo, object? Valor)> campos)
    {
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
        var presentes = campos.Where(c => columnas.ContainsKey(c.Campo)).ToList();
        if (presentes.Count == 0) return 0;

        using var cmd = cn.CreateCommand();
        int i = 1;
        var sets = new List<string>();
        foreach (var (campo, valor) in presentes)
        {
            sets.Add($"{C(campo)} = {DbEngineHelper.Placeholder(i)}");
            if (valor is string texto && texto.Length > 255)
                DbEngineHelper.AgregarParametroTextoLargo(cmd, DbEngineHelper.NombreParametro(i), texto);
            else
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i), valor ?? DBNull.Value);
            i++;
        }
        cmd.CommandText = $"UPDATE {C(Tabla)} SET {string.Join(", ", sets)} WHERE {C("Entorno")} = {DbEngineHelper.Placeholder(i)}"
            + $" AND {C("NifEmisor")} = {DbEngineHelper.Placeholder(i + 1)} AND {C("Orden")} = {DbEngineHelper.Placeholder(i + 2)}"
            + $" AND {C("NumSerieFactura")} = {DbEngineHelper.Placeholder(i + 3)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), nif);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 2), orden);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 3), numSerie);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Guarda lo que la AEAT contestó de un registro.</summary>
    public void GuardarResultado(string entorno, string nif, int orden, string tipoRegistro, string numSerieFactura,
        LineaEnvioVerifactu linea, string csv, string respuesta)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var intentos = LeerFilas(cn, entorno).FirstOrDefault(f => f.Orden == orden && f.DelNif(nif))?.Intentos ?? 0;
        Actualizar(cn, entorno, nif, orden, numSerieFactura, new List<(string, object?)>
        {
            ("Estado", linea.EstadoGuardado),
            ("CsvAeat", csv ?? ""),
            ("CodigoErrorAeat", linea.Codigo ?? ""),
            ("ErrorAeat", linea.Descripcion ?? ""),
            ("FechaEnvio", DateTime.Now),
            ("RespuestaAeat", respuesta ?? ""),
            ("Intentos", intentos + 1),
            ("ProximoIntento", null),
        });
    }

    /// <summary>El envío no llegó: el registro sigue pendiente, con el motivo y su turno de reintento.</summary>
    public void GuardarErrorDeEnvio(string entorno, string nif, int orden, string tipoRegistro, string numSerieFactura,
        string motivo, int intentos)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        int hechos = intentos + 1;
        Actualizar(cn, entorno, nif, orden, numSerieFactura, new List<(string, object?)>
        {
            ("Estado", ResultadoEnvioVerifactu.EstadoErrorEnvio),
            ("ErrorAeat", motivo ?? ""),
            ("Intentos", hechos),
            ("ProximoIntento", DateTime.Now + ResultadoEnvioVerifactu.EsperaSiguienteIntento(hechos)),
        });
    }

    /// <summary>Vuelve a poner en la cola los rechazados de este NIF. Devuelve cuántos.</summary>
    public int ReabrirRechazados(string entorno, string nif)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        int n = 0;
        foreach (var f in LeerFilas(cn, entorno).Where(f => f.DelNif(nif) && f.Rechazado))
            n += Actualizar(cn, f.Entorno, f.Nif, f.Orden, f.NumSerie, new List<(string, object?)>
            {
                ("Estado", ResultadoEnvioVerifactu.EstadoPendiente),
                ("ProximoIntento", null),
            });
        return n;
    }

    public AjusteNoEnviables ContarAjusteNoEnviables(string entorno, string nif)
        => Ajuste(entorno, nif, aplicar: false);

    /// <summary>
    /// Aparta («No enviable») lo que espera envío con otro NIF y devuelve a la cola lo apartado
    /// que vuelve a ser del NIF de hoy. No borra nada.
    /// </summary>
    public AjusteNoEnviables AjustarNoEnviables(string entorno, string nif)
        => Ajuste(entorno, nif, aplicar: true);

    private static AjusteNoEnviables Ajuste(string entorno, string nif, bool aplicar)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        var filas = LeerFilas(cn, entorno);
        var apartar = filas.Where(f => !f.DelNif(nif) && f.Enviable).ToList();
        var recuperar = filas.Where(f => f.DelNif(nif) && f.NoEnviable).ToList();
        var nifs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in apartar) nifs[f.Nif] = nifs.TryGetValue(f.Nif, out var n) ? n + 1 : 1;

        int apartados = apartar.Count, recuperados = recuperar.Count;
        if (aplicar)
        {
            apartados = 0; recuperados = 0;
            foreach (var f in apartar)
                apartados += Actualizar(cn, f.Entorno, f.Nif, f.Orden, f.NumSerie,
                    new List<(string, object?)> { ("Estado", ResultadoEnvioVerifactu.EstadoNoEnviable) });
            foreach (var f in recuperar)
                recuperados += Actualizar(cn, f.Entorno, f.Nif, f.Orden, f.NumSerie,
                    new List<(string, object?)> { ("Estado", ResultadoEnvioVerifactu.EstadoPendiente), ("ProximoIntento", null) });
        }
        return new AjusteNoEnviables { Apartados = apartados, Recuperados = recuperados, NifsApartados = nifs };
    }
}
