/*
 * Reads, from an Access-style database, the data a document screen needs: the highest header
 * number, a document's lines, a client's addresses and contacts, an agency, an article's data and
 * price, current article costs, a representative's commission and VAT rates. It also decides
 * whether a sales document may be created and writes the VAT entries of an accounting seat. Some
 * methods go through _genericRepository: they fetch a table's fields, request records filtered on
 * candidate client fields, then refilter in memory with a case-insensitive comparison. The others
 * open their own connection, resolve which table and field names really exist, and build
 * parameterized SQL. Because column names vary between databases, values are read through
 * FirstValue with several candidate names, including accented spellings.
 */
using System.Collections.Concurrent;
using System.Data.OleDb;
using SolvaDor.Modules.Articulos.Models;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Shared.Models;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Checks the header table's real columns case-insensitively first and returns 0 without
    /// querying when the number field is missing, so a table without that column still yields a
    /// starting value.
    /// </summary>
    private static int ObtenerMaximoNumeroCabecera(System.Data.Common.DbConnection connection, DocumentoConfig config)
{
var campos = ObtenerCamposTabla(connection, config.TablaCabecera);
var campoNumero = CampoNumeroCabecera(config);
if (!campos.Contains(campoNumero, StringComparer.OrdinalIgnoreCase))
return 0;

using var command = connection.CreateCommand();
// Table and field names pass through C; the query takes no parameters, so only the names change
// the SQL text.
command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(
"SELECT MAX(" + C(campoNumero) + ") FROM " + C(config.TablaCabecera));

var value = command.ExecuteScalar();
// Empty table or NULL MAX yields 0, so the next number starts at 1; a value too large for Int32
// reaches the caller as an error.
return value == null || value == DBNull.Value
? 0
: Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
}


/// <summary>
/// Joins the table, number field, label, window title and type text into one string and tests
/// keywords in a fixed order, so the first match wins. For example, a title containing both "Abono"
/// and "Factura" resolves to AbonoCliente or AbonoProveedor, never to a factura section. The
/// supplier check only picks which side of each pair is offered. When no keyword matches,
/// ResolverCampoOpcional is given all eight client and supplier section names to choose from among
/// the fields in campos.
/// </summary>
private static string ResolverCampoNumeroSeccion(DocumentoConfig config, HashSet<string> campos)
{
var compra = EsDocumentoProveedor(config);
var contexto = $"{config.TablaCabecera} {config.CampoNumero} {config.EtiquetaNumero} {config.TituloVentana} {config.TextoTipoDocumento}";

// Abonos: el abono NO comparte numeracion con la factura (Access guarda NumAbonoCliente/NumAbonoProveedor)
string[] seccion = contexto.Contains("Abono", StringComparison.OrdinalIgnoreCase)
? (compra ? ["AbonoProveedor"] : ["AbonoCliente"])
: contexto.Contains("Fact", StringComparison.OrdinalIgnoreCase)
? (compra ? ["FacturaProveedor"] : ["FacturaCliente"])
: contexto.Contains("Alba", StringComparison.OrdinalIgnoreCase)
? (compra ? ["AlbaranProveedor"] : ["AlbaranCliente"])
: contexto.Contains("Pedido", StringComparison.OrdinalIgnoreCase)
? (compra ? ["PedidoProveedor"] : ["PedidoCliente"])
: (contexto.Contains("Presup", StringComparison.OrdinalIgnoreCase) || contexto.Contains("Prev", StringComparison.OrdinalIgnoreCase))
? (compra ? ["PresupuestoProveedor"] : ["PresupuestoCliente"])
: ["AlbaranCliente", "PedidoCliente", "PresupuestoCliente", "FacturaCliente",
"AlbaranProveedor", "PedidoProveedor", "PresupuestoProveedor", "FacturaProveedor"];

return ResolverCampoOpcional(campos, seccion);
}

