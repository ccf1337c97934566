/*
 * A reusable header control for windows that exposes its configurable parts as Avalonia styled
 * properties: two text values, two geometries and four on/off flags. Each plain property wrapper
 * forwards to the property system, so values can come from markup, styles or bindings. The
 * constructor's only work is to load the control's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SolvaDor.Shared.Controls;

public partial class CabeceraDeVentana : UserControl
{
    /// <summary>
    /// Registered with no default value, so Titulo reads null until something sets it.
    /// </summary>
    public static readonly StyledProperty<string?> TituloProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, string?>(nameof(Titulo));

    public static readonly StyledProperty<string?> SubtituloProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, string?>(nameof(Subtitulo));

    /// <summary>
    /// Icono and Insignia hold vector Geometry path data rather than bitmaps.
    /// </summary>
    public static readonly StyledProperty<Geometry?> IconoProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, Geometry?>(nameof(Icono));

    public static readonly StyledProperty<Geometry?> InsigniaProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, Geometry?>(nameof(Insignia));

    /// <summary>
    /// None of the four flags is given a default, so each reads false until set to true.
    /// </summary>
    public static readonly StyledProperty<bool> ConCalculadoraProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, bool>(nameof(ConCalculadora));

    public static readonly StyledProperty<bool> PapelConPersonaProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, bool>(nameof(PapelConPersona));

    public static readonly StyledProperty<bool> PapelConMarcasProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, bool>(nameof(PapelConMarcas));

    public static readonly StyledProperty<bool> PapelConGraficoProperty =
        AvaloniaProperty.Register<CabeceraDeVentana, bool>(nameof(PapelConGrafico));

    /// <summary>
    /// These wrappers only forward to GetValue and SetValue. Bindings and styles write through the
    /// property system directly, so any logic added to a setter here would be skipped for them.
    /// </summary>
    public string? Titulo { get => GetValue(TituloProperty); set => SetValue(TituloProperty, value); }

    public string? Subtitulo { get => GetValue(SubtituloProperty); set => SetValue(SubtituloProperty, value); }

    public Geometry? Icono { get => GetValue(IconoProperty); set => SetValue(IconoProperty, value); }

    public Geometry? Insignia { get => GetValue(InsigniaProperty); set => SetValue(InsigniaProperty, value); }

    public bool ConCalculadora { get => GetValue(ConCalculadoraProperty); set => SetValue(ConCalculadoraProperty, value); }

    public bool PapelConPersona { get => GetValue(PapelConPersonaProperty); set => SetValue(PapelConPersonaProperty, value); }

    public bool PapelConMarcas { get => GetValue(PapelConMarcasProperty); set => SetValue(PapelConMarcasProperty, value); }

    public bool PapelConGrafico { get => GetValue(PapelConGraficoProperty); set => SetValue(PapelConGraficoProperty, value); }

    public CabeceraDeVentana()
    {
        // Loads the control's markup; named children are not available before this call.
        InitializeComponent();
    }
}
