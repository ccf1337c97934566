using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolvaDor.Modules.Articulos.ViewModels;
using SolvaDor.Modules.Articulos.Views;
using SolvaDor.Modules.Asistente.Services;
using SolvaDor.Modules.Clientes.ViewModels;
using SolvaDor.Modules.Clientes.Views;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Proveedores.ViewModels;
using SolvaDor.Modules.Proveedores.Views;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Welbevio;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Asistente.Views;

/// <summary>
/// Ventana de chat del asistente: interpreta las preguntas en local con <see cref="InterpretePreguntasService"/>,
/// ejecuta las acciones de la propia aplicación y, para las preguntas de análisis, consulta a WELBEVIO.
/// </summary>
public sealed partial class AsistenteWindow : Window
{
    // Palabras con las que empieza una petición de abrir una pantalla; lo que sigue se usa para sugerirlas.
    private static readonly string[] DisparadoresAbrir =
    {
        "abreme", "abrir", "abre", "buscame", "busca", "ver"
    };

    private readonly InterpretePreguntasService _servicio = new();
    private readonly StackPanel _historialPanel;
    private readonly ScrollViewer _scrollHistorial;
    private readonly TextBox _inputBox;
    private readonly ListBox _sugerenciasBox;
    private readonly Button _botonMicrofono;
    private CancellationTokenSource? _ctsEscucha;

    // Consulta a WELBEVIO en curso (cancelable desde su burbuja de espera); null si no hay ninguna.
    private CancellationTokenSource? _ctsWelbevio;

    // Si se ha pedido, al abrirse la ventana empieza a escuchar una sola vez.
    private bool _escucharAlAbrir;

    /// <summary>
    /// This takes effect only if called before the window opens, because the Opened handler reads
    /// the flag.
    /// </summary>
    public void SolicitarEscuchaAlAbrir() => _escucharAlAbrir = true;