/// <summary>
/// Treats the document as a supplier one when "Proveedor" appears in the table name, window title
/// or type text, or when the header table name starts with "Com" in any case. For example, a header
/// table named "ComprasFacturas" counts as supplier even if no text mentions "Proveedor".
/// </summary>
private static bool EsDocumentoProveedor(DocumentoConfig config)
{
var contexto = $"{config.TablaCabecera} {config.TituloVentana} {config.TextoTipoDocumento}";
return contexto.Contains("Proveedor", StringComparison.OrdinalIgnoreCase)
||
contexto.StartsWith("Com", StringComparison.OrdinalIgnoreCase)
||
(config.TablaCabecera ?? string.Empty).StartsWith("Com", StringComparison.OrdinalIgnoreCase);
}


/// <summary>
/// Builds the client or supplier data from one row, trying each list of candidate column names in
/// the order given. Only the six address values can come from direccionFallback, and only when the
/// row value is null, empty or whitespace. The IRPF percentage comes from
/// ReglasIrpfPorDefecto.ElPorcentaje, given the row's IRPF flag, the row's own percentage and the
/// company percentage.
/// </summary>
private static DocumentoTerceroInfo MapTercero(
Dictionary<string, object?> row,
string campoCodigo,
string campoNombre,
SolvaDor.Modules.Clientes.Models.DireccionCliente? direccionFallback,
decimal porcentajeIrpfEmpresa)
{
var direccion = FirstValue(row, "Direccion", "Dirección", "Domicilio");
var cp = FirstValue(row, "CodPostal", "CodigoPostal", "CP");
var poblacion = FirstValue(row, "Poblacion", "Población", "Ciudad");
var provincia = FirstValue(row, "Provincia");
var pais = FirstValue(row, "CodPais", "Pais");
var codDireccion = FirstValue(row, "CodDireccion");

// Each address field falls back on its own, so a row with a street but no postal code keeps its
// street and takes only the fallback's postal code.
if (direccionFallback != null)
{
if (string.IsNullOrWhiteSpace(direccion)) direccion = direccionFallback.Direccion;
if (string.IsNullOrWhiteSpace(cp)) cp = direccionFallback.CodPostal;
if (string.IsNullOrWhiteSpace(poblacion)) poblacion = direccionFallback.Poblacion;
if (string.IsNullOrWhiteSpace(provincia)) provincia = direccionFallback.Provincia;
if (string.IsNullOrWhiteSpace(pais)) pais = direccionFallback.CodPais;
if (string.IsNullOrWhiteSpace(codDireccion)) codDireccion = direccionFallback.CodDireccion;
}

return new DocumentoTerceroInfo
{
Codigo = FirstValue(row, campoCodigo, "CodCliente", "CodProveedor"),
Nombre = FirstValue(row, campoNombre, "NombreComercial", "NombreFiscal", "RazonSocial", "RazónSocial", "Nombre"),
Nif = FirstValue(row, "Nif", "NIF", "Cif", "CIF"),
PersonaFisica = ToBool(FirstValue(row, "PersonaFisica")),
Apellidos = FirstValue(row, "Apellidos"),
NombrePersonaFisica = FirstValue(row, "NombrePersonaFisica"),
OficinaContable = FirstValue(row, "OficinaContable"),
OrganoGestor = FirstValue(row, "OrganoGestor"),
UnidadTramitadora = FirstValue(row, "UnidadTramitadora"),
Direccion = direccion,
CodPostal = cp,
Poblacion = poblacion,
Provincia = provincia,
CodPais = pais,
CodDireccion = codDireccion,
CodFormaPago = FirstValue(row, "CodFormaPago", "FormaPago", "CodPago"),
CodTipoPago = FirstValue(row, "CodTipoPago", "TipoPago"),
CodAgencia = FirstValue(row, "CodAgencia", "CodAgenciaTransporte"),
CodMoneda = FirstValue(row, "CodMoneda"),
CodIva = FirstValue(row, "CodIva", "CodIVA", "TipoIva"),
TipoTarifa = FirstValue(row, "TipoTarifa", "Tarifa"),
CodRepresentante = FirstValue(row, "CodRepresentante"),
ReEquivalencia = ToBool(FirstValue(row, "ReEquivalencia")),
DescuentoEnLinea = FirstValue(row, "DescuentoEnLinea"),
DescuentoComercial = FirstValue(row, "DescuentoComercial"),
DescuentoPP = FirstValue(row, "DescuentoPP"),
Comunitario = ToBool(FirstValue(row, "Comunitario")),
ExtraComunitario = ToBool(FirstValueTrueAware(row, "ExtraComunitario", "Extra Comunitario", "Extracomunitario", "ExtraCom")),
SujetoPasivo = ToBool(FirstValue(row, "SujetoPasivo")),
TerritorioSinIva = ToBool(FirstValue(row, "TerritorioSinIva")),
UsaIrpf = ToBool(FirstValue(row, "IRPF", "Irpf", "AplicarIRPF")),
PorcentajeIrpf = SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.ElPorcentaje(
ToBool(FirstValue(row, "IRPF", "Irpf", "AplicarIRPF")),
ParseDecimalEliminar(FirstValue(row, "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF")),
porcentajeIrpfEmpresa)
};
}


