/*
 * A modal Avalonia window that lets the user pick a color and returns it as a hex string through
 * Close. Basic and custom swatches, a hue/saturation grid, a brightness slider and an RGB editor
 * all write into the `_hex` text box. Each change to that box repaints the preview. The grid and
 * the swatches store a base color in `_hueColor`, and the slider scales that base color. Accept
 * closes with the trimmed box text and Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Tablas.ValoresPorDefecto.Views;

/// <summary>Diálogo de color equivalente visualmente a ColorDialog clásico.</summary>
internal sealed class SimpleColorDialog : Window
{
    /// <summary>
    /// Thirty colors; each swatch takes 28 plus 3+3 margin, or 34 px, so six fit in the 210-wide
    /// panel (204 px), giving five rows.
    /// </summary>
    private static readonly string[] BasicColors =
    [
        "#FF8080", "#FFFF80", "#80FF80", "#80FFFF", "#8080FF", "#FF80FF",
        "#FF0000", "#FFFF00", "#00FF00", "#00FFFF", "#0000FF", "#FF00FF",
        "#800000", "#808000", "#008000", "#008080", "#000080", "#800080",
        "#400000", "#404000", "#004000", "#004040", "#000040", "#400040",
        "#000000", "#808080", "#C0C0C0", "#FFFFFF", "#1E3A8A", "#047857"
    ];

    private readonly TextBox _hex;
    private readonly Border _preview;
    private readonly Slider _brightness;
    private readonly WrapPanel _colorArea;
    /// <summary>
    /// Base color that ApplyBrightness scales; moving the slider before any click scales this
    /// initial value.
    /// </summary>
    private string _hueColor = "#7F1D99";

    public SimpleColorDialog(string current)
    {
        Title = LanguageService.T("ValoresDefecto.ColorDialog.Title", "Color");
        Width = 720; Height = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new(10), LastChildFill = true };
        var actions = new StackPanel {Orientation = Orientation.Horizontal,HorizontalAlignment = HorizontalAlignment.Right,Spacing = 8};
        var accept = new Button { Content = LanguageService.T("Common.Accept", "Aceptar"), Width = 100 };
        // Returns the box text trimmed but not normalized, so typing "abc" comes back as "abc",
        // not "#AABBCC".
        accept.Click += (_, _) => Close(_hex.Text?.Trim());
        var cancel = new Button { Content = LanguageService.T("Common.Cancel", "Cancelar"), Width = 100 };
        cancel.Click += (_, _) => Close(null);
        actions.Children.Add(accept); actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        // Columns are left palette, gap, color grid, slider and hex/preview/RGB panel; the grid
        // and slider sit in the star row.
        var grid = new Grid { ColumnDefinitions = new("220,20,300,60,150"), RowDefinitions = new("Auto,*") };
        var left = new StackPanel { Spacing = 8 };
        left.Children.Add(new TextBlock { Text =LanguageService.T("ValoresDefecto.ColorDialog.Basic", "Colores básicos"), FontWeight = FontWeight.Bold });
        var basic = new WrapPanel { Orientation = Orientation.Horizontal, Width = 210 };
        foreach (var c in BasicColors) AddSwatch(basic, c, 28, 22);
        left.Children.Add(basic);
        left.Children.Add(new TextBlock { Text = LanguageService.T("ValoresDefecto.ColorDialog.CustomSlots", "Colores personalizados"), FontWeight = FontWeight.Bold, Margin = new(0, 12, 0, 0) });
        var custom = new WrapPanel { Orientation = Orientation.Horizontal, Width = 210 };
        // Twelve placeholder slots that all start with the same color that NormalizeHex uses for
        // empty input; clicking one acts like any swatch.
        for (int i = 0; i < 12; i++) AddSwatch(custom, "#F8FAFC", 28, 22);
        left.Children.Add(custom);
        Grid.SetColumn(left, 0); Grid.SetRowSpan(left, 2); grid.Children.Add(left);

        // 18 buttons of 16 px fill 288 px and 12 rows of 18 px fill 216 px, so the panel wraps
        // exactly once per grid row.
        _colorArea = new WrapPanel { Orientation = Orientation.Horizontal, Width = 288, Height = 216 };
        BuildColorArea();
        Grid.SetColumn(_colorArea, 2); Grid.SetRow(_colorArea, 1); grid.Children.Add(_colorArea);

        _brightness = new Slider { Minimum = 0, Maximum = 100, Value = 100, Orientation = Orientation.Vertical, Height = 216, Width = 42 };
        // Only Value changes react; each slider move rewrites the hex text from `_hueColor`.
        _brightness.PropertyChanged += (_, e) => { if (e.Property.Name == "Value") ApplyBrightness(); };
        Grid.SetColumn(_brightness, 3); Grid.SetRow(_brightness, 1); grid.Children.Add(_brightness);

        var right = new StackPanel { Spacing = 8 };
        var hexRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        hexRow.Children.Add(new TextBlock { Text = "HEX:", VerticalAlignment = VerticalAlignment.Center });
        // The initial text is set before TextChanged is subscribed, which is why the constructor
        // ends with an explicit UpdatePreview.
        _hex = new TextBox { Text = NormalizeHex(current), Width = 100 };
        _hex.TextChanged += (_, _) => UpdatePreview();
        hexRow.Children.Add(_hex);
        right.Children.Add(hexRow);
        _preview = new Border { Width = 120, Height = 55, BorderBrush = Brushes.Black, BorderThickness = new(1) };
        right.Children.Add(_preview);
        right.Children.Add(CreateRgbEditor());
        Grid.SetColumn(right, 4); Grid.SetRowSpan(right, 2); grid.Children.Add(right);

        root.Children.Add(grid);
        Content = root;
        UpdatePreview();
    }

    private void BuildColorArea()
    {
        _colorArea.Children.Clear();
        // Equivalente visual al cuadro de color de Windows: tono horizontal y saturación vertical.
        for (int row = 0; row < 12; row++)
        {
            // Saturation falls from 1 at row 0 to 0 at row 11, so with value fixed at 1 the bottom
            // row is all white.
            double saturation = 1.0 - (row / 11.0);
            for (int col = 0; col < 18; col++)
            {
                // Hue runs 0 to 17/18 and never reaches 1, so FromHsv's sector index stays 0 to 5.
                double hue = col / 18.0;
                var color = FromHsv(hue, saturation, 1.0);
                var b = new Button { Width = 16, Height = 18, Padding = new(0), Margin = new(0), BorderThickness = new(0), Background = new SolidColorBrush(Color.Parse(color)) };
                b.Tag = color;
                // Unlike swatches, a grid click keeps the current slider position and reapplies it
                // to the new base.
                b.Click += (_, _) => { _hueColor = color; ApplyBrightness(); };
                _colorArea.Children.Add(b);
            }
        }
    }

    private Control CreateRgbEditor()
    {
        var panel = new StackPanel { Spacing = 5, Margin = new(0, 12, 0, 0) };
        var red = SmallNumericBox(0); var green = SmallNumericBox(0); var blue = SmallNumericBox(0);
        panel.Children.Add(RgbRow(LanguageService.T("ValoresDefecto.ColorDialog.Red", "Rojo:"), red));
        panel.Children.Add(RgbRow(LanguageService.T("ValoresDefecto.ColorDialog.Green", "Verde:"), green));
        panel.Children.Add(RgbRow(LanguageService.T("ValoresDefecto.ColorDialog.Blue", "Azul:"), blue));
        var btn = new Button {
            Content = LanguageService.T("ValoresDefecto.ColorDialog.ApplyRgb", "Aplicar"),
            Width = 100
        };
        btn.Click += (_, _) =>
        {
            // Non-numbers become 0 and numbers are clamped, so "300" gives 255 and "-5" gives 0.
            var r = ClampByte(red.Text); var g = ClampByte(green.Text); var b = ClampByte(blue.Text);
            _hex.Text = $"#{r:X2}{g:X2}{b:X2}";
        };
        panel.Children.Add(btn);
        return panel;
    }

    private static Control RgbRow(string label, TextBox box) { var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }; p.Children.Add(new TextBlock { Text = label, Width = 50, VerticalAlignment = VerticalAlignment.Center }); p.Children.Add(box); return p; }
    private static TextBox SmallNumericBox(int value) => new() { Text = value.ToString(), Width = 54, HorizontalContentAlignment = HorizontalAlignment.Right };

    private void AddSwatch(Panel panel, string color, double width, double height)
    {
        var normalized = NormalizeHex(color);
        var b = new Button { Width = width, Height = height, Padding = new(0), Margin = new(3), Background = new SolidColorBrush(Color.Parse(normalized)), BorderBrush = Brushes.Gray, BorderThickness = new(1) };
        b.Tag = normalized;
        ToolTip.SetTip(b, normalized);
        // `_hueColor` is set first; if the slider value changes, ApplyBrightness runs and writes
        // the hex from the new base at full brightness before the last assignment.
        b.Click += (_, _) => { _hueColor = normalized; _brightness.Value = 100; _hex.Text = normalized; };
        panel.Children.Add(b);
    }

    private void ApplyBrightness()
    {
        try
        {
            // An unparsable base color throws and is swallowed, leaving the hex text unchanged.
            var color = Color.Parse(_hueColor);
            double factor = _brightness.Value / 100.0;
            // Example: base #FF8080 at slider 50 gives factor 0.5; 127.5 rounds to even, giving
            // 128 (0x80), and 64 gives 0x40, so the result is #804040.
            byte r = (byte)Math.Round(color.R * factor), g = (byte)Math.Round(color.G * factor), b = (byte)Math.Round(color.B * factor);
            _hex.Text = $"#{r:X2}{g:X2}{b:X2}";
        }
        catch { }
    }

    private void UpdatePreview()
    {
        // Text that does not parse after normalizing shows a transparent preview instead of
        // failing.
        try { _preview.Background = new SolidColorBrush(Color.Parse(NormalizeHex(_hex.Text))); }
        catch { _preview.Background = Brushes.Transparent; }
    }

    private static int ClampByte(string? text) => int.TryParse(text, out var v) ? Math.Min(255, Math.Max(0, v)) : 0;

    private static string FromHsv(double h, double s, double v)
    {
        double r = 0, g = 0, b = 0;
        // Standard HSV-to-RGB: `i` picks one of six hue sectors and `f` is the position inside it.
        // Example: h=0.5, s=1, v=1 gives i=3 and f=0, so r=p=0 and g=q=1, b=v=1, which is #00FFFF.
        int i = (int)Math.Floor(h * 6);
        var f = h * 6 - i;
        var p = v * (1 - s); var q = v * (1 - f * s); var t = v * (1 - (1 - f) * s);
        switch (i % 6) { case 0: r = v; g = t; b = p; break; case 1: r = q; g = v; b = p; break; case 2: r = p; g = v; b = t; break; case 3: r = p; g = q; b = v; break; case 4: r = t; g = p; b = v; break; case 5: r = v; g = p; b = q; break; }
        // Channels are truncated by the int cast, not rounded.
        return $"#{(int)(r * 255):X2}{(int)(g * 255):X2}{(int)(b * 255):X2}";
    }

    private static string NormalizeHex(string? value)
    {
        var v = (value ?? string.Empty).Trim();
        // Empty or blank input falls back to the same default used by the custom slots.
        if (string.IsNullOrWhiteSpace(v)) return "#F8FAFC";
        if (!v.StartsWith("#")) v = "#" + v;
        // Three-digit shorthand is expanded by doubling each digit, e.g. "#abc" becomes "#AABBCC"
        // after uppercasing; other lengths pass through unchanged.
        if (v.Length == 4) { var c = v[1]; var c2 = v[2]; var c3 = v[3]; v = $"#{c}{c}{c2}{c2}{c3}{c3}"; }
        return v.ToUpperInvariant();
    }
}
