/*
 * Builds a Verifactu registration record (alta) from a FacturaVerifactu, the installation's system
 * data and the previous record of the chain, and then wraps it in a submission message. Generar
 * formats the issue date, the total tax and the total amount once and reuses those same strings
 * both in the record and in the hash computed at the very end. Optional blocks such as the
 * recipient, rectified or substituted invoices, operation date and macrodato are added only when
 * the invoice data calls for them, and each breakdown line becomes one detail entry. Mensaje takes
 * the finished record, so Generar runs first.
 */
using System.Xml.Serialization;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.Modelos;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// Datos del Sistema Informático de Facturación que van en el registro.
/// </summary>
public sealed class DatosSistemaInformatico
{
    public string NombreRazonProductor { get; init; } = "";
    public string NifProductor { get; init; } = "";
    /// <summary>
    /// Defaults used when the caller sets nothing; Generar cuts this name to 30 characters and the
    /// identifier to 2.
    /// </summary>
    public string NombreSistemaInformatico { get; init; } = "DorneMex";
    public string IdSistemaInformatico { get; init; } = "ME";
    public string Version { get; init; } = "";                      // límite 50
    public string NumeroInstalacion { get; init; } = "";            // límite 100, identifica la instalación

    /// <summary>Si en la instalación hay varios obligados tributarios.</summary>
    public bool VariosObligadosEnLaInstalacion { get; init; }

    /// <summary>
    /// Constant "S" whatever the flag says; only IndicadorMultiplesOT below follows
    /// VariosObligadosEnLaInstalacion.
    /// </summary>
    public string TipoUsoPosibleMultiOT => "S";    // posibilidad, no necesidad presente
    public string IndicadorMultiplesOT => VariosObligadosEnLaInstalacion ? "S" : "N";
}

/// <summary>Registro anterior de la cadena. Null = primer registro (PrimerRegistro="S").</summary>
public sealed class RegistroAnterior
{
    /// <summary>
    /// These values are copied unchanged into the chaining block; FechaExpedicionFactura is already
    /// text and gets no formatting here.
    /// </summary>
    public string IdEmisorFactura { get; init; } = "";
    public string NumSerieFactura { get; init; } = "";
    public string FechaExpedicionFactura { get; init; } = "";
    /// <summary>
    /// A blank or whitespace Huella makes Generar treat the record as the first of the chain, the
    /// same as a null RegistroAnterior.
    /// </summary>
    public string Huella { get; init; } = "";
}

/// <summary>
/// Construye el registro de alta de Verifactu.
/// </summary>
public static class GeneradorRegistroAlta
{
    /// <summary>
    /// Used when descripcionOperacion is null, empty or whitespace; either text is then trimmed and
    /// cut to 500 characters.
    /// </summary>
    public const string DescripcionPorDefecto = "Venta de bienes o prestacion de servicios";
    /// <summary>
    /// "01" serves three roles in Generar: Impuesto of every detail, fallback ClaveRegimen when a
    /// line has none, and TipoHuella.
    /// </summary>
    public const string ImpuestoIva = "01";

    /// <summary>Un alta normal, sin subsanación.</summary>
    public static RegistroFacturacionAltaType Generar(FacturaVerifactu f, DatosSistemaInformatico sif,
        RegistroAnterior? anterior, DateTimeOffset momento, string? descripcionOperacion = null)
        => Generar(f, sif, anterior, momento, descripcionOperacion, esSubsanacion: false,
            rechazoPrevio: RechazoPrevioVerifactu.No);

