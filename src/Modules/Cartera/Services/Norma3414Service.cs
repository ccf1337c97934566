/*
 * Builds the bank file as text with one 600-character line per record. It sorts the receipts into
 * three lists by payment code and, for transfers, by the country of the third party's address. It
 * then writes one ordering header and, for each list that is not empty, a batch header, one detail
 * line per receipt and a batch total. A general total closes the file. A local function shares the
 * StringBuilder and the running counters across the batches. Each line is assembled by
 * CampoBuilder, which forces it to exactly 600 characters.
 */
using System.Text;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;

namespace SolvaDor.Modules.Cartera.Services;

// Genera el fichero de Norma 34.14 (texto de anchura fija, registros de 600 caracteres)
// para enviar una remesa de recibos a la entidad bancaria: transferencias SEPA (SCT)
// cuando el país es de la zona SEPA, otras transferencias (OTR) para el resto y
// cheques (CHQ), según la forma de pago de cada recibo: "T" para cheque o "TR" para
// transferencia.
// Cada tipo lleva sus propios registros de cabecera/total de lote.
public sealed class Norma3414Service
{
    /// <summary>
    /// Gives the company data, the third-party addresses and the bank accounts; it is the only data
    /// source used here.
    /// </summary>
    private readonly AccessRemesaDatosRepository _datos;

    public Norma3414Service(AccessRemesaDatosRepository datos)
    {
        _datos = datos;
    }

    /// <summary>
    /// Receipts whose code is neither "T" nor "TR" are skipped with no warning of their own.
    /// Missing data only adds warnings, so the caller must check Avisos even when Contenido is
    /// filled.
    /// </summary>
    public Resultado Generar(bool esCliente, IReadOnlyList<ReciboDocumento> recibos, DateTime fechaEjecucion)
    {
        Resultado resultado = new Resultado();
        StringBuilder sb = new StringBuilder();

        DatosEmpresaRemesa empresa = _datos.ObtenerDatosEmpresa();
        // A missing NIF does not stop generation, and the header is written with that field blank.
        if (string.IsNullOrWhiteSpace(empresa.Nif))
        {
            resultado.Avisos.Add("No se ha encontrado el NIF de la empresa (tabla Configuracion) — revisa la configuración antes de enviar este fichero a un banco.");
        }

        List<ReciboDocumento> recibosSct = new List<ReciboDocumento>();
        List<ReciboDocumento> recibosOtr = new List<ReciboDocumento>();
        List<ReciboDocumento> recibosChq = new List<ReciboDocumento>();

        foreach (ReciboDocumento r in recibos)
        {
            // A null code counts as empty, and trimming plus upper-casing makes " tr " count as a
            // transfer.
            string codPago = (r.CodPago ?? "").Trim().ToUpperInvariant();
            if (codPago == "T")
            {
                recibosChq.Add(r);
                continue;
            }
            if (codPago != "TR")
            {
                continue;
            }

            // The address is looked up here to classify the receipt and looked up again by the SCT
            // and OTR writers.
            DireccionTercero dir = _datos.ObtenerDireccion(esCliente, r.CodTercero);
            if (AccessRemesaDatosRepository.EsPaisZonaSepa(dir.PaisCodHacienda))
            {
                recibosSct.Add(r);
            }
            else
            {
                recibosOtr.Add(r);
            }
        }

        // Even when every list is empty, the file is still produced, holding only the ordering
        // header and the general total.
        if (recibosSct.Count == 0 && recibosOtr.Count == 0 && recibosChq.Count == 0)
        {
            resultado.Avisos.Add("Ninguno de los recibos seleccionados tiene forma de pago \"T\" (cheque) o \"TR\" (transferencia) — el fichero Norma 34.14 quedaría vacío. Revisa el CodPago de los recibos o elige otro formato de remesa.");
        }

        // totalRegistros counts every line written, while totalGeneralRegistros counts only detail
        // lines. For example, 2 SCT and 1 CHQ receipts give 3 detail lines and 8 lines before the
        // general total.
        int totalRegistros = 0;
        decimal totalGeneralImportes = 0;
        int totalGeneralRegistros = 0;

        sb.AppendLine(EscribirCabeceraOrdenante(empresa, fechaEjecucion));
        totalRegistros++;

        // Captures sb, the counters, empresa and resultado, so calls must run in file order. An
        // empty list writes no header and no total.
        void EscribirLote(List<ReciboDocumento> lista, string codOperacion)
        {
            if (lista.Count == 0)
            {
                return;
            }

            sb.AppendLine(EscribirCabeceraTransferencia(empresa, codOperacion));
            totalRegistros++;

            decimal totalImportes = 0;
            foreach (ReciboDocumento r in lista)
            {
                // Any code other than "SCT" or "OTR" goes to the cheque writer.
                string registro = codOperacion switch
                {
                    "SCT" => EscribirRegistroSct(r, empresa, esCliente, resultado.Avisos),
                    "OTR" => EscribirRegistroOtr(r, empresa, esCliente, resultado.Avisos),
                    _ => EscribirRegistroChq(r, empresa, resultado.Avisos),
                };
                sb.AppendLine(registro);
                totalRegistros++;
                totalImportes += r.Importe;
            }

            // Written after the details, because its count and sum are only known at that point.
            sb.AppendLine(EscribirTotalLote(codOperacion, totalImportes, lista.Count));
            totalRegistros++;
            totalGeneralImportes += totalImportes;
            totalGeneralRegistros += lista.Count;
        }

        // The fixed call order puts SCT, then OTR, then CHQ batches in the file.
        EscribirLote(recibosSct, "SCT");
        EscribirLote(recibosOtr, "OTR");
        EscribirLote(recibosChq, "CHQ");

        sb.AppendLine(EscribirTotalGeneral(totalGeneralImportes, totalGeneralRegistros, totalRegistros));
        totalRegistros++;

        resultado.Contenido = sb.ToString();
        // Counts receipts written, not lines. In the example above this is 3, not 9.
        resultado.RegistrosGenerados = recibosSct.Count + recibosOtr.Count + recibosChq.Count;
        resultado.TotalImporte = totalGeneralImportes;
        return resultado;
    }

