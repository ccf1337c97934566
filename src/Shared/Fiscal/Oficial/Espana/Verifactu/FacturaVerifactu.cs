namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>
/// La factura tal como se registra en VERI*FACTU: emisor, destinatario, desglose e importes.
/// La monta <see cref="MapeoFacturaVerifactu.DesdeFila"/> y la usan el generador del alta y el validador.
/// </summary>
public sealed class FacturaVerifactu
{
    public string NifEmisor { get; set; } = "";
    public string NombreEmisor { get; set; } = "";
    public string NumSerieFactura { get; set; } = "";
    public DateTime FechaExpedicion { get; set; }
    /// <summary>F1, F2, F3, R1..R5.</summary>
    public string TipoFactura { get; set; } = "F1";

    public string NifDestinatario { get; set; } = "";
    public string NombreDestinatario { get; set; } = "";
    public bool DestinatarioExtranjero { get; set; }
    public string CodigoPaisDestinatario { get; set; } = "";
    /// <summary>IDType del extranjero: 02 NIF-IVA, 04 otro documento.</summary>
    public string TipoIdentificacionExtranjero { get; set; } = "";
    public bool ClienteComunitario { get; set; }
    public bool ClienteExtracomunitario { get; set; }
    public bool ClienteTerritorioSinIva { get; set; }

    public List<LineaDesgloseVerifactu> Desglose { get; set; } = new();
    /// <summary>Bases más cuotas; la retención va aparte.</summary>
    public decimal ImporteTotal { get; set; }
    public decimal RetencionIrpf { get; set; }

    public string FacturaRectificadaNumero { get; set; } = "";
    public DateTime? FacturaRectificadaFecha { get; set; }
    public List<FacturaSustituidaRef> FacturasSustituidas { get; set; } = new();
    /// <summary>Solo si es distinta (anterior) de la de expedición, salvo en la F3.</summary>
    public DateTime? FechaOperacion { get; set; }

    public bool EsRectificativa => (TipoFactura ?? "").StartsWith("R", StringComparison.OrdinalIgnoreCase);
    public bool EsSustitutiva => string.Equals(TipoFactura, "F3", StringComparison.OrdinalIgnoreCase);

    public decimal SumaBases => Desglose.Sum(l => l.Base);
    public decimal SumaCuotas => Desglose.Sum(l => l.Cuota);
    public decimal SumaRecargos => Desglose.Sum(l => l.CuotaRecargo);
}
