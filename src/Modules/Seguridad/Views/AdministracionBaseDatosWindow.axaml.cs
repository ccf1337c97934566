/*
 * Maintains one company's database and its entry in the company catalog. When a company is given,
 * the window enables repair/compact, disconnect, initial-data, demo-data and modify actions; when
 * none is given (the parameterless constructor, or a company whose code and name are both blank)
 * those buttons are disabled, and only creating or connecting a company is possible. Each database
 * action runs the maintenance service in Task.Run, disables the buttons that could start a
 * clashing action, and shows progress in EstadoTextBlock through Avisar. The result, or the
 * extracted error detail in dark red, is then written to EstadoTextBlock, and the buttons are
 * re-enabled in a finally block. Create, connect and modify collect their data through a dialog
 * built in code by MostrarNuevaEmpresaAsync, which returns null when the user does not accept.
 * HuboCambiosEnEmpresas records that the catalog was written, so the caller can read it after the
 * window closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.BaseDatos.Views;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Views;

public partial class AdministracionBaseDatosWindow : Window
{
    /// <summary>
    /// Runs every database operation of this window: create, connect, disconnect, compact/repair,
    /// initial data and demo data.
    /// </summary>
    private readonly BaseDatosMantenimientoService _servicio = new();
    /// <summary>
    /// Catalog access: the window adds, updates and deletes company rows through it.
    /// </summary>
    private readonly PermisosRepository _repository = new();
    /// <summary>
    /// Company the window acts on. It is assigned only in the constructors and never replaced, so a
    /// modification saved later does not change it.
    /// </summary>
    private readonly EmpresaInfo _empresa;

    /// <summary>
    /// Only ever set to true, after a catalog write returns without throwing (create/connect,
    /// modify or disconnect). It is never reset while the window lives.
    /// </summary>
    public bool HuboCambiosEnEmpresas { get; private set; }

    /// <summary>
    /// With no company, the window starts with an empty EmpresaInfo in no-company mode.
    /// </summary>
    public AdministracionBaseDatosWindow()
    {
        InitializeComponent();
        _empresa = new EmpresaInfo();
        ConfigurarSinEmpresaSeleccionada();
    }

    /// <summary>
    /// A company counts as selected when either its code or its name has text. Only both blank
    /// falls back to no-company mode.
    /// </summary>
    public AdministracionBaseDatosWindow(EmpresaInfo empresa)
    {
        InitializeComponent();
        _empresa = empresa;
        if (string.IsNullOrWhiteSpace(empresa.Codigo) && string.IsNullOrWhiteSpace(empresa.NombreEmpresa))
        {
            // Se ha abierto desde el frontal sin empresa seleccionada: no se puede
            // rellenar, reparar, desconectar ni meter datos de demostracion, pero sí
            // crear o conectar una.
            ConfigurarSinEmpresaSeleccionada();
        }
        else
        {
            EmpresaTextBox.Text = empresa.NombreEmpresa;
            // Any engine other than Postgres shows the Access description.
            MotorInfoTextBlock.Text = empresa.Motor == MotorBaseDatos.Postgres
                ? LanguageService.T("Seguridad.AdminBD.InfoPostgres")
                : LanguageService.T("Seguridad.AdminBD.InfoAccess");
        }
    }

    /// <summary>
    /// Disables the six actions that need an existing company. Create, connect, exit and backups
    /// stay usable.
    /// </summary>
    private void ConfigurarSinEmpresaSeleccionada()
    {
        EmpresaTextBox.Text = LanguageService.T("Seguridad.AdminBD.SinEmpresaSeleccionada");
        RepararButton.IsEnabled = false;
        DesconectarButton.IsEnabled = false;
        CompactarButton.IsEnabled = false;
        RellenarDatosButton.IsEnabled = false;
        DatosDemostracionButton.IsEnabled = false;
        ModificarEmpresaButton.IsEnabled = false;
        // Empty text, because with no company there is no engine to describe.
        MotorInfoTextBlock.Text = "";
    }

    private void SalirButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Asks first, with the company name in the message; answering no leaves everything untouched.
    /// </summary>
    private async void DesconectarButton_Click(object? sender, RoutedEventArgs e)
    {
        var confirmar = await DialogService.PreguntarSiNoAsync(
            this,
            LanguageService.T("Seguridad.AdminBD.DesconectarConfirmarTitulo"),
            string.Format(LanguageService.T("Seguridad.AdminBD.DesconectarConfirmarMensaje"), _empresa.NombreEmpresa),
            LanguageService.T("Seguridad.AdminBD.Desconectar"),
            LanguageService.T("Common.Cancel"));
        if (!confirmar)
            return;

        try
        {
            // The service disconnect runs first, on the UI thread. If it throws, the catalog row
            // is not deleted and the flag stays as it was.
            _servicio.Desconectar();
            await Task.Run(() => _repository.BorrarEmpresa(_empresa.Codigo));
            HuboCambiosEnEmpresas = true;
            // This notice is awaited, so the window closes only after the user dismisses it.
            await DialogService.MostrarErrorAsync(
                this,
                LanguageService.T("Seguridad.AdminBD.Desconectar"),
                LanguageService.T("Seguridad.AdminBD.Desconectado"));
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open and shows the error detail.
            EstadoTextBlock.Foreground = Brushes.DarkRed;
            EstadoTextBlock.Text = DbEngineHelper.ExtraerDetalleError(ex);
        }
    }

    /// <summary>
    /// Connect and create share one flow; the flag chooses whether a new database is built or an
    /// existing one is linked.
    /// </summary>
    private async void NuevaEmpresaButton_Click(object? sender, RoutedEventArgs e)
    {
        // Conectar con la empresa de otro puesto: no se crea nada. Es un alta en el
        // catálogo apuntando a una base de datos que ya existe en su sitio.
        await AltaDeEmpresaAsync(crear: false);
    }

    private async void CrearEmpresaButton_Click(object? sender, RoutedEventArgs e)
    {
        await AltaDeEmpresaAsync(crear: true);
    }

    /// <summary>
    /// Returns "" for null or blank text, otherwise the text on a new line. For example, Pegar("x")
    /// is NewLine + "x", so an absent demo message adds no empty line.
    /// </summary>
    private static string Pegar(string? texto)
        => string.IsNullOrWhiteSpace(texto) ? "" : Environment.NewLine + texto;

    /// <summary>
    /// Progress callback handed to the service. The service runs inside Task.Run, so the text
    /// update is posted to the UI thread instead of touching the control directly.
    /// </summary>
    private void Avisar(string paso) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            EstadoTextBlock.Foreground = Brushes.DarkGreen;
            EstadoTextBlock.Text = paso;
        });

    /// <summary>
    /// Puts the translated heading (falling back to "✓ TERMINADO") on its own line above the
    /// service message.
    /// </summary>
    private static string Terminado(string mensaje)
        => LanguageService.T("Seguridad.AdminBD.Terminado", "✓ TERMINADO") + Environment.NewLine + mensaje;

    /// <summary>
    /// Order: dialog, then database create/connect, then catalog row, then optional demo data, then
    /// status text. The catalog row is written only after the database step returns without
    /// throwing. A cancelled dialog returns before any button or status changes.
    /// </summary>
    private async Task AltaDeEmpresaAsync(bool crear)
    {
        var nueva = await MostrarNuevaEmpresaAsync(null, crear: crear);
        if (nueva == null)
            return;

        // Both buttons are disabled so a second alta cannot start mid-run; the finally block
        // restores them.
        NuevaEmpresaButton.IsEnabled = false;
        CrearEmpresaButton.IsEnabled = false;
        EstadoTextBlock.Foreground = Brushes.DarkGreen;
        EstadoTextBlock.Text = LanguageService.T("Seguridad.AdminBD.Procesando");
        try
        {
            bool esPostgres = nueva.Value.Motor == MotorBaseDatos.Postgres;

            // Four cases. Create+Postgres calls CrearPostgres(database, folder). Create+Access
            // calls CrearAccess(folder). Connect+Postgres calls ConectarPostgres(database,
            // folder). Connect+Access calls ConectarAccess(folder). Only the create variants get
            // the Avisar progress callback. The returned string becomes the first part of the
            // final status.
            var mensajeCrear = await Task.Run(() =>
            {
                if (crear && esPostgres)
                    return _servicio.CrearPostgres(nueva.Value.BaseDatos, nueva.Value.Carpeta, Avisar);
                if (crear)
                    return _servicio.CrearAccess(nueva.Value.Carpeta, Avisar);
                if (esPostgres)
                    return _servicio.ConectarPostgres(nueva.Value.BaseDatos, nueva.Value.Carpeta);
                return _servicio.ConectarAccess(nueva.Value.Carpeta);
            });

            // Catalog entry built from the dialog values; an Access company stores an empty
            // Postgres database name.
            var empresa = new EmpresaInfo
            {
                Codigo = nueva.Value.Codigo,
                NombreEmpresa = nueva.Value.Nombre,
                PathFicheros = nueva.Value.Carpeta,
                BaseDatosPostgres = esPostgres ? nueva.Value.BaseDatos : "",
                Motor = nueva.Value.Motor
            };
            // The boolean result is used only for the Postgres warning below; for Access it is
            // ignored.
            var guardado = await Task.Run(() => _repository.CrearEmpresa(empresa));
            // Set as soon as CrearEmpresa returns, whatever boolean it gave.
            HuboCambiosEnEmpresas = true;

            var mensajeDemo = "";
            // Demo data is loaded only when creating with the box ticked. The dialog shows the box
            // only in create mode.
            if (crear && nueva.Value.Demostracion)
            {
                // Runs after an await on the UI thread, so the control can be set directly to mark
                // the second step.
                EstadoTextBlock.Text = LanguageService.T("Seguridad.AdminBD.Procesando");
                mensajeDemo = await Task.Run(() => _servicio.MeterDatosDeDemostracion(empresa, Avisar));
            }

            // Si se ha creado una empresa de PostgreSQL PERO el campo "Motor" no se ha
            // podido guardar en la fila, esa empresa se quedaria ofreciendo "Actualizar"
            // por la ruta de ACCESS (buscaria por codigo un .accdb que no existe). Mejor
            // avisarlo explicitamente que dejarlo a medias en silencio.
            if (esPostgres && !guardado)
            {
                // Orange status: creation message, optional demo message, then the warning
                // appended after a space.
                EstadoTextBlock.Foreground = Brushes.DarkOrange;
                EstadoTextBlock.Text = mensajeCrear + Pegar(mensajeDemo)
                    + " " + LanguageService.T("Seguridad.AdminBD.AvisoMotorNoGuardado",
                        "AVISO: la base de datos PostgreSQL se ha creado/vinculado correctamente, "
                        + "pero la tabla \"Empresas\" de Permisos.accdb/WELBEVIO_permisos todavía no tiene el campo \"Motor\" "
                        + "-- hasta que lo añadas A MANO (Diseño de tabla en Access, o ALTER TABLE \"Empresas\" ADD COLUMN \"Motor\" integer; en Postgres) "
                        + "y le pongas el valor 2 en esta fila, esta empresa se seguirá abriendo como Access y \"Actualizar\" fallará "
                        + "buscando un .accdb que no existe.");
            }
            else
            {
                // For example, creation message "M" with demo message "D" shows "M" and "D" on two
                // lines; without demo data only "M".
                EstadoTextBlock.Foreground = Brushes.DarkGreen;
                EstadoTextBlock.Text = mensajeCrear + Pegar(mensajeDemo);
            }
        }
        catch (Exception ex)
        {
            // Steps that completed before the exception are not undone: for example, a database
            // created before a failing catalog insert stays in place.
            EstadoTextBlock.Foreground = Brushes.DarkRed;
            EstadoTextBlock.Text = DbEngineHelper.ExtraerDetalleError(ex);
        }
        finally
        {
            // Restores both buttons whether the alta succeeded, failed or threw.
            NuevaEmpresaButton.IsEnabled = true;
            CrearEmpresaButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Modifica una empresa del catálogo: nombre, motor y carpeta. El código es la CLAVE del
    /// registro y no se cambia.
    /// </summary>
    private async void ModificarEmpresaButton_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog opens prefilled with this company, with the code field read-only; cancelling
        // returns with nothing changed.
        var cambiada = await MostrarNuevaEmpresaAsync(_empresa, crear: false);
        if (cambiada == null)
            return;

        // Only the modify button is disabled here; other actions stay available while the update
        // runs.
        ModificarEmpresaButton.IsEnabled = false;
        EstadoTextBlock.Foreground = Brushes.DarkGreen;
        EstadoTextBlock.Text = LanguageService.T("Seguridad.AdminBD.Procesando");

        try
        {
            bool esPostgres = cambiada.Value.Motor == MotorBaseDatos.Postgres;

            // The code comes from the window's company, not from the dialog, because it identifies
            // the row to update.
            var empresa = new EmpresaInfo
            {
                Codigo = _empresa.Codigo,
                NombreEmpresa = cambiada.Value.Nombre,
                PathFicheros = cambiada.Value.Carpeta,
                BaseDatosPostgres = esPostgres ? cambiada.Value.BaseDatos : "",
                Motor = cambiada.Value.Motor
            };

            // The boolean result plays the same role as in the alta: with Postgres, false triggers
            // the orange warning.
            var guardado = await Task.Run(() => _repository.ActualizarEmpresa(empresa));
            HuboCambiosEnEmpresas = true;

            // Se refleja en el cuadro y en el estado.
            EmpresaTextBox.Text = empresa.NombreEmpresa;
            // Orange only when Postgres was chosen and the repository reported false; every other
            // outcome is green.
            EstadoTextBlock.Foreground = esPostgres && !guardado ? Brushes.DarkOrange : Brushes.DarkGreen;
            EstadoTextBlock.Text = esPostgres && !guardado
                ? LanguageService.T("Seguridad.AdminBD.AvisoMotorNoGuardado",
                    "AVISO: los datos se han guardado, pero la tabla \"Empresas\" todavía no tiene el campo "
                    + "\"Motor\", así que esta empresa se seguirá abriendo con el motor de siempre.")
                : LanguageService.T("Seguridad.ModificarEmpresa.Titulo", "Modificar empresa")
                  + ": datos guardados. Vuelve a abrir la lista de empresas para verlos.";
        }
        catch (Exception ex)
        {
            EstadoTextBlock.Foreground = Brushes.DarkRed;
            EstadoTextBlock.Text = DbEngineHelper.ExtraerDetalleError(ex);
        }
        finally
        {
            ModificarEmpresaButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds and shows a modal dialog in one of three modes. Modify applies when empresaAModificar
    /// is not null, and crear is then ignored for the title, button and notice. Otherwise the mode
    /// is create (crear true) or connect. It returns the accepted values, or null if the dialog
    /// closes any other way. The captured local resultado is set only by the accept handler once
    /// every check passes.
    /// </summary>
    private async Task<(string Codigo, string Nombre, string Carpeta, string BaseDatos, MotorBaseDatos Motor, bool Demostracion)?> MostrarNuevaEmpresaAsync(
        EmpresaInfo? empresaAModificar,
        bool crear = false)
    {
        var dialogo = new Window
        {
            Title = empresaAModificar != null
                ? LanguageService.T("Seguridad.ModificarEmpresa.Titulo", "Modificar empresa")
                : crear
                    ? LanguageService.T("Seguridad.NuevaEmpresa.Titulo")
                    : LanguageService.T("Seguridad.ConectarEmpresa.Titulo", "Conectar empresa"),
            Width = 360,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White
        };

        // The code is locked when modifying, since it is the record key.
        var codigoTextBox = new TextBox { Width = 260, Text = empresaAModificar?.Codigo ?? "", IsReadOnly = empresaAModificar != null };
        var nombreTextBox = new TextBox { Width = 260, Text = empresaAModificar?.NombreEmpresa ?? "" };
        var carpetaTextBox = new TextBox { Width = 190, Text = empresaAModificar?.PathFicheros ?? "" };
        // Initial engine: the company's own engine when modifying, otherwise the application's
        // configured engine.
        var esPostgresInicial = empresaAModificar != null
            ? empresaAModificar.Motor == MotorBaseDatos.Postgres
            : AppConfig.Motor == MotorBaseDatos.Postgres;
        // Both radios share a GroupName, so checking one unchecks the other.
        var motorAccessRadio = new RadioButton
        {
            Content = LanguageService.T("Seguridad.NuevaEmpresa.MotorAccess"),
            GroupName = "NuevaEmpresaMotor",
            IsChecked = !esPostgresInicial
        };
        var motorPostgresRadio = new RadioButton
        {
            Content = LanguageService.T("Seguridad.NuevaEmpresa.MotorPostgres"),
            GroupName = "NuevaEmpresaMotor",
            IsChecked = esPostgresInicial
        };
        // Modificar o conectar una ya existente no crea nada: no tiene sentido meter
        // datos de demostración en una base de datos que no se acaba de crear.
        var demostracionCheck = new CheckBox
        {
            Content = LanguageService.T("Seguridad.NuevaEmpresa.ConDemostracion"),
            IsChecked = false,
            IsVisible = crear && empresaAModificar == null
        };
        // The database-name label and box are shown only while Postgres is selected, starting from
        // the initial engine.
        var baseDatosLabel = new TextBlock
        {
            Text = LanguageService.T("Seguridad.NuevaEmpresa.CampoBaseDatosPostgres"),
            IsVisible = esPostgresInicial
        };
        var baseDatosTextBox = new TextBox
        {
            Width = 260,
            IsVisible = esPostgresInicial,
            Text = empresaAModificar?.BaseDatosPostgres ?? ""
        };
        var errorTextBlock = new TextBlock
        {
            Foreground = Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap
        };

        // Syncs the Postgres fields with the selected radio and clears any earlier validation
        // message. It is wired to both radios, so one switch can run it twice with the same
        // result.
        void MostrarCamposPostgres()
        {
            var esPostgres = motorPostgresRadio.IsChecked == true;
            baseDatosLabel.IsVisible = esPostgres;
            baseDatosTextBox.IsVisible = esPostgres;
            errorTextBlock.Text = "";
        }

        motorAccessRadio.IsCheckedChanged += (_, __) => MostrarCamposPostgres();
        motorPostgresRadio.IsCheckedChanged += (_, __) => MostrarCamposPostgres();

        (string Codigo, string Nombre, string Carpeta, string BaseDatos, MotorBaseDatos Motor, bool Demostracion)? resultado = null;

        var examinarButton = new Button { Content = "...", Width = 40 };
        examinarButton.Click += async (_, __) =>
        {
            // Leaves the folder text unchanged when there is no storage provider, when the picker
            // is cancelled (empty list) or when the chosen folder has no local path.
            var provider = TopLevel.GetTopLevel(dialogo)?.StorageProvider;
            if (provider == null)
                return;
            var carpetas = await provider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = LanguageService.T("Seguridad.NuevaEmpresa.CampoCarpeta"),
                AllowMultiple = false
            });
            if (carpetas.Count == 0)
                return;
            var ruta = carpetas[0].TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(ruta))
                carpetaTextBox.Text = ruta;
        };

        // The button label follows the mode: Guardar when modifying, Crear when creating, Conectar
        // when connecting.
        var aceptarButton = new Button { Content = empresaAModificar != null
            ? LanguageService.T("Seguridad.ModificarEmpresa.Boton", "Guardar")
            : crear
                ? LanguageService.T("Seguridad.NuevaEmpresa.BotonCrear", "Crear")
                : LanguageService.T("Seguridad.ConectarEmpresa.Boton", "Conectar"),
            Width = 100, Height = 32 };
        // Adds the "principal" style class to the accept button.
        aceptarButton.Classes.Add("principal");
        var cancelarButton = new Button { Content = LanguageService.T("Common.Cancel"), Width = 100, Height = 32 };
        // Checks run in order: code, name, folder, database name (Postgres only), Postgres
        // configuration (Postgres only). The first failure shows its message and keeps the dialog
        // open. For example, with name and folder both blank only the name error appears.
        aceptarButton.Click += (_, __) =>
        {
            var esPostgres = motorPostgresRadio.IsChecked == true;

            if (string.IsNullOrWhiteSpace(codigoTextBox.Text))
            {
                errorTextBlock.Text = LanguageService.T("Seguridad.NuevaEmpresa.ErrorCodigoVacio");
                return;
            }
            if (string.IsNullOrWhiteSpace(nombreTextBox.Text))
            {
                errorTextBlock.Text = LanguageService.T("Seguridad.NuevaEmpresa.ErrorNombreVacio");
                return;
            }
            if (string.IsNullOrWhiteSpace(carpetaTextBox.Text))
            {
                errorTextBlock.Text = LanguageService.T("Seguridad.NuevaEmpresa.ErrorCarpetaVacia");
                return;
            }
            if (esPostgres && string.IsNullOrWhiteSpace(baseDatosTextBox.Text))
            {
                errorTextBlock.Text = LanguageService.T("Seguridad.NuevaEmpresa.ErrorBaseDatosVacia");
                return;
            }
            if (esPostgres && AppConfig.Postgres == null)
            {
                errorTextBlock.Text = LanguageService.T("Seguridad.NuevaEmpresa.ErrorPostgresNoConfigurado");
                return;
            }

            // Values are trimmed. The null-forgiving operators rely on the blank checks above.
            // Access gets an empty database name. Demostracion is false whenever the box was
            // hidden, because it starts unchecked.
            resultado = (
                codigoTextBox.Text!.Trim(),
                nombreTextBox.Text!.Trim(),
                carpetaTextBox.Text!.Trim(),
                esPostgres ? baseDatosTextBox.Text!.Trim() : "",
                esPostgres ? MotorBaseDatos.Postgres : MotorBaseDatos.Access,
                demostracionCheck.IsChecked == true);
            // Closing ends the awaited ShowDialog, which then returns resultado.
            dialogo.Close();
        };

        // Cancel, like closing the window, leaves resultado null.
        cancelarButton.Click += (_, __) => dialogo.Close();

        var carpetaActions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        carpetaActions.Children.Add(carpetaTextBox);
        carpetaActions.Children.Add(examinarButton);

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.NuevaEmpresa.CampoCodigo") });
        panel.Children.Add(codigoTextBox);
        panel.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.NuevaEmpresa.CampoNombre") });
        panel.Children.Add(nombreTextBox);
        panel.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.NuevaEmpresa.CampoMotor") });
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 16,
            Children = { motorAccessRadio, motorPostgresRadio }
        });
        panel.Children.Add(new TextBlock { Text = LanguageService.T("Seguridad.NuevaEmpresa.CampoCarpeta") });
        panel.Children.Add(carpetaActions);
        panel.Children.Add(baseDatosLabel);
        panel.Children.Add(baseDatosTextBox);
        panel.Children.Add(new TextBlock
        {
            Text = empresaAModificar != null
                ? LanguageService.T("Seguridad.ModificarEmpresa.Aviso",
                    "Solo cambia los datos del catálogo de empresas. No toca la base de datos de la empresa.")
                : crear
                    ? LanguageService.T("Seguridad.NuevaEmpresa.Aviso",
                        "Crea la base de datos de la empresa con toda la estructura del programa y los datos de partida "
                        + "ya puestos: países, provincias, el euro, formas y tipos de pago, IVAs con sus subcuentas, el plan de cuentas básico "
                        + "y la sección 0 con sus numeradores e impresos. Si en esa carpeta (o con ese nombre) ya hay una base de datos, "
                        + "no se toca y se avisa: para usarla, cierra esto y pulsa «Conectar empresa».")
                    : LanguageService.T("Seguridad.ConectarEmpresa.Aviso",
                        "Da de alta en el catálogo una empresa cuya base de datos YA existe — otro puesto, una copia restaurada, "
                        + "un servidor PostgreSQL. No crea nada: si ahí no hay base de datos, se avisa."),
            FontSize = 11,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(demostracionCheck);
        panel.Children.Add(errorTextBlock);
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { cancelarButton, aceptarButton }
        });

        // The header bar reuses the dialog title and is docked at the top; the form panel fills
        // the rest.
        var barraTituloNueva = new Border { Classes = { "cabeceraVentana" }, Child = new TextBlock { Text = dialogo.Title ?? "" } };
        DockPanel.SetDock(barraTituloNueva, Avalonia.Controls.Dock.Top);
        var dockPanel = new DockPanel { LastChildFill = true };
        dockPanel.Children.Add(barraTituloNueva);
        dockPanel.Children.Add(panel);
        // This background replaces the White set when the dialog was created.
        dialogo.Background = new SolidColorBrush(Color.Parse("#F4F6F8"));
        dialogo.Content = dockPanel;

        // Waits until the dialog closes, by accept, cancel or the window frame.
        await dialogo.ShowDialog(this);
        return resultado;
    }

    /// <summary>
    /// Repair and compact run the same routine.
    /// </summary>
    private async void RepararButton_Click(object? sender, RoutedEventArgs e)
    {
        await CompactarRepararAsync();
    }

    /// <summary>
    /// Runs without confirmation. It disables four actions; demo data and modify stay enabled.
    /// </summary>
    private async void RellenarDatosButton_Click(object? sender, RoutedEventArgs e)
    {
        RellenarDatosButton.IsEnabled = false;
        RepararButton.IsEnabled = false;
        CompactarButton.IsEnabled = false;
        DesconectarButton.IsEnabled = false;
        EstadoTextBlock.Foreground = Brushes.DarkGreen;
        EstadoTextBlock.Text = LanguageService.T("Seguridad.AdminBD.Procesando");
        try
        {
            // Passes Avisar so the service can report progress. The returned text is shown under
            // the finished heading.
            var resultado = await Task.Run(() =>
                _servicio.RellenarDatosIniciales(_empresa, Avisar));
            EstadoTextBlock.Foreground = Brushes.DarkGreen;
            EstadoTextBlock.Text = Terminado(resultado);
        }
        catch (Exception ex)
        {
            EstadoTextBlock.Foreground = Brushes.DarkRed;
            EstadoTextBlock.Text = DbEngineHelper.ExtraerDetalleError(ex);
        }
        finally
        {
            RellenarDatosButton.IsEnabled = true;
            RepararButton.IsEnabled = true;
            CompactarButton.IsEnabled = true;
            DesconectarButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for confirmation with the company name before loading anything.
    /// </summary>
    private async void DatosDemostracionButton_Click(object? sender, RoutedEventArgs e)
    {
        var confirmar = await DialogService.PreguntarSiNoAsync(
            this,
            LanguageService.T("Seguridad.AdminBD.DatosDemostracion"),
            string.Format(LanguageService.T("Seguridad.AdminBD.DatosDemostracionConfirmar"), _empresa.NombreEmpresa),
            LanguageService.T("Seguridad.AdminBD.Continuar"),
            LanguageService.T("Common.Cancel"));
        if (!confirmar)
            return;

        DatosDemostracionButton.IsEnabled = false;
        RellenarDatosButton.IsEnabled = false;
        RepararButton.IsEnabled = false;
        CompactarButton.IsEnabled = false;
        DesconectarButton.IsEnabled = false;
        EstadoTextBlock.Foreground = Brushes.DarkGreen;
        EstadoTextBlock.Text = LanguageService.T("Seguridad.AdminBD.Procesando");
        try
        {
            var resultado = await Task.Run(() =>
                _servicio.MeterDatosDeDemostracion(_empresa, Avisar));
            // An ordinal, case-sensitive search for the literal "YA TIENE DATOS" in the result
            // decides whether it shows as an orange notice without the finished heading.
            var yaTenia = resultado.Contains("YA TIENE DATOS", StringComparison.Ordinal);
            EstadoTextBlock.Foreground = yaTenia ? Brushes.DarkOrange : Brushes.DarkGreen;
            EstadoTextBlock.Text = yaTenia ? resultado : Terminado(resultado);
        }
        catch (Exception ex)
        {
            EstadoTextBlock.Foreground = Brushes.DarkRed;
            EstadoTextBlock.Text = DbEngineHelper.ExtraerDetalleError(ex);
        }
        finally
        {
            DatosDemostracionButton.IsEnabled = true;
            RellenarDatosButton.IsEnabled = true;
            RepararButton.IsEnabled = true;
            CompactarButton.IsEnabled = true;
            DesconectarButton.IsEnabled = true;
        }
    }

    private async void CompactarButton_Click(object? sender, RoutedEventArgs e)
    {
        await CompactarRepararAsync();
    }

    /// <summary>
    /// Confirms, then runs CompactarReparar on a worker thread with no progress callback. The
    /// service text is shown as returned.
    /// </summary>
    private async Task CompactarRepararAsync()
    {
        var confirmar = await DialogService.PreguntarSiNoAsync(
            this,
            LanguageService.T("Seguridad.AdminBD.ConfirmarTitulo"),
            string.Format(LanguageService.T("Seguridad.AdminBD.ConfirmarMensaje"), _empresa.NombreEmpresa),
            LanguageService.T("Seguridad.AdminBD.Continuar"),
            LanguageService.T("Common.Cancel"));
        if (!confirmar)
            return;

        RepararButton.IsEnabled = false;
        CompactarButton.IsEnabled = false;
        DesconectarButton.IsEnabled = false;
        EstadoTextBlock.Foreground = Brushes.DarkGreen;
        EstadoTextBlock.Text = LanguageService.T("Seguridad.AdminBD.Procesando");
        try
        {
            var resultado = await Task.Run(() => _servicio.CompactarReparar(_empresa));
            EstadoTextBlock.Foreground = Brushes.DarkGreen;
            EstadoTextBlock.Text = resultado;
        }
        catch (Exception ex)
        {
            EstadoTextBlock.Foreground = Brushes.DarkRed;
            EstadoTextBlock.Text = DbEngineHelper.ExtraerDetalleError(ex);
        }
        finally
        {
            RepararButton.IsEnabled = true;
            CompactarButton.IsEnabled = true;
            DesconectarButton.IsEnabled = true;
        }
    }

    private void CopiasSeguridadButton_Click(object? sender, RoutedEventArgs e)
    {
        // Opens a new, non-modal backup window with no owner on every click.
        new CopiasSeguridadWindow().Show();
    }
}