    /// <summary>
    /// The field widths add up to exactly 600.
    /// </summary>
    private static string EscribirCabeceraOrdenante(DatosEmpresaRemesa empresa, DateTime fechaEjecucion)
    {
        CampoBuilder b = new CampoBuilder();
        b.Texto(2, "01");
        b.Texto(3, "ORD");
        b.Texto(5, "34145");
        b.Texto(3, "001");
        b.Texto(9, CuadernoTextoService.ArreglaCadena(empresa.Nif));
        b.Texto(3, "");
        b.Texto(8, fechaEjecucion.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        b.Texto(8, fechaEjecucion.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        b.Texto(1, "A");
        b.Texto(34, "");
        b.Texto(1, "1");
        b.Texto(70, empresa.NombreFiscal);
        b.Texto(50, empresa.Domicilio);
        // Trim keeps a blank postal code from leaving a leading space.
        b.Texto(50, (empresa.CodigoPostal + " " + empresa.Poblacion).Trim());
        b.Texto(40, empresa.Provincia);
        b.Texto(2, "ES");
        b.Relleno(311);
        return b.Completar(600);
    }

    /// <summary>
    /// The widths are 2+3+5+9+3+578, which makes 600.
    /// </summary>
    private static string EscribirCabeceraTransferencia(DatosEmpresaRemesa empresa, string codOperacion)
    {
        CampoBuilder b = new CampoBuilder();
        b.Texto(2, "02");
        b.Texto(3, codOperacion);
        b.Texto(5, "34145");
        b.Texto(9, CuadernoTextoService.ArreglaCadena(empresa.Nif));
        b.Texto(3, "");
        b.Relleno(578);
        return b.Completar(600);
    }

    /// <summary>
    /// The widths add up to 600. The address country decides both the SEPA classification and the
    /// country field written here.
    /// </summary>
    private string EscribirRegistroSct(ReciboDocumento r, DatosEmpresaRemesa empresa, bool esCliente, List<string> avisos)
    {
        // The account is looked up only when a domiciliation code exists. When it is missing, a
        // warning is added and IBAN and BIC are left blank instead of failing.
        CuentaBancariaTercero? cuenta = string.IsNullOrWhiteSpace(r.Domicializacion) ? null : _datos.ObtenerCuentaBancaria(r.CodTercero, r.Domicializacion!);
        if (cuenta == null)
        {
            avisos.Add($"{r.CodTercero} ({r.NumeroCompleto}): no tiene cuenta bancaria de domiciliación — se ha dejado el IBAN/BIC en blanco en el fichero.");
        }

        DireccionTercero dir = _datos.ObtenerDireccion(esCliente, r.CodTercero);

        CampoBuilder b = new CampoBuilder();
        b.Texto(2, "03");
        b.Texto(3, "SCT");
        b.Texto(5, "34145");
        b.Texto(3, "006");
        // Combines the invoice and receipt numbers, for example "120-2".
        b.Texto(35, $"{r.NumFactura}-{r.NumRecibo}");
        b.Texto(1, "A");
        b.Texto(34, cuenta?.Iban ?? "");
        b.Numerico(11, r.Importe, conDecimales: true);
        b.Texto(1, "3");
        b.Texto(11, cuenta?.Bic ?? "");
        b.Texto(70, r.NombreF);
        b.Texto(50, dir.Direccion);
        b.Texto(50, (dir.CodigoPostal + " " + dir.Ciudad).Trim());
        b.Texto(40, dir.Provincia);
        b.Texto(2, dir.PaisCodHacienda);
        b.Texto(140, "Factura " + r.NumFactura + " de " + empresa.NombreFiscal);
        b.Texto(35, "");
        b.Texto(4, "");
        b.Texto(4, "");
        b.Relleno(99);
        return b.Completar(600);
    }

    /// <summary>
    /// Same layout start as SCT, but the reference is blank, the type flag is "B", the name is 35
    /// wide and the address goes into one 105-wide field. The widths add up to 600.
    /// </summary>
    private string EscribirRegistroOtr(ReciboDocumento r, DatosEmpresaRemesa empresa, bool esCliente, List<string> avisos)
    {
        CuentaBancariaTercero? cuenta = string.IsNullOrWhiteSpace(r.Domicializacion) ? null : _datos.ObtenerCuentaBancaria(r.CodTercero, r.Domicializacion!);
        if (cuenta == null)
        {
            avisos.Add($"{r.CodTercero} ({r.NumeroCompleto}): no tiene cuenta bancaria de domiciliación — se ha dejado el IBAN/BIC en blanco en el fichero.");
        }

        DireccionTercero dir = _datos.ObtenerDireccion(esCliente, r.CodTercero);

        CampoBuilder b = new CampoBuilder();
        b.Texto(2, "03");
        b.Texto(3, "OTR");
        b.Texto(5, "34145");
        b.Texto(3, "006");
        b.Texto(35, "");
        b.Texto(1, "B");
        b.Texto(34, cuenta?.Iban ?? "");
        b.Numerico(11, r.Importe, conDecimales: true);
        b.Texto(1, "3");
        b.Texto(11, cuenta?.Bic ?? "");
        b.Texto(35, r.NombreF);
        // Trim removes only the outer spaces left by blank parts. Inner double spaces remain.
        b.Texto(105, $"{dir.Direccion} {dir.Ciudad} {dir.PaisCodHacienda}".Trim());
        b.Texto(72, "De factura: " + r.NumFactura + " de " + empresa.NombreFiscal);
        b.Texto(13, "");
        b.Texto(1, "");
        b.Relleno(268);
        return b.Completar(600);
    }

    /// <summary>
    /// Needs no bank account or address lookup. The payer is the company name, and the address
    /// fields are blank except "ES". The widths add up to 600.
    /// </summary>
    private string EscribirRegistroChq(ReciboDocumento r, DatosEmpresaRemesa empresa, List<string> avisos)
    {
        CampoBuilder b = new CampoBuilder();
        b.Texto(2, "03");
        b.Texto(3, "CHQ");
        b.Texto(5, "34145");
        b.Texto(3, "006");
        b.Texto(35, $"{r.NumFactura}-{r.NumRecibo}");
        b.Texto(70, empresa.NombreFiscal);
        b.Numerico(11, r.Importe, conDecimales: true);
        b.Texto(70, r.NombreF);
        b.Texto(50, "");
        b.Texto(50, "");
        b.Texto(40, "");
        b.Texto(2, "ES");
        b.Texto(1, "3");
        b.Relleno(258);
        return b.Completar(600);
    }

    private static string EscribirTotalLote(string codOperacion, decimal totalImportes, int numRegistros)
    {
        CampoBuilder b = new CampoBuilder();
        b.Texto(2, "04");
        b.Texto(3, codOperacion);
        b.Numerico(17, totalImportes, conDecimales: true);
        b.Numerico(8, numRegistros);
        // The batch line count adds its header and total to the details, so 3 receipts give 5.
        b.Numerico(10, numRegistros + 2);
        b.Relleno(560);
        return b.Completar(600);
    }

    /// <summary>
    /// numRegistros is the number of detail lines across all batches. In the 2 SCT plus 1 CHQ
    /// example this writes 3 and 8.
    /// </summary>
    private static string EscribirTotalGeneral(decimal totalImportes, int numRegistros, int numRegistrosFichero)
    {
        CampoBuilder b = new CampoBuilder();
        b.Texto(2, "99");
        b.Texto(3, "ORD");
        b.Numerico(17, totalImportes, conDecimales: true);
        b.Numerico(8, numRegistros);
        // This counts every record written before it: the ordering header and each batch's
        // header, details and total.
        b.Numerico(10, numRegistrosFichero);
        b.Relleno(560);
        return b.Completar(600);
    }

    /// <summary>
    /// Contenido ends every line, the last one included, with Environment.NewLine from AppendLine.
    /// </summary>
    public sealed class Resultado
    {
        public List<string> Avisos { get; } = new();
        public string Contenido { get; set; } = "";
        public int RegistrosGenerados { get; set; }
        public decimal TotalImporte { get; set; }
    }
}

/// <summary>
/// Fields are appended left to right, so the order of calls is the order of columns in the record.
/// </summary>
internal sealed class CampoBuilder
{
    private readonly StringBuilder _sb = new StringBuilder();

    public void Texto(int ancho, string valor) =>
        _sb.Append(CuadernoTextoService.EscribirValor(esTexto: true, ancho, valor ?? "", conDecimales: false, signoConEspacio: false));

    /// <summary>
    /// InvariantCulture fixes '.' as the decimal separator whatever the thread culture is.
    /// </summary>
    public void Numerico(int ancho, decimal valor, bool conDecimales = false) =>
        _sb.Append(CuadernoTextoService.EscribirValor(esTexto: false, ancho, valor.ToString(System.Globalization.CultureInfo.InvariantCulture), conDecimales, signoConEspacio: false));

    public void Relleno(int ancho) => _sb.Append(' ', ancho);

    /// <summary>
    /// A 598-character line is padded with 2 spaces and a 605-character one is cut to 600, so the
    /// result always has the requested length.
    /// </summary>
    public string Completar(int longitudEsperada)
    {
        string s = _sb.ToString();
        if (s.Length != longitudEsperada)
        {
            s = s.Length > longitudEsperada ? s[..longitudEsperada] : s.PadRight(longitudEsperada);
        }
        return s;
    }
}
