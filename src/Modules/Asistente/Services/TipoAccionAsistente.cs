/*
 * Kinds of action the assistant can request, from none to opening, printing or filtering records.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Modules.Asistente.Services;

public enum TipoAccionAsistente
{
    Ninguna,
    AbrirCliente,
    AbrirProveedor,
    AbrirArticulo,
    Imprimir,
    AbrirVentana,
    FiltrarClientes,
    FiltrarProveedores,
    FiltrarArticulos
}
