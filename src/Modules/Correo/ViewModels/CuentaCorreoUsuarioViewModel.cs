/*
 * Loads and saves the signed-in user's SMTP sending account through a repository, exposing its
 * fields as bindable observable properties. The constructor takes the user id from the session and
 * loads once; the save command builds a new record from the fields; the check command only
 * validates input. A stored password is never shown: the field gets a placeholder and a flag
 * records whether it was edited, so saving without edits keeps the stored password.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Modules.Correo.Repositories;
using SolvaDor.Modules.Correo.Services;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Correo.ViewModels;

/// <summary>
/// Configuración del correo que usa el usuario activo para sus envíos, con su
/// contraseña.
/// </summary>
public partial class CuentaCorreoUsuarioViewModel : ObservableObject
{
    private readonly AccessUsuariosCorreoRepository _repository = new();
    /// <summary>
    /// Zero means no session user, which skips loading and blocks saving.
    /// </summary>
    private readonly int _codUsuario;

    [ObservableProperty] private string smtpServer = "";
    [ObservableProperty] private string puertoSmtp = "587";
    [ObservableProperty] private bool ssl;
    [ObservableProperty] private string deNombre = "";
    [ObservableProperty] private string deEmail = "";
    [ObservableProperty] private string usuario = "";
    [ObservableProperty] private string contrasena = "";

    [ObservableProperty] private string ccEmail = "";
    [ObservableProperty] private string bccEmail = "";
    [ObservableProperty] private string firma = "";
    [ObservableProperty] private bool acuseDeRecibo;

    [ObservableProperty] private string mensaje = "";

    /// <summary>
    /// True while the password box still shows the placeholder for a stored password.
    /// </summary>
    private bool _contrasenaSinModificar;

    public CuentaCorreoUsuarioViewModel()
    {
        _codUsuario = AppSession.CurrentUser?.IdUsuario ?? 0;
        Cargar();
    }

    private void Cargar()
    {
        try
        {
            // With no session user or no saved record, the fields keep their defaults, such as
            // port 587.
            var s = _codUsuario == 0 ? null : _repository.ObtenerPorUsuario(_codUsuario);
            if (s is null) return;

            SmtpServer = s.SmtpServer ?? "";
            PuertoSmtp = (s.PuertoSmtp ?? ResolverCuentaCorreoService.PuertoPorDefecto).ToString();
            Ssl = s.Ssl;
            DeNombre = s.DeNombre ?? "";
            DeEmail = s.DeEmail ?? "";
            Usuario = s.Usuario ?? "";
            CcEmail = s.CcEmail ?? "";
            BccEmail = s.BccEmail ?? "";
            Firma = s.Firma ?? "";
            AcuseDeRecibo = s.AcuseDeRecibo;

            if (!string.IsNullOrEmpty(s.ContrasenaAlmacenada))
            {
                // Setting the property fires OnContrasenaChanged, which clears the flag, so the
                // flag must be set after this line.
                Contrasena = "••••••••";
                _contrasenaSinModificar = true;
            }
        }
        catch (Exception ex)
        {
            Mensaje = "No se pudo cargar tu configuración: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Guardar()
    {
        if (_codUsuario == 0)
        {
            Mensaje = "No hay ningún usuario con sesión iniciada.";
            return;
        }
        try
        {
            // A port that does not parse, such as "abc", falls back to the default port. The
            // signature is kept untrimmed, unlike the other text fields.
            var s = new CuentaCorreoUsuario
            {
                CodUsuario = _codUsuario,
                SmtpServer = SmtpServer.Trim(),
                PuertoSmtp = int.TryParse(PuertoSmtp, out var p) ? p : ResolverCuentaCorreoService.PuertoPorDefecto,
                Ssl = Ssl,
                DeNombre = DeNombre.Trim(),
                DeEmail = DeEmail.Trim(),
                Usuario = Usuario.Trim(),
                ContrasenaAlmacenada = _contrasenaSinModificar ? null : Contrasena,
                CcEmail = CcEmail.Trim(),
                BccEmail = BccEmail.Trim(),
                Firma = Firma,
                AcuseDeRecibo = AcuseDeRecibo
            };

            // Si dejó la contraseña tal cual (señal de que no la cambió),
            // conservar la ya guardada en vez de borrarla.
            if (_contrasenaSinModificar)
            {
                // The record is re-read to copy its stored password, because the placeholder text
                // must not be saved as the password.
                var actual = _repository.ObtenerPorUsuario(_codUsuario);
                s.ContrasenaAlmacenada = actual?.ContrasenaAlmacenada;
            }

            _repository.Guardar(s);
            // After a save, the flag is true whenever a password is stored, so a later save
            // without editing the field reloads the password from the repository.
            _contrasenaSinModificar = !string.IsNullOrEmpty(s.ContrasenaAlmacenada);
            Mensaje = "Datos guardados. Ya puedes enviar correos con esta cuenta.";
        }
        catch (Exception ex)
        {
            Mensaje = "No se pudo guardar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Probar()
    {
        // No connection is attempted; only the server and sender address are checked for non-blank
        // text.
        if (string.IsNullOrWhiteSpace(SmtpServer) || string.IsNullOrWhiteSpace(DeEmail))
        {
            Mensaje = "Rellena al menos el servidor SMTP y tu dirección de correo antes de guardar.";
            return;
        }
        Mensaje = "Datos con buena pinta. Guarda y prueba a enviar un correo real desde \"Enviar por Mail\".";
    }

    partial void OnContrasenaChanged(string value)
    {
        // Any edit, including clearing the box, makes the typed text the password that is saved.
        _contrasenaSinModificar = false;
    }
}
