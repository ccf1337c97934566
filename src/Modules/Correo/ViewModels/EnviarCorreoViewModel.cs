/*
 * Drives a form that composes and sends one email. The constructor resolves the sending account,
 * loads the templates and then applies an optional context that can prefill the subject, an
 * attachment and the recipients of one client. Commands add and remove recipients and attachments,
 * skipping blank values and duplicates that differ only in letter case. EnviarAsync copies the
 * current state into a MensajeCorreo and passes it, with the resolved account, to EmailService.
 * Mensaje is the one status line that every step writes to, including progress during a send, and
 * Enviando disables the send command while a send runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Modules.Correo.Repositories;
using SolvaDor.Modules.Correo.Services;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Correo.ViewModels;

public partial class EnviarCorreoViewModel : ObservableObject
{
    public ObservableCollection<DestinatarioCorreo> Destinatarios { get; } = new();
    public ObservableCollection<AdjuntoCorreo> Adjuntos { get; } = new();
    public ObservableCollection<ContactoCorreoDisponible> ContactosDisponibles { get; } = new();
    public ObservableCollection<PlantillaCorreoDisponible> PlantillasDisponibles { get; } = new();

    [ObservableProperty] private string nuevoDestinatarioEmail = "";
    [ObservableProperty] private string nuevoDestinatarioNombre = "";
    [ObservableProperty] private DestinatarioCorreo? destinatarioSeleccionado;
    [ObservableProperty] private AdjuntoCorreo? adjuntoSeleccionado;
    [ObservableProperty] private ContactoCorreoDisponible? contactoSeleccionado;
    [ObservableProperty] private PlantillaCorreoDisponible? plantillaSeleccionada;

    [ObservableProperty] private string asunto = "";
    [ObservableProperty] private string cuerpo = "";
    [ObservableProperty] private bool esHtml = true;
    [ObservableProperty] private bool solicitarAcuseDeRecibo;

    [ObservableProperty] private string mensaje = "";
    [ObservableProperty] private bool enviando;
    [ObservableProperty] private string cuentaOrigenMostrada = "";

    private readonly AccessUsuariosCorreoRepository _repositorioUsuario = new();
    private readonly AccessConfiguracionCorreoRepository _repositorioEmpresa = new();
    private readonly AccessDestinatariosClienteRepository _repositorioDestinatarios = new();
    private readonly AccessPlantillasCorreoRepository _repositorioPlantillas = new();
    private readonly EmailService _emailService = new();
    /// <summary>
    /// Stays null when account resolution fails, and EnviarAsync refuses to send in that case.
    /// </summary>
    private CuentaCorreoEfectiva? _cuentaResuelta;

    public bool TieneContactos => ContactosDisponibles.Count > 0;
    public bool TienePlantillas => PlantillasDisponibles.Count > 0;

    public EnviarCorreoViewModel() : this(null) { }

    /// <summary>
    /// The account is resolved first so that SolicitarAcuseDeRecibo already holds the account's
    /// default. A message set later by AplicarContexto replaces any account error in Mensaje.
    /// </summary>
    public EnviarCorreoViewModel(EnviarCorreoContexto? contexto)
    {
        ResolverCuenta();
        CargarPlantillas();
        AplicarContexto(contexto);
    }

    private void CargarPlantillas()
    {
        try
        {
            foreach (PlantillaCorreoDisponible p in _repositorioPlantillas.ObtenerPlantillas())
                PlantillasDisponibles.Add(p);

            // Preselecciona la plantilla marcada como por defecto, o la primera si
            // no hay ninguna por defecto — así el usuario ni siquiera se da cuenta
            // de que hay plantillas, a menos que quiera cambiar.
            if (PlantillasDisponibles.Count > 0)
                PlantillaSeleccionada = PlantillasDisponibles.FirstOrDefault(p => p.PorDefecto) ?? PlantillasDisponibles[0];
        }
        catch
        {
            // Si la tabla no existe o falla la lectura, no es bloqueante: el
            // usuario simplemente no verá la ayuda de plantillas, pero el resto
            // del formulario funciona igual.
        }
    }

    /// <summary>
    /// Choosing a template overwrites any body already typed. Clearing the selection leaves the
    /// body as it is.
    /// </summary>
    partial void OnPlantillaSeleccionadaChanged(PlantillaCorreoDisponible? value)
    {
        if (value != null)
            Cuerpo = value.Mensaje;
    }

    /// <summary>
    /// Re-evaluates PuedeEnviar so the send command turns off while Enviando is true and back on
    /// afterwards.
    /// </summary>
    partial void OnEnviandoChanged(bool value) => EnviarCommand.NotifyCanExecuteChanged();

    private void AplicarContexto(EnviarCorreoContexto? contexto)
    {
        if (contexto == null)
            return;

        if (!string.IsNullOrWhiteSpace(contexto.AsuntoInicial))
            Asunto = contexto.AsuntoInicial;

        if (!string.IsNullOrWhiteSpace(contexto.RutaAdjuntoInicial))
            AgregarAdjunto(contexto.RutaAdjuntoInicial);

        // The subject and attachment are applied even when no client code is given. Only the
        // recipient lookup needs the code.
        if (string.IsNullOrWhiteSpace(contexto.CodCliente))
            return;

        string codCliente = contexto.CodCliente.Trim();

        try
        {
            FichaClienteResumen? ficha = _repositorioDestinatarios.ObtenerFichaResumen(codCliente);
            // The address from the client record is added first, so it becomes the first
            // recipient. Contacts are only offered for selection and are not added.
            if (!string.IsNullOrWhiteSpace(ficha?.Email))
                AgregarDestinatarioInterno(ficha.Email, ficha.Nombre ?? "");

            foreach (ContactoCorreoDisponible c in _repositorioDestinatarios.ObtenerContactos(codCliente))
                ContactosDisponibles.Add(c);

            // The hint appears only when the client record gave no address. Its wording depends on
            // whether any contacts were found.
            if (Destinatarios.Count == 0)
            {
                Mensaje = ContactosDisponibles.Count > 0
                    ? "Este cliente no tiene un email principal guardado en su ficha — elige uno de sus contactos de abajo, o añade el destinatario a mano."
                    : "No se ha encontrado ningún email guardado (ni en la ficha del cliente ni en sus contactos) — añade el destinatario a mano.";
            }
        }
        catch (Exception ex)
        {
            // Any recipient or contact added before the failure stays in its list.
            Mensaje = $"No se pudieron cargar los datos de correo del cliente: {ex.Message}";
        }
    }

    private void ResolverCuenta()
    {
        try
        {
            // With no user in the session the id is 0. The personal account lookup is then
            // skipped, and Resolver receives null along with the company settings.
            int idUsuario = AppSession.CurrentUser?.IdUsuario ?? 0;
            CuentaCorreoUsuario? cuentaUsuario = idUsuario == 0 ? null : _repositorioUsuario.ObtenerPorUsuario(idUsuario);
            ConfiguracionCorreoEmpresa cuentaEmpresa = _repositorioEmpresa.Cargar();

            _cuentaResuelta = ResolverCuentaCorreoService.Resolver(cuentaUsuario, cuentaEmpresa);
            // El acuse de recibo de la cuenta del usuario es lo que se propone al enviar.
            SolicitarAcuseDeRecibo = _cuentaResuelta.AcuseDeRecibo;
            // Any origin other than "Usuario" is shown as the company account.
            string origen = _cuentaResuelta.Origen == "Usuario" ? "tu cuenta personal" : "la cuenta de la empresa";
            CuentaOrigenMostrada = $"Enviando como {_cuentaResuelta.DeEmail} ({origen})";
        }
        catch (Exception ex)
        {
            _cuentaResuelta = null;
            CuentaOrigenMostrada = "";
            Mensaje = $"No se pudo resolver la cuenta de envío: {ex.Message}";
        }
    }

    [RelayCommand]
    private void AgregarDestinatario()
    {
        string email = NuevoDestinatarioEmail.Trim();
        if (string.IsNullOrWhiteSpace(email))
            return;

        // Both fields are cleared even when the address was already listed and nothing was added.
        AgregarDestinatarioInterno(email, NuevoDestinatarioNombre.Trim());
        NuevoDestinatarioNombre = "";
        NuevoDestinatarioEmail = "";
    }

    private void AgregarDestinatarioInterno(string email, string? nombre)
    {
        if (string.IsNullOrWhiteSpace(email))
            return;

        if (Destinatarios.Any(d => string.Equals(d.Email, email, StringComparison.OrdinalIgnoreCase)))
            return;

        Destinatarios.Add(new DestinatarioCorreo { Nombre = nombre, Email = email });
    }

    [RelayCommand]
    private void AnadirContacto()
    {
        if (ContactoSeleccionado == null)
            return;

        AgregarDestinatarioInterno(ContactoSeleccionado.Email, ContactoSeleccionado.Nombre);
        // The selection is cleared after the contact is passed on, whether or not it was added as
        // a new recipient.
        ContactoSeleccionado = null;
    }

    [RelayCommand]
    private void EliminarDestinatario()
    {
        if (DestinatarioSeleccionado != null)
            Destinatarios.Remove(DestinatarioSeleccionado);
    }

    public void AgregarAdjunto(string rutaCompleta)
    {
        if (string.IsNullOrWhiteSpace(rutaCompleta))
            return;

        // Attachments are matched by full path ignoring case, so the same file picked twice is
        // listed once.
        if (Adjuntos.Any(a => string.Equals(a.RutaCompleta, rutaCompleta, StringComparison.OrdinalIgnoreCase)))
            return;

        Adjuntos.Add(new AdjuntoCorreo { RutaCompleta = rutaCompleta });
    }

    [RelayCommand]
    private void EliminarAdjunto()
    {
        if (AdjuntoSeleccionado != null)
            Adjuntos.Remove(AdjuntoSeleccionado);
    }

    [RelayCommand(CanExecute = nameof(PuedeEnviar))]
    private async Task EnviarAsync()
    {
        // Both checks run before Enviando is set, so a rejected send leaves the command enabled.
        if (_cuentaResuelta == null)
        {
            Mensaje = "No hay ninguna cuenta de correo configurada para enviar. Ve a Utilidades → Mi cuenta de correo, o revisa la configuración de la empresa.";
            return;
        }

        if (Destinatarios.Count == 0)
        {
            Mensaje = "Añade al menos un destinatario.";
            return;
        }

        // ToList copies the recipient and attachment lists, so editing the collections during the
        // send does not change the message being sent.
        MensajeCorreo mensaje = new()
        {
            Destinatarios = Destinatarios.ToList(),
            Asunto = Asunto,
            Cuerpo = Cuerpo,
            EsHtml = EsHtml,
            Adjuntos = Adjuntos.ToList(),
            SolicitarAcuseDeRecibo = SolicitarAcuseDeRecibo,
        };

        Enviando = true;
        // Progress<T> captures the synchronization context current when it is created. When that
        // is the UI thread, each report updates Mensaje there.
        Progress<string> progreso = new(texto => Mensaje = texto);

        try
        {
            await _emailService.EnviarAsync(_cuentaResuelta, mensaje, progreso);
        }
        catch (Exception ex)
        {
            // A failure replaces the last progress text with the error.
            Mensaje = $"No se pudo enviar: {ex.Message}";
        }
        finally
        {
            // Runs on both success and failure, so the send command always becomes available
            // again.
            Enviando = false;
        }
    }

    private bool PuedeEnviar() => !Enviando;
}
