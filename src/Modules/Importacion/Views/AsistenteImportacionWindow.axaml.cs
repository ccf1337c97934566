/*
 * Builds, in code, how this window's lists display their items: a data template that renders each
 * item as a bound title over a bound detail line, and an items panel that stacks those entries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using SolvaDor.Modules.Importacion.ViewModels;

namespace SolvaDor.Modules.Importacion.Views
{
    public partial class AsistenteImportacionWindow : Window, IDialogosAsistente
    {
        private static FuncDataTemplate<object> CrearPlantillaElemento()
        {
            return new FuncDataTemplate<object>((elemento, scope) =>
            {
                var panel = new StackPanel
                {
                    Margin = new Thickness(4, 2, 4, 2),
                    [!Visual.OpacityProperty] = new Binding("Opacidad")
                };

                var titulo = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Titulo"),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // Foreground follows the ImpTexto resource through an observable, so the title
                // repaints whenever that resource's value changes.
                titulo.Bind(TextBlock.ForegroundProperty, titulo.GetResourceObservable("ImpTexto"));
                panel.Children.Add(titulo);

                var detalle = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Detalle"),
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The detail sets no foreground itself; its colour comes from styles matching the
                // suave class.
                detalle.Classes.Add("suave");
                panel.Children.Add(detalle);

                return panel;
            });
        }

        private static FuncTemplate<Panel?> CrearPanelElementos()
        {
            // Each call creates a fresh StackPanel, giving every list its own panel with 8 units
            // between items.
            return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });
        }
    }
}
