/*
 * Copies seven fields of a dynamically typed address object onto the view model, passing each to
 * SetIfExists by name as a string.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.ViewModels;
using SkiaSharp;

namespace SolvaDor.Modules.Clientes.Views;

public partial class ClientesWindow : Window
{
    /// <summary>
    /// Because direccion is dynamic, each member is looked up at runtime, so an object lacking any
    /// of these members fails at that line.
    /// </summary>
    private static void AplicarDireccionComercial(ClientesViewModel vm, dynamic direccion)
    {
        // A null member becomes an empty string instead of null, and a number such as 3 becomes
        // "3".
        SetIfExists(vm, "CodDireccion", direccion.CodDireccion?.ToString() ?? string.Empty);
        SetIfExists(vm, "Destinatario", direccion.Destinatario?.ToString() ?? string.Empty);
        SetIfExists(vm, "Direccion", direccion.Direccion?.ToString() ?? string.Empty);
        SetIfExists(vm, "CodPostal", direccion.CodPostal?.ToString() ?? string.Empty);
        SetIfExists(vm, "Poblacion", direccion.Poblacion?.ToString() ?? string.Empty);
        SetIfExists(vm, "Provincia", direccion.Provincia?.ToString() ?? string.Empty);
        SetIfExists(vm, "CodPais", direccion.CodPais?.ToString() ?? string.Empty);
    }
}
