/*
 * Decides which correcting registration can be sent for an invoice, or why none can, using only a
 * summary of what the saved records say about it at the AEAT. Decidir checks the flags of
 * SituacionFacturaEnAeat in a fixed order, and the first one that applies wins. A pending reply
 * blocks everything. Next comes an alta that is already registered, then an anulación without an
 * alta, then a rejection, and then a record set aside. The resulting DecisionOperativaAlta carries
 * either an Operativa or a PorQueNo text. EsSubsanacion and RechazoPrevio are derived from
 * Operativa, and Letra turns RechazoPrevio into the letter that goes in the XML.
 */
namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>Lo que se sabe de una factura en la AEAT según los registros guardados.</summary>
    public sealed class SituacionFacturaEnAeat
    {
        /// <summary>
        /// The flags are independent and several can be true at once. Which one counts is decided
        /// only by the order in which Decidir reads them.
        /// </summary>
        public bool AltaEnAeat { get; init; }
        public bool AnulacionEnAeat { get; init; }
        public bool UltimoIntentoRechazado { get; init; }
        public bool HayAlgoEsperandoRespuesta { get; init; }
        public bool HayAlgoApartado { get; init; }
    }

    /// <summary>Qué alta hay que mandar para corregir una factura, o por qué no se puede.</summary>
    public sealed class DecisionOperativaAlta
    {
        /// <summary>La operación que toca; null si no se puede mandar nada (ver <see cref="PorQueNo"/>).</summary>
        public OperativaAlta? Operativa { get; init; }

        /// <summary>Si hay alguna operación que mandar.</summary>
        public bool SePuede => Operativa != null;

        /// <summary>
        /// Three of the four named operations count as a correction. A plain Alta gives false, and
        /// so does a null Operativa, because a pattern test on null is false.
        /// </summary>
        public bool EsSubsanacion =>
            Operativa is OperativaAlta.AltaDeSubsanacion
                or OperativaAlta.AltaPorRechazo
                or OperativaAlta.AltaPorRechazoDeSubsanacion;

        /// <summary>
        /// AltaPorRechazo maps to NoConstaEnAeat, which Letra writes as "X".
        /// AltaPorRechazoDeSubsanacion maps to SubsanacionRechazada, written as "S". A null or any
        /// other operation gives No, which writes nothing.
        /// </summary>
        public RechazoPrevioVerifactu RechazoPrevio => Operativa switch
        {
            OperativaAlta.AltaPorRechazo => RechazoPrevioVerifactu.NoConstaEnAeat,
            OperativaAlta.AltaPorRechazoDeSubsanacion => RechazoPrevioVerifactu.SubsanacionRechazada,
            _ => RechazoPrevioVerifactu.No
        };

        /// <summary>
        /// Only NoSePuede sets this, so it stays empty whenever SePuede is true. Explicacion works
        /// the other way round: it is filled only when an operation is chosen.
        /// </summary>
        public string PorQueNo { get; init; } = "";

        public string Explicacion { get; init; } = "";
    }

    public static class OperativaAltaVerifactu
    {
        /// <summary>La letra de RechazoPrevio en el XML; null si no se pone.</summary>
        public static string? Letra(RechazoPrevioVerifactu valor)
        {
            // Returning null for No lets the caller leave RechazoPrevio out of the XML altogether.
            return valor switch
            {
                RechazoPrevioVerifactu.SubsanacionRechazada => "S",
                RechazoPrevioVerifactu.NoConstaEnAeat => "X",
                _ => null
            };
        }

        public static string Nombre(OperativaAlta operativa)
        {
            // Any value not listed falls back to the plain "ALTA" label.
            return operativa switch
            {
                OperativaAlta.Alta => "ALTA",
                OperativaAlta.AltaDeSubsanacion => "ALTA DE SUBSANACIÓN",
                OperativaAlta.AltaPorRechazo => "ALTA POR RECHAZO",
                OperativaAlta.AltaPorRechazoDeSubsanacion => "ALTA POR RECHAZO DE SUBSANACIÓN",
                _ => "ALTA"
            };
        }

        /// <summary>
        /// Example: nothing pending, AltaEnAeat true, AnulacionEnAeat false and
        /// UltimoIntentoRechazado true. That case skips the first guard, enters the alta branch,
        /// passes the anulación check and returns AltaPorRechazoDeSubsanacion.
        /// </summary>
        public static DecisionOperativaAlta Decidir(SituacionFacturaEnAeat situacion)
        {
            if (situacion == null) throw new ArgumentNullException(nameof(situacion));

            // This is checked before anything else, because until the reply arrives it is not
            // known which of the later branches applies.
            if (situacion.HayAlgoEsperandoRespuesta)
                return NoSePuede("Hay un registro de esta factura esperando respuesta de la AEAT. Espera a que conteste: hasta entonces no se sabe si va a quedar registrada o no, y de eso depende lo que hay que mandar después.");

            if (situacion.AltaEnAeat)
            {
                // Inside the alta branch, the anulación check comes before the rejection check. An
                // annulled invoice is therefore never corrected, even if its last attempt was
                // rejected.
                if (situacion.AnulacionEnAeat)
                    return NoSePuede("Para la AEAT esta factura está ANULADA: tiene el alta y tiene la anulación. Corregir sus datos ahora sería resucitarla, y eso no lo hace solvaDor a escondidas. Si la factura tiene que volver a existir, se emite otra.");

                if (situacion.UltimoIntentoRechazado)
                    return new DecisionOperativaAlta
                    {
                        Operativa = OperativaAlta.AltaPorRechazoDeSubsanacion,
                        Explicacion = "La AEAT tiene esta factura registrada y rechazó la última subsanación que le mandamos. Se manda otra con los datos de ahora, marcada como ALTA POR RECHAZO DE SUBSANACIÓN (Subsanacion = S y RechazoPrevio = S), que es lo que el anexo de la AEAT dice para este caso."
                    };

                return new DecisionOperativaAlta
                {
                    Operativa = OperativaAlta.AltaDeSubsanacion,
                    Explicacion = "La AEAT tiene esta factura registrada. Se manda un alta nueva con los datos de ahora, marcada como ALTA DE SUBSANACIÓN (Subsanacion = S), y para la AEAT sustituye a la que tiene."
                };
            }

            // Only reached when there is no registered alta. An anulación on its own blocks every
            // alta for this invoice.
            if (situacion.AnulacionEnAeat)
                return NoSePuede("La AEAT no tiene el alta de esta factura, pero SÍ tiene una anulación suya. Con una anulación registrada, un alta de esa misma factura se rechaza siempre (es el ERROR 2 del anexo de la AEAT: no se admite un alta si ya hay algún registro de esa factura). Si la operación tiene que quedar registrada, se emite una factura nueva.");

            if (situacion.UltimoIntentoRechazado)
                return new DecisionOperativaAlta
                {
                    Operativa = OperativaAlta.AltaPorRechazo,
                    Explicacion = "La AEAT RECHAZÓ el registro de esta factura, así que no lo tiene en sus libros. Se genera otro con los datos tal como están AHORA, marcado como ALTA POR RECHAZO (Subsanacion = S y RechazoPrevio = X), que es la operación que el anexo de la AEAT prevé exactamente para esto. No vale «Reintentar los rechazados»: eso vuelve a mandar el XML guardado, con el error dentro."
                };

            // A set-aside record is only considered when nothing is registered and the last
            // attempt was not rejected.
            if (situacion.HayAlgoApartado)
                return NoSePuede("El registro de esta factura está apartado a propósito («No enviable» o «Anulado»): no ha llegado a la AEAT y, tal como está, no va a llegar. Aquí no hay nada que corregir todavía. Si esa factura tiene que registrarse, hay que sacarla de apartados y enviarla.");

            // This is the fallback when every flag is false.
            return NoSePuede("La AEAT no tiene nada de esta factura y tampoco ha rechazado nada: no hay nada que corregir. Lo que toca es enviarla con «Enviar a la AEAT».");
        }

        private static DecisionOperativaAlta NoSePuede(string motivo)
        {
            // Operativa stays null, so SePuede is false and RechazoPrevio gives No.
            return new DecisionOperativaAlta { PorQueNo = motivo };
        }
    }
}
