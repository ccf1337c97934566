/*
 * Two-value fiscal class of an article: a good or a service.
 */
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Articulos.Services;

public enum ClaseFiscalArticulo
{
    Bien,
    Servicio
}
