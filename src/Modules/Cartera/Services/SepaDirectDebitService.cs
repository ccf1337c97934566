/*
 * Builds a SEPA direct-debit remittance for sales receipts as two parallel outputs in a single
 * loop: a pain.008 XML string and a TXT of 600-character fixed records. Company data, bank
 * accounts, mandate references, addresses and person type are read from the repository during
 * generation. Missing data adds a warning to the result instead of stopping. Receipts are kept
 * only if their amount is positive, then grouped by due date in ascending order; XML PmtInf blocks
 * are opened and closed around the same loop that writes the TXT group records. Header and trailer
 * totals come from the filtered list, so the XML control sum and the TXT totals are built from the
 * same amounts.
 */
using System.Globalization;
using System.Security;
using System.Text;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;

namespace SolvaDor.Modules.Cartera.Services;

/// <summary>
/// Genera el fichero de adeudos SEPA Directos (pain.008.001.02) y su equivalente TXT de registros fijos.
/// Solo para Efectos de VENTAS (cobrar de un Cliente). Los recibos se agrupan por fecha de cobro: cada grupo
/// lleva su registro 02 de cabecera, un registro 03 por recibo y un registro 04 de suma; al final van los
/// registros 05 y 99. En el XML, si se agrupan, hay un PmtInf por fecha de cobro; si no, uno por recibo.
/// </summary>
public sealed class SepaDirectDebitService
{
    /// <summary>
    /// Repository used for every lookup: company data, own and client bank accounts, mandate
    /// references, addresses and person type.
    /// </summary>
    private readonly AccessRemesaDatosRepository _datos;

    public SepaDirectDebitService(AccessRemesaDatosRepository datos)
    {
        _datos = datos;
    }

    /// <summary>
    /// Output of one generation. Apart from the two early exits, warnings in Avisos never stop
    /// generation, so both contents can be filled while Avisos is not empty.
    /// </summary>
    public sealed class Resultado
    {
        public string ContenidoXml { get; set; } = "";
        public string ContenidoTxt { get; set; } = "";
        /// <summary>
        /// Set to the number of receipts left after the positive-amount filter, which is also the
        /// XML NbOfTxs and the number of TXT 03 records.
        /// </summary>
        public int RegistrosGenerados { get; set; }
        public decimal TotalImporte { get; set; }
        public List<string> Avisos { get; } = new();
    }

