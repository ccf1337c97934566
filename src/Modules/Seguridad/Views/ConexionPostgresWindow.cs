/*
 * Builds a dialog that asks for a PostgreSQL host, port, user and password, pre-filled from the
 * given values or from the ConexionPostgresEnFichero defaults. Pressing Conectar first checks the
 * fields with PorQueNoVale. It then tries the connection on a background task against the
 * "postgres" database. Only when that succeeds are the trimmed values copied into the public
 * properties, Confirmado set and the window closed. Closing with Salir or the window frame leaves
 * Confirmado false and the properties at their initial values, so the caller must check it before
 * reading them.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Shared.Config;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Seguridad.Views;

/// <summary>
/// Pide el servidor, el puerto, el usuario y la contraseña de PostgreSQL en el primer arranque
/// (o cuando lo guardado no conecta). Solo se da por confirmada cuando la conexión funciona; quien
/// la abre guarda los datos en BBDD.txt.
/// </summary>
public sealed class ConexionPostgresWindow : Window
{
    /// <summary>
    /// These are set only after a successful test; until then they keep these initial values.
    /// </summary>
    public string Servidor { get; private set; } = "";
    public int Puerto { get; private set; } = ConexionPostgresEnFichero.PuertoPorDefecto;
    public string Usuario { get; private set; } = "";
    public string Contrasena { get; private set; } = "";

    /// <summary>True solo si se ha pulsado "Conectar" y la conexión ha funcionado.</summary>
    public bool Confirmado { get; private set; }

    /// <summary>
    /// host, puerto and usuario pre-fill the fields. porQue, when not blank, replaces the default
    /// explanation, for example to say why the stored connection failed.
    /// </summary>
    public ConexionPostgresWindow(string? host, int? puerto, string? usuario, string? porQue)
    {
        Title = LanguageService.T("Postgres.Conexion.Titulo", "Conectar con PostgreSQL");
        Width = 520;
        Height = 420;
        MinWidth = 420;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var explicacion = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(porQue)
                ? LanguageService.T("Postgres.Conexion.Texto", "Indica dónde está el servidor PostgreSQL con los datos del programa.")
                : porQue,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };
        var txtServidor = new TextBox { Text = string.IsNullOrWhiteSpace(host) ? ConexionPostgresEnFichero.ServidorPorDefecto : host };
        // A null, zero or negative port shows the default, so a puerto of 0 displays
        // PuertoPorDefecto.
        var txtPuerto = new TextBox { Text = (puerto is > 0 ? puerto.Value : ConexionPostgresEnFichero.PuertoPorDefecto).ToString() };
        var txtUsuario = new TextBox { Text = string.IsNullOrWhiteSpace(usuario) ? ConexionPostgresEnFichero.UsuarioPorDefecto : usuario };
        // The password is never pre-filled and starts empty each time the window opens.
        var txtContrasena = new TextBox { PasswordChar = '•' };
        var resultado = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        var conectar = new Button { Content = LanguageService.T("Postgres.Conexion.Conectar", "Conectar"), Background = new SolidColorBrush(Color.Parse("#1D4ED8")), Foreground = Brushes.White, Height = 34 };
        var salir = new Button { Content = LanguageService.T("Postgres.Conexion.Salir", "Salir"), Height = 34 };
        salir.Click += (_, _) => Close();

        conectar.Click += async (_, _) =>
        {
            // Null texts become "" so validation never sees null. An empty message means the
            // fields are acceptable.
            string error = ConexionPostgresEnFichero.PorQueNoVale(txtServidor.Text ?? "", txtPuerto.Text ?? "", txtUsuario.Text ?? "");
            if (error.Length > 0)
            {
                resultado.Foreground = new SolidColorBrush(Color.Parse("#B91C1C"));
                resultado.Text = error;
                return;
            }
            string srv = (txtServidor.Text ?? "").Trim();
            // ElPuerto only parses text that PorQueNoVale has already accepted.
            int prt = ConexionPostgresEnFichero.ElPuerto(txtPuerto.Text ?? "");
            string usr = (txtUsuario.Text ?? "").Trim();
            // Unlike server and user, the password is not trimmed, so leading or trailing spaces
            // are kept.
            string pwd = txtContrasena.Text ?? "";

            // Disabling the button stops a second click from starting another test. It is
            // re-enabled on both outcomes.
            conectar.IsEnabled = false;
            resultado.Foreground = Brushes.DimGray;
            resultado.Text = LanguageService.T("Postgres.Conexion.Probando", "Probando la conexión…");
            // Se prueba contra la base "postgres", que tiene todo servidor: el catálogo puede no existir aún.
            string? fallo = await System.Threading.Tasks.Task.Run(() => DbEngineHelper.ProbarConexionPostgres(srv, prt, usr, pwd, "postgres"));
            conectar.IsEnabled = true;
            // A null or empty result from ProbarConexionPostgres means success; any other text is
            // the reason shown to the user.
            if (!string.IsNullOrEmpty(fallo))
            {
                resultado.Foreground = new SolidColorBrush(Color.Parse("#B91C1C"));
                resultado.Text = LanguageService.T("Postgres.Conexion.NoConecta", "No se ha podido conectar:") + " " + fallo;
                return;
            }
            // This is the only place the properties change, so the caller sees either the tested
            // values or the initial ones.
            Servidor = srv;
            Puerto = prt;
            Usuario = usr;
            Contrasena = pwd;
            Confirmado = true;
            Close();
        };

        // Labels take an auto-sized first column and the fields fill the rest, with one row per
        // field.
        var rejilla = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"), ColumnSpacing = 10, RowSpacing = 8 };
        // Puts the label in column 0 and the control in column 1 of the given row.
        void Fila(int fila, string etiqueta, Control control)
        {
            var e = new TextBlock { Text = etiqueta, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(e, fila);
            Grid.SetRow(control, fila);
            Grid.SetColumn(control, 1);
            rejilla.Children.Add(e);
            rejilla.Children.Add(control);
        }
        Fila(0, LanguageService.T("Postgres.Conexion.Servidor", "Servidor"), txtServidor);
        Fila(1, LanguageService.T("Postgres.Conexion.Puerto", "Puerto"), txtPuerto);
        Fila(2, LanguageService.T("Postgres.Conexion.Usuario", "Usuario"), txtUsuario);
        Fila(3, LanguageService.T("Postgres.Conexion.Contrasena", "Contraseña"), txtContrasena);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        botones.Children.Add(salir);
        botones.Children.Add(conectar);
        var cuerpo = new StackPanel();
        cuerpo.Children.Add(explicacion);
        cuerpo.Children.Add(rejilla);
        cuerpo.Children.Add(resultado);
        cuerpo.Children.Add(botones);
        // The ScrollViewer keeps the whole form reachable when the window is shrunk towards its
        // minimum size.
        Content = new ScrollViewer { Content = new Border { Padding = new Avalonia.Thickness(20), Child = cuerpo } };
    }
}
