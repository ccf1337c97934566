/*
 * Builds, validates and stores the official VERI*FACTU registration record for an invoice being
 * issued, and reads official and corrective-invoice data back from the sales invoice table.
 * CrearRegistroAltaOficial maps the invoice row and reads the last record of the same issuer and
 * environment chain. It then generates and checks the new record and inserts it with the next
 * order number. Finally it marks that record as the chain's end, all inside the caller's
 * connection and transaction. The read methods open their own connection and resolve table and
 * column names at run time. Each one narrows the match by invoice number, plus section and client
 * when these can be applied.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Tablas.Configuracion.Repositories;
using SolvaDor.Modules.Tablas.Configuracion.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Documentos;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository : IDocumentoRepository
{
    /// <summary>
    /// Apila en la tabla <c>RegistrosOficiales</c> el registro de alta de la factura, lo valida
    /// contra las reglas y el esquema oficial de la AEAT y lo apunta como final de la cadena del
    /// emisor y entorno.
    /// </summary>
    private static void CrearRegistroAltaOficial(DbConnection connection, DbTransaction transaction, ContextoNumeracionOficial contexto, Dictionary<string, object?> filaFactura, string tipoFacturaAeat, string numeroOficial, DateTime fechaFactura, string? seccion, DatosSustitucionF3? sustitucion = null)
    {
        // Los datos se sacan de la factura tal y como se están guardando:
        // lo firmado es lo mismo que queda grabado.
		var factura = MapeoFacturaVerifactu.DesdeFila(
			filaFactura,
			nifEmisor: contexto.NifEmisor,
			nombreEmisor: contexto.NombreEmisor,
			fechaExpedicion: fechaFactura,
			numSerieFactura: numeroOficial,
			tipoFactura: tipoFacturaAeat,
			causaExencionPorDefecto: contexto.CausaExencionPorDefecto,
			claveOperacionPorDefecto: contexto.ClaveOperacionPorDefecto,
			sustitucion: sustitucion);

        // This environment text is used for three things: reading the previous link, the Entorno
        // column of the new row, and the chain-end update. All three must share the same value or
        // the chain splits.
        var entorno = ReglasRegistroOficial.Texto(contexto.Entorno);

        // El anterior en la cadena, del mismo emisor y entorno.
        var (anterior, ordenAnterior, ultimaFechaHoraGeneracion) = LeerUltimoRegistroOficial(
            connection, transaction, contexto, factura.NifEmisor, entorno);

        // El sistema informático es la identificación oficial del programa, no datos del usuario.
        var sistema = new DatosSistemaInformatico
        {
            NombreRazonProductor = contexto.NombreProductor,
            NifProductor = contexto.NifProductor,
            NombreSistemaInformatico = "DorneMex",
            IdSistemaInformatico = "ME",
            Version = "1.1.000",
            NumeroInstalacion = contexto.NumeroInstalacion,
            // Marca si varios obligados comparten la instalación.
            VariosObligadosEnLaInstalacion = ObligadosDeLaInstalacion.HayVarios()
        };
        // La hora del equipo.
        var ahora = DateTimeOffset.Now;

        // Si la factura no trae descripción de la operación, se toma la descripción por defecto.
        var descripcionOperacion = FirstValue(filaFactura, CampoDescripcionOperacionFactura);
        // A blank or whitespace-only description falls back to the context default. If that is
        // blank too, null is passed to the generator rather than an empty string; otherwise the
        // value is trimmed.
        if (string.IsNullOrWhiteSpace(descripcionOperacion))
        {
            descripcionOperacion = contexto.DescripcionOperacionPorDefecto;
        }

        // El registro: los datos de la factura, el registro anterior de la cadena y el sistema informático.
        var registro = GeneradorRegistroAlta.Generar(factura, sistema, anterior, ahora, string.IsNullOrWhiteSpace(descripcionOperacion) ? null : descripcionOperacion.Trim());

        // Las reglas de la AEAT que se pueden comprobar antes de emitir.
        var errores = ValidadorRegistroOficial.Validar(registro, RelojDeLaAeat.AhoraSegunLaAeat(DateTimeOffset.Now), ultimaFechaHoraGeneracion);
        // Validation runs against the AEAT clock and the last generation time of the chain, before
        // anything is written. A rule failure therefore throws with nothing inserted by this
        // method.
        if (errores.Count > 0)
        {
            throw new InvalidOperationException(ValidadorRegistroOficial.Mensaje(errores));
        }

        // El mensaje de envío se valida contra el esquema oficial: es el mismo que se guarda.
        var xml = VerifactuXml.Serializar(GeneradorRegistroAlta.Mensaje(registro, factura.NifEmisor, factura.NombreEmisor));
        // The same serialized XML string that is checked against the schema is stored in the Xml
        // column below. Only the first five schema errors go into the exception message.
        var erroresXsd = VerifactuXml.Validar(xml);
        if (erroresXsd.Count > 0)
        {
            throw new InvalidOperationException(
                "No se ha podido emitir la factura: el registro de VERI*FACTU no cumple el esquema oficial de la AEAT:" + Environment.NewLine
                + "• " + string.Join(Environment.NewLine + "• ", erroresXsd.Take(5)));
        }

        // Each column and value pair is offered to AddInsertIfExists together with the table's
        // known columns. An empty list afterwards is treated as the table having none of them.
        // Both lists grow in step, and the parameters are added in insertColumnas order.
        var columnasRegistros = contexto.CamposRegistros;
        var insertColumnas = new List<string>();
        var insertValores = new List<object?>();

        // The new record takes the next order after the chain's last one. For example, a previous
        // order of 41 stores 42, and the same 42 is passed to ApuntarFinal below.
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "Orden", ordenAnterior + 1);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "Entorno", entorno);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "NifEmisor", factura.NifEmisor);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "TipoRegistro", "Alta");
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, CampoNumSerieFactura, numeroOficial);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "FechaExpedicion", registro.IDFactura.FechaExpedicionFactura);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "TipoFactura", registro.TipoFactura);
        // The decimal totals are stored as doubles, converted with the invariant culture.
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "CuotaTotal", Convert.ToDouble(registro.CuotaTotal, CultureInfo.InvariantCulture));
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "ImporteTotal", Convert.ToDouble(registro.ImporteTotal, CultureInfo.InvariantCulture));
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "FechaHoraGeneracion", registro.FechaHoraHusoGenRegistro);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "Huella", registro.Huella);
        // For the first record of a chain there is no previous record. The three previous-link
        // columns get empty strings and PrimerRegistro is true.
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "HuellaAnterior", anterior?.Huella ?? "");
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "NumSerieAnterior", anterior?.NumSerieFactura ?? "");
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "FechaAnterior", anterior?.FechaExpedicionFactura ?? "");
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "PrimerRegistro", anterior == null);
        // The client code is stored only when the mapped invoice has a recipient NIF; otherwise it
        // stays empty.
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "CodCliente", factura.NifDestinatario.Length > 0 ? MapeoFacturaVerifactu.Texto(filaFactura, "CodCliente") : "");
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "NumFactura", MapeoFacturaVerifactu.Texto(filaFactura, "NumFactura"));
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "Seccion", seccion);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "Estado", "Pendiente");
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "FechaAlta", ahora.DateTime);
        AddInsertIfExists(columnasRegistros, insertColumnas, insertValores, "Xml", xml);

        // This check is reached only after validation has passed. It stops an INSERT with an empty
        // column list.
        if (insertColumnas.Count == 0)
        {
            throw new InvalidOperationException(
                "La tabla RegistrosOficiales no tiene ningún campo conocido. Aplica Actualiza.dbq.");
        }

        using (var insertCmd = connection.CreateCommand())
        {
            // The SQL uses positional ? markers, one per entry in insertColumnas, renumbered by
            // NumerarPlaceholders. Parameter names are generated from 1 upward in the same order,
            // so columns and values must stay aligned.
            insertCmd.CommandText = DbEngineHelper.NumerarPlaceholders($@"
INSERT INTO {C(TablaRegistrosOficiales)} ({string.Join(", ", insertColumnas)})
VALUES ({string.Join(", ", insertColumnas.Select(_ => "?"))})");
            // The insert runs inside the caller's transaction, so the record commits or rolls back
            // together with the invoice being saved.
            insertCmd.Transaction = transaction;

            // Los textos de más de 255 caracteres (el XML) van como texto largo (MEMO).
            var posicionParametro = 1;
            foreach (var valorParametro in insertValores)
            {
                var nombreParametro = DbEngineHelper.NombreParametro(posicionParametro++);
                // The split is by length. A 3000-character XML string goes through
                // AgregarParametroTextoLargo, while a string of exactly 255 characters, and any
                // non-string value, goes through AgregarParametro. Null values become DBNull.
                if (valorParametro is string texto && texto.Length > 255)
                {
                    DbEngineHelper.AgregarParametroTextoLargo(insertCmd, nombreParametro, texto);
                }
                else
                {
                    DbEngineHelper.AgregarParametro(insertCmd, nombreParametro, valorParametro ?? DBNull.Value);
                }
            }

            // The row is inserted before the chain end is moved. The chain end then points to the
            // order, number, date, hash and generation time just stored.
            insertCmd.ExecuteNonQuery();

            // Y se apunta como el final de la cadena del emisor y entorno.
            CadenaVerifactuEnBaseDatos.ApuntarFinal(connection, transaction, factura.NifEmisor, entorno, new CadenaVerifactuEnBaseDatos.FinalDeCadena(
                ordenAnterior + 1, numeroOficial, registro.IDFactura.FechaExpedicionFactura, registro.Huella, registro.FechaHoraHusoGenRegistro));

            // Se avisa al envío automático para que remita el registro cuanto antes.
            try
            {
                EnvioAutomaticoVerifactu.Despertar();
            }
            catch (Exception)
            {
                // No impedir el guardado si algo falla
            }
        }
    }

    /// <summary>
    /// El último registro oficial de la cadena del emisor y entorno, con su orden y su fecha hora de generación.
    /// </summary>
    private static (RegistroAnterior? Anterior, int Orden, DateTimeOffset? UltimaFechaHoraGeneracion) LeerUltimoRegistroOficial(DbConnection connection, DbTransaction? transaction, ContextoNumeracionOficial contexto, string nif, string entorno)
    {
        // The table's column set is passed as a Contains predicate, so the chain reader can check
        // which columns exist.
        var columnas = contexto.CamposRegistros;
        return CadenaVerifactuEnBaseDatos.LeerUltimo(connection, transaction, columnas.Contains, nif, entorno);
    }

    /// <summary>
    /// Builds a suffix for messages. For example, "A-15" gives " Número oficial: A-15.", and a
    /// blank or whitespace-only number gives "".
    /// </summary>
    private static string TextoNumeroOficial(string numero)
    {
        return string.IsNullOrWhiteSpace(numero) ? "" : " Número oficial: " + numero + ".";
    }
    
    /// <summary>
    /// Número oficial de la factura. Tolera que aún no exista la columna.
    /// </summary>
    public string LeerNumeroOficialFactura(string codCliente, string numFactura, string seccion)
    {
        // Only the official number is kept; the verification URL and the column flag are
        // discarded.
        var (numero, _, _) = LeerDatosOficialesFactura(codCliente, numFactura, seccion);
        return numero;
    }

    public (string NumeroOficial, string UrlCotejo, bool ColumnaDisponible) LeerDatosOficialesFactura(string codCliente, string numFactura, string seccion)
    {
        // A blank invoice number returns all-empty values and false, without opening a connection.
        var numero = (numFactura ?? "").Trim();
        if (numero.Length == 0)
        {
            return ("", "", false);
        }

        using var connection = CrearConexion();
        connection.Open();

        // The first existing table among the listed names is used; if none exists, nothing can be
        // read.
        var table = ResolverTablaExistente(connection, "VenFacturas", "VenFactura", "VenFact");
        if (string.IsNullOrWhiteSpace(table))
        {
            return ("", "", false);
        }

        var columns = ObtenerCamposTabla(connection, table);
        // Without the official number column the invoice cannot hold a number, so the flag is
        // false.
        var column = ResolverCampoOpcional(columns, CampoNumSerieFactura);
        if (column is null)
        {
            return ("", "", false);
        }
        // The URL column is optional. Its presence alone decides the third element of the result,
        // both here and when no row matches.
        var columnaUrl = ResolverCampoOpcional(columns, CampoUrlQrVerifactu);
        var numeroCol = ResolverCampoOpcional(columns, "NumFactura", "NFactura", "Factura", "Numero");
        if (numeroCol is null)
        {
            return ("", "", false);
        }

        // Matching uses the tolerant text expression on the column, with the trimmed number as the
        // first parameter.
        var whereParts = new List<string> { $"{DbEngineHelper.ExpresionTextoTolerante(numeroCol)} = ?" };
        var parameters = new List<object> { numero };

        var seccionCol = ResolverCampoOpcional(columns, "Seccion", "Sección");
        var seccionNormalizada = string.IsNullOrWhiteSpace(seccion) ? "" : seccion.Trim();
        // The section filter is added only when the table has a section column and the given
        // section is not blank. Otherwise invoices with the same number in any section can match.
        if (seccionCol is not null && seccionNormalizada.Length > 0)
        {
            whereParts.Add($"{DbEngineHelper.ExpresionTextoTolerante(seccionCol)} = ?");
            parameters.Add(seccionNormalizada);
        }

        var codCliente2 = (codCliente ?? "").Trim();
        // The client filter applies only to a non-blank client code, and only when the column
        // returned by ResolverCampoTercero exists in the table.
        if (codCliente2.Length > 0)
        {
            var terceroCol = ResolverCampoTercero(columns);
            if (columns.Contains(terceroCol))
            {
                whereParts.Add($"{DbEngineHelper.ExpresionTextoTolerante(terceroCol)} = ?");
                parameters.Add(codCliente2);
            }
        }

        using var cmd = connection.CreateCommand();
        // The number is always at position 0. The URL, when selected, is at position 1, which the
        // Texto helper relies on.
        var selectColumnas = columnaUrl is null
            ? C(column)
            : C(column) + ", " + C(columnaUrl);
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders($@"
SELECT {selectColumnas}
FROM {C(table)}
WHERE {string.Join(" AND ", whereParts)}");

        var indexParam = 1;
        foreach (var parameter in parameters)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indexParam++), parameter ?? DBNull.Value);
        }

        using var reader = cmd.ExecuteReader();
        string Texto(int posicion)
            => reader.IsDBNull(posicion)
                ? ""
                : (Convert.ToString(reader.GetValue(posicion), CultureInfo.InvariantCulture) ?? "").Trim();
        // No matching row gives empty values, but the flag still reports whether the URL column
        // exists.
        if (!reader.Read())
        {
            return ("", "", columnaUrl is not null);
        }

        // Only the first matching row is read, with each value converted invariantly and trimmed,
        // and DBNull giving "".
        return (Texto(0), columnaUrl is null ? "" : Texto(1), columnaUrl is not null);
    }

    /// <summary>
    /// Los datos de rectificativa guardados en la factura: clave, documento relacionado, número de
    /// serie de la factura rectificada, su fecha y el motivo.
    /// </summary>
    /// <returns><c>null</c> si la factura no se encuentra, no está marcada como rectificativa,
    /// faltan las columnas necesarias o falla la lectura.</returns>
    public (string ClaveRectificativa, string DocumentoRelacionado, string NumSerieFacturaRectificada, DateTime? FechaFacturaRectificada, string MotivoRectificacion)? LeerDatosDeLaRectificativa(string codCliente, string numFactura, string seccion)
    {
        // Any exception during lookup or reading ends in the catch below and returns null instead
        // of propagating.
        try
        {
            var numero = (numFactura ?? "").Trim();
            if (numero.Length == 0)
            {
                return null;
            }

            using var connection = CrearConexion();
            connection.Open();

            var table = ResolverTablaExistente(connection, "VenFacturas", "VenFactura", "VenFact");
            if (string.IsNullOrWhiteSpace(table))
            {
                return null;
            }

            var columns = ObtenerCamposTabla(connection, table);
            var numeroCol = ResolverCampoOpcional(columns, "NumFactura", "NFactura", "Factura", "Numero");
            var rectCol = ResolverCampoOpcional(columns, "Rectificativa");
            // Both the invoice number column and the corrective checkbox column are required; the
            // other columns are optional.
            if (numeroCol is null || rectCol is null)
            {
                return null;
            }
            var documentoCol = ResolverCampoOpcional(columns, "DocRelacionadoEC");
            var claveCol = ResolverCampoOpcional(columns, "ClaveRectificativa");
            var motivoCol = ResolverCampoOpcional(columns, "MotivoRectificacion");
            var fechaCol = ResolverCampoOpcional(columns, "FechaFacturaRectificada");
            var serieCol = ResolverCampoOpcional(columns, CampoNumSerieFacturaRectificada);

            var whereParts = new List<string> { $"{DbEngineHelper.ExpresionTextoTolerante(numeroCol)} = ?" };
            var parameters = new List<object> { numero };

            var seccionCol = ResolverCampoOpcional(columns, "Seccion", "Sección");
            var seccionNormalizada = string.IsNullOrWhiteSpace(seccion) ? "" : seccion.Trim();
            if (seccionCol is not null && seccionNormalizada.Length > 0)
            {
                whereParts.Add($"{DbEngineHelper.ExpresionTextoTolerante(seccionCol)} = ?");
                parameters.Add(seccionNormalizada);
            }

            var codCliente2 = (codCliente ?? "").Trim();
            if (codCliente2.Length > 0)
            {
                var terceroCol = ResolverCampoTercero(columns);
                if (columns.Contains(terceroCol))
                {
                    whereParts.Add($"{DbEngineHelper.ExpresionTextoTolerante(terceroCol)} = ?");
                    parameters.Add(codCliente2);
                }
            }

            // La casilla va primero; las demás columnas, sólo si existen.
            var columnas = new List<string> { C(rectCol) };
            if (documentoCol is not null)
            {
                columnas.Add(C(documentoCol));
            }
            if (claveCol is not null)
            {
                columnas.Add(C(claveCol));
            }
            if (motivoCol is not null)
            {
                columnas.Add(C(motivoCol));
            }
            if (fechaCol is not null)
            {
                columnas.Add(C(fechaCol));
            }
            if (serieCol is not null)
            {
                columnas.Add(C(serieCol));
            }

            using var cmd = connection.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(
                $"SELECT {string.Join(", ", columnas)} FROM {C(table)} WHERE {string.Join(" AND ", whereParts)}");
            var indexParam = 1;
            foreach (var parameter in parameters)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(indexParam++), parameter ?? DBNull.Value);
            }

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }
            // A row whose checkbox is not marked counts as not corrective, so null is returned
            // just as when no row matches.
            if (!EsCasillaMarcada(reader.IsDBNull(0) ? null : reader.GetValue(0)))
            {
                return null;
            }

            // La fecha de la factura rectificada se devuelve con su tipo.
            DateTime? fecha = null;
            // The date stays null when the column is absent, DBNull, or unparseable. A DateTime
            // value is used as is. Any other value is converted invariantly to text and then
            // parsed with the current culture.
            if (fechaCol is not null)
            {
                var posicionFecha = columnas.IndexOf(C(fechaCol));
                if (posicionFecha >= 0 && !reader.IsDBNull(posicionFecha))
                {
                    var valorFecha = reader.GetValue(posicionFecha);
                    if (valorFecha is DateTime fechaDirecta)
                    {
                        fecha = fechaDirecta;
                    }
                    else if (DateTime.TryParse(Convert.ToString(valorFecha, CultureInfo.InvariantCulture),
                        CultureInfo.CurrentCulture, DateTimeStyles.None, out var fechaOriginal))
                    {
                        fecha = fechaOriginal;
                    }
                }
            }

            // Texto recortado de la columna; vacío si no existe o es nulo.
            string Extraer(string? columna)
            {
                // A null column name or a name not in the select list gives -1, so its field comes
                // back as an empty string.
                var posicion = columna is null ? -1 : columnas.IndexOf(C(columna));
                return posicion < 0 || reader.IsDBNull(posicion)
                    ? ""
                    : (Convert.ToString(reader.GetValue(posicion), CultureInfo.InvariantCulture) ?? "").Trim();
            }

            // The tuple order differs from the select order. Each field is located by its column
            // name, not by position.
            return (Extraer(claveCol), Extraer(documentoCol), Extraer(serieCol), fecha, Extraer(motivoCol));
        }
        catch (Exception)
        {
            // Si falla la lectura, no hay datos de rectificativa.
            return null;
        }
    }

    /// <summary>
    /// Interprets a stored checkbox value. Null, DBNull and blank text are false, and a bool is
    /// used directly. Numeric text is true when non-zero, so "0" is false and "-1" or "1" is true.
    /// Any other text is true only if it starts with t, s, v or y, ignoring case. So "Sí" is true,
    /// while "No" or "false" is false.
    /// </summary>
    private static bool EsCasillaMarcada(object? valor)
    {
        if (valor is null or DBNull) return false;
        if (valor is bool b) return b;
        var texto = (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim();
        if (texto.Length == 0) return false;
        if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out var numero))
        {
            return numero != 0m;
        }
        return texto.StartsWith("t", StringComparison.OrdinalIgnoreCase)
               || texto.StartsWith("s", StringComparison.OrdinalIgnoreCase)   // sí
               || texto.StartsWith("v", StringComparison.OrdinalIgnoreCase)   // verdadero
               || texto.StartsWith("y", StringComparison.OrdinalIgnoreCase);  // yes
    }

    /// <summary>
    /// Las facturas rectificativas que remiten a esta (por cliente y documento relacionado), junto con
    /// el total de esta factura.
    /// </summary>
    /// <returns><c>null</c> si la factura no se encuentra, no tiene rectificativas, faltan las columnas
    /// necesarias o falla la lectura.</returns>
    public (decimal SaldoRemitido, List<RectificativaDeUnaFactura> Rectificativas)? LeerRectificativasDeEstaFactura(string codCliente, string numFactura, string seccion)
    {
        // Any exception during lookup or reading is caught and returns null.
        try
        {
            var numero = (numFactura ?? "").Trim();
            var cliente = (codCliente ?? "").Trim();
            // Unlike the other readers, this one requires both the invoice number and the client
            // code, because the client is needed to find the referring invoices.
            if (numero.Length == 0 || cliente.Length == 0)
            {
                return null;
            }

            using var connection = CrearConexion();
            connection.Open();

            var table = ResolverTablaExistente(connection, "VenFacturas", "VenFactura", "VenFact");
            if (string.IsNullOrWhiteSpace(table))
            {
                return null;
            }

            var columns = ObtenerCamposTabla(connection, table);
            var numeroCol = ResolverCampoOpcional(columns, "NumFactura", "NFactura", "Factura", "Numero");
            var documentoCol = ResolverCampoOpcional(columns, "DocRelacionadoEC");
            var clienteCol = ResolverCampoOpcional(columns, "CliProRelacionadoEC");
            var totalCol = ResolverCampoOpcional(columns, "Total");
            // The number, related-document, related-client and total columns are all required.
            // Date and official number are optional.
            if (numeroCol is null || documentoCol is null || clienteCol is null || totalCol is null)
            {
                return null;
            }
            var fechaCol = ResolverCampoOpcional(columns, "FechaFactura", "Fecha");
            // El número oficial de cada rectificativa, si la columna existe.
            var serieCol = ResolverCampoOpcional(columns, CampoNumSerieFactura);

            // El total de esta factura, localizada por número, sección y tercero.
            var columnasCondicion = new List<string> { $"{DbEngineHelper.ExpresionTextoTolerante(numeroCol)} = ?" };
            var datos = new List<object> { numero };
            var seccionCol = ResolverCampoOpcional(columns, "Seccion", "Sección");
            var seccionNormalizada = string.IsNullOrWhiteSpace(seccion) ? "" : seccion.Trim();
            if (seccionCol is not null && seccionNormalizada.Length > 0)
            {
                columnasCondicion.Add($"{DbEngineHelper.ExpresionTextoTolerante(seccionCol)} = ?");
                datos.Add(seccionNormalizada);
            }
            // Since the client code is non-blank here, the client filter is added whenever the
            // resolved column exists in the table.
            var terceroCol = ResolverCampoTercero(columns);
            if (columns.Contains(terceroCol))
            {
                columnasCondicion.Add($"{DbEngineHelper.ExpresionTextoTolerante(terceroCol)} = ?");
                datos.Add(cliente);
            }

            decimal saldoRemitido;
            using (var cmdSaldo = connection.CreateCommand())
            {
                cmdSaldo.CommandText = DbEngineHelper.NumerarPlaceholders($@"
SELECT {C(totalCol)}
FROM {C(table)}
WHERE {string.Join(" AND ", columnasCondicion)}");
                var indexParam = 1;
                foreach (var dato in datos)
                {
                    DbEngineHelper.AgregarParametro(cmdSaldo, DbEngineHelper.NombreParametro(indexParam++), dato ?? DBNull.Value);
                }
                using var readerSerie = cmdSaldo.ExecuteReader();
                // If this invoice itself is not found, null is returned before the corrective
                // invoices are searched.
                if (!readerSerie.Read())
                {
                    return null;
                }

                // A null total is read as zero. Otherwise the value is converted invariantly to
                // decimal and returned as SaldoRemitido.
                saldoRemitido = readerSerie.IsDBNull(0) ? decimal.Zero : Convert.ToDecimal(readerSerie.GetValue(0), CultureInfo.InvariantCulture);
            }

            var rectificativas = new List<RectificativaDeUnaFactura>();
            // Number and total are always at positions 0 and 1. The date, if present, is at 2, and
            // the official number follows at 2 or 3, depending on whether the date column was
            // selected.
            var columnasSelect = new List<string> { C(numeroCol), C(totalCol) };
            if (fechaCol is not null)
            {
                columnasSelect.Add(C(fechaCol));
            }
            if (serieCol is not null)
            {
                columnasSelect.Add(C(serieCol));
            }

            using var cmd = connection.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders($@"
SELECT {string.Join(", ", columnasSelect)}
FROM {C(table)}
WHERE {DbEngineHelper.ExpresionTextoTolerante(clienteCol)} = ?
  AND {DbEngineHelper.ExpresionTextoTolerante(documentoCol)} = ?");
            // Referring invoices are those whose related client equals this client and whose
            // related document equals this invoice number. Section is not part of this second
            // query.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), cliente);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numero);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Cada fila es una rectificativa que remite a esta factura.
                var numeroRec = reader.IsDBNull(0) ? "" : (Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "").Trim();
                var total = reader.IsDBNull(1) ? decimal.Zero : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                DateTime? fecha = null;
                // The position advances past the date column only when that column was selected.
                // Without a date column, the official number is read at position 2.
                var posicion = 2;
                if (fechaCol is not null)
                {
                    if (!reader.IsDBNull(posicion))
                    {
                        var valorFecha = reader.GetValue(posicion);
                        if (valorFecha is DateTime fechaDirecta)
                        {
                            fecha = fechaDirecta;
                        }
                        else if (DateTime.TryParse(
                            Convert.ToString(valorFecha, CultureInfo.InvariantCulture),
                            CultureInfo.CurrentCulture, DateTimeStyles.None, out var fechaRec))
                        {
                            fecha = fechaRec;
                        }
                    }
                    posicion++;
                }
                var numeroOficialRec = "";
                if (serieCol is not null && !reader.IsDBNull(posicion))
                {
                    numeroOficialRec = (Convert.ToString(reader.GetValue(posicion), CultureInfo.InvariantCulture) ?? "").Trim();
                }

                rectificativas.Add(new RectificativaDeUnaFactura
                {
                    Numero = numeroRec,
                    NumeroOficial = numeroOficialRec,
                    Fecha = fecha,
                    Total = total,
                });
            }

            // When no invoice refers to this one, null is returned even though the total was read.
            if (rectificativas.Count == 0)
            {
                return null;
            }

            return (saldoRemitido, rectificativas);
        }
        catch (Exception)
        {
            return null;
        }
    }

}