    /// <summary>
    /// Builds both files in one pass, so the XML transactions and the TXT 03 records come out in
    /// the same order. Receipts with a zero or negative amount are dropped first; every count and total uses
    /// only what remains. On early exit the result keeps empty contents and only the warning.
    /// </summary>
    public Resultado Generar(SepaFormatoAdeudo formato, bool esCliente, IReadOnlyList<ReciboDocumento> recibos,
        string codCuentaBancoPropia, string codCuentaDomiciliacion, bool juntos, int numeroRemesa)
    {
        var resultado = new Resultado();
        if (!esCliente)
        {
            resultado.Avisos.Add("Un adeudo directo SEPA solo tiene sentido para Efectos de Ventas (cobrar de un Cliente) — no para Efectos de Compras.");
            return resultado;
        }

        var empresa = _datos.ObtenerDatosEmpresa();
        // The own-account lookup runs only when both codes are non-blank; otherwise, or when
        // nothing is found, generation continues with the own IBAN and BIC written blank in both
        // files.
        var cuentaPropia = !string.IsNullOrWhiteSpace(codCuentaBancoPropia) && !string.IsNullOrWhiteSpace(codCuentaDomiciliacion)
            ? _datos.ObtenerCuentaBancaria(codCuentaBancoPropia, codCuentaDomiciliacion)
            : null;
        if (cuentaPropia == null)
            resultado.Avisos.Add("No se ha encontrado la cuenta bancaria propia (\"Cod Cuenta\") elegida en la pestaña Selección — revisa ese campo antes de generar la remesa. Se ha generado el fichero igualmente, con el IBAN/BIC propios en blanco.");
        if (string.IsNullOrWhiteSpace(empresa.Nif))
            resultado.Avisos.Add("No se ha encontrado el NIF de la empresa (tabla Configuracion) — el Identificador de Acreedor SEPA no será válido.");

        // The creditor country is the first two characters of the own IBAN as stored, so "PT50…"
        // gives "PT"; a missing account or an IBAN shorter than two characters falls back to "ES".
        var paisAcreedor = cuentaPropia?.Iban is { Length: >= 2 } ibanPropio ? ibanPropio[..2] : "ES";
        var identificadorAcreedor = SepaCreditorIdService.CalcularIdentificadorAcreedor(paisAcreedor, empresa.Nif, cuentaPropia?.Sufijo ?? "");

        // Zero and negative amounts are removed, so only positive amounts remain. If nothing remains,
        // no file content is produced.
        var validos = recibos.Where(r => r.Importe > 0).ToList();
        if (validos.Count == 0)
        {
            resultado.Avisos.Add("No hay recibos con importe mayor que cero para incluir en la remesa.");
            return resultado;
        }

        // Receipts without a due date are grouped under today's date. Sorting the keys ascending
        // makes the TXT groups, and the grouped PmtInf blocks, come out in date order.
        var fechaPorFecha = validos
            .GroupBy(r => (r.FechaVencimiento ?? DateTime.Today).Date)
            .OrderBy(g => g.Key)
            .ToList();

        // Any format value not matched explicitly is written as CORE.
        var tipoLocal = formato switch { SepaFormatoAdeudo.Core => "CORE", SepaFormatoAdeudo.Cor1 => "COR1", SepaFormatoAdeudo.B2B => "B2B", _ => "CORE" };
        // Core and Cor1 share one code and only B2B gets another; the same code is written into
        // records 01, 02 and 03.
        var codLclInstrm = formato switch { SepaFormatoAdeudo.Core => "19143", SepaFormatoAdeudo.B2B => "19445", SepaFormatoAdeudo.Cor1 => "19143", _ => "19143" };
        var ahora = DateTime.Now;

        var xml = new StringBuilder();
        var txt = new StringBuilder();

        // MsgId and the TXT remittance reference are both built from the same timestamp taken once
        // above, down to the second.
        var msgId = "Remesa" + ahora.ToString("yyyyMMddHHmmss");
        var creDtTm = ahora.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        // Total of the filtered receipts only; it feeds CtrlSum, records 05 and 99, and
        // Resultado.TotalImporte.
        var totalImporte = validos.Sum(r => r.Importe);

        xml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        xml.AppendLine("<Document xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.008.001.02\">");
        xml.AppendLine("<CstmrDrctDbtInitn>");
        xml.AppendLine("    <GrpHdr>");
        xml.AppendLine($"        <MsgId>{msgId}</MsgId>");
        xml.AppendLine($"        <CreDtTm>{creDtTm}</CreDtTm>");
        xml.AppendLine($"        <NbOfTxs>{validos.Count}</NbOfTxs>");
        xml.AppendLine($"        <CtrlSum>{FormatoImporteXml(totalImporte)}</CtrlSum>");
        xml.AppendLine("        <InitgPty>");
        xml.AppendLine($"            <Nm>{Xml(CuadernoTextoService.ArreglaCadena(empresa.NombreFiscal.ToUpperInvariant()))}</Nm>");
        xml.AppendLine("            <Id>");
        // Decides the tag from the company NIF: a trailing letter, as in "12345678Z", gives
        // PrvtId; a trailing digit, as in "B12345678", gives OrgId.
        var tagIdInit = EsPersonaFisicaPorNif(empresa.Nif) ? "PrvtId" : "OrgId";
        xml.AppendLine($"                <{tagIdInit}>");
        xml.AppendLine("                    <Othr>");
        xml.AppendLine($"                        <Id>{Xml(identificadorAcreedor)}</Id>");
        xml.AppendLine("                    </Othr>");
        xml.AppendLine($"                </{tagIdInit}>");
        xml.AppendLine("            </Id>");
        xml.AppendLine("        </InitgPty>");
        xml.AppendLine("    </GrpHdr>");

        // Registro 01 (cabecera del fichero TXT).
        var idAcreedorTxt = identificadorAcreedor;
        var c = new CampoBuilder();
        // Field widths here add up to 166 and the padding of 434 brings the record to exactly 600;
        // changing any width needs the same change in the Relleno count. The same holds for the
        // 02, 03, 04, 05 and 99 records below.
        c.Texto(2, "01");
        c.Texto(5, codLclInstrm);
        c.Texto(3, "001");
        c.Texto(35, idAcreedorTxt);
        c.Texto(70, empresa.NombreFiscal);
        c.Texto(8, ahora.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        c.Texto(35, "REM" + ahora.ToString("yyyyMMddHHmmss"));
        // Bank and branch come from the own IBAN; a missing, short or non-ES IBAN leaves both
        // fields blank.
        var (entidadP, oficinaP) = DesglosarEntidadOficina(cuentaPropia?.Iban);
        c.Texto(4, entidadP);
        c.Texto(4, oficinaP);
        c.Relleno(434);
        txt.AppendLine(c.Completar(600));

        // Running 1-based receipt index across all groups; after the loop it equals the number of
        // filtered receipts, and the non-grouped PmtInfId uses it as a suffix.
        var numeroRegistro = 0;
        foreach (var grupoFecha in fechaPorFecha)
        {
            var fechaCobro = grupoFecha.Key;
            var porCliente = grupoFecha.ToList();
            var totalGrupo = porCliente.Sum(r => r.Importe);

            // Registro 02 (cabecera de grupo, fecha de cobro).
            var c02 = new CampoBuilder();
            c02.Texto(2, "02");
            c02.Texto(5, codLclInstrm);
            c02.Texto(3, "002");
            c02.Texto(35, idAcreedorTxt);
            c02.Texto(8, fechaCobro.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            c02.Texto(70, empresa.NombreFiscal);
            c02.Texto(50, empresa.Domicilio);
            // Trim removes the joining space when either part is empty, so a blank postal code
            // gives just the town.
            c02.Texto(50, (empresa.CodigoPostal + " " + empresa.Poblacion).Trim());
            c02.Texto(40, empresa.Provincia);
            c02.Texto(2, "ES");
            c02.Texto(34, cuentaPropia?.Iban ?? "");
            c02.Relleno(301);
            txt.AppendLine(c02.Completar(600));

            // In grouped mode one PmtInf is opened per date here and closed after the receipt
            // loop, so all of the date's transactions share it.
            if (juntos)
                AbrirPmtInf(xml, fechaCobro, numeroRemesa, tipoLocal, empresa, identificadorAcreedor, cuentaPropia);

            foreach (var recibo in porCliente)
            {
                numeroRegistro++;

                if (!juntos)
                {
                    var inicioPmtInf = xml.Length;
                    AbrirPmtInf(xml, fechaCobro, numeroRemesa, tipoLocal, empresa, identificadorAcreedor, cuentaPropia);
                    // The replacement is limited to the text appended since inicioPmtInf, so
                    // earlier PmtInf blocks are untouched. With remittance 7 and the third
                    // receipt, "…Rem7</PmtInfId>" becomes "…Rem7-3</PmtInfId>"; this relies on the
                    // exact PmtInfId text written by AbrirPmtInf.
                    xml.Replace($"Rem{numeroRemesa}</PmtInfId>", $"Rem{numeroRemesa}-{numeroRegistro}</PmtInfId>", inicioPmtInf, xml.Length - inicioPmtInf);
                }

                // Lookups run once per receipt, so a client with several receipts gets one warning
                // per receipt.
                var codMandato = _datos.ObtenerReferenciaMandato(recibo.CodTercero);
                if (string.IsNullOrWhiteSpace(codMandato))
                    resultado.Avisos.Add($"{recibo.CodTercero} ({recibo.NumeroCompleto}): no tiene Referencia de Mandato (Clientes.ReferenciaMandato) — revisa este cliente antes de enviar la remesa al banco.");

                // A blank Domicializacion skips the lookup and is treated like an account that was
                // not found: IBAN and BIC go out blank.
                var cuentaCliente = string.IsNullOrWhiteSpace(recibo.Domicializacion) ? null : _datos.ObtenerCuentaBancaria(recibo.CodTercero, recibo.Domicializacion);
                if (cuentaCliente == null)
                    resultado.Avisos.Add($"{recibo.CodTercero} ({recibo.NumeroCompleto}): no tiene cuenta bancaria de domiciliación — se ha dejado su IBAN en blanco en el fichero.");
                // Without a stored signature date the fixed default named in the warning is used
                // in both the 03 record and DtOfSgntr.
                var fechaFirma = cuentaCliente?.FechaFirma ?? new DateTime(2009, 1, 1);
                if (cuentaCliente?.FechaFirma == null)
                    resultado.Avisos.Add($"{recibo.CodTercero} ({recibo.NumeroCompleto}): no tiene fecha de firma del mandato en su cuenta bancaria — se ha puesto 01/01/2009 por defecto.");

                // esCliente is always true at this point, because the method returned earlier
                // otherwise.
                var dir = _datos.ObtenerDireccion(esCliente, recibo.CodTercero);
                var esPersonaFisica = _datos.ObtenerPersonaFisica(esCliente, recibo.CodTercero);

                // Registro 03 (detalle de cada recibo).
                var c03 = new CampoBuilder();
                c03.Texto(2, "03");
                c03.Texto(5, codLclInstrm);
                c03.Texto(3, "003");
                c03.Texto(35, $"{recibo.NumFactura}-{recibo.NumRecibo}");
                c03.Texto(35, codMandato);
                // Every receipt is written as a recurrent debit, matching the RCUR SeqTp written
                // in each PmtInf.
                c03.Texto(4, "RCUR");
                c03.Texto(4, "");
                c03.Numerico(11, recibo.Importe, conDecimales: true);
                c03.Texto(8, fechaFirma.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                c03.Texto(11, cuentaCliente?.Bic ?? "");
                c03.Texto(70, recibo.NombreF);
                c03.Texto(50, dir.Direccion);
                c03.Texto(50, (dir.CodigoPostal + " " + dir.Ciudad).Trim());
                c03.Texto(40, dir.Provincia);
                c03.Texto(2, dir.PaisCodHacienda);
                // "1" marks a natural person and "2" anything else, according to the repository's
                // person-type flag.
                c03.Texto(1, esPersonaFisica ? "1" : "2");
                c03.Texto(36, "");
                c03.Texto(35, "");
                c03.Texto(1, "A");
                c03.Texto(34, cuentaCliente?.Iban ?? "");
                c03.Texto(4, "");
                c03.Texto(140, $"Factura {recibo.NumFactura}");
                c03.Relleno(19);
                txt.AppendLine(c03.Completar(600));

                // Within a group the due date has the group's date, and receipts with no due date
                // take the group key, which is today's date.
                var fechaCobroXml = (recibo.FechaVencimiento ?? fechaCobro).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                xml.AppendLine("    <DrctDbtTxInf>");
                xml.AppendLine("        <PmtId>");
                // The dashes are removed from the date, so the id is the date digits, then "Fact",
                // the invoice number, a dash and the receipt number.
                xml.AppendLine($"            <EndToEndId>{Xml(fechaCobroXml.Replace("-", "") + "Fact" + recibo.NumFactura + "-" + recibo.NumRecibo)}</EndToEndId>");
                xml.AppendLine("        </PmtId>");
                xml.AppendLine($"        <InstdAmt Ccy=\"EUR\">{FormatoImporteXml(recibo.Importe)}</InstdAmt>");
                xml.AppendLine("        <DrctDbtTx>");
                xml.AppendLine("            <MndtRltdInf>");
                xml.AppendLine($"                <MndtId>{Xml(codMandato)}</MndtId>");
                xml.AppendLine($"                <DtOfSgntr>{fechaFirma.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</DtOfSgntr>");
                xml.AppendLine("            </MndtRltdInf>");
                xml.AppendLine("            <CdtrSchmeId>");
                xml.AppendLine("                <Id>");
                xml.AppendLine("                    <PrvtId>");
                xml.AppendLine("                        <Othr>");
                xml.AppendLine($"                            <Id>{Xml(CuadernoTextoService.ArreglaCadena(identificadorAcreedor.ToUpperInvariant()))}</Id>");
                xml.AppendLine("                            <SchmeNm>");
                xml.AppendLine("                                <Prtry>SEPA</Prtry>");
                xml.AppendLine("                            </SchmeNm>");
                xml.AppendLine("                        </Othr>");
                xml.AppendLine("                    </PrvtId>");
                xml.AppendLine("                </Id>");
                xml.AppendLine("            </CdtrSchmeId>");
                xml.AppendLine("        </DrctDbtTx>");
                xml.AppendLine("        <DbtrAgt>");
                xml.AppendLine("            <FinInstnId>");
                xml.AppendLine("                <Othr>");
                // The XML always sends NOTPROVIDED for the debtor agent; the debtor BIC appears
                // only in the TXT 03 record.
                xml.AppendLine("                    <Id>NOTPROVIDED</Id>");
                xml.AppendLine("                </Othr>");
                xml.AppendLine("            </FinInstnId>");
                xml.AppendLine("        </DbtrAgt>");
                xml.AppendLine("        <Dbtr>");
                // Text is cleaned and upper-cased first and escaped last, so any markup character
                // left by the cleaning is still escaped.
                xml.AppendLine($"            <Nm>{Xml(CuadernoTextoService.ArreglaCadenaSepa(recibo.NombreF.ToUpperInvariant()))}</Nm>");
                xml.AppendLine("        </Dbtr>");
                xml.AppendLine("        <DbtrAcct>");
                xml.AppendLine("            <Id>");
                xml.AppendLine($"                <IBAN>{Xml((cuentaCliente?.Iban ?? "").ToUpperInvariant())}</IBAN>");
                xml.AppendLine("            </Id>");
                xml.AppendLine("        </DbtrAcct>");
                xml.AppendLine("        <RmtInf>");
                xml.AppendLine($"            <Ustrd>Fra. vto:{Xml(fechaCobroXml)} num: {Xml(recibo.NumFactura)}</Ustrd>");
                xml.AppendLine("        </RmtInf>");
                xml.AppendLine("    </DrctDbtTxInf>");

                // In non-grouped mode each receipt closes its own PmtInf right after its single
                // transaction.
                if (!juntos)
                    xml.AppendLine("    </PmtInf>");
            }

            if (juntos)
                xml.AppendLine("    </PmtInf>");

            // Registro 04 (suma de grupo, fecha de cobro).
            var c04 = new CampoBuilder();
            c04.Texto(2, "04");
            c04.Texto(35, idAcreedorTxt);
            c04.Texto(8, fechaCobro.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            // The record carries the group total, the group's receipt count, and that count plus
            // 2, which covers the group's 02 and 04 records; three receipts give 5.
            c04.Numerico(17, totalGrupo, conDecimales: true);
            c04.Numerico(8, porCliente.Count, conDecimales: false);
            c04.Numerico(10, porCliente.Count + 2, conDecimales: false);
            c04.Relleno(520);
            txt.AppendLine(c04.Completar(600));
        }

        // Registro 05 (suma de fichero).
        var c05 = new CampoBuilder();
        c05.Texto(2, "05");
        c05.Texto(35, idAcreedorTxt);
        c05.Numerico(17, totalImporte, conDecimales: true);
        c05.Numerico(8, numeroRegistro, conDecimales: false);
        // With 5 receipts in 2 date groups this gives 5 + 1 + 4 = 10, which is two fewer than the
        // total line count.
        c05.Numerico(10, numeroRegistro + 1 + fechaPorFecha.Count * 2, conDecimales: false);
        c05.Relleno(528);
        txt.AppendLine(c05.Completar(600));

        // Registro 99 (fin de fichero).
        var c99 = new CampoBuilder();
        c99.Texto(2, "99");
        c99.Numerico(17, totalImporte, conDecimales: true);
        c99.Numerico(8, numeroRegistro, conDecimales: false);
        // Counts every line of the TXT: with 5 receipts in 2 groups, one 01, two 02, five 03, two
        // 04, one 05 and this 99 make 5 + 3 + 4 = 12.
        c99.Numerico(10, numeroRegistro + 3 + fechaPorFecha.Count * 2, conDecimales: false);
        c99.Relleno(563);
        txt.AppendLine(c99.Completar(600));

        xml.AppendLine("</CstmrDrctDbtInitn>");
        xml.AppendLine("</Document>");

        resultado.ContenidoXml = xml.ToString();
        resultado.ContenidoTxt = txt.ToString();
        resultado.RegistrosGenerados = validos.Count;
        resultado.TotalImporte = totalImporte;
        return resultado;
    }

    /// <summary>
    /// Writes the opening of a PmtInf up to CdtrSchmeId and leaves it open; the caller appends the
    /// transactions and the closing tag. The codLclInstrm parameter receives the tipoLocal value.
    /// PmtInfId depends only on the date and the remittance number, so without juntos the caller
    /// appends the receipt number to keep each PmtInfId unique.
    /// </summary>
    private static void AbrirPmtInf(StringBuilder xml, DateTime fechaCobro, int numeroRemesa, string codLclInstrm,
        DatosEmpresaRemesa empresa, string identificadorAcreedor, CuentaBancariaTercero? cuentaPropia)
    {
        xml.AppendLine("    <PmtInf>");
        // The caller's non-grouped Replace looks for the exact text
        // "Rem{numeroRemesa}</PmtInfId>", so changing this format also breaks the uniqueness
        // suffix.
        xml.AppendLine($"        <PmtInfId>FechaCobro{fechaCobro:yyyyMMdd}Rem{numeroRemesa}</PmtInfId>");
        xml.AppendLine("        <PmtMtd>DD</PmtMtd>");
        xml.AppendLine("        <PmtTpInf>");
        xml.AppendLine("            <SvcLvl>");
        xml.AppendLine("                <Cd>SEPA</Cd>");
        xml.AppendLine("            </SvcLvl>");
        xml.AppendLine("            <LclInstrm>");
        xml.AppendLine($"                <Cd>{codLclInstrm}</Cd>");
        xml.AppendLine("            </LclInstrm>");
        xml.AppendLine("            <SeqTp>RCUR</SeqTp>");
        xml.AppendLine("        </PmtTpInf>");
        // The requested collection date is the group date, also in non-grouped mode where each
        // PmtInf holds one receipt.
        xml.AppendLine($"        <ReqdColltnDt>{fechaCobro:yyyy-MM-dd}</ReqdColltnDt>");
        xml.AppendLine("        <Cdtr>");
        xml.AppendLine($"            <Nm>{Xml(CuadernoTextoService.ArreglaCadena(empresa.NombreFiscal.ToUpperInvariant()))}</Nm>");
        xml.AppendLine("        </Cdtr>");
        xml.AppendLine("        <CdtrAcct>");
        xml.AppendLine("            <Id>");
        xml.AppendLine($"                <IBAN>{Xml((cuentaPropia?.Iban ?? "").ToUpperInvariant())}</IBAN>");
        xml.AppendLine("            </Id>");
        xml.AppendLine("        </CdtrAcct>");
        xml.AppendLine("        <CdtrAgt>");
        xml.AppendLine("            <FinInstnId>");
        xml.AppendLine($"                <BIC>{Xml((cuentaPropia?.Bic ?? "").ToUpperInvariant())}</BIC>");
        xml.AppendLine("            </FinInstnId>");
        xml.AppendLine("        </CdtrAgt>");
        xml.AppendLine("        <CdtrSchmeId>");
        xml.AppendLine("            <Id>");
        xml.AppendLine("                <PrvtId>");
        xml.AppendLine("                    <Othr>");
        xml.AppendLine($"                        <Id>{Xml(CuadernoTextoService.ArreglaCadena(identificadorAcreedor.ToUpperInvariant()))}</Id>");
        xml.AppendLine("                        <SchmeNm>");
        xml.AppendLine("                            <Prtry>SEPA</Prtry>");
        xml.AppendLine("                        </SchmeNm>");
        xml.AppendLine("                    </Othr>");
        xml.AppendLine("                </PrvtId>");
        xml.AppendLine("            </Id>");
        xml.AppendLine("        </CdtrSchmeId>");
    }

    /// <summary>
    /// Always two decimals with a dot and no thousands separator, independent of the current
    /// culture: 1234.5 becomes "1234.50".
    /// </summary>
    private static string FormatoImporteXml(decimal importe) => importe.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes an empty string before escaping; SecurityElement.Escape turns characters such
    /// as &amp;, &lt; and quotes into entities, so "A&amp;B" is written as "A&amp;amp;B".
    /// </summary>
    private static string Xml(string? valor) => SecurityElement.Escape(valor ?? "") ?? "";

    private static bool EsPersonaFisicaPorNif(string? nif)
    {
        var t = (nif ?? "").Trim().ToUpperInvariant();
        // An empty or null NIF counts as not a natural person, which selects OrgId.
        if (t.Length == 0) return false;
        var ultimo = t[^1];
        return ultimo >= 'A' && ultimo <= 'Z';
    }

    private static (string Entidad, string Oficina) DesglosarEntidadOficina(string? iban)
    {
        // Returns an empty pair for blank, short or non-ES IBANs; spaces are removed first, so
        // "ES12 3456 7890 …" yields "3456" and "7890".
        if (string.IsNullOrWhiteSpace(iban)) return ("", "");
        var limpio = iban.Replace(" ", "").ToUpperInvariant();
        if (limpio.Length < 12 || !limpio.StartsWith("ES", StringComparison.Ordinal)) return ("", "");
        // ES + 2 dígitos de control + 4 de banco + 4 de sucursal → Entidad = posiciones 4..8, Oficina = 8..12 (0-based, exclusivo).
        return (limpio.Substring(4, 4), limpio.Substring(8, 4));
    }
}
