using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using SolvaDor.Modules.Clientes.Models;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Repositories
{
    public partial class AccessDocumentoRepository
    {
        /// <summary>
        /// Emite una factura sustitutiva (tipo F3 de VERI*FACTU) a nombre de un cliente.
        /// Sustituye a los tickets indicados, que se relacionan en la cadena de
        /// facturas sustituidas. Si no hay tickets que sustituir, no hay F3.
        ///
        /// A propósito NO toca nada contable ni de cartera: no genera asiento ni recibo,
        /// porque los tickets ya se cobraron y contabilizaron al hacerse.
        ///
        /// Los importes se SUMAN tal cual están en cada ticket (base, cuota y recargo),
        /// sin recalcular: la factura es la suma de los tickets que sustituye.
        ///
        /// Un ticket que ya ha sustituido otra factura no se puede llevar a esta.
        /// </summary>
        /// <returns>El número y el id oficial de la factura sustitutiva.</returns>
        public (int NumFactura, string NumeroOficial) CrearFacturaSustitutiva(
            string codCliente,
            string seccion,
            DateTime fechaFactura,
            IReadOnlyList<TicketParaSustituir> tickets,
            string observaciones)
        {
            if (string.IsNullOrWhiteSpace(codCliente))
                throw new InvalidOperationException("No se puede hacer la factura: falta el cliente a cuyo nombre va.");

            ExigirLaFechaDeLaFacturaDeCliente(fechaFactura);

            // Las reglas de qué se puede sustituir están en FacturaSustitutiva.
            string porqueNo = FacturaSustitutiva.PorQueNoSePuedeSustituir(tickets, fechaFactura);
            if (porqueNo != null)
                throw new InvalidOperationException(porqueNo);

            // A blank section falls back to section "0". Numbering, the search for a free number
            // and the counter all use this same value.
            string seccionObjetivo = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion.Trim();

            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            string tablaFacturas = ResolverTablaExistente(connection, "VenFacturas");
            if (string.IsNullOrWhiteSpace(tablaFacturas))
                throw new InvalidOperationException("No se ha encontrado la tabla VenFacturas.");

            var columnasFacturas = ObtenerCamposTabla(connection, tablaFacturas);

            // A null context means the company does not declare to VERI*FACTU. This invoice is
            // refused in that case.
            var contextoNumeracionOficial = PrepararNumeracionOficial(connection, esProveedor: false);

            if (contextoNumeracionOficial == null)
                throw new InvalidOperationException(
                    "Esta empresa no está en modo VERI*FACTU. Una factura sustitutiva solo tiene sentido cuando los tickets se declaran a la AEAT: sin eso, haz una factura normal.");

            // The column is widened before the INSERT so that observations up to 255 characters
            // fit.
            DbEngineHelper.AsegurarLongitudCampoTexto(connection, tablaFacturas, "Observaciones1", 255);

            int numeroPropuesto = ObtenerSiguienteNumeroDocumentoDesdeConexion(
                connection,
                DocumentoConfig.FacturaCliente,
                seccionObjetivo);

            // Zero or a negative number means no counter could be found for the section.
            if (numeroPropuesto <= 0)
                throw new InvalidOperationException("No se ha podido obtener el número de la factura sustitutiva.");

            // Las direcciones del cliente para rellenar la factura:
            var direccionesCliente = ObtenerDireccionesTercero(codCliente);

            using var transaction = connection.BeginTransaction();

            try
            {
                // The turn is taken before looking for a free number, so that no other till can
                // take the same number between the check and the INSERT. That is why the proposed
                // number is worked out again straight after this.
                CogerElTurnoSiEsVenta(connection, transaction, contextoNumeracionOficial);
                // Con el turno ya cogido, el número "siguiente" puede estar ya usado en la tabla.
                numeroPropuesto = PrimerNumeroDeFacturaLibreConElTurno(
                    connection, transaction, tablaFacturas, seccionObjetivo, numeroPropuesto);

                // Otro puesto puede haber sustituido alguno de los tickets mientras se elegían.
                foreach (var ticket in tickets)
                {
                    // This check runs inside the transaction and after taking the turn, because
                    // the earlier check in FacturaSustitutiva ran before either. An empty string
                    // means the ticket has no substitute yet. Any match aborts the whole invoice,
                    // not just that ticket.
                    string sustituta = AccessSustitucionesRepository.SustitutaDe(connection, transaction, ticket.NumSerieFactura);
                    if (sustituta.Length > 0)
                        throw new InvalidOperationException(
                            $"El ticket {ticket.NumSerieFactura} lo acaba de sustituir la factura {sustituta} " +
                            "(desde otro puesto, mientras elegías). No se ha hecho nada.");
                }

                // Suma de los DESGLOSES de cada ticket, tipo a tipo (no un total libre).
                var desglose = SumarDesgloseDeTickets(connection, transaction, tablaFacturas, tickets);

                // The breakdown is empty when every line of every chosen ticket is zero.
                if (desglose.Count == 0)
                    throw new InvalidOperationException("Los tickets elegidos no tienen ningún importe.");

                // Totals are rounded after summing the already summed lines, not line by line. For
                // example, bases of 100.00 and 20.00 with VAT of 21.00 and 2.00 give a total of
                // 143.00.
                decimal totalBase = Redondear2(desglose.Sum(t => t.Base));
                decimal totalCuota = Redondear2(desglose.Sum(t => t.Cuota));
                decimal totalRecargo = Redondear2(desglose.Sum(t => t.CuotaRecargo));
                decimal totalFactura = Redondear2(totalBase + totalCuota + totalRecargo);

                // Los datos FISCALES del cliente vienen de su FICHA y no del ticket de caja
                // (ver DestinatarioFactura.DesdeFicha): la factura sustitutiva existe PORQUE el
                // ticket no trae identificación.
                Dictionary<string, object?>? clienteFisico =
                    LeerTerceroFisico(connection, transaction, "Clientes", "CodCliente", codCliente)
                    ?? throw new InvalidOperationException("No se encuentra el cliente " + codCliente + ".");

                // All fiscal data comes from the customer record. The ticket data is never used
                // for it.
                DestinatarioFactura destinatario =
                    SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu.DestinatarioFactura.DesdeFicha(clienteFisico);

                string nombreFactura = destinatario.NombreFiscal;

                List<string> columnas = new List<string>();
                List<object?> valores = new List<object?>();

                // Tipo "N" = factura normal: F3 sustituye a uno o varios documentos originales.
                AddInsertIfExists(columnasFacturas, columnas, valores, "TipoFactura", "N");

                AddInsertIfExists(columnasFacturas, columnas, valores, "CodCliente", codCliente.Trim());
                // Both possible columns for the invoice number receive the same value. Only the
                // ones that exist in the table are written.
                AddInsertIfExists(columnasFacturas, columnas, valores, "NumFactura", numeroPropuesto.ToString(CultureInfo.InvariantCulture));
                AddInsertIfExists(columnasFacturas, columnas, valores, "NFactura", numeroPropuesto.ToString(CultureInfo.InvariantCulture));
                AddInsertIfExists(columnasFacturas, columnas, valores, "Seccion", seccionObjetivo);
                AddInsertIfExists(columnasFacturas, columnas, valores, "FechaFactura", fechaFactura);
                AddInsertIfExists(columnasFacturas, columnas, valores, "NombreFiscal", nombreFactura);
                AddInsertIfExists(columnasFacturas, columnas, valores, "NombreCliente", nombreFactura);
                AddInsertIfExists(columnasFacturas, columnas, valores, "NIF", destinatario.Nif);

                DireccionCliente? dirDefecto = SeleccionarDireccionPorDefecto(direccionesCliente, FirstValue(clienteFisico, "CodDireccion"));
                string paisFactura = destinatario.CodigoPais;
                // The customer's fiscal country takes priority. The country of the default address
                // is used only when that one is blank.
                if (string.IsNullOrWhiteSpace(paisFactura)) paisFactura = dirDefecto?.CodPais ?? string.Empty;

                AddInsertIfExists(columnasFacturas, columnas, valores, "Pais", paisFactura);
                AddInsertIfExists(columnasFacturas, columnas, valores, "CodPais", paisFactura);
                AddInsertIfExists(columnasFacturas, columnas, valores, "IntraComunitario", destinatario.Comunitario);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Intracomunitario", destinatario.Comunitario);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Comunitario", destinatario.Comunitario);
                AddInsertIfExists(columnasFacturas, columnas, valores, "ExtraComunitario", destinatario.Extracomunitario);

                // La naturaleza fiscal de la ficha del cliente también va a la factura.
                AddInsertIfExists(columnasFacturas, columnas, valores, "SujetoPasivo", ToBool(FirstValue(clienteFisico, "SujetoPasivo")));
                AddInsertIfExists(columnasFacturas, columnas, valores, "ModoIva", ToBool(FirstValue(clienteFisico, "ModoIva")));

                // Datos postales: los de la ficha del cliente y, lo que falte, de su
                // dirección por defecto.
                string direccionDoc = FirstValue(clienteFisico, "Direccion", "Dirección", "Domicilio", "DireccionFiscal")
                    is string d0 && !string.IsNullOrWhiteSpace(d0) ? d0 : (dirDefecto?.Direccion ?? string.Empty);
                string cpDoc = FirstValue(clienteFisico, "CodPostal", "CodigoPostal", "CP")
                    is string cp0 && !string.IsNullOrWhiteSpace(cp0) ? cp0 : (dirDefecto?.CodPostal ?? string.Empty);
                string poblDoc = FirstValue(clienteFisico, "Poblacion", "Población", "Ciudad")
                    is string p0 && !string.IsNullOrWhiteSpace(p0) ? p0 : (dirDefecto?.Poblacion ?? string.Empty);
                string provDoc = FirstValue(clienteFisico, "Provincia")
                    is string pr0 && !string.IsNullOrWhiteSpace(pr0) ? pr0 : (dirDefecto?.Provincia ?? string.Empty);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Direccion", direccionDoc);
                AddInsertIfExists(columnasFacturas, columnas, valores, "CodigoPostal", cpDoc);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Poblacion", poblDoc);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Provincia", provDoc);
                AddInsertIfExists(columnasFacturas, columnas, valores, "CodMoneda", "EUR");
                AddInsertIfExists(columnasFacturas, columnas, valores, "Cambio", 1d);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Bruto", Convert.ToDouble(totalBase, CultureInfo.InvariantCulture));
                AddInsertIfExists(columnasFacturas, columnas, valores, "Total", Convert.ToDouble(totalFactura, CultureInfo.InvariantCulture));
                // The invoice is stored as not posted, and no entry or receipt is created for it.
                AddInsertIfExists(columnasFacturas, columnas, valores, "Contabilizada", false);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Observaciones1", observaciones ?? string.Empty);
                AddInsertIfExists(columnasFacturas, columnas, valores, "Observaciones", observaciones ?? string.Empty);

                // Los DESGLOSES: hasta tres, sumados de los tickets que sustituye.
                for (int i = 0; i < 3; i++)
                {
                    // If there are fewer than three rate groups, the rest are padded with an empty
                    // breakdown. All their fields are stored as null.
                    FacturaDirectaDesglose línea = i < desglose.Count ? desglose[i] : new FacturaDirectaDesglose();
                    string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                    // A zero becomes DBNull, so a line with a base and a 0% rate stores its rate
                    // as null, not 0.
                    AddInsertIfExists(columnasFacturas, columnas, valores, "BaseImponible" + n, línea.Base == 0m ? (object)DBNull.Value : Convert.ToDouble(línea.Base, CultureInfo.InvariantCulture));
                    AddInsertIfExists(columnasFacturas, columnas, valores, "Iva" + n, línea.TipoIva == 0m ? (object)DBNull.Value : Convert.ToDouble(línea.TipoIva, CultureInfo.InvariantCulture));
                    AddInsertIfExists(columnasFacturas, columnas, valores, "TIva" + n, línea.Cuota == 0m ? (object)DBNull.Value : Convert.ToDouble(línea.Cuota, CultureInfo.InvariantCulture));
                    AddInsertIfExists(columnasFacturas, columnas, valores, "RE" + n, línea.TipoRecargo == 0m ? (object)DBNull.Value : Convert.ToDouble(línea.TipoRecargo, CultureInfo.InvariantCulture));
                    AddInsertIfExists(columnasFacturas, columnas, valores, "TRE" + n, línea.CuotaRecargo == 0m ? (object)DBNull.Value : Convert.ToDouble(línea.CuotaRecargo, CultureInfo.InvariantCulture));
                }

                var sustituidas = FacturaSustitutiva.Referencias(tickets);

                // Y la cadena de lo que sustituye, para el F3.
                var datosSustitucion = new DatosSustitucionF3
                {
                    Sustituidas = sustituidas,
                    FechaOperacion = FacturaSustitutiva.FechaDeLaOperacion(tickets),
                };

                // La descripción y la fecha de la operación de los tickets constan en la factura.
                AddInsertIfExists(columnasFacturas, columnas, valores, CampoDescripcionOperacionFactura,
                    FacturaSustitutiva.DescripcionPorDefecto(sustituidas));

                // The operation date comes from the tickets and goes both to the invoice and to
                // the F3 data. The invoice date may differ from it.
                AddInsertIfExists(columnasFacturas, columnas, valores, CampoFechaOperacion, datosSustitucion.FechaOperacion);

                // This receives the column and value lists while they are still open, so that it
                // can add the official numbering fields. It must run before the duplicate check
                // and before the INSERT is built.
                string numeroOficial = AsignarNumeroOficial(
                    connection, transaction, contextoNumeracionOficial, tablaFacturas,
                    columnasFacturas, columnas, valores, seccionObjetivo, 'N', fechaFactura, datosSustitucion);

                if (string.IsNullOrWhiteSpace(numeroOficial))
                    throw new InvalidOperationException("No se ha podido asignar el número oficial de la factura sustitutiva.");

                // Several alias names are offered for the same data, such as IntraComunitario and
                // Intracomunitario, or NumFactura and NFactura. This stops the INSERT if two of
                // them end up as the same column.
                ValidarSinCamposDuplicados(columnas, "INSERT factura sustitutiva");
                if (columnas.Count == 0)
                    throw new InvalidOperationException("No hay campos válidos para insertar la factura sustitutiva.");

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // There is one "?" per column, in the same order as the values. The columns
                    // and values lists must therefore only ever grow together.
                    command.CommandText = DbEngineHelper.NumerarPlaceholders(
                        $"INSERT INTO {C(tablaFacturas)} ({string.Join(", ", columnas)}) " +
                        $"VALUES ({string.Join(", ", columnas.Select(_ => "?"))})");

                    int p = 1;
                    foreach (object? valor in valores)
                        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(p++), valor ?? DBNull.Value);

                    command.ExecuteNonQuery();
                }

                // The section counter is moved inside the same transaction, after the INSERT. If
                // the INSERT fails, the counter does not advance.
                ActualizarNumeradorSeccionSiProcedeTransaccion(
                    connection, transaction, DocumentoConfig.FacturaCliente, numeroPropuesto, seccionObjetivo);

                // La relación con lo que sustituye: el libro de sustituciones.
                AccessSustitucionesRepository.Anotar(connection, transaction, numeroOficial, sustituidas, DateTime.Now);

                // The commit comes before the delivery notes are marked and before the audit log.
                // Nothing after this point can undo the invoice, the official number or the
                // substitution record.
                transaction.Commit();

                // Los albaranes de los tickets sustituidos quedan marcados con esta factura.
                // Fuera de la transacción.
                MarcarAlbaranesDeLosTicketsConLaSustitutiva(
                    connection, null, tablaFacturas, tickets, numeroPropuesto, seccionObjetivo);

                // The audit log runs after the commit. Its failure is swallowed so that it cannot
                // be mistaken for a failure of the invoice.
                try
                {
                    new AccessVitacoraRepository().RegistrarRegistroOficial(
                        $"Factura sustitutiva {numeroOficial} (F3) emitida a {codCliente.Trim()}, sustituyendo a " +
                        string.Join(", ", sustituidas.Select(rf => rf.NumSerieFactura)) +
                        ". No genera asiento ni recibo: la venta ya se cobró y contabilizó con el ticket.");
                }
                catch (Exception)
                {
                    // La auditoría nunca impide hacer la factura.
                }

                // Despertar el envío automático de VERI*FACTU para que envíe esta factura.
                // Fuera de la transacción: la factura ya está confirmada.
                EnvioAutomaticoVerifactu.Despertar();

                // This returns the number as recalculated after taking the turn, not the first one
                // proposed.
                return (numeroPropuesto, numeroOficial);
            }
            catch
            {
                // An error during rollback is discarded so that the original exception is the one
                // rethrown.
                try { transaction.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Avisa en cada albarán de <c>tickets</c> qué factura sustitutiva lo recoge.
        /// </summary>
        private static void MarcarAlbaranesDeLosTicketsConLaSustitutiva(
            DbConnection connection,
            DbTransaction? transaction,
            string tablaFacturas,
            IReadOnlyList<TicketParaSustituir> tickets,
            int numeroFacturaSustitutiva,
            string seccionSustitutiva)
        {
            try
            {
                string? tablaAlbaranes = ResolverTablaExistente(connection, "VenAlba");
                if (string.IsNullOrWhiteSpace(tablaAlbaranes)) return;

                var columnas = ObtenerCamposTabla(connection, tablaAlbaranes);
                string? campoF3 = ResolverCampoOpcional(columnas, CampoNumFacturaSustitutiva);
                // Without the column for the substitute invoice, no delivery note is touched.
                if (campoF3 == null) return; // esquema sin el campo: no se toca el albarán
                string? campoFactura = ResolverCampoOpcional(columnas, "NumFactura", "NFactura");
                string? campoSeccion = ResolverCampoOpcional(columnas, "Seccion");
                // Without an invoice number column there is nothing to match the delivery notes
                // on.
                if (campoFactura == null) return;

                foreach (var ticket in tickets)
                {
                    // Solo se mira el albarán del MISMO documento que se sustituye.
                    var (numeroInterno, seccionInterna) = LeerNumeroInternoDeLaFactura(
                        connection, transaction, tablaFacturas, ticket.NumSerieFactura);

                    // A ticket whose internal number is not found is skipped, and the others are
                    // still marked.
                    if (numeroInterno.Length == 0) continue;

                    var condiciones = new List<string>
                    {
                        DbEngineHelper.ExpresionTextoTolerante(campoFactura) + " = ?",
                    };
                    var valores = new List<object?> { numeroInterno };

                    // The section is filtered only when the column exists and the ticket has a
                    // section. Otherwise the match is made on the number alone, across every
                    // section.
                    if (campoSeccion != null && seccionInterna.Length > 0)
                    {
                        condiciones.Add(DbEngineHelper.ExpresionTextoTolerante(campoSeccion) + " = ?");
                        valores.Add(seccionInterna);
                    }

                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = DbEngineHelper.NumerarPlaceholders(
                        $"UPDATE {C(tablaAlbaranes)} SET {C(campoF3)} = ? " +
                        "WHERE " + string.Join(" AND ", condiciones));

                    int p = 1;
                    // The first parameter is the value for SET. The WHERE values follow in the
                    // order of the conditions.
                    DbEngineHelper.AgregarParametro(
                        command, DbEngineHelper.NombreParametro(p++),
                        numeroFacturaSustitutiva.ToString(CultureInfo.InvariantCulture));

                    foreach (object? valor in valores)
                        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(p++), valor ?? DBNull.Value);

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // Avisar no puede tirar la factura, que ya está hecha y numerada.
            }
        }

        /// <summary>
        /// El número y la sección INTERNOS de una factura emitida, a partir de su número
        /// oficial (NumSerieFactura). Vacíos si no se encuentra.
        /// </summary>
        private static (string Numero, string Seccion) LeerNumeroInternoDeLaFactura(
            DbConnection connection,
            DbTransaction? transaction,
            string tablaFacturas,
            string numeroOficial)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT * FROM {C(tablaFacturas)} WHERE {C(CampoNumSerieFactura)} = ?");
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), numeroOficial);

            using var reader = command.ExecuteReader();
            // An empty pair means the official number was not found, and the caller skips that
            // ticket.
            if (!reader.Read()) return ("", "");

            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                fila[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);

            // Only the first row is read. If two rows share the official number, the first one
            // returned is used.
            return (FirstValue(fila, "NumFactura", "NFactura"), FirstValue(fila, "Seccion"));
        }

        /// <summary>
        /// La suma del desglose de los tickets (Base/Cuota/Recargo por tipo de IVA y de
        /// recargo), para que la factura sustitutiva lleve el desglose REAL de lo que
        /// sustituye. De cada ticket se leen sus tres líneas de desglose; las que no
        /// tienen importe no cuentan.
        /// </summary>
        private static List<FacturaDirectaDesglose> SumarDesgloseDeTickets(
            DbConnection connection,
            DbTransaction? transaction,
            string tablaFacturas,
            IReadOnlyList<TicketParaSustituir> tickets)
        {
            // Agrupado por (tipo de IVA, tipo de recargo): caben 3 por factura.
            var acumuladoPorTipo = new Dictionary<(decimal Iva, decimal Recargo), FacturaDirectaDesglose>();

            foreach (var ticket in tickets)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = DbEngineHelper.NumerarPlaceholders(
                    $"SELECT * FROM {C(tablaFacturas)} WHERE {C(CampoNumSerieFactura)} = ?");
                DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), ticket.NumSerieFactura);

                using var reader = command.ExecuteReader();
                // A ticket that has disappeared since it was chosen aborts the whole invoice
                // inside the transaction.
                if (!reader.Read())
                    throw new InvalidOperationException($"El ticket {ticket.NumSerieFactura} ya no está en la base de datos.");

                var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    fila[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);

                for (int i = 1; i <= 3; i++)
                {
                    // Cada línea del ticket trae base, tipo y cuota de IVA, y tipo y cuota
                    // de recargo; se suma en el grupo de sus tipos.
                    decimal ivaTicket = ParseDecimalEliminar(FirstValue(fila, "BaseImponible" + i));
                    decimal pctIva = ParseDecimalEliminar(FirstValue(fila, "Iva" + i));
                    decimal cuotaTicket = ParseDecimalEliminar(FirstValue(fila, "TIva" + i));
                    decimal pctRecargo = ParseDecimalEliminar(FirstValue(fila, "RE" + i));
                    decimal cuotaReTicket = ParseDecimalEliminar(FirstValue(fila, "TRE" + i));

                    // A line is skipped only when base, VAT and surcharge are all zero. A line at
                    // 0% with a base still counts.
                    if (ivaTicket == 0m && cuotaTicket == 0m && cuotaReTicket == 0m)
                        continue;

                    // Lines are grouped by the pair (VAT rate, surcharge rate). For example, two
                    // tickets at 21% with no surcharge and bases of 10 and 20 merge into one line
                    // with a base of 30. The same VAT rate with a different surcharge rate makes a
                    // separate line.
                    var clave = (pctIva, pctRecargo);
                    if (!acumuladoPorTipo.TryGetValue(clave, out var actual))
                        actual = new FacturaDirectaDesglose { TipoIva = pctIva, TipoRecargo = pctRecargo };

                    acumuladoPorTipo[clave] = new FacturaDirectaDesglose
                    {
                        TipoIva = pctIva,
                        TipoRecargo = pctRecargo,
                        Base = actual.Base + ivaTicket,
                        Cuota = actual.Cuota + cuotaTicket,
                        CuotaRecargo = actual.CuotaRecargo + cuotaReTicket,
                    };
                }
            }

            // Los varios tickets pueden llevar tipos de IVA distintos: la factura necesita
            // una línea POR TIPO y caben tres por factura. Con más de tres se avisa.
            if (acumuladoPorTipo.Count > 3)
                throw new InvalidOperationException(
                    $"Los tickets elegidos llevan {acumuladoPorTipo.Count} tipos de IVA distintos y en una factura caben " +
                    "tres. Haz varias facturas sustitutivas, agrupando los tickets por tipo de IVA.");

            // Lines are ordered from the highest VAT rate down, so the highest rate fills slot 1
            // of the invoice.
            return acumuladoPorTipo.Values.OrderByDescending(t => t.TipoIva).ToList();
        }
    }
}
