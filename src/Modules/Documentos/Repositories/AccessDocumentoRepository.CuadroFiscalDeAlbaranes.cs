/*
 * Reads delivery note headers and lines, the client or supplier record and commercial discount
 * rows from a database whose column names can vary, then works out the fiscal summary for
 * invoicing a group of delivery notes. Each query first resolves the table's real column names,
 * builds "?" placeholders and adds parameters in the same order, and runs on the caller's
 * connection and transaction. CalcularCuadroFiscalDeAlbaranes ties the pieces together: discounts
 * and the third party are read, CalcularResumenFactura groups line amounts from
 * ImporteDeLineaParaFacturar by tax rates, and shipping, retentions and the final total follow.
 * The public methods open their own connection and return zeros on any exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Fiscal;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository : IDocumentoRepository
    {
        /// <summary>
        /// Returns the first header row matching third-party code and number, or null (hidden
        /// behind null!) when no row matches or the table has no number column, so callers must
        /// null-check despite the non-nullable return type.
        /// </summary>
        private static Dictionary<string, object?> LeerAlbaranFisico(DbConnection connection, DbTransaction? transaction, string tabla, string codCliente, int numAlbaran, string seccion)
        {
            var campos = ObtenerCamposTabla(connection, tabla);
            var campoCliente = ResolverCampoTercero(campos);
            var campoAlbaran = ResolverCampoOpcional(campos, "NumAlbaran", "NAlbaran", "Numero");
            var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
            // Without a number column the row cannot be keyed, so no SQL is run at all.
            if (campoAlbaran == null) return null!;
            // Conditions and parameters grow in two parallel lists; placeholders are positional,
            // so both lists must stay in the same order.
            var where = new List<string> { C(campoCliente) + " = ?", C(campoAlbaran) + " = ?" };
            var parametros = new List<object?> { codCliente, numAlbaran };
            // The section filter is added only when the table has that column and a non-blank
            // section is passed; otherwise any section matches and the first row wins.
            if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
            {
                where.Add(C(campoSeccion) + " = ?");
                parametros.Add(seccion);
            }
            using var command = connection.CreateCommand();
            command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 * FROM {C(tabla)} WHERE {string.Join(" AND ", where)}", 1));
            // Parameter names are numbered from 1 in list order, so with a section the order is 1
            // third party, 2 number, 3 section.
            var index = 1;
            // The caller's transaction, possibly null, is attached so the command runs inside any
            // transaction already open on the connection.
            command.Transaction = transaction;
            foreach (var valor in parametros)
            {
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            return reader != null && reader.Read() ? ReaderToDictionary(reader) : null!;
        }

        /// <summary>
        /// Uses the same filters as the header read, but returns every matching row mapped to
        /// DocumentoLinea, and an empty list rather than null when the number column is missing.
        /// </summary>
        private static List<DocumentoLinea> LeerLineasAlbaranFisicas(DbConnection connection, DbTransaction? transaction, string tabla, string codCliente, int numAlbaran, string seccion)
        {
            var campos = ObtenerCamposTabla(connection, tabla);
            var campoCliente = ResolverCampoTercero(campos);
            var campoAlbaran = ResolverCampoOpcional(campos, "NumAlbaran", "NAlbaran", "Numero");
            var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
            var campoLinea = ResolverCampoOpcional(campos, "NumLinea", "Linea");
            if (campoAlbaran == null) return new List<DocumentoLinea>();
            var where = new List<string> { C(campoCliente) + " = ?", C(campoAlbaran) + " = ?" };
            var parametros = new List<object?> { codCliente, numAlbaran };
            if (campoSeccion != null && !string.IsNullOrWhiteSpace(seccion))
            {
                where.Add(C(campoSeccion) + " = ?");
                parametros.Add(seccion);
            }
            // With no line-number column no ORDER BY is added, so lines come back in whatever
            // order the database returns them.
            var orden = campoLinea != null ? " ORDER BY " + C(campoLinea) : string.Empty;
            var sql = $"SELECT * FROM {C(tabla)} WHERE {string.Join(" AND ", where)}{orden}";
            using var command = connection.CreateCommand();
            command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(sql);
            var index = 1;
            command.Transaction = transaction;
            foreach (var valor in parametros)
            {
                SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(index++), valor ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            var items = new List<DocumentoLinea>();
            if (reader == null) return items;
            while (reader.Read())
            {
                var row = ReaderToDictionary(reader);
                // NumDocumento comes from the argument, not the row; NumLinea and OriginalNumLinea
                // are read from the same column and start equal. Most values are kept as read
                // through FirstValue, with alternate names tried for the third-party, line and VAT
                // code columns.
                items.Add(new DocumentoLinea
                {
                    CodCliente = FirstValue(row, "CodCliente", "CodProveedor"),
                    NumDocumento = numAlbaran,
                    NumLinea = ToInt(FirstValue(row, "NumLinea", "Linea")),
                    OriginalNumLinea = ToInt(FirstValue(row, "NumLinea", "Linea")),
                    LineaNeta = ToBool(FirstValue(row, "LineaNeta")),
                    Seccion = FirstValue(row, "Seccion"),
                    CodAlmacen = FirstValue(row, "CodAlmacen"),
                    CodArticulo = FirstValue(row, "CodArticulo"),
                    Descripcion = FirstValue(row, "Descripcion"),
                    Cantidad = FirstValue(row, "Cantidad"),
                    Precio = FirstValue(row, "Precio"),
                    Comision = FirstValue(row, "Comision"),
                    CodDescuento = FirstValue(row, "CodDescuento"),
                    Descuento1 = FirstValue(row, "Descuento1"),
                    Descuento2 = FirstValue(row, "Descuento2"),
                    Descuento3 = FirstValue(row, "Descuento3"),
                    CodIVA = FirstValue(row, "CodIVA", "CodIva"),
                    Iva = FirstValue(row, "Iva"),
                    Recargo = FirstValue(row, "Recargo"),
                    Total = FirstValue(row, "Total"),
                    ImporteBruto = FirstValue(row, "ImporteBruto"),
                    ImporteDescuento = FirstValue(row, "ImporteDescuento"),
                    BaseImponible = FirstValue(row, "BaseImponible"),
                    CuotaIva = FirstValue(row, "CuotaIva"),
                    CuotaRecargo = FirstValue(row, "CuotaRecargo"),
                    ImporteComision = FirstValue(row, "ImporteComision"),
                    FechaEntrega = FirstValue(row, "FechaEntrega"),
                    CodCentroCoste = FirstValue(row, "CodCentroCoste"),
                    Lote = FirstValue(row, "Lote"),
                    CodTalla = FirstValue(row, "CodTalla"),
                    CodColor = FirstValue(row, "CodColor")
                });
            }
            return items;
        }

        /// <summary>
        /// Looks up a client or supplier row by code. A blank code, a table that
        /// ResolverTablaExistente cannot find or a missing code column all return null before any
        /// query runs.
        /// </summary>
        private static Dictionary<string, object?> LeerTerceroFisico(DbConnection connection, DbTransaction? transaction, string tablaPreferida, string campoCodigoPreferido, string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return null!;
            var tabla = ResolverTablaExistente(connection, tablaPreferida);
            if (string.IsNullOrWhiteSpace(tabla)) return null!;
            var campos = ObtenerCamposTabla(connection, tabla);
            // The preferred code column is tried first, then generic names, so the same lookup
            // serves both client and supplier tables.
            var campoCodigo = ResolverCampoOpcional(campos, campoCodigoPreferido, "Codigo", "CodigoCliente", "CodCliente");
            if (campoCodigo == null) return null!;
            using var command = connection.CreateCommand();
            command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 * FROM {C(tabla)} WHERE {C(campoCodigo)} = ?", 1));
            var index = 1;
            command.Transaction = transaction;
            // The code is trimmed, so surrounding spaces in the stored reference do not stop a
            // match.
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(index++), codigo.Trim());
            using var reader = command.ExecuteReader();
            return reader != null && reader.Read() ? ReaderToDictionary(reader) : null!;
        }

        /// <summary>
        /// Opens its own connection per call; a blank code returns zeros without touching the
        /// database.
        /// </summary>
        public (decimal Dto1, decimal Dto2, decimal Dto3) ObtenerDescuentosComerciales(string descuentoComercial)
        {
            var codigo = (descuentoComercial ?? string.Empty).Trim();
            if (codigo.Length == 0) return (0, 0, 0);
            try
            {
                using var connection = CrearConexion();
                connection.Open();
                var (dto1, dto2, dto3) = ObtenerDescuentosComercialesDesdeConexion(connection, null, codigo);
                // When the Descuentos table gives nothing, the code text is run through
                // ParseDecimalEliminar and used as the first discount;
                // CalcularCuadroFiscalDeAlbaranes applies the same fallback.
                if (dto1 == 0 && dto2 == 0 && dto3 == 0) dto1 = ParseDecimalEliminar(codigo);
                return (dto1, dto2, dto3);
            }
            catch (Exception)
            {
                return (0, 0, 0);
            }
        }

        /// <summary>
        /// Returns the three discounts of the matching Descuentos row, and zeros when the code is
        /// blank, the table or its code column is missing, or no row matches.
        /// </summary>
        private static (decimal Dto1, decimal Dto2, decimal Dto3) ObtenerDescuentosComercialesDesdeConexion(DbConnection connection, DbTransaction? transaction, string codDescuento)
        {
            if (string.IsNullOrWhiteSpace(codDescuento)) return (0, 0, 0);
            var tabla = ResolverTablaExistente(connection, "Descuentos");
            if (string.IsNullOrWhiteSpace(tabla)) return (0, 0, 0);
            var campos = ObtenerCamposTabla(connection, tabla);
            var campoCodigo = ResolverCampoOpcional(campos, "CodDescuento", "Codigo", "CodDto");
            if (campoCodigo == null) return (0, 0, 0);
            using var command = connection.CreateCommand();
            command.CommandText = SolvaDor.Shared.Data.DbEngineHelper.NumerarPlaceholders(ConTope($"SELECT TOP 1 * FROM {C(tabla)} WHERE {C(campoCodigo)} = ?", 1));
            var index = 1;
            command.Transaction = transaction;
            SolvaDor.Shared.Data.DbEngineHelper.AgregarParametro(command, SolvaDor.Shared.Data.DbEngineHelper.NombreParametro(index++), codDescuento.Trim());
            using var reader = command.ExecuteReader();
            if (reader == null || !reader.Read()) return (0, 0, 0);
            var row = ReaderToDictionary(reader);
            // Each discount tries several column spellings; the first also accepts a bare "Dto"
            // column.
            return (
                ParseDecimalEliminar(FirstValue(row, "Descuento1", "Dto1", "Dto")),
                ParseDecimalEliminar(FirstValue(row, "Descuento2", "Dto2")),
                ParseDecimalEliminar(FirstValue(row, "Descuento3", "Dto3")));
        }

        /// <summary>
        /// Public wrapper: a blank code or any exception gives 0, whereas the private overload
        /// returns 21 when the VAT code has no usable rate.
        /// </summary>
        public decimal ObtenerIvaPortes(string codIva)
        {
            var codigo = (codIva ?? string.Empty).Trim();
            if (codigo.Length == 0) return 0m;
            try
            {
                using var connection = CrearConexion();
                connection.Open();
                return ObtenerIvaPortes(connection, codigo, null);
            }
            catch (Exception) { return 0m; }
        }

        private static decimal ObtenerIvaPortes(DbConnection connection, string codIva, DbTransaction? transaction = null)
        {
            var porcentaje = ObtenerIvaParaLineaDesdeConexion(connection, codIva, transaction)?.Porcentaje;
            // A missing or blank rate falls back to 21 %. A VAT code with a real 0 % rate keeps
            // its 0 % on shipping.
            if (string.IsNullOrWhiteSpace(porcentaje)) return 21m;
            return ParseDecimalEliminar(porcentaje);
        }

        /// <summary>
        /// Skips null lines and lines whose billable amount is zero, adds the rest to the breakdown
        /// by VAT and surcharge rate with their net flag, then CalcularBases applies the three
        /// header discounts and the prompt-payment discount.
        /// </summary>
        private static DesgloseIvaDocumento CalcularResumenFactura(IEnumerable<DocumentoLinea> lineas, decimal dto1, decimal dto2, decimal dto3, decimal dtoPP)
        {
            var r = new DesgloseIvaDocumento();
            foreach (var linea in lineas)
            {
                if (linea == null) continue;
                var neto = ImporteDeLineaParaFacturar(linea);
                if (neto == 0m) continue;
                r.Acumular(ParseDecimalEliminar(linea.Iva), ParseDecimalEliminar(linea.Recargo), neto, linea.LineaNeta);
            }
            r.CalcularBases(dto1, dto2, dto3, dtoPP);
            return r;
        }

        /// <summary>
        /// Works out a line's billable base; a non-zero stored BaseImponible always wins over the
        /// recomputed figure.
        /// </summary>
        public static decimal ImporteDeLineaParaFacturar(DocumentoLinea linea)
        {
            var d1 = ParseDecimalEliminar(linea.Descuento1);
            var d2 = ParseDecimalEliminar(linea.Descuento2);
            var d3 = ParseDecimalEliminar(linea.Descuento3);
            // Gross is quantity times price; when that is zero, as with a missing quantity or
            // price, the stored Total is used instead before discounts.
            var calculado = ParseDecimalEliminar(linea.Cantidad) * ParseDecimalEliminar(linea.Precio);
            if (calculado == 0m) calculado = ParseDecimalEliminar(linea.Total);
            var neto = SolvaDor.Modules.Documentos.Services.CalculoTotalesDocumento.ImporteNetoDeLinea(calculado, d1, d2, d3);
            var guardado = ParseDecimalEliminar(linea.BaseImponible);
            if (guardado == 0m) return neto;
            // A gap over one cent is only written to the trace. Example: 3 x 10 with no discounts
            // gives 30; a stored base of 29.50 differs by 0.50, so a note is logged and 29.50 is
            // billed. A stored base of 0 bills 30.
            if (neto != 0m && Math.Abs(guardado - neto) > 0.01m)
            {
                SolvaDor.Shared.Services.TrazaTiempos.Nota("Facturacion", $"linea {linea.NumLinea} ({linea.CodArticulo}): la base guardada ({guardado}) no cuadra con la calculada " +
                    $"({neto}) a partir de {linea.Cantidad} x {linea.Precio} con descuentos {d1}/{d2}/{d3}. Se factura la guardada.");
            }
            return guardado;
        }

        /// <summary>
        /// Builds the invoice fiscal summary. Discount code, prompt-payment discount, guarantee
        /// retention settings and the shipping VAT code come from one representative header;
        /// shipping and amounts on account are summed over all headers.
        /// </summary>
        private static CuadroFiscalAlbaranes CalcularCuadroFiscalDeAlbaranes(
            DbConnection connection,
            DbTransaction? transaction,
            bool esProveedor,
            string codTercero,
            System.Collections.Generic.Dictionary<string, object?> albRowRepresentativo,
            System.Collections.Generic.IReadOnlyList<System.Collections.Generic.Dictionary<string, object?>> albRows,
            System.Collections.Generic.List<SolvaDor.Modules.Documentos.Models.DocumentoLinea> lineas,
            string paraLaTraza)
        {
            var codDescuentoComercial = FirstValue(albRowRepresentativo, "DescuentoComercial");
            var (dto1, dto2, dto3) = ObtenerDescuentosComercialesDesdeConexion(connection, transaction, codDescuentoComercial);
            // Same fallback as the public method: no discount row means the code itself becomes
            // the first discount.
            if (dto1 == 0m && dto2 == 0m && dto3 == 0m) dto1 = ParseDecimalEliminar(codDescuentoComercial);
            var dtoPP = ParseDecimalEliminar(FirstValue(albRowRepresentativo, "DescuentoPP"));

            var importePorte = albRows.Sum(r => ParseDecimalEliminar(FirstValue(r, "ImportePorte")));
            var aCuenta = albRows.Sum(r => ParseDecimalEliminar(FirstValue(r, "ACuenta", "aCuenta")));
            var porcentajeRetenGarantia = ParseDecimalEliminar(FirstValue(albRowRepresentativo, "PorCientoRetenGarantia"));
            var retencionGarantia = ToBool(FirstValue(albRowRepresentativo, "RetencionGarantia"));

            // When the third party is not found, an empty case-insensitive dictionary is used, so
            // the flag reads below run without a null check.
            var clienteFactura = LeerTerceroFisico(connection, transaction,
                esProveedor ? "Proveedores" : "Clientes",
                esProveedor ? "CodProveedor" : "CodCliente",
                codTercero) ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var esComunitario = ToBool(FirstValue(clienteFactura, "Comunitario"));
            var esExtraComunitario = ToBool(FirstValueTrueAware(clienteFactura, "ExtraComunitario", "Extra Comunitario", "Extracomunitario", "ExtraCom"));
            var esSujetoPasivo = ToBool(FirstValue(clienteFactura, "SujetoPasivo"));
            var aplicaRecargoEquivalencia = ToBool(FirstValue(clienteFactura, "ReEquivalencia"));
            // IRPF del tercero: el porcentaje que imponga cada tercero manda;
            // solo si falta, el de la empresa.
            var tieneIrpf = ToBool(FirstValue(clienteFactura, "IRPF", "Irpf", "AplicarIRPF"));
            var porcentajeIrpf = tieneIrpf ? ParseDecimalEliminar(FirstValue(clienteFactura, "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF")) : 0m;
            // The third party's own IRPF percentage is used when positive; the company percentage
            // is only looked up when IRPF applies and that percentage is zero or negative,
            // otherwise 0 is passed.
            var pctIrpfCalculo = SolvaDor.Shared.Fiscal.ReglasIrpfPorDefecto.ElPorcentaje(
                tieneIrpf, porcentajeIrpf,
                porcentajeIrpf <= 0m && tieneIrpf ? PorcentajeIrpfDeLaEmpresaV0311(connection, transaction) : 0m);

            // El motivo de por qué queda o no IVA se deja en la traza.
            SolvaDor.Shared.Services.TrazaTiempos.Nota("Facturacion",
                $"{paraLaTraza}, tercero {codTercero}: Comunitario={esComunitario}, " +
                $"ExtraComunitario={esExtraComunitario}, SujetoPasivo={esSujetoPasivo}, " +
                $"RecargoEquivalencia={aplicaRecargoEquivalencia}, IRPF={tieneIrpf} ({pctIrpfCalculo} %)" +
                $" -> {(esComunitario || esExtraComunitario || esSujetoPasivo ? "SIN IVA (las tres casillas dejan la factura a cero de IVA)" : "con IVA")}");

            var resumenIvaBase = CalcularResumenFactura(lineas, dto1, dto2, dto3, dtoPP);
            // Shipping is added as a net entry: 0 % VAT for community or extra-community third
            // parties (not for SujetoPasivo), otherwise the rate of the header's CodIva. The
            // surcharge reuses the breakdown's first surcharge when equivalence surcharge applies,
            // and CalcularBases runs again so bases include shipping.
            if (importePorte != 0m)
            {
                var portesSinIva = esComunitario || esExtraComunitario;
                var codIvaPortes = FirstValue(albRowRepresentativo, "CodIva");
                var ivaPortes = portesSinIva ? 0m : ObtenerIvaPortes(connection, codIvaPortes, transaction);
                var recargoPortes = aplicaRecargoEquivalencia ? resumenIvaBase.PrimerRecargo : 0m;
                resumenIvaBase.Acumular(ivaPortes, recargoPortes, importePorte, true);
                resumenIvaBase.CalcularBases(dto1, dto2, dto3, dtoPP);
            }

            // The guarantee retention is a percentage of BaseTotal returned on its own; it is not
            // subtracted from the invoice total below.
            var importeRetenGarantia = retencionGarantia && porcentajeRetenGarantia != 0m
                ? Redondear2(resumenIvaBase.BaseTotal * porcentajeRetenGarantia / 100m) : 0m;
            // Example: BaseTotal 1000 with 15 % IRPF gives a retention of 150.
            var importeRetencion = pctIrpfCalculo != 0m ? Redondear2(resumenIvaBase.BaseTotal * pctIrpfCalculo / 100m) : 0m;
            // Example: base 1000, VAT 210, no surcharge, 15 % IRPF gives 1060. When any of the
            // three exemption flags is set, VAT and surcharge are dropped and the total becomes
            // 1000 - 150 = 850.
            var totalFacturaConRetenciones = Redondear2(resumenIvaBase.BaseTotal + resumenIvaBase.IvaTotal + resumenIvaBase.RecargoTotal - importeRetencion);
            if (esComunitario || esExtraComunitario || esSujetoPasivo) totalFacturaConRetenciones = Redondear2(resumenIvaBase.BaseTotal - importeRetencion);
            // The services base is worked out from the lines together with the final BaseTotal,
            // after shipping has been included.
            var baseServicios = CalcularBaseServicios(connection, transaction, lineas, resumenIvaBase.BaseTotal);

            return new CuadroFiscalAlbaranes(clienteFactura, resumenIvaBase, dto1, dto2, dto3, dtoPP,
                aCuenta, retencionGarantia, importeRetenGarantia, pctIrpfCalculo,
                importeRetencion, totalFacturaConRetenciones, esComunitario, esExtraComunitario,
                esSujetoPasivo, baseServicios);
        }
    }
}
