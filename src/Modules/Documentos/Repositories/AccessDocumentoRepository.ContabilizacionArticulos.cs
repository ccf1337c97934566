using SolvaDor.Modules.Articulos.Services;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.Services;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.Context;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SolvaDor.Modules.Documentos.Repositories;

public partial class AccessDocumentoRepository
{
    /// <summary>
    /// Returns the item codes classed as services. When the items table or its code or type column
    /// can't be found, every code counts as a service only if the company setting says items are
    /// services, and none otherwise.
    /// </summary>
    private static HashSet<string> ResolverArticulosServicio(DbConnection connection, DbTransaction transaction, IEnumerable<string> codigosArticulo)
    {
        // Every set and dictionary here compares codes ignoring case, matching the Distinct below,
        // so lookups by the caller's code succeed whatever its casing.
        var servicios = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Codes are trimmed and deduplicated first so each one is sent once as a parameter; an
        // empty list returns before any database access.
        var codigos = codigosArticulo
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (codigos.Count == 0)
        {
            return servicios;
        }

        bool articulosEsSoloServicios = SolvaDorRuntimeContext.ValoresDefecto.ArticulosSonServicios;
        string tablaArticulos = ResolverTablaExistente(connection, "Articulos", "Articulo");
        if (string.IsNullOrWhiteSpace(tablaArticulos))
        {
            if (articulosEsSoloServicios)
            {
                foreach (string codigo in codigos) servicios.Add(codigo);
            }
            return servicios;
        }

        HashSet<string> camposArticulos = ObtenerCamposTabla(connection, tablaArticulos);
        string campoCodigo = ResolverCampoOpcional(camposArticulos, "CodArticulo", "Codigo");
        string campoTipo = ResolverCampoOpcional(camposArticulos, "TipoArticulo", "CodTipo", "CodTipoArticulo");
        if (campoCodigo is null || campoTipo is null)
        {
            if (articulosEsSoloServicios)
            {
                foreach (string codigo in codigos) servicios.Add(codigo);
            }
            return servicios;
        }

        // Missing fiscal types are not an error: an empty class is passed to the classifier, which
        // decides from the company setting.
        var tiposFiscales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string tablaTipos = ResolverTablaExistente(connection, "TipoArticulo", "TiposArticulo");
        if (!string.IsNullOrWhiteSpace(tablaTipos))
        {
            HashSet<string> camposTipos = ObtenerCamposTabla(connection, tablaTipos);
            string campoCodTipo = ResolverCampoOpcional(camposTipos, "CodTipo", "Codigo", "CodTipoArticulo");
            string campoClaseFiscal = ResolverCampoOpcional(camposTipos, "ClaseFiscal");
            if (campoCodTipo is not null && campoClaseFiscal is not null)
            {
                string sqlTipos = $"SELECT {C(campoCodTipo)}, {C(campoClaseFiscal)} FROM {C(tablaTipos)}";
                using var cmdTipos = connection.CreateCommand();
                cmdTipos.CommandText = sqlTipos; cmdTipos.Transaction = transaction;
                using var readerTipos = cmdTipos.ExecuteReader();
                while (readerTipos.Read())
                {
                    Dictionary<string, object?> fila = ReaderToDictionary(readerTipos);
                    string codigo = FirstValue(fila, campoCodTipo).Trim();
                    if (codigo.Length > 0) tiposFiscales[codigo] = FirstValue(fila, campoClaseFiscal).Trim();
                }
            }
        }

        // One positional placeholder per code; they are numbered afterwards for engines that need
        // named parameters, and the parameter names follow the same 1-based order.
        string nombres = string.Join(", ", codigos.Select(_ => "?"));
        string sql = $"SELECT {C(campoCodigo)}, {C(campoTipo)} FROM {C(tablaArticulos)} WHERE {C(campoCodigo)} IN ({nombres})";
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        command.Transaction = transaction;
        int indice = 1;
        foreach (string codigo in codigos) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice++), codigo);

        var tipoPorArticulo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                Dictionary<string, object?> fila = ReaderToDictionary(reader);
                string codigo = FirstValue(fila, campoCodigo).Trim();
                if (codigo.Length > 0) tipoPorArticulo[codigo] = FirstValue(fila, campoTipo).Trim();
            }
        }

        foreach (string codigo in codigos)
        {
            // Codes not found in the table get an empty type and are classified like an item with
            // no fiscal class.
            string tipo = tipoPorArticulo.TryGetValue(codigo, out string? valor) ? valor : "";
            string clase = tipo.Length > 0 && tiposFiscales.TryGetValue(tipo, out string? fiscal) ? fiscal : "";
            if (ClasificacionBienServicio.Resolver(clase, articulosEsSoloServicios)
                == Modules.Articulos.Services.ClaseFiscalArticulo.Servicio)
            {
                servicios.Add(codigo);
            }
        }

        return servicios;
    }

    /// <summary>
    /// Lee de una vez, código a código, el centro de coste que los artículos llevan asignado de
    /// serie.
    /// Devuelve solo los que tienen uno; el resto se queda fuera y allí se entenderá que el
    /// artículo no trae nada.
    /// </summary>
    internal static Dictionary<string, string> CentrosPorDefectoDeLosArticulos(DbConnection connection, DbTransaction transaction, IEnumerable<string> codigosArticulo)
    {
        var centros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var codigos = codigosArticulo
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (codigos.Count == 0) return centros;

        string tablaArticulos = ResolverTablaExistente(connection, "Articulos", "Articulo");
        if (string.IsNullOrWhiteSpace(tablaArticulos)) return centros;

        HashSet<string> campos = ObtenerCamposTabla(connection, tablaArticulos);
        string campoCodigo = ResolverCampoOpcional(campos, "CodArticulo", "Codigo");
        string campoCentro = ResolverCampoOpcional(campos, "CodCentroCoste");
        if (campoCodigo is null || campoCentro is null) return centros;

        string nombres = string.Join(", ", codigos.Select(_ => "?"));
        string sql = $"SELECT {C(campoCodigo)}, {C(campoCentro)} FROM {C(tablaArticulos)} WHERE {C(campoCodigo)} IN ({nombres})";

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        command.Transaction = transaction;
        int indice = 1;
        foreach (string codigo in codigos) DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice++), codigo);

        using var reader = command.ExecuteReader();
        // Returns an empty map if no reader comes back; rows with an empty code or centre are left
        // out, so a missing key means "no centre".
        if (reader is null) return centros;
        while (reader.Read())
        {
            Dictionary<string, object?> fila = ReaderToDictionary(reader);
            string clave = FirstValue(fila, campoCodigo).Trim();
            string centro = FirstValue(fila, campoCentro).Trim();
            if (!string.IsNullOrWhiteSpace(clave) && !string.IsNullOrWhiteSpace(centro)) centros[clave] = centro;
        }
        return centros;
    }

    /// <summary>
    /// El centro de coste que el tercero lleva por defecto (su ficha: "Centro de coste por
    /// defecto"), de la tabla de proveedores o de la de clientes.
    /// </summary>
    internal static string CentroPorDefectoDelTercero(DbConnection connection, DbTransaction transaction, string codTercero, bool esProveedor)
    {
        // A null or blank party code returns an empty string, the same as a party without a centre
        // or a missing table or column.
        string codigo = (codTercero ?? string.Empty).Trim();
        if (codigo.Length == 0) return string.Empty;

        string tabla = esProveedor
            ? ResolverTablaExistente(connection, "Proveedores", "Proveedor")
            : ResolverTablaExistente(connection, "Clientes", "Cliente");
        if (string.IsNullOrWhiteSpace(tabla)) return string.Empty;

        HashSet<string> campos = ObtenerCamposTabla(connection, tabla);
        string campoCodigo = ResolverCampoOpcional(campos, esProveedor ? "CodProveedor" : "CodCliente", "Codigo");
        string campoCentro = ResolverCampoOpcional(campos, "CentroCosteDefecto");
        if (campoCodigo is null || campoCentro is null) return string.Empty;

        string sql = $"SELECT {C(campoCentro)} FROM {C(tabla)} WHERE {C(campoCodigo)} = ?";
        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        command.Transaction = transaction;
        DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codigo);
        using var reader = command.ExecuteReader();
        // Only the first matching row is used; no match yields an empty string.
        if (reader is null || !reader.Read()) return string.Empty;
        return FirstValue(ReaderToDictionary(reader), campoCentro).Trim();
    }

    /// <summary>
    /// Cuenta de contrapartida por defecto de cada artículo de la factura: en compras, la del
    /// campo <c>ContrapartidaCompras</c> y, en ventas, <c>ContrapartidaVentas</c>. Devuelve
    /// solo los artículos que la tienen.
    /// </summary>
    private static Dictionary<string, string> ResolverContrapartidasArticulos(DbConnection connection, DbTransaction transaction, IEnumerable<string> codigosArticulo, bool esProveedor)
    {
        var contrapartidas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var codigos = codigosArticulo
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (codigos.Count == 0)
        {
            return contrapartidas;
        }

        string tablaArticulos = ResolverTablaExistente(connection, "Articulos", "Articulo");
        if (string.IsNullOrWhiteSpace(tablaArticulos))
        {
            return contrapartidas;
        }

        HashSet<string> camposArticulos = ObtenerCamposTabla(connection, tablaArticulos);
        string campoCodigo = ResolverCampoOpcional(camposArticulos, "CodArticulo", "Codigo");
        string campoContrapartida = ResolverCampoOpcional(camposArticulos, esProveedor ? "ContrapartidaCompras" : "ContrapartidaVentas");
        if (campoCodigo is null || campoContrapartida is null)
        {
            return contrapartidas;
        }

        string nombres = string.Join(", ", codigos.Select(_ => "?"));
        string sql = $"SELECT {C(campoCodigo)}, {C(campoContrapartida)} FROM {C(tablaArticulos)} WHERE {C(campoCodigo)} IN ({nombres})";

        using var command = connection.CreateCommand();
        command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        command.Transaction = transaction;
        int indice = 1;
        foreach (string codigo in codigos)
        {
            DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(indice++), codigo);
        }

        using var reader = command.ExecuteReader();
        if (reader is null)
        {
            return contrapartidas;
        }
        while (reader.Read())
        {
            Dictionary<string, object?> fila = ReaderToDictionary(reader);
            string clave = FirstValue(fila, campoCodigo).Trim();
            string contrapartida = FirstValue(fila, campoContrapartida).Trim();
            if (!string.IsNullOrWhiteSpace(clave) && !string.IsNullOrWhiteSpace(contrapartida))
            {
                // A later row with the same code, in any casing, overwrites an earlier one.
                contrapartidas[clave] = contrapartida;
            }
        }

        return contrapartidas;
    }

    /// <summary>
    /// Resuelve, línea a línea, la subcuenta de contrapartida que corresponde: la del artículo
    /// de la línea o, si no tiene, la cuenta por defecto de la contabilización.
    /// </summary>
    private static List<GrupoApunteArticulo> AgruparLineasPorSubcuentaArticulo(
        IEnumerable<SolvaDor.Modules.Documentos.Models.DocumentoLinea> lineas,
        IReadOnlyDictionary<string, string> contrapartidaPorArticulo,
        string cuentaPorDefecto, IReadOnlyDictionary<string, string>? centroPorArticulo = null, string centroDelTercero = "",
        string codTercero = "",
        AccessAnaliticaRepository.LoQueHaceFaltaParaLasReglas? loDeLasReglas = null,
        IReadOnlyDictionary<string, string>? centroPorSubcuenta = null)
    {
        // Groups are keyed by account case-insensitively, so "6000" and "6000 " after trimming, or
        // differently cased codes, fall into the same entry.
        var grupos = new Dictionary<string, (decimal Peso, List<SolvaDor.Shared.Contabilidad.TrozoDeLaFactura> Trozos)>(StringComparer.OrdinalIgnoreCase);
        foreach (var linea in lineas)
        {
            // Lines with zero weight are skipped entirely, so they create no group, no slice of
            // analytics, and never pick an account.
            decimal peso = PesoContableDeLaLinea(linea);
            if (peso == 0m) continue;
            string cuenta = cuentaPorDefecto;
            string linArticulo = linea.CodArticulo?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(linArticulo)
                && contrapartidaPorArticulo.TryGetValue(linArticulo, out string? contrapartida)
                && !string.IsNullOrWhiteSpace(contrapartida))
            {
                cuenta = contrapartida.Trim();
            }

            // An empty account can only come from an empty default with no item counter account;
            // such a line is dropped from the split.
            if (string.IsNullOrWhiteSpace(cuenta)) continue;
            if (!grupos.TryGetValue(cuenta, out var acumulado))
            {
                acumulado = (0m, new List<SolvaDor.Shared.Contabilidad.TrozoDeLaFactura>());
            }

            // El centro de la LINEA cuando lo traiga; además, el del artículo, si lo tiene.
            string centroLinea = (linea.CodCentroCoste ?? string.Empty).Trim();
            string centroPorDefecto = string.Empty;
            if (centroPorArticulo is not null && linArticulo.Length > 0
                && centroPorArticulo.TryGetValue(linArticulo, out string? dArticulo))
            {
                centroPorDefecto = (dArticulo ?? string.Empty).Trim();
            }

            // El "Centro de coste por subcuenta" de la cuenta de la línea, si lo tiene.
            string centroDeLaCuenta = centroPorSubcuenta is not null
                && centroPorSubcuenta.TryGetValue(cuenta.Trim(), out string? deLaCuenta) ? deLaCuenta : string.Empty;

            // Cada eje de la línea se asigna por SUS reglas, con los datos de la factura y el
            // peso del importe de cada línea.
            Dictionary<string, SolvaDor.Shared.Contabilidad.CentroPropuesto> centrosPropuestos = SolvaDor.Shared.Contabilidad.ReglasCentroDeCoste.ElDeUnaLineaDeFacturaEnCadaEje(
                loDeLasReglas?.Ejes,
                new SolvaDor.Shared.Contabilidad.LoQueSeSabeParaLasReglas
                {
                    Cuenta = cuenta,
                    CodTercero = (codTercero ?? string.Empty).Trim(), // el tercero de la factura
                    CodArticulo = linArticulo,
                    Descripcion = linea.Descripcion ?? string.Empty,
                },
                loDeLasReglas?.Reglas,
                loDeLasReglas?.LineasPorPlantilla.Keys,
                centroLinea, null, centroPorDefecto, centroDelTercero, centroDeLaCuenta);

            // UN trozo por cada eje: lo que toca de la cuenta dentro de esta línea.
            acumulado.Trozos.AddRange(SolvaDor.Shared.Contabilidad.ReglasImputacionAutomatica.LosTrozosEnCadaEje(centrosPropuestos, peso, loDeLasReglas?.LineasPorPlantilla));
            // The tuple is a value, so the new weight has to be stored back; the slice list is the
            // same instance and is already updated in place.
            grupos[cuenta] = (acumulado.Peso + peso, acumulado.Trozos);
        }

        var resultado = new List<GrupoApunteArticulo>();
        foreach (var (cuenta, datos) in grupos)
        {
            resultado.Add(new GrupoApunteArticulo(cuenta, datos.Peso, SolvaDor.Shared.Contabilidad.ReglasAnaliticaDeLaFactura.CentroDeLaColumnaVieja(datos.Trozos), datos.Trozos));
        }
        // Sorted by account so the order of the entries, and which group absorbs the rounding
        // remainder, does not depend on dictionary order.
        return resultado.OrderBy(g => g.Cuenta, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Posts one side of an invoice against its counter accounts, split by the accounts of the item
    /// lines in proportion to each line's weight, with analytics per entry. Returns the last entry
    /// number used.
    /// </summary>
    private static int CrearApuntesPorArticulo(
        DbConnection connection,
        DbTransaction transaction,
        string tablaApuntes,
        DateTime fechaAsiento,
        int asiento,
        int apunte,
        string seccion,
        IEnumerable<SolvaDor.Modules.Documentos.Models.DocumentoLinea> lineas,
        IReadOnlyDictionary<string, string> contrapartidaPorArticulo,
        string cuentaPorDefecto,
        string descripcion,
        decimal importeTotal,
        bool esDebe,
        string codMoneda,
        decimal cambio, IReadOnlyDictionary<string, string>? centroPorArticulo = null, string centroDelTercero = "",
        string codTercero = "")
    {
        // A zero total posts nothing and hands back the entry number unchanged, so the caller's
        // numbering is unaffected.
        if (importeTotal == 0m)
        {
            return apunte;
        }

        // Las reglas analíticas no dependen de la línea.
        AccessAnaliticaRepository.LoQueHaceFaltaParaLasReglas loDeLasReglas = AccessAnaliticaRepository.LoDeLasReglas(connection, transaction);
        var lineasLista = lineas.ToList();
        // El centro de coste de cada CUENTA que puede ir en las lineas (la de la
        // contrapartida de cada articulo y la cuenta por defecto).
        var centroPorSubcuenta = ResolverCentrosCosteDefectoDeSubcuentas(
            connection, transaction, lineasLista
                .Select(l => (l.CodArticulo ?? string.Empty).Trim())
                .Select(a => a.Length > 0 && contrapartidaPorArticulo.TryGetValue(a, out string? p) ? p : null)
                .Append(cuentaPorDefecto));
        var grupos = AgruparLineasPorSubcuentaArticulo(
            lineasLista,
            contrapartidaPorArticulo,
            cuentaPorDefecto, centroPorArticulo, centroDelTercero, codTercero, loDeLasReglas, centroPorSubcuenta);
        // With zero or one group there is nothing to split, so the full amount is posted in one
        // entry. With no usable lines at all it goes to the default account without analytics.
        if (grupos.Count <= 1)
        {
            string cuentaUnica = grupos.Count == 1 ? grupos[0].Cuenta : cuentaPorDefecto;
            // El centro de coste común de esa cuenta, si lo hay.
            string centroQuedaFijado = grupos.Count == 1 ? grupos[0].CentroCosteComun : "";
            // The entry number is pre-incremented here, and whatever the call returns becomes the
            // new current number, which is then passed on to the analytics for this entry.
            apunte = CrearApunteContable(connection, transaction, tablaApuntes, fechaAsiento, asiento, ++apunte, seccion, cuentaUnica, descripcion,
                esDebe ? importeTotal : 0m, esDebe ? 0m : importeTotal, codMoneda, cambio,
                centroQuedaFijado);

            // Y con la analítica de la factura que lleva. Con una sola cuenta la imputación
            // del apunte es el importe íntegro.
            if (grupos.Count == 1)
            {
                EscribirLaAnaliticaDeUnApunteDeFactura(
                    connection, transaction, fechaAsiento, asiento, seccion, apunte, cuentaUnica,
                    esDebe ? importeTotal : -importeTotal, grupos[0].Trozos);
            }
            return apunte;
        }

        decimal pesoTotal = grupos.Sum(g => g.Peso);
        // Lines can carry weight that cancels out, so the sum can be zero with several groups;
        // dividing by it would throw, so the whole amount goes to the default account with no cost
        // centre.
        if (pesoTotal == 0m)
        {
            // El desglose de la factura no lleva importe por línea: no se distribuye
            // a ciegas, el importe va íntegro a la contrapartida por defecto.
            return CrearApunteContable(connection, transaction, tablaApuntes, fechaAsiento, asiento, ++apunte, seccion, cuentaPorDefecto, descripcion,
                esDebe ? importeTotal : 0m, esDebe ? 0m : importeTotal, codMoneda, cambio, "");
        }

        decimal acumulado = 0m;
        for (int i = 0; i < grupos.Count; i++)
        {
            var grupo = grupos[i];
            // The last group takes the remainder instead of its own share, so the entries always
            // add up exactly to importeTotal despite rounding. Example: 100.00 over three equal
            // weights gives 33.33, 33.33 and then 100.00 − 66.66 = 33.34.
            decimal importeSub = i == grupos.Count - 1
                ? Redondear2(importeTotal - acumulado)
                : Redondear2(importeTotal * grupo.Peso / pesoTotal);
            // Only the non-last groups feed the running total; the last one is derived from it and
            // must not be added back.
            if (i != grupos.Count - 1)
            {
                acumulado += importeSub;
            }
            // A share that rounds to zero gets no entry and no analytics, but its amount is still
            // covered by the last group's remainder.
            if (importeSub == 0m) continue;

            apunte = CrearApunteContable(connection, transaction, tablaApuntes, fechaAsiento, asiento, ++apunte, seccion, grupo.Cuenta, descripcion,
                esDebe ? importeSub : 0m, esDebe ? 0m : importeSub, codMoneda, cambio,
                grupo.CentroCosteComun);

            // Cada subcuenta de la factura lleva su trozo de analítica. E importeSub ya
            // viene redondeado, así que sus trozos cuadran a céntimo con el apunte.
            EscribirLaAnaliticaDeUnApunteDeFactura(
                connection, transaction, fechaAsiento, asiento, seccion, apunte, grupo.Cuenta,
                esDebe ? importeSub : -importeSub, grupo.Trozos);
        }

        return apunte;
    }

    // Fija la fecha y los meses de la analítica de la factura mientras dure el ámbito devuelto.
    public static IDisposable ConLaFechaAnalitica(System.DateTime? fecha, int meses)
    {
        // Keeps the previous value so nested scopes restore the outer one on dispose rather than
        // clearing it.
        var antes = _fechaAnaliticaDeLaFactura.Value;
        _fechaAnaliticaDeLaFactura.Value = (fecha, meses);
        return new AlTerminar(() => _fechaAnaliticaDeLaFactura.Value = antes);
    }

    /// <summary>
    /// Escribe la analítica de UN apunte de una factura: solo si su cuenta la lleva, con su
    /// fecha analítica, sus meses de reparto y sus imputaciones en cada eje.
    /// </summary>
    private static void EscribirLaAnaliticaDeUnApunteDeFactura(
        DbConnection connection, DbTransaction transaction,
        DateTime fechaAsiento, int asiento, string seccion, int apunte,
        string cuenta, decimal importeConSigno, List<SolvaDor.Shared.Contabilidad.TrozoDeLaFactura> trozos)
    {
        // Solo los apuntes cuya cuenta lleva analítica.
        if (!ReglasAnaliticaDeLaFactura.EsteApunteLlevaAnalitica(
                cuenta, "", AccessAnaliticaRepository.RangosDeLaEmpresa(connection, transaction),
                Modules.Contabilidad.Models.TiposAsiento.ExcluidosDeBalances))
        {
            return;
        }

        DateTime? fecha = ReglasFechaAnalitica.LaQueSeGuarda(fechaAsiento, _fechaAnaliticaDeLaFactura.Value.Fecha);
        // Months are only spread when the entries table supports them; otherwise each entry counts
        // as a single month.
        int meses = AccessAnaliticaRepository.ApuntesConMesesAnalitica(connection)
            ? ReglasRepartoEnMeses.LosQueValen(_fechaAnaliticaDeLaFactura.Value.Meses)
            : 1;

        // A null date means nothing is stored on the entry, but the allocations below are still
        // written with it.
        if (fecha is not null)
        {
            AccessAnaliticaRepository.PonerLaFechaEnElApunte(connection, transaction, fechaAsiento, asiento, seccion, apunte, fecha);
        }

        // One month is the default, so only a real spread is written to the entry.
        if (meses > 1)
        {
            AccessAnaliticaRepository.PonerLosMesesEnElApunte(connection, transaction, fechaAsiento, asiento, seccion, apunte, meses);
        }

        var imputaciones = ReglasAnaliticaDeLaFactura.ImputacionesDelApunteEnCadaEje(
            importeConSigno, trozos, OrigenDeLaImputacion.Manual);

        AccessAnaliticaRepository.EscribirLasDeUnApunte(
            connection, transaction, fechaAsiento, asiento, seccion, apunte, fecha, meses, imputaciones.Imputaciones);

    }

    private static string AvisoSiLaCuentaNoSirve(
        SolvaDor.Shared.Contabilidad.LaCuentaQueSeUsa cual, int numeroFactura, bool esCompra)
    {
        // An unusable account is logged as an incident and its warning returned; an empty string
        // means the account can be posted, even if some account was skipped on the way.
        if (!cual.SePuedeContabilizar)
        {
            // El aviso sale de ReglasCuentasDeLaFactura y se registra también como incidencia.
            string aviso = SolvaDor.Shared.Contabilidad.ReglasCuentasDeLaFactura.ElAvisoDeLaCuenta(
                cual.PorQueSeDescarto, cual.Descartada, esCompra);
            SolvaDor.Shared.Services.IncidenciaHelper.Registrar(aviso);
            return aviso;
        }

        // Lo que SÍ es un salto de cuenta: se apunta la incidencia y se CONTABILIZA. El
        // mensaje lo lleva ReglasCuentasDeLaFactura.
        if (cual.SeHaSaltadoAlguna)
        {
            SolvaDor.Shared.Services.IncidenciaHelper.Registrar(
                SolvaDor.Shared.Contabilidad.ReglasCuentasDeLaFactura.LaIncidenciaDeLaCuentaQueSeSalto(
                    cual, numeroFactura, esCompra));
        }
        return "";
    }

    // Se quedan solo las cuentas de artículo que sirven; cada una descartada se registra
    // como incidencia.
    private static System.Collections.Generic.Dictionary<string, string> SoloLasCuentasDeArticuloQueSirven(
        System.Collections.Generic.Dictionary<string, string> contrapartidasPorArticulo,
        string cuentaDelTercero,
        bool esCompra)
    {
        // La regla entera la lleva ReglasCuentasDeLaFactura; aquí se traduce cada cuenta
        // descartada a su incidencia.
        SolvaDor.Shared.Contabilidad.LasCuentasDeLosArticulos deLosArticulos =
            SolvaDor.Shared.Contabilidad.ReglasCuentasDeLaFactura.DeLosArticulos(
                contrapartidasPorArticulo, cuentaDelTercero);

        // Each discarded item account is logged, and those lines then fall back to the invoice
        // account, because only the usable ones are returned.
        foreach (SolvaDor.Shared.Contabilidad.CuentaDeArticuloDescartada descartada in deLosArticulos.LasQueNoSirven)
        {
            SolvaDor.Shared.Services.IncidenciaHelper.Registrar(
                $"Artículo {descartada.CodArticulo}: su cuenta de {(esCompra ? "Compras" : "Ventas")} («{descartada.Cuenta}») no sirve para " +
                "contabilizar (no es del grupo 6 ni del 7, o es la misma que la del tercero), así que esa línea se ha contabilizado con la cuenta de la factura. " +
                "Corrige la \"Contrapartida\" en la ficha del artículo.");
        }
        return deLosArticulos.LasQueSirven;
    }

    // Lo que pesa una línea en el reparto: su total o, si es 0, cantidad x precio.
    private static decimal PesoContableDeLaLinea(SolvaDor.Modules.Documentos.Models.DocumentoLinea linea)
    {
        // Unparseable or zero totals fall back to quantity times price, so a line with neither
        // weighs zero and is ignored in the split.
        decimal peso = ParseDecimalEliminar(linea.Total);
        if (peso == 0m)
        {
            peso = ParseDecimalEliminar(linea.Cantidad) * ParseDecimalEliminar(linea.Precio);
        }
        return peso;
    }

    // Los trozos de analítica de la factura entera: el centro de cada línea con su peso.
    private static List<SolvaDor.Shared.Contabilidad.TrozoDeLaFactura> TrozosDeTodaLaFacturaV774(
        DbConnection connection, DbTransaction transaction,
        IEnumerable<SolvaDor.Modules.Documentos.Models.DocumentoLinea> lineas)
    {
        // Each line contributes its own cost centre, trimmed with null as empty, together with the
        // same weight the split uses.
        return SolvaDor.Shared.Contabilidad.ReglasAnaliticaDeLaFactura.TrozosDeTodaLaFactura(
            lineas.Select(l => ((l.CodCentroCoste ?? string.Empty).Trim(), PesoContableDeLaLinea(l))),
            AccessAnaliticaRepository.LoDeLasReglas(connection, transaction).Ejes);
    }
}
