using System;
using System.Linq;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Proceso;
using static SolvaDor.Shared.I18n.LanguageService;

namespace SolvaDor.Modules.Importacion.ViewModels;

public sealed class FilaPreviaViewModel
{
    private readonly TipoTercero _tipo;

    /// <summary>
    /// Fila de la tabla de previsualización; lo que se muestra en cada columna
    /// depende del destino. Una apertura se muestra como un asiento.
    /// </summary>
    public FilaPreviaViewModel(FilaVistaPrevia fila, string codigo = "",
        TipoTercero tipo = TipoTercero.Cliente)
    {
        Fila = fila;
        Codigo = codigo;
        // Opening rows are treated as journal entries everywhere below, so no switch needs its own
        // Apertura case.
        _tipo = tipo == TipoTercero.Apertura ? TipoTercero.Asiento : tipo;
        Avisos = fila.ResumenAvisos(NivelAviso.Aviso);
        Info = fila.ResumenAvisos(NivelAviso.Info);
        var duplicado = fila.Duplicado;
        // The duplicate reason only fills Avisos when there are no warnings, so real warnings
        // always win over it.
        if (duplicado != null && Avisos.Length == 0) Avisos = duplicado.Motivo;
    }

    public FilaVistaPrevia Fila { get; }

    private bool _articulo => _tipo == TipoTercero.Articulo;
    public string Codigo { get; }
    public EstadoFila Estado => Fila.Estado;
    /// <summary>
    /// Any state other than Amarillo or Rojo is shown as green, including ones added to EstadoFila
    /// later.
    /// </summary>
    public string EstadoClase => Estado switch { EstadoFila.Amarillo => "amarillo", EstadoFila.Rojo => "rojo", _ => "verde" };
    public string EstadoTexto => Estado switch
    {
        EstadoFila.Amarillo => T("Importacion.Asistente.Fila.Revisar", "Revisar"),
        EstadoFila.Rojo => T("Importacion.Asistente.Fila.NoEntra", "No entra"),
        _ => T("Importacion.Asistente.Fila.Correcta", "Correcta")
    };
    public int FilaExcel => Fila.FilaExcel;
    private bool EsRecibo => _tipo is TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores;