/// <summary>
/// Returns an empty list when the config has no lines table.
/// </summary>
public List<DocumentoLinea> ObtenerLineas(DocumentoConfig config, DocumentoCabecera cabecera)
{
if (string.IsNullOrWhiteSpace(config.TablaLineas))
return new List<DocumentoLinea>();

var campos = _genericRepository.ObtenerCampos(config.TablaLineas);
var codCliente = cabecera.CodCliente;
// The number is formatted with the invariant culture so the value sent to the filter does not
// depend on the machine's locale.
var numero = cabecera.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture);

// With a client code, records are filtered on the client-or-supplier fields and on the
// document-number fields. Without one, every row of the lines table is read and left to the
// in-memory filter.
var rows = string.IsNullOrWhiteSpace(codCliente)
? _genericRepository.ObtenerRegistros(config.TablaLineas, campos)
: _genericRepository.ObtenerRegistros(
config.TablaLineas,
campos,
CamposClienteOProveedor,
codCliente.Trim(),
CamposNumeroDeLineaDeDocumento(config),
numero);

// The database filter is repeated in memory: only rows whose CodCliente or CodProveedor equals the
// header's code (ignoring case) and that DocumentoLineaPertenece accepts are kept. They are then
// sorted by NumLinea.
return rows
.Where(row =>
string.Equals(FirstValue(row, "CodCliente", "CodProveedor"), codCliente, StringComparison.OrdinalIgnoreCase) &&
DocumentoLineaPertenece(row, config, numero))
.Select(row => MapLinea(row, config))
.OrderBy(l => l.NumLinea)
.ToList();
}


/// <summary>
/// A blank code returns an empty list without touching the database. Matching rows are refiltered
/// case-insensitively on the client code.
/// </summary>
public List<DireccionDocumento> ObtenerDireccionesCliente(string codCliente)
{
if (string.IsNullOrWhiteSpace(codCliente))
return new List<DireccionDocumento>();

var campos = _genericRepository.ObtenerCampos("Direcciones");
var rows = _genericRepository.ObtenerRegistros(
"Direcciones",
campos,
CamposClienteOProveedor,
codCliente.Trim());

// CodDireccion is a string, so the sort is textual: "10" comes before "2".
return rows
.Where(row => string.Equals(FirstValue(row, "CodCliente", "CodProveedor"), codCliente, StringComparison.OrdinalIgnoreCase))
.Select(row => new DireccionDocumento
{
CodCliente = FirstValue(row, "CodCliente", "CodProveedor"),
CodDireccion = FirstValue(row, "CodDireccion"),
Destinatario = FirstValue(row, "Destinatario", "Entidad", "Nombre"),
// La tabla puede guardar los nombres de campo con acentos (Dirección, Población).
Direccion = FirstValue(row, "Direccion", "Dirección"),
CodPais = FirstValue(row, "CodPais"),
CodPostal = FirstValue(row, "CodPostal"),
Provincia = FirstValue(row, "Provincia"),
Poblacion = FirstValue(row, "Poblacion", "Población", "Ciudad")
})
.OrderBy(d => d.CodDireccion)
.ToList();
}


