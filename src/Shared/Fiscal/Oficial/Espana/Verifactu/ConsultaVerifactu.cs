using System.Globalization;
using System.Xml.Linq;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// La consulta del libro de facturas emitidas del obligado, preguntada a la AEAT.
///
/// Esto no envía nada por sí mismo: construye el XML y lee la respuesta.
/// </summary>
public static class ConsultaVerifactu
{
    private const string BaseNs = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/";

    /// <summary>
    /// Versión del esquema.
    /// </summary>
    public const string IdVersion = "1.0";

    /// <summary>
    /// Cuántos llegan a la vez. Lo que pase de ahí se recorre a trozos, con la clave de paginación.
    /// </summary>
    public const int MaximoRegistrosPorRespuesta = 10000;

    /// <summary>
    /// El espacio de nombres de la petición.
    /// </summary>
    public static readonly XNamespace Consulta = XNamespace.Get(BaseNs + "ConsultaLR.xsd");

    /// <summary>
    /// El espacio de nombres de la respuesta, distinto del de la petición.
    /// </summary>
    public static readonly XNamespace RespuestaConsulta = XNamespace.Get(BaseNs + "RespuestaConsultaLR.xsd");

    /// <summary>El de los tipos comunes de la cabecera.</summary>
    public static readonly XNamespace Suministro = XNamespace.Get(BaseNs + "SuministroInformacion.xsd");

    /// <summary>
    /// Construye el sobre de la consulta. Solo pregunta por el ejercicio y el mes: no filtra por facturas concretas.
    /// </summary>
    /// <param name="nifEmisor">NIF del obligado.</param>
    /// <param name="nombreEmisor">Su nombre fiscal, el de la cabecera (ObligadoEmision).</param>
    /// <param name="ejercicio">El ejercicio.</param>
    /// <param name="mes">1 a 12.</param>
    /// <param name="desde">
    /// La clave de paginación de la respuesta anterior, si la hay. Hay que mandarla tal cual llegó: (IDEmisorFactura, NumSerieFactura, FechaExpedicion...).
    /// </param>
    /// <param name="pedirSistemaInformatico">
    /// Pedir que devuelvan los datos del sistema informático de cada registro.
    /// </param>
    /// <returns>El XML listo para mandar.</returns>
    /// <exception cref="ArgumentException">Faltan el NIF o el nombre.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Ejercicio o mes fuera de rango. Antes de 2024 no hay nada que consultar.
    /// </exception>
    public static string ConstruirPeticion(
        string nifEmisor, string nombreEmisor,
        int ejercicio, int mes,
        ClavePaginacionAeat? desde = null,
        bool pedirSistemaInformatico = false)
    {
        // Null and blanks count as missing; the NIF is upper-cased so " b12345678 " and
        // "B12345678" build the same header.
        var nif = (nifEmisor ?? "").Trim().ToUpperInvariant();
        var nombre = (nombreEmisor ?? "").Trim();
        if (nif.Length == 0)
        {
            throw new ArgumentException("Falta el NIF de la empresa que factura.", nameof(nifEmisor));
        }

        // The name is checked after trimming, so a name made only of spaces is rejected like an
        // empty one.
        if (nombre.Length == 0)
        {
            throw new ArgumentException("Falta el nombre fiscal de la empresa: la AEAT valida el NIF junto con el nombre.", nameof(nombreEmisor));
        }

        // The upper bound 2100 only catches typos; any year from 2024 to 2100 inclusive passes.
        if (ejercicio < 2024 || ejercicio > 2100)
        {
            throw new ArgumentOutOfRangeException(nameof(ejercicio), ejercicio, "El ejercicio no es razonable (VERI*FACTU empieza en 2024).");
        }

        if (mes < 1 || mes > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(mes), mes, "El mes tiene que ir del 1 al 12.");
        }

        // El nombre se limita a 120 caracteres para no mandarlo más largo y que se rechace.
        if (nombre.Length > 120)
        {
            // Cut to the first 120 characters after trimming, so a 130-character name is sent as
            // its first 120 characters, with no error raised.
            nombre = nombre[..120];
        }