    public AsistenteWindow()
    {
        InitializeComponent();

        _inputBox = this.FindControl<TextBox>("InputBox")!;
        _botonMicrofono = this.FindControl<Button>("BotonMicrofono")!;
        _sugerenciasBox = this.FindControl<ListBox>("SugerenciasBox")!;
        _historialPanel = this.FindControl<StackPanel>("HistorialPanel")!;
        _scrollHistorial = this.FindControl<ScrollViewer>("ScrollHistorial")!;

        this.FindControl<Button>("EnviarButton")!.Click += async (_, _) => await EnviarPreguntaAsync();
        _botonMicrofono.Click += async (_, _) => await AlternarEscuchaAsync();

        _inputBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Handled stops Enter from also reaching the TextBox's default handling.
                e.Handled = true;
                await EnviarPreguntaAsync();
            }
        };

        _sugerenciasBox.SelectionChanged += async (_, _) =>
        {
            // Al elegir una pantalla sugerida se limpia el cuadro, se oculta la lista y se abre esa pantalla.
            if (_sugerenciasBox.SelectedItem is CatalogoVentanasPrograma.EntradaVentanaPrograma entrada)
            {
                // Clearing the selection lets the same entry be picked again later. The handler
                // re-fires with null, which the pattern check ignores.
                _sugerenciasBox.SelectedItem = null;
                OcultarSugerencias();
                _inputBox.Text = "";
                AgregarBurbujaUsuario(string.Format(
                    LanguageService.T("Asistente.Ventana.AbrirDesdeSugerencia", "abrir {0}"),
                    entrada.NombreMostrar));
                AgregarBurbujaRespuesta(string.Format(
                    LanguageService.T("Asistente.Msg.AbriendoVentana", "Abriendo \"{0}\"..."),
                    entrada.NombreMostrar));
                await AbrirVentanaProgramaAsync(entrada.Clave);
            }
        };

        _inputBox.TextChanged += (_, _) => ActualizarSugerencias();

        // F1 alterna la escucha, igual que el botón del micrófono.
        this.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                await AlternarEscuchaAsync();
            }
        }, RoutingStrategies.Tunnel);

        // Al abrirse: foco en el cuadro de texto y, si se ha pedido, empieza a escuchar.
        Opened += async (_, _) =>
        {
            _inputBox.Focus();
            if (_escucharAlAbrir)
            {
                // The flag is reset before awaiting, so a second Opened event does not start
                // listening again.
                _escucharAlAbrir = false;
                await AlternarEscuchaAsync();
            }
        };

        // Si el usuario cierra la ventana a mitad de una escucha o de una consulta a WELBEVIO, se corta limpio.
        Closed += (_, _) =>
        {
            _ctsEscucha?.Cancel();
            // The query's finally may already have disposed this source, so the exception is
            // swallowed. Cancelling then only has to make the pending PreguntarAsync finish.
            try { _ctsWelbevio?.Cancel(); } catch (ObjectDisposedException) { }
        };
    }

    /// <summary>
    /// The waiting bubble cancels the given source. It is removed by the caller, not by itself.
    /// </summary>
    private static Control BurbujaPensando(CancellationTokenSource cts)
    {
        // Burbuja de espera a la izquierda, con la animación y el botón de cancelar.
        var cancelar = new Button
        {
            Content = LanguageService.T("Asistente.Welbevio.Cancelar", "Cancelar"),
            FontSize = 12,
            Padding = new Avalonia.Thickness(4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Foreground = new SolidColorBrush(Color.Parse("#2563EB")),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The button keeps a reference to the source after the query ends and disposes it. A late
        // click must not throw.
        cancelar.Click += (_, _) => { try { cts.Cancel(); } catch (ObjectDisposedException) { } };

        var fila = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };

        // Barra indeterminada de ancho fijo.
        fila.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 48,
            Height = 4,
            MinWidth = 48,
            VerticalAlignment = VerticalAlignment.Center
        });
        fila.Children.Add(new TextBlock
        {
            Text = LanguageService.T("Asistente.Welbevio.Pensando", "WELBEVIO está mirando los datos…"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#475569")),
            VerticalAlignment = VerticalAlignment.Center
        });
        fila.Children.Add(cancelar);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#DDD6FE")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(10, 10, 10, 2),
            Padding = new Avalonia.Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = fila
        };
    }

    /// <summary>
    /// This draws WELBEVIO's answer: the text, an optional warning, a capped table, the folded query and
    /// a model/time footer.
    /// </summary>
    private void AgregarBurbujaWelbevio(ResultadoWelbevio r)
    {
        var contenido = new StackPanel { Spacing = 8 };

        // El comentario de WELBEVIO.
        contenido.Children.Add(new SelectableTextBlock
        {
            Text = r.Texto,
            Foreground = new SolidColorBrush(Color.Parse("#0F172A")),
            FontSize = 13,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        // Si la confianza lo pide, un aviso en ámbar debajo del texto.
        if (ReglasWelbevio.LlevaMarca(r.Confianza))
        {
            // The default arm covers every other confidence that LlevaMarca flags, worded as "the
            // query ran but returned nothing".
            string aviso = r.Confianza switch
            {
                ConfianzaWelbevio.NoLoSe   => LanguageService.T("Asistente.Welbevio.Confianza.NoLoSe", "WELBEVIO no lo sabe con los datos de esta empresa."),
                ConfianzaWelbevio.Fallo    => LanguageService.T("Asistente.Welbevio.Confianza.Fallo", "WELBEVIO no ha podido contestar."),
                _                     => LanguageService.T("Asistente.Welbevio.Confianza.Media", "La consulta es correcta pero no ha salido nada; puede que el filtro no case.")
            };
            var linea = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            linea.Children.Add(new PathIcon
            {
                Data = Geometry.Parse("M12 2 1 21h22L12 2m0 4 7.5 13h-15L12 6m-1 4v5h2v-5h-2m0 6v2h2v-2h-2Z"),
                Width = 14,
                Height = 14,
                Foreground = new SolidColorBrush(Color.Parse("#B45309")),
                VerticalAlignment = VerticalAlignment.Top
            });
            linea.Children.Add(new TextBlock
            {
                Text = aviso,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#92400E")),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 500
            });
            contenido.Children.Add(linea);
        }

        // La tabla, si la hay: de solo lectura, sin ordenación, con un tope de alto y solo las primeras filas.
        var tabla = r.Tabla;
        // A table is drawn only when it has both headers and rows. An empty result shows just the
        // text and, when present, the confidence warning.
        if (tabla is not null && tabla.Cabecera.Count > 0 && tabla.Filas.Count > 0)
        {
            // At most 12 rows are shown. Each row is padded or cut to the header width. For
            // example, a 2-cell row under 3 headers shows "" in the third column, so the index
            // binding never reads past the array.
            var filas = tabla.Filas.Take(12).Select(f =>
                Enumerable.Range(0, tabla.Cabecera.Count)
                    .Select(i => i < f.Count ? ReglasWelbevio.ComoSeVe(f[i]) : "")
                    .ToArray())
                .ToList();

            var grid = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserSortColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                MaxHeight = 420,
                FontSize = 12
            };
            for (var i = 0; i < tabla.Cabecera.Count; i++)
            {
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = tabla.Cabecera[i],
                    Binding = new Avalonia.Data.Binding($"[{i}]")
                });
            }
            grid.ItemsSource = filas;
            contenido.Children.Add(grid);

            // Pie: las filas que no se ven y copiar la tabla entera.
            var pie = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10
            };
            // This is the count of rows the grid leaves out. The "… y N más" note appears only
            // when it is positive.
            var noVistas = ReglasWelbevio.LasQueNoSeVen(tabla);
            if (noVistas > 0)
            {
                pie.Children.Add(new TextBlock
                {
                    Text = string.Format(LanguageService.T("Asistente.Welbevio.YMas", "… y {0} más"), noVistas),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.Parse("#64748B")),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            var copiar = new Button
            {
                Content = LanguageService.T("Asistente.Welbevio.Copiar", "Copiar"),
                FontSize = 11,
                Padding = new Avalonia.Thickness(8, 3)
            };
            ToolTip.SetTip(copiar, LanguageService.T("Asistente.Welbevio.CopiarTooltip", "Copia la tabla entera para pegarla en Excel"));
            copiar.Click += async (_, _) =>
            {
                var clipboard = GetTopLevel(this)?.Clipboard;
                if (clipboard is not null)
                {
                    // The copy uses the full table, not just the 12 rows shown in the grid.
                    await clipboard.SetTextAsync(ReglasWelbevio.ParaExcel(tabla));
                }
            };
            pie.Children.Add(copiar);

            contenido.Children.Add(pie);
        }

        // La consulta que ha ejecutado WELBEVIO y lo que ha tardado, plegada.
        if (r.Sql.Length > 0)
        {
            contenido.Children.Add(new Expander
            {
                Header = LanguageService.T("Asistente.Welbevio.ComoLoHeSacado", "Cómo lo he sacado"),
                IsExpanded = false,
                FontSize = 12,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Content = new SelectableTextBlock
                {
                    Text = r.Sql + Environment.NewLine + Environment.NewLine +
                           string.Format(LanguageService.T("Asistente.Welbevio.MsConsulta", "La consulta ha tardado {0} ms en la base de datos."), r.MsDeLaConsulta),
                    FontFamily = new Avalonia.Media.FontFamily("Consolas, Menlo, monospace"),
                    FontSize = 11,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            });
        }

        // The footer always shows the model and the total time in seconds as formatted by
        // LosSegundos.
        contenido.Children.Add(new TextBlock
        {
            Text = string.Format(
                LanguageService.T("Asistente.Welbevio.Pie", "WELBEVIO · {0} · {1} s"),
                r.Modelo,
                ReglasWelbevio.LosSegundos(r.Ms)),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#94A3B8"))
        });

        var burbuja = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#DDD6FE")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(10, 10, 10, 2),
            Padding = new Avalonia.Thickness(12, 8),
            MaxWidth = 580,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = contenido
        };
        AgregarFila(burbuja, HorizontalAlignment.Left);
    }

    private void ActualizarSugerencias()
    {
        var texto = NormalizarLigero(_inputBox.Text ?? "");

        // Solo cuando el texto empieza por un disparador («abre», «busca»…) seguido de un espacio se sugieren
        // pantallas del programa, buscando con el resto del texto.
        var consulta = (string?)null;
        foreach (var disparador in DisparadoresAbrir)
        {
            var comienzo = disparador + " ";
            // The match is ordinal on text already lowercased and collapsed, and it needs a
            // trailing space. For example, "  Abre   Clientes" becomes "abre clientes", which
            // gives the query "clientes", while a bare "abre" gives no suggestions.
            if (texto.StartsWith(comienzo, StringComparison.Ordinal))
            {
                consulta = texto[comienzo.Length..].Trim();
                break;
            }
        }

        // A trigger followed by nothing is treated like no trigger, and the list is hidden.
        if (string.IsNullOrEmpty(consulta))
        {
            OcultarSugerencias();
            return;
        }

        // At most 8 screens are suggested. With no match the list hides instead of showing empty.
        var coincidencias = CatalogoVentanasPrograma.Sugerir(consulta, 8);
        if (coincidencias.Count == 0)
        {
            OcultarSugerencias();
            return;
        }

        _sugerenciasBox.ItemsSource = coincidencias;
        _sugerenciasBox.IsVisible = true;
    }

    private void OcultarSugerencias()
    {
        _sugerenciasBox.IsVisible = false;
        // Clearing ItemsSource as well as hiding means stale entries cannot be selected.
        _sugerenciasBox.ItemsSource = null;
    }

    // Minúsculas, sin espacios de más.
    private static string NormalizarLigero(string texto)
    {
        // This lowercases, trims and splits on spaces and tabs, then joins with single spaces. For
        // example, "\tVER  Pedidos " becomes "ver pedidos".
        var tokens = texto.ToLowerInvariant()
            .Trim()
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", tokens);
    }

    private async Task EnviarPreguntaAsync()
    {
        var texto = (_inputBox.Text ?? "").Trim();
        // Whitespace-only input does nothing: no bubble and no interpretation.
        if (texto.Length == 0) return;

        // The box is cleared before the await-heavy work, so typing the next question is not
        // overwritten.
        _inputBox.Text = "";
        AgregarBurbujaUsuario(texto);

        RespuestaAsistente respuesta;
        try
        {
            respuesta = _servicio.Interpretar(texto);
        }
        catch (Exception ex)
        {
            // An interpreter failure becomes a normal reply with the exception type and message,
            // and the flow continues as if that were the answer.
            respuesta = new RespuestaAsistente
            {
                Mensaje = "Ha ocurrido un error inesperado. Motivo: " + ex.GetType().Name + ": " + ex.Message
            };
        }

        // ReglasWelbevio decide: preguntar ya a WELBEVIO, ofrecer el botón, avisar de que solo va con PostgreSQL o
        // contestar solo con lo del intérprete.
        var (empresaWelbevio, clienteWelbevio) = WelbevioCliente.DeLaEmpresaAbierta();
        // This is read before the switch, so a query started from another bubble blocks an
        // immediate one.
        var hayPendiente = _ctsWelbevio is not null;

        // The second argument is true only for a real action, meaning non-null and not Ninguna.
        switch (ReglasWelbevio.QueHacer(respuesta.WelbevioPuede, respuesta.Accion is not null && respuesta.Accion.Tipo != TipoAccionAsistente.Ninguna,
                                   empresaWelbevio, EmpresaEnPostgres()))
        {
            // This branch applies only when WELBEVIO is configured and no other query is in flight. It
            // returns early, so an action detected by the interpreter is not executed in this
            // case.
            case QueHacerConWelbevio.PreguntarYa when clienteWelbevio is not null && !hayPendiente:
                await PreguntarAWelbevioAsync(texto, respuesta, clienteWelbevio);
                return;
            // PreguntarYa falls here when there is no client or a query is pending. The
            // interpreter's answer is shown with the busy note and a «Preguntar a WELBEVIO» button, so
            // the user can retry later.
            case QueHacerConWelbevio.PreguntarYa:
                AgregarBurbujaRespuesta(respuesta.Mensaje + Environment.NewLine + Environment.NewLine +
                    LanguageService.T("Asistente.Welbevio.Ocupada", "WELBEVIO todavía está con la pregunta anterior. Cuando acabe, pulsa «Preguntar a WELBEVIO»."),
                    respuesta.Sugerencias, preguntaParaWelbevio: texto);
                break;
            case QueHacerConWelbevio.OfrecerElBoton:
                AgregarBurbujaRespuesta(respuesta.Mensaje, respuesta.Sugerencias, preguntaParaWelbevio: texto);
                break;
            case QueHacerConWelbevio.DecirQueSoloPostgres:
                AgregarBurbujaRespuesta(respuesta.Mensaje + Environment.NewLine + Environment.NewLine +
                    LanguageService.T("Asistente.Welbevio.SoloPostgres", "Las preguntas de análisis (WELBEVIO) de momento solo funcionan con empresas en PostgreSQL."),
                    respuesta.Sugerencias);
                break;
            default:
                AgregarBurbujaRespuesta(respuesta.Mensaje, respuesta.Sugerencias);
                break;
        }

        // This is reached for every case except an immediate WELBEVIO query. The action runs after the
        // reply bubble, so the explanation appears before the window opens.
        if (respuesta.Accion is not null && respuesta.Accion.Tipo != TipoAccionAsistente.Ninguna)
        {
            await EjecutarAccionAsync(respuesta.Accion);
        }
    }

    /// <summary>True cuando la empresa abierta es PostgreSQL.</summary>
    private static bool EmpresaEnPostgres() =>
        AppSession.CurrentCompany is not null && AppSession.CurrentCompany.Motor == MotorBaseDatos.Postgres;

    /// <summary>
    /// Manda la pregunta a WELBEVIO mostrando una burbuja de espera cancelable. Si WELBEVIO contesta, pinta su respuesta;
    /// si no, explica el motivo y, si la hay, añade la respuesta del intérprete.
    /// <paramref name="cliente"/>: el cliente de WELBEVIO a usar; si es null, el de la empresa abierta.
    /// </summary>
    private async Task PreguntarAWelbevioAsync(string pregunta, RespuestaAsistente? delInterprete, WelbevioCliente? cliente = null)
    {
        if (_ctsWelbevio is not null)
        {
            AgregarBurbujaRespuesta(LanguageService.T("Asistente.Welbevio.Ocupada",
                "WELBEVIO todavía está con la pregunta anterior. Cuando acabe, pulsa «Preguntar a WELBEVIO»."));
            return;
        }

        // When no client is passed, the one for the open company is used. Item2 is the client part
        // of the pair.
        cliente ??= WelbevioCliente.DeLaEmpresaAbierta().Item2;
        if (cliente is null)
        {
            AgregarBurbujaRespuesta(LanguageService.T("Asistente.Welbevio.SinConfigurar",
                "WELBEVIO no está configurada: pon su dirección en Tablas > Valores por defecto, pestaña WELBEVIO."));
            return;
        }

        // Se vuelve a comprobar al mandar: la empresa abierta puede haber cambiado.
        if (!EmpresaEnPostgres())
        {
            AgregarBurbujaRespuesta(LanguageService.T("Asistente.Welbevio.SoloPostgres",
                "Las preguntas de análisis (WELBEVIO) de momento solo funcionan con empresas en PostgreSQL."));
            return;
        }

        // Burbuja de espera con «Cancelar»; se quita al terminar, haya contestado WELBEVIO o no.
        var cts = new CancellationTokenSource();
        // _ctsWelbevio doubles as the "WELBEVIO busy" flag. It is set before the first await so that a
        // second send or a second «Preguntar a WELBEVIO» click, arriving while this one waits, sees it
        // and gets the busy message instead of starting a parallel query.
        _ctsWelbevio = cts;
        var pensando = AgregarFila(BurbujaPensando(cts), HorizontalAlignment.Left);

        // The Postgres database name of the open company is trimmed, or "" if there is none. The
        // same value is quoted in the "empresa no configurada" message.
        var empresa = (AppSession.CurrentCompany?.BaseDatosPostgres ?? "").Trim();
        ResultadoWelbevio resultado;
        try
        {
            resultado = await cliente.PreguntarAsync(empresa, pregunta, AppSession.UsuarioActualOElDeWindows(), cts.Token);
        }
        finally
        {
            _historialPanel.Children.Remove(pensando);
            _ctsWelbevio = null;
            // The source is disposed only after _ctsWelbevio is nulled. The Cancel calls that might
            // still reach it, from the bubble button or from Closed, catch
            // ObjectDisposedException.
            cts.Dispose();
        }

        if (resultado.HaContestado)
        {
            AgregarBurbujaWelbevio(resultado);
            return;
        }

        // Sin respuesta: si el usuario ha cancelado no se dice nada; si no, se explica el motivo.
        if (resultado.Que == QuePasoConWelbevio.Cancelada)
        {
            return;
        }

        var prefijo = resultado.Que switch
        {
            QuePasoConWelbevio.NoResponde => LanguageService.T("Asistente.Welbevio.NoResponde", "WELBEVIO no responde."),
            QuePasoConWelbevio.ClaveMala => LanguageService.T("Asistente.Welbevio.ClaveMala", "WELBEVIO no acepta la clave de Valores por defecto."),
            QuePasoConWelbevio.EmpresaNoConfigurada => string.Format(
                LanguageService.T("Asistente.Welbevio.EmpresaNoConfigurada", "WELBEVIO no tiene configurada esta empresa ({0})."), empresa),
            QuePasoConWelbevio.ErrorInterno => string.Format(
                LanguageService.T("Asistente.Welbevio.Error", "WELBEVIO no ha podido contestar: {0}"), resultado.Detalle),
            _ => LanguageService.T("Asistente.Welbevio.Fallo", "WELBEVIO no ha podido contestar.")
        };

        // Only the automatic path passes the interpreter's answer. The button path passes null, so
        // on failure it shows just the reason.
        if (delInterprete is not null)
        {
            AgregarBurbujaRespuesta(prefijo + " " +
                LanguageService.T("Asistente.Welbevio.TeContesto", "Te contesto con lo que sé:") + Environment.NewLine +
                delInterprete.Mensaje, delInterprete.Sugerencias);
        }
        else
        {
            AgregarBurbujaRespuesta(prefijo);
        }
    }

    /// <summary>
    /// Pulsar el micrófono: si ya se estaba escuchando, manda parar; si no hay modelo instalado, lo dice; y si no,
    /// escucha y envía lo entendido como si se hubiera escrito.
    /// </summary>
    private async Task AlternarEscuchaAsync()
    {
        // Ya se está escuchando: esto actúa de botón de parada.
        if (_ctsEscucha is not null)
        {
            // Only cancellation is requested here. The pending EscucharAsync call returns and its
            // own finally restores the button and clears _ctsEscucha.
            _ctsEscucha.Cancel();
            return;
        }

        if (!ReconocimientoVozService.ModeloDisponible)
        {
            AgregarBurbujaRespuesta(LanguageService.T("Asistente.Msg.VozSinModelo",
                "Todavía no está instalado el modelo de reconocimiento de voz en español. " +
                "Pídele a quien te dio el programa que siga las instrucciones del changelog de esta entrega para instalarlo."));
            return;
        }

        // A non-null _ctsEscucha is what marks "listening". It is cleared only in the finally
        // below.
        _ctsEscucha = new CancellationTokenSource();
        // Mientras escucha, el micrófono se pone en rojo y el cuadro de texto se desactiva.
        _botonMicrofono.Content = DibujoDelMicrofono(escuchando: true);
        _botonMicrofono.Background = new SolidColorBrush(Color.Parse("#FEE2E2"));
        _botonMicrofono.BorderBrush = new SolidColorBrush(Color.Parse("#FCA5A5"));
        ToolTip.SetTip(_botonMicrofono, LanguageService.T("Asistente.Ventana.MicrofonoEscuchandoTooltip",
            "Escuchando... pulsa aquí (o F1) para terminar"));
        _inputBox.IsEnabled = false;

        try
        {
            var resultado = await ReconocimientoVozService.EscucharAsync(_ctsEscucha.Token);
            if (resultado.Exito && !string.IsNullOrWhiteSpace(resultado.Texto))
            {
                // Lo entendido se pone en el cuadro y se envía directamente.
                _inputBox.Text = resultado.Texto;
                // The send runs inside the try, so the microphone stays red and the text box
                // disabled until the whole question, including any WELBEVIO query, has finished.
                await EnviarPreguntaAsync();
            }
            else
            {
                AgregarBurbujaRespuesta(resultado.Error ?? LanguageService.T("Asistente.Msg.VozNoEntendido",
                    "No he entendido nada por el micrófono."));
            }
        }
        finally
        {
            // The source is nulled after disposing, so the next press starts a new session instead
            // of cancelling a disposed one.
            _ctsEscucha?.Dispose();
            _ctsEscucha = null;
            _botonMicrofono.Content = DibujoDelMicrofono(escuchando: false);
            _botonMicrofono.Background = new SolidColorBrush(Color.Parse("#F1F5F9"));
            _botonMicrofono.BorderBrush = new SolidColorBrush(Color.Parse("#CBD5E1"));
            ToolTip.SetTip(_botonMicrofono, LanguageService.T("Asistente.Ventana.MicrofonoTooltip",
                "Preguntar por voz (o pulsa F1)"));
            _inputBox.IsEnabled = true;
        }
    }

    /// <summary>Icono del micrófono: gris mientras espera y rojo mientras escucha.</summary>
    private static PathIcon DibujoDelMicrofono(bool escuchando) => new()
    {
        Data = Geometry.Parse("M12 2a3 3 0 0 1 3 3v6a3 3 0 0 1-6 0V5a3 3 0 0 1 3-3m7 9a7 7 0 0 1-6 6.9V21h-2v-3.1A7 7 0 0 1 5 11h2a5 5 0 0 0 10 0h2Z"),
        Width = 16,
        Height = 16,
        Foreground = new SolidColorBrush(Color.Parse(escuchando ? "#DC2626" : "#334155")),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Any exception from opening or printing is reported as a bubble instead of escaping the async
    /// event handler.
    /// </summary>
    private async Task EjecutarAccionAsync(AccionAsistente accion)
    {
        try
        {
            switch (accion.Tipo)
            {
                case TipoAccionAsistente.AbrirCliente:
                    // Blank codes, names and filters are ignored silently, with no window and no
                    // message.
                    if (!string.IsNullOrWhiteSpace(accion.Codigo)) AbrirCliente(accion.Codigo);
                    break;
                case TipoAccionAsistente.AbrirProveedor:
                    if (!string.IsNullOrWhiteSpace(accion.Codigo)) AbrirProveedor(accion.Codigo);
                    break;
                case TipoAccionAsistente.AbrirArticulo:
                    if (!string.IsNullOrWhiteSpace(accion.Codigo)) AbrirArticulo(accion.Codigo);
                    break;
                case TipoAccionAsistente.Imprimir:
                    // Las plantillas de listado se imprimen sin tipo de documento.
                    if (!string.IsNullOrWhiteSpace(accion.NombreListado))
                        await DocumentoImpresionLegacyService.ImprimirListadoDirectoAsync(
                            this, accion.NombreListado, null);
                    break;
                case TipoAccionAsistente.AbrirVentana:
                    if (!string.IsNullOrWhiteSpace(accion.ClaveVentana)) await AbrirVentanaProgramaAsync(accion.ClaveVentana);
                    break;
                case TipoAccionAsistente.FiltrarClientes:
                    if (!string.IsNullOrWhiteSpace(accion.TextoFiltro)) AbrirClientesConFiltro(accion.TextoFiltro!);
                    break;
                case TipoAccionAsistente.FiltrarProveedores:
                    if (!string.IsNullOrWhiteSpace(accion.TextoFiltro)) AbrirProveedoresConFiltro(accion.TextoFiltro!);
                    break;
                case TipoAccionAsistente.FiltrarArticulos:
                    if (!string.IsNullOrWhiteSpace(accion.TextoFiltro)) AbrirArticulosConFiltro(accion.TextoFiltro!);
                    break;
            }
        }
        catch (Exception ex)
        {
            AgregarBurbujaRespuesta("No he podido completar la acción. Motivo: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void AbrirCliente(string codigo)
    {
        var viewModel = new ClientesViewModel();
        // If no row matches, the window still opens, just without a selection.
        var fila = viewModel.ClienteGridRows.FirstOrDefault(r => CoincideCodigo(r, codigo, "CodCliente", "CodigoCliente"));
        if (fila is not null) viewModel.ClienteGridSeleccionado = fila;

        new ClientesWindow { DataContext = viewModel }.Show();
    }

    private void AbrirProveedor(string codigo)
    {
        var viewModel = new ProveedoresViewModel();
        var fila = viewModel.ProveedorGridRows.FirstOrDefault(r => CoincideCodigo(r, codigo, "CodProveedor", "CodigoProveedor"));
        if (fila is not null) viewModel.ProveedorGridSeleccionado = fila;

        new ProveedoresWindow { DataContext = viewModel }.Show();
    }

    private void AbrirArticulo(string codigo)
    {
        var viewModel = new ArticulosViewModel();
        var fila = viewModel.ArticuloGridRows.FirstOrDefault(r => CoincideCodigo(r, codigo, "CodArticulo", "CodigoArticulo"));
        if (fila is not null) viewModel.ArticuloGridSeleccionado = fila;

        new ArticulosWindow { DataContext = viewModel }.Show();
    }

    private void AbrirClientesConFiltro(string texto)
    {
        var viewModel = new ClientesViewModel { TextoBusqueda2 = texto };
        new ClientesWindow { DataContext = viewModel }.Show();
    }

    private void AbrirProveedoresConFiltro(string texto)
    {
        var viewModel = new ProveedoresViewModel { TextoBusqueda2 = texto };
        new ProveedoresWindow { DataContext = viewModel }.Show();
    }

    private void AbrirArticulosConFiltro(string texto)
    {
        // Filtra por descripción.
        var viewModel = new ArticulosViewModel
        {
            CampoBusquedaSeleccionado = "Descripción",
            TextoBusqueda2 = texto
        };
        new ArticulosWindow { DataContext = viewModel }.Show();
    }

    private async Task AbrirVentanaProgramaAsync(string clave)
    {
        var entrada = CatalogoVentanasPrograma.PorClave(clave);
        // An unknown key produces a message bubble instead of an exception.
        if (entrada is null)
        {
            AgregarBurbujaRespuesta("No he podido abrir esa ventana (clave \"" + clave + "\" no reconocida).");
            return;
        }

        // Abre la pantalla del programa registrada en el catálogo.
        await entrada.Abrir(this);
    }

    /// <summary>
    /// Comparación exacta (ignorando mayúsculas/minúsculas y los espacios del valor) contra cada campo de la fila
    /// que esté relleno. Da igual que la tabla use <c>CodCliente</c> o <c>CodigoCliente</c>: se prueban ambos.
    /// </summary>
    private static bool CoincideCodigo(LookupRow fila, string codigo, params string[] campos)
    {
        foreach (var campo in campos)
        {
            var valor = fila.GetString(campo);
            if (string.IsNullOrWhiteSpace(valor)) continue;
            // Only the stored value is trimmed, not the requested code. The first filled field
            // that matches wins.
            if (string.Equals(valor.Trim(), codigo, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    private void AgregarBurbujaUsuario(string texto)
    {
        var burbuja = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#2563EB")),
            CornerRadius = new CornerRadius(10, 10, 2, 10),
            Padding = new Avalonia.Thickness(12, 8),
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = new TextBlock
            {
                Text = texto,
                Foreground = Brushes.White,
                FontSize = 13,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }
        };
        AgregarFila(burbuja, HorizontalAlignment.Right);
    }

    /// <param name="preguntaParaWelbevio">Si no está vacía, se añade a la misma burbuja el botón «Preguntar a WELBEVIO»
    /// que manda esa pregunta a WELBEVIO.</param>
    private void AgregarBurbujaRespuesta(string texto, IReadOnlyList<SugerenciaAsistente>? sugerencias = null,
        string? preguntaParaWelbevio = null)
    {
        var contenido = new StackPanel { Spacing = 8 };
        contenido.Children.Add(new TextBlock
        {
            Text = texto,
            Foreground = new SolidColorBrush(Color.Parse("#0F172A")),
            FontSize = 13,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        if (sugerencias is not null && sugerencias.Count > 0)
        {
            var botones = new StackPanel { Spacing = 4 };
            foreach (var sugerencia in sugerencias)
            {
                var boton = new Button
                {
                    Content = new TextBlock { Text = sugerencia.Etiqueta, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Avalonia.Thickness(10, 6),
                    Background = new SolidColorBrush(Color.Parse("#EFF6FF")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#BFDBFE")),
                    BorderThickness = new Avalonia.Thickness(1),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                ToolTip.SetTip(boton, sugerencia.PreguntaSugerida);
                // The question is copied into a local so each button's handler sends its own
                // suggestion.
                var pregunta = sugerencia.PreguntaSugerida;
                boton.Click += async (_, _) =>
                {
                    // A suggestion click goes through the normal send path, as if the user had
                    // typed it.
                    _inputBox.Text = pregunta;
                    await EnviarPreguntaAsync();
                };
                botones.Children.Add(boton);
            }
            contenido.Children.Add(botones);
        }

        // Botón que manda la pregunta a WELBEVIO.
        if (!string.IsNullOrWhiteSpace(preguntaParaWelbevio))
        {
            var silo = new Button
            {
                Content = LanguageService.T("Asistente.Welbevio.Boton", "Preguntar a WELBEVIO"),
                FontSize = 11,
                Padding = new Avalonia.Thickness(8, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Color.Parse("#F5F3FF")),
                BorderBrush = new SolidColorBrush(Color.Parse("#DDD6FE")),
                BorderThickness = new Avalonia.Thickness(1),
                Foreground = new SolidColorBrush(Color.Parse("#5B21B6")),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The question is copied into a local for the handler. Passing null for the
            // interpreter answer means a failure shows only the reason.
            var laPregunta = preguntaParaWelbevio;
            silo.Click += async (_, _) => await PreguntarAWelbevioAsync(laPregunta, null);
            contenido.Children.Add(silo);
        }

        var burbuja = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#E2E8F0")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(10, 10, 10, 2),
            Padding = new Avalonia.Thickness(12, 8),
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = contenido
        };

        AgregarFila(burbuja, HorizontalAlignment.Left);
    }

    /// <summary>
    /// Each bubble goes in its own row panel aligned left (assistant) or right (user). The row is
    /// returned so a caller can remove it later, as the waiting bubble is.
    /// </summary>
    private Control AgregarFila(Control burbuja, HorizontalAlignment alineacion)
    {
        var fila = new StackPanel { HorizontalAlignment = alineacion };
        fila.Children.Add(burbuja);
        _historialPanel.Children.Add(fila);

        // This is posted at Loaded priority so it runs after the new row is measured.
        // double.MaxValue is clamped to the real end, so the view scrolls to the bottom.
        Dispatcher.UIThread.Post(() =>
            _scrollHistorial.Offset = new Vector(0, double.MaxValue), DispatcherPriority.Loaded);
        return fila;
    }
}