/// <summary>
/// Works like the address lookup, on ContactosClientes. A blank code gives an empty list, and
/// results are sorted textually by CodContacto.
/// </summary>
public List<ContactoDocumento> ObtenerContactosCliente(string codCliente)
{
if (string.IsNullOrWhiteSpace(codCliente))
return new List<ContactoDocumento>();

var campos = _genericRepository.ObtenerCampos("ContactosClientes");
var rows = _genericRepository.ObtenerRegistros(
"ContactosClientes",
campos,
CamposClienteOProveedor,
codCliente.Trim());

return rows
.Where(row => string.Equals(FirstValue(row, "CodCliente", "CodProveedor"), codCliente, StringComparison.OrdinalIgnoreCase))
.Select(row => new ContactoDocumento
{
CodCliente = FirstValue(row, "CodCliente", "CodProveedor"),
CodContacto = FirstValue(row, "CodContacto"),
Nombre = FirstValue(row, "Nombre"),
Departamento = FirstValue(row, "Departamento"),
Telefono = FirstValue(row, "Telefono", "Teléfono"),
Movil = FirstValue(row, "Movil", "Móvil"),
Email = FirstValue(row, "eMail", "Email", "E-Mail")
})
.OrderBy(c => c.CodContacto)
.ToList();
}


/// <summary>
/// Returns null for a blank code, or when no returned row has a CodAgencia equal to the code
/// ignoring case. When several rows match, the first one is used.
/// </summary>
public AgenciaDocumento? ObtenerAgencia(string? codAgencia)
{
if (string.IsNullOrWhiteSpace(codAgencia))
return null;

var campos = _genericRepository.ObtenerCampos("Agencias");
var row = _genericRepository.ObtenerRegistros("Agencias", campos, CamposCodigoAgencia, codAgencia.Trim())
.FirstOrDefault(r => string.Equals(FirstValue(r, "CodAgencia"), codAgencia, StringComparison.OrdinalIgnoreCase));

if (row == null)
return null;

return new AgenciaDocumento
{
CodAgencia = FirstValue(row, "CodAgencia"),
Descripcion = FirstValue(row, "NombreAgencia", "Descripcion", "Nombre", "NombreCompania", "NombreCompañia"),
Telefono = FirstValue(row, "Telefono", "Teléfono"),
PersonaContacto = FirstValue(row, "PersonaContacto", "Contacto")
};
}


/// <summary>
/// Opens its own connection and returns null when the code is blank, no article table exists, no
/// code column is found, or no row matches the trimmed code.
/// </summary>
public DocumentoArticuloLineaInfo? ObtenerArticuloParaLinea(string codArticulo, string? codCliente, string tipoTarifa)
{
if (string.IsNullOrWhiteSpace(codArticulo))
return null;

using var connection = (System.Data.Common.DbConnection)CrearConexion();
connection.Open();

var tablaArticulos = ResolverTablaExistente(connection, "Articulos");
if (string.IsNullOrWhiteSpace(tablaArticulos))
return null;

var campos = ObtenerCamposTabla(connection, tablaArticulos);
var campoCodigo = ResolverCampoOpcional(campos, "CodArticulo", "CodigoArticulo", "Articulo");
if (campoCodigo == null)
return null;

var sql = ConTope($"SELECT TOP 1 * FROM {C(tablaArticulos)} WHERE {C(campoCodigo)} = ?", 1);
using var command = connection.CreateCommand();
command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(sql);
var parameterIndex = 1;
SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(parameterIndex++), codArticulo.Trim());

