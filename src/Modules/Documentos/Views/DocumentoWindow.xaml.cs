/*
 * Builds display templates for the numeric columns of the document window: each entry in the
 * static array wraps a bound field name in a template that creates a right-aligned TextBlock for
 * that field.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolvaDor.Modules.Documentos.Views;

public partial class DocumentoWindow : Window {
    private static readonly FuncDataTemplate<object>[] PlantillasCeldasNumericas =
    {
        CeldaNumerica("CantidadServida"),
        CeldaNumerica("Precio"),
        CeldaNumerica("Comision"),
        CeldaNumerica("Total"),
        CeldaNumerica("ImporteBruto"),
        CeldaNumerica("ImporteDescuento"),
        CeldaNumerica("BaseImponible"),
        CeldaNumerica("CuotaIva"),
        CeldaNumerica("CuotaRecargo"),
        CeldaNumerica("CosteVisible"),
        CeldaNumerica("MargenVisible"),
        CeldaNumerica("ImporteComision"),
        CeldaNumerica("Cantidad"),
        CeldaNumerica("Precio"),
        CeldaNumerica("Total"),
    };

    /// <summary>
    /// The template ignores the item and name scope it is given, so the binding resolves against
    /// the cell's data context, and each call yields a fresh TextBlock rather than a shared
    /// control.
    /// </summary>
    private static FuncDataTemplate<object> CeldaNumerica(string campo) =>
        new FuncDataTemplate<object>((_, _) => CrearCeldaNumerica(campo));

    private static TextBlock CrearCeldaNumerica(string campo)
    {
        var texto = new TextBlock();
        // ReflectionBinding resolves the property by name at runtime, so a misspelled field is not
        // caught at compile time.
        texto.Bind(TextBlock.TextProperty, new ReflectionBinding(campo));
        texto.TextAlignment = TextAlignment.Right;
        texto.HorizontalAlignment = HorizontalAlignment.Stretch;
        texto.VerticalAlignment = VerticalAlignment.Center;
        return texto;
    }
}