        // En la consulta el periodo va en «PeriodoImputacion».
        var filtro = new XElement(Consulta + "FiltroConsulta",
            new XElement(Consulta + "PeriodoImputacion",
                new XElement(Suministro + "Ejercicio", ejercicio.ToString(CultureInfo.InvariantCulture)),
                new XElement(Suministro + "Periodo", mes.ToString("00", CultureInfo.InvariantCulture))));

        // Van los TRES campos de la clave: es el registro por el que hay que seguir, no una página.
        if (desde is not null && desde.Vale)
        {
            // Added only when the key is complete (Vale); a partial key is dropped and the query
            // starts again from the first record of the month.
            filtro.Add(new XElement(Consulta + "ClavePaginacion",
                new XElement(Suministro + "IDEmisorFactura", desde.IdEmisorFactura),
                new XElement(Suministro + "NumSerieFactura", desde.NumSerieFactura),
                new XElement(Suministro + "FechaExpedicionFactura", desde.FechaExpedicionFactura)));
        }

        // The prefixes "con" and "sum" are declared on the root so every child element reuses them
        // instead of repeating the namespace URI.
        var sobre = new XElement(Consulta + "ConsultaFactuSistemaFacturacion",
            new XAttribute(XNamespace.Xmlns + "con", Consulta.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "sum", Suministro.NamespaceName),
            new XElement(Consulta + "Cabecera",
                new XElement(Suministro + "IDVersion", IdVersion),
                new XElement(Suministro + "ObligadoEmision",
                    new XElement(Suministro + "NombreRazon", nombre),
                    new XElement(Suministro + "NIF", nif))),
            filtro);

        // Left out entirely when false, rather than sent with a value other than "S".
        if (pedirSistemaInformatico)
        {
            sobre.Add(new XElement(Consulta + "DatosAdicionalesRespuesta",
                new XElement(Consulta + "MostrarSistemaInformatico", "S")));
        }