using var reader = command.ExecuteReader();
// The reader is drained into a dictionary and closed before the same connection is reused for the
// VAT and price lookups below.
if (reader == null || !reader.Read())
return null;

var row = ReaderToDictionary(reader);
reader.Close();

var codIva = FirstValue(row, "CodIva", "CodIVA", "IVA");
var iva = ObtenerIvaParaLineaDesdeConexion(connection, codIva, null);

// Precio segun la tarifa del cliente
var (precioAplicado, comisionAplicada, origenPrecio) = ResolverPrecioLinea(connection, row, codArticulo, codCliente, tipoTarifa);

return new DocumentoArticuloLineaInfo
{
CodArticulo = FirstValue(row, "CodArticulo", "CodigoArticulo", "Articulo"),
Descripcion = FirstValue(row, "Descripcion", "Descripción", "Descripcio", "Descripció"),
CodIva = codIva,
Iva = string.IsNullOrWhiteSpace(iva?.Porcentaje) ? FirstValue(row, "Iva", "IVA") : iva!.Porcentaje,
Precio = precioAplicado,
Pvp1 = FirstValue(row, "PVP1", "Pvp1", "Precio1"),
Pvp2 = FirstValue(row, "PVP2", "Pvp2", "Precio2"),
Pvp3 = FirstValue(row, "PVP3", "Pvp3", "Precio3"),
Pvp4 = FirstValue(row, "PVP4", "Pvp4", "Precio4"),
PrecioConIva = FirstValue(row, "PVP+Iva", "PVP+IVA", "PVPIVA", "PrecioConIva"),
Comision = comisionAplicada,
OrigenPrecio = origenPrecio,
CodCentroCoste = FirstValue(row, "CodCentroCoste"),
DescripcionAmpliada = FirstValue(row, "DescripcionAmpliada")
};
}


/// <summary>
/// Returns current cost per article code, keyed case-insensitively. Codes are trimmed and
/// deduplicated before querying, and blank ones are dropped. An empty dictionary comes back when no
/// codes remain, no article table exists, or the code or cost column is missing.
/// </summary>
public Dictionary<string, decimal> ObtenerCostesActualesArticulos(IEnumerable<string> codigosArticulo)
{
var resultado = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
var codigos = (codigosArticulo ?? Enumerable.Empty<string>())
.Where(c => !string.IsNullOrWhiteSpace(c))
.Select(c => c.Trim())
.Distinct(StringComparer.OrdinalIgnoreCase)
.ToList();

if (codigos.Count == 0)
return resultado;

using var connection = (System.Data.Common.DbConnection)CrearConexion();
connection.Open();

var tablaArticulos = ResolverTablaExistente(connection, "Articulos");
if (string.IsNullOrWhiteSpace(tablaArticulos))
return resultado;

var campos = ObtenerCamposTabla(connection, tablaArticulos);
var campoCodigo = ResolverCampoOpcional(campos, "CodArticulo", "CodigoArticulo", "Articulo");
var campoCoste = ResolverCampoOpcional(campos, "PrecioCoste", "Coste");
if (campoCodigo == null || campoCoste == null)
return resultado;

// One placeholder is made per code. For example, three codes give Placeholder(1), Placeholder(2)
// and Placeholder(3) inside the IN list, and parameters 1 to 3 are added below in the same order
// as codigos.
var placeholders = string.Join(", ", Enumerable.Range(1, codigos.Count)
.Select(SolvaDor.Shared.Data.DbEngineHelper.Placeholder));
var sql = $"SELECT {C(campoCodigo)}, {C(campoCoste)} FROM {C(tablaArticulos)} WHERE {C(campoCodigo)} IN ({placeholders})";

using var command = connection.CreateCommand();
command.CommandText = sql;

for (var i = 0; i < codigos.Count; i++)
SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(i + 1), codigos[i]);

