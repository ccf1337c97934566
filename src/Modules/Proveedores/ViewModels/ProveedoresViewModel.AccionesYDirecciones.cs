/*
 * Supplier-side actions on the documents selected in the supplier grid and on the supplier's
 * addresses. The document actions build a header from the selected row with
 * CrearCabeceraDesdeProveedor and pass it to _documentoRepository with a supplier document config.
 * They then reload the supplier's document list through CargarDocumentosProveedor so the grid
 * shows the result. Messages for the user are returned as strings rather than shown here. The
 * address methods copy a chosen address into the edited supplier, and
 * AsegurarDireccion1DesdeDatosComerciales creates address "1" from the commercial fields when the
 * supplier has no address stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Modules.Clientes.Models;
using SolvaDor.Modules.Clientes.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Modules.Proveedores.Models;
using SolvaDor.Modules.Proveedores.Repositories;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Proveedores.ViewModels;

public partial class ProveedoresViewModel : RegistroViewModelBase<Proveedor>
{
    /// <summary>
    /// Merges every selected delivery note into a single invoice, then generates the receipts for
    /// that invoice and returns the success text combined with any incidence reported by receipt
    /// generation.
    /// </summary>
    public async Task<string> FacturarAlbaranesSeleccionadosAsync()
    {
        // With nothing selected the method returns at once and never calls the repository.
        if (DocumentosProveedorSeleccionados.Count == 0)
        {
            return "No hay ningún albarán marcado.";
        }

        try
        {
            var albaranes = DocumentosProveedorSeleccionados.Select(CrearCabeceraDesdeProveedor).ToList();
            // All headers are sent in one call, and the returned invoice number is reused below
            // for the receipts and for the message.
            var numeroFactura = _documentoRepository.CrearFacturaClienteDesdeVariosAlbaranes(DocumentoConfig.AlbaranProveedor, albaranes);
            // The list is reloaded before receipts are generated, so it already shows the new
            // invoice even if receipt generation reports an incidence.
            CargarDocumentosProveedor(CodigoProveedor);

            // The section comes from the first selected note only, and a null or blank section
            // becomes "0", while " 2 " is trimmed to "2".
            var seccion = string.IsNullOrWhiteSpace(albaranes[0].Seccion) ? "0" : albaranes[0].Seccion.Trim();
            // The invoice number is formatted with the invariant culture so the string passed for
            // receipts does not depend on the user's regional settings.
            var incidencia = await _generacionRecibosService.GenerarRecibosFacturaProveedorAsync(CodigoProveedor, seccion, numeroFactura.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The wording changes with the count, so one note gives the plain message and three
            // notes add "fusionando 3 albaranes".
            return IncidenciaHelper.Combinar(albaranes.Count == 1
                ? $"Se ha generado la factura: {numeroFactura}"
                : $"Se ha generado la factura: {numeroFactura}, fusionando {albaranes.Count} albaranes.", incidencia);
        }
        catch (NotSupportedException ex)
        {
            // Only NotSupportedException is turned into a message, and any other exception,
            // including one from receipt generation, reaches the caller.
            return ex.Message;
        }
    }

    /// <summary>Facturas (albaranes) seleccionadas que aún no están pagadas, para elegir cuál contabilizar el pago.</summary>
    public List<(string Seccion, string Numero)> FacturasParaContabilizarPago() =>
        DocumentosProveedorSeleccionados
            .Where(d => !d.Pagado)
            .Select(d => (Seccion: d.Seccion ?? "", Numero: d.Numero))
            .ToList();

    /// <summary>
    /// Exactly one selected row is required, and zero or several rows return a message without
    /// touching the repository.
    /// </summary>
    public string DeshacerFacturaSeleccionada()
    {
        if (DocumentosProveedorSeleccionados.Count != 1)
        {
            return "Selecciona una sola factura para deshacerla.";
        }

        try
        {
            var factura = CrearCabeceraDesdeProveedor(DocumentosProveedorSeleccionados[0]);
            // The repository supplies the message that is returned, and the list is reloaded
            // afterwards.
            var mensaje = _documentoRepository.DeshacerFacturaClienteDesdeFactura(DocumentoConfig.AlbaranProveedor, factura);
            CargarDocumentosProveedor(CodigoProveedor);
            return mensaje;
        }
        catch (NotSupportedException ex)
        {
            return ex.Message;
        }
    }

    public string RetrocederPedidoAPresupuesto()
    {
        if (DocumentosProveedorSeleccionados.Count != 1)
        {
            return "Selecciona un solo pedido para retrocederlo a presupuesto.";
        }

        var pedido = CrearCabeceraDesdeProveedor(DocumentosProveedorSeleccionados[0]);
        var lineas = _documentoRepository.ObtenerLineas(DocumentoConfig.PedidoProveedor, pedido);
        // Any line whose parsed served quantity is above zero blocks the step back, and the
        // message then tells a fully served order from a partial one. For example, lines with
        // quantity 5 served 5 and quantity 3 served 0 give the partial message.
        if (lineas.Any(l => Documentos.ViewModels.AceptarPedidoViewModel.ParseDecimal(l.CantidadServida) > 0))
        {
            if (lineas.All(l => Documentos.ViewModels.AceptarPedidoViewModel.ParseDecimal(l.CantidadServida) >= Documentos.ViewModels.AceptarPedidoViewModel.ParseDecimal(l.Cantidad)))
                return "No se puede retroceder: este pedido ya está totalmente servido. Deshaz primero el albarán correspondiente (Retroceder a Pedido).";
            return "No se puede retroceder: este pedido está parcialmente servido. Deshaz primero el/los albarán(es) correspondiente(s) (Retroceder a Pedido).";
        }
        // The last argument is true here and false when a delivery note is stepped back below, so
        // the two paths call the same deletion differently.
        var mensaje = _documentoRepository.EliminarDocumento(DocumentoConfig.PedidoProveedor, pedido, lineas, true);
        CargarDocumentosProveedor(CodigoProveedor);
        return mensaje;
    }

    public string RetrocederAlbaranAPedido()
    {
        if (DocumentosProveedorSeleccionados.Count != 1)
        {
            return "Selecciona un solo albarán para retrocederlo a pedido.";
        }

        var albaran = CrearCabeceraDesdeProveedor(DocumentosProveedorSeleccionados[0]);
        var lineas = _documentoRepository.ObtenerLineas(DocumentoConfig.AlbaranProveedor, albaran);
        // Unlike the order path, no served-quantity check runs before the delivery note is
        // deleted.
        var mensaje = _documentoRepository.EliminarDocumento(DocumentoConfig.AlbaranProveedor, albaran, lineas, false);
        CargarDocumentosProveedor(CodigoProveedor);
        return mensaje;
    }

    public void AsignarDireccionComercial(DireccionCliente direccion)
    {
        CodDireccion = direccion.CodDireccion;
        Destinatario = direccion.Destinatario;
        Direccion = direccion.Direccion;
        CodPostal = direccion.CodPostal;
        Poblacion = direccion.Poblacion;
        CodProvincia = direccion.CodProvincia;
        Provincia = direccion.Provincia;
        // A blank country code defaults to "ES", and Pais reads "España" only for "ES", otherwise
        // it repeats the code, so "FR" gives Pais "FR".
        CodPais = string.IsNullOrWhiteSpace(direccion.CodPais) ? "ES" : direccion.CodPais;
        Pais = CodPais == "ES" ? "España" : CodPais;
        // The phone is overwritten only when the address carries one, so an existing supplier
        // phone is kept otherwise.
        if (!string.IsNullOrWhiteSpace(direccion.Telefono))
        {
            Telefono = direccion.Telefono;
        }
    }

    public void AsignarDireccionEnvio(DireccionCliente direccion)
    {
        // For the shipping address only the code is stored, and the other fields keep the
        // commercial address.
        CodDireccionEnvio = direccion.CodDireccion;
    }

    public void AsegurarDireccion1DesdeDatosComerciales()
    {
        try
        {
            var codProveedor = CodigoProveedor?.Trim() ?? string.Empty;
            // Nothing is created without a supplier code or a street address.
            if (string.IsNullOrWhiteSpace(codProveedor)) return;
            if (string.IsNullOrWhiteSpace(Direccion)) return;

            // Supplier addresses go through the client address repository, with the supplier code
            // placed in CodCliente.
            var repository = new AccessDireccionClienteRepository();
            var direcciones = repository.ObtenerPorCliente(codProveedor);
            // Address "1" is created only when the supplier has no address at all, so running this
            // again adds no duplicates.
            if (direcciones.Count > 0) return;

            var codProvincia = CodProvincia;
            // A missing province is looked up from the postal code, and a null lookup leaves it
            // empty.
            if (string.IsNullOrWhiteSpace(codProvincia) && !string.IsNullOrWhiteSpace(CodPostal))
            {
                codProvincia = _lookupRepository.ObtenerDescripcionPorCodigo("CodigosPostales", "CodPostal", CodPostal, "CodProvincia") ?? string.Empty;
            }

            // When the recipient is blank, the supplier name is used as the recipient.
            var nueva = new DireccionCliente
            {
                CodCliente = codProveedor,
                CodDireccion = "1",
                Destinatario = string.IsNullOrWhiteSpace(Destinatario) ? NombreProveedor : Destinatario!,
                Direccion = Direccion!,
                CodPais = CodPais,
                CodPostal = CodPostal,
                Poblacion = Poblacion,
                CodProvincia = codProvincia,
                Provincia = Provincia,
                Telefono = Telefono
            };

            // Field lengths are adjusted by the repository before insertion so the automatic
            // insert is not rejected for over-long values.
            var saneada = repository.SanearLongitudesParaAltaAutomatica(nueva);
            try
            {
                repository.InsertarDireccion(saneada);
            }
            catch (Exception)
            {
                // The rethrow lets the outer catch absorb the error, so no foreign key is changed
                // when the insert fails.
                throw;
            }

            var actualizoForaneas = false;
            // Only empty address keys are pointed at the new address "1", and keys that are
            // already set stay untouched.
            if (string.IsNullOrWhiteSpace(CodDireccion))
            {
                CodDireccion = "1";
                actualizoForaneas = true;
            }

            if (string.IsNullOrWhiteSpace(CodDireccionEnvio))
            {
                CodDireccionEnvio = "1";
                actualizoForaneas = true;
            }

            // The supplier record is saved again only when a key changed and an original supplier
            // code exists. Otherwise the new keys live only in the view model until the supplier
            // is saved.
            if (actualizoForaneas && !string.IsNullOrWhiteSpace(_codProveedorOriginal))
            {
                _proveedorRepository.ActualizarProveedorBasico(
                    _codProveedorOriginal,
                    NombreProveedor,
                    NombreFiscal,
                    Nif,
                    Telefono,
                    Fax,
                    Email,
                    EmailEnvio,
                    Web,
                    PersonaContacto,
                    CargoContacto,
                    Observaciones,
                    CodDireccion,
                    CodDireccionEnvio,
                    CodGrupo,
                    TipoTarifa,
                    DescuentoEnLinea,
                    DescuentoComercial,
                    DescuentoLineaArticulos,
                    DescuentoPP,
                    CodFormaPago,
                    CodTipoPago,
                    Dia1Pago,
                    Dia2Pago,
                    CodMoneda,
                    Riesgo,
                    CodRepresentante,
                    CodAgenciaTransporte,
                    CodIva,
                    Contrapartida,
                    CuentaPago,
                    CodCuentaBancaria,
                    ModoIva,
                    ReEquivalencia,
                    SujetoPasivo,
                    Comunitario,
                    ExtraComunitario,
                    CriterioCaja,
                    TipoNif,
                    FechaBaja,
                    DadoDeBaja,
                    CodCondEntrega,
                    CodNaturalezaTrans,
                    CodModoTransporte,
                    CodPuerto,
                    SeccionDefecto,
                    AlmacenDefecto,
                    UsaIrpf,
                    PorcentajeIrpf,
                    TerritorioSinIva,
                    CentroCosteDefecto);
            }
        }
        catch (Exception)
        {
            // Este saneado automático no debe romper la ficha.
        }
    }
}
