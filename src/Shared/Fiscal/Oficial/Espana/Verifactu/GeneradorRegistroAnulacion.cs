using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>
    /// Genera el RegistroFacturacionAnulacion (ANULACION) que se le manda a la AEAT cuando se
    /// anula una factura.
    ///
    /// Una anulación es OTRO registro de facturación de la misma cadena: lleva su Huella y su
    /// Encadenamiento igual que un alta. Por eso estos registros se generan UNO DETRÁS DE OTRO,
    /// cada uno con el registro anterior de ese momento, nunca con una referencia guardada de antes.
    /// </summary>
    public static class GeneradorRegistroAnulacion
    {
        /// <summary>El tipo de operación de una anulación, exactamente como lo pide la AEAT.</summary>
        public const string TipoRegistroAnulacion = "Anulacion";

        /// <summary>Y el de un alta.</summary>
        public const string TipoRegistroAlta = "Alta";

        /// <summary>
        /// Construye la anulación.
        ///
        /// <paramref name="sif"/> es el MISMO Sistema Informático que firmó el alta. Lo coge el
        /// llamador de donde ya lo tenía (no lo vuelve a montar).
        /// </summary>
        public static RegistroFacturacionAnulacionType Generar(
            string nifEmisor,
            string numSerieFactura,
            string fechaExpedicion,
            DatosSistemaInformatico sif,
            RegistroAnterior? anterior,
            DateTimeOffset momento,
            bool altaRegistradaEnAeat,
            bool anulacionAnteriorRechazada = false)
        {
            // The previous record is passed in by the caller, so records must be generated one at
            // a time against the current chain tail; two anulaciones built from the same anterior
            // would carry the same Encadenamiento and fork the chain.
            if (sif == null) throw new ArgumentNullException(nameof(sif));

            // Null and surrounding spaces are normalised before validation, so a value of only
            // spaces is rejected like a missing one.
            string nif = (nifEmisor ?? "").Trim();
            string serie = (numSerieFactura ?? "").Trim();
            string fecha = (fechaExpedicion ?? "").Trim();
            // Estos tres no pueden faltar: identifican la factura anulada en la AEAT.
            if (nif.Length == 0) throw new ArgumentException("La anulación necesita el NIF del emisor de la factura anulada.", nameof(nifEmisor));
            if (serie.Length == 0) throw new ArgumentException("La anulación necesita el número de la factura que se anula.", nameof(numSerieFactura));
            if (fecha.Length == 0) throw new ArgumentException("La anulación necesita la fecha de expedición de la factura que se anula.", nameof(fechaExpedicion));

            // The same formatted timestamp goes into FechaHoraHusoGenRegistro and into the Huella,
            // so it is computed once; formatting it twice could give two different strings.
            string huro = VerifactuHuella.FormatearFechaHoraHuso(momento);
            // A previous record with a blank Huella counts as none: the record is marked
            // PrimerRegistro and hashed with an empty previous fingerprint.
            bool hayAnterior = anterior != null && !string.IsNullOrWhiteSpace(anterior.Huella);
            string huellaAnterior = hayAnterior ? anterior!.Huella : "";

            var anulacion = new RegistroFacturacionAnulacionType
            {
                IDVersion = "1.0",
                IDFactura = new IDFacturaExpedidaBajaType
                {
                    IDEmisorFacturaAnulada = nif,
                    NumSerieFacturaAnulada = serie,
                    FechaExpedicionFacturaAnulada = fecha
                },
                // Si el alta no está registrada en la AEAT, la anulación lleva SinRegistroPrevio = "S".
                SinRegistroPrevio = altaRegistradaEnAeat ? null : "S",

                // Si una anulación anterior de esta factura fue rechazada, ésta lleva RechazoPrevio = "S".
                RechazoPrevio = anulacionAnteriorRechazada ? "S" : null,
                FechaHoraHusoGenRegistro = huro,
                TipoHuella = "01", // SHA-256
                SistemaInformatico = new SistemaInformaticoType
                {
                    NombreRazon = Recortar(sif.NombreRazonProductor, 120),
                    NIF = sif.NifProductor,
                    NombreSistemaInformatico = Recortar(sif.NombreSistemaInformatico, 30),
                    IdSistemaInformatico = Recortar(sif.IdSistemaInformatico, 2),
                    Version = Recortar(sif.Version, 50),
                    NumeroInstalacion = Recortar(sif.NumeroInstalacion, 100),
                    TipoUsoPosibleSoloVerifactu = "S",
                    TipoUsoPosibleMultiOT = sif.TipoUsoPosibleMultiOT,
                    IndicadorMultiplesOT = sif.IndicadorMultiplesOT
                }
            };

            anulacion.Encadenamiento = new EncadenamientoType();
            if (!hayAnterior)
                anulacion.Encadenamiento.PrimerRegistro = "S";
            else
                anulacion.Encadenamiento.RegistroAnterior = new EncadenamientoFacturaAnteriorType
                {
                    IDEmisorFactura = anterior!.IdEmisorFactura,
                    NumSerieFactura = anterior.NumSerieFactura,
                    FechaExpedicionFactura = anterior.FechaExpedicionFactura,
                    Huella = anterior.Huella
                };

            // The Huella is computed last, from the same trimmed nif, serie and fecha that were
            // written into IDFactura, so the hashed values and the sent values never differ.
            anulacion.Huella = VerifactuHuella.HuellaAnulacion(nif, serie, fecha, huellaAnterior, huro);
            return anulacion;
        }

        /// <summary>Mete una anulación suelta en un mensaje listo para mandar (la misma cabecera que las facturas).</summary>
        public static RegFactuSistemaFacturacion Mensaje(
            RegistroFacturacionAnulacionType anulacion, string nifObligado, string nombreObligado)
        {
            // The header NIF is only trimmed, never truncated, and it can differ from the NIF of
            // the cancelled invoice.
            return new RegFactuSistemaFacturacion
            {
                Cabecera = new CabeceraType
                {
                    ObligadoEmision = new PersonaFisicaJuridicaESType
                    {
                        NombreRazon = Recortar(nombreObligado, 120),
                        NIF = (nifObligado ?? "").Trim()
                    }
                },
                RegistroFactura = { new RegistroFacturaType { RegistroAnulacion = anulacion } }
            };
        }

        /// <summary>
        /// Trims first and then cuts to max characters, so a 130-character name keeps its first
        /// 120. Null becomes an empty string.
        /// </summary>
        private static string Recortar(string texto, int max)
        {
            string s = (texto ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
