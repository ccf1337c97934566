/*
 * Holds one entry's invoice fields alongside its Huella and the preceding entry's Huella, series
 * number and date, as immutable data.
 */
namespace SolvaDor.Shared.Datos;

/// <summary>
/// Dates are plain strings with no parsing or format check, and two instances are equal only when
/// every field matches.
/// </summary>
public sealed record RegistroDemostracion(
    int Orden,
    string NumSerieFactura,
    string NumFactura,
    string Seccion,
    string FechaExpedicion,
    string TipoFactura,
    decimal CuotaTotal,
    decimal ImporteTotal,
    string FechaHoraGeneracion,
    string Huella,
    string HuellaAnterior,
    string NumSerieAnterior,
    string FechaAnterior,
    bool PrimerRegistro,
    string CodCliente);
