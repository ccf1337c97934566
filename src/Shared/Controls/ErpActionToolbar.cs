/*
 * Derives a search toolbar from RegistroBar and offers localized name and code options as search
 * fields, with the first one selected. When an existing filter box is passed in, the toolbar's
 * search box copies its text and placeholder, then writes every edit back to it, so that box keeps
 * driving the filter. ErpLookupToolbar only forwards to these constructors.
 */
using Avalonia.Controls;
using SolvaDor.Shared.Localization;

namespace SolvaDor.Shared.Controls
{
    public class ErpActionToolbar : RegistroBar
    {
        public ErpActionToolbar()
            : this(null)
        {
        }

        public ErpActionToolbar(TextBox? filtroPrincipal)
        {
            CampoBusqueda.ItemsSource = new[]
            {
                RuntimeI18n.T("Common.Search.Name", "Nombre"),
                RuntimeI18n.T("Common.Search.Code", "Código")
            };
            CampoBusqueda.SelectedIndex = 0;

            if (filtroPrincipal != null)
            {
                BuscarTextBox.Text = filtroPrincipal.Text;
                BuscarTextBox.PlaceholderText = filtroPrincipal.PlaceholderText;
                BuscarTextBox.TextChanged += (_, _) =>
                {
                    // A null search text is written back as an empty string.
                    filtroPrincipal.Text = BuscarTextBox.Text ?? string.Empty;
                };
            }
        }
    }

    public class ErpLookupToolbar : ErpActionToolbar
    {
        public ErpLookupToolbar()
            : base()
        {
        }

        public ErpLookupToolbar(TextBox buscarTextBox)
            : base(buscarTextBox)
        {
        }
    }
}
