namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que le pasa a la cuenta de un artículo al contabilizar la factura.</summary>
public enum LoQueLePasaALaCuenta
{
    SeUsa,
    NoExiste,
    NoSirve,
    Vacia,
}
