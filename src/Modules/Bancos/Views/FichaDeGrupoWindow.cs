using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Modules.Bancos.Views;

/// <summary>
/// Ficha de alta y modificación de un grupo de centros: código, nombre,
/// grupo del que cuelga y orden. Sirve igual para grupos y subgrupos.
///
/// Si el grupo puede colgar del padre elegido lo decide
/// <see cref="ReglasMaestroDeCentros" />; la ficha solo muestra el motivo
/// cuando no se puede y entrega el grupo en <see cref="Guardado" />.
/// </summary>
public sealed class FichaDeGrupoWindow : Window
{
	private readonly GrupoDeCentros _original;
	private readonly List<GrupoDeCentros> _grupos;
	private readonly string _eje;
	private readonly TextBox _txtCodigo = new TextBox { Width = 160 };
	private readonly TextBox _txtNombre = new TextBox { Width = 300 };
	private readonly ComboBox _cmbPadre = new ComboBox { Width = 300 };
	private readonly NumericUpDown _numOrden = new NumericUpDown { Width = 120, Minimum = 0, Maximum = 9999, Increment = 1 };
	private readonly TextBlock _aviso = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

	public event EventHandler<GrupoDeCentros>? Guardado;

	public FichaDeGrupoWindow(GrupoDeCentros? grupo, IEnumerable<GrupoDeCentros> grupos, string? eje = null)
	{
		_original = grupo;
		_eje = ReglasEjesAnaliticos.ElEje(eje);
		// A null collection gives an empty list, and null entries are skipped, so the rules only
		// ever receive groups that exist.
		_grupos = (grupos ?? Enumerable.Empty<GrupoDeCentros>()).Where(g => g != null).ToList();

		Title = grupo == null
			? SolvaDor.Shared.I18n.LanguageService.T("Bancos.CentrosCoste.Grupo.TituloNuevo", "Nuevo grupo de centros")
			: SolvaDor.Shared.I18n.LanguageService.T("Bancos.CentrosCoste.Grupo.TituloEditar", "Modificar grupo de centros");
		Width = 520;
		Height = 300;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Content = Construir();

		// En una modificación se cargan los datos del grupo y el código
		// queda de solo lectura.
		if (grupo != null)
		{
			_txtCodigo.Text = grupo.CodGrupo;
			_txtCodigo.IsReadOnly = true;
			_txtNombre.Text = grupo.Nombre;
			_numOrden.Value = grupo.Orden;
		}

		// The list must be filled before the constructor selects the current parent. A trimmed
		// parent code is matched to the list entries ignoring case. A blank parent selects the
		// root entry.
		RellenarPadres();

		// El selector arranca en el grupo del que cuelga ahora (en blanco si es raíz).
		string padre = (grupo?.GrupoPadre ?? "").Trim();
		_cmbPadre.SelectedItem = _cmbPadre.ItemsSource!.Cast<string>()
			.FirstOrDefault(o => string.Equals(o, padre, StringComparison.OrdinalIgnoreCase)) ?? padre;
	}

