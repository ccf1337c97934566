/*
 * Turns the Welbevio server's HTTP status and JSON body into result objects. Leer handles a reply.
 * Non-200 codes go to DeUnError, and a body that fails to parse or lacks a string "respuesta"
 * becomes RespuestaIlegible. Otherwise the reply text and confidence are read, along with the SQL,
 * timing and table of the first query. LeerSalud reads the health check into SaludWelbevio or
 * returns null. LaCelda converts each JSON cell into a decimal, bool, DateTime, string or null for
 * the display rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolvaDor.Shared.Welbevio
{
    /// <summary>
    /// Rows are not checked against the header, so a row may hold more or fewer cells than there
    /// are titles.
    /// </summary>
    public sealed class TablaWelbevio
    {
        /// <summary>Los titulos de las columnas, en su orden.</summary>
        public IReadOnlyList<string> Cabecera { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Las filas, cada una con sus celdas en el orden de la cabecera.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<object?>> Filas { get; init; } =
            Array.Empty<IReadOnlyList<object?>>();
    }

    /// <summary>
    /// Built either from a reply by Leer or from a failure; on failures only Que and Detalle are
    /// set, and the other properties keep their defaults.
    /// </summary>
    public sealed class ResultadoWelbevio
    {
        public QuePasoConWelbevio Que { get; init; }

        public string Texto { get; init; } = "";

        public ConfianzaWelbevio Confianza { get; init; }

        /// <summary>La consulta que ha hecho, solo por si alguien la quiere mirar.</summary>
        public string Sql { get; init; } = "";

        /// <summary>La tabla, ya leida, en el orden en el que la ha puesto.</summary>
        public TablaWelbevio? Tabla { get; init; }

        /// <summary>Cuanto ha tardado la consulta.</summary>
        public long MsDeLaConsulta { get; init; }

        /// <summary>Que modelo lo ha contestado y cuanto le ha llevado todo.</summary>
        public string Modelo { get; init; } = "";
        /// <summary>
        /// Total time reported by the server at the top level, separate from MsDeLaConsulta for the
        /// first query; 0 when absent or not a whole number.
        /// </summary>
        public long Ms { get; init; }

        public bool HaContestado => Que == QuePasoConWelbevio.Contesto;

        /// <summary>
        /// Error text for failures: the server's "error" field, a raw non-JSON body, the parser's
        /// message or "HTTP nnn".
        /// </summary>
        public string Detalle { get; init; } = "";
    }

    public sealed class SaludWelbevio
    {
        /// <summary>
        /// True only when the health JSON holds "vivo" as the literal true; a string "true" leaves
        /// it false.
        /// </summary>
        public bool Vivo { get; init; }
        public string Version { get; init; } = "";
        public string Modelo { get; init; } = "";

        /// <summary>Las empresas que conoce.</summary>
        public IReadOnlyList<string> Empresas { get; init; } = Array.Empty<string>();
    }

    public static class WelbevioRespuesta
    {
        public static ResultadoWelbevio Leer(int codigoHttp, string? cuerpo)
        {
            if (codigoHttp != 200) return DeUnError(codigoHttp, cuerpo);

            JsonDocument documento;
            // A null body is parsed as empty text, which fails and is reported as
            // RespuestaIlegible with the parser's message.
            try { documento = JsonDocument.Parse(cuerpo ?? ""); }
            catch (JsonException problema)
            {
                return new ResultadoWelbevio
                {
                    Que = QuePasoConWelbevio.RespuestaIlegible,
                    Detalle = problema.Message,
                };
            }

            // JsonElement values are valid only while the document lives, so the helpers turn them
            // into strings, numbers and cell objects before this block ends.
            using (documento)
            {
                JsonElement raiz = documento.RootElement;

                // The root must be an object whose "respuesta" is a string; a null or numeric
                // "respuesta" is treated as unreadable.
                if (raiz.ValueKind != JsonValueKind.Object
                    || !raiz.TryGetProperty("respuesta", out JsonElement respuesta)
                    || respuesta.ValueKind != JsonValueKind.String)
                {
                    return new ResultadoWelbevio
                    {
                        Que = QuePasoConWelbevio.RespuestaIlegible,
                        Detalle = "falta «respuesta»",
                    };
                }

                TablaWelbevio? tabla = null;
                string sql = "";
                long msDeLaConsulta = 0;

                // Only the first entry of "consultas" is read; with no array, or an empty one, the
                // result has no table, empty SQL and 0 ms.
                if (raiz.TryGetProperty("consultas", out JsonElement consultas)
                    && consultas.ValueKind == JsonValueKind.Array
                    && consultas.GetArrayLength() > 0)
                {
                    JsonElement primera = consultas[0];
                    sql = Texto(primera, "sql");
                    msDeLaConsulta = Entero(primera, "ms");
                    tabla = LaTabla(primera);
                }

                // A missing "confianza" gives Desconocida, a missing "modelo" gives an empty
                // string and a missing "ms" gives 0.
                return new ResultadoWelbevio
                {
                    Que = QuePasoConWelbevio.Contesto,
                    Texto = respuesta.GetString() ?? "",
                    Confianza = LaConfianza(Texto(raiz, "confianza")),
                    Tabla = tabla,
                    Sql = sql,
                    MsDeLaConsulta = msDeLaConsulta,
                    Modelo = Texto(raiz, "modelo"),
                    Ms = Entero(raiz, "ms"),
                };
            }
        }

        /// <summary>
        /// Cuando el servidor no contesta
        /// </summary>
        public static ResultadoWelbevio NoResponde(string detalle)
            => new ResultadoWelbevio { Que = QuePasoConWelbevio.NoResponde, Detalle = detalle ?? "" };

        /// <summary>
        /// Produces a result with no detail; DeUnError also maps HTTP 499 to Cancelada.
        /// </summary>
        public static ResultadoWelbevio Cancelada()
            => new ResultadoWelbevio { Que = QuePasoConWelbevio.Cancelada };

        /// <summary>
        /// Returns null for a non-200 status, unparseable JSON or a root that is not an object;
        /// ComoEsta reports that null as NoResponde.
        /// </summary>
        public static SaludWelbevio? LeerSalud(int codigoHttp, string? cuerpo)
        {
            if (codigoHttp != 200) return null;

            try
            {
                JsonDocument documento = JsonDocument.Parse(cuerpo ?? "");
                using (documento)
                {
                    JsonElement raiz = documento.RootElement;
                    if (raiz.ValueKind != JsonValueKind.Object) return null;

                    var empresas = new List<string>();
                    if (raiz.TryGetProperty("empresas", out JsonElement lista)
                        && lista.ValueKind == JsonValueKind.Array)
                    {
                        // Entries in "empresas" that are not strings are dropped instead of
                        // failing the whole reply.
                        empresas.AddRange(lista.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString() ?? ""));
                    }

                    // A version that is not a string is kept as its raw JSON text, so 2 gives "2";
                    // a missing version gives an empty string.
                    return new SaludWelbevio
                    {
                        Vivo = raiz.TryGetProperty("vivo", out JsonElement estavivo)
                               && estavivo.ValueKind == JsonValueKind.True,

                        Version = raiz.TryGetProperty("version", out JsonElement version)
                            ? (version.ValueKind == JsonValueKind.String
                               ? version.GetString() ?? ""
                               : version.GetRawText())
                            : "",

                        Modelo = Texto(raiz, "modelo"),
                        Empresas = empresas,
                    };
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // ------------------------------------------------------------
        // Las celdas
        // ------------------------------------------------------------

        public static ConfianzaWelbevio LaConfianza(string palabra)
            => (palabra ?? "").Trim().ToLowerInvariant() switch
            {
                "alta" => ConfianzaWelbevio.Alta,
                "media" => ConfianzaWelbevio.Media,
                "no_lo_se" => ConfianzaWelbevio.NoLoSe,
                "fallo" => ConfianzaWelbevio.Fallo,
                _ => ConfianzaWelbevio.Desconocida,
            };

        /// <summary>
        /// Numbers become decimal when they fit. Failing that, a finite double inside the decimal
        /// range is converted, and anything larger, such as 1e30, stays as its raw text.
        /// </summary>
        public static object? LaCelda(JsonElement v)
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return null;

                case JsonValueKind.Number:
                    {
                        if (v.TryGetDecimal(out decimal dec)) return dec;
                        return v.TryGetDouble(out double d)
                               && !double.IsNaN(d) && !double.IsInfinity(d)
                               && Math.Abs(d) < (double)decimal.MaxValue
                            ? (decimal)d
                            : v.GetRawText();
                    }

                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;

                case JsonValueKind.String:
                    {
                        string s = v.GetString() ?? "";

                        // Only strings exactly of the form yyyy-MM-dd that name a real calendar
                        // day become DateTime; an impossible day such as the 30th of February, or
                        // a value with a time part, stays text.
                        if (FormaDeFecha.IsMatch(s)
                            && DateTime.TryParseExact(s, "yyyy-MM-dd",
                                   CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out DateTime fecha))
                        {
                            return fecha;
                        }
                        return s;
                    }

                default:
                    // Un objeto o un array dentro de una celda se escribe en
                    // lugar de perderlo.
                    return v.GetRawText();
            }
        }

        private static readonly Regex FormaDeFecha = new(
            @"^\d{4}-\d{2}-\d{2}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Header titles that are not strings keep their raw JSON text; rows that are not arrays
        /// are skipped, and each cell goes through LaCelda.
        /// </summary>
        private static TablaWelbevio LaTabla(JsonElement consulta)
        {
            var cabecera = new List<string>();
            if (consulta.TryGetProperty("cabecera", out JsonElement cab)
                && cab.ValueKind == JsonValueKind.Array)
            {
                cabecera.AddRange(cab.EnumerateArray()
                    .Select(x => x.ValueKind == JsonValueKind.String
                                 ? x.GetString() ?? ""
                                 : x.GetRawText()));
            }

            var filas = new List<IReadOnlyList<object?>>();
            if (consulta.TryGetProperty("datos", out JsonElement datos)
                && datos.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement fila in datos.EnumerateArray())
                {
                    if (fila.ValueKind != JsonValueKind.Array) continue;
                    filas.Add(fila.EnumerateArray().Select(LaCelda).ToList());
                }
            }

            return new TablaWelbevio { Cabecera = cabecera, Filas = filas };
        }

        // ------------------------------------------------------------
        // Que fallo y con que palabras se dice
        // ------------------------------------------------------------

        private static ResultadoWelbevio DeUnError(int codigo, string? cuerpo)
        {
            // The detail comes from a string "error" in a JSON object body. A non-JSON body is
            // used as it is, trimmed, and a JSON body without that field leaves the detail empty.
            string detalle = "";
            try
            {
                using JsonDocument d = JsonDocument.Parse(cuerpo ?? "");
                if (d.RootElement.ValueKind == JsonValueKind.Object)
                    detalle = Texto(d.RootElement, "error");
            }
            catch (JsonException)
            {
                // Un cuerpo que no es json.
                detalle = (cuerpo ?? "").Trim();
            }

            // Statuses 400, 401, 404 and 499 map to their own outcome; every other status, 500
            // included, becomes ErrorInterno.
            QuePasoConWelbevio que = codigo switch
            {
                400 => QuePasoConWelbevio.PeticionMala,
                401 => QuePasoConWelbevio.ClaveMala,
                404 => QuePasoConWelbevio.EmpresaNoConfigurada,
                499 => QuePasoConWelbevio.Cancelada,
                _ => QuePasoConWelbevio.ErrorInterno,
            };

            // For any other status an empty detail is filled with the code, so 503 gives "HTTP
            // 503"; a bare 500 keeps an empty detail.
            if (que == QuePasoConWelbevio.ErrorInterno && codigo != 500 && detalle.Length == 0)
            {
                detalle = "HTTP " + codigo.ToString(CultureInfo.InvariantCulture);
            }

            return new ResultadoWelbevio { Que = que, Detalle = detalle };
        }

        // ------------------------------------------------------------
        // Utilidades
        // ------------------------------------------------------------

        private static string Texto(JsonElement o, string nombre)
            => o.ValueKind == JsonValueKind.Object
               && o.TryGetProperty(nombre, out JsonElement v)
               && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "";

        /// <summary>
        /// Reads only a number that fits a long; 1.5, a string "7" or a missing field all give 0.
        /// </summary>
        private static long Entero(JsonElement o, string nombre)
            => o.ValueKind == JsonValueKind.Object
               && o.TryGetProperty(nombre, out JsonElement v)
               && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt64(out long n)
                ? n
                : 0;
    }
}
