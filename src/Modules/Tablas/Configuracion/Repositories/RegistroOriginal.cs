/*
 * Holds, as init-only values, the fields of one stored record: its order, issuer NIF, record type,
 * invoice number and date, amounts, sending state, customer and invoice references, section and
 * XML. Its text fields default to empty text rather than null.
 */
using System.Data.Common;
using System.Data.OleDb;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Repositories;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

internal sealed class RegistroOriginal
{
    public int Orden { get; init; }
    public string NifEmisor { get; init; } = "";
    public string TipoRegistro { get; init; } = "";
    public string NumSerieFactura { get; init; } = "";
    public string FechaExpedicion { get; init; } = "";
    public string TipoFactura { get; init; } = "";
    public decimal CuotaTotal { get; init; }
    public decimal ImporteTotal { get; init; }
    public string Estado { get; init; } = "";
    public string CodCliente { get; init; } = "";
    public string NumFactura { get; init; } = "";
    public string Seccion { get; init; } = "";
    public string Xml { get; init; } = "";
}
