/*
 * Reads and writes supplier records in the company database, and fits every statement to whatever
 * table and column names the schema actually reports. Each public method opens its own connection,
 * resolves the table case-insensitively and loads its column set. It then builds parameterized SQL
 * from ordered alias lists, skipping absent columns and noting them through CamposNoGuardados.
 * Inserting also logs to the vitácora and creates a matching ledger subaccount. Updating first
 * reads the current row so it can log only the fields whose values changed. Helper methods build
 * the parallel clause, placeholder and value lists, so each clause's placeholder number matches
 * the position of its value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Shared.Data;
using SolvaDor.Shared;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Repositories;
using SolvaDor.Modules.Proveedores.Models;

namespace SolvaDor.Modules.Proveedores.Repositories;

/// <summary>
/// Implements IProveedorRepository. Methods share no per-call state; only the lookup repository
/// below is held as a field, and each public method otherwise works on its own connection and
/// schema lookup.
/// </summary>
public class AccessProveedorRepository : IProveedorRepository
{
    /// <summary>
    /// Generic lookup reader used only by ObtenerCamposProveedores and ObtenerFilasProveedores, and
    /// through them by ObtenerTodos.
    /// </summary>
    private readonly GenericAccessLookupRepository _genericRepository = new();

    /// <summary>
    /// Builds the list by reading the lookup fields and then all lookup rows for "Proveedores".
    /// Each row is mapped to a Proveedor whose code and name come from the first non-blank alias.
    /// For example, a row with blank CodProveedor but CodigoProveedor "4000012" gets Codigo
    /// "4000012"; if every alias is blank, the value is "".
    /// </summary>
    public List<Proveedor> ObtenerTodos()
    {
        var fields = ObtenerCamposProveedores();
        var rows = ObtenerFilasProveedores(fields);

        return rows.Select(row => new Proveedor
        {
            Codigo = FirstValue(row, "CodProveedor", "CodigoProveedor", "Proveedor"),
            Nombre = FirstValue(row, "Nombre", "NombreFiscal")
        }).ToList();
    }

    public List<LookupField> ObtenerCamposProveedores()
    {
        return _genericRepository.ObtenerCampos("Proveedores");
    }

    public List<LookupRow> ObtenerFilasProveedores(List<LookupField> fields)
    {
        return _genericRepository.ObtenerRegistros("Proveedores", fields);
    }

    /// <summary>
    /// Proposes the next free supplier code that starts with prefijo. It collects every existing
    /// code that is non-empty, starts with the prefix ignoring case and is all digits, then hands
    /// that list, the prefix and the configured digit count to
    /// DbEngineHelper.SiguienteCodigoDisponible. If no code column alias exists, ResolverCampo
    /// throws before any query runs.
    /// </summary>
    public string ObtenerSiguienteCodigoProveedor(string prefijo = "40")
    {
        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Proveedores");
        var campos = ObtenerCamposTabla(connection, tableName);
        var campoCodigo = ResolverCampo(campos, "CodProveedor", "CodigoProveedor", "Proveedor");

        var codigos = new List<string>();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = $"SELECT {Comillas(campoCodigo)} FROM {Comillas(tableName)}";

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // A null cell yields "", and surrounding spaces are trimmed, so " 4000001 " is
                // kept as "4000001".
                var value = reader[0]?.ToString()?.Trim() ?? string.Empty;

                if (value.Length == 0)
                    continue;

                if (!value.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only pure digit codes reach the list: "40A01" passes the prefix test but is
                // skipped here, as is any code with inner spaces.
                if (!value.All(char.IsDigit))
                    continue;

                codigos.Add(value);
            }
        }

        // The digit count is read from the configuration repository while this method's connection
        // is still open. That count is passed on unchanged, so its meaning is whatever
        // SiguienteCodigoDisponible gives it.
        var digitos = new SolvaDor.Modules.Tablas.Configuracion.Repositories
            .AccessConfiguracionRepository().ObtenerNumeroDigitosCuentas();

        return DbEngineHelper.SiguienteCodigoDisponible(codigos, prefijo, digitos);
    }

    /// <summary>
    /// Inserts one supplier row from loose string and bool values and returns nothing. It throws on
    /// a blank code, a duplicate code, a missing code column, or an insert that affects a row count
    /// other than one. Columns missing from the schema are skipped, not failed. After the insert,
    /// logging and subaccount creation run in their own try blocks, so a failure in either leaves
    /// the inserted row in place.
    /// </summary>
    public void InsertarProveedorBasico(
        string codProveedor,
        string nombre,
        string nombreFiscal,
        string nif,
        string telefono,
        string fax,
        string mail,
        string mailEnvio,
        string web,
        string personaContacto,
        string cargoContacto,
        string observaciones,
        string codDireccion,
        string codDireccionEnvio,
        string codGrupo,
        string tipoTarifa,
        string descuentoEnLinea,
        string descuentoComercial,
        string descuentoLineaArticulos,
        string descuentoPP,
        string codFormaPago,
        string codTipoPago,
        string dia1Pago,
        string dia2Pago,
        string codMoneda,
        string riesgo,
        string codRepresentante,
        string codAgenciaTransporte,
        string codIva,
        string contrapartida,
        string cuentaPago,
        string codCuentaBancaria,
        bool modoIva,
        bool reEquivalencia,
        bool sujetoPasivo,
        bool comunitario,
        bool extraComunitario,
        bool criterioCaja,
        string tipoNif,
        string fechaBaja,
        bool dadoDeBaja,
        string intrCodCondEntrega,
        string intrCodNatTrans,
        string intrCodModTrans,
        string intrCodPuerto,
        string seccionDefecto,
        string almacenDefecto,
        bool usaIrpf = false,
        string porcentajeIrpf = "",
        bool territorioSinIva = false,
        string centroCosteDefecto = "")
    {
        // Runs before any validation or connection, so whatever this check raises stops the insert
        // with the database untouched.
        SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository
            .ExigirQueElCentroDeLaFichaValga(centroCosteDefecto);

        if (string.IsNullOrWhiteSpace(codProveedor))
        {
            throw new InvalidOperationException(
                "No se puede insertar: el código del proveedor está vacío.");
        }

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Proveedores");
        var campos = ObtenerCamposTabla(connection, tableName);

        var campoCodigo = ResolverCampo(campos,
            "CodProveedor",
            "CodigoProveedor",
            "Proveedor");

        // The duplicate test uses the trimmed code. The stored value is trimmed too, because
        // AddInsertText trims, so " 400001" and "400001" count as the same supplier here.
        if (ExisteProveedor(connection, tableName, campoCodigo, codProveedor.Trim()))
        {
            throw new InvalidOperationException(
                $"No se puede insertar: ya existe un proveedor con código '{codProveedor}'.");
        }

        // These three lists grow in lockstep. Entry i of columnas, parametros and values describes
        // one column, and values[i] is later bound as parameter NombreParametro(i + 1), matching
        // the Placeholder(values.Count + 1) written when the entry was added.
        var columnas = new List<string>();
        var parametros = new List<string>();
        var values = new List<object?>();

        // The code column goes first, so it always takes parameter 1. The other columns follow in
        // call order, and a column the schema lacks leaves no gap in the numbering.
        AddInsertText(campos, columnas, parametros, values, new[] { campoCodigo }, codProveedor);
        AddInsertText(campos, columnas, parametros, values, new[] { "Nombre" }, nombre);
        // A blank fiscal name falls back to the trade name, so a supplier saved with only Nombre
        // "Ferretería Sur" stores the same text in NombreFiscal.
        AddInsertText(campos, columnas, parametros, values, new[] { "NombreFiscal" }, string.IsNullOrWhiteSpace(nombreFiscal) ? nombre : nombreFiscal);
        AddInsertText(campos, columnas, parametros, values, new[] { "NIF", "CIF" }, nif);
        AddInsertText(campos, columnas, parametros, values, new[] { "Telefono", "Teléfono" }, telefono);
        AddInsertText(campos, columnas, parametros, values, new[] { "FAX", "Fax" }, fax);
        AddInsertText(campos, columnas, parametros, values, new[] { "Mail", "eMail", "Email" }, mail);
        // A blank delivery mail falls back to the main mail. The update path has no such fallback.
        AddInsertText(campos, columnas, parametros, values, new[] { "mailEnvio" }, string.IsNullOrWhiteSpace(mailEnvio) ? mail : mailEnvio);
        AddInsertText(campos, columnas, parametros, values, new[] { "Web" }, web);
        AddInsertText(campos, columnas, parametros, values, new[] { "PersonaContacto" }, personaContacto);
        AddInsertText(campos, columnas, parametros, values, new[] { "CargoContacto" }, cargoContacto);
        AddInsertText(campos, columnas, parametros, values, new[] { "Observaciones" }, observaciones);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodDireccion" }, codDireccion);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodDireccionEnvio" }, codDireccionEnvio);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodGrupo" }, codGrupo);
        AddInsertText(campos, columnas, parametros, values, new[] { "TipoTarifa" }, tipoTarifa);
        AddInsertText(campos, columnas, parametros, values, new[] { "DescuentoEnLinea" }, descuentoEnLinea);
        AddInsertText(campos, columnas, parametros, values, new[] { "DescuentoComercial" }, descuentoComercial);
        AddInsertText(campos, columnas, parametros, values, new[] { "DescuentoLineaArticulos" }, descuentoLineaArticulos);
        // Number fields pass through ParseNumberOrDbNull, so "1.234,56" is stored as 1234.56.
        // Blank input becomes NULL, and text that won't parse is sent as text.
        AddInsertNumber(campos, columnas, parametros, values, new[] { "DescuentoPP" }, descuentoPP);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodFormaPago" }, codFormaPago);
        AddInsertText(campos, columnas, parametros, values, new[] { "CentroCosteDefecto" }, centroCosteDefecto);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodTipoPago" }, codTipoPago);
        AddInsertNumber(campos, columnas, parametros, values, new[] { "Dia1Pago" }, dia1Pago);
        AddInsertNumber(campos, columnas, parametros, values, new[] { "Dia2Pago" }, dia2Pago);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodMoneda" }, codMoneda);
        AddInsertNumber(campos, columnas, parametros, values, new[] { "Riesgo" }, riesgo);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodRepresentante" }, codRepresentante);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodAgenciaTransporte" }, codAgenciaTransporte);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodIva" }, codIva);
        AddInsertText(campos, columnas, parametros, values, new[] { "Contrapartida" }, contrapartida);
        AddInsertText(campos, columnas, parametros, values, new[] { "CuentaPago" }, cuentaPago);
        AddInsertText(campos, columnas, parametros, values, new[] { "CodCuentaBancaria" }, codCuentaBancaria);
        // For each alias list, the first alias present in the case-insensitive column set wins.
        // Several aliases differing only in case therefore resolve to the same entry, and the
        // insert helpers skip any column already added.
        AddInsertBool(campos, columnas, parametros, values, new[] { "ModoIva", "ModoIVa", "Modolva" }, modoIva);
        AddInsertBool(campos, columnas, parametros, values, new[] { "ReEquivalencia" }, reEquivalencia);
        AddInsertBool(campos, columnas, parametros, values, new[] { "SujetoPasivo" }, sujetoPasivo);
        AddInsertBool(campos, columnas, parametros, values, new[] { "Comunitario", "IntraComunitario" }, comunitario);
        AddInsertBool(campos, columnas, parametros, values, new[] { "ExtraComunitario", "Extra Comunitario", "Extracomunitario", "ExtraCom" }, extraComunitario);
        AddInsertBool(campos, columnas, parametros, values, new[] { "TerritorioSinIva" }, territorioSinIva);
        AddInsertBool(campos, columnas, parametros, values, new[] { "CriterioCaja" }, criterioCaja);
        AddInsertText(campos, columnas, parametros, values, new[] { "TipoNif" }, tipoNif);
        // FechaBaja is sent as a DateTime when it parses under the current culture or the
        // invariant culture, otherwise as trimmed text, and as NULL when blank.
        AddInsertDateOrText(campos, columnas, parametros, values, new[] { "FechaBaja" }, fechaBaja);
        AddInsertBool(campos, columnas, parametros, values, new[] { "DadoDeBaja" }, dadoDeBaja);
        AddInsertText(campos, columnas, parametros, values, new[] { "IntrCodCondEntrega" }, intrCodCondEntrega);
        AddInsertText(campos, columnas, parametros, values, new[] { "IntrCodNatTrans" }, intrCodNatTrans);
        AddInsertText(campos, columnas, parametros, values, new[] { "IntrCodModTrans" }, intrCodModTrans);
        AddInsertText(campos, columnas, parametros, values, new[] { "IntrCodPuerto" }, intrCodPuerto);
        AddInsertText(campos, columnas, parametros, values, new[] { "SeccionDefecto" }, seccionDefecto);
        AddInsertText(campos, columnas, parametros, values, new[] { "AlmacenDefecto" }, almacenDefecto);
        AddInsertBool(campos, columnas, parametros, values, new[] { "IRPF", "Irpf", "AplicarIRPF" }, usaIrpf);
        AddInsertNumber(campos, columnas, parametros, values, new[] { "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF" }, porcentajeIrpf);

        // Column names are quoted through Comillas, while all values travel as parameters. The
        // placeholder list is in the same order as the column list.
        var sqlInsert = $"INSERT INTO {Comillas(tableName)} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", parametros)})";

        using var command = connection.CreateCommand();
        command.CommandText = sqlInsert;

        // Parameters are added in list order, because the placeholders were numbered from 1 by
        // list position.
        for (var i = 0; i < values.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i]);
        }

        var filas = command.ExecuteNonQuery();

        // Any result other than exactly one affected row is reported as a failed insert.
        if (filas != 1)
        {
            throw new InvalidOperationException($"No se ha insertado el proveedor. Filas afectadas: {filas}.");
        }

        // Audit logging is best-effort: any exception from the vitácora is swallowed, so a logging
        // problem never undoes or reports against the completed insert.
        try
        {
            new Documentos.Repositories.AccessVitacoraRepository().RegistrarEntidad(
                Documentos.Repositories.VitacoraAccion.Alta,
                "11", $"Alta de Proveedor {codProveedor.Trim()}");
        }
        catch
        {
        }

        // La cuenta de proveedor es el mismo codigo en el Plan General Contable.
        try
        {
            // Loads every subaccount and compares codes trimmed and ignoring case, so a subaccount
            // is created only when none matches. Its title follows the same fiscal-name-else-name
            // rule as the row. Any exception here is swallowed, as the catch comment states.
            var repoContable = new SolvaDor.Modules.Contabilidad.Repositories.AccessAsientoRepository();
            var existeCuenta = repoContable.ObtenerSubCuentas().Any(sc =>
                string.Equals((sc.CodCuenta ?? "").Trim(), codProveedor.Trim(),
                    StringComparison.OrdinalIgnoreCase));
            if (!existeCuenta)
                repoContable.GuardarSubCuenta(
                    new SolvaDor.Modules.Contabilidad.Models.SubCuentaContable
                    {
                        CodCuenta = codProveedor.Trim(),
                        Titulo = string.IsNullOrWhiteSpace(nombreFiscal)
                            ? nombre : nombreFiscal,
                        TipoTercero = "P"
                    }, true, null);
        }
        catch
        {
            // No bloquear el guardado del proveedor si la cuenta no se puede crear.
        }
    }

    /// <summary>
    /// Updates the supplier identified by codProveedorOriginal with every supplied value. Blank
    /// text and number inputs write NULL rather than leaving the column alone. Columns missing from
    /// the schema are skipped and noted. Unlike the insert, this path applies no fallback for
    /// NombreFiscal or mailEnvio, and it doesn't change the code column itself.
    /// </summary>
    public void ActualizarProveedorBasico(
        string codProveedorOriginal,
        string nombre,
        string nombreFiscal,
        string nif,
        string telefono,
        string fax,
        string mail,
        string mailEnvio,
        string web,
        string personaContacto,
        string cargoContacto,
        string observaciones,
        string codDireccion,
        string codDireccionEnvio,
        string codGrupo,
        string tipoTarifa,
        string descuentoEnLinea,
        string descuentoComercial,
        string descuentoLineaArticulos,
        string descuentoPP,
        string codFormaPago,
        string codTipoPago,
        string dia1Pago,
        string dia2Pago,
        string codMoneda,
        string riesgo,
        string codRepresentante,
        string codAgenciaTransporte,
        string codIva,
        string contrapartida,
        string cuentaPago,
        string codCuentaBancaria,
        bool modoIva,
        bool reEquivalencia,
        bool sujetoPasivo,
        bool comunitario,
        bool extraComunitario,
        bool criterioCaja,
        string tipoNif,
        string fechaBaja,
        bool dadoDeBaja,
        string intrCodCondEntrega,
        string intrCodNatTrans,
        string intrCodModTrans,
        string intrCodPuerto,
        string seccionDefecto,
        string almacenDefecto,
        bool usaIrpf = false,
        string porcentajeIrpf = "",
        bool territorioSinIva = false,
        string centroCosteDefecto = "")
    {
        // As in the insert, this check runs before anything touches the database.
        SolvaDor.Modules.Contabilidad.Repositories.AccessAnaliticaRepository
            .ExigirQueElCentroDeLaFichaValga(centroCosteDefecto);

        if (string.IsNullOrWhiteSpace(codProveedorOriginal))
        {
            throw new InvalidOperationException(
                "No se puede guardar: el código original del proveedor está vacío.");
        }

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Proveedores");
        var campos = ObtenerCamposTabla(connection, tableName);

        var campoCodigo = ResolverCampo(campos,
            "CodProveedor",
            "CodigoProveedor",
            "Proveedor");

        // Leemos los valores ACTUALES del proveedor para poder registrar
        // exactamente qué campos cambian (la vitácora solo guarda texto, sin estructura,
        // así que necesitamos el "antes" y "después" nosotros mismos).
        var valoresAntes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Reads the whole current row with SELECT *, keyed by column name ignoring case. DBNull
        // becomes null and other values become invariant-culture strings. If no row matches, or
        // the read throws, the dictionary stays empty, and every set column with a non-blank new
        // value is then reported as changed.
        try
        {
            var selectSql = $"SELECT * FROM {Comillas(tableName)} WHERE {Comillas(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
            using var selectCmd = connection.CreateCommand();
            selectCmd.CommandText = selectSql;
            DbEngineHelper.AgregarParametro(selectCmd, DbEngineHelper.NombreParametro(1), codProveedorOriginal.Trim());
            using var selectReader = selectCmd.ExecuteReader();
            // Only the first matching row is captured; the update below guards separately against
            // matching several.
            if (selectReader.Read())
            {
                for (var i = 0; i < selectReader.FieldCount; i++)
                {
                    var nombreCol = selectReader.GetName(i);
                    var valor = selectReader.GetValue(i);
                    valoresAntes[nombreCol] = valor is DBNull ? null : Convert.ToString(valor, CultureInfo.InvariantCulture);
                }
            }
        }
        catch
        {
            // Si no se puede leer el "antes", la vitácora de modificaciones no
            // reseñará los campos cambiados, pero el guardado sigue.
        }

        // sets[i] holds a clause and values[i] holds its value; the change-detection loop further
        // down depends on that index alignment.
        var sets = new List<string>();
        var values = new List<object?>();

        // AddText turns blank input into NULL, so clearing a field on the form clears the column.
        // A value of "  " for Nombre, for example, stores NULL.
        AddText(campos, sets, values, new[] { "Nombre" }, nombre);
        AddText(campos, sets, values, new[] { "NombreFiscal" }, nombreFiscal);
        AddText(campos, sets, values, new[] { "NIF", "CIF" }, nif);
        AddText(campos, sets, values, new[] { "Telefono", "Teléfono" }, telefono);
        AddText(campos, sets, values, new[] { "FAX", "Fax" }, fax);
        AddText(campos, sets, values, new[] { "Mail", "eMail", "Email" }, mail);
        AddText(campos, sets, values, new[] { "mailEnvio" }, mailEnvio);
        AddText(campos, sets, values, new[] { "Web" }, web);
        AddText(campos, sets, values, new[] { "PersonaContacto" }, personaContacto);
        AddText(campos, sets, values, new[] { "CargoContacto" }, cargoContacto);
        AddText(campos, sets, values, new[] { "Observaciones" }, observaciones);
        AddText(campos, sets, values, new[] { "CodDireccion" }, codDireccion);
        AddText(campos, sets, values, new[] { "CodDireccionEnvio" }, codDireccionEnvio);
        AddText(campos, sets, values, new[] { "CodGrupo" }, codGrupo);
        AddText(campos, sets, values, new[] { "TipoTarifa" }, tipoTarifa);
        AddText(campos, sets, values, new[] { "DescuentoEnLinea" }, descuentoEnLinea);
        AddText(campos, sets, values, new[] { "DescuentoComercial" }, descuentoComercial);
        AddText(campos, sets, values, new[] { "DescuentoLineaArticulos" }, descuentoLineaArticulos);
        AddNumber(campos, sets, values, new[] { "DescuentoPP" }, descuentoPP);
        AddText(campos, sets, values, new[] { "CodFormaPago" }, codFormaPago);
        AddText(campos, sets, values, new[] { "CentroCosteDefecto" }, centroCosteDefecto);
        AddText(campos, sets, values, new[] { "CodTipoPago" }, codTipoPago);
        AddNumber(campos, sets, values, new[] { "Dia1Pago" }, dia1Pago);
        AddNumber(campos, sets, values, new[] { "Dia2Pago" }, dia2Pago);
        AddText(campos, sets, values, new[] { "CodMoneda" }, codMoneda);
        AddNumber(campos, sets, values, new[] { "Riesgo" }, riesgo);
        AddText(campos, sets, values, new[] { "CodRepresentante" }, codRepresentante);
        AddText(campos, sets, values, new[] { "CodAgenciaTransporte" }, codAgenciaTransporte);
        AddText(campos, sets, values, new[] { "CodIva" }, codIva);
        AddText(campos, sets, values, new[] { "Contrapartida" }, contrapartida);
        AddText(campos, sets, values, new[] { "CuentaPago" }, cuentaPago);
        AddText(campos, sets, values, new[] { "CodCuentaBancaria" }, codCuentaBancaria);
        AddBool(campos, sets, values, new[] { "ModoIva", "ModoIVa", "Modolva" }, modoIva);
        AddBool(campos, sets, values, new[] { "ReEquivalencia" }, reEquivalencia);
        AddBool(campos, sets, values, new[] { "SujetoPasivo" }, sujetoPasivo);
        AddBool(campos, sets, values, new[] { "Comunitario", "IntraComunitario" }, comunitario);
        AddBool(campos, sets, values, new[] { "ExtraComunitario", "Extra Comunitario", "Extracomunitario", "ExtraCom" }, extraComunitario);
        AddBool(campos, sets, values, new[] { "TerritorioSinIva" }, territorioSinIva);
        AddBool(campos, sets, values, new[] { "CriterioCaja" }, criterioCaja);
        AddText(campos, sets, values, new[] { "TipoNif" }, tipoNif);
        AddDateOrText(campos, sets, values, new[] { "FechaBaja" }, fechaBaja);
        AddBool(campos, sets, values, new[] { "DadoDeBaja" }, dadoDeBaja);
        AddText(campos, sets, values, new[] { "IntrCodCondEntrega" }, intrCodCondEntrega);
        AddText(campos, sets, values, new[] { "IntrCodNatTrans" }, intrCodNatTrans);
        AddText(campos, sets, values, new[] { "IntrCodModTrans" }, intrCodModTrans);
        AddText(campos, sets, values, new[] { "IntrCodPuerto" }, intrCodPuerto);
        AddText(campos, sets, values, new[] { "SeccionDefecto" }, seccionDefecto);
        AddText(campos, sets, values, new[] { "AlmacenDefecto" }, almacenDefecto);
        AddBool(campos, sets, values, new[] { "IRPF", "Irpf", "AplicarIRPF" }, usaIrpf);
        AddNumber(campos, sets, values, new[] { "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF" }, porcentajeIrpf);

        // Reached only when none of the listed columns exist; the code column was already resolved
        // above, or the method would have thrown.
        if (sets.Count == 0)
            return;

        // The key parameter is numbered after all SET values. With 50 SET clauses, for example,
        // the WHERE placeholder is number 51, and it is bound last to match.
        var sql = $"UPDATE {Comillas(tableName)} SET {string.Join(", ", sets)} WHERE {Comillas(campoCodigo)} = {DbEngineHelper.Placeholder(values.Count + 1)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        for (var i = 0; i < values.Count; i++)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i + 1), values[i]);
        }

        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(values.Count + 1), codProveedorOriginal.Trim());

        var filas = command.ExecuteNonQuery();

        // The message quotes the untrimmed original code, while the match itself used the trimmed
        // one.
        if (filas == 0)
        {
            throw new InvalidOperationException("No se ha actualizado ningún proveedor. No se encontró CodProveedor='" + codProveedorOriginal + "'.");
        }

        // This check runs after ExecuteNonQuery has returned, and no transaction is opened in this
        // method. The exception only reports the row count to the caller.
        if (filas > 1)
        {
            throw new InvalidOperationException(
                $"Protección activada: el guardado habría afectado {filas} filas. Se esperaba solo 1.");
        }

        // Calculamos qué campos realmente CAMBIARON (antes -> después) y lo
        // registramos en la vitácora. Si el usuario guardó pero no tocó nada,
        // no se registra nada.
        var cambios = new List<string>();
        // Walks the SET clauses in order and recovers each column name from its clause text. The
        // name is looked up in the before values, and both sides are compared after normalization.
        for (var i = 0; i < sets.Count; i++)
        {
            // sets[i] tiene el formato "`Campo` = ?" -> sacamos solo el nombre del campo
            var nombreCampo = ExtraerNombreColumna(sets[i]);
            // A column absent from the before snapshot leaves antes null, which normalizes to "".
            valoresAntes.TryGetValue(nombreCampo, out var antes);
            // The new value is rendered the same way as the before snapshot: invariant culture,
            // with null or DBNull as "".
            var despues = values[i] is null or DBNull ? "" : Convert.ToString(values[i], CultureInfo.InvariantCulture) ?? "";

            // Values are compared after NormalizarValorParaComparar and ignoring case. For
            // example, "ACME" before and "acme" after is not logged, while NULL before and "ACME"
            // after is.
            if (!string.Equals(NormalizarValorParaComparar(antes), NormalizarValorParaComparar(despues), StringComparison.OrdinalIgnoreCase))
            {
                // The entry shows the raw before and after strings, not the normalized ones.
                cambios.Add($"{nombreCampo}: '{antes}' → '{despues}'");
            }
        }

        // An empty change list writes nothing to the vitácora; logging failures are swallowed as
        // in the insert.
        var detalle = string.Join("; ", cambios);
        if (!string.IsNullOrWhiteSpace(detalle))
        {
            try
            {
                new Documentos.Repositories.AccessVitacoraRepository().RegistrarEntidad(
                    Documentos.Repositories.VitacoraAccion.Modificacion,
                    "11", $"Modificación de Proveedor {codProveedorOriginal.Trim()}: {detalle}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the text left of the first " = ", trimmed, with any leading or trailing [ ] " or `
    /// stripped. For example, "[NIF] = x" yields "NIF". A clause without " = " is stripped as a
    /// whole.
    /// </summary>
    private static string ExtraerNombreColumna(string clausulaSet)
    {
        var indiceIgual = clausulaSet.IndexOf(" = ", StringComparison.Ordinal);
        var parteIzq = indiceIgual >= 0 ? clausulaSet.Substring(0, indiceIgual) : clausulaSet;
        return parteIzq.Trim().Trim('[', ']', '"', '`');
    }

    /// <summary>
    /// Produces the comparison key for change detection. Blank or null input yields "". Text that
    /// parses as a decimal under NumberStyles.Any and the invariant culture is re-rendered with
    /// decimal.ToString, so " 1,000 " becomes "1000". "True" and "false" become "1" and "0".
    /// Anything else is returned trimmed.
    /// </summary>
    private static string NormalizarValorParaComparar(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return "";

        var v = valor.Trim();

        // Si ambos parecen numeros, los comparamos como numeros para asegurarnos de que
        // "604.0000" (lo que Access guarda al convertir) y "604" se consideran iguales aqui.
        if (decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var numero))
            return numero.ToString(CultureInfo.InvariantCulture);

        // Los campos Si/No de Access vuelven de ADO como -1 (segun proveedor) o 1/0/"True"/"False".
        // Normalizamos todo a 1/0 para que "True" no se considere un cambio respecto a -1.
        if (bool.TryParse(v, out var booleano))
            return booleano ? "1" : "0";
        if (v == "-1") return "1";

        return v;
    }

    /// <summary>
    /// Looks up BIC, IBAN and FechaFirma for one account in the CuentasBanc table. An empty triple
    /// is returned when either argument is blank, the table reports no columns, none of the three
    /// columns exists, or no row matches. The owner column comes from the CodCliente alias list; if
    /// neither it nor a CodCuenta alias exists, ResolverCampo throws.
    /// </summary>
    public (string Bic, string Iban, string FechaFirma) ObtenerDatosCuentaBancariaProveedor(string codProveedor, string codCuenta)
    {
        if (string.IsNullOrWhiteSpace(codProveedor) || string.IsNullOrWhiteSpace(codCuenta))
            return (string.Empty, string.Empty, string.Empty);

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "CuentasBanc");
        var campos = ObtenerCamposTabla(connection, tableName);

        if (campos.Count == 0) return (string.Empty, string.Empty, string.Empty);

        var campoTercero = ResolverCampo(campos, "CodCliente", "Cliente", "CodigoCliente");
        var campoCuenta  = ResolverCampo(campos, "CodCuenta", "Cuenta");
        // These three columns are matched by exact name ignoring case, with no aliases. Any that
        // is missing is simply left out of the SELECT and returned as "".
        var campoBic     = campos.FirstOrDefault(c => c.Equals("BIC", StringComparison.OrdinalIgnoreCase));
        var campoIban    = campos.FirstOrDefault(c => c.Equals("IBAN", StringComparison.OrdinalIgnoreCase));
        var campoFecha   = campos.FirstOrDefault(c => c.Equals("FechaFirma", StringComparison.OrdinalIgnoreCase));

        var columnas = new List<string>();
        if (campoBic     is not null) columnas.Add(Comillas(campoBic));
        if (campoIban    is not null) columnas.Add(Comillas(campoIban));
        if (campoFecha   is not null) columnas.Add(Comillas(campoFecha));

        if (columnas.Count == 0) return (string.Empty, string.Empty, string.Empty);

        // Both keys are bound as trimmed parameters 1 and 2, in the same order as the
        // placeholders.
        var sql = $"SELECT {string.Join(", ", columnas)} FROM {Comillas(tableName)} WHERE {Comillas(campoTercero)} = {DbEngineHelper.Placeholder(1)} AND {Comillas(campoCuenta)} = {DbEngineHelper.Placeholder(2)}";

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codProveedor.Trim());
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codCuenta.Trim());

        using var reader = command.ExecuteReader();

        if (!reader.Read())
            return (string.Empty, string.Empty, string.Empty);

        // SafeGet returns the value's ToString, so a date column comes back formatted in the
        // current culture. NULL comes back as "".
        var bic   = campoBic   is null ? string.Empty : SafeGet(reader, campoBic);
        var iban  = campoIban  is null ? string.Empty : SafeGet(reader, campoIban);
        var fecha = campoFecha is null ? string.Empty : SafeGet(reader, campoFecha);

        return (bic, iban, fecha);
    }

    /// <summary>
    /// Finds the first supplier whose NIF/CIF column equals the given value ignoring case. It
    /// returns null for blank input, when the table has neither NIF nor CIF, or when nothing
    /// matches. Optional columns that are missing become "" or false in the result, and only the
    /// code column is required.
    /// </summary>
    public ProveedorEncontradoPorNif? BuscarPorNif(string nif)
    {
        if (string.IsNullOrWhiteSpace(nif))
            return null;

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Proveedores");
        var campos = ObtenerCamposTabla(connection, tableName);

        var campoNif = campos.FirstOrDefault(c =>
            c.Equals("NIF", StringComparison.OrdinalIgnoreCase) ||
            c.Equals("CIF", StringComparison.OrdinalIgnoreCase));

        if (campoNif is null) return null;

        var campoCodigo = ResolverCampo(campos, "CodProveedor", "CodigoProveedor", "Proveedor");
        var campoNombre = campos.FirstOrDefault(c => c.Equals("Nombre", StringComparison.OrdinalIgnoreCase));
        var campoNombreFiscal = campos.FirstOrDefault(c => c.Equals("NombreFiscal", StringComparison.OrdinalIgnoreCase));
        // Unlike the NIF lookup above, this picks by alias priority: the first name in the array
        // that exists wins, because Select keeps array order.
        var campoIrpf = new[] { "IRPF", "Irpf", "AplicarIRPF" }
            .Select(n => campos.FirstOrDefault(c => c.Equals(n, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(c => c is not null);
        var campoPorcentajeIrpf = new[] { "PorcentajeIRPF", "PorcentajeIrpf", "IRPFPct", "PctIRPF" }
            .Select(n => campos.FirstOrDefault(c => c.Equals(n, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(c => c is not null);
        var campoContrapartida = campos.FirstOrDefault(c =>
            c.Equals("Contrapartida", StringComparison.OrdinalIgnoreCase));
        var campoReEquivalencia = campos.FirstOrDefault(c =>
            c.Equals("ReEquivalencia", StringComparison.OrdinalIgnoreCase));

        var columnas = new List<string> { Comillas(campoCodigo), Comillas(campoNif) };
        if (campoNombre is not null) columnas.Add(Comillas(campoNombre));
        if (campoNombreFiscal is not null) columnas.Add(Comillas(campoNombreFiscal));
        if (campoIrpf is not null) columnas.Add(Comillas(campoIrpf));
        if (campoPorcentajeIrpf is not null) columnas.Add(Comillas(campoPorcentajeIrpf));
        if (campoContrapartida is not null) columnas.Add(Comillas(campoContrapartida));
        if (campoReEquivalencia is not null) columnas.Add(Comillas(campoReEquivalencia));

        // The column goes through ExpresionTextoTolerante and both sides are upper-cased, using
        // UPPER on PostgreSQL and UCase otherwise. The bare '?' is then numbered by
        // NumerarPlaceholders before parameter 1 is bound with the trimmed NIF.
        var nifNormalizado = DbEngineHelper.ExpresionTextoTolerante(campoNif);
        var expresionIgualdadNif = DbEngineHelper.EsPostgres
            ? $"UPPER({nifNormalizado}) = UPPER(?)"
            : $"UCase({nifNormalizado}) = UCase(?)";
        var sql = $"SELECT {string.Join(", ", columnas)} FROM {Comillas(tableName)} WHERE {expresionIgualdadNif}";

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), nif.Trim());

        using var reader = command.ExecuteReader();

        // When several suppliers share the NIF, only the first row the reader returns is used.
        if (!reader.Read())
            return null;

        return new ProveedorEncontradoPorNif
        {
            Codigo = SafeGet(reader, campoCodigo),
            Nif = SafeGet(reader, campoNif),
            Nombre = campoNombre is null ? string.Empty : SafeGet(reader, campoNombre),
            NombreFiscal = campoNombreFiscal is null ? string.Empty : SafeGet(reader, campoNombreFiscal),
            UsaIrpf = campoIrpf is not null && ToBool(SafeGet(reader, campoIrpf)),
            PorcentajeIrpf = campoPorcentajeIrpf is null ? string.Empty : SafeGet(reader, campoPorcentajeIrpf),
            Contrapartida = campoContrapartida is null ? string.Empty : SafeGet(reader, campoContrapartida),
            ReEquivalencia = campoReEquivalencia is not null && ToBool(SafeGet(reader, campoReEquivalencia))
        };
    }

    /// <summary>
    /// Maps Access-style flag text to bool. "True", "sí", "si", "1" and "-1" give true, ignoring
    /// case for the words. "0", "No", "2" and blank give false.
    /// </summary>
    private static bool ToBool(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        value = value.Trim();
        return value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("sí", StringComparison.OrdinalIgnoreCase)
            || value.Equals("si", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1")
            || value.Equals("-1");
    }

    /// <summary>
    /// Fills the supplier's address codes only where they are currently empty. It does nothing when
    /// the code or codDireccion is blank, or when neither address column exists. The number of
    /// affected rows is ignored, so a supplier that already has addresses is left untouched without
    /// error.
    /// </summary>
    public void AsignarDireccionesSiVacias(string codProveedor, string codDireccion, string codDireccionEnvio)
    {
        if (string.IsNullOrWhiteSpace(codProveedor)
            || string.IsNullOrWhiteSpace(codDireccion))
            return;

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Proveedores");
        var campos = ObtenerCamposTabla(connection, tableName);

        var campoCodigo = ResolverCampo(campos, "CodProveedor", "CodigoProveedor", "Proveedor");
        var campoDireccion = campos.FirstOrDefault(c =>
            c.Equals("CodDireccion", StringComparison.OrdinalIgnoreCase));
        var campoDireccionEnvio = campos.FirstOrDefault(c =>
            c.Equals("CodDireccionEnvio", StringComparison.OrdinalIgnoreCase));

        if (campoDireccion is null && campoDireccionEnvio is null)
            return;

        var sets = new List<string>();
        var values = new List<object?>();
        var condiciones = new List<string>();

        // Each SET column adds its own emptiness test to the WHERE, and the tests are joined with
        // AND. When both columns are set, the row changes only if both are empty; one filled
        // column blocks both writes.
        if (campoDireccion is not null)
        {
            sets.Add($"{Comillas(campoDireccion)} = ?");
            values.Add(codDireccion.Trim());
            condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoDireccion)} = ''");
        }

        // The delivery address is written only when one is supplied; otherwise its column is
        // neither set nor tested.
        if (campoDireccionEnvio is not null && !string.IsNullOrWhiteSpace(codDireccionEnvio))
        {
            sets.Add($"{Comillas(campoDireccionEnvio)} = ?");
            values.Add(codDireccionEnvio.Trim());
            condiciones.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoDireccionEnvio)} = ''");
        }

        if (sets.Count == 0)
            return;

        // Written with bare '?' marks, which NumerarPlaceholders numbers left to right. That gives
        // the SET values first and the supplier code last, matching the binding order below.
        var sql = $"UPDATE {Comillas(tableName)} SET {string.Join(", ", sets)} WHERE {Comillas(campoCodigo)} = ? AND {string.Join(" AND ", condiciones)}";

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);

        var i = 1;
        foreach (var valor in values)
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), valor ?? DBNull.Value);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), codProveedor.Trim());

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Suggests a TipoNIF code from the shape of the NIF. The FacturaePersonType checks run in the
    /// order DNI, NIE, CIF, and each picks the words to search for. The TipoNIF table is scanned
    /// for descriptions containing any of those words, ignoring case.
    /// </summary>
    public string SugerirTipoNifPorFormato(string nif)
    {
        if (string.IsNullOrWhiteSpace(nif))
            return string.Empty;

        string[] palabrasBusqueda;
        if (SolvaDor.Modules.Documentos.Facturae.FacturaePersonType.EsDni(nif))
            palabrasBusqueda = new[] { "NIF", "DNI" };
        else if (SolvaDor.Modules.Documentos.Facturae.FacturaePersonType.EsNie(nif))
            palabrasBusqueda = new[] { "NIE" };
        else if (SolvaDor.Modules.Documentos.Facturae.FacturaePersonType.EsCif(nif))
            palabrasBusqueda = new[] { "CIF" };
        else
            return string.Empty;

        // Any database failure, including a missing table or column read, yields "", so a
        // suggestion never blocks the caller.
        try
        {
            using var connection = AppSession.CrearConexionEmpresa();
            connection.Open();

            var tableName = ResolverTabla(connection, "TipoNIF");
            var campos = ObtenerCamposTabla(connection, tableName);

            var campoCodigo = campos.FirstOrDefault(c => c.Equals("TipoNIF", StringComparison.OrdinalIgnoreCase));
            var campoDescripcion = campos.FirstOrDefault(c => c.Equals("Descripcion", StringComparison.OrdinalIgnoreCase));
            if (campoCodigo is null || campoDescripcion is null) return string.Empty;

            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {Comillas(campoCodigo)}, {Comillas(campoDescripcion)} FROM {Comillas(tableName)}";
            using var reader = command.ExecuteReader();

            var candidato = string.Empty;
            var encontrados = 0;
            while (reader.Read())
            {
                var descripcion = SafeGet(reader, campoDescripcion);
                if (palabrasBusqueda.Any(palabra => descripcion.Contains(palabra, StringComparison.OrdinalIgnoreCase)))
                {
                    candidato = SafeGet(reader, campoCodigo);
                    encontrados++;
                }
            }

            // A code is returned only when exactly one description matches. Two rows both
            // mentioning "NIF", for example, give "" rather than a guess.
            return encontrados == 1 ? candidato : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes the bank account code only when the column is currently empty, through the same
    /// tolerant-expression test used for addresses. Blank arguments or a missing CodCuentaBancaria
    /// column return without a query, and the affected row count is ignored.
    /// </summary>
    public void AsignarCuentaBancariaSiVacia(string codProveedor, string codCuentaBancaria)
    {
        if (string.IsNullOrWhiteSpace(codProveedor) || string.IsNullOrWhiteSpace(codCuentaBancaria))
            return;

        using var connection = AppSession.CrearConexionEmpresa();
        connection.Open();

        var tableName = ResolverTabla(connection, "Proveedores");
        var campos = ObtenerCamposTabla(connection, tableName);

        var campoCodigo = ResolverCampo(campos, "CodProveedor", "CodigoProveedor", "Proveedor");
        var campoCuenta = campos.FirstOrDefault(c =>
            c.Equals("CodCuentaBancaria", StringComparison.OrdinalIgnoreCase));

        if (campoCuenta is null)
            return;

        var sql = $"UPDATE {Comillas(tableName)} SET {Comillas(campoCuenta)} = ? WHERE {Comillas(campoCodigo)} = ? AND {DbEngineHelper.ExpresionTextoTolerante(campoCuenta)} = ''";

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codCuentaBancaria.Trim());
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(2), codProveedor.Trim());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts rows whose code equals the given value as bound; no trimming or case folding is
    /// applied in the SQL. Convert.ToInt32 accepts whichever integer type the provider returns for
    /// COUNT(*).
    /// </summary>
    private static bool ExisteProveedor(DbConnection connection, string tableName, string campoCodigo, string codProveedor)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {Comillas(tableName)} WHERE {Comillas(campoCodigo)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codProveedor);

        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Single point of identifier quoting, so every table and column name in this class is quoted
    /// the way DbEngineHelper does it.
    /// </summary>
    private static string Comillas(string identificador)
    {
        return DbEngineHelper.Comillas(identificador);
    }

    /// <summary>
    /// Returns the column's value as text, or "" when the value is DBNull. "" is also returned when
    /// GetOrdinal or any read throws, so an unexpected column name never ends a lookup.
    /// </summary>
    private static string SafeGet(DbDataReader reader, string fieldName)
    {
        try
        {
            var ordinal = reader.GetOrdinal(fieldName);

            if (ordinal >= 0 && !reader.IsDBNull(ordinal))
                return reader.GetValue(ordinal)?.ToString() ?? string.Empty;
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries the row's fields in the given order and returns the first non-blank string, or "" when
    /// every field is blank.
    /// </summary>
    private static string FirstValue(LookupRow row, params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
        {
            var value = row.GetString(fieldName);

            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }

    /// <summary>
    /// Adds one SET clause for the first alias present in the schema. When no alias exists, the
    /// first alias is noted in CamposNoGuardados and nothing is added, so placeholder numbering
    /// stays contiguous. Blank text becomes DBNull; other text is trimmed.
    /// </summary>
    private static void AddText(HashSet<string> campos,
                                List<string> sets,
                                List<object?> values,
                                string[] aliases,
                                string value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        sets.Add($"{Comillas(campo)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }


    /// <summary>
    /// Same alias handling as AddText, with the value converted by ParseNumberOrDbNull.
    /// </summary>
    private static void AddNumber(HashSet<string> campos,
                                  List<string> sets,
                                  List<object?> values,
                                  string[] aliases,
                                  string value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        sets.Add($"{Comillas(campo)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(ParseNumberOrDbNull(value));
    }

    /// <summary>
    /// Same alias handling, but the bool is bound as-is; blank or NULL never occurs for flags.
    /// </summary>
    private static void AddBool(HashSet<string> campos,
                                List<string> sets,
                                List<object?> values,
                                string[] aliases,
                                bool value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        sets.Add($"{Comillas(campo)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(value);
    }

    /// <summary>
    /// Same alias handling, with the value converted by ParseDateOrDbNull.
    /// </summary>
    private static void AddDateOrText(HashSet<string> campos,
                                      List<string> sets,
                                      List<object?> values,
                                      string[] aliases,
                                      string value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        sets.Add($"{Comillas(campo)} = {DbEngineHelper.Placeholder(values.Count + 1)}");
        values.Add(ParseDateOrDbNull(value));
    }

    /// <summary>
    /// INSERT variant of AddText. It also skips a column whose quoted name, compared ignoring case,
    /// is already in columnas, so two calls resolving to the same column can't produce a duplicate
    /// column in the statement.
    /// </summary>
    private static void AddInsertText(HashSet<string> campos,
                                      List<string> columnas,
                                      List<string> parametros,
                                      List<object?> values,
                                      string[] aliases,
                                      string value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        if (columnas.Any(c => c.Equals(Comillas(campo), StringComparison.OrdinalIgnoreCase)))
            return;

        columnas.Add(Comillas(campo));
        parametros.Add(DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim());
    }

    /// <summary>
    /// INSERT variant for numbers, with the same duplicate-column guard and ParseNumberOrDbNull
    /// conversion.
    /// </summary>
    private static void AddInsertNumber(HashSet<string> campos,
                                        List<string> columnas,
                                        List<string> parametros,
                                        List<object?> values,
                                        string[] aliases,
                                        string value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        if (columnas.Any(c => c.Equals(Comillas(campo), StringComparison.OrdinalIgnoreCase)))
            return;

        columnas.Add(Comillas(campo));
        parametros.Add(DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(ParseNumberOrDbNull(value));
    }

    /// <summary>
    /// INSERT variant for flags, with the same duplicate-column guard; the bool is bound unchanged.
    /// </summary>
    private static void AddInsertBool(HashSet<string> campos,
                                      List<string> columnas,
                                      List<string> parametros,
                                      List<object?> values,
                                      string[] aliases,
                                      bool value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        if (columnas.Any(c => c.Equals(Comillas(campo), StringComparison.OrdinalIgnoreCase)))
            return;

        columnas.Add(Comillas(campo));
        parametros.Add(DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(value);
    }

    /// <summary>
    /// INSERT variant for dates, with the same duplicate-column guard and ParseDateOrDbNull
    /// conversion.
    /// </summary>
    private static void AddInsertDateOrText(HashSet<string> campos,
                                            List<string> columnas,
                                            List<string> parametros,
                                            List<object?> values,
                                            string[] aliases,
                                            string value)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
        {
            SolvaDor.Shared.Data.CamposNoGuardados.Anotar(aliases.Length > 0 ? aliases[0] : "");
            return;
        }

        if (columnas.Any(c => c.Equals(Comillas(campo), StringComparison.OrdinalIgnoreCase)))
            return;

        columnas.Add(Comillas(campo));
        parametros.Add(DbEngineHelper.Placeholder(values.Count + 1));
        values.Add(ParseDateOrDbNull(value));
    }

    /// <summary>
    /// Treats the input as comma-decimal text: every dot is removed, then commas become dots. For
    /// example, "1.234,56" becomes "1234.56" and parses to 1234.56, while "12.5" becomes "125" and
    /// parses to 125. Blank input gives DBNull, and text that still won't parse is returned
    /// trimmed.
    /// </summary>
    private static object? ParseNumberOrDbNull(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return DBNull.Value;

        var cleaned = value.Trim().Replace(".", "").Replace(",", ".");

        if (decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
            return decimalValue;

        return value.Trim();
    }

    /// <summary>
    /// Tries the current culture first and then the invariant culture, so which reading wins for
    /// ambiguous day/month text depends on the current culture. Blank input gives DBNull, and
    /// unparsable text is returned trimmed.
    /// </summary>
    private static object? ParseDateOrDbNull(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return DBNull.Value;

        if (DateTime.TryParse(value.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out var currentCultureDate))
            return currentCultureDate;

        if (DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariantDate))
            return invariantDate;

        return value.Trim();
    }

    /// <summary>
    /// Returns the first alias present, honoring alias order and ignoring case through the set's
    /// comparer. It throws with the full alias list when none exists, which stops every caller
    /// before it issues SQL.
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] aliases)
    {
        var campo = aliases.FirstOrDefault(alias => campos.Contains(alias));

        if (string.IsNullOrWhiteSpace(campo))
            throw new InvalidOperationException("No se encontró ninguno de estos campos: " + string.Join(", ", aliases));

        return campo;
    }

    /// <summary>
    /// Returns the table name as the database spells it when one matches ignoring case. Otherwise
    /// the requested name is returned unchanged, and any missing-table error surfaces later, at the
    /// first query.
    /// </summary>
    private static string ResolverTabla(DbConnection connection, string tableName)
    {
        var tablas = DbEngineHelper.ObtenerNombresTablas(connection);
        return tablas.FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase)) ?? tableName;
    }

    /// <summary>
    /// Wraps the reported column names in a set that ignores case, so every Contains check and
    /// alias lookup in this class matches "nif" to "NIF".
    /// </summary>
    private static HashSet<string> ObtenerCamposTabla(DbConnection connection, string tableName)
    {
        var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, tableName);
        return new HashSet<string>(columnas.Keys, StringComparer.OrdinalIgnoreCase);
    }
}
