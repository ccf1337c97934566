namespace SolvaDor.Shared.Importacion.Destinos;

/// <summary>Qué se importa: el tipo que se elige en el primer paso del asistente.</summary>
public enum TipoTercero
{
    Cliente,
    Proveedor,
    Acreedor,
    Articulo,
    Subcuenta,
    Asiento,
    Apertura,
    RecibosClientes,
    RecibosProveedores,
}

/// <summary>Cómo se guarda un destino: fichas sueltas, clientes o proveedores por grupos, asientos, apertura o recibos.</summary>
public enum ModoDestino
{
    Fichas,
    Clientes,
    Proveedores,
    Asientos,
    Apertura,
    Recibos,
}

/// <summary>A qué tabla va un campo del destino.</summary>
public enum TablaCampo
{
    Ficha,
    Direccion,
    CuentaBancaria,
    Stock,
    /// <summary>No se guarda: solo sirve para comprobar otro campo (la población contra el CP).</summary>
    SoloComprobar,
}

/// <summary>El tipo de un campo, que decide cómo se limpia y se comprueba su valor.</summary>
public enum TipoCampo
{
    Texto,
    TextoLargo,
    Numero,
    Entero,
    Fecha,
    SiNo,
    CodigoFicha,
    CodigoMaestro,
    CodigoPropio,
    CodigoPostal,
    Poblacion,
    Provincia,
    Pais,
    Nif,
    Telefono,
    Email,
    Web,
    Iban,
    Bic,
    CuentaContable,
}
