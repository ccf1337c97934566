using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Fiscal;
using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Tablas.Configuracion.Repositories;

/// <summary>
/// Lee la tabla <c>RegistrosOficiales</c>, donde quedan guardados los registros VERI*FACTU que genera la aplicación, junto
/// con lo que la AEAT ha respondido a cada envío (justificante CSV o error).
/// </summary>
public sealed class RegistrosOficialesRepository
{
    public const string Tabla = "RegistrosOficiales";

    private static string C(string identificador)
        => DbEngineHelper.Comillas(identificador);

    /// <summary>
    /// Los entornos en los que hay registros, para rellenar el filtro de la pantalla.
    /// </summary>
    public List<string> Entornos()
    {
        var resultado = new List<string>();
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!Existe(cn))
            {
                return resultado;
            }

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT DISTINCT {C("Entorno")} FROM {C(Tabla)}";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Values are trimmed, and blanks and nulls are dropped, so entries differing only
                // in spacing collapse into one; duplicates that differ only in letter case are
                // kept, since Contains compares exactly.
                var valor = rd.IsDBNull(0) ? "" : (System.Convert.ToString(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
                if (valor.Length > 0 && !resultado.Contains(valor))
                {
                    resultado.Add(valor);
                }
            }
        }
        catch (System.Exception)
        {
            // sin entornos no hay filtro, pero la pantalla sigue valiendo.
        }

