/*
 * Shows an impreso file as raw editable text beside a list that summarises the groups, blocks and
 * elements of a definition. The constructor reads the file, detects its encoding and keeps that
 * encoding for saving. Comprobar runs LegacyImpresoParser over the current text and, on success,
 * refreshes the summary and status line. Guardar writes to disk only when that check passes. At
 * first the summary comes from the definition passed in, not from parsing the loaded text.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Parser;

namespace SolvaDor.Modules.Impresos.Views;

/// <summary>
/// Diseño de un impreso: el texto del fichero, con la lista de grupos, bloques y campos que el
/// parser lee de él. Solo se guarda un texto que el parser acepta.
/// </summary>
public sealed class LegacyImpresoDesignerWindow : Window
{
    private readonly string _ruta;
    private readonly TextBox _texto;
    private readonly ListBox _estructura;
    private readonly TextBlock _estado;
    /// <summary>
    /// Set once when loading; Guardar writes with it, so a Latin-1 file is saved as Latin-1 and a
    /// UTF-8 file is saved as UTF-8.
    /// </summary>
    private readonly Encoding _codificacion;

    public LegacyImpresoDesignerWindow(LegacyImpresoDefinition definition, string path)
    {
        _ruta = path;
        Title = "Diseño del impreso - " + Path.GetFileName(path);
        Width = 1000;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // A missing file gives empty text, and Guardar will then create it.
        byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
        // Como el parser: UTF-8 si lo es, si no Latin-1; al guardar se respeta la que traía.
        string contenido;
        try
        {
            // The second argument makes invalid UTF-8 throw DecoderFallbackException instead of
            // putting in replacement characters; that exception is what sends the file to the
            // Latin-1 branch.
            contenido = new UTF8Encoding(false, true).GetString(bytes);
            _codificacion = new UTF8Encoding(false);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 turns every byte into a character, so this fallback cannot fail.
            contenido = Encoding.Latin1.GetString(bytes);
            _codificacion = Encoding.Latin1;
        }

        _texto = new TextBox
        {
            Text = contenido,
            AcceptsReturn = true,
            AcceptsTab = true,
            FontFamily = new FontFamily("monospace"),
            TextWrapping = TextWrapping.NoWrap
        };
        _estructura = new ListBox { Width = 320 };
        _estado = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Uses the definition passed in, because the text has not been parsed yet.
        MostrarEstructura(definition);

        var comprobar = new Button { Content = "Comprobar" };
        comprobar.Click += (_, _) => Comprobar();
        var guardar = new Button { Content = "Guardar" };
        guardar.Click += (_, _) => Guardar();
        var cerrar = new Button { Content = "Cerrar", IsCancel = true };
        cerrar.Click += (_, _) => Close();

        // DockPanel docks its children in the order they are added, so the text box, added last,
        // fills the space left over.
        var barra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 6), Children = { comprobar, guardar, cerrar } };
        var panel = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(barra, Dock.Top);
        DockPanel.SetDock(_estado, Dock.Bottom);
        DockPanel.SetDock(_estructura, Dock.Left);
        panel.Children.Add(barra);
        panel.Children.Add(_estado);
        panel.Children.Add(_estructura);
        panel.Children.Add(_texto);
        Content = panel;
    }

    public string Texto
    {
        get => _texto.Text ?? string.Empty;
        set => _texto.Text = value;
    }

    public string Estado => _estado.Text ?? string.Empty;

    /// <summary>Lee el texto con el parser; devuelve la definición o null con el error en el estado.</summary>
    public LegacyImpresoDefinition? Comprobar()
    {
        try
        {
            var definicion = new LegacyImpresoParser().ParseText(Texto, Path.GetFileName(_ruta));
            MostrarEstructura(definicion);
            _estado.Text = $"Correcto: {definicion.Groups.Count} grupo(s).";
            return definicion;
        }
        catch (Exception ex)
        {
            _estado.Text = "El impreso no se puede leer: " + ex.Message;
            return null;
        }
    }

    public bool Guardar()
    {
        // Comprobar also refreshes the summary and shows any parse error in the status line, so a
        // failed save already explains why.
        if (Comprobar() is null)
            return false;
        File.WriteAllText(_ruta, Texto, _codificacion);
        _estado.Text = "Guardado: " + _ruta;
        return true;
    }

    private void MostrarEstructura(LegacyImpresoDefinition definicion)
    {
        var lineas = new List<string> { $"{definicion.Descripcion}  ({definicion.PageWidthMm:0} x {definicion.PageHeightMm:0} mm)" };
        foreach (LegacyGroup grupo in definicion.Groups)
        {
            lineas.Add($"Grupo {grupo.Name} ({grupo.Type})");
            // Only the header and footer blocks are listed, and a block with no elements is left
            // out.
            foreach (LegacyBlock bloque in new[] { grupo.Header, grupo.Footer })
            {
                if (bloque.Elements.Count == 0) continue;
                lineas.Add($"   {bloque.Name}: {bloque.HeightMm:0.#} mm");
                foreach (LegacyElement e in bloque.Elements)
                    lineas.Add($"      {e.Kind} {(e is LegacyTextField t ? t.FieldOrText : e.Id)} ({e.Xmm:0.#}, {e.Ymm:0.#})");
            }
        }
        _estructura.ItemsSource = lineas;
    }
}
