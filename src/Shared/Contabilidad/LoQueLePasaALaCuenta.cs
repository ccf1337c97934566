namespace SolvaDor.Shared.Contabilidad;

/// <summary>Por qué no sirve una cuenta para contabilizar una factura (el valor por defecto: sirve).</summary>
public enum LoQueLePasaALaCuenta
{
    Sirve,
    NoEsDelGrupo6Ni7,
    EsLaDelTercero,
    NoHayNingunaQueSirva,
}
