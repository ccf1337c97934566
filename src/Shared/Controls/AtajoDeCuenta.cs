using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolvaDor.Modules.Tablas.Configuracion;

namespace SolvaDor.Shared.Controls;

/// <summary>
/// El atajo de cuenta contable escrito en un campo de código de cuenta se
/// despliega en cuanto el campo deja de tener el foco o se pulsa Intro.
/// </summary>
public static class AtajoDeCuenta
{
    public static readonly AttachedProperty<bool> ActivoProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "Activo", typeof(AtajoDeCuenta), defaultValue: false);

    public static bool GetActivo(TextBox caja) => caja.GetValue(ActivoProperty);

    public static void SetActivo(TextBox caja, bool valor) => caja.SetValue(ActivoProperty, valor);

    static AtajoDeCuenta()
    {
        ActivoProperty.Changed.AddClassHandler<TextBox>((caja, e) =>
        {
            // Removing the handlers first means setting true twice never adds them twice, and
            // setting false takes them off.
            caja.LostFocus -= AlSalir;
            caja.KeyDown -= AlPulsar;
            if (e.NewValue is bool quiere && quiere)
            {
                caja.LostFocus += AlSalir;
                caja.KeyDown += AlPulsar;
            }
        });
    }

    private static void AlSalir(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox caja) Expandir(caja);
    }

    // Intro confirma lo tecleado sin salir de la caja: también se despliega al momento.
    private static void AlPulsar(object? sender, KeyEventArgs e)
    {
        // The event is not marked handled, so Enter still reaches other handlers.
        if (e.Key == Key.Enter && sender is TextBox caja) Expandir(caja);
    }

    public static void Expandir(TextBox caja)
    {
        // Read-only boxes are never rewritten.
        if (caja.IsReadOnly) return;
        string? expandido = CodigoContableAtajoHelper.ExpandirSiAplica(caja.Text);
        if (expandido is not null && expandido != caja.Text)
        {
            caja.Text = expandido;
            // Caret at the end after expanding, so typing carries on after the code.
            caja.CaretIndex = expandido.Length;
        }
    }
}
