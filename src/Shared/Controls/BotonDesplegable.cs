/*
 * A button that shows a short text at rest and, while hovered or focused, animates wider to show a
 * long text. Hover or focus sets Despliegue to 1 or 0, and a 180 ms eased transition moves it
 * between them. Each change of that value swaps the text, lifts the button above its siblings and
 * re-arranges it. Measure reports only the short-text width, so the layout slot never grows.
 * Arrange widens the content past that slot and slides it left if it would cross the window's
 * right edge.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using System;
using System.Linq;

namespace SolvaDor.Shared.Controls
{

	public partial class BotonDesplegable : Button
	{
		private readonly TextBlock _texto;
		private const double MargenConElBorde = 8;

		public static readonly StyledProperty<string> TextoCortoProperty = AvaloniaProperty.Register<BotonDesplegable, string>(nameof(TextoCorto), "");
		public static readonly StyledProperty<string> TextoLargoProperty = AvaloniaProperty.Register<BotonDesplegable, string>(nameof(TextoLargo), "");
		public static readonly StyledProperty<double> DespliegueProperty = AvaloniaProperty.Register<BotonDesplegable, double>(nameof(Despliegue));

		public BotonDesplegable()
		{
			var texto = new TextBlock { TextWrapping = TextWrapping.NoWrap, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
			_texto = texto;
			Content = _texto;
			ClipToBounds = false;
			var animacion = new Transitions();
			animacion.Add(new DoubleTransition { Property = DespliegueProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() });
			Transitions = animacion;
		}

		/// <summary>
		/// Reuses the standard Button theme, so the template still supplies PART_ContentPresenter.
		/// </summary>
		protected override Type StyleKeyOverride => typeof(Button);

		public string TextoCorto { get => GetValue(TextoCortoProperty); set => SetValue(TextoCortoProperty, value); }
		public string TextoLargo { get => GetValue(TextoLargoProperty); set => SetValue(TextoLargoProperty, value); }
		public double Despliegue { get => GetValue(DespliegueProperty); set => SetValue(DespliegueProperty, value); }
		/// <summary>
		/// Any value above 0.001 counts as unfolded, so the long text appears as soon as expansion
		/// starts and stays until collapse is nearly done.
		/// </summary>
		public bool Desplegado => Despliegue > 0.001;

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == IsPointerOverProperty || change.Property == IsFocusedProperty)
			{
				Despliegue = IsPointerOver || IsFocused ? 1 : 0;
			}
			else if (change.Property == DespliegueProperty || change.Property == TextoCortoProperty || change.Property == TextoLargoProperty)
			{
				_texto.Text = Desplegado && !string.IsNullOrEmpty(TextoLargo) ? TextoLargo : TextoCorto;
				// Because ClipToBounds is false, the widened content overlaps neighbours; the
				// higher ZIndex draws it on top of them.
				ZIndex = Desplegado ? 10 : 0;
				InvalidateArrange();
				// Measured width depends only on TextoCorto, so animation frames need only a
				// re-arrange, while text changes also need a new measure.
				if (change.Property != DespliegueProperty) InvalidateMeasure();
			}
		}

		protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
		{
			base.OnApplyTemplate(e);
			var presenter = e.NameScope.Find<ContentPresenter>("PART_ContentPresenter");
			if (presenter != null)
			{
				presenter.Bind(ContentPresenter.BackgroundProperty, this.GetObservable(BackgroundProperty));
				// The border brush follows Background, not BorderBrush, so the border matches the
				// fill.
				presenter.Bind(ContentPresenter.BorderBrushProperty, this.GetObservable(BackgroundProperty));
				presenter.Bind(ContentPresenter.ForegroundProperty, this.GetObservable(ForegroundProperty));
			}
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			var medida = base.MeasureOverride(availableSize);
			return new Size(AnchoPara(TextoCorto), medida.Height);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			var normal = finalSize.Width;
			var expandido = Math.Max(normal, AnchoPara(TextoLargo));
			// Interpolates by Despliegue: slot 60, long text 140, Despliegue 0.5 gives 100.
			var ancho = normal + (expandido - normal) * Despliegue;
			var desplazamiento = 0d;
			if (ancho > normal && TopLevel.GetTopLevel(this) is { } ventana
				&& this.TranslatePoint(new Point(0, 0), ventana) is { } origen)
			{
				var solapa = origen.X + ancho - (ventana.Bounds.Width - MargenConElBorde);
				// Shifts left by the overflow, but never past the window's left edge: origen.X
				// 300, ancho 140, window 420 gives 300+140-412 = 28, so the shift is -28.
				if (solapa > 0) desplazamiento = -Math.Min(solapa, origen.X);
			}
			foreach (var hijo in VisualChildren.OfType<Layoutable>())
			{
				hijo.Arrange(new Rect(desplazamiento, 0, ancho, finalSize.Height));
			}
			return finalSize;
		}

		public double AnchoPara(string texto)
		{
			var tip = new Typeface(FontFamily, FontStyle, FontWeight);
			using var layout = new TextLayout(texto ?? "", tip, FontSize);
			// Null text is measured as empty; the result adds horizontal padding, horizontal
			// border and a fixed 2 to the rounded-up text width.
			return Math.Ceiling(layout.WidthIncludingTrailingWhitespace) + Padding.Left + Padding.Right + BorderThickness.Left + BorderThickness.Right + 2;
		}
	}
}
