namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>Los documentos de un cliente por los que se puede preguntar.</summary>
public enum TipoDocumentoWhatsApp
{
    Presupuesto,
    Pedido,
    Albaran,
    Factura,
}

/// <summary>Qué quiere quien escribe (<see cref="InterpreteWhatsApp"/>).</summary>
public enum IntencionWhatsApp
{
    NoEntendida,
    Menu,
    HablarConPersona,
    PrecioVendido,
    ListarDocumentos,
    ReenviarDocumento,
    FacturasPendientes,
    EntregasPrevistas,
}

/// <summary>Si un teléfono corresponde a un contacto con acceso, a varios clientes o a ninguno.</summary>
public enum ResultadoIdentificacion
{
    SinAcceso,
    Reconocido,
    Ambiguo,
}

/// <summary>Cómo acabó la atención de un mensaje; se apunta en el registro del soporte.</summary>
public enum ResultadoSoporte
{
    Contestado,
    Menu,
    Persona,
    NoEntendido,
    NoEncontrado,
    NoDisponible,
    PagosNoDisponibles,
    ReenvioPreparado,
    LimiteReenvios,
    SinCorreo,
    SinAcceso,
    Ambiguo,
    ElegirCliente,
    ClienteElegido,
}