    /// <summary>
    /// Each display property reuses one customer column for a different destination, so the grid
    /// keeps the same columns for every import type.
    /// </summary>
    public string Nombre => _tipo switch
    {
        TipoTercero.Asiento => Fila.Valor("Concepto"),
        _ => EsRecibo ? Fila.Valor("Tercero") : Fila.Valor("Nombre")
    };
    public string NombreFiscal => _tipo switch
    {
        // Un artículo no tiene ni Nombre ni NombreFiscal: junta la familia y su subfamilia.
        TipoTercero.Articulo => Juntar((T("Importacion.Asistente.Fila.Familia", "Familia"), "Familia"), (T("Importacion.Asistente.Fila.Subfamilia", "Subfamilia"), "SubFamilia")),
        // El asiento no tiene NombreFiscal: lleva la fecha.
        TipoTercero.Asiento => Fila.Valor("Fecha") is { Length: > 0 } fecha
            ? ConstructorAsientos.Mostrar(fecha) : string.Empty,
        // Una subcuenta no tiene NombreFiscal.
        TipoTercero.Subcuenta => string.Empty,
        _ => EsRecibo ? Juntar((T("Importacion.Asistente.Fila.Factura", "Factura"), "NumFactura"), (T("Importacion.Asistente.Fila.Recibo", "recibo"), "NumRecibo")) : Fila.Valor("NombreFiscal")
    };
    public string Nif => Fila.Valor("Nif");
    public string Direccion => _tipo switch
    {
        // Un artículo no tiene Direccion: PVP y coste.
        TipoTercero.Articulo => Juntar((T("Importacion.Asistente.Fila.Pvp", "PVP"), "Pvp1"), (T("Importacion.Asistente.Fila.Coste", "Coste"), "PrecioCoste")),
        // El asiento no tiene Direccion: la cuenta.
        TipoTercero.Asiento => Fila.Valor("Cuenta"),
        // Una subcuenta no tiene Direccion: el centro de coste.
        TipoTercero.Subcuenta => Fila.Valor("CentroCoste") is { Length: > 0 } centro ? string.Format(T("Importacion.Asistente.Fila.CentroCoste", "Centro de coste {0}"), centro) : string.Empty,
        // El recibo no tiene Direccion: su vencimiento.
        TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores
            => Fila.Valor("Vencimiento") is { Length: > 0 } vencimiento
                ? string.Format(T("Importacion.Asistente.Fila.VenceEl", "Vence el {0}"), ConstructorAsientos.Mostrar(vencimiento)) : string.Empty,
        _ => Fila.Valor("Direccion")
    };
    public string CodigoPostal => _tipo switch
    {
        // Un artículo no tiene código postal: el impuesto y el proveedor habitual.
        TipoTercero.Articulo => Juntar((T("Importacion.Asistente.Fila.Iva", "IVA"), "Iva"), (T("Importacion.Asistente.Fila.Proveedor", "Proveedor"), "ProveedorHabitual")),
        // El asiento no tiene código postal: la denominación de la cuenta y el centro de coste.
        TipoTercero.Asiento => Juntar(("", "TituloCuenta"), (T("Importacion.Asistente.Fila.CentroCosteCorto", "C. coste"), "CentroCoste")).Trim(),
        // Una subcuenta no tiene código postal.
        TipoTercero.Subcuenta => string.Empty,
        TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores
            => Fila.Valor("FechaFactura") is { Length: > 0 } fechaFactura
                ? string.Format(T("Importacion.Asistente.Fila.FacturaDel", "Factura del {0}"), ConstructorAsientos.Mostrar(fechaFactura)) : string.Empty,
        _ => Fila.Valor("CodigoPostal")
    };
    public string Poblacion => _tipo is TipoTercero.Articulo or TipoTercero.Asiento or TipoTercero.Subcuenta
        or TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores
        ? string.Empty : Fila.Valor("Poblacion");
    public string Telefono => _tipo switch
    {
        // Un artículo no tiene Telefono: muestra el stock.
        TipoTercero.Articulo => Fila.Valor("StockActual"),
        // El asiento no tiene Telefono: muestra el movimiento.
        TipoTercero.Asiento => Fila.SinImporte
            ? T("Importacion.Asistente.Fila.SinImporte", "— (no se apunta)")
            : ConstructorAsientos.Dec(Fila.Valor("Debe")) != 0m
                ? string.Format(T("Importacion.Asistente.Fila.Debe", "D {0}"), ConstructorAsientos.Euros(ConstructorAsientos.Dec(Fila.Valor("Debe"))))
                : string.Format(T("Importacion.Asistente.Fila.Haber", "H {0}"), ConstructorAsientos.Euros(ConstructorAsientos.Dec(Fila.Valor("Haber")))),
        // La subcuenta no tiene teléfono.
        TipoTercero.Subcuenta => string.Empty,
        // El recibo no tiene Telefono: muestra el importe en euros.
        TipoTercero.RecibosClientes or TipoTercero.RecibosProveedores
            => Fila.Valor("ImporteRecibo") is { Length: > 0 } importe
                ? ConstructorAsientos.Euros(ConstructorAsientos.Dec(importe)) + " €" : string.Empty,
        _ => Fila.Valor("Telefono")
    };

    /// <summary>Une, con su etiqueta, los valores no vacíos de una lista de columnas.</summary>
    private string Juntar(params (string Etiqueta, string Columna)[] partes)
        => string.Join(" · ", partes.Where(p => Fila.Valor(p.Columna).Length > 0)
            .Select(p => $"{p.Etiqueta} {Fila.Valor(p.Columna)}".Trim()));
    public string Email => Fila.Valor("Email");
    public string Avisos { get; }
    /// <summary>Los avisos que solo informan; se muestran aparte y no piden nada.</summary>
    public string Info { get; }
}
