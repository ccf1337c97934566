/*
 * Declares document persistence in which nearly every call takes a DocumentoConfig, so the same
 * methods serve each document type. It also declares lookups that fill a line from article and VAT
 * data, and the steps that turn a delivery note into a customer invoice or create a corrective
 * invoice.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using SolvaDor.Modules.Documentos.Models;
using Npgsql;

namespace SolvaDor.Modules.Documentos.Repositories;

public interface IDocumentoRepository
{
    List<DocumentoCabecera> ObtenerCabeceras(DocumentoConfig config);
    List<DocumentoCabecera> ObtenerCabecerasDeCliente(DocumentoConfig config, string codCliente);
    List<DocumentoLinea> ObtenerLineas(DocumentoConfig config, DocumentoCabecera cabecera);
    List<DireccionDocumento> ObtenerDireccionesCliente(string codCliente);
    List<ContactoDocumento> ObtenerContactosCliente(string codCliente);
    AgenciaDocumento? ObtenerAgencia(string codAgencia);
    DocumentoArticuloLineaInfo? ObtenerArticuloParaLinea(string codArticulo, string codCliente, string tipoTarifa);
    DocumentoIvaLineaInfo? ObtenerIvaParaLinea(string codIva);
    /// <summary>
    /// registrarVitacora defaults to true. esAltaParaVitacora is a nullable bool, so a null leaves
    /// it unstated whether the save counts as a new record.
    /// </summary>
    void GuardarCabecera(DocumentoConfig config, DocumentoCabecera cabecera, bool registrarVitacora = true, bool? esAltaParaVitacora = null);
    void GuardarLineas(DocumentoConfig config, DocumentoCabecera cabecera, IReadOnlyList<DocumentoLinea> lineas);
    int ObtenerSiguienteNumeroFacturaParaAlbaran(DocumentoConfig config, string seccion);
    int CrearFacturaClienteDesdeAlbaran(DocumentoConfig config, DocumentoCabecera albaran, IReadOnlyList<DocumentoLinea> lineas);
    /// <summary>
    /// This overload takes the invoice number, date and section from the caller;
    /// numeroLoPoneElPrograma defaults to false.
    /// </summary>
    int CrearFacturaClienteDesdeAlbaran(DocumentoConfig config, DocumentoCabecera albaran, IReadOnlyList<DocumentoLinea> lineas, int numeroFactura, DateTime fechaFactura, string seccionFactura, bool numeroLoPoneElPrograma = false);
    /// <summary>
    /// numeroRectificativa defaults to 0 when the caller does not pass a number.
    /// </summary>
    int CrearFacturaRectificativaCliente(string codCliente, string numFacturaOriginal, string seccion, DateTime fechaRectificativa, int numeroRectificativa = 0);
}

/// <summary>
/// Members carry explicit values 1 to 3, so their numbers stay the same even if the members are
/// reordered.
/// </summary>
public enum VitacoraAccion
{
    Alta = 1,
    Modificacion = 2,
    Baja = 3
}
