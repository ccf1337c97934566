using System.Globalization;

namespace SolvaDor.Shared.Documentos;

/// <summary>
/// La SITUACIÓN de una factura de proveedor por los lados que deciden con ella: si es HIJA de albarán o NACIÓ
/// directa, cuántos albaranes la señalan, si tiene RECIBOS, si alguno está PAGADO y si está CONTABILIZADA. La
/// BD no se pregunta aquí: la pone quien pregunta.
/// </summary>
/// <remarks>
/// LIGERA a propósito: sin BD ni interfaz, para que las reglas se prueben solas y las compartan varias pantallas.
/// </remarks>
public sealed class SituacionFacturaDeProveedor
{
    /// <summary>El origen de la factura.</summary>
    public required OrigenFacturaProveedor Origen { get; init; }

    /// <summary>Cuántos albaranes de proveedor la señalan; 0 = directa.</summary>
    public required int AlbaranesQueLaSenalan { get; init; }

    /// <summary>Si la factura TIENE recibos (salen en el mensaje de qué se va a borrar con ella).</summary>
    public required bool TieneRecibos { get; init; }

    /// <summary>Si ALGUNO de sus recibos está pagado (no se deshace una factura con pagos).</summary>
    public required bool AlgunReciboPagado { get; init; }

    /// <summary>Si ya está contabilizada (mientras lo esté no se deshace: hay que descontabilizarla primero).</summary>
    public required bool EstaContabilizada { get; init; }
}

/// <summary>Si se puede y por qué: si puede, «SePuede»; si no, el porqué ya escrito, para pintarlo tal cual.</summary>
public sealed class DecisionSobreLaFactura
{
    /// <summary>Si se puede hacer lo que se preguntó.</summary>
    public bool SePuede { get; init; }

    /// <summary>El porqué en lenguaje de la pantalla, para cuando no se puede ("" si se puede).</summary>
    public string PorQueNo { get; init; } = "";
}

/// <summary>
/// Las reglas de la FACTURA DE PROVEEDOR, para UNA factura.
/// </summary>
public static class ReglasFacturaDeProveedor
{
    /// <summary>
    /// El origen de la factura SEGÚN CUÁNTOS ALBARANES LA SEÑALAN: ninguno, directa; uno o más, de albarán.
    /// </summary>
    public static OrigenFacturaProveedor OrigenSegunLosAlbaranes(int albaranesQueLaSenalan)
        => albaranesQueLaSenalan <= 0 ? OrigenFacturaProveedor.Directa : OrigenFacturaProveedor.DeAlbaran;

    /// <summary>
    /// Si una factura de proveedor se puede editar sin más, o —si es DE ALBARÁN— hay que CORREGIR EL ALBARÁN y
    /// no ella.
    /// </summary>
    public static DecisionSobreLaFactura PuedeEditarse(SituacionFacturaDeProveedor situacion)
    {
        // Unlike the duplication rules, a missing situation here is a programming error and
        // throws.
        if (situacion is null) throw new ArgumentNullException(nameof(situacion));

        // Anything that is not DeAlbaran can be edited with no further check, recibos included.
        if (situacion.Origen != OrigenFacturaProveedor.DeAlbaran)
            return new DecisionSobreLaFactura { SePuede = true };

        // Sale de UN albarán o reúne varios: el porqué los nombra.
        return new DecisionSobreLaFactura
        {
            PorQueNo = situacion.AlbaranesQueLaSenalan == 1
                ? "Esta factura sale de un albarán de proveedor, y sus líneas son las de ese albarán. Para cambiar algo hay que deshacer la factura (el albarán vuelve a quedar pendiente), corregir el albarán y volver a facturarlo."
                : "Esta factura agrupa " + situacion.AlbaranesQueLaSenalan.ToString(CultureInfo.InvariantCulture) + " albaranes de proveedor, y sus líneas son las de esos albaranes. Para cambiar algo hay que deshacer la factura (los albaranes vuelven a quedar pendientes), corregir el que haga falta y volver a facturar.",
        };
    }

    /// <summary>
    /// Si se puede DESHACER la factura: que NO tenga recibos PAGADOS, que NO esté contabilizada y que salga de
    /// algún albarán.
    /// </summary>
    /// <remarks>
    /// Un recibo pagado ya movió el banco, y deshacer la factura dejaría un pago a un proveedor sin factura
    /// detrás; una ya contabilizada ya hizo sus asientos, y el programa no deshace un asiento por su cuenta.
    /// </remarks>
    public static DecisionSobreLaFactura PuedeDeshacerse(SituacionFacturaDeProveedor situacion)
    {
        // The order sets which reason is shown: a paid receipt first, then bookkeeping, then
        // origin, so a direct invoice that is also booked gets the bookkeeping reason.
        if (situacion is null) throw new ArgumentNullException(nameof(situacion));

        if (situacion.AlgunReciboPagado)
            return new DecisionSobreLaFactura { PorQueNo = "No se puede deshacer: esta factura ya tiene algún recibo PAGADO. Deshacerla dejaría un pago al proveedor sin factura detrás, y eso descuadra la cartera y el banco. Primero hay que deshacer el pago en Cartera." };

        if (situacion.EstaContabilizada)
            return new DecisionSobreLaFactura { PorQueNo = "No se puede deshacer: esta factura ya está CONTABILIZADA. El programa no borra un asiento por su cuenta. Primero hay que descontabilizarla, y después se podrá deshacer." };

        // A direct invoice cannot be undone because there is no delivery note to go back to; it is
        // edited instead.
        if (situacion.Origen != OrigenFacturaProveedor.DeAlbaran)
            return new DecisionSobreLaFactura { PorQueNo = "Esta factura no sale de ningún albarán, así que no hay nada a lo que volver. Es un alta directa y se puede corregir editándola." };

        return new DecisionSobreLaFactura { SePuede = true };
    }

    /// <summary>
    /// El texto de la CONFIRMACIÓN de «Deshacer factura», con el de los albaranes y el de lo que se borra.
    /// </summary>
    public static string TextoDeLaConfirmacion(SituacionFacturaDeProveedor situacion, string numeroFactura)
    {
        // Does not check PuedeDeshacerse again; the caller must have asked it first.
        if (situacion is null) throw new ArgumentNullException(nameof(situacion));

        // Lo que vuelve a quedar pendiente y lo que se lleva por delante, que son dos cosas distintas: los
        // albaranes VUELVEN a quedar pendientes, sus recibos se borran.
        var albaranes = situacion.AlbaranesQueLaSenalan == 1
            ? "el albarán volverá a quedar pendiente de facturar"
            : "los " + situacion.AlbaranesQueLaSenalan.ToString(CultureInfo.InvariantCulture) + " albaranes volverán a quedar pendientes de facturar";

        // Saying the receipts are unpaid assumes PuedeDeshacerse has already ruled out paid ones.
        var recibos = situacion.TieneRecibos
            ? " Se borrarán también sus recibos, que no están pagados."
            : "";

        // A null invoice number comes out as empty text, not as an exception.
        return "Se va a deshacer la factura de proveedor " + (numeroFactura ?? "").Trim() + ": " + albaranes + "." + recibos + " El stock NO se mueve, porque lo movió el albarán y el albarán se queda." + Environment.NewLine + Environment.NewLine + "¿Seguir?";
    }
}
