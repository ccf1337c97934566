namespace SolvaDor.Shared.Datos;

using System.Runtime.CompilerServices;

/// <summary>
/// El riesgo que ya tiene usado un cliente, por partes.
/// </summary>
/// <param name="PedidosPendientes">Los pedidos que aún no se han servido.</param>
/// <param name="AlbaranesSinFacturar">Los albaranes que todavía no ha recogido ninguna factura.</param>
/// <param name="RecibosPendientes">Lo facturado y aún no cobrado.</param>
/// <remarks>
/// Es un valor: dos riesgos son iguales cuando lo son sus tres partes, y no se
/// puede cambiar una vez creado.
/// </remarks>
public sealed record RiesgoUsadoCliente(
    decimal PedidosPendientes,
    decimal AlbaranesSinFacturar,
    decimal RecibosPendientes)
{
    /// <summary>
    /// El riesgo total — la suma de los tres.
    /// </summary>
    public decimal Total => PedidosPendientes + AlbaranesSinFacturar + RecibosPendientes;

    /// <summary>
    /// El cliente que no debe nada.
    /// </summary>
    public static RiesgoUsadoCliente Cero => new(0, 0, 0);
}

/// <summary>
/// Qué pasa con un documento de venta cuando el cliente tiene un bloqueo o
/// supera su límite de crédito. Es una regla sin catálogos ni conexiones, para
/// que todas las pantallas que lo comprueban decidan lo mismo.
/// </summary>
public static class RiesgoDelCliente
{
    /// <summary>
    /// «Hay límite» — un límite en cero, o negativo, no bloquea nada.
    /// </summary>
    public static bool TieneLimite(decimal limite)
    {
        // A zero limit is read as "no limit", not as "no credit".
        return limite > decimal.Zero;
    }

    /// <summary>
    /// Lo que le pasa a un documento. El bloqueo preventivo cierra pedidos,
    /// albaranes y facturas; el bloqueo por riesgo cierra albaranes y facturas
    /// solo si el cliente tiene límite y lo supera. Los presupuestos no se
    /// bloquean nunca.
    /// </summary>
    /// <param name="tipo">El documento que se estaba guardando.</param>
    /// <param name="bloquearPorRiesgo">Si la ficha pide vigilar el riesgo.</param>
    /// <param name="bloqueoPreventivo">Si la ficha tiene el bloqueo preventivo.</param>
    /// <param name="limite">El límite de crédito, en euros.</param>
    /// <param name="usado">
    /// El riesgo que ya tiene usado, en euros; solo se calcula cuando hace falta.
    /// </param>
    public static BloqueoDeDocumento Bloqueo(
        TipoDeDocumentoDeVenta tipo,
        bool bloquearPorRiesgo,
        bool bloqueoPreventivo,
        decimal limite,
        Func<decimal> usado)
    {
        // The preventive block is checked first and takes priority over the risk check; quotes
        // fall outside both checks.
        if (bloqueoPreventivo && tipo is TipoDeDocumentoDeVenta.Pedido
                                      or TipoDeDocumentoDeVenta.Albaran
                                      or TipoDeDocumentoDeVenta.Factura)
        {
            return BloqueoDeDocumento.Preventivo;
        }

        // Short-circuit evaluation means usado() is only called for delivery notes or invoices
        // with risk checking on and a positive limit.
        if (bloquearPorRiesgo
            && (tipo is TipoDeDocumentoDeVenta.Albaran or TipoDeDocumentoDeVenta.Factura)
            && TieneLimite(limite)
            && SePasaDelLimite(limite, usado()))
        {
            return BloqueoDeDocumento.PorRiesgo;
        }

        return BloqueoDeDocumento.Ninguno;
    }

    /// <summary>
    /// Se pasa si hay límite y lo usado lo supera.
    /// </summary>
    public static bool SePasaDelLimite(decimal limite, decimal usado)
    {
        // Equalling the limit does not exceed it: with a limit of 1000 and 1000 used, there is no
        // block.
        return TieneLimite(limite) && usado > limite;
    }

    /// <summary>
    /// CUÁNTO SE PASA, o cero si no se pasa.
    /// </summary>
    public static decimal Exceso(decimal limite, decimal usado)
    {
        if (!SePasaDelLimite(limite, usado)) return decimal.Zero;
        // With a limit of 1000 and 1250 used, the excess is 250.
        return usado - limite;
    }

    /// <summary>
    /// Lo que le queda hasta el límite (negativo si lo supera), o null si no
    /// tiene límite.
    /// </summary>
    public static decimal? MargenQueQueda(decimal limite, decimal usado)
    {
        if (!TieneLimite(limite)) return null;
        // With a limit of 1000 and 1250 used, the margin is -250.
        return limite - usado;
    }

    /// <summary>
    /// El límite de crédito a partir del texto de la ficha.
    /// </summary>
    public static decimal LeerLimite(string? textoDelLimite)
    {
        return NumeroDeTexto.Leer(textoDelLimite);
    }
}
