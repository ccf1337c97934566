/*
 * An Avalonia control that carries no drawing logic and serves as a bindable holder for one
 * customer contact: ten text fields plus a WhatsApp flag, each stored as a styled property. Clone
 * produces a new, separate instance with the same values, while CopyFrom overwrites this
 * instance's values in place. Both methods move exactly these eleven properties and nothing else
 * of the control.
 */
using Avalonia;
using Avalonia.Controls;

namespace SolvaDor.Modules.Clientes.Views;

/// <summary>
/// Item de contacto para el designer de cliente.
/// </summary>
public class ContactoClienteItem : Control
{
    /// <summary>
    /// Every string property is registered with string.Empty as its default, so a field that was
    /// never set reads as an empty string rather than null.
    /// </summary>
    public static readonly StyledProperty<string> CodClienteProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(CodCliente), string.Empty);

    public static readonly StyledProperty<string> NombreClienteProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(NombreCliente), string.Empty);

    public static readonly StyledProperty<string> CodContactoProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(CodContacto), string.Empty);

    public static readonly StyledProperty<string> NombreProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(Nombre), string.Empty);

    public static readonly StyledProperty<string> DepartamentoProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(Departamento), string.Empty);

    public static readonly StyledProperty<string> TelefonoProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(Telefono), string.Empty);

    public static readonly StyledProperty<string> MovilProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(Movil), string.Empty);

    public static readonly StyledProperty<string> EmailProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(Email), string.Empty);

    public static readonly StyledProperty<string> ObservacionesProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(Observaciones), string.Empty);

    public static readonly StyledProperty<string> OtrosProperty =
        AvaloniaProperty.Register<ContactoClienteItem, string>(nameof(Otros), string.Empty);

    /// <summary>
    /// No default is passed here, so the flag starts as false until something sets it.
    /// </summary>
    public static readonly StyledProperty<bool> AccesoWhatsAppProperty =
        AvaloniaProperty.Register<ContactoClienteItem, bool>(nameof(AccesoWhatsApp));

    /// <summary>
    /// Each wrapper forwards to GetValue and SetValue, so code, bindings and styles all read and
    /// write the same per-instance value store, and every set raises Avalonia's property-change
    /// notification.
    /// </summary>
    public string CodCliente { get => GetValue(CodClienteProperty); set => SetValue(CodClienteProperty, value); }
    public string NombreCliente { get => GetValue(NombreClienteProperty); set => SetValue(NombreClienteProperty, value); }
    public string CodContacto { get => GetValue(CodContactoProperty); set => SetValue(CodContactoProperty, value); }
    public string Nombre { get => GetValue(NombreProperty); set => SetValue(NombreProperty, value); }
    public string Departamento { get => GetValue(DepartamentoProperty); set => SetValue(DepartamentoProperty, value); }
    public string Telefono { get => GetValue(TelefonoProperty); set => SetValue(TelefonoProperty, value); }
    public string Movil { get => GetValue(MovilProperty); set => SetValue(MovilProperty, value); }
    public string Email { get => GetValue(EmailProperty); set => SetValue(EmailProperty, value); }
    public string Observaciones { get => GetValue(ObservacionesProperty); set => SetValue(ObservacionesProperty, value); }
    public string Otros { get => GetValue(OtrosProperty); set => SetValue(OtrosProperty, value); }
    public bool AccesoWhatsApp { get => GetValue(AccesoWhatsAppProperty); set => SetValue(AccesoWhatsAppProperty, value); }

    /// <summary>
    /// Clone returns a new control that is attached to no visual tree, with all eleven values
    /// copied. The string values are shared by reference, which is harmless because strings are
    /// immutable.
    /// </summary>
    public ContactoClienteItem Clone() => new()
    {
        CodCliente = CodCliente,
        NombreCliente = NombreCliente,
        CodContacto = CodContacto,
        Nombre = Nombre,
        Departamento = Departamento,
        Telefono = Telefono,
        Movil = Movil,
        Email = Email,
        Observaciones = Observaciones,
        Otros = Otros,
        AccesoWhatsApp = AccesoWhatsApp
    };

    /// <summary>
    /// CopyFrom keeps this object's identity, so anything already bound to it sees the new values.
    /// A null argument throws on the first read.
    /// </summary>
    public void CopyFrom(ContactoClienteItem other)
    {
        // Each assignment notifies on its own and in this order, so an observer reacting to one
        // change can still see the remaining fields holding their old values.
        CodCliente = other.CodCliente;
        NombreCliente = other.NombreCliente;
        CodContacto = other.CodContacto;
        Nombre = other.Nombre;
        Departamento = other.Departamento;
        Telefono = other.Telefono;
        Movil = other.Movil;
        Email = other.Email;
        Observaciones = other.Observaciones;
        Otros = other.Otros;
        AccesoWhatsApp = other.AccesoWhatsApp;
    }
}
