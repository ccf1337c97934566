/*
 * Demo records for receipts, ledger lines and journal entries. An entry keeps its lines in a list
 * and recomputes its debit and credit totals from it on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Datos;

public sealed record ReciboDemostracion(
    string Seccion,
    string NumFactura,
    int NumRecibo,
    string CodTercero,
    DateTime FechaEmision,
    DateTime FechaVencimiento,
    decimal Importe,
    string CodPago,
    string CodRepresentante,
    bool Cobrado,
    bool EsCompra)
{
    /// <summary>
    /// Overdue only when unpaid and the due date is strictly before the day part of hoy, so a
    /// receipt due today is not overdue.
    /// </summary>
    public bool EstaVencido(DateTime hoy) =>
        !Cobrado && FechaVencimiento < hoy.Date;

    public DateTime? FechaCobro   { get; init; }
    public int       Asiento      { get; init; }
    public DateTime? FechaAsiento { get; init; }
    /// <summary>
    /// Any entry number above zero counts as posted.
    /// </summary>
    public bool      Contabilizado => Asiento > 0;
}

public sealed record ApunteDemostracion(
    DateTime FechaAsiento,
    int Asiento,
    int Apunte,
    string Seccion,
    string CodCuenta,
    string Descripcion,
    decimal Debe,
    decimal Haber,
    string CentroCoste = "");

public sealed record AsientoDemostracion(
    DateTime FechaAsiento,
    int Asiento,
    string Seccion,
    string Tipo)
{
    public List<ApunteDemostracion> Apuntes { get; } = new();

    public decimal TotalDebe  => Apuntes.Sum(a => a.Debe);
    public decimal TotalHaber => Apuntes.Sum(a => a.Haber);
    /// <summary>
    /// The difference is rounded to two decimals, so 100.004 against 100.00 balances, and so does
    /// an entry with no lines.
    /// </summary>
    public bool    Cuadra     => Math.Round(TotalDebe - TotalHaber, 2) == 0m;
}
