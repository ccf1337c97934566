/*
 * Holds operating options read from the Defecto row: init-only flags and a few text values, each
 * defaulting to false or empty. That is also what the repository produces when a column is
 * missing, null, blank or unreadable. The class only carries values, and nothing here checks or
 * combines them. Flags are read leniently, so a column holding 1, -1, "Sí" or "true" sets them.
 */
namespace SolvaDor.Shared.Context;

public sealed class OpcionesOperativasContext
{
    public bool IconosNuevos { get; init; }
    public string TamLetra { get; init; } = string.Empty;
    public string ColorBarra { get; init; } = string.Empty;
    public bool AvisarCambioNumero { get; init; }
    public bool BuscaAvanzada { get; init; }
    public bool BarraOrdenarPorCodigo { get; init; }
    public bool OrigenVenta { get; init; }
    public bool Tpv1 { get; init; }
    public bool FactProveedor { get; init; }
    public bool PitarNoStock { get; init; }
    public bool MensajeLotes { get; init; }
    public bool FactDifRepr { get; init; }
    public bool StockSumado { get; init; }
    public bool PersonaFisica { get; init; }
    public bool Ventas2500 { get; init; }
    /// <summary>
    /// Codes and account strings are kept as trimmed text, exactly as stored.
    /// </summary>
    public string CodCliVarios { get; init; } = string.Empty;
    public string CuentaTpvEfectivo { get; init; } = string.Empty;
    public string CuentaTpvTarjeta { get; init; } = string.Empty;
    public string CodProVarios { get; init; } = string.Empty;
    public bool Centenas { get; init; }
    public bool AvisarFaltaIva { get; init; }
    public bool CambioPuntoComaArticulo { get; init; }
    public bool ForzarContrato { get; init; }
    public bool ComprobarNumDigCu { get; init; }
    public bool PreguntarConceptoAsientos { get; init; }
    public bool PreguntarImprimirFacturasDirect { get; init; }
    public string FuenteLetra { get; init; } = string.Empty;
    public bool DescStockAlbaran { get; init; }
    public bool EncuestaSatisfaccion { get; init; }
    /// <summary>
    /// Filled from the column "lineaComision". The lookup ignores case, so its lower-case first
    /// letter does not matter.
    /// </summary>
    public bool LineaComision { get; init; }
    public bool ModoTpvPedidos { get; init; }
    public bool AbrirVentanasMaximizadas { get; init; }
    public bool IvaSoportadoNoDeducible { get; init; }
    public bool BarraPlegable { get; init; }
    public bool BarraSiempreEncima { get; init; }
    public bool BarraOcultarTitulo { get; init; }
    public bool OcultarComisionDocumentos { get; init; }
    public bool MostrarCosteDocumentos { get; init; }
    public bool MostrarMargenDocumentos { get; init; }
    public bool MargenConComision { get; init; }
}
