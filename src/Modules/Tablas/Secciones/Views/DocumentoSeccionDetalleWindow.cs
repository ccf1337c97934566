/*
 * Modal form for one printed document of a section. It works on a clone of the document passed in,
 * and when closed it gives back either the edited copy or null. The constructor builds the
 * controls from the document's values and lays them out as labelled rows. Leido reads the controls
 * back into a new copy only when the user accepts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SolvaDor.Modules.Tablas.Secciones.Models;
using SolvaDor.Modules.Tablas.Secciones.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Modules.Tablas.Secciones.Views
{
    /// <summary>
    /// Ficha de un impreso de la sección: tipo de documento, impreso, dispositivo, usuario, copias
    /// y marcas. Devuelve el documento editado al aceptar, o null al cancelar.
    /// </summary>
    public sealed class DocumentoSeccionDetalleWindow : Window
    {
        /// <summary>
        /// The combo's SelectedIndex is a position in this array, and Leido uses it to map the
        /// selection back to a type number.
        /// </summary>
        private static readonly int[] TiposDocumento = { 1, 2, 3, 4, 5, 6, 7, 11, 12, 13, 14, 15, 16 };

        /// <summary>
        /// The original is never written to; Leido clones it, so cancelling leaves the caller's
        /// object unchanged.
        /// </summary>
        private readonly DocumentoSeccion _documento;
        private readonly ComboBox _tipo;
        private readonly TextBox _impreso;
        private readonly AutoCompleteBox _dispositivo;
        private readonly TextBox _usuario;
        private readonly NumericUpDown _copias;
        private readonly CheckBox _cabecera;
        private readonly CheckBox _diseno;
        private readonly CheckBox _agujas;

        public DocumentoSeccionDetalleWindow(DocumentoSeccion documento, List<string> dispositivos, bool esNuevo)
        {
            _documento = documento;
            Title = T(esNuevo ? "Secciones.Impreso.Nuevo" : "Secciones.Impreso.Modificar", esNuevo ? "Nuevo impreso" : "Modificar impreso");
            Width = 520;
            // The width is fixed and the height follows the rows, so adding a row makes the window
            // taller.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _tipo = new ComboBox
            {
                Width = 260,
                ItemsSource = TiposDocumento.Select(t => $"{t} - {T($"Secciones.TipoDoc.{t}", AccessSeccionesRepository.TipoDocumentoTexto(t))}").ToList(),
                SelectedIndex = Array.IndexOf(TiposDocumento, documento.TipoDoc),
                // El tipo es la clave del impreso dentro de la sección: solo se elige al crearlo.
                IsEnabled = esNuevo
            };
            _impreso = new TextBox { Width = 260, Text = documento.Documento };
            // The device list only offers suggestions, so any text can be typed; a null list
            // becomes empty.
            _dispositivo = new AutoCompleteBox
            {
                Width = 260,
                ItemsSource = dispositivos ?? new List<string>(),
                Text = documento.Dispositivo,
                FilterMode = AutoCompleteFilterMode.ContainsOrdinal
            };
            _usuario = new TextBox { Width = 160, Text = documento.Usuario };
            // Copies are limited to 0–99 in whole steps; the document's NumCopias is the starting
            // value.
            _copias = new NumericUpDown { Width = 120, Minimum = 0, Maximum = 99, Increment = 1, FormatString = "0", Value = documento.NumCopias };
            _cabecera = new CheckBox { Content = T("Secciones.Impreso.Cabecera", "Imprimir cabecera"), IsChecked = documento.Cabecera };
            _diseno = new CheckBox { Content = T("Secciones.Impreso.Diseno", "Usar diseño"), IsChecked = documento.Diseno };
            _agujas = new CheckBox { Content = T("Secciones.Impreso.Agujas", "Impresora de agujas"), IsChecked = documento.Agujas };

            var panel = new StackPanel { Margin = new Thickness(12), Spacing = 8 };
            // The section is shown as plain text because this form does not edit it.
            AddRow(panel, T("Secciones.Impreso.Seccion", "Sección") + ":", new TextBlock { Text = documento.Seccion, VerticalAlignment = VerticalAlignment.Center });
            AddRow(panel, T("Secciones.Impreso.Tipo", "Tipo de documento") + ":", _tipo);
            AddRow(panel, T("Secciones.Impreso.Impreso", "Impreso") + ":", _impreso);
            AddRow(panel, T("Secciones.Impreso.Dispositivo", "Dispositivo") + ":", _dispositivo);
            AddRow(panel, T("Secciones.Impreso.Usuario", "Usuario") + ":", _usuario);
            AddRow(panel, T("Secciones.Impreso.Copias", "Copias") + ":", _copias);
            panel.Children.Add(_cabecera);
            panel.Children.Add(_diseno);
            panel.Children.Add(_agujas);

            // IsDefault makes Enter trigger Aceptar, and IsCancel makes Escape trigger Cancelar.
            var aceptar = new Button { Content = T("Comun.Aceptar", "Aceptar"), IsDefault = true, MinWidth = 90 };
            var cancelar = new Button { Content = T("Comun.Cancelar", "Cancelar"), IsCancel = true, MinWidth = 90 };
            // The value passed to Close is the result the caller receives from the dialog.
            aceptar.Click += (_, _) => Close(Leido());
            cancelar.Click += (_, _) => Close(null);
            var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            botones.Children.Add(aceptar);
            botones.Children.Add(cancelar);
            panel.Children.Add(botones);

            Content = panel;
        }

        /// <summary>El documento con lo que hay en pantalla.</summary>
        private DocumentoSeccion Leido()
        {
            var d = _documento.Clone();
            // The -1 guard covers a type the combo did not list, so the clone's type stays as it
            // was.
            if (_tipo.SelectedIndex >= 0) d.TipoDoc = TiposDocumento[_tipo.SelectedIndex];
            // The description is recomputed from the final TipoDoc so it always matches the
            // number, even when the type has not changed.
            d.TipoDocDescripcion = AccessSeccionesRepository.TipoDocumentoTexto(d.TipoDoc);
            d.Documento = (_impreso.Text ?? "").Trim();
            d.Dispositivo = (_dispositivo.Text ?? "").Trim();
            d.Usuario = (_usuario.Text ?? "").Trim();
            // An empty spinner counts as 0; the cast drops any decimals.
            d.NumCopias = (int)(_copias.Value ?? 0);
            // IsChecked is nullable, so comparing with true turns null into false.
            d.Cabecera = _cabecera.IsChecked == true;
            d.Diseno = _diseno.IsChecked == true;
            d.Agujas = _agujas.IsChecked == true;
            return d;
        }

        /// <summary>
        /// Looks up the translated text for the key; the Spanish text is the fallback.
        /// </summary>
        private static string T(string key, string fallback) => SolvaDor.Shared.I18n.LanguageService.T(key, fallback);

        private static void AddRow(StackPanel panel, string label, Control editor)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The fixed 140-pixel label width lines up the editors of all rows in one column.
            line.Children.Add(new TextBlock { Text = label, Width = 140, VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(editor);
            panel.Children.Add(line);
        }
    }
}
