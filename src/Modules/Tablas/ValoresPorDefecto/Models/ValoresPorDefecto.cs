/*
 * Holds one company's default settings as a flat set of typed properties that the repository fills
 * from, and saves to, the columns of the Defecto table, matching each property name to a column
 * name without regard to case. Strings start as empty text rather than null, with language and the
 * invoice total mode given their own starting values. Clone gives an independent copy, because
 * every member is a value type, a nullable date or an immutable string.
 */
using System;

namespace SolvaDor.Modules.Tablas.ValoresPorDefecto.Models;

/// <summary>
/// Renaming a property changes which column it reads and writes, because the repository pairs
/// properties with columns by name alone.
/// </summary>
public sealed class ValoresPorDefecto
{
    public short Salida { get; set; }

    public string Seccion { get; set; } = "";

    /// <summary>
    /// Nullable so the value can be left unset; the repository never counts a date as a set value
    /// when its column is missing.
    /// </summary>
    public DateTime? FechaActual { get; set; }

    public string CodAlmacen { get; set; } = "";

    public string CodEjercicio { get; set; } = "";

    public string CodPais { get; set; } = "";

    public string TipoIva { get; set; } = "";

    public string CodFormaPago { get; set; } = "";

    public string CodTipoPago { get; set; } = "";

    public bool UsarIRPF { get; set; }

    public bool IconosNuevos { get; set; }

    public bool AvisarCambioNumero { get; set; }

    public bool BuscaAvanzada { get; set; }

    public bool BarraOrdenarPorCodigo { get; set; }

    public bool OrigenVenta { get; set; }

    public bool TPV1 { get; set; }

    public bool ArticulosSonServicios { get; set; }

    public bool PreguntarAntesDeFacturar { get; set; }

    public bool FactProveedor { get; set; }

    public string CodAgencia { get; set; } = "";

    public bool PitarNoStock { get; set; }

    public bool MensajeLotes { get; set; }

    public bool FactDifRepr { get; set; }

    public bool StockSumado { get; set; }

    public bool PersonaFisica { get; set; }

    public bool Ventas2500 { get; set; }

    public bool Centenas { get; set; }

    public bool AvisarFaltaIva { get; set; }

    public bool CambioPuntoComaArticulo { get; set; }

    public bool ForzarContrato { get; set; }

    public bool ComprobarNumDigCu { get; set; }

    public bool PreguntarConceptoAsientos { get; set; }

    public bool PreguntarImprimirFacturasDirect { get; set; }

    public bool DescStockAlbaran { get; set; }

    public string TamLetra { get; set; } = "";

    public string ColorBarra { get; set; } = "";

    public bool EncuestaSatisfaccion { get; set; }

    public bool lineaComision { get; set; }

    public bool ModoTPVPedidos { get; set; }

    public string EstadoArticulos { get; set; } = "";

    public bool MensajeRecibosRemesa { get; set; }

    public string CodTipoArticulo { get; set; } = "";

    public bool PedidosRiesgo { get; set; }

    public bool NomComRemesa { get; set; }

    public string CodCliVarios { get; set; } = "";

    public string CuentaTpvEfectivo { get; set; } = "";

    public string CuentaTpvTarjeta { get; set; } = "";

    public string CodProVarios { get; set; } = "";

    public bool CarteraAvisoRecibos { get; set; }

    public bool Pdte1 { get; set; }

    public bool Pdte2 { get; set; }

    public bool Pdte3 { get; set; }

    public bool Pdte4 { get; set; }

    public bool Pdte5 { get; set; }

    public bool Pdte6 { get; set; }

    public bool Vitacora { get; set; }

    public bool VitacoraClientes { get; set; }

    public bool VitacoraProveedores { get; set; }

    public bool VitacoraArticulos { get; set; }

    public string FuenteLetra { get; set; } = "";

    /// <summary>
    /// The repository also puts "es-ES" back after loading if the stored value comes back blank or
    /// whitespace.
    /// </summary>
    public string Idioma { get; set; } = "es-ES";

    public bool CargarVozAlIniciar { get; set; }

    public bool AbrirVentanasMaximizadas { get; set; }

    public bool IvaSoportadoNoDeducible { get; set; }

    public bool BarraPlegable { get; set; }

    public bool BarraSiempreEncima { get; set; }

    public bool BarraOcultarTitulo { get; set; }

    public bool OcultarComisionDocumentos { get; set; }

    public bool MostrarCosteDocumentos { get; set; }

    public bool MostrarMargenDocumentos { get; set; }

    public bool MargenConComision { get; set; }

    /// <summary>
    /// The repository's initial values do not set this, so a fresh or empty-table load still gets
    /// "E" from this initializer.
    /// </summary>
    public string ModoTotalConIvaFacturaDirecta { get; set; } = "E";

    public string WelbevioUrl { get; set; } = string.Empty;

    /// <summary>
    /// The repository encrypts this value before writing it unless it is already encrypted, and it
    /// loads whatever the column holds without decrypting it.
    /// </summary>
    public string WelbevioClave { get; set; } = string.Empty;

    /// <summary>
    /// Zero means unset: when the column is missing, 0 is not reported as lost but any other number
    /// is.
    /// </summary>
    public int WelbevioTiempoMaximo { get; set; }

    /// <summary>
    /// MemberwiseClone is enough here because no property refers to a shared mutable object, so
    /// editing the copy leaves the original unchanged.
    /// </summary>
    public ValoresPorDefecto Clone()
    {
        return (ValoresPorDefecto)MemberwiseClone();
    }
}
