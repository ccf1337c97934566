namespace SolvaDor.Modules.Bancos.Models;

///<summary>
///Mapeo aprendido por el usuario entre un texto del extracto y alguien
///de la base de datos (cliente o proveedor).
///</summary>
public sealed class AliasConciliacion
{
    public int  CodAlias     { get; set; }
    /// <summary>
    /// Tells whether CodTercero is read as a customer code or a supplier code.
    /// </summary>
    public bool EsCliente    { get; set; } = false;   // true: el tercero seleccionado es un cliente

    public string PatronConcepto { get; set; } = string.Empty;
    public string CodTercero     { get; set; } = string.Empty;
    public string NombreTercero  { get; set; } = string.Empty;
    public bool   Activa         { get; set; } = true;

    /// <summary>
    /// MemberwiseClone gives a shallow copy; every field is a value type or an immutable string, so
    /// editing the copy leaves the original untouched.
    /// </summary>
    public AliasConciliacion Clone() => (AliasConciliacion)MemberwiseClone();
}