	private Control Construir()
	{
		var grid = new Grid { Margin = new Thickness(16), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 10, ColumnSpacing = 10 };

		Etiqueta(grid, SolvaDor.Shared.I18n.LanguageService.T("Bancos.CentrosCoste.Grupo.Codigo", "Código :"), 0);
		Poner(grid, _txtCodigo, 0);
		Etiqueta(grid, SolvaDor.Shared.I18n.LanguageService.T("Bancos.CentrosCoste.Grupo.Nombre", "Nombre :"), 1);
		Poner(grid, _txtNombre, 1);
		Etiqueta(grid, SolvaDor.Shared.I18n.LanguageService.T("Bancos.CentrosCoste.Grupo.Padre", "Cuelga de :"), 2);
		Poner(grid, _cmbPadre, 2);
		Etiqueta(grid, SolvaDor.Shared.I18n.LanguageService.T("Bancos.CentrosCoste.Grupo.Orden", "Orden :"), 3);
		Poner(grid, _numOrden, 3);

		Grid.SetRow(_aviso, 4);
		Grid.SetColumn(_aviso, 1);
		grid.Children.Add(_aviso);

		var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
		var btnAceptar = new Button { Content = SolvaDor.Shared.I18n.LanguageService.T("Common.Accept", "Aceptar"), IsDefault = true };
		var btnCancelar = new Button { Content = SolvaDor.Shared.I18n.LanguageService.T("Common.Cancel", "Cancelar"), IsCancel = true };
		btnAceptar.Click += (_, _) => Aceptar();
		btnCancelar.Click += (_, _) => Close();
		botones.Children.Add(btnAceptar);
		botones.Children.Add(btnCancelar);

		Grid.SetRow(botones, 5);
		Grid.SetColumn(botones, 1);
		grid.Children.Add(botones);

		// This handler is attached before the constructor sets the initial parent, so the reason
		// can already show when the window opens.
		_cmbPadre.SelectionChanged += (_, _) => Avisar();
		return grid;
	}

	/// <summary>
	/// Los códigos de los grupos en curso, ordenados sin distinguir mayúsculas,
	/// con la raíz (en blanco) por delante.
	/// </summary>
	private void RellenarPadres()
	{
		// The blank first entry stands for the root. Blank codes are dropped so that there is no
		// second blank entry. Duplicate codes are kept.
		var padres = new List<string> { "" };
		padres.AddRange(
			_grupos
				.Select(g => (g.CodGrupo ?? "").Trim())
				.Where(c => c.Length > 0)
				.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));

		_cmbPadre.ItemsSource = padres;
	}

	private void Avisar()
	{
		// Unlike Aceptar, this passes the untrimmed code and a selection that may be null.
		var comprobacion = ReglasMaestroDeCentros.SePuedeColgarDe(
			_txtCodigo.Text, _cmbPadre.SelectedItem as string, _grupos);

		_aviso.Text = comprobacion.SePuede ? string.Empty : comprobacion.Motivo;
	}

	private void Aceptar()
	{
		var codigo = _txtCodigo.Text?.Trim() ?? string.Empty;
		var padre = (_cmbPadre.SelectedItem as string ?? string.Empty).Trim();

		// The parent is checked again here because Avisar only runs when the parent changes, so a
		// code edited afterwards has not been checked yet. Both values are trimmed first, so " A "
		// and "A" count as the same code.
		var comprobacion = ReglasMaestroDeCentros.SePuedeColgarDe(codigo, padre, _grupos);
		if (!comprobacion.SePuede)
		{
			_aviso.Text = comprobacion.Motivo;
			return;
		}

		// Guardado receives a new object, not the _original instance. Orden becomes 0 when the
		// spinner is empty. The spinner's range of 0 to 9999 always fits in an int.
		Guardado?.Invoke(
			this,
			new GrupoDeCentros
			{
				// Se conserva el eje del grupo original; si no trae
				// ninguno, se usa el eje con el que se abrió la ficha.
				CodEje = (_original?.CodEje ?? "").Trim().Length > 0
					? _original.CodEje
					: _eje,
				CodGrupo = codigo,
				Nombre = _txtNombre.Text?.Trim() ?? string.Empty,
				GrupoPadre = padre,
				Orden = (int)_numOrden.Value.GetValueOrDefault()
			});

		// The window closes only after the Guardado handlers have run. When the check fails, the
		// window stays open with the reason shown.
		Close();
	}

	private static void Etiqueta(Grid grid, string texto, int fila)
	{
		var e = new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetRow(e, fila);
		Grid.SetColumn(e, 0);
		grid.Children.Add(e);
	}

	private static void Poner(Grid grid, Control control, int fila)
	{
		control.HorizontalAlignment = HorizontalAlignment.Left;
		Grid.SetRow(control, fila);
		Grid.SetColumn(control, 1);
		grid.Children.Add(control);
	}
}
