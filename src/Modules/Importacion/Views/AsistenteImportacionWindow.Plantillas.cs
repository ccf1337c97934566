/*
 * Builds in code the two item templates of the import assistant window: a card for each file
 * column and a status pill for each row. Both controls use ReflectionBinding, so every property
 * name is a string that is resolved at runtime against whatever DataContext the host item gives
 * them. Renaming a view model property breaks its binding without any compile error. Colours come
 * from theme resources and style classes, so they change with the theme and the styles rather than
 * being fixed here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Importacion.ViewModels;

namespace SolvaDor.Modules.Importacion.Views;

public partial class AsistenteImportacionWindow : Window, IDialogosAsistente
{
    // ------------------------------------------------------------------
    //  Plantillas
    // ------------------------------------------------------------------

    /// <summary>
    /// Tarjeta de una columna del fichero: letra, título con muestras, flecha,
    /// selector del campo de destino y pastilla de confianza. La tarjeta se
    /// atenúa cuando la columna no se importa.
    /// </summary>
    private static Control CrearTarjetaColumna()
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(16, 10, 16, 10)
        };
        tarjeta.Classes.Add("tarjeta");
        // The "!" in the path negates Importada, so the card gets the "apagada" class exactly when
        // the column is not imported. The null! argument is passed as the binding anchor.
        tarjeta.BindClass("apagada", new ReflectionBinding("!Importada"), null!);

        // Fixed widths take 572 pixels: 56 for the letter, 40 for the arrow, 380 for the selector
        // and 96 for the pill. The star column for the title and samples takes what is left, so on
        // a narrow window only the texts shrink, and they are cut with an ellipsis.
        var rejilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(56, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(40, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(380, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(96, GridUnitType.Pixel))
            }
        };
        tarjeta.Child = rejilla;

        // Letra de la columna
        var fondoLetra = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Using GetResourceObservable instead of reading the resource once lets the brush follow
        // later changes to the ImpAcentoSuave resource, such as a theme switch.
        fondoLetra.Bind(Border.BackgroundProperty, fondoLetra.GetResourceObservable("ImpAcentoSuave"));
        var letra = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold
        };
        letra.Bind(TextBlock.TextProperty, new ReflectionBinding("Letra"));
        letra.Bind(TextBlock.ForegroundProperty, letra.GetResourceObservable("ImpAcento"));
        fondoLetra.Child = letra;
        rejilla.Children.Add(fondoLetra);

        // Título y muestras
        var textos = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(textos, 1);
        var titulo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titulo.Bind(TextBlock.TextProperty, new ReflectionBinding("Titulo"));
        titulo.Bind(TextBlock.ForegroundProperty, titulo.GetResourceObservable("ImpTexto"));
        textos.Children.Add(titulo);
        var muestras = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        muestras.Classes.Add("suave");
        muestras.Bind(TextBlock.TextProperty, new ReflectionBinding("Muestras"));
        textos.Children.Add(muestras);
        rejilla.Children.Add(textos);

        // Flecha
        var flecha = new Avalonia.Controls.Shapes.Path
        {
            Width = 16,
            Height = 16,
            Data = Geometry.Parse("M5 12h14 M12 5l7 7-7 7"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(flecha, 2);
        flecha.Classes.Add("icono");
        flecha.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, flecha.GetResourceObservable("ImpTextoSuave"));
        rejilla.Children.Add(flecha);

        // Campo de destino
        var destino = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MaxDropDownHeight = 420
        };
        Grid.SetColumn(destino, 3);
        destino.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Opciones"));
        // Avalonia binds SelectedItem two-way by default, so picking a field writes it back to
        // Seleccionada. That value must be one of the objects in Opciones for the combo box to
        // show it as selected.
        destino.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("Seleccionada"));
        rejilla.Children.Add(destino);

        // Pastilla de confianza
        var confianza = new Border
        {
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(confianza, 4);
        confianza.Classes.Add("pastilla");
        // ObjectConverters.Equal compares ConfianzaClase with the parameter string. The class is
        // on only when they are equal, so "segura" and "probable" can never both be active. Any
        // other value, such as an empty string, leaves only the base "pastilla" style.
        confianza.BindClass("segura", new ReflectionBinding("ConfianzaClase")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = "segura"
        }, null!);
        confianza.BindClass("probable", new ReflectionBinding("ConfianzaClase")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = "probable"
        }, null!);
        // The pill is hidden for columns that are not imported, so no confidence is shown for a
        // column that will be skipped.
        confianza.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Importada"));
        confianza.Bind(ToolTip.TipProperty, new ReflectionBinding("Motivo"));
        var textoConfianza = new TextBlock();
        textoConfianza.Bind(TextBlock.TextProperty, new ReflectionBinding("ConfianzaTexto"));
        confianza.Child = textoConfianza;
        rejilla.Children.Add(confianza);

        // The card sets no DataContext of its own. It relies on the host items control to supply
        // one column item per card.
        return tarjeta;
    }

    /// <summary>
    /// Pastilla con el estado de una fila, coloreada en verde, amarillo o rojo.
    /// </summary>
    private static Control CrearPastillaEstado()
    {
        var pastilla = new Border
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        pastilla.Classes.Add("pastilla");
        // Verde, amarillo and rojo are toggled by the same EstadoClase value, so at most one of
        // them is active at a time. A value outside the three leaves the pill without a colour
        // class.
        pastilla.BindClass("verde", new ReflectionBinding("EstadoClase")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = "verde"
        }, null!);
        pastilla.BindClass("amarillo", new ReflectionBinding("EstadoClase")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = "amarillo"
        }, null!);
        pastilla.BindClass("rojo", new ReflectionBinding("EstadoClase")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = "rojo"
        }, null!);

        var texto = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // EstadoTexto is bound apart from EstadoClase, so the text and the colour can each be
        // changed on their own.
        texto.Bind(TextBlock.TextProperty, new ReflectionBinding("EstadoTexto"));
        pastilla.Child = texto;

        return pastilla;
    }
}