        // The order is ignore-case, so lower and upper case sort together in the filter list.
        resultado.Sort(System.StringComparer.OrdinalIgnoreCase);
        return resultado;
    }

    /// <summary>
    /// Los registros guardados, <b>en el orden de la cadena</b> (el del campo <c>Orden</c>).
    ///
    /// <para>Filtros opcionales: por entorno y por NIF del emisor. Sin filtros devuelve todos.</para>
    /// </summary>
    public List<RegistroGuardado> Leer(string entorno, string nif = "")
    {
        var lista = new List<RegistroGuardado>();
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!Existe(cn))
        {
            return lista;
        }

        var filtros = new List<string>();
        var parametros = new List<object>();
        if (!string.IsNullOrWhiteSpace(entorno))
        {
            filtros.Add($"{C("Entorno")} = ?");
            parametros.Add(entorno.Trim());
        }
        if (!string.IsNullOrWhiteSpace(nif))
        {
            filtros.Add($"{C("NifEmisor")} = ?");
            parametros.Add(nif.Trim());
        }

        // Se leen por NOMBRE y sólo las columnas que existen de verdad: un SELECT con una que no existe rompe la consulta
        // entera en lugar de devolver menos datos.
        var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
        var pedidas = new List<string>();
        foreach (var campo in new[]
        {
            "Orden", "NifEmisor", "Entorno", "NumSerieFactura", "FechaExpedicion", "TipoFactura", "CuotaTotal", "ImporteTotal",
            "FechaHoraGeneracion", "Huella", "HuellaAnterior", "NumSerieAnterior", "FechaAnterior", "PrimerRegistro"
        })
        {
            // The field list fixes the column order in the SELECT, but values are looked up by
            // name through Pos, so the order can change without breaking the mapping.
            if (columnas.ContainsKey(campo)) { pedidas.Add(campo); }
        }
        // Opcionales porque una base de datos anterior no las tiene.
        foreach (var campo in new[] { "Estado", "NumFactura", "Seccion", "TipoRegistro" })
        {
            if (columnas.ContainsKey(campo)) { pedidas.Add(campo); }
        }
        // With no known column there is nothing to select, so an empty list is returned instead of
        // building an invalid SELECT.
        if (pedidas.Count == 0)
        {
            return lista;
        }

        var sql = $"SELECT {string.Join(", ", pedidas.ConvertAll(C))} FROM {C(Tabla)}";
        if (filtros.Count > 0)
        {
            sql += " WHERE " + string.Join(" AND ", filtros);
        }

        // Pos gives -1 for a column that was not selected, and the readers below turn -1 into the
        // empty value, 0, 0m or false, so missing columns never throw.
        int Pos(string campo) => pedidas.IndexOf(campo);
        // ORDER BY names Orden even when it is not among the selected columns; a table without
        // that column makes the whole query fail.
        sql += $" ORDER BY {C("Orden")}";

        using var cmd = cn.CreateCommand();
        // The filters are written with "?" and then numbered for the engine, so parameters must be
        // added in the same order as the filters: entorno first, then NIF.
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        int i = 1;
        foreach (var parametro in parametros)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), parametro ?? System.DBNull.Value);
        }

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            lista.Add(new RegistroGuardado
            {
                Orden = Entero(rd, Pos("Orden")),
                NifEmisor = Texto(rd, Pos("NifEmisor")),
                Entorno = Texto(rd, Pos("Entorno")),
                NumSerieFactura = Texto(rd, Pos("NumSerieFactura")),
                FechaExpedicion = Texto(rd, Pos("FechaExpedicion")),
                TipoFactura = Texto(rd, Pos("TipoFactura")),
                CuotaTotal = Decimal(rd, Pos("CuotaTotal")),
                ImporteTotal = Decimal(rd, Pos("ImporteTotal")),
                FechaHoraGeneracion = Texto(rd, Pos("FechaHoraGeneracion")),
                Huella = Texto(rd, Pos("Huella")),
                HuellaAnterior = Texto(rd, Pos("HuellaAnterior")),
                NumSerieAnterior = Texto(rd, Pos("NumSerieAnterior")),
                FechaAnterior = Texto(rd, Pos("FechaAnterior")),
                PrimerRegistro = Booleano(rd, Pos("PrimerRegistro")),
                Estado = Texto(rd, Pos("Estado")),
                NumFactura = Texto(rd, Pos("NumFactura")),
                Seccion = Texto(rd, Pos("Seccion")),
                TipoRegistro = Texto(rd, Pos("TipoRegistro")),
            });
        }
        rd.Close();

        // El XML del registro va en un campo aparte y sólo se carga el de los registros que se comparan.
        CargarXmlDeLosQueSeComparan(cn, lista);
        return lista;
    }

    /// <summary>
    /// Carga el XML sólo de los registros de alta cuya serie aparece <b>más de una vez</b>, en pocas consultas en vez de una por
    /// registro.
    /// </summary>
    private static void CargarXmlDeLosQueSeComparan(DbConnection cn, List<RegistroGuardado> lista)
    {
        try
        {
            if (!DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).ContainsKey("Xml"))
            {
                return;
            }

            var cuantas = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var registro in lista)
            {
                if (registro.EsAnulacion)
                {
                    continue;
                }

                var serie = registro.NumSerieFactura.Trim();
                cuantas[serie] = cuantas.TryGetValue(serie, out var n) ? n + 1 : 1;
            }

            // A serie counts as repeated only among altas: an alta plus its anulación gives a
            // count of 1 and loads no XML; two altas of the same serie give 2 and both load
            // theirs.
            var repetidos = lista.Where(r => !r.EsAnulacion && cuantas.TryGetValue(r.NumSerieFactura.Trim(), out var n) && n > 1).ToList();
            if (repetidos.Count == 0)
            {
                return;
            }

            // Con más de 400 repetidos no se compara nada.
            if (repetidos.Count > 400)
            {
                return;
            }

            // ToDictionary throws on a duplicate Orden; the catch below then leaves every record
            // without XML, while the list itself still loads.
            var porOrden = repetidos.ToDictionary(r => r.Orden, r => r);
            // Trozos de 50, porque algunos motores limitan el número de parámetros por consulta.
            foreach (var grupo in Trocear(porOrden.Keys.ToList(), 50))
            {
                var ordenes = grupo.ToList();
                using var cmd = cn.CreateCommand();
                var parametros = string.Join(", ", ordenes.Select(_ => "?"));
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT {C("Orden")}, {C("Xml")} FROM {C(Tabla)} WHERE {C("Orden")} IN ({parametros})");
                int i = 1;
                foreach (var orden in ordenes)
                {
                    DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i++), orden);
                }

                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Rows are matched back by Orden, so a row whose Orden is not among the
                    // requested ones is ignored.
                    if (porOrden.TryGetValue(Entero(rd, 0), out var r))
                    {
                        r.Xml = Texto(rd, 1);
                    }
                }
            }
        }
        catch (System.Exception)
        {
            // sin el XML la lista, en cualquier caso, sigue cargando.
        }
    }

    private static IEnumerable<List<int>> Trocear(List<int> todos, int tamano)
    {
        // The last chunk is shorter: 120 identifiers with a size of 50 give chunks of 50, 50 and
        // 20.
        for (int i = 0; i < todos.Count; i += tamano)
        {
            yield return todos.GetRange(i, System.Math.Min(tamano, todos.Count - i));
        }
    }

    /// <summary>
    /// El siguiente número de la cadena y la huella del último registro guardado, para encadenar uno nuevo.
    ///
    /// <para>Si la tabla no existe, la cadena arranca de cero sin error; si no se puede leer, el error llega a quien llama.</para>
    /// </summary>
    public (int Siguiente, string HuellaAnterior) UltimoDeLaCadena(string entorno, string nif)
    {
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!Existe(cn))
            {
                return (0, "");
            }

            // LeerUltimo receives the table's column check as a function, so it can adapt to
            // whichever columns this database has; with no previous record the fingerprint is
            // empty.
            var ultimo = CadenaVerifactuEnBaseDatos.LeerUltimo(
                cn, null, DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).ContainsKey, nif ?? "", entorno ?? "");
            // Item2 is taken as the next number in the chain and Item1 as the last saved record,
            // whose Huella links the new one; if that record is null the fingerprint is empty.
            return (ultimo.Item2, ultimo.Item1?.Huella ?? "");
        }
        catch (System.Exception)
        {
            // A read error is passed on to the caller, so the chain never restarts at 0 unless
            // the table is really missing.
            throw;
        }
    }

    /// <summary>
    /// Datos de la factura a la que va el registro: cliente y número visible. Salen de la tabla del registro, no de la factura.
    /// </summary>
    public (string CodCliente, string NumFactura) DatosFactura(string entorno, string numSerieFactura)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!Existe(cn))
        {
            return ("", "");
        }

        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders($"SELECT {C("CodCliente")}, {C("NumFactura")} FROM {C(Tabla)} WHERE {C("Entorno")} = ? AND {C("NumSerieFactura")} = ?");
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numSerieFactura);
        using var rd = cmd.ExecuteReader();
        // Only the first matching row is used; the query does not filter by type, so it may be the
        // alta's row or the anulación's.
        return rd.Read() ? (Texto(rd, 0), Texto(rd, 1)) : ("", "");
    }

    /// <summary>
    /// El CSV, el error y la fecha de envío que constan para cada registro del entorno, de una sola consulta.
    ///
    /// <para>La clave incluye el tipo de registro además del número: una anulación es un registro distinto, con su propio estado
    /// y su propio CSV, así que no puede compartir hueco con el alta de la factura. Los registros sin tipo guardado quedan como
    /// alta.</para>
    /// </summary>
    public Dictionary<string, (string Csv, string Error, string FechaEnvio)> DatosEnvio(string entorno)
    {
        var datos = new Dictionary<string, (string Csv, string Error, string FechaEnvio)>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
            if (!columnas.ContainsKey("CsvAeat"))
            {
                return datos;
            }
            var codigoError = columnas.ContainsKey("CodigoErrorAeat");
            var mensajeError = columnas.ContainsKey("ErrorAeat");
            var fechaEnvio = columnas.ContainsKey("FechaEnvio");
            var tipoRegistro = columnas.ContainsKey("TipoRegistro");

            var campos = new List<string> { C("NumSerieFactura"), C("CsvAeat") };
            if (codigoError) { campos.Add(C("CodigoErrorAeat")); }
            if (mensajeError) { campos.Add(C("ErrorAeat")); }
            if (fechaEnvio) { campos.Add(C("FechaEnvio")); }
            if (tipoRegistro) { campos.Add(C("TipoRegistro")); }

            var sql = $"SELECT {string.Join(", ", campos)} FROM {C(Tabla)}";
            using var cmd = cn.CreateCommand();
            if (!string.IsNullOrWhiteSpace(entorno))
            {
                cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql + $" WHERE {C("Entorno")} = ?");
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno.Trim());
            }
            else
            {
                cmd.CommandText = sql;
            }
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Column 0 is always NumSerieFactura and column 1 always CsvAeat; the optional
                // columns follow in the order they were added to the SELECT, so this counter must
                // walk them in that same order.
                var i = 1;
                var csv = Texto(rd, i++);
                var error = codigoError ? Texto(rd, i++) : "";
                var mensaje = mensajeError ? Texto(rd, i++) : "";
                // Cuándo se envió.
                var fecha = fechaEnvio && !rd.IsDBNull(i)
                    ? System.Convert.ToDateTime(rd.GetValue(i), System.Globalization.CultureInfo.CurrentCulture).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture)
                    : "";
                // The date column takes a slot even when its value is null, so i must move past it
                // here rather than inside the conditional read above, or TipoRegistro would be
                // read from the wrong position.
                if (fechaEnvio) { i++; }
                // The type column is read at i only after i has moved past every optional column
                // that exists; without TipoRegistro the key falls back to an alta key ("F|serie"),
                // so a later anulación row without a type would overwrite the same entry.
                datos[ClaveRegistro(tipoRegistro ? Texto(rd, i) : "", Texto(rd, 0))] = (
                    csv,
                    error.Length > 0 && mensaje.Length > 0 ? error + " " + mensaje : (error.Length > 0 ? error : mensaje),
                    fecha);
            }
        }
        catch (System.Exception)
        {
            // sin CSV no se muestran, pero la lista de registros sigue cargando.
        }
        return datos;
    }

    /// <summary>
    /// La clave por la que se junta cada registro con lo que devuelve la AEAT: el tipo (alta o anulación) y el número de la
    /// factura.
    /// </summary>
    public static string ClaveRegistro(string tipoRegistro, string numSerieFactura)
        => ((tipoRegistro ?? "").Trim().StartsWith("Anula", System.StringComparison.OrdinalIgnoreCase) ? "A|" : "F|") +
           (numSerieFactura ?? "").Trim();

    /// <summary>
    /// El XML del registro de ALTA de una factura en el entorno configurado, con el <b>motivo</b> cuando no lo hay: si devuelve
    /// el XML vacío, la pantalla puede decir por qué.
    /// </summary>
    public (string Xml, string Motivo) XmlDelAlta(string numSerieFactura)
    {
        var serie = (numSerieFactura ?? "").Trim();
        if (serie.Length == 0)
        {
            return ("", "Esta factura todavía no tiene número oficial, así que no hay ningún registro suyo.");
        }

        try
        {
            var configuracion = new RegistroOficialRepository().Leer();
            if (!ReglasRegistroOficial.GeneraRegistros(configuracion))
            {
                return ("", ReglasRegistroOficial.PorQueNoGeneraRegistros(configuracion));
            }

            // The configured environment is turned into the stored text before querying, because
            // the records are filtered by the Entorno text saved with them.
            var xml = Xml(ReglasRegistroOficial.Texto(configuracion.Entorno), "Alta", serie);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return ("",
                    $"No hay ningún XML guardado del registro de {serie} en el entorno de {ReglasRegistroOficial.TextoPantalla(configuracion.Entorno)}. O la factura no llegó a registrarse, o su " +
                    "registro es de una versión del programa anterior a que se guardara el XML.");
            }

            return (xml, "");
        }
        catch (System.Exception ex)
        {
            return ("", "No se ha podido leer el XML del registro: " + ex.Message);
        }
    }

    /// <summary>
    /// XML guardado del registro de alta de una factura en el entorno indicado.
    /// </summary>
    public string Xml(string entorno, string numSerieFactura)
        => Xml(entorno, "", numSerieFactura);

    /// <summary>
    /// El XML <b>de un registro concreto</b>: el de la factura, o el de su anulación. Hay que acotar por tipo porque la factura
    /// y su anulación comparten el número de serie. Los registros sin tipo guardado cuentan como alta.
    /// </summary>
    public string Xml(string entorno, string tipoRegistro, string numSerieFactura)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        if (!Existe(cn))
        {
            return "";
        }

        var hayTipo = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).ContainsKey("TipoRegistro");
        var esAnulacion = (tipoRegistro ?? "").Trim().StartsWith("Anula", System.StringComparison.OrdinalIgnoreCase);
        // Altas also match rows whose type is null or empty, because records saved without a type
        // count as alta; an anulación must match its type exactly.
        var filtroTipo = esAnulacion
            ? $" AND {C("TipoRegistro")} = ?"
            : $" AND ({C("TipoRegistro")} = ? OR {C("TipoRegistro")} IS NULL OR {C("TipoRegistro")} = '')";
        // The first matching row wins; if several altas share entorno and serie, which XML comes
        // back depends on the engine's row order, since there is no ORDER BY.
        var sql = $"SELECT {C("Xml")} FROM {C(Tabla)} WHERE {C("Entorno")} = ? AND {C("NumSerieFactura")} = ?" +
                  (hayTipo ? filtroTipo : "");

        using var cmd = cn.CreateCommand();
        cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entorno);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numSerieFactura);
        if (hayTipo)
        {
            // Parameter 3 is added only when the type filter was appended, so the number of
            // placeholders and parameters always agree.
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), esAnulacion ? "Anulacion" : "Alta");
        }
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Texto(rd, 0) : "";
    }

    /// <summary>
    /// Los números de las facturas que llevan una anulación <b>ya registrada en la AEAT</b> en el entorno configurado: los
    /// apuntes cuyo tipo es de anulación y cuyo estado deja constancia de que la AEAT los registró.
    /// </summary>
    public HashSet<string> NumerosConAnulacionRegistrada()
    {
        var resultado = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!Existe(cn))
            {
                return resultado;
            }

            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
            if (!columnas.ContainsKey("NumSerieFactura") || !columnas.ContainsKey("Estado"))
            {
                return resultado;
            }
            // Without TipoRegistro no row can be identified as an anulación, so the set stays
            // empty rather than guessing.
            if (!columnas.ContainsKey("TipoRegistro"))
            {
                return resultado;
            }

            var hayEntorno = columnas.ContainsKey("Entorno");
            // The environment is read on this same connection, and both the current value and the
            // stored text go through ReglasRegistroOficial.Texto to be compared.
            var entornoActual = ReglasRegistroOficial.Texto(RegistroOficialRepository.LeerEnConexion(cn).Entorno);
            var sql = $"SELECT {C("NumSerieFactura")}, {C("TipoRegistro")}, {C("Estado")} FROM {C(Tabla)}";
            if (hayEntorno)
            {
                sql += $" WHERE {C("Entorno")} = ?";
            }

            using var cmd = cn.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            if (hayEntorno)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), entornoActual);
            }

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var numero = Texto(rd, 0);
                // Rows with no number or with a type not starting with "Anula" are skipped; only
                // an anulación whose state shows it registered adds its serie.
                if (numero.Length == 0 || !Texto(rd, 1).StartsWith("Anula", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (ResultadoEnvioVerifactu.EstaRegistrado(Texto(rd, 2)))
                {
                    resultado.Add(numero);
                }
            }
        }
        catch (System.Exception)
        {
            // sin esto la pantalla sigue mostrando el estado local.
        }

        return resultado;
    }

    /// <summary>
    /// El estado de la factura EN LA AEAT en el entorno configurado: si su alta o su anulación están registradas, si hay algo
    /// esperando respuesta, si hay algo apartado y si el último intento del alta fue rechazado. Se cruza por la serie.
    ///
    /// <para>Null si no se puede comprobar (error de la base de datos, tabla ausente): la llamada entonces no afirma nada y deja
    /// el estado como está.</para>
    /// </summary>
    public SituacionFacturaEnAeat? SituacionDeLaFactura(string numSerieFactura)
    {
        var serie = (numSerieFactura ?? "").Trim();
        if (serie.Length == 0)
        {
            // A blank serie returns null, meaning "could not check", not an empty situation, so
            // the caller leaves the state unchanged.
            return null;
        }

        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            if (!Existe(cn))
            {
                return null;
            }

            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, Tabla);
            if (!columnas.ContainsKey("NumSerieFactura") || !columnas.ContainsKey("Estado")) { return null; }
            var tieneTipo = columnas.ContainsKey("TipoRegistro");

            var hayEntorno = columnas.ContainsKey("Entorno");
            var entornoActual = ReglasRegistroOficial.Texto(RegistroOficialRepository.LeerEnConexion(cn).Entorno);
            // The literal empty column keeps the type at position 0 and the state at position 1
            // whether or not TipoRegistro exists, so every row is read as an alta in older tables.
            var selectTipo = tieneTipo ? $"{C("TipoRegistro")}, {C("Estado")}" : $"'' , {C("Estado")}";
            // En el orden de la cadena, para que el último intento sea el que cuente.
            var ordenar = columnas.ContainsKey("Orden") ? $" ORDER BY {C("Orden")}" : "";
            var sql = $"SELECT {selectTipo} FROM {C(Tabla)} WHERE {C("NumSerieFactura")} = ?"
                      + (hayEntorno ? $" AND {C("Entorno")} = ?" : "") + ordenar;
            using var cmd = cn.CreateCommand();
            cmd.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), serie);
            if (hayEntorno)
            {
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), entornoActual);
            }

            // Varias filas pueden ir contra la MISMA serie (alta, anulación y reenvíos): se miran todas.
            bool altaVerificada = false, anulacionVerificada = false, huecoSinResolver = false, haySinResponder = false, algunRechazado = false;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var tipo = Texto(rd, 0);
                var estado = Texto(rd, 1);
                var estaAnulacion = tipo.StartsWith("Anula", System.StringComparison.OrdinalIgnoreCase);
                var apartado = ResultadoEnvioVerifactu.EstaApartado(estado);
                var registrado = ResultadoEnvioVerifactu.EstaRegistrado(estado);
                var rechazado = string.Equals(estado, "Rechazado", System.StringComparison.OrdinalIgnoreCase);

                // Una fila apartada no cuenta como alta ni como anulación; si es de alta, deja la factura apartada.
                if (apartado)
                {
                    if (!estaAnulacion)
                    {
                        huecoSinResolver = true;
                    }

                    continue;
                }

                // A row counts as waiting only when it has no answer yet and its state still
                // allows sending; apartado rows have already been skipped above.
                if (!registrado && !rechazado && ResultadoEnvioVerifactu.SePuedeEnviar(estado))
                {
                    haySinResponder = true;
                }

                if (estaAnulacion)
                {
                    if (registrado)
                    {
                        anulacionVerificada = true;
                    }

                    continue;
                }

                if (registrado)
                {
                    altaVerificada = true;
                }
                // Only rows with a definite answer change the flag, and each one overwrites it, so
                // in Orden order the last registered or rejected alta decides it: rejected then
                // registered gives false, registered then rejected gives true.
                if (registrado || rechazado)
                {
                    algunRechazado = rechazado;
                }
            }

            return new SituacionFacturaEnAeat
            {
                AltaEnAeat = altaVerificada,
                AnulacionEnAeat = anulacionVerificada,
                UltimoIntentoRechazado = algunRechazado,
                HayAlgoEsperandoRespuesta = haySinResponder,
                HayAlgoApartado = huecoSinResolver,
            };
        }
        catch (System.Exception)
        {
            return null;   // sin poder leer, la llamada no afirma nada: el estado queda como está.
        }
    }

    /// <summary>
    /// Las facturas del programa y sus importes oficiales, sacadas de la propia tabla de facturación, para cotejarlas con lo
    /// registrado en la AEAT. Sólo las que ya tienen número con serie.
    /// </summary>
    public List<FacturaParaCotejar> LeerFacturasParaCotejar()
    {
        var lista = new List<FacturaParaCotejar>();
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            var tabla = ResolverTablaFacturas(cn);
            if (tabla.Length == 0)
            {
                return lista;
            }

            var columnas = DbEngineHelper.ObtenerColumnasTabla(cn, tabla);

            // Se leen por nombre y sólo las columnas que existen.
            var campos = new List<string>();
            foreach (var campo in new[]
            {
                "NumFactura", "Seccion", "NumSerieFactura", "Total", "TIRPF", "TotalIRPF",
                "BaseImponible1", "BaseImponible2", "BaseImponible3", "TIva1", "TIva2", "TIva3", "TRE1", "TRE2", "TRE3"
            })
            {
                if (columnas.ContainsKey(campo))
                {
                    campos.Add(campo);
                }
            }

            // La fecha de expedición: FechaFactura o, si no existe, Fecha.
            var campoFecha = columnas.ContainsKey("FechaFactura") ? "FechaFactura" : columnas.ContainsKey("Fecha") ? "Fecha" : "";
            if (campoFecha.Length > 0)
            {
                campos.Add(campoFecha);
            }

            // NumSerieFactura is both the filter and the match key, so without it nothing is read.
            if (!campos.Contains("NumSerieFactura"))
            {
                return lista;
            }

            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {string.Join(", ", campos.ConvertAll(C))} FROM {C(tabla)} " +
                              $"WHERE {C("NumSerieFactura")} IS NOT NULL AND {C("NumSerieFactura")} <> ''";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var valores = new Dictionary<string, object?>(System.StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    valores[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                }

                var serie = MapeoFacturaVerifactu.Texto(valores, "NumSerieFactura");
                if (serie.Length == 0)
                {
                    continue;
                }

                lista.Add(new FacturaParaCotejar
                {
                    NumFactura = MapeoFacturaVerifactu.Texto(valores, "NumFactura"),
                    Seccion = MapeoFacturaVerifactu.Texto(valores, "Seccion"),
                    NumSerieFactura = serie,
                    FechaExpedicion = campoFecha.Length > 0 && valores[campoFecha] is System.DateTime fecha
                        ? VerifactuHuella.FormatearFecha(fecha) : "",
                    ImporteTotal = MapeoFacturaVerifactu.ImporteTotalDeLaFila(valores),
                    CuotaTotal = MapeoFacturaVerifactu.CuotaTotalDeLaFila(valores),
                });
            }
        }
        catch (System.Exception)
        {
            // Ante la duda se prefiere NO cotejar lo que no se ha podido leer.
            lista.Clear();
        }

        return lista;
    }

    private static string ResolverTablaFacturas(DbConnection cn)
    {
        // Los nombres que puede tener la tabla de facturas: la primera que tenga NumSerieFactura.
        foreach (var candidata in new[] { "VenFacturas", "VenFactura", "VenFact" })
        {
            // The candidates are tried in order and the first one with a NumSerieFactura column
            // wins; if none has it, an empty name means "no table".
            if (DbEngineHelper.ObtenerColumnasTabla(cn, candidata).ContainsKey("NumSerieFactura"))
            {
                return candidata;
            }
        }

        return "";
    }

    /// <summary>
    /// A table with no columns reported is treated as missing.
    /// </summary>
    private static bool Existe(DbConnection cn)
        => DbEngineHelper.ObtenerColumnasTabla(cn, Tabla).Count > 0;

    /// <summary>
    /// A negative index means the column was not selected, so it reads as empty text.
    /// </summary>
    private static string Texto(DbDataReader rd, int i)
        => i < 0 || rd.IsDBNull(i) ? "" : (System.Convert.ToString(rd.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();

    private static int Entero(DbDataReader rd, int i)
        => i < 0 || rd.IsDBNull(i) ? 0 : System.Convert.ToInt32(rd.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);

    private static decimal Decimal(DbDataReader rd, int i)
        => i < 0 || rd.IsDBNull(i) ? 0m : System.Convert.ToDecimal(rd.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);

    private static bool Booleano(DbDataReader rd, int i)
    {
        if (i < 0 || rd.IsDBNull(i))
        {
            return false;
        }
        var valor = rd.GetValue(i);
        if (valor is bool b)
        {
            return b;
        }
        // Access guarda los Sí/No como 0/-1.
        var texto = (System.Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
        // Besides bool, the text forms "1", "-1", "true", "sí" and "si" count as true; anything
        // else, "0" included, is false.
        return texto == "1" || texto == "-1" || texto.Equals("true", System.StringComparison.OrdinalIgnoreCase)
               || texto.Equals("sí", System.StringComparison.OrdinalIgnoreCase) || texto.Equals("si", System.StringComparison.OrdinalIgnoreCase);
    }
}
