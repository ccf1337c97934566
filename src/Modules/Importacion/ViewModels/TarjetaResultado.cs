/*
 * Holds one result card as three ready-to-display strings: number, text and class.
 */
namespace SolvaDor.Modules.Importacion.ViewModels;

public sealed record TarjetaResultado(string Numero, string Texto, string Clase);
