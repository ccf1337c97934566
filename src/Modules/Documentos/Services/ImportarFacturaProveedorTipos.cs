using System.Collections.Generic;
using SolvaDor.Modules.Documentos.Facturae;

namespace SolvaDor.Modules.Documentos.Services
{
    /// <summary>
    /// PDF de un documento que no estaba abierto en ninguna pantalla, con su
    /// asunto y, si no se pudo generar, el problema encontrado.
    /// </summary>
    public sealed record PdfDocumentoSinVentana(byte[] Bytes, string Asunto, string Problema);

    /// <summary>
    /// Candidato de pedido ofrecido en la confirmación de una importación por
    /// Facturae.
    /// </summary>
    public sealed class CandidatoPedidoImportacion
    {
        public int Numero { get; init; }
        /// <summary>
        /// Kept as display text in dd-MM-yyyy, not a date, so sorting by this string would not
        /// follow calendar order.
        /// </summary>
        public string Fecha { get; init; } = string.Empty; // dd-MM-yyyy
        public decimal Total { get; init; }
        /// <summary>
        /// Always non-negative, since it is an absolute value; candidates are compared by this gap,
        /// e.g. a 1200.00 order against 1187.50 of articles gives 12.50.
        /// </summary>
        public decimal Diferencia { get; init; }            // |Total candidato − total de artículos|
    }

    /// <summary>
    /// Resultado de buscar proveedor + detectar la sección Facturae, SIN abrir
    /// ninguna ventana ni escribir nada (flujo en dos fases): se muestra el
    /// resumen y la confirmación antes de importar.
    /// </summary>
    public sealed class ImportarFacturaProveedorPreparacion
    {
        public bool ProveedorNoEncontrado { get; init; }
        public bool YaImportadaAntes { get; init; }
        public string CodProveedor { get; init; } = string.Empty;
        public string Seccion { get; init; } = string.Empty;
        public IReadOnlyList<string> Avisos { get; init; } = new List<string>();
        /// <summary>
        /// Null when the XML could not be read into data.
        /// </summary>
        public FacturaeImportadaData? DatosImportados { get; init; }
        /// <summary>
        /// When true, MensajeTotalNoCuadra carries the text to show; it does not block
        /// confirmation, because PuedeConfirmar ignores it.
        /// </summary>
        public bool TotalNoCuadra { get; init; }
        public string MensajeTotalNoCuadra { get; init; } = string.Empty;

        /// <summary>
        /// Candidatos de pedido cuyo total es plausible respecto de la factura.
        /// </summary>
        public IReadOnlyList<CandidatoPedidoImportacion> Candidatos { get; init; }
            = new List<CandidatoPedidoImportacion>();

        public string Error { get; init; } = string.Empty;

        /// <summary>
        /// Confirmation needs all three gates at once: no error text, a found supplier, and no
        /// earlier import; an empty string counts as no error, so callers signal failure only by
        /// setting Error to non-empty text.
        /// </summary>
        public bool PuedeConfirmar =>
            string.IsNullOrEmpty(Error) && !ProveedorNoEncontrado && !YaImportadaAntes;
    }

    /// <summary>
    /// Resultado estructurado (sin abrir ninguna ventana) de importar una factura de
    /// proveedor por Facturae XML.
    /// </summary>
    public sealed class ImportarFacturaProveedorResultado
    {
        /// <summary>
        /// Ok alone does not mean an invoice was created; NumeroFacturaCreada is null when nothing
        /// was written.
        /// </summary>
        public bool Ok { get; init; }
        public string CodProveedor { get; init; } = string.Empty;
        public IReadOnlyList<string> Avisos { get; init; } = new List<string>();
        public IReadOnlyList<string> Incidencias { get; init; } = new List<string>();

        /// <summary>El alta quedó casada con un pedido.</summary>
        public bool CasadaConPedido { get; init; }

        /// <summary>Número de la factura de compra creada, o null si no se creó nada.</summary>
        public int? NumeroFacturaCreada { get; init; }

        /// <summary>Pedido con el que se casó el alta, si procede.</summary>
        public int? NumeroPedidoCasado { get; init; }

        /// <summary>Datos importados de la factura.</summary>
        public FacturaeImportadaData? DatosImportados { get; init; }
        public string Error { get; init; } = string.Empty;
    }
}
