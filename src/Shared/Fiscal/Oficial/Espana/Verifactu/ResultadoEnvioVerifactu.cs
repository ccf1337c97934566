/*
 * Turns the AEAT's reply to a send into a ResultadoEnvioVerifactu holding one LineaEnvioVerifactu
 * per response line. It also holds the state texts saved in the book and the predicates that
 * classify them, which DetectorHuecoCadena calls too. Interpretar maps each line through
 * EstadoDeLinea, where a duplicate block in the reply overrides the line's own state. It also
 * parses the overall send state, the CSV and the requested wait. DuplicadoSegunSuHistoria can
 * later turn an accepted duplicate into a rejection, depending on whether that record had ever
 * been tried before. The counters and Resumen build the text shown to the user, and
 * EsperaSiguienteIntento spaces out retries.
 */
using System.Globalization;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>Lo que la AEAT contestó sobre un registro concreto de un envío.</summary>
    public sealed class LineaEnvioVerifactu
    {
        /// <summary>
        /// Copied from IDFactura in the reply; empty when the reply omits it.
        /// </summary>
        public string NumSerieFactura { get; init; } = "";
        public string FechaExpedicion { get; init; } = "";
        /// <summary>
        /// Stored trimmed, and EsAnulacion reads it only by its prefix.
        /// </summary>
        public string TipoOperacion { get; init; } = "";
        public bool EsSubsanacion { get; init; }
        /// <summary>
        /// An unrecognised reply state stays Desconocido, which TextoEstado saves as Pendiente.
        /// </summary>
        public EstadoRegistroAeat Estado { get; init; } = EstadoRegistroAeat.Desconocido;
        public string Codigo { get; init; } = "";
        public string Descripcion { get; init; } = "";

        /// <summary>La AEAT ya tenía un registro con este número y fecha.</summary>
        public bool EsDuplicado { get; init; }

        /// <summary>El estado tal como se guarda en el libro.</summary>
        public string EstadoGuardado => ResultadoEnvioVerifactu.TextoEstado(Estado);

        /// <summary>
        /// The anulación label takes precedence over the subsanación one, so a line that is both
        /// shows only "(anulación)".
        /// </summary>
        public string Resumen()
        {
            string texto = ResultadoEnvioVerifactu.EsAnulacion(TipoOperacion)
                ? NumSerieFactura + " (anulación): " + EstadoGuardado
                : EsSubsanacion
                    ? NumSerieFactura + " (subsanación): " + EstadoGuardado
                    : NumSerieFactura + ": " + EstadoGuardado;

            if (EsDuplicado)
                texto += " (ya lo tenía la AEAT)";

            // The space between code and description is added only when both are present. Example:
            // number "A1", Rechazado, no code and description "x" gives "A1: Rechazado — x".
            if (Codigo.Length > 0 || Descripcion.Length > 0)
                texto = texto + " — " + Codigo + (Codigo.Length > 0 && Descripcion.Length > 0 ? " " : "") + Descripcion;

            return texto;
        }
    }

    /// <summary>La respuesta de la AEAT a un envío, ya interpretada.</summary>
    public sealed class ResultadoEnvioVerifactu
    {
        /// <summary>
        /// These are the texts saved in the book. EstaApartado and SePuedeEnviar trim before
        /// comparing, but EstaRegistrado compares the text exactly as given. All three ignore case.
        /// </summary>
        public const string EstadoPendiente = "Pendiente";
        public const string EstadoAceptado = "Aceptado";
        public const string EstadoAceptadoConErrores = "Aceptado con errores";
        public const string EstadoRechazado = "Rechazado";
        public const string EstadoErrorEnvio = "Error de envío";
        public const string EstadoNoEnviable = "No enviable";
        public const string EstadoDemostracion = "Demostración";
        public const string EstadoAnulado = "Anulado";

        /// <summary>
        /// DuplicadoSegunSuHistoria uses this as the description when it rejects a duplicate.
        /// </summary>
        public const string TextoDuplicadoDeOtro = "La AEAT ya tenía OTRO registro con este número y fecha, y este salía por primera vez: no es el mismo. Suele ser una copia restaurada que ha vuelto a usar números. No está declarado: revísalo.";

        public EstadoEnvioAeat Estado { get; init; } = EstadoEnvioAeat.Desconocido;

        /// <summary>
        /// Stored trimmed; Resumen shows it only when it is not empty.
        /// </summary>
        public string Csv { get; init; } = "";

        /// <summary>Los segundos que pide la AEAT antes del siguiente envío (0 si no dice nada).</summary>
        public int TiempoEsperaSegundos { get; init; }

        /// <summary>
        /// Defaults to an empty list, so all three counters give 0 before anything is set.
        /// </summary>
        public IReadOnlyList<LineaEnvioVerifactu> Lineas { get; init; } = Array.Empty<LineaEnvioVerifactu>();

        /// <summary>
        /// Lines left as Desconocido fall into none of the three counters.
        /// </summary>
        public int Aceptados => Lineas.Count(l => l.Estado == EstadoRegistroAeat.Aceptado);

        public int AceptadosConErrores => Lineas.Count(l => l.Estado == EstadoRegistroAeat.AceptadoConErrores);

        public int Rechazados => Lineas.Count(l => l.Estado == EstadoRegistroAeat.Rechazado);

        /// <summary>
        /// Desconocido and any unlisted state become Pendiente, which SePuedeEnviar accepts. A line
        /// whose state was not understood therefore remains sendable.
        /// </summary>
        public static string TextoEstado(EstadoRegistroAeat estado)
        {
            return estado switch
            {
                EstadoRegistroAeat.Aceptado => EstadoAceptado,
                EstadoRegistroAeat.AceptadoConErrores => EstadoAceptadoConErrores,
                EstadoRegistroAeat.Rechazado => EstadoRechazado,
                _ => EstadoPendiente
            };
        }

        /// <summary>
        /// A null text gives false, because string.Equals accepts null.
        /// </summary>
        public static bool EstaRegistrado(string estadoGuardado)
        {
            return string.Equals(estadoGuardado, EstadoAceptado, StringComparison.OrdinalIgnoreCase)
                || string.Equals(estadoGuardado, EstadoAceptadoConErrores, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Apartado a propósito: no enviable, anulado o de demostración.</summary>
        public static bool EstaApartado(string estadoGuardado)
        {
            // Blank, pending or failed states are not treated as set aside here; SePuedeEnviar
            // covers those.
            string e = (estadoGuardado ?? "").Trim();
            return string.Equals(e, EstadoNoEnviable, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e, EstadoAnulado, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e, EstadoDemostracion, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EsAnulacion(string tipoOperacion)
        {
            // Matches the prefix "Anula" ignoring case, which covers the "Anulacion" type written
            // by GeneradorRegistroAnulacion.
            return (tipoOperacion ?? "").Trim().StartsWith("Anula", StringComparison.OrdinalIgnoreCase);
        }

        public static bool EsSubsanacionGuardada(string tipoRegistro)
        {
            // Matches the prefix "Subsan" ignoring case.
            return (tipoRegistro ?? "").Trim().StartsWith("Subsan", StringComparison.OrdinalIgnoreCase);
        }

        public static bool SePuedeEnviar(string estadoGuardado)
        {
            // Rechazado is not included here. DetectorHuecoCadena tests for it separately when it
            // looks for the stuck record.
            return estadoGuardado == null
                || estadoGuardado.Trim().Length == 0
                || string.Equals(estadoGuardado.Trim(), EstadoPendiente, StringComparison.OrdinalIgnoreCase)
                || string.Equals(estadoGuardado.Trim(), EstadoErrorEnvio, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>1, 5, 15 y luego 60 minutos entre intentos.</summary>
        public static TimeSpan EsperaSiguienteIntento(int intentosYaHechos)
        {
            int[] minutos = { 1, 5, 15, 60 };
            // Example: 0 or 1 attempts give index 0, which is 1 minute. 2 gives 5 minutes and 3
            // gives 15. 4 and above give 60, because any index past the end uses the last entry.
            // Negative counts are clamped to 0.
            int i = Math.Max(0, intentosYaHechos - 1);
            return TimeSpan.FromMinutes(i < minutos.Length ? minutos[i] : minutos[minutos.Length - 1]);
        }

        public static ResultadoEnvioVerifactu Interpretar(RespuestaRegFactuSistemaFacturacion respuesta)
        {
            if (respuesta == null) throw new ArgumentNullException(nameof(respuesta));

            var lineas = new List<LineaEnvioVerifactu>();
            foreach (RespuestaExpedidaType linea in respuesta.RespuestaLinea)
            {
                // EstadoDeLinea decides the state, whether the line is a duplicate, and which code
                // and description to keep.
                var (estado, esDuplicado, codigo, descripcion) = EstadoDeLinea(linea);
                lineas.Add(new LineaEnvioVerifactu
                {
                    NumSerieFactura = linea.IDFactura?.NumSerieFactura ?? "",
                    FechaExpedicion = linea.IDFactura?.FechaExpedicionFactura ?? "",
                    TipoOperacion = (linea.Operacion?.TipoOperacion ?? "").Trim(),
                    EsSubsanacion = string.Equals((linea.Operacion?.Subsanacion ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase),
                    Estado = estado,
                    Codigo = codigo,
                    Descripcion = descripcion,
                    EsDuplicado = esDuplicado
                });
            }

            // Unknown overall states become Desconocido, and any wait that is not a valid positive
            // integer becomes 0.
            return new ResultadoEnvioVerifactu
            {
                Estado = EstadoDeEnvio(respuesta.EstadoEnvio),
                Csv = (respuesta.CSV ?? "").Trim(),
                TiempoEsperaSegundos = Entero(respuesta.TiempoEsperaEnvio),
                Lineas = lineas
            };
        }

        /// <summary>
        /// Un duplicado que la AEAT da por registrado, de un registro que nunca se había intentado
        /// enviar, no es éste: es otro con el mismo número. Se trata como rechazado.
        /// </summary>
        public static LineaEnvioVerifactu DuplicadoSegunSuHistoria(LineaEnvioVerifactu linea, bool yaSeHabiaIntentadoEnviar)
        {
            if (linea == null) throw new ArgumentNullException(nameof(linea));

            // Lines that are not duplicates, and records that had already been tried before, pass
            // through unchanged.
            if (!linea.EsDuplicado || yaSeHabiaIntentadoEnviar)
                return linea;

            // A duplicate that is already rejected or unknown also passes through unchanged.
            if (linea.Estado != EstadoRegistroAeat.Aceptado && linea.Estado != EstadoRegistroAeat.AceptadoConErrores)
                return linea;

            // Builds a new line because the properties are init-only. It keeps the identity fields
            // and EsDuplicado, and replaces the state, code and description.
            return new LineaEnvioVerifactu
            {
                NumSerieFactura = linea.NumSerieFactura,
                FechaExpedicion = linea.FechaExpedicion,
                TipoOperacion = linea.TipoOperacion,
                EsSubsanacion = linea.EsSubsanacion,
                Estado = EstadoRegistroAeat.Rechazado,
                Codigo = "3000",
                Descripcion = TextoDuplicadoDeOtro,
                EsDuplicado = true
            };
        }

        private static (EstadoRegistroAeat Estado, bool EsDuplicado, string Codigo, string Descripcion) EstadoDeLinea(RespuestaExpedidaType linea)
        {
            string codigo = (linea.CodigoErrorRegistro ?? "").Trim();
            string descripcion = (linea.DescripcionErrorRegistro ?? "").Trim();
            string estado = (linea.EstadoRegistro ?? "").Trim();

            // When the reply carries a duplicate block, its state decides the result and the
            // line's own EstadoRegistro is ignored.
            RegistroDuplicadoType duplicado = linea.RegistroDuplicado;
            if (duplicado != null)
            {
                string estadoDuplicado = (duplicado.EstadoRegistroDuplicado ?? "").Trim();
                string codigoDuplicado = (duplicado.CodigoErrorRegistro ?? "").Trim();
                string descripcionDuplicado = (duplicado.DescripcionErrorRegistro ?? "").Trim();

                // The duplicate states are compared in their own spellings, "Correcta" and
                // "AceptadaConErrores". These differ from the line states "Correcto" and
                // "AceptadoConErrores".
                if (string.Equals(estadoDuplicado, "Correcta", StringComparison.OrdinalIgnoreCase))
                    return (EstadoRegistroAeat.Aceptado, true, codigoDuplicado, descripcionDuplicado);
                if (string.Equals(estadoDuplicado, "AceptadaConErrores", StringComparison.OrdinalIgnoreCase))
                    return (EstadoRegistroAeat.AceptadoConErrores, true, codigoDuplicado, descripcionDuplicado);
                // Any other duplicate state counts as rejected. If the duplicate block has no code
                // or description, the line's own ones are used instead.
                return (EstadoRegistroAeat.Rechazado, true,
                    codigoDuplicado.Length > 0 ? codigoDuplicado : codigo,
                    descripcionDuplicado.Length > 0 ? descripcionDuplicado : descripcion);
            }

            // Only reached without a duplicate block; an unrecognised state gives Desconocido.
            EstadoRegistroAeat resultado;
            if (string.Equals(estado, "Correcto", StringComparison.OrdinalIgnoreCase))
                resultado = EstadoRegistroAeat.Aceptado;
            else if (string.Equals(estado, "AceptadoConErrores", StringComparison.OrdinalIgnoreCase))
                resultado = EstadoRegistroAeat.AceptadoConErrores;
            else if (string.Equals(estado, "Incorrecto", StringComparison.OrdinalIgnoreCase))
                resultado = EstadoRegistroAeat.Rechazado;
            else
                resultado = EstadoRegistroAeat.Desconocido;

            return (resultado, false, codigo, descripcion);
        }

        private static EstadoEnvioAeat EstadoDeEnvio(string texto)
        {
            string t = (texto ?? "").Trim();
            if (string.Equals(t, "Correcto", StringComparison.OrdinalIgnoreCase))
                return EstadoEnvioAeat.Correcto;
            if (string.Equals(t, "ParcialmenteCorrecto", StringComparison.OrdinalIgnoreCase))
                return EstadoEnvioAeat.ParcialmenteCorrecto;
            if (string.Equals(t, "Incorrecto", StringComparison.OrdinalIgnoreCase))
                return EstadoEnvioAeat.Incorrecto;
            return EstadoEnvioAeat.Desconocido;
        }

        private static int Entero(string texto)
        {
            // Example: "30" gives 30. An empty string, "abc", "0", "-5" or a value too large for
            // int all give 0.
            if (!int.TryParse((texto ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int valor) || valor <= 0)
                return 0;
            return valor;
        }

        public string Resumen()
        {
            // Any overall state that was not recognised gets the "no reconocida" heading.
            string cabecera = Estado switch
            {
                EstadoEnvioAeat.Correcto => "Envío correcto",
                EstadoEnvioAeat.ParcialmenteCorrecto => "Envío parcialmente correcto",
                EstadoEnvioAeat.Incorrecto => "Envío rechazado",
                _ => "Envío con respuesta no reconocida"
            };

            var partes = new List<string> { cabecera };
            // Counters that are zero are left out. Example: Correcto with two accepted lines and
            // CSV "ABC" gives "Envío correcto. 2 aceptada(s). CSV ABC."
            if (Aceptados > 0)
                partes.Add($"{Aceptados} aceptada(s)");
            if (AceptadosConErrores > 0)
                partes.Add($"{AceptadosConErrores} aceptada(s) con errores");
            if (Rechazados > 0)
                partes.Add($"{Rechazados} rechazada(s)");
            if (Csv.Length > 0)
                partes.Add("CSV " + Csv);

            // Joining with ". " and adding a final "." still ends a heading-only summary with a
            // full stop.
            return string.Join(". ", partes) + ".";
        }
    }
}
