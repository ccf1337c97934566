/*
 * Builds an Avalonia window that groups the CRM opportunities of a date range by origin,
 * salesperson, state or loss reason, and can print the result. All data is read once when the
 * window opens into in-memory lists and name dictionaries. After that, every change to the report
 * type, criterion, archived filter or dates runs Recalcular again over those lists. Recalcular
 * filters, groups, sorts and totals through ReglasInformesDelCrm, turns each row into
 * pre-formatted text for the grid, and keeps a copy of what was shown. ImprimirAsync later sends
 * exactly that copy to the print template, so printing needs at least one successful calculation
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Crm.Repositories;
using SolvaDor.Shared.Crm;

namespace SolvaDor.Modules.Crm.Views
{
    /// <summary>
    /// Informes del pipeline: las oportunidades del periodo se agrupan por origen, por comercial, por
    /// estado o por motivo de pérdida, con lo facturado de sus albaranes en ese mismo periodo.
    ///
    /// La fila TOTAL se añade al final, y la conversión NO se suma entre filas: se calcula solo sobre
    /// lo cerrado.
    /// </summary>
    public sealed class InformesDelCrmWindow : Window
    {
        private enum QueInforme
        {
            PorOrigen,
            PorComercial,
            PorEstado,
            PorMotivoDePerdida
        }

        /// <summary>
        /// The only data source: Cargar reads every list from it once, and recalculations never go
        /// back to the database.
        /// </summary>
        private readonly AccessCrmPipelineRepository _repositorio = new();

        private readonly ComboBox _queInforme = new();
        private readonly CalendarDatePicker _desde = new();
        private readonly CalendarDatePicker _hasta = new();
        private readonly ComboBox _criterio = new();
        private readonly CheckBox _sinArchivadas = new();

        private readonly DataGrid _rejilla = new();
        private readonly TextBlock _resumen = new();
        private readonly Border _avisoBloque = new();
        private readonly TextBlock _avisoTexto = new();

        /// <summary>
        /// Raw data kept in memory after Cargar; each Recalcular filters and groups these same
        /// lists again, so changing the period or report type costs no query.
        /// </summary>
        private List<global::SolvaDor.Shared.Crm.OportunidadDelListado> _oportunidades = new();
        private List<global::SolvaDor.Shared.Crm.EstadoDelPipeline> _estados = new();
        private List<ReglasPanelDelCrm.AlbaranFacturadoDeOportunidad> _albaranes = new();

        /// <summary>
        /// Id-to-name lookups for states, origins and loss reasons, filled by ADiccionario; the
        /// OrdinalIgnoreCase comparer makes "ab" and "AB" the same id.
        /// </summary>
        private Dictionary<string, string> _nombresEstado = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _nombresOrigen = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _nombresMotivo = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// While true, Recalcular returns at once; PonerPeriodo raises it while writing both dates
        /// so only its own closing call computes the report.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// Snapshot of the last computed report: rows without the total, the total apart, and the
        /// footer texts. ImprimirAsync prints from here, not from the controls, so it shows what
        /// the grid showed.
        /// </summary>
        private List<FilaPintada> _ultimoInforme = new();
        private FilaPintada? _ultimoTotal;
        private string _ultimoPeriodo = "";
        private string _ultimoCriterio = "";
        /// <summary>
        /// Starts true to match the checkbox, which starts unchecked and so does include the
        /// archived opportunities.
        /// </summary>
        private bool _ultimoConArchivadas = true;

        private static string T(string clave, string porDefecto) =>
            SolvaDor.Shared.Localization.RuntimeI18n.T(clave, porDefecto);

        /// <summary>
        /// ComboBox item for the report type; the ComboBox shows ToString, so the translated text
        /// is what the user sees while Valor drives the switch in Recalcular.
        /// </summary>
        private sealed class Opcion
        {
            public Opcion(QueInforme valor, string texto)
            {
                Valor = valor;
                Texto = texto;
            }

            public QueInforme Valor { get; }
            public string Texto { get; }
            public override string ToString() => Texto;
        }

        private sealed class OpcionCriterio
        {
            public OpcionCriterio(ReglasInformesDelCrm.CriterioDeFecha valor, string texto)
            {
                Valor = valor;
                Texto = texto;
            }

            public ReglasInformesDelCrm.CriterioDeFecha Valor { get; }
            public string Texto { get; }
            public override string ToString() => Texto;
        }

        /// <summary>
        /// One grid row already turned into text, so the grid binds strings directly and the print
        /// rows reuse the same text. EsTotal and EsSinAsignar only drive styling in LoadingRow.
        /// </summary>
        private sealed class FilaPintada
        {
            public string Nombre { get; init; } = "";
            public string CuantasTexto { get; init; } = "";
            public string AbiertasTexto { get; init; } = "";
            public string GanadasTexto { get; init; } = "";
            public string PerdidasTexto { get; init; } = "";
            public string EstimadoTexto { get; init; } = "";
            public string PonderadoTexto { get; init; } = "";
            public string FacturadoTexto { get; init; } = "";
            public string ConversionTexto { get; init; } = "";
            public string DiasTexto { get; init; } = "";
            public bool EsTotal { get; init; }
            public bool EsSinAsignar { get; init; }
        }

        public InformesDelCrmWindow()
        {
            Title = T("Crm.Informes.Titulo", "Informes del CRM");
            Width = 1240;
            Height = 680;
            MinWidth = 900;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#F8FAFC"));

            // Six rows, top to bottom: report choice, period, warning banner, the grid (the only
            // row that takes the spare height), summary footer and buttons.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto")
            };

            foreach (var (que, clave, texto) in Informes())
                _queInforme.Items.Add(new Opcion(que, T(clave, texto)));
            // Selecting the first option before attaching SelectionChanged keeps the constructor
            // from calculating a report before any data is loaded.
            _queInforme.SelectedIndex = 0;
            _queInforme.MinWidth = 260;
            _queInforme.SelectionChanged += (_, _) => Recalcular();

            foreach (var (criterio, clave, texto) in Criterios())
                _criterio.Items.Add(new OpcionCriterio(criterio, T(clave, texto)));
            _criterio.SelectedIndex = 0;
            _criterio.MinWidth = 230;
            _criterio.SelectionChanged += (_, _) => Recalcular();

            var fila1 = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 0) };
            fila1.Children.Add(Rotulo(T("Crm.Informes.Informe", "Informe")));
            fila1.Children.Add(Separado(_queInforme));
            fila1.Children.Add(Rotulo(T("Crm.Informes.Criterio", "Contar por")));
            fila1.Children.Add(Separado(_criterio));
            EnFila(grid, fila1, 0);

            _sinArchivadas.Content = T("Crm.Informes.SinArchivadas", "Excluir las archivadas");
            // Unchecked means archived opportunities are included; Recalcular reads this inverted,
            // and a null state also counts as included.
            _sinArchivadas.IsChecked = false;
            _sinArchivadas.IsCheckedChanged += (_, _) => Recalcular();
            _sinArchivadas.VerticalAlignment = VerticalAlignment.Center;
            _sinArchivadas.Margin = new Thickness(12, 0, 0, 4);

            _desde.Width = 130;
            _hasta.Width = 130;

            var fila2 = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4, 12, 0) };
            fila2.Children.Add(Rotulo(T("Crm.Informes.Desde", "Desde")));
            fila2.Children.Add(Separado(_desde));
            fila2.Children.Add(Rotulo(T("Crm.Informes.Hasta", "Hasta")));
            fila2.Children.Add(Separado(_hasta));
            fila2.Children.Add(BotonDePeriodo(T("Crm.Informes.EsteMes", "Este mes"), PeriodoDelMes));
            fila2.Children.Add(BotonDePeriodo(T("Crm.Informes.EsteTrimestre", "Este trimestre"), PeriodoDelTrimestre));
            fila2.Children.Add(BotonDePeriodo(T("Crm.Informes.EsteAno", "Este año"), PeriodoDelAno));
            fila2.Children.Add(BotonDePeriodo(T("Crm.Informes.AnoPasado", "El año pasado"), PeriodoDelAnoPasado));

            var verInforme = new Button
            {
                Content = T("Crm.Informes.Ver", "Ver informe"),
                Height = 30,
                MinWidth = 100,
                Margin = new Thickness(12, 0, 0, 4)
            };
            verInforme.Click += (_, _) => Recalcular();
            fila2.Children.Add(verInforme);

            fila2.Children.Add(_sinArchivadas);
            EnFila(grid, fila2, 1);

            _avisoTexto.TextWrapping = TextWrapping.Wrap;
            _avisoTexto.Foreground = new SolidColorBrush(Color.Parse("#92400E"));
            _avisoBloque.Background = new SolidColorBrush(Color.Parse("#FEF3C7"));
            _avisoBloque.BorderBrush = new SolidColorBrush(Color.Parse("#FCD34D"));
            _avisoBloque.BorderThickness = new Thickness(1);
            _avisoBloque.CornerRadius = new CornerRadius(6);
            _avisoBloque.Padding = new Thickness(10, 6);
            _avisoBloque.Margin = new Thickness(12, 4, 12, 4);
            _avisoBloque.Child = _avisoTexto;
            // Hidden until MostrarAviso receives non-blank text.
            _avisoBloque.IsVisible = false;
            EnFila(grid, _avisoBloque, 2);

            _rejilla.AutoGenerateColumns = false;
            _rejilla.IsReadOnly = true;
            _rejilla.CanUserReorderColumns = false;
            _rejilla.Margin = new Thickness(12, 4, 12, 4);
            _rejilla.MinHeight = 180;

            Columna(T("Crm.Informes.Col.Nombre", "Nombre"), "Nombre", 1.0, true, 220);
            ColumnaNumero(T("Crm.Informes.Col.Cuantas", "Cuántas"), f => f.CuantasTexto, 100);
            ColumnaNumero(T("Crm.Informes.Col.Abiertas", "Abiertas"), f => f.AbiertasTexto, 100);
            ColumnaNumero(T("Crm.Informes.Col.Ganadas", "Ganadas"), f => f.GanadasTexto, 100);
            ColumnaNumero(T("Crm.Informes.Col.Perdidas", "Perdidas"), f => f.PerdidasTexto, 100);
            ColumnaNumero(T("Crm.Informes.Col.Estimado", "Estimado"), f => f.EstimadoTexto, 115);
            ColumnaNumero(T("Crm.Informes.Col.Ponderado", "Ponderado"), f => f.PonderadoTexto, 115);
            ColumnaNumero(T("Crm.Informes.Col.Facturado", "Facturado"), f => f.FacturadoTexto, 115);
            ColumnaNumero(T("Crm.Informes.Col.Conversion", "Conversión"), f => f.ConversionTexto, 110);
            ColumnaNumero(T("Crm.Informes.Col.DiasMedios", "Días medios"), f => f.DiasTexto, 110);

            // Both the weight and the colour are set on every call, not only for special rows, so
            // a row reused while scrolling does not keep the bold or grey of the row it showed
            // before.
            _rejilla.LoadingRow += (_, e) =>
            {
                if (e.Row.DataContext is not FilaPintada fila)
                    return;

                // El total y el «(sin asignar)» van diferenciados.
                e.Row.FontWeight = fila.EsTotal ? FontWeight.Bold : FontWeight.Normal;
                e.Row.Foreground = fila.EsSinAsignar
                    ? new SolidColorBrush(Color.Parse("#64748B"))
                    : new SolidColorBrush(Color.Parse("#0F172A"));
            };

            EnFila(grid, _rejilla, 3);

            _resumen.Margin = new Thickness(12, 4, 12, 4);
            _resumen.TextWrapping = TextWrapping.Wrap;
            _resumen.Foreground = new SolidColorBrush(Color.Parse("#475569"));
            _resumen.MinHeight = 38;
            EnFila(grid, _resumen, 4);

            var imprimir = new Button
            {
                Content = T("Crm.Informes.Imprimir", "Imprimir / PDF / CSV..."),
                MinWidth = 170,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0)
            };
            imprimir.Click += async (_, _) => await ImprimirAsync();

            var cerrar = new Button
            {
                Content = T("Common.Close", "Cerrar"),
                MinWidth = 90,
                Height = 32
            };
            cerrar.Click += (_, _) => Close();

            var botones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Thickness(12, 4, 12, 12),
                Children = { imprimir, cerrar }
            };
            EnFila(grid, botones, 5);

            Content = grid;

            // Order matters here: PeriodoDelAno fills the dates (and computes once over the
            // still-empty lists), Cargar reads the data, and the explicit Recalcular then shows
            // the real report. The date listeners are attached last so filling the dates does not
            // start the debounce timer.
            Opened += (_, _) =>
            {
                PeriodoDelAno();
                Cargar();
                Recalcular();

                _desde.PropertyChanged += (_, e) =>
                {
                    if (e.Property == CalendarDatePicker.SelectedDateProperty)
                        ProgramarRecalculoPorFecha();
                };
                _hasta.PropertyChanged += (_, e) =>
                {
                    if (e.Property == CalendarDatePicker.SelectedDateProperty)
                        ProgramarRecalculoPorFecha();
                };
            };
        }

        /// <summary>
        /// Report options in ComboBox order; index 0, by origin, is the initial choice and also the
        /// fallback in Recalcular and ImprimirAsync.
        /// </summary>
        private static (QueInforme, string clave, string texto)[] Informes() =>
        new[]
        {
            (QueInforme.PorOrigen, "Crm.Informes.PorOrigen", "Por origen"),
            (QueInforme.PorComercial, "Crm.Informes.PorComercial", "Por comercial"),
            (QueInforme.PorEstado, "Crm.Informes.PorEstado", "Por estado"),
            (QueInforme.PorMotivoDePerdida, "Crm.Informes.PorMotivo", "Por motivo de pérdida")
        };

        /// <summary>
        /// Date criteria in ComboBox order; index 0, by creation date, is also the fallback when
        /// nothing is selected.
        /// </summary>
        private static (ReglasInformesDelCrm.CriterioDeFecha, string clave, string texto)[] Criterios() =>
        new[]
        {
            (ReglasInformesDelCrm.CriterioDeFecha.PorAlta, "Crm.Informes.PorAlta", "Fecha de alta"),
            (ReglasInformesDelCrm.CriterioDeFecha.PorCierre, "Crm.Informes.PorCierre", "Fecha de cierre")
        };

        /// <summary>
        /// Loads all data once. If any read throws, the error is logged and shown in the banner,
        /// and the lists keep their previous contents, empty on first open, so the report simply
        /// comes out empty.
        /// </summary>
        private void Cargar()
        {
            try
            {
                _oportunidades = _repositorio.ObtenerParaElListado();
                _estados = _repositorio.ObtenerEstadosDelPipeline();

                // The invoiced delivery notes come with their own warning text, which goes to the
                // banner on success; a null or blank warning hides the banner.
                var (albaranes, aviso) = _repositorio.ObtenerAlbaranesFacturados();
                _albaranes = albaranes;

                _nombresEstado = ADiccionario(_repositorio.ObtenerEstados());
                _nombresOrigen = ADiccionario(_repositorio.ObtenerOrigenes());
                _nombresMotivo = ADiccionario(_repositorio.ObtenerMotivosDePerdida());

                MostrarAviso(aviso);
            }
            catch (Exception ex)
            {
                global::SolvaDor.Shared.Services.IncidenciaHelper.Registrar("[CRM INFORMES R758] " + ex);
                MostrarAviso(T("Crm.Informes.NoSePuedeLeer", "No se han podido leer los datos del CRM. Las tablas se crean solas la primera vez que se usan, así que esto suele querer decir que el usuario de la base de datos no puede leerlas.") + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// Turns a list of CrmListaItem into a case-insensitive id-to-name map. A null list gives
        /// an empty map, items with a blank id are skipped, ids are trimmed, a null name becomes
        /// "", and on duplicate ids the last one wins: " ab " then "AB" leave one entry with the
        /// second name.
        /// </summary>
        private static Dictionary<string, string> ADiccionario(IEnumerable<Modules.Crm.Models.CrmListaItem> items)
        {
            var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (items == null)
                return resultado;

            foreach (var item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Id))
                    continue;

                resultado[item.Id.Trim()] = item.Nombre ?? "";
            }

            return resultado;
        }

        private void MostrarAviso(string? texto)
        {
            _avisoTexto.Text = texto ?? "";
            _avisoBloque.IsVisible = !string.IsNullOrWhiteSpace(texto);
        }

        /// <summary>
        /// Builds the whole report from the in-memory lists: reads the filters, keeps the
        /// opportunities of the period, adds up what was invoiced per opportunity in that same
        /// range, groups by the chosen report, sorts, adds TOTAL, and formats. Any exception is
        /// only logged, so the grid and the print snapshot keep the previous report.
        /// </summary>
        private void Recalcular()
        {
            if (_cargando)
                return;

            try
            {
                // An empty date box falls back to the current year: empty "from" is 1 January and
                // empty "to" is 31 December.
                var desde = (_desde.SelectedDate ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
                var hasta = (_hasta.SelectedDate ?? new DateTime(DateTime.Today.Year, 12, 31)).Date;

                var criterio = (_criterio.SelectedItem as OpcionCriterio)?.Valor
                    ?? ReglasInformesDelCrm.CriterioDeFecha.PorAlta;

                var incluirArchivadas = !(_sinArchivadas.IsChecked ?? false);

                var delPeriodo = ReglasInformesDelCrm.Delperiodo(
                    _oportunidades,
                    desde,
                    hasta,
                    criterio,
                    incluirArchivadas);

                // Invoicing is filtered with the same from/to dates as the opportunities, so the
                // Facturado column only counts delivery notes inside the period.
                var facturado = ReglasPanelDelCrm.FacturadoPorOportunidad(_albaranes, desde, hasta);

                var que = (_queInforme.SelectedItem as Opcion)?.Valor ?? QueInforme.PorOrigen;

                // Origin, state and loss reason get a name dictionary for their keys; the
                // salesperson report receives null instead.
                var filas = que switch
                {
                    QueInforme.PorComercial => ReglasInformesDelCrm.PorComercial(delPeriodo, _estados, facturado, null),
                    QueInforme.PorEstado => ReglasInformesDelCrm.PorEstado(delPeriodo, _estados, facturado, _nombresEstado),
                    QueInforme.PorMotivoDePerdida => ReglasInformesDelCrm.PorMotivoDePerdida(delPeriodo, _estados, facturado, _nombresMotivo),
                    _ => ReglasInformesDelCrm.PorOrigen(delPeriodo, _estados, facturado, _nombresOrigen)
                };

                // Sorting happens before the total is built and before painting, so the grid order
                // and the printed order are both this one.
                filas = ReglasInformesDelCrm.OrdenarPorImporte(filas);

                var total = ReglasInformesDelCrm.Total(filas, T("Crm.Informes.Total", "TOTAL"));

                var pintadas = new List<FilaPintada>();

                foreach (var fila in filas)
                    pintadas.Add(Pintar(fila, esTotal: false));

                var pintadaTotal = Pintar(total, esTotal: true);
                // TOTAL is always added last, after the sorted rows, and _ultimoInforme below
                // leaves it out again so printing can send it separately.
                pintadas.Add(pintadaTotal);

                _rejilla.ItemsSource = pintadas;

                _ultimoInforme = pintadas.Where(p => !p.EsTotal).ToList();
                _ultimoTotal = pintadaTotal;
                // These applied dates are what the debounce timer compares against to skip a
                // recalculation when the dates did not really change.
                _desdeAplicado = desde;
                _hastaAplicado = hasta;
                _ultimoPeriodo = PeriodoDelPie(desde, hasta);
                _ultimoCriterio = CriterioDelPie(criterio);
                _ultimoConArchivadas = incluirArchivadas;

                _resumen.Text = ResumenDelPie(desde, hasta, criterio, filas.Count, incluirArchivadas);
            }
            catch (Exception ex)
            {
                global::SolvaDor.Shared.Services.IncidenciaHelper.Registrar("[CRM INFORMES R758] " + ex);
            }
        }

        /// <summary>
        /// Formats one result row. A non-total row with an empty key is shown as "(sin asignar)"
        /// and marked grey; the total keeps the name given to Total. A conversion or day average
        /// without a value is shown as "—", never as zero, for example 33.333 becomes "33.3 %" and
        /// 50 becomes "50 %".
        /// </summary>
        private FilaPintada Pintar(ReglasInformesDelCrm.FilaDeInforme f, bool esTotal)
        {
            var sinAsignar = !esTotal && f.Clave.Length == 0;

            return new FilaPintada
            {
                Nombre = esTotal ? f.Nombre : sinAsignar
                    ? T("Crm.Informes.SinAsignar", "(sin asignar)")
                    : f.Nombre,
                CuantasTexto = Entero(f.Cuantas),
                AbiertasTexto = Entero(f.Abiertas),
                GanadasTexto = Entero(f.Ganadas),
                PerdidasTexto = Entero(f.Perdidas),
                EstimadoTexto = Importe(f.Estimado),
                PonderadoTexto = Importe(f.Ponderado),
                FacturadoTexto = Importe(f.Facturado),
                ConversionTexto = f.ConversionPorCien.HasValue
                    ? f.ConversionPorCien.Value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " %"
                    : T("Crm.Informes.NoSeSabe", "—"),
                DiasTexto = f.DiasMediosHastaGanar.HasValue
                    ? f.DiasMediosHastaGanar.Value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)
                    : T("Crm.Informes.NoSeSabe", "—"),
                EsTotal = esTotal,
                EsSinAsignar = sinAsignar
            };
        }

        /// <summary>
        /// Whole numbers with group separators in the current culture, e.g. 1234 shows as "1.234"
        /// under Spanish settings.
        /// </summary>
        private static string Entero(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Amounts always with two decimals and group separators in the current culture.
        /// </summary>
        private static string Importe(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Builds the footer under the grid from the calculation time, row count, period, criterion
        /// and archived choice, followed by the fixed note on how conversion is computed.
        /// </summary>
        private string ResumenDelPie(
            DateTime desde,
            DateTime hasta,
            ReglasInformesDelCrm.CriterioDeFecha criterio,
            int cuantasFilas,
            bool incluirArchivadas)
        {
            // «1 fila», no «1 filas».
            var cabecera = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                cuantasFilas == 1
                    ? T("Crm.Informes.Pie.CalculadoUna", "Informe calculado a las {0} — 1 fila.")
                    : T("Crm.Informes.Pie.Calculado", "Informe calculado a las {0} — {1} filas."),
                DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture),
                cuantasFilas.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));

            var periodo = PeriodoDelPie(desde, hasta);

            var criterioCorto = CriterioDelPie(criterio);

            // La conversión no se resume como un total: se calcula al final y solo sobre lo cerrado.
            var conversion = T("Crm.Informes.Pie.Conversion", "La conversión se calcula sobre lo cerrado de cada fila, no sobre el total: con cero cerradas no es 0 %, es que todavía no se sabe.");

            var archivadas = incluirArchivadas
                ? T("Crm.Informes.Pie.ConArchivadas", "Las archivadas entran.")
                : T("Crm.Informes.Pie.SinArchivadas", "Las archivadas están fuera.");

            return cabecera + " " + periodo + ", " + criterioCorto + ". " + archivadas + " " + conversion;
        }

        /// <summary>
        /// "Del {0} al {1}" with both dates in the culture's short date format; also stored for the
        /// printed header.
        /// </summary>
        private string PeriodoDelPie(DateTime desde, DateTime hasta)
        {
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                T("Crm.Informes.Pie.Periodo", "Del {0} al {1}"),
                desde.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
                hasta.ToString("d", System.Globalization.CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Any criterion other than PorAlta gets the closing-date wording.
        /// </summary>
        private string CriterioDelPie(ReglasInformesDelCrm.CriterioDeFecha criterio)
        {
            if (criterio != ReglasInformesDelCrm.CriterioDeFecha.PorAlta)
                return T("Crm.Informes.Pie.PorCierre", "contando solo las que se CERRARON en ese periodo");

            return T("Crm.Informes.Pie.PorAlta", "contando las oportunidades que se dieron de ALTA en ese periodo, incluidas las que siguen abiertas");
        }

        /// <summary>
        /// Maps the report type to the print template file; anything unmatched falls back to the
        /// origin template, as the ComboBox fallback does.
        /// </summary>
        private static string ImpresoDe(QueInforme que)
        {
            return que switch
            {
                QueInforme.PorComercial => "CrmInformeComercial.txt",
                QueInforme.PorEstado => "CrmInformeEstado.txt",
                QueInforme.PorMotivoDePerdida => "CrmInformeMotivo.txt",
                _ => "CrmInformeOrigen.txt"
            };
        }

        /// <summary>
        /// Prints the last calculated report. Rows, period, criterion and archived text come from
        /// the snapshot kept by Recalcular, while the template and title come from the option
        /// selected in the ComboBox right now. On any error it logs and shows a dialog with the
        /// exception message.
        /// </summary>
        private async Task ImprimirAsync()
        {
            try
            {
                // _ultimoTotal is only set by a successful Recalcular, so a null here means there
                // is nothing calculated to print.
                if (_ultimoTotal == null)
                {
                    await global::SolvaDor.Shared.Views.DialogoDeAviso.MostrarAsync(
                        this,
                        T("Crm.Informes.Titulo", "Informes del CRM"),
                        T("Crm.Informes.NadaQueImprimir", "Primero pulsa «Ver informe»: no hay ningún informe calculado que imprimir."));
                    return;
                }

                var que = (_queInforme.SelectedItem as Opcion)?.Valor ?? QueInforme.PorOrigen;

                // The title is the visible text of the selected report option; with nothing
                // selected it falls back to the generic window title.
                var titulo = Convert.ToString(
                    (_queInforme.SelectedItem as Opcion)?.Texto,
                    System.Globalization.CultureInfo.CurrentCulture)
                    ?? T("Crm.Informes.Titulo", "Informes del CRM");

                // Las filas se mandan tal cual se han pintado aquí; el TOTAL va aparte, con la cabecera.
                var listado = new List<IReadOnlyDictionary<string, object?>>();

                foreach (var fila in _ultimoInforme)
                    listado.Add(ComoFila(fila));

                var empresa = SolvaDor.Shared.Context.SolvaDorRuntimeContext.Empresa;

                // Company block for the template, taken from the runtime context.
                var cabecera = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["NombreFiscal"] = empresa.NombreFiscal,
                    ["Nif"] = empresa.Nif
                };

                // Report header: title, period, criterion, archived note, print time, the two
                // explanatory notes, and every TOTAL cell under its own Total* key, since the
                // total is not among the rows.
                var cab1 = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Titulo"] = titulo,
                    ["Periodo"] = _ultimoPeriodo,
                    ["Criterio"] = _ultimoCriterio,
                    ["Archivadas"] = _ultimoConArchivadas
                        ? T("Crm.Informes.Pie.ConArchivadas", "Las archivadas entran.")
                        : T("Crm.Informes.Pie.SinArchivadas", "Las archivadas están fuera."),
                    ["Impreso"] = DateTime.Now.ToString("g", System.Globalization.CultureInfo.CurrentCulture),
                    ["Nota"] = T("Crm.Informes.Pie.Conversion", "La conversión se calcula sobre lo cerrado de cada fila, no sobre el total: con cero cerradas no es 0 %, es que todavía no se sabe."),
                    ["Nota2"] = T("Crm.Informes.Impreso.NotaDias", "«Días» son los días medios hasta cerrar una oportunidad ganada."),
                    ["TotalNombre"] = _ultimoTotal.Nombre,
                    ["TotalCuantas"] = _ultimoTotal.CuantasTexto,
                    ["TotalAbiertas"] = _ultimoTotal.AbiertasTexto,
                    ["TotalGanadas"] = _ultimoTotal.GanadasTexto,
                    ["TotalPerdidas"] = _ultimoTotal.PerdidasTexto,
                    ["TotalEstimado"] = _ultimoTotal.EstimadoTexto,
                    ["TotalPonderado"] = _ultimoTotal.PonderadoTexto,
                    ["TotalFacturado"] = _ultimoTotal.FacturadoTexto,
                    ["TotalConversion"] = _ultimoTotal.ConversionTexto,
                    ["TotalDias"] = _ultimoTotal.DiasTexto
                };

                // The template reads three groups by name: CABECERA for the company, "CAB 1" for
                // the header and totals, and COS for one entry per row.
                var provider = new Modules.Impresos.Data.InMemoryImpresoDataProvider()
                    .AddGroup("CABECERA", new IReadOnlyDictionary<string, object?>[] { cabecera })
                    .AddGroup("CAB 1", new IReadOnlyDictionary<string, object?>[] { cab1 })
                    .AddGroup("COS", listado);

                // Second form of the same data: the header keys plus a __Lineas list holding a new
                // dictionary for each row.
                var impresion = new Dictionary<string, object?>(cab1, StringComparer.OrdinalIgnoreCase)
                {
                    ["__Lineas"] = listado.Select(f => new Dictionary<string, object?>(f)).ToList()
                };

                await SolvaDor.Modules.Documentos.Services.DocumentoImpresionLegacyService
                    .ImprimirListadoConFilasPropiasAsync(this, ImpresoDe(que), provider, impresion);
            }
            catch (Exception ex)
            {
                global::SolvaDor.Shared.Services.IncidenciaHelper.Registrar("[CRM INFORMES IMPRIMIR R761] " + ex);

                await global::SolvaDor.Shared.Views.DialogoDeAviso.MostrarAsync(
                    this,
                    T("Crm.Informes.Titulo", "Informes del CRM"),
                    T("Crm.Informes.NoSePuedeImprimir", "No se ha podido abrir el impreso del informe.") + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// One printed row, keyed by column name, with the same text the grid displayed.
        /// </summary>
        private static IReadOnlyDictionary<string, object?> ComoFila(FilaPintada f)
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Nombre"] = f.Nombre,
                ["Cuantas"] = f.CuantasTexto,
                ["Abiertas"] = f.AbiertasTexto,
                ["Ganadas"] = f.GanadasTexto,
                ["Perdidas"] = f.PerdidasTexto,
                ["Estimado"] = f.EstimadoTexto,
                ["Ponderado"] = f.PonderadoTexto,
                ["Facturado"] = f.FacturadoTexto,
                ["Conversion"] = f.ConversionTexto,
                ["Dias"] = f.DiasTexto
            };
        }

        /// <summary>
        /// Whole current month, the last day taken from DaysInMonth so February and 30-day months
        /// end correctly.
        /// </summary>
        private void PeriodoDelMes()
        {
            var hoy = DateTime.Today;
            PonerPeriodo(
                new DateTime(hoy.Year, hoy.Month, 1),
                new DateTime(hoy.Year, hoy.Month, DateTime.DaysInMonth(hoy.Year, hoy.Month)));
        }

        /// <summary>
        /// Calendar quarter holding today: for August, (8 - 1) / 3 * 3 + 1 = 7, so 1 July to 30
        /// September; for December the start month is 10 and the end is 31 December.
        /// </summary>
        private void PeriodoDelTrimestre()
        {
            var hoy = DateTime.Today;
            var inicioMes = ((hoy.Month - 1) / 3) * 3 + 1;
            PonerPeriodo(
                new DateTime(hoy.Year, inicioMes, 1),
                new DateTime(hoy.Year, inicioMes + 2, DateTime.DaysInMonth(hoy.Year, inicioMes + 2)));
        }

        private void PeriodoDelAno()
        {
            var ano = DateTime.Today.Year;
            PonerPeriodo(new DateTime(ano, 1, 1), new DateTime(ano, 12, 31));
        }

        private void PeriodoDelAnoPasado()
        {
            var ano = DateTime.Today.Year - 1;
            PonerPeriodo(new DateTime(ano, 1, 1), new DateTime(ano, 12, 31));
        }

        /// <summary>
        /// Sets both dates and then computes once. The date listeners still start the debounce
        /// timer, but by the time it fires, Recalcular has stored these dates as applied, so the
        /// timer skips a second calculation.
        /// </summary>
        private void PonerPeriodo(DateTime desde, DateTime hasta)
        {
            _cargando = true;

            try
            {
                _desde.SelectedDate = desde;
                _hasta.SelectedDate = hasta;
            }
            finally
            {
                _cargando = false;
            }

            Recalcular();
        }

        // Al cambiar la fecha de una caja se recalcula solo, 600 ms después del último cambio, y no se
        // recalcula si las fechas son las que ya se aplicaron.
        private Avalonia.Threading.DispatcherTimer? _temporizadorFechas;
        private DateTime? _desdeAplicado;
        private DateTime? _hastaAplicado;

        /// <summary>
        /// Debounces typing in the date boxes: each change restarts a single 600 ms timer, so only
        /// the last change counts. The timer is created on first use and stops itself on its tick,
        /// and the tick recalculates only when either date differs from the last applied one.
        /// Clearing a box counts as a change, and Recalcular then uses the current year's default
        /// for it.
        /// </summary>
        private void ProgramarRecalculoPorFecha()
        {
            if (_temporizadorFechas is null)
            {
                _temporizadorFechas = new Avalonia.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                _temporizadorFechas.Tick += (_, _) =>
                {
                    _temporizadorFechas.Stop();

                    var fechaDesde = _desde.SelectedDate?.Date;
                    var fechaHasta = _hasta.SelectedDate?.Date;

                    if (fechaDesde == _desdeAplicado && fechaHasta == _hastaAplicado)
                        return;

                    Recalcular();
                };
            }

            _temporizadorFechas.Stop();
            _temporizadorFechas.Start();
        }

        /// <summary>
        /// Places a control in the given grid row and adds it to the grid; both steps are needed
        /// for it to show in that row.
        /// </summary>
        private static void EnFila(Grid rejilla, Control c, int fila)
        {
            Grid.SetRow(c, fila);
            rejilla.Children.Add(c);
        }

        private static TextBlock Rotulo(string texto) => new()
        {
            Text = texto,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 2, 0)
        };

        /// <summary>
        /// Button that runs the given period setter; each setter ends by recalculating through
        /// PonerPeriodo.
        /// </summary>
        private Button BotonDePeriodo(string texto, Action quePone)
        {
            var boton = new Button
            {
                Content = texto,
                Height = 30,
                Margin = new Thickness(0, 0, 6, 4)
            };

            boton.Click += (_, _) => quePone();
            return boton;
        }

        /// <summary>
        /// Sets the margin on the control itself and returns it, so it can be added in one call.
        /// </summary>
        private static Control Separado(Control c)
        {
            c.Margin = new Thickness(0, 0, 10, 4);
            return c;
        }

        /// <summary>
        /// Text column bound by property name. With estrella set, the column takes the remaining
        /// width and ancho is ignored; minimo only applies when above zero.
        /// </summary>
        private void Columna(string cabecera, string propiedad, double ancho, bool estrella = false, double minimo = 0)
        {
            var columna = new DataGridTextColumn
            {
                Header = cabecera,
                Width = estrella ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(ancho),
                Binding = new Avalonia.Data.Binding(propiedad)
            };

            if (minimo > 0)
                columna.MinWidth = minimo;

            _rejilla.Columns.Add(columna);
        }

        /// <summary>
        /// Right-aligned text column for figures, filled by calling the given accessor on each row
        /// rather than through a binding path; a null row shows empty text.
        /// </summary>
        private void ColumnaNumero(string cabecera, System.Func<FilaPintada, string> deDonde, double ancho)
        {
            _rejilla.Columns.Add(new DataGridTemplateColumn
            {
                Header = cabecera,
                Width = new DataGridLength(ancho),
                IsReadOnly = true,
                CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FilaPintada>((fila, _) =>
                {
                    return new TextBlock
                    {
                        Text = fila == null ? "" : deDonde(fila),
                        TextAlignment = TextAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4, 0, 8, 0)
                    };
                })
            });
        }
    }
}
