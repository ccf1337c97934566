/*
 * Declares customer data access: the full customer list, a generic lookup made of fields plus
 * rows, and one update that writes the editable columns of a customer.
 */
using System.Collections.Generic;

namespace SolvaDor.Modules.Clientes.Repositories;

public interface IClienteRepository
{
    /// <summary>
    /// Types are fully qualified because this file imports only System.Collections.Generic.
    /// </summary>
    List<SolvaDor.Modules.Clientes.Models.Cliente> ObtenerTodos();
    List<SolvaDor.Shared.Models.LookupField> ObtenerCamposClientes();
    /// <summary>
    /// Takes a field list as input, so it pairs with ObtenerCamposClientes: fetch the fields first,
    /// then request rows for them.
    /// </summary>
    List<SolvaDor.Shared.Models.LookupRow> ObtenerFilasClientes(List<SolvaDor.Shared.Models.LookupField> fields);

    /// <summary>
    /// codClienteOriginal picks the record to change. The last two parameters are optional:
    /// centroCosteDefecto defaults to an empty string and mailEnvio to null, so callers may leave
    /// them out.
    /// </summary>
    void ActualizarClienteBasico(
        string codClienteOriginal,
        string nombre,
        string nif,
        string telefono,
        string fax,
        string mail,
        string web,
        string personaContacto,
        string cargoContacto,
        string observaciones,
        string codDireccion,
        string codDireccionEnvio,
        string codZona,
        string codGrupo,
        string tipoTarifa,
        string descuentoEnLinea,
        string descuentoComercial,
        string descuentoPP,
        string codFormaPago,
        string codTipoPago,
        string dia1Pago,
        string dia2Pago,
        string codMoneda,
        string riesgo,
        string codRepresentante,
        string codAgenciaTransporte,
        string codIva,
        string contrapartida,
        string codCuentaBancaria,
        bool modolva,
        bool reEquivalencia,
        bool puntoVerde,
        bool albaranInverso,
        bool sujetoPasivo,
        bool comunitario,
        bool retencionGarantia,
        string porcentajeRetenGarantia,
        string observaciones1,
        string fechaBaja,
        string tipoNif,
        bool dadoDeBaja,
        string centroCosteDefecto = "",
        string? mailEnvio = null
    );
}