using var reader = command.ExecuteReader();
while (reader.Read())
{
var row = ReaderToDictionary(reader);
var codigo = FirstValue(row, campoCodigo).Trim();
if (string.IsNullOrWhiteSpace(codigo))
continue;

// Keys ignore case, so if two rows differ only in letter case, the later row's cost replaces the
// earlier one.
resultado[codigo] = ParseDecimalEliminar(FirstValue(row, campoCoste));
}

return resultado;
}


// Mensaje si NO se puede crear el documento, o null si se puede.
// Las facturas nunca se bloquean.
public static string? PorQueNoSePuedeCrear(DocumentoConfig config, string? codCliente)
{
if (config.EsTpv || config.EsFactura || EsDocumentoProveedor(config) || string.IsNullOrWhiteSpace(codCliente))
return null;

var tipo = config.TipoDocumento switch
{
TipoDocumento.PresupuestoCliente => SolvaDor.Shared.Datos.TipoDeDocumentoDeVenta.Presupuesto,
TipoDocumento.PedidoCliente => SolvaDor.Shared.Datos.TipoDeDocumentoDeVenta.Pedido,
TipoDocumento.AlbaranCliente => SolvaDor.Shared.Datos.TipoDeDocumentoDeVenta.Albaran,
_ => SolvaDor.Shared.Datos.TipoDeDocumentoDeVenta.Otro,
};

return new SolvaDor.Modules.Clientes.Repositories.AccessClienteDocumentoRepository()
.PorQueNoSePuedeCrear(tipo, codCliente);
}


/// <summary>
/// Turns a blocking message into a DocumentoBloqueadoException; a null message lets the caller
/// continue.
/// </summary>
private static void ComprobarQueSePuedeCrear(DocumentoConfig config, string? codCliente)
{
var motivo = PorQueNoSePuedeCrear(config, codCliente);
if (motivo != null)
throw new DocumentoBloqueadoException(motivo);
}


// La comision del representante y si se calcula sobre la base (BaseComision = "T"), leidas del Access.
public (decimal comision, bool baseComision) ComisionDelRepresentante(string? codRepresentante)
{
// Returns (0, false) when the code is blank, the table or either field is missing, or no
// representative matches. BaseComision counts only when its trimmed value is "T" in any case, so
// "t " also counts.
var codigo = codRepresentante?.Trim() ?? string.Empty;
if (codigo.Length == 0)
return (0m, false);

using var connection = (System.Data.Common.DbConnection)CrearConexion();
connection.Open();

var tabla = ResolverTablaExistente(connection, "Representantes");
if (string.IsNullOrWhiteSpace(tabla))
return (0m, false);

var campos = ObtenerCamposTabla(connection, tabla);
var campoCodigo = ResolverCampoOpcional(campos, "CodRepresentante");
var campoComision = ResolverCampoOpcional(campos, "Comision");
if (campoCodigo == null || campoComision == null)
return (0m, false);

using var command = connection.CreateCommand();
command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(
$"SELECT * FROM {C(tabla)} WHERE {C(campoCodigo)} = ?");
SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command,
SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(1), codigo);

using var reader = command.ExecuteReader();
if (!reader.Read())
return (0m, false);

var row = ReaderToDictionary(reader);
return (ParseDecimalEliminar(FirstValue(row, campoComision)),
string.Equals(FirstValue(row, "BaseComision").Trim(), "T", StringComparison.OrdinalIgnoreCase));
}


/// <summary>
/// Returns null for a blank code; otherwise opens a connection for this one lookup and delegates to
/// the connection-based variant.
/// </summary>
public DocumentoIvaLineaInfo? ObtenerIvaParaLinea(string codIva)
{
if (string.IsNullOrWhiteSpace(codIva))
return null;

using var connection = (System.Data.Common.DbConnection)CrearConexion();
connection.Open();

return ObtenerIvaParaLineaDesdeConexion(connection, codIva, null);
}