    /// <summary>Alta con subsanación y rechazo previo opcionales.</summary>
    public static RegistroFacturacionAltaType Generar(FacturaVerifactu f, DatosSistemaInformatico sif,
        RegistroAnterior? anterior, DateTimeOffset momento, string? descripcionOperacion,
        bool esSubsanacion, RechazoPrevioVerifactu rechazoPrevio)
    {
        ArgumentNullException.ThrowIfNull(f);
        ArgumentNullException.ThrowIfNull(sif);
        // Checked before anything is built, so an invalid combination produces no partial record.
        if (rechazoPrevio != RechazoPrevioVerifactu.No && !esSubsanacion)
        {
            // El rechazo previo solo se admite en un alta de subsanación.
            throw new ArgumentException(
                "No se puede informar RechazoPrevio en un alta que no sea subsanación: la AEAT solo lo admite con Subsanacion = \"S\" (validaciones v1.2.2, agrupación IDFactura, punto 2).",
                nameof(rechazoPrevio));
        }

        // CuotaTotal is the IVA sum plus the recargo sum; these strings feed the hash at the end,
        // so the record and hash always use identical text.
        var fechaStr  = VerifactuHuella.FormatearFecha(f.FechaExpedicion);
        var cuotaStr  = VerifactuHuella.FormatearImporte(f.SumaCuotas + f.SumaRecargos);
        var importeStr = VerifactuHuella.FormatearImporte(f.ImporteTotal);
        var fechaHoraHuso = VerifactuHuella.FormatearFechaHoraHuso(momento);

        var alta = new RegistroFacturacionAltaType
        {
            IDVersion = "1.0",
            IDFactura = new IDFacturaExpedidaType
            {
                IDEmisorFactura = f.NifEmisor,
                NumSerieFactura = f.NumSerieFactura,
                FechaExpedicionFactura = fechaStr
            },
            NombreRazonEmisor = Recortar(f.NombreEmisor, 120),
            // «S» solo cuando lo es: el campo opcional no se manda en el alta normal.
            Subsanacion = esSubsanacion ? "S" : null,
            RechazoPrevio = OperativaAltaVerifactu.Letra(rechazoPrevio),
            TipoFactura = f.TipoFactura,
            DescripcionOperacion = Recortar(
                string.IsNullOrWhiteSpace(descripcionOperacion) ? DescripcionPorDefecto : descripcionOperacion,
                500),
            CuotaTotal = cuotaStr,
            ImporteTotal = importeStr,
            FechaHoraHusoGenRegistro = fechaHoraHuso,
            TipoHuella = ImpuestoIva,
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

        // Macrodato: importe de 100 millones de euros o más.
        if (Math.Abs(f.ImporteTotal) >= LimiteMacrodato)
            alta.Macrodato = "S";

        // Las facturas que se registran sin destinatario no llevan el bloque.
        if (!FacturaSimplificada.SeRegistraSinDestinatario(f.TipoFactura, f.NifDestinatario))
        {
            // The recipient block is built only for invoices that need one; the name is trimmed
            // and cut to 120.
            var pers = new PersonaFisicaJuridicaType
            {
                NombreRazon = Recortar(f.NombreDestinatario, 120)
            };
            // Foreign recipients go in IDOtro: a blank country becomes null, otherwise it is
            // trimmed and uppercased (" fr" gives "FR"). With type "02" the ID gets the country
            // prefix via EstructuraNifIva.ConPrefijo; any other type uses the NIF as is, both cut
            // to 20.
            if (f.DestinatarioExtranjero)
            {
                // El país va en dos posiciones; el identificador, con prefijo de país
                // cuando es un NIF IVA (02).
                pers.IDOtro = new IDOtroType
                {
                    CodigoPais = string.IsNullOrWhiteSpace(f.CodigoPaisDestinatario)
                        ? null : f.CodigoPaisDestinatario.Trim().ToUpperInvariant(),
                    IDType = f.TipoIdentificacionExtranjero,
                    ID = Recortar(f.TipoIdentificacionExtranjero == "02"
                        ? EstructuraNifIva.ConPrefijo(f.CodigoPaisDestinatario, f.NifDestinatario)
                        : f.NifDestinatario, 20)
                };
            }
            else
            {
                // Domestic recipients carry the NIF exactly as stored, with no trimming or
                // cutting.
                pers.NIF = f.NifDestinatario;
            }
            alta.Destinatarios = new DestinatariosType();
            alta.Destinatarios.IDDestinatario.Add(pers);
        }

        // Rectificativa por diferencias: TipoRectificativa "I" con el grupo
        // FacturasRectificadas.
        if (f.EsRectificativa)
        {
            // The rectified invoice is assumed to share the issuer's NIF; a null
            // FacturaRectificadaFecha falls back to this invoice's own issue date.
            alta.TipoRectificativa = "I";
            alta.FacturasRectificadas = new FacturasRectificadasType();
            alta.FacturasRectificadas.IDFacturaRectificada.Add(new IDFacturaARType
            {
                IDEmisorFactura = f.NifEmisor,
                NumSerieFactura = Recortar(f.FacturaRectificadaNumero, 60),
                FechaExpedicionFactura = VerifactuHuella.FormatearFecha(
                    f.FacturaRectificadaFecha ?? f.FechaExpedicion)
            });
        }

        // Both conditions must hold: a sustitutiva with an empty FacturasSustituidas list gets no
        // block at all.
        if (f.EsSustitutiva && f.FacturasSustituidas.Count > 0)
        {
            alta.FacturasSustituidas = new FacturasSustituidasType();
            foreach (var s in f.FacturasSustituidas)
            {
                alta.FacturasSustituidas.IDFacturaSustituida.Add(new IDFacturaARType
                {
                    IDEmisorFactura = f.NifEmisor,
                    NumSerieFactura = Recortar(s.NumSerieFactura, 60),
                    FechaExpedicionFactura = VerifactuHuella.FormatearFecha(s.FechaExpedicion)
                });
            }
        }

        // The date is written whenever it has a value; no comparison with the issue date is made
        // here.
        if (f.FechaOperacion is { } d)
        {
            alta.FechaOperacion = VerifactuHuella.FormatearFecha(d);
        }

        // One DetalleDesglose per breakdown line, in the list's order.
        foreach (var l in f.Desglose)
        {
            var ssDetalle = new DetalleType
            {
                Impuesto      = ImpuestoIva,
                ClaveRegimen  = string.IsNullOrWhiteSpace(l.ClaveRegimen) ? ImpuestoIva : l.ClaveRegimen,
                BaseImponibleOimporteNoSujeto = VerifactuHuella.FormatearImporte(l.Base),
            };
            // Exempt lines carry only the exemption cause: no CalificacionOperacion, rate or tax
            // amount.
            if (l.Calificacion == CalificacionIva.Exenta)
            {
                ssDetalle.OperacionExenta = l.CausaExencion;
            }
            else
            {
                // The enum name is sent as text, e.g. S1, S2 or N2; for N2 neither branch below
                // runs, so only qualification, regime and base are sent.
                ssDetalle.CalificacionOperacion = l.Calificacion.ToString();

                if (l.Calificacion == CalificacionIva.S2)
                {
                    // S2 informa TipoImpositivo=0 y CuotaRepercutida=0, sin recargo.
                    ssDetalle.TipoImpositivo  = VerifactuHuella.FormatearImporte(0m);
                    ssDetalle.CuotaRepercutida = VerifactuHuella.FormatearImporte(0m);
                }

                if (l.Calificacion == CalificacionIva.S1)
                {
                    // S1 sends the line's own rate and tax amount, formatted like every other
                    // amount.
                    ssDetalle.TipoImpositivo    = VerifactuHuella.FormatearImporte(l.TipoIva);
                    ssDetalle.CuotaRepercutida  = VerifactuHuella.FormatearImporte(l.Cuota);
                    // Recargo va SIEMPRE con su cuota.
                    if (l.TipoRecargo != 0m || l.CuotaRecargo != 0m)
                    {
                        // If either the surcharge rate or its amount is non-zero, both fields go:
                        // a rate of 5.2 with a zero amount still sends a formatted zero amount.
                        ssDetalle.TipoRecargoEquivalencia  = VerifactuHuella.FormatearImporte(l.TipoRecargo);
                        ssDetalle.CuotaRecargoEquivalencia = VerifactuHuella.FormatearImporte(l.CuotaRecargo);
                    }
                }
            }
            alta.Desglose.DetalleDesglose.Add(ssDetalle);
        }

        // Covers both a missing previous record and one whose hash is blank.
        if (anterior == null || string.IsNullOrWhiteSpace(anterior.Huella))
        {
            // Primer registro de la cadena.
            alta.Encadenamiento = new EncadenamientoType { PrimerRegistro = "S" };
        }
        else
        {
            alta.Encadenamiento = new EncadenamientoType
            {
                RegistroAnterior = new EncadenamientoFacturaAnteriorType
                {
                    IDEmisorFactura = anterior.IdEmisorFactura,
                    NumSerieFactura = anterior.NumSerieFactura,
                    FechaExpedicionFactura = anterior.FechaExpedicionFactura,
                    Huella = anterior.Huella
                }
            };
        }

        // Computed last, from the same formatted strings placed in the record; the previous hash
        // is "" when there is no anterior.
        alta.Huella = VerifactuHuella.HuellaAlta(f.NifEmisor, f.NumSerieFactura,
            fechaStr, f.TipoFactura, cuotaStr, importeStr,
            anterior == null ? "" : anterior.Huella, fechaHoraHuso);

        return alta;
    }

    /// <summary>
    /// Mensaje de remisión con la cabecera del obligado y el registro de alta.
    /// </summary>
    public static RegFactuSistemaFacturacion Mensaje(RegistroFacturacionAltaType alta,
        string nifObligado, string nombreObligado)
    {
        // Always a single RegistroFactura entry; the obligated party's name is cut to 120, the NIF
        // goes as given.
        return new RegFactuSistemaFacturacion
        {
            Cabecera = new CabeceraType
            {
                ObligadoEmision = new PersonaFisicaJuridicaESType
                {
                    NombreRazon = Recortar(nombreObligado, 120),
                    NIF = nifObligado
                }
            },
            RegistroFactura =
            {
                new RegistroFacturaType { RegistroAlta = alta }
            }
        };
    }

    /// <summary>
    /// Null becomes "", then the text is trimmed and cut: "  ABCD " with max 2 gives "AB".
    /// </summary>
    private static string Recortar(string? texto, int max)
    {
        var t = (texto ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>Límite del macrodato: 100 millones de euros.</summary>
    public static readonly decimal LimiteMacrodato = 100_000_000m;
}
