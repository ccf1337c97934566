/*
 * Declares three immutable positional records for demo data: pending receipts, dated movements
 * grouped by lot, and pattern rules. They hold values only, with value equality and no logic.
 */
namespace SolvaDor.Shared.Datos;

public sealed record ReciboPendienteDemo(
    bool EsCliente,
    string CodTercero,
    string Nombre,
    string NumFactura,
    int NumRecibo,
    decimal Importe,
    DateTime Vencimiento);

public sealed record MovimientoDemo(
    int Lote,
    DateTime Fecha,
    string Concepto,
    decimal Importe,
    string Referencia,
    string QueSePrueba);

public sealed record ReglaDemo(
    string Patron,
    string TipoMovimiento,
    string CodCuenta,
    bool Automatica);