        // Sent without indentation, as a single line with no XML declaration.
        return sobre.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Lee la respuesta de la consulta.
    /// </summary>
    /// <param name="xml">La respuesta tal cual llegó de la AEAT.</param>
    /// <returns>Los registros que devuelve. Puede ser una lista vacía y eso no es un error.</returns>
    /// <exception cref="InvalidOperationException">
    /// La respuesta no es XML o no es una respuesta de una consulta, y no debe tratarse como una consulta ya
    /// contestada.
    /// </exception>
    public static RespuestaConsultaVerifactu LeerRespuesta(string xml)
    {
        // An empty reply is treated as a failure, not as an empty list, so the caller never takes
        // it for a month with no records.
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new InvalidOperationException("La AEAT no ha devuelto ninguna respuesta a la consulta.");
        }

        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("La respuesta de la consulta no es XML válido: " + ex.Message, ex);
        }

        var raiz = doc.Root ?? throw new InvalidOperationException("La respuesta de la consulta viene vacía.");
        // Only the local name is compared, so the root is accepted whatever namespace or prefix it
        // carries.
        if (!string.Equals(raiz.Name.LocalName, "RespuestaConsultaFactuSistemaFacturacion", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("La respuesta de la AEAT no es la de una consulta (raíz \"" + raiz.Name.LocalName + "\").");
        }

        // Missing elements never throw: Hijo and Texto carry null through as "", Entero gives 0
        // and Decimales gives 0m, so a field that is absent looks the same as one that is empty.
        var periodo = Hijo(raiz, "PeriodoImputacion");
        var resultado = new RespuestaConsultaVerifactu
        {
            Ejercicio = Entero(Texto(Hijo(periodo, "Ejercicio"))),
            Periodo = Texto(Hijo(periodo, "Periodo")),
            ResultadoConsulta = Texto(Hijo(raiz, "ResultadoConsulta")),
            HayMasPaginas = EsSi(Texto(Hijo(raiz, "IndicadorPaginacion"))),
            ClaveSiguientePagina = LeerClave(Hijo(raiz, "ClavePaginacion")),
        };

        // Records whose element has any other local name are skipped silently.
        foreach (var rn in Hijos(raiz, "RegistroRespuestaConsultaFactuSistemaFacturacion"))
        {
            var id = Hijo(rn, "IDFactura");
            var datos = Hijo(rn, "DatosRegistroFacturacion");
            var presentacion = Hijo(rn, "DatosPresentacion");
            var estado = Hijo(rn, "EstadoRegistro");
            // When the record is the first in the chain there is no RegistroAnterior, and the
            // three "Anterior" fields come out as "".
            var enc = Hijo(datos, "Encadenamiento");
            var ant = Hijo(enc, "RegistroAnterior");
            // SistemaInformatico only comes back when it was asked for with
            // pedirSistemaInformatico; otherwise the producer fields stay "".
            var sif = Hijo(datos, "SistemaInformatico");

            resultado.Registros.Add(new RegistroEnAeat
            {
                IdEmisorFactura = Texto(Hijo(id, "IDEmisorFactura")),
                NumSerieFactura = Texto(Hijo(id, "NumSerieFactura")),
                FechaExpedicion = Texto(Hijo(id, "FechaExpedicionFactura")),
                TipoFactura = Texto(Hijo(datos, "TipoFactura")),
                CuotaTotal = Decimales(Texto(Hijo(datos, "CuotaTotal"))),
                ImporteTotal = Decimales(Texto(Hijo(datos, "ImporteTotal"))),
                FechaHoraGeneracion = Texto(Hijo(datos, "FechaHoraHusoGenRegistro")),
                Huella = Texto(Hijo(datos, "Huella")),
                // La cadena se enlaza hacia atrás: de cada registro solo se ve con quién está atado, no el siguiente.
                HuellaAnterior = Texto(Hijo(ant, "Huella")),
                NumSerieAnterior = Texto(Hijo(ant, "NumSerieFactura")),
                FechaAnterior = Texto(Hijo(ant, "FechaExpedicionFactura")),
                Estado = Texto(Hijo(estado, "EstadoRegistro")),
                CodigoError = Texto(Hijo(estado, "CodigoErrorRegistro")),
                DescripcionError = Texto(Hijo(estado, "DescripcionErrorRegistro")),
                TimestampPresentacion = Texto(Hijo(presentacion, "TimestampPresentacion")),
                IdPeticion = Texto(Hijo(presentacion, "IdPeticion")),
                NombreProductor = Texto(Hijo(sif, "NombreRazon")),
                NifProductor = Texto(Hijo(sif, "NIF")),
                NombreSistemaInformatico = Texto(Hijo(sif, "NombreSistemaInformatico")),
                IdSistemaInformatico = Texto(Hijo(sif, "IdSistemaInformatico")),
                VersionSif = Texto(Hijo(sif, "Version")),
                NumeroInstalacion = Texto(Hijo(sif, "NumeroInstalacion")),
            });
        }

        return resultado;
    }

    /// <summary>
    /// Lee la clave de la página siguiente. Si no viene o no vale, no quedan registros por mirar.
    /// </summary>
    private static ClavePaginacionAeat? LeerClave(XElement? nodo)
    {
        if (nodo is null)
        {
            return null;
        }

        var clave = new ClavePaginacionAeat
        {
            IdEmisorFactura = Texto(Hijo(nodo, "IDEmisorFactura")),
            NumSerieFactura = Texto(Hijo(nodo, "NumSerieFactura")),
            FechaExpedicionFactura = Texto(Hijo(nodo, "FechaExpedicionFactura")),
        };

        // An incomplete key is returned as null, so a reply that says there are more pages but
        // carries a bad key still has no next page.
        return clave.Vale ? clave : null;
    }

    /// <summary>
    /// El primer hijo de un nombre dado, comparando solo el nombre local y sin mirar el espacio de nombres.
    /// </summary>
    private static XElement? Hijo(XElement? padre, string nombreLocal)
    {
        // The first match wins; a repeated element after it is ignored.
        return padre?.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, nombreLocal, StringComparison.Ordinal));
    }

    private static IEnumerable<XElement> Hijos(XElement padre, string nombreLocal)
    {
        return padre.Elements().Where(e => string.Equals(e.Name.LocalName, nombreLocal, StringComparison.Ordinal));
    }

    private static string Texto(XElement? nodo)
    {
        return (nodo?.Value ?? "").Trim();
    }

    private static bool EsSi(string valor)
    {
        return string.Equals(valor, "S", StringComparison.OrdinalIgnoreCase);
    }

    private static int Entero(string valor)
    {
        // Anything that does not parse, including "", gives 0 rather than an error.
        return int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    private static decimal Decimales(string valor)
    {
        // Con punto (InvariantCulture).
        return decimal.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0m;
    }
}
