namespace SolvaDor.Shared.Datos;

/// <summary>Terceros fantasma de demostración.</summary>
public sealed record TerceroDemostracion(
    string Codigo, string Nombre, string Nif, string Telefono, string Mail,
    string CodRepresentante, string CodTipoPago, string CodFormaPago, string CodIva,
    decimal Riesgo, string DescuentoEnLinea, decimal DescuentoComercial, decimal DescuentoPP,
    int Dia1Pago, int Dia2Pago, int PorcentajeIrpf)
{
    /// <summary>Razón social fiscal = Nombre.</summary>
    public string NombreFiscal => Nombre;
}

/// <summary>Direcciones de destino para albaranes fantasma.</summary>
public sealed record DireccionDemostracion(
    string CodTercero, string CodDireccion, string Destinatario,
    string Direccion, string CodPostal, string Telefono);

/// <summary>Subcuentas contables de la <c>cuenta_explo</c> fantasma.</summary>
public sealed record SubcuentaDemostracion(string Codigo, string Titulo, string Marca);

/// <summary>Precios reflejados en la <c>tarifa</c> fantasma.</summary>
public sealed record TarifaDemostracion(
    string CodCliGru, string CodArticulo, string CodFamilia, string CodSubFamilia, decimal Precio);
