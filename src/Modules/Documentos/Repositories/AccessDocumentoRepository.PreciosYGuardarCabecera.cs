/*
 * Resolves how a document's VAT is split into ledger entries, works out the price of a sales line
 * from rate tables and the article record, and saves a document header. Table and column names are
 * not fixed: each lookup first checks which of several candidate names exist in the connected
 * database, builds SQL only from those found, and passes values as numbered parameters. Row data
 * is read into case-insensitive dictionaries and read back as trimmed text through FirstValue.
 * GuardarCabecera tries an UPDATE keyed on party, number and, where resolved, the order flag and
 * invoice conditions. When no row changes, it inserts the header and updates the section counter.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Data;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository : IDocumentoRepository
    {
        // Resuelve los apuntes de IVA del asiento (cuenta + importe): cada tramo del desglose va a la cuenta de su
        // propio código de IVA. Si un tramo no tiene cuenta o la suma de los tramos no cuadra con el IVA del
        // documento, se aparca TODO en la cuenta de IVA de la empresa y se deja un aviso.
        //
        // AUTORREPERCUSIÓN: en compras, los códigos que se autorrepercuten añaden un apunte de soportado y otro
        // de repercutido por la cuota autorrepercutida.
        private static ApuntesDeIvaDelAsiento ResolverApuntesDeIva(
            DbConnection connection, DbTransaction? transaction, IEnumerable<(decimal TipoIva, decimal Base, decimal CuotaIva, decimal ImporteIva, string CodIva)> tramos,
            string cuentaIvaEmpresa, decimal ivaTotalDelAsiento, bool esCompra)
        {
            // Normales collects one entry per account and Autorrepercutidas collects the
            // self-charged pairs; the fallbacks below may empty either list again.
            var resultado = new ApuntesDeIvaDelAsiento();
            // Sums ordinary VAT per account, ignoring case, so tranches whose codes share an
            // account merge into one entry; for example, 21.00 and 4.00 on the same account give a
            // single 25.00.
            var importePorCuenta = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Running total of the ordinary VAT that found an account, compared with the
            // document's VAT after the loop.
            var soportadoRepercutido = 0m;
            // Reasons why a tranche could not be placed; any entry here forces the fallback to the
            // company account.
            var abstenciones = new List<string>();
            try
            {
                foreach (var tramo in tramos)
                {
                    var tipoIva = tramo.TipoIva;
                    var cuotaIva = tramo.CuotaIva;
                    // ImporteIva is what goes to the ledger entry, while CuotaIva is the base for
                    // the self-charged amount below.
                    var cuotaTramo = tramo.ImporteIva;
                    // A null or blank code skips the lookup, leaving cuentasCodigo null, so the
                    // tranche account comes from CuentaDelApunteDeIva with an empty code account.
                    var codIvaLinea = (tramo.CodIva ?? "").Trim();
                    CuentasDelCodigoDeIva? cuentasCodigo = null;
                    if (codIvaLinea.Length > 0)
                    {
                        // Queries the VAT table inside the caller's transaction; a code with no
                        // matching row also leaves cuentasCodigo null.
                        var codigoIva = ObtenerIvaParaLineaDesdeConexion(connection, codIvaLinea, transaction);
                        if (codigoIva != null)
                        {
                            cuentasCodigo = new CuentasDelCodigoDeIva
                            {
                                CodIva = codigoIva.CodIva,
                                SubcuentaCompras = codigoIva.SubcuentaCompras,
                                SubcuentaVentas = codigoIva.SubcuentaVentas,
                                PorcentajeAutorrepercusion = ParseDecimalEliminar(codigoIva.PorcentajeAutorrepercusion)
                            };
                        }
                    }

                    // Sales use the code's sales subaccount and purchases use its purchases
                    // subaccount; either becomes empty text when the code was not found.
                    var cuentaSoportada = !esCompra
                        ? cuentasCodigo?.SubcuentaVentas ?? ""
                        : cuentasCodigo?.SubcuentaCompras ?? "";
                    var cuentaDelTramo = CuentasDeIva.CuentaDelApunteDeIva(cuentaSoportada, cuentaIvaEmpresa);
                    // Tranches with zero VAT add nothing and raise no warning, even without an
                    // account, but they may still be self-charged below.
                    if (cuotaTramo != 0m)
                    {
                        if (string.IsNullOrWhiteSpace(cuentaDelTramo))
                        {
                            abstenciones.Add($"el tramo al {tipoIva}% no tiene cuenta de IVA");
                            // Skips accumulation for this tranche and also its self-charge check;
                            // this warning alone later sends the whole VAT to the company account.
                            continue;
                        }

                        importePorCuenta.TryGetValue(cuentaDelTramo, out var acumulado);
                        importePorCuenta[cuentaDelTramo] = acumulado + cuotaTramo;
                        soportadoRepercutido += cuotaTramo;
                    }

                    // Self-charging applies only to purchases; the code's percentage scales
                    // CuotaIva into the amount posted both as input and as output VAT.
                    if (esCompra && CuentasDeIva.SeAutorrepercute(cuentasCodigo) && cuentasCodigo != null)
                    {
                        var cuotaAutorrepercutida = CuentasDeIva.CuotaAutorrepercutida(cuotaIva, cuentasCodigo.PorcentajeAutorrepercusion);
                        var cuentaSoportadoTramo = CuentasDeIva.CuentaDelApunteDeIva(cuentasCodigo.SubcuentaCompras, cuentaIvaEmpresa);
                        // Both sides are needed: the input entry uses the purchases subaccount as
                        // passed through CuentaDelApunteDeIva, and the output entry uses the
                        // trimmed sales subaccount.
                        if (cuotaAutorrepercutida != 0m && !string.IsNullOrWhiteSpace(cuentaSoportadoTramo))
                        {
                            resultado.Autorrepercutidas.Add(new AutorrepercusionResuelta
                            {
                                CodIva = cuentasCodigo.CodIva,
                                CuentaSoportado = cuentaSoportadoTramo,
                                CuentaRepercutido = cuentasCodigo.SubcuentaVentas.Trim(),
                                Cuota = cuotaAutorrepercutida
                            });
                        }
                        else if (cuotaAutorrepercutida != 0m)
                        {
                            // A self-charged amount with no input account is reported, but the
                            // remaining tranches are still resolved.
                            abstenciones.Add("el código de IVA «" + cuentasCodigo.CodIva + "» se autorrepercute pero no tiene cuenta de IVA soportado");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Un fallo inesperado al resolver no tumba el guardado: vuelta al asiento de siempre.
                resultado.Normales.Clear();
                // Self-charged pairs found so far are dropped as well, so an exception yields at
                // most the single company-account entry.
                resultado.Autorrepercutidas.Clear();
                resultado.Aviso = "";
                return ApuntesDeSiempre(resultado, cuentaIvaEmpresa, ivaTotalDelAsiento);
            }

            // Both totals are compared after Redondear2. Example: tranches of 21.00 and 5.00
            // against a document VAT of 26.00 keep two entries; against 26.01 the split is
            // discarded and 26.01 goes to the company account.
            if (abstenciones.Count > 0 || Redondear2(soportadoRepercutido) != Redondear2(ivaTotalDelAsiento))
            {
                // A plain total mismatch leaves the warning empty; only unplaced tranches produce
                // a message, with each reason joined by semicolons.
                resultado.Aviso = abstenciones.Count > 0
                    ? "El IVA no se ha repartido por cuentas: " + string.Join("; ", abstenciones) + ". Se ha usado la cuenta de IVA de la empresa."
                    : "";
                // El troceo no coincide con el IVA del documento (o una cuenta no está informada):
                // se aparca todo en la cuenta de IVA de la empresa, como antes.
                var autorrepercutidas = resultado.Autorrepercutidas;
                // Unlike the exception path, this fallback keeps the self-charged pairs, copying
                // them onto the new result.
                var salidaSimple = ApuntesDeSiempre(new ApuntesDeIvaDelAsiento { Aviso = resultado.Aviso }, cuentaIvaEmpresa, ivaTotalDelAsiento);
                salidaSimple.Autorrepercutidas.AddRange(autorrepercutidas);
                return salidaSimple;
            }

            // Reached only when every nonzero tranche found an account and the sum matches; each
            // account becomes one entry with its total rounded.
            foreach (var cuenta in importePorCuenta)
            {
                resultado.Normales.Add(new ApunteDeIvaResuelto { Cuenta = cuenta.Key, Importe = Redondear2(cuenta.Value) });
            }

            return resultado;
        }

        /// <summary>
        /// Builds the single-entry posting by clearing the ordinary entries and adding one for the
        /// whole VAT on the trimmed company account. With zero VAT or a blank account the list
        /// stays empty. The amount is not rounded, and the warning and self-charged pairs already
        /// on salida are kept.
        /// </summary>
        private static ApuntesDeIvaDelAsiento ApuntesDeSiempre(ApuntesDeIvaDelAsiento salida, string cuentaIvaEmpresa, decimal ivaTotal)
        {
            salida.Normales.Clear();
            if (ivaTotal != 0 && !string.IsNullOrWhiteSpace(cuentaIvaEmpresa))
            {
                salida.Normales.Add(new ApunteDeIvaResuelto { Cuenta = cuentaIvaEmpresa.Trim(), Importe = ivaTotal });
            }

            return salida;
        }

        /// <summary>
        /// Reads one VAT code row and maps it into DocumentoIvaLineaInfo, trying each alias list
        /// per property. Returns null for a blank code, when neither table name exists, when no
        /// code column is found or when no row matches. The code is trimmed before comparing.
        /// </summary>
        private static DocumentoIvaLineaInfo? ObtenerIvaParaLineaDesdeConexion(DbConnection connection, string codIva, DbTransaction transaction = null)
        {
            if (string.IsNullOrWhiteSpace(codIva))
            {
                return null;
            }

            // Ivas is tried before IVAs, and the spelling found is the one used in the query.
            var tablaIva = ResolverTablaExistente(connection, "Ivas", "IVAs");
            if (string.IsNullOrWhiteSpace(tablaIva))
            {
                return null;
            }

            var camposIva = ObtenerCamposTabla(connection, tablaIva);
            string campoCodIva = ResolverCampoOpcional(camposIva, "CodIva", "CodIVA", "Codigo", "CodigoIva", "IVA");
            if (campoCodIva == null)
            {
                return null;
            }

            string sql = ConTope(
                $"SELECT TOP 1 * FROM {C(tablaIva)} WHERE {C(campoCodIva)} = ?", 1);

            using (var cmd = connection.CreateCommand())
            {
                // Runs inside the caller's transaction when one is given; with null the command is
                // not enlisted in any.
                cmd.Transaction = transaction;
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                var idx = 1;
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(idx++), codIva.Trim());
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader == null || !reader.Read())
                    {
                        return null;
                    }

                    // Only the first matching row is read. FirstValue then picks the first alias
                    // with non-blank text, so a row with both Porcentaje and Iva columns reports
                    // Porcentaje.
                    var row = ReaderToDictionary(reader);
                    return new DocumentoIvaLineaInfo
                    {
                        CodIva = FirstValue(row, "CodIva", "CodIVA", "Codigo", "CodigoIva", "IVA"),
                        Descripcion = FirstValue(row, "Descripcion", "Descripción", "Nombre", "Texto"),
                        Porcentaje = FirstValue(row, "Porcentaje", "PorcentajeIva", "Tipo", "Iva", "IVA", "Valor"),
                        Recargo = FirstValue(row, "Recargo", "RE", "RecargoEquivalencia"),
                        SubcuentaCompras = FirstValue(row, "SubcuentaCompras", "SubCuentaCompras", "CuentaCompras"),
                        SubcuentaVentas = FirstValue(row, "SubcuentaVentas", "SubCuentaVentas", "CuentaVentas"),
                        PorcentajeAutorrepercusion = FirstValue(row, "IvaAutorrepercutido", "AutoRepercusion", "PorcentajeAutorrepercusion")
                    };
                }
            }
        }

        /// <summary>
        /// Chooses a sales line's price, commission and a label of where the price came from, in
        /// this order: client and group rate rows ranked by OrdenDePrecio; the article's price for
        /// the header's rate type when it is set and nonzero; PVP1, PrecioVenta, Precio or PVP; the
        /// VAT-inclusive columns; and finally "0". Both fallbacks after the rate rows take the
        /// commission from the article.
        /// </summary>
        private static (string Precio, string Comision, string Origen) ResolverPrecioLinea(DbConnection connection, Dictionary<string, object?> articulo, string codArticulo, string codCliente, string tipoTarifa)
        {
            // Family and subfamily codes let rate rows defined for a whole family or subfamily
            // match this article.
            var codFamiliaArticulo = FirstValue(articulo, "CodFamilia", "CodFamil", "Familia");
            var codSubFamiliaArticulo = FirstValue(articulo, "CodSubFamil", "CodSubFamilia", "CodSubFam", "Subfamilia");

            // Las tarifas del cliente y las de su grupo se ordenan por niveles y se elige la de arriba;
            // el nivel elegido viaja en el Origen.
            var tarifasDelCliente = BuscarFilasDeTarifa(connection, codCliente, codArticulo, codFamiliaArticulo, codSubFamiliaArticulo);
            var grupoClienteResolucion = ObtenerGrupoCliente(connection, codCliente);
            // A client with no group, or a blank client code, gives an empty group list, so only
            // the client's own rows are ranked.
            var tarifasDelGrupo = string.IsNullOrWhiteSpace(grupoClienteResolucion) ? new List<SolvaDor.Shared.Datos.FilaDeTarifa>() : BuscarFilasDeTarifa(connection, grupoClienteResolucion, codArticulo, codFamiliaArticulo, codSubFamiliaArticulo);
            var elegido = SolvaDor.Shared.Datos.OrdenDePrecio.Elegir(tarifasDelCliente, tarifasDelGrupo, codArticulo, codFamiliaArticulo, codSubFamiliaArticulo);
            if (elegido != null)
            {
                return (elegido.Precio, elegido.Comision, SolvaDor.Shared.Datos.OrdenDePrecio.Origen(elegido.Nivel));
            }

            var precioPorTarifa = ObtenerPrecioArticuloPorTarifa(articulo, tipoTarifa);
            if (!string.IsNullOrWhiteSpace(precioPorTarifa) && !EsCeroDocumento(precioPorTarifa))
            {
                return (precioPorTarifa, FirstValue(articulo, "Comision", "Comisión"), "Tarifa cliente");
            }

            var precioPorDefecto = FirstValue(articulo, "PVP1", "PrecioVenta", "Precio", "PVP");
            // A zero or blank base price falls back to the VAT-inclusive columns; if those are
            // also blank, the price becomes "0".
            if (string.IsNullOrWhiteSpace(precioPorDefecto) || EsCeroDocumento(precioPorDefecto))
            {
                precioPorDefecto = FirstValue(articulo, "PVP+Iva", "PVP+IVA", "PVPIVA");
            }

            return ((string.IsNullOrWhiteSpace(precioPorDefecto) ? "0" : precioPorDefecto), FirstValue(articulo, "Comision", "Comisión"), "Precio articulo");
        }

        /// <summary>
        /// Returns the client's trimmed group code, or empty text when the code is blank, the
        /// Clientes table or either column is missing, no row matches, or the stored value is null.
        /// </summary>
        private static string ObtenerGrupoCliente(DbConnection connection, string codCliente)
        {
            if (string.IsNullOrWhiteSpace(codCliente))
            {
                return string.Empty;
            }

            var tabla = ResolverTablaExistente(connection, "Clientes");
            if (string.IsNullOrWhiteSpace(tabla))
            {
                return string.Empty;
            }

            var campos = ObtenerCamposTabla(connection, tabla);
            var campoCodCliente = ResolverCampoOpcional(campos, "CodCliente", "CodigoCliente", "Cliente");
            // The group column may be named CodGrupo, Grupo or CodTipoCliente, and the first one
            // present wins.
            var campoGrupo = ResolverCampoOpcional(campos, "CodGrupo", "Grupo", "CodTipoCliente");
            if (campoCodCliente == null || campoGrupo == null)
            {
                return string.Empty;
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                    ConTope($"SELECT TOP 1 {C(campoGrupo)} FROM {C(tabla)} WHERE {C(campoCodCliente)} = ?", 1));
                var idx = 1;
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(idx++), codCliente.Trim());
                var value = cmd.ExecuteScalar();
                return value != null && value != DBNull.Value ? value.ToString()?.Trim() ?? string.Empty : string.Empty;
            }
        }

        /// <summary>
        /// Collects the rate rows of one client or group code that match the article by code,
        /// family or subfamily. Returns an empty list when the code is blank, the Tarifas table or
        /// its client/group or price column is missing, or no match condition was built.
        /// </summary>
        private static List<SolvaDor.Shared.Datos.FilaDeTarifa> BuscarFilasDeTarifa(DbConnection connection, string codCliGru, string codArticulo, string codFamiliaArticulo, string codSubFamiliaArticulo)
        {
            var filas = new List<SolvaDor.Shared.Datos.FilaDeTarifa>();
            if (string.IsNullOrWhiteSpace(codCliGru))
            {
                return filas;
            }

            var tablaTarifas = ResolverTablaExistente(connection, "Tarifas");
            if (string.IsNullOrWhiteSpace(tablaTarifas))
            {
                return filas;
            }

            var camposTarifa = ObtenerCamposTabla(connection, tablaTarifas);
            string campoTarCodArticulo = ResolverCampoOpcional(camposTarifa, "CodArticulo", "CodigoArticulo", "Articulo");
            string campoTarCodCliGru = ResolverCampoOpcional(camposTarifa, "CodCliGru", "CodCliente", "CodGrupo", "Cliente", "Grupo");
            string campoTarPrecio = ResolverCampoOpcional(camposTarifa, "Precio", "PVP", "PrecioVenta");
            if (campoTarCodCliGru == null || campoTarPrecio == null)
            {
                return filas;
            }

            string campoTarCodFamilia = ResolverCampoOpcional(camposTarifa, "CodFamilia", "CodFamil", "Familia");
            string campoTarCodSubFamilia = ResolverCampoOpcional(camposTarifa, "CodSubFamilia", "CodSubFamil", "CodSubFam", "Subfamilia");
            var condiciones = new List<string>();
            // The client/group value must come first because its placeholder comes first in the
            // WHERE; each condition added below appends its value in the same order.
            var valores = new List<object>
            {
                codCliGru.Trim()
            };

            // Whether a condition is added for a missing column or a blank value is decided inside
            // AgregarCondicionCoincidenciaTarifa, which fills both lists together.
            AgregarCondicionCoincidenciaTarifa(campoTarCodArticulo, codArticulo, condiciones, valores);
            AgregarCondicionCoincidenciaTarifa(campoTarCodFamilia, codFamiliaArticulo, condiciones, valores);
            AgregarCondicionCoincidenciaTarifa(campoTarCodSubFamilia, codSubFamiliaArticulo, condiciones, valores);
            // With no condition the OR group would be empty, so no query is run.
            if (condiciones.Count == 0)
            {
                return filas;
            }

            // Selects rows for the client or group that match any of the article, family or
            // subfamily conditions; OrdenDePrecio later decides which level wins.
            var sql = $"SELECT * FROM {C(tablaTarifas)} WHERE {C(campoTarCodCliGru)} = ? AND ({string.Join(" OR ", condiciones)})";
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                for (var i = 0; i < valores.Count; i++)
                {
                    // Parameter names are numbered from 1 so they line up with the numbered
                    // placeholders.
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valores[i]);
                }

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader != null && reader.Read())
                    {
                        var row = ReaderToDictionary(reader);
                        // Columns not found in the table are stored as empty text; commission and
                        // line discount are read by fixed aliases.
                        filas.Add(new SolvaDor.Shared.Datos.FilaDeTarifa(
                            campoTarCodArticulo == null ? string.Empty : FirstValue(row, campoTarCodArticulo),
                            campoTarCodFamilia == null ? string.Empty : FirstValue(row, campoTarCodFamilia),
                            campoTarCodSubFamilia == null ? string.Empty : FirstValue(row, campoTarCodSubFamilia),
                            FirstValue(row, campoTarPrecio),
                            FirstValue(row, "Comision", "Comisión"),
                            FirstValue(row, "DtoLinea", "DescuentoLinea", "Dto")));
                    }
                }
            }

            return filas;
        }

        /// <summary>
        /// Maps the header's rate type to one article price column: 1 to 4 choose PVP1 to PVP4, and
        /// I (any case, trimmed) chooses the VAT-inclusive price. Anything else, null included,
        /// gives empty text.
        /// </summary>
        private static string ObtenerPrecioArticuloPorTarifa(Dictionary<string, object?> articulo, string tipoTarifa)
        {
            var tarifa = (tipoTarifa ?? string.Empty).Trim().ToUpperInvariant();
            return tarifa switch
            {
                "1" => FirstValue(articulo, "PVP1"),
                "2" => FirstValue(articulo, "PVP2"),
                "3" => FirstValue(articulo, "PVP3"),
                "4" => FirstValue(articulo, "PVP4"),
                "I" => FirstValue(articulo, "PVP+Iva", "PVP+IVA", "PVPIVA"),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Copies the current row into a case-insensitive dictionary keyed by column name, storing
        /// database nulls as null; a repeated column name keeps the last value.
        /// </summary>
        private static Dictionary<string, object?> ReaderToDictionary(DbDataReader reader)
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            return row;
        }

        /// <summary>
        /// Returns the first candidate, in the given order, that exists as a table ignoring case,
        /// spelled as in the candidate list; returns empty text when none exist. Each call asks
        /// DbEngineHelper for the table names again.
        /// </summary>
        private static string ResolverTablaExistente(DbConnection connection, params string[] candidates)
        {
            var tablas = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(connection), StringComparer.OrdinalIgnoreCase);
            return candidates.FirstOrDefault(tablas.Contains) ?? string.Empty;
        }

        /// <summary>
        /// Returns the column name as stored in campos for the first alias present, ignoring case,
        /// so earlier aliases take priority; returns null when none match. A null alias never
        /// matches.
        /// </summary>
        private static string ResolverCampoOpcional(HashSet<string> campos, params string[] aliases)
        {
            foreach (var alias in aliases)
            {
                var match = campos.FirstOrDefault(c => c.Equals(alias, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(match))
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the text of the first named column that exists, is not null and is not blank
        /// after trimming; a column holding only spaces falls through to the next name. Dates at
        /// midnight are written as dd/MM/yyyy, and other dates add HH:mm:ss. Returns empty text
        /// when no name qualifies.
        /// </summary>
        private static string FirstValue(Dictionary<string, object?> row, params string[] names)
        {
            foreach (var name in names)
            {
                if (row.TryGetValue(name, out var value) && value != null && value != DBNull.Value)
                {
                    var text = value is DateTime dt
                        ? (dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("dd/MM/yyyy") : dt.ToString("dd/MM/yyyy HH:mm:ss"))
                        : (value.ToString()?.Trim() ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A save counts as an order when the document context mentions pedido, or when the
        /// configuration uses the order flag and its value is set.
        /// </summary>
        private static bool ContextoGuardarEsPedido(DocumentoConfig config)
        {
            return ContextoDocumento(config).Contains("pedido", StringComparison.OrdinalIgnoreCase)
                || (config.UsaCampoPedido && config.ValorPedido);
        }

        /// <summary>
        /// A save counts as a quote when the context mentions presup or prev, or when the order
        /// flag is used but unset.
        /// </summary>
        private static bool ContextoGuardarEsPresupuesto(DocumentoConfig config)
        {
            var contexto = ContextoDocumento(config);
            return contexto.Contains("presup", StringComparison.OrdinalIgnoreCase)
                || contexto.Contains("prev", StringComparison.OrdinalIgnoreCase)
                || (config.UsaCampoPedido && !config.ValorPedido);
        }

        /// <summary>
        /// An order wins over a quote when both tests match. The last line is reached only when
        /// UsaCampoPedido is false, since otherwise one of the two tests has already returned; so
        /// it yields null, and no order column is written or filtered.
        /// </summary>
        private static bool? ResolverValorPedidoParaGuardar(DocumentoConfig config)
        {
            if (ContextoGuardarEsPedido(config))
            {
                return true;
            }

            if (ContextoGuardarEsPresupuesto(config))
            {
                return false;
            }

            return config.UsaCampoPedido ? config.ValorPedido : null;
        }

        /// <summary>
        /// Saves the header fields by updating the existing row and, when no row was updated,
        /// inserting it and advancing the section counter. registrarVitacora controls the activity
        /// log, and esAltaParaVitacora overrides whether the entry is logged as a creation or a
        /// change.
        /// </summary>
        public void GuardarCabecera(DocumentoConfig config, DocumentoCabecera cabecera, bool registrarVitacora = true, bool? esAltaParaVitacora = null)
        {
            using (var connection = CrearConexion())
            {
                connection.Open();
                // VERI*FACTU: una factura de cliente emitida es inalterable; se corrige con una rectificativa.
                if (config.EsFactura && !EsDocumentoProveedor(config))
                {
                    // Any customer invoice stops here before a column is read, so the invoice
                    // branch further down only runs for supplier invoices.
                    throw new InvalidOperationException("Esta factura ya está emitida y no se puede modificar (VERI*FACTU: una factura emitida es inalterable). Si hay que corregirla, usa \"Rectificar factura\".");
                }

                // Column names are read once and reused for every SET, every WHERE and the
                // possible insert.
                var columns = ObtenerCamposTabla(connection, config.TablaCabecera);
                var campoNumero = ResolverCampoNumeroCabeceraParaGuardar(columns, config);
                var campoCliente = ResolverCampoTercero(columns);
                // These number fields feed the flexible WHERE, and one number value per field is
                // added below.
                var camposNumeroBorrado = ResolverCamposNumeroBorrado(columns, campoNumero);
                // Campo opcional cuyo nombre varía (Pedido / EsPedido).
                string campoPedidoResuelto = ResolverCampoOpcional(columns, config.CampoPedido, "Pedido", "EsPedido");

                // setClauses and setValues must stay in step, because the values are bound in the
                // same order as the clauses.
                var setClauses = new List<string>();
                var setValues = new List<object>();

                AddSetIfExists(columns, setClauses, setValues, "CodAlmacen", cabecera.CodAlmacen);
                AddSetIfExists(columns, setClauses, setValues, "CodRepresentante", cabecera.CodRepresentante);
                AddSetIfExists(columns, setClauses, setValues, "CodTecnico", cabecera.CodTecnico);
                AddSetIfExists(columns, setClauses, setValues, "TipoTarifa", cabecera.TipoTarifa);
                AddSetIfExists(columns, setClauses, setValues, "DescuentoEnLinea", cabecera.DescuentoEnLinea);
                AddSetIfExists(columns, setClauses, setValues, "DescuentoComercial", cabecera.DescuentoComercial);
                AddSetIfExists(columns, setClauses, setValues, "DescuentoPP", ParseNumberOrDbNull(cabecera.DescuentoPP));
                AddSetIfExists(columns, setClauses, setValues, "CodFormaPago", cabecera.CodFormaPago);
                AddSetIfExists(columns, setClauses, setValues, "CodTipoPago", cabecera.CodTipoPago);
                // La columna puede venir corta: se amplía para que quepa la cuenta bancaria completa.
                DbEngineHelper.AsegurarLongitudCampoTexto(connection, config.TablaCabecera, "CodCuentaBancaria", Math.Max(20, (cabecera.CodCuentaBancaria ?? "").Length));
                AddSetIfExists(columns, setClauses, setValues, "CodCuentaBancaria", cabecera.CodCuentaBancaria);
                AddSetIfExists(columns, setClauses, setValues, "CodMoneda", cabecera.CodMoneda);
                AddSetIfExists(columns, setClauses, setValues, "CodIva", cabecera.CodIva);
                AddSetIfExists(columns, setClauses, setValues, "CodDireccion", cabecera.CodDireccion);
                AddSetIfExists(columns, setClauses, setValues, "CodDireccionEnvio", cabecera.CodDireccionEnvio);
                AddSetIfExists(columns, setClauses, setValues, "Destinatario", cabecera.Destinatario);
                AddSetIfExists(columns, setClauses, setValues, "Direccion", cabecera.Direccion);
                AddSetIfExistsAny(columns, setClauses, setValues, cabecera.CodPostal, "CodPostal", "CodigoPostal");
                AddSetIfExists(columns, setClauses, setValues, "Provincia", cabecera.Provincia);
                AddSetIfExistsAny(columns, setClauses, setValues, cabecera.CodPais, "CodPais", "Pais");
                AddSetIfExists(columns, setClauses, setValues, "CodAgenciaTransporte", cabecera.CodAgenciaTransporte);
                AddSetIfExists(columns, setClauses, setValues, "TipoPortes", cabecera.TipoPortes);
                AddSetIfExists(columns, setClauses, setValues, "ImportePorte", ParseNumberOrDbNull(cabecera.ImportePorte));
                AddSetIfExists(columns, setClauses, setValues, "Bultos", ParseNumberOrDbNull(cabecera.Bultos));
                AddSetIfExists(columns, setClauses, setValues, "Peso", ParseNumberOrDbNull(cabecera.Peso));
                AddSetIfExists(columns, setClauses, setValues, "Volumen", ParseNumberOrDbNull(cabecera.Volumen));
                AddSetIfExists(columns, setClauses, setValues, "CodContacto", cabecera.CodContacto);
                // The same remarks text is offered to three column spellings so whichever one the
                // table has receives it.
                AddSetIfExists(columns, setClauses, setValues, "Observacions", cabecera.Observacions);
                AddSetIfExists(columns, setClauses, setValues, "Observaciones", cabecera.Observacions);
                AddSetIfExists(columns, setClauses, setValues, "Observaciones1", cabecera.Observacions);
                AddSetIfExists(columns, setClauses, setValues, "RetencionGarantia", cabecera.RetencionGarantia);
                AddSetIfExists(columns, setClauses, setValues, "PorCientoRetenGarantia", ParseNumberOrDbNull(cabecera.PorCientoRetenGarantia));
                AddSetIfExists(columns, setClauses, setValues, "Comunitario", cabecera.Comunitario);
                AddSetIfExists(columns, setClauses, setValues, "ExtraComunitario", cabecera.ExtraComunitario);
                AddSetIfExists(columns, setClauses, setValues, "SujetoPasivo", cabecera.SujetoPasivo);
                AddSetIfExists(columns, setClauses, setValues, CampoDescripcionOperacionFactura, cabecera.DescripcionOperacion);
                // Null leaves the order column untouched; true or false is written to the
                // configured column and to the Pedido and EsPedido spellings.
                var resolverPedido = ResolverValorPedidoParaGuardar(config);
                if (resolverPedido.HasValue)
                {
                    AddSetIfExists(columns, setClauses, setValues, config.CampoPedido, resolverPedido.Value);
                    AddSetIfExists(columns, setClauses, setValues, "Pedido", resolverPedido.Value);
                    AddSetIfExists(columns, setClauses, setValues, "EsPedido", resolverPedido.Value);
                }

                if (setClauses.Count == 0)
                {
                    // With nothing to set there is no UPDATE and also no insert, so a header with
                    // no matching columns is never created here.
                    return;
                }

                // Matches by party and by number; CrearWhereNumeroFlexible receives the number
                // fields, and one value per field is added next.
                var whereClauses = new List<string> { $"{C(campoCliente)} = ?", CrearWhereNumeroFlexible(camposNumeroBorrado) };
                var whereValues = new List<object>
                {
                    cabecera.CodCliente
                };
                // The number is sent as invariant-culture text, with the same value repeated for
                // each number field.
                whereValues.AddRange(camposNumeroBorrado.Select(_ => cabecera.Numero.ToString(CultureInfo.InvariantCulture)));

                // Also filters by the order flag, so an order and a quote with the same party and
                // number stay separate rows.
                if (campoPedidoResuelto != null && resolverPedido.HasValue)
                {
                    whereClauses.Add($"{C(campoPedidoResuelto)} = ?");
                    whereValues.Add(resolverPedido.Value);
                }

                // Reached only for supplier invoices; section and credit-note conditions narrow
                // the match before VerificarFacturaUnica receives it.
                if (config.EsFactura)
                {
                    AgregarCondicionesFactura(columns, cabecera, whereClauses, whereValues);
                    VerificarFacturaUnica(connection, config, cabecera, whereClauses, whereValues);
                }

                // Placeholders appear SET first and WHERE second, so parameters are bound in that
                // same order below.
                string sql = $"UPDATE {C(config.TablaCabecera)} SET {string.Join(", ", setClauses)} WHERE {string.Join(" AND ", whereClauses)}";
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
                    int params_idx = 1;
                    foreach (var value in setValues)
                    {
                        // Null values are sent as DBNull, which stores a database null in that
                        // column.
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(params_idx++), value ?? DBNull.Value);
                    }
                    foreach (var value in whereValues)
                    {
                        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(params_idx++), value ?? DBNull.Value);
                    }

                    int updated;
                    try
                    {
                        updated = cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex) when (DbEngineHelper.EsErrorDeCampoDemasiadoPequeno(ex))
                    {
                        // Column names are recovered from each clause by cutting at '=' and
                        // stripping bracket and quote characters, so they pair with setValues when
                        // explaining which value is too long.
                        var campos = setClauses.Select(c => c.Split('=')[0].Trim().Trim('[', ']', '"', '`')).ToList();
                        string detalle = DbEngineHelper.ExplicarCampoDemasiadoPequeno(connection, config.TablaCabecera, campos, setValues);
                        if (detalle.Length == 0)
                        {
                            // Without a detail the original exception is rethrown unchanged;
                            // otherwise it is wrapped with the detail appended to its message.
                            throw;
                        }

                        throw new InvalidOperationException(ex.Message + " " + detalle, ex);
                    }

                    if (registrarVitacora)
                    {
                        var tipoDocumentoLog = AccessVitacoraRepository.ObtenerNombreTipoDocumento(config);
                        var descripcion = $"{tipoDocumentoLog} Nº {cabecera.Numero} (Cliente {cabecera.CodCliente}, Sección {cabecera.Seccion})";
                        // No updated row means the header does not exist yet; it is inserted with
                        // the same columns, and the section counter may advance.
                        if (updated == 0)
                        {
                            InsertarCabeceraFisica(connection, config, columns, campoCliente, campoNumero, cabecera);
                            ActualizarNumeradorSeccionSiProcede(connection, config, cabecera);
                        }

                        // Without an explicit flag, the entry is logged as a creation exactly when
                        // the UPDATE changed no row.
                        if (esAltaParaVitacora ?? updated == 0)
                        {
                            _vitacora.Registrar(VitacoraAccion.Alta, config, "Alta de " + descripcion);
                        }
                        else
                        {
                            _vitacora.Registrar(VitacoraAccion.Modificacion, config, "Modificación de " + descripcion);
                        }

                        return;
                    }

                    // Same insert as above, for saves that skip the activity log.
                    if (updated == 0)
                    {
                        InsertarCabeceraFisica(connection, config, columns, campoCliente, campoNumero, cabecera);
                        ActualizarNumeradorSeccionSiProcede(connection, config, cabecera);
                    }
                }
            }
        }

        // Condiciones de sección y rectificativa que identifican la factura.
        private static void AgregarCondicionesFactura(HashSet<string> campos, DocumentoCabecera cabecera, List<string> where, List<object> whereValues)
        {
            // Section is compared through ExpresionTextoTolerante, and only when both the column
            // and the header's section exist.
            var campoSeccion = ResolverCampoOpcional(campos, "Seccion", "Sección");
            if (campoSeccion != null && !string.IsNullOrWhiteSpace(cabecera.Seccion))
            {
                where.Add(DbEngineHelper.ExpresionTextoTolerante(campoSeccion) + " = ?");
                whereValues.Add(cabecera.Seccion.Trim());
            }

            var campoRectificativa = ResolverCampoOpcional(campos, "Rectificativa");
            if (campoRectificativa != null)
            {
                // A credit note must have the flag set; an ordinary invoice matches false or a
                // null flag, so rows never given the flag still count as ordinary.
                if (cabecera.Rectificativa)
                {
                    where.Add($"{C(campoRectificativa)} = ?");
                    whereValues.Add(true);
                }
                else
                {
                    where.Add($"({C(campoRectificativa)} = ? OR {C(campoRectificativa)} IS NULL)");
                    whereValues.Add(false);
                }
            }
        }
    }
}