// Cruza cada tramo del desglose global con el codigo de IVA de las lineas que lo forman.
private static List<(decimal iva, decimal re, decimal baseImponible, decimal cuota, string codigoIva)>
TramosConSuCodigoDeIva(SolvaDor.Modules.Documentos.Services.DesgloseIvaDocumento resumen,
IReadOnlyList<DocumentoLinea> lineas)
{
// Construimos el mapa de (Iva, Re) → codigoIva a partir de las lineas.
var codigosPorTramo = new List<(decimal iva, decimal re, string? codigoIva)>();
// Collects one (Iva, Re, code) entry per line, duplicates included, and treats a null line list as
// empty. CuentasDeIva.CodigoDelTramo then picks the code for each summary group from these
// entries.
foreach (var l in (lineas ?? Array.Empty<DocumentoLinea>()))
codigosPorTramo.Add((ParseDecimalEliminar(l.Iva), ParseDecimalEliminar(l.Recargo), l.CodIVA ?? ""));

// Cruzar cada tramo del desglose global con su entrada en el mapa.
var resultado = new List<(decimal, decimal, decimal, decimal, string?)>();
foreach (var tramo in resumen.Grupos)
{
var codigo = SolvaDor.Shared.Contabilidad.CuentasDeIva.CodigoDelTramo(codigosPorTramo, tramo.Iva, tramo.Re);
// Base and quota are rounded to two decimals, and the quota joins VAT and surcharge. For example,
// PtasIva 21 and PtasRE 5.2 give a quota of 26.2.
resultado.Add((tramo.Iva, tramo.Re, Redondear2(tramo.Base), Redondear2(tramo.PtasIva + tramo.PtasRE), codigo));
}
return resultado;
}


// Escribe los apuntes de IVA del asiento: en compras al DEBE, en ventas al HABER.
// El IVA autorrepercutido lleva un apunte al DEBE (soportado) y otro al HABER (repercutido).
private static int EscribirApuntesDeIva(
System.Data.Common.DbConnection connection,
System.Data.Common.DbTransaction transaction,
string tablaApuntes,
DateTime fecha,
int asiento,
int apunte,
string seccion,
string descripcion,
ApuntesDeIvaDelAsiento apuntes,
bool esCompra,
string codMoneda,
decimal cambio)
{
// Skips entries with zero amount or no account. The entry number is pre-incremented for each
// written entry. The counter then takes whatever CrearApunteContable returns, and its final value
// is returned so the caller can keep numbering from there.
foreach (var normal in apuntes.Normales)
{
if (normal.Importe == 0m || string.IsNullOrWhiteSpace(normal.Cuenta))
continue;

apunte = esCompra
? CrearApunteContable(connection, transaction, tablaApuntes, fecha, asiento, ++apunte, seccion, normal.Cuenta, descripcion, normal.Importe, 0m, codMoneda, cambio, "")
: CrearApunteContable(connection, transaction, tablaApuntes, fecha, asiento, ++apunte, seccion, normal.Cuenta, descripcion, 0m, normal.Importe, codMoneda, cambio, "");
}

// Each self-charged entry writes two lines with the same quota. These lines are written for both
// purchases and sales, and without the zero-amount check used for the normal entries.
foreach (var autorrepercutida in apuntes.Autorrepercutidas)
{
var texto = descripcion + " IVA autorrepercutido (" + autorrepercutida.CodIva + ")";
apunte = CrearApunteContable(connection, transaction, tablaApuntes, fecha, asiento, ++apunte, seccion, autorrepercutida.CuentaSoportado, texto, autorrepercutida.Cuota, 0m, codMoneda, cambio, "");
apunte = CrearApunteContable(connection, transaction, tablaApuntes, fecha, asiento, ++apunte, seccion, autorrepercutida.CuentaRepercutido, texto, 0m, autorrepercutida.Cuota, codMoneda, cambio, "");
}

return apunte;
}
}
