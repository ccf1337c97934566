namespace SolvaDor.Shared.SoporteWhatsApp;

/// <summary>
/// Lo que el motor de soporte (<see cref="MotorSoporteWhatsApp"/>) lee y apunta de la empresa. El
/// programa lo implementa sobre su base de datos (AccessSoporteWhatsAppRepository).
/// </summary>
public interface IDatosSoporteWhatsApp
{
    IReadOnlyList<ContactoWhatsApp> LeerContactosConAcceso();
    IReadOnlyList<LineaVendida> LeerLineasVendidas(string codCliente);
    IReadOnlyList<DocumentoCliente> LeerDocumentos(string codCliente, TipoDocumentoWhatsApp tipo);
    IReadOnlyList<ReciboPendiente> LeerRecibosPendientes(string codCliente);
    IReadOnlyList<PedidoCliente> LeerPedidos(string codCliente);
    bool ContestarPagosPendientes();
    string ContactoDeLaEmpresa();
    int ContarReenviosDesde(string telefono, DateTime desde);
    void Registrar(RegistroSoporte registro);
}
