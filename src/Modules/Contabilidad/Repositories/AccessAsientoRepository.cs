/*
 * Reads and writes a company's accounting data: fiscal years, entries (Asientos) with their lines
 * (Apuntes), concepts, accounts and subaccounts. Most public methods open their own connection.
 * They resolve the real table and column names case-insensitively, then run parameterized SQL
 * built from DbEngineHelper placeholders and quoted identifiers. An entry is keyed by date, number
 * and section. Saving, deleting, renumbering and creating special entries with lines each run in
 * one transaction over Asientos, Apuntes and, when renumbering, optional linked tables; analytics
 * work goes to AccessAnaliticaRepository. After a save, the section counter is bumped and a
 * closed-year warning is checked against a static per-company cache of fiscal years.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using SolvaDor.Modules.Contabilidad.Engine;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Tablas.Secciones.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Contabilidad;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Repositories;

/// <summary>
/// Acceso a datos de los asientos contables.
/// Observación importante de este programa contable: el número de asiento lo asigna
/// el usuario a mano (el programa sugiere el siguiente a partir del contador de la sección),
/// no es un autonumérico automático. Por tanto, al guardar hay que respetar el número
/// que el usuario haya elegido.
/// </summary>
public sealed class AccessAsientoRepository
{
    // Comillas
    // Devuelve el identificador con las comillas propias del motor.
    private static string C(string identificador) => DbEngineHelper.Comillas(identificador);
    // Ejercicios contables
    public List<EjercicioContable> ObtenerEjercicios()
    {
        // Each call opens and disposes its own connection. Nothing is kept between calls except
        // the static fiscal-year cache used by the closed-year warning.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Ejercicios");
        // A company file without an Ejercicios table yields an empty list rather than an error, so
        // the closed-year rule built on this list sees no years at all.
        if (string.IsNullOrWhiteSpace(tabla)) return [];
        var campos = ObtenerCampos(cn, tabla);
        using var cmd = cn.CreateCommand();
        // Newest year first, by start date. If no column named FechaInicio is found, ResolverCampo
        // hands back the literal name and the engine is asked for it as is.
        cmd.CommandText = $"SELECT * FROM {C(tabla)} ORDER BY {C(ResolverCampo(campos, "FechaInicio"))} DESC";
        using var rd = cmd.ExecuteReader();
        var lista = new List<EjercicioContable>();
        while (rd.Read())
        {
            // Because the query is SELECT *, every value is read by resolved name through the Get
            // helpers. These return a default when the column is absent. A missing start or end
            // date becomes today's date, so such a year covers only today.
            lista.Add(new EjercicioContable
            {
                CodEjercicio = GetString(rd, campos, "CodEjercicio"),
                Ejercicio = GetString(rd, campos, "Ejercicio"),
                FechaInicio = GetDate(rd, campos, "FechaInicio") ?? DateTime.Today,
                FechaFin = GetDate(rd, campos, "FechaFin") ?? DateTime.Today,
                Cerrado = GetBool(rd, campos, "Cerrado"),
            });
        }
        return lista;
    }

    // Asientos
    // Obtiene la lista de asientos (4 columnas), filtrada por fecha y sección y, si se pide,
    // por el texto o la cantidad de alguno de sus apuntes.
    public List<AsientoCabecera> ObtenerAsientos(DateTime desde, DateTime hasta, string seccion, string? filtroTexto, bool cantidadIgual)
    {
        // The list query reads only the header table. Line contents come in only through the
        // optional text filter, which runs first on the same open connection.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Asientos");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cTipo = ResolverCampo(campos, "Tipo");

        var resultado = new List<AsientoCabecera>();
        bool filtroActivo = !string.IsNullOrWhiteSpace(filtroTexto);
        // Holds the (date, number) keys of entries that own at least one matching line; it stays
        // null when no filter text is given. The key carries no section, so a match lets through
        // every entry with that date and number.
        HashSet<(DateTime Fecha, int Numero)>? asientosConApunteCoincidente = null;
        if (filtroActivo)
        {
            // The text is trimmed before searching. cantidadIgual chooses between an exact amount
            // match and a description substring match inside BuscarAsientosPorApunte.
            asientosConApunteCoincidente = BuscarAsientosPorApunte(cn, filtroTexto!.Trim(), cantidadIgual);
        }

        // A blank section means all sections: the third placeholder and its parameter are then
        // left out together, so placeholder and parameter counts stay equal.
        bool usarSeccion = !string.IsNullOrWhiteSpace(seccion);
        string sql =
            $"SELECT {C(cFecha)}, {C(cAsiento)}, {C(cSeccion)}, {C(cTipo)} FROM {C(tabla)} " +
            $"WHERE {C(cFecha)} >= {DbEngineHelper.Placeholder(1)} AND {C(cFecha)} <= {DbEngineHelper.Placeholder(2)}" +
            (usarSeccion ? $" AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}" : "") +
            $" ORDER BY {C(cAsiento)}, {C(cFecha)}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), desde.Date);
        // The upper bound is the last second of the hasta day: hasta.Date plus one day minus one
        // second. An entry stored at 15:00 on that day is therefore still included, even though
        // the lower bound is plain midnight.
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), hasta.Date.AddDays(1).AddSeconds(-1));
        if (usarSeccion)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), seccion!.Trim());
        }

        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Columns are read by position because the SELECT names exactly four columns in a
            // fixed order: date, number, section, type. A null date falls back to today.
            var fecha = GetDate(rd, "0") ?? DateTime.Today;
            int asiento = Convert.ToInt32(rd[1]);

            // Rows are dropped only when a filter is active. The lookup uses fecha.Date because
            // the keys in the set were stored without their time part.
            if (filtroActivo && asientosConApunteCoincidente is not null &&
                !asientosConApunteCoincidente.Contains((fecha.Date, asiento)))
            {
                continue;
            }

            resultado.Add(new AsientoCabecera
            {
                FechaAsiento = fecha,
                Asiento = asiento,
                Seccion = rd[2]?.ToString()?.Trim() ?? "0",
                Tipo = rd[3]?.ToString()?.Trim() ?? ""
            });
        }

        return resultado;
    }

    /// <summary>
    /// Two search modes. When cantidadIgual is set and the text parses as a decimal in the current
    /// culture, lines whose debit or credit equals that amount match; for example, under a Spanish
    /// culture "1.234,50" becomes 1234.50. Otherwise, including when cantidadIgual is set but the
    /// text is not a number, lines whose description contains the text match.
    /// </summary>
    private static HashSet<(DateTime Fecha, int Numero)> BuscarAsientosPorApunte(DbConnection cn, string texto, bool cantidadIgual)
    {
        string tabla = ResolverTabla(cn, "Apuntes");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cDesc = ResolverCampo(campos, "Descripcion");
        string cDebe = ResolverCampo(campos, "CantidadD");
        string cHaber = ResolverCampo(campos, "CantidadH");

        // A set, so an entry with several matching lines is listed once.
        var claves = new HashSet<(DateTime, int)>();

        if (cantidadIgual && decimal.TryParse(texto, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal cantidad))
        {
            using var cmdCant = cn.CreateCommand();
            // The same amount is bound twice, once per placeholder, because each placeholder gets
            // its own numbered parameter.
            cmdCant.CommandText = $"SELECT {C(cFecha)}, {C(cAsiento)} FROM {C(tabla)} WHERE {C(cDebe)} = {DbEngineHelper.Placeholder(1)} OR {C(cHaber)} = {DbEngineHelper.Placeholder(2)}";
            DbEngineHelper.AgregarParametro(cmdCant, DbEngineHelper.NombreParametro(1), cantidad);
            DbEngineHelper.AgregarParametro(cmdCant, DbEngineHelper.NombreParametro(2), cantidad);
            using var rdCant = cmdCant.ExecuteReader();
            while (rdCant.Read())
            {
                // A null date counts as today, dated without time to match the lookup in
                // ObtenerAsientos.
                claves.Add((((rdCant[0] as DateTime?) ?? DateTime.Today).Date, Convert.ToInt32(rdCant[1])));
            }
        }
        else
        {
            using var cmdDesc = cn.CreateCommand();
            cmdDesc.CommandText = $"SELECT {C(cFecha)}, {C(cAsiento)} FROM {C(tabla)} WHERE {C(cDesc)} LIKE {DbEngineHelper.Placeholder(1)}";
            // Wrapping the text in % turns LIKE into a contains search. Any % or _ the user types
            // keeps its wildcard meaning.
            DbEngineHelper.AgregarParametro(cmdDesc, DbEngineHelper.NombreParametro(1), "%" + texto + "%");
            using var rdDesc = cmdDesc.ExecuteReader();
            while (rdDesc.Read())
            {
                claves.Add((((rdDesc[0] as DateTime?) ?? DateTime.Today).Date, Convert.ToInt32(rdDesc[1])));
            }
        }

        return claves;
    }

    // Obtiene los apuntes de un asiento (fecha + número + sección identifican el asiento).
    public List<ApunteLinea> ObtenerApuntes(DateTime fechaAsiento, int asiento, string seccion)
    {
        // Loads the lines of a single entry, ordered by line number. The key is the date part of
        // fechaAsiento, the number, and the trimmed section, with a null section read as "0".
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Apuntes");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cApunte = ResolverCampo(campos, "Apunte");

        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {C(tabla)} WHERE {C(cFecha)} = {DbEngineHelper.Placeholder(1)} AND {C(cAsiento)} = {DbEngineHelper.Placeholder(2)} AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)} ORDER BY {C(cApunte)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fechaAsiento.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), asiento);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (seccion ?? "0").Trim());

        var linea = new List<ApunteLinea>();
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                // Read by name because the query is SELECT *. A missing date falls back to the
                // requested date. A file without a MesesAnalitica column passes 1 to
                // ReglasRepartoEnMeses.LosQueValen.
                linea.Add(new ApunteLinea
                {
                    FechaAsiento = GetDate(rd, campos, "FechaAsiento") ?? fechaAsiento,
                    Asiento = GetInt(rd, campos, "Asiento"),
                    Apunte = GetInt(rd, campos, "Apunte"),
                    Seccion = GetString(rd, campos, "Seccion"),
                    CodCuenta = GetString(rd, campos, "CodCuenta"),
                    Descripcion = GetString(rd, campos, "Descripcion"),
                    CantidadD = GetDecimal(rd, campos, "CantidadD"),
                    CantidadH = GetDecimal(rd, campos, "CantidadH"),
                    Divisa = GetString(rd, campos, "Divisa"),
                    Cambio = GetDecimal(rd, campos, "Cambio"),
                    CentroCoste = GetString(rd, campos, "CentroCoste"),
                    // Fecha imputada y meses: si la tabla no tiene esos campos, aquí nacen
                    // vacíos -> el programa se comporta como de costumbre.
                    FechaAnalitica = campos.Contains("FechaAnalitica") ? GetDate(rd, campos, "FechaAnalitica") : null,
                    MesesAnalitica = ReglasRepartoEnMeses.LosQueValen(campos.Contains("MesesAnalitica") ? GetInt(rd, campos, "MesesAnalitica") : 1),
                });
            }
        }

        // Centros que los otros ejes de análisis tienen escritos para cada apunte.
        var otrosEjes = AccessAnaliticaRepository.LoEscritoEnOtrosEjes(cn, new AsientoCabecera
            { FechaAsiento = fechaAsiento, Asiento = asiento, Seccion = (seccion ?? "0").Trim() });
        // Each line gets the centers the other analysis axes have for its line number. Lines with
        // none get their own new empty case-insensitive dictionary, so the property is never null
        // and no two lines share one dictionary.
        foreach (var linea2 in linea)
        {
            linea2.CentrosDeOtrosEjes = otrosEjes.TryGetValue(linea2.Apunte, out var centros)
                ? centros
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return linea;
    }

    /// <summary>
    /// Looks the section up among all sections by trimmed, case-insensitive code, reading a null
    /// section as "0". The stored counter is returned as is, and an unknown section suggests 1.
    /// </summary>
    public int ObtenerSiguienteNumeroAsiento(string seccion)
    {
        var repo = new AccessSeccionesRepository();
        var lista = repo.ObtenerSecciones();
        var sec = lista.FirstOrDefault(s =>
            string.Equals(s.Codigo?.Trim(), (seccion ?? "0").Trim(), StringComparison.OrdinalIgnoreCase));
        // valor que ya se guarda en la tabla Secciones; el editor lo usa para sugerir el siguiente número
        return sec?.Asiento ?? 1;
    }

    /// <summary>
    /// Read, clone, bump, write: the clone carries the new value and the original code is passed as
    /// the key, so the update finds the row even if the clone changes. A counter of 57 becomes 58.
    /// An unknown section is left alone. It runs through AccessSeccionesRepository, outside any
    /// transaction of this class.
    /// </summary>
    private static void IncrementarNumeroAsiento(string seccion)
    {
        var repo = new AccessSeccionesRepository();
        var lista = repo.ObtenerSecciones();
        var existente = lista.FirstOrDefault(s =>
            string.Equals(s.Codigo?.Trim(), (seccion ?? "0").Trim(), StringComparison.OrdinalIgnoreCase));

        if (existente is null) return;

        var actualizado = existente.Clone();
        actualizado.Asiento = existente.Asiento + 1;
        repo.ActualizarSeccion(existente.Codigo, actualizado);
    }

    // Asientos especiales: apertura (1, A), regularización (99998, R) y cierre (99999, C).
    private static bool EsAsientoEspecial(int asiento, string tipo)
    {
        // A null type counts as empty. Only the exact number and type pairs count as special, so
        // entry 1 with an empty type, or 99999 with type "A", is an ordinary entry and gets
        // renumbered.
        string t = (tipo ?? string.Empty).Trim();
        return (asiento == 1 && string.Equals(t, "A", StringComparison.OrdinalIgnoreCase))
            || (asiento == 99998 && string.Equals(t, "R", StringComparison.OrdinalIgnoreCase))
            || (asiento == 99999 && string.Equals(t, "C", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The shared source for counting and reordering, so both see the same set of entries. The
    /// section is always filtered here, and the end date uses the same last-second bound as
    /// ObtenerAsientos. Dates lose their time part, and a null type becomes "".
    /// </summary>
    private static List<(DateTime Fecha, int Numero, string Tipo)> ObtenerAsientosEnRangoBruto(DbConnection cn, string tablaAs,
        string cFecha, string cAsiento, string cSeccion, string cTipo, DateTime desde, DateTime hasta, string seccion)
    {
        var asientos = new List<(DateTime Fecha, int Numero, string Tipo)>();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $"SELECT {C(cFecha)}, {C(cAsiento)}, {C(cTipo)} FROM {C(tablaAs)} " +
            $"WHERE {C(cFecha)} >= {DbEngineHelper.Placeholder(1)} AND {C(cFecha)} <= {DbEngineHelper.Placeholder(2)} " +
            $"AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), desde.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), hasta.Date.AddDays(1).AddSeconds(-1));
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), seccion);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var fecha = ((rd[0] as DateTime?) ?? DateTime.Today).Date;
            int numero = Convert.ToInt32(rd[1]);
            string tipo = rd[2] is null or DBNull ? string.Empty : rd[2].ToString()?.Trim() ?? string.Empty;
            asientos.Add((fecha, numero, tipo));
        }
        return asientos;
    }

    /// <summary>
    /// Cuántos asientos renumeraría <see cref="ReordenarAsientos"/> con las mismas fechas y sección.
    /// </summary>
    public int ContarAsientosAReordenar(DateTime desde, DateTime hasta, string? seccion)
    {
        // A blank section means "0", exactly as in ReordenarAsientos, so the count shown
        // beforehand matches what will be renumbered.
        string seccionEfectiva = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion!.Trim();

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tablaAs = ResolverTabla(cn, "Asientos");
        // With no Asientos table the count is 0, where ReordenarAsientos throws instead.
        if (string.IsNullOrWhiteSpace(tablaAs)) return 0;

        var camposAs = ObtenerCampos(cn, tablaAs);
        string cFechaAs = ResolverCampo(camposAs, "FechaAsiento");
        string cAsientoAs = ResolverCampo(camposAs, "Asiento");
        string cSeccionAs = ResolverCampo(camposAs, "Seccion");
        string cTipoAs = ResolverCampo(camposAs, "Tipo");

        // Special entries are left out of the count because the reorder leaves them untouched.
        return ObtenerAsientosEnRangoBruto(cn, tablaAs, cFechaAs, cAsientoAs, cSeccionAs, cTipoAs, desde, hasta, seccionEfectiva)
            .Count(c => !EsAsientoEspecial(c.Numero, c.Tipo));
    }

    /// <summary>
    /// Reordena los asientos contables de la sección cuya fecha se encuentre entre <paramref name="desde"/>
    /// y <paramref name="hasta"/>, ambos incluidos. Se identifica el rango siempre por fecha,
    /// nunca por número inicial/final.
    /// Los asientos del rango se renumeran en orden de fecha ascendente y número ascendente,
    /// comenzando en <paramref name="numeroInicial"/>.
    /// Los asientos especiales (C: cierre de ejercicio, R: regularización, A: apertura)
    /// se excluyen del reordenamiento: conservan su fecha y su número.
    /// Al final el contador de la sección se fija en el siguiente número a asignar.
    /// </summary>
    public ResultadoReordenarAsientos ReordenarAsientos(DateTime desde, DateTime hasta, string? seccion, int numeroInicial)
    {
        // Checked before any connection is opened. Equal dates are allowed and mean a single day.
        if (numeroInicial <= 0) throw new InvalidOperationException("El número inicial debe ser mayor que 0.");
        if (hasta.Date < desde.Date) throw new InvalidOperationException("La fecha \"hasta\" no puede ser anterior a la fecha \"desde\".");

        string seccionEfectiva = string.IsNullOrWhiteSpace(seccion) ? "0" : seccion!.Trim();

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tablaAs = ResolverTabla(cn, "Asientos");
        if (string.IsNullOrWhiteSpace(tablaAs))
        {
            throw new InvalidOperationException("No se ha encontrado la tabla Asientos.");
        }

        var camposAs = ObtenerCampos(cn, tablaAs);
        string cFechaAs = ResolverCampo(camposAs, "FechaAsiento");
        string cAsientoAs = ResolverCampo(camposAs, "Asiento");
        string cSeccionAs = ResolverCampo(camposAs, "Seccion");
        string cTipoAs = ResolverCampo(camposAs, "Tipo");

        // Only date and old number are kept. The type is needed just to drop the specials.
        var orden = ObtenerAsientosEnRangoBruto(cn, tablaAs, cFechaAs, cAsientoAs, cSeccionAs, cTipoAs, desde, hasta, seccionEfectiva)
            .Where(c => !EsAsientoEspecial(c.Numero, c.Tipo))
            .Select(c => (c.Fecha, c.Numero))
            .ToList();

        if (orden.Count == 0)
        {
            // Nothing to renumber: NumeroHasta ends one below NumeroDesde, so a start of 10
            // reports the empty range 10..9 with Cantidad 0.
            return new ResultadoReordenarAsientos { Cantidad = 0, NumeroDesde = numeroInicial, NumeroHasta = numeroInicial - 1 };
        }

        // Un asiento renumerado podría chocar con otro que aún conserva su número anterior.
        // Para evitarlo, primero se mueve TODO el rango afectado a números negativos
        // (-1.000.000, -1.000.001, ...), que nunca coinciden con un número real, y después
        // se pone cada uno en su número definitivo.
        var plan = orden.OrderBy(c => c.Fecha).ThenBy(c => c.Numero).ToList();
        // The mapping follows the plan's order, date then old number. With a start of 100 and
        // entries (day 1, #7), (day 1, #12), (day 3, #3), they become 100, 101 and 102. Entries
        // outside the date range keep their numbers.
        var mapa = new List<(DateTime Fecha, int Anterior, int Nuevo)>();
        int siguiente = numeroInicial;
        foreach (var (fecha, numeroActual) in plan)
        {
            mapa.Add((fecha, numeroActual, siguiente));
            siguiente++;
        }

        // Apuntes columns are resolved as optional, and the section column may be spelled with or
        // without an accent. If Apuntes has no Asiento column, its update is skipped instead of
        // failing.
        string tablaAp = ResolverTabla(cn, "Apuntes");
        var camposAp = ObtenerCampos(cn, tablaAp);
        string? cFechaAp = ResolverCampoOpcional(camposAp, "FechaAsiento");
        string? cAsientoAp = ResolverCampoOpcional(camposAp, "Asiento");
        string? cSeccionAp = ResolverCampoOpcional(camposAp, "Seccion", "Sección");

        // Linked tables that may not exist. A missing table comes back with an empty name and is
        // skipped by every update. For bank movements the section is looked for first under
        // SeccionAsiento.
        var tablaVenFacturas = InfoTablaOpcional(cn, "VenFacturas");
        var tablaComFacturas = InfoTablaOpcional(cn, "ComFacturas");
        var tablaVenRecibos = InfoTablaOpcional(cn, "VenRecibos");
        var tablaComRecibos = InfoTablaOpcional(cn, "ComRecibos");
        var tablaMovimientos = InfoTablaOpcional(cn, "MovimientosBancarios", campoSeccionAlt: "SeccionAsiento");

        // All schema lookups happen before the transaction opens. Every UPDATE below, and the
        // counter update, then commit or roll back together.
        using var tx = cn.BeginTransaction();
        try
        {
            // Paso 1: mover el rango afectado a números negativos, para que los pasos siguientes
            // no tengan ninguna posibilidad de colisionar con un número ya asignado.
            for (int i = 0; i < mapa.Count; i++)
            {
                // Index i gets -1000000 - i, so i = 0 gives -1000000 and i = 2 gives -1000002. No
                // two entries of one run share a temporary number.
                int numeroTemporal = -1_000_000 - i; // negativos y garantizadamente distintos entre sí
                // The entry is found by its date and old number in every table that has the
                // columns, so its lines and linked rows move with it.
                AplicarNuevoNumeroAsiento(cn, tx, tablaAs, cFechaAs, cAsientoAs, cSeccionAs,
                    tablaAp, cFechaAp, cAsientoAp, cSeccionAp,
                    tablaVenFacturas, tablaComFacturas, tablaVenRecibos, tablaComRecibos, tablaMovimientos,
                    mapa[i].Fecha, mapa[i].Anterior, numeroTemporal, seccionEfectiva);
            }

            // Paso 2: pasar de los negativos a los definitivos.
            for (int i = 0; i < mapa.Count; i++)
            {
                // The same formula rebuilds each entry's temporary number, so step 2 finds exactly
                // the rows step 1 moved. Both loops must use the same formula.
                int numeroTemporal = -1_000_000 - i;
                // A new number may equal the old number of another entry in the range. That entry
                // is already negative by now, so the UPDATE cannot catch it.
                AplicarNuevoNumeroAsiento(cn, tx, tablaAs, cFechaAs, cAsientoAs, cSeccionAs,
                    tablaAp, cFechaAp, cAsientoAp, cSeccionAp,
                    tablaVenFacturas, tablaComFacturas, tablaVenRecibos, tablaComRecibos, tablaMovimientos,
                    mapa[i].Fecha, numeroTemporal, mapa[i].Nuevo, seccionEfectiva);
            }

            // El contador se calcula sobre toda la tabla Asientos de la sección, no solo
            // sobre los de este rango: los asientos de más allá del rango conservan su número.
            ActualizarContadorSeccionTrasReordenar(cn, tx, tablaAs, cAsientoAs, cSeccionAs, cTipoAs, seccionEfectiva);

            tx.Commit();
        }
        catch
        {
            // An error during rollback is swallowed so that the original exception is the one
            // rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }

        // For a start of 100 and three entries, the result is Cantidad 3 and numbers 100 to 102.
        return new ResultadoReordenarAsientos
        {
            Cantidad = mapa.Count,
            NumeroDesde = numeroInicial,
            NumeroHasta = (numeroInicial + mapa.Count) - 1
        };
    }

    /// <summary>
    /// Returns the real table name and its optional date, number and section columns. A missing
    /// table gives ("", null, null, null). Section names are tried in order: campoSeccionAlt, then
    /// Seccion, then Sección.
    /// </summary>
    private static (string tabla, string? campoFecha, string? campoAsiento, string? campoSeccion) InfoTablaOpcional(
        DbConnection cn, string nombreTabla, string campoSeccionAlt = "Seccion")
    {
        string tabla = ResolverTabla(cn, nombreTabla);
        if (string.IsNullOrWhiteSpace(tabla)) return (tabla, null, null, null);
        var campos = ObtenerCampos(cn, tabla);
        string? cFecha = ResolverCampoOpcional(campos, "FechaAsiento");
        string? cAsiento = ResolverCampoOpcional(campos, "Asiento");
        string? cSeccion = ResolverCampoOpcional(campos, campoSeccionAlt, "Seccion", "Sección");
        return (tabla, cFecha, cAsiento, cSeccion);
    }

    /// <summary>
    /// Runs the same renumbering update over seven tables in a fixed order, starting with Asientos.
    /// Each call skips on its own when its table or number column is missing. All of them share the
    /// caller's transaction.
    /// </summary>
    private static void AplicarNuevoNumeroAsiento(
        DbConnection cn, DbTransaction tx,
        string tablaAs, string cFechaAs, string cAsientoAs, string cSeccionAs,
        string tablaAp, string? cFechaAp, string? cAsientoAp, string? cSeccionAp,
        (string tabla, string? campoFecha, string? campoAsiento, string? campoSeccion) tablaVenFacturas,
        (string tabla, string? campoFecha, string? campoAsiento, string? campoSeccion) tablaComFacturas,
        (string tabla, string? campoFecha, string? campoAsiento, string? campoSeccion) tablaVenRecibos,
        (string tabla, string? campoFecha, string? campoAsiento, string? campoSeccion) tablaComRecibos,
        (string tabla, string? campoFecha, string? campoAsiento, string? campoSeccion) tablaMovimientos,
        DateTime fecha, int asientoAnterior, int asientoNuevo, string seccion)
    {
        ActualizarNumeroAsientoEnTabla(cn, tx, tablaAs, cFechaAs, cAsientoAs, cSeccionAs, fecha, asientoAnterior, asientoNuevo, seccion);
        ActualizarNumeroAsientoEnTabla(cn, tx, tablaAp, cFechaAp, cAsientoAp, cSeccionAp, fecha, asientoAnterior, asientoNuevo, seccion);
        ActualizarNumeroAsientoEnTabla(cn, tx, tablaVenFacturas.tabla, tablaVenFacturas.campoFecha, tablaVenFacturas.campoAsiento, tablaVenFacturas.campoSeccion, fecha, asientoAnterior, asientoNuevo, seccion);
        ActualizarNumeroAsientoEnTabla(cn, tx, tablaComFacturas.tabla, tablaComFacturas.campoFecha, tablaComFacturas.campoAsiento, tablaComFacturas.campoSeccion, fecha, asientoAnterior, asientoNuevo, seccion);
        ActualizarNumeroAsientoEnTabla(cn, tx, tablaVenRecibos.tabla, tablaVenRecibos.campoFecha, tablaVenRecibos.campoAsiento, tablaVenRecibos.campoSeccion, fecha, asientoAnterior, asientoNuevo, seccion);
        ActualizarNumeroAsientoEnTabla(cn, tx, tablaComRecibos.tabla, tablaComRecibos.campoFecha, tablaComRecibos.campoAsiento, tablaComRecibos.campoSeccion, fecha, asientoAnterior, asientoNuevo, seccion);
        ActualizarNumeroAsientoEnTabla(cn, tx, tablaMovimientos.tabla, tablaMovimientos.campoFecha, tablaMovimientos.campoAsiento, tablaMovimientos.campoSeccion, fecha, asientoAnterior, asientoNuevo, seccion);
    }

    private static void ActualizarNumeroAsientoEnTabla(
        DbConnection cn, DbTransaction tx,
        string tabla, string? campoFecha, string? campoAsiento, string? campoSeccion,
        DateTime fecha, int asientoAnterior, int asientoNuevo, string seccion)
    {
        // The guard that lets missing optional tables and columns pass silently. Calls for
        // Asientos always come with a number column.
        if (string.IsNullOrWhiteSpace(tabla) || campoAsiento is null) return;

        // Placeholder 1 is kept for the SET value, so the WHERE starts at 2. Optional conditions
        // continue from 3, so the numbering has no gaps whichever columns exist: with only a
        // section column the WHERE reads number = 2 AND section = 3.
        var whereCols = new List<string> { $"{C(campoAsiento)} = {DbEngineHelper.Placeholder(2)}" };
        var whereVals = new List<object?> { asientoAnterior };
        int idxWhere = 3;

        // Without a date column, rows are matched by number and section alone, whatever their
        // date.
        if (campoFecha is not null)
        {
            whereCols.Add($"{C(campoFecha)} = {DbEngineHelper.Placeholder(idxWhere)}");
            whereVals.Add(fecha.Date);
            idxWhere++;
        }
        if (campoSeccion is not null)
        {
            whereCols.Add($"{C(campoSeccion)} = {DbEngineHelper.Placeholder(idxWhere)}");
            whereVals.Add(seccion);
            idxWhere++;
        }

        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // El primer parámetro es el del SET (asiento nuevo) y el resto los del WHERE,
        // en el orden en que aparecen en el SQL.
        cmd.CommandText =
            $"UPDATE {C(tabla)} SET {C(campoAsiento)} = {DbEngineHelper.Placeholder(1)} " +
            $"WHERE {string.Join(" AND ", whereCols)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), asientoNuevo);
        // Parameters are added as 1, then 2 onward, in the same order as whereVals. That keeps
        // them in step with the placeholders written into the SQL.
        int secuencial = 2;
        foreach (var v in whereVals)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(secuencial++), v ?? DBNull.Value);
        }
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deja el contador de la sección en el siguiente número al asiento real más alto que hay ya en
    /// su tabla Asientos. Se recalcula sobre toda la tabla —no solo sobre los que acaba de
    /// reordenar— porque el reordenado puede no llegar a tocar todos los números altos de la sección.
    /// </summary>
    private static void ActualizarContadorSeccionTrasReordenar(DbConnection cn, DbTransaction tx,
        string tablaAs, string cAsiento, string cSeccion, string cTipo, string seccion)
    {
        // Recorre toda la tabla Asientos de la sección y se queda el número real más alto que haya.
        int maximo = 0;
        // Runs inside the reorder's transaction, so it reads the renumbered values even though
        // they are not yet committed.
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = $"SELECT {C(cAsiento)}, {C(cTipo)} FROM {C(tablaAs)} WHERE {C(cSeccion)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), seccion);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int numero = Convert.ToInt32(rd[0]);
                string tipo = rd[1] is null or DBNull ? string.Empty : rd[1].ToString()?.Trim() ?? string.Empty;
                if (EsAsientoEspecial(numero, tipo)) continue; // los de cierre/regularización/apertura tienen números fijos, no reales
                if (numero > maximo) maximo = numero;
            }
        }

        // If there is no Secciones table, or it lacks the number or section column, the counter is
        // left as it was, without an error.
        string tablaSec = ResolverTabla(cn, "Secciones");
        if (string.IsNullOrWhiteSpace(tablaSec)) return;
        var camposSec = ObtenerCampos(cn, tablaSec);
        string? cAsientoSec = ResolverCampoOpcional(camposSec, "Asiento");
        string? cSeccionSec = ResolverCampoOpcional(camposSec, "Seccion", "Sección");
        if (cAsientoSec is null || cSeccionSec is null) return;

        using var cmdUpd = cn.CreateCommand();
        cmdUpd.Transaction = tx;
        cmdUpd.CommandText = $"UPDATE {C(tablaSec)} SET {C(cAsientoSec)} = {DbEngineHelper.Placeholder(1)} WHERE {C(cSeccionSec)} = {DbEngineHelper.Placeholder(2)}";
        // The counter is set to the highest real number plus one: 250 gives 251. A section with
        // only special entries, or none, gets 1.
        DbEngineHelper.AgregarParametro(cmdUpd, DbEngineHelper.NombreParametro(1), maximo + 1);
        DbEngineHelper.AgregarParametro(cmdUpd, DbEngineHelper.NombreParametro(2), seccion);
        cmdUpd.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves one entry in a single transaction. In edit mode the old lines are snapshotted and
    /// deleted, and the header is updated under its original key. Otherwise the header is inserted.
    /// Then all lines are written, analytics are moved if the key changed, and analytics are
    /// written. The section counter and the closed-year check run only after commit.
    /// </summary>
    public void GuardarAsiento(AsientoCabecera cabecera, List<ApunteLinea> lineas, bool esNuevo,
        DateTime? fechaOriginal = null, int? asientoOriginal = null, string? seccionOriginal = null)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            string tablaAs = ResolverTabla(cn, "Asientos");
            var camposAs = ObtenerCampos(cn, tablaAs);

            string tablaAp = ResolverTabla(cn, "Apuntes");
            var camposAp = ObtenerCampos(cn, tablaAp);

            // Antes de tocar los Apuntes hay que anotar cómo están hoy las líneas, para poder
            // decir al final cuáles cambian: al volver a guardar un asiento solo se reparte
            // la analítica de los apuntes cambiados.
            var centrosDeAntes = new List<ApunteParaComparar>();

            // Edit mode needs esNuevo false and both the original date and number. Without them
            // the header is inserted as if new, but the counter is still not bumped.
            if (!esNuevo && fechaOriginal.HasValue && asientoOriginal.HasValue)
            {
                // The snapshot must come before BorrarApuntesFisicos. Afterwards there is nothing
                // left to compare the new lines against.
                centrosDeAntes = ApuntesComoEstaban(cn, tx, tablaAp, camposAp,
                    fechaOriginal.Value, asientoOriginal.Value, seccionOriginal ?? cabecera.Seccion);
                // Lines are never updated one by one: all of them are deleted and inserted again
                // below. If no original section is passed, the entry's current section is used.
                BorrarApuntesFisicos(cn, tx, tablaAp, camposAp, fechaOriginal.Value, asientoOriginal.Value, seccionOriginal ?? cabecera.Seccion);
                // The header is updated under its original key, so the date, number or section can
                // change in place.
                ActualizarCabecera(cn, tx, tablaAs, camposAs, cabecera, fechaOriginal.Value, asientoOriginal.Value, seccionOriginal ?? cabecera.Seccion);
            }
            else
            {
                // The number chosen by the user is inserted as is. A clash with an existing key
                // surfaces as a database error and rolls the whole save back.
                InsertarCabecera(cn, tx, tablaAs, camposAs, cabecera);
            }

            // Numerar cada apunte secuencialmente dentro del asiento (1, 2, 3...)
            int seq = 1;
            foreach (var linea in lineas)
            {
                linea.FechaAsiento = cabecera.FechaAsiento;
                linea.Asiento = cabecera.Asiento;
                linea.Seccion = cabecera.Seccion;
                linea.Apunte = seq++;
                InsertarApunte(cn, tx, tablaAp, camposAp, linea);
            }

            // Analytics are moved only if the date part, the number or the trimmed,
            // case-insensitive section actually changed.
            if (!esNuevo && fechaOriginal.HasValue && asientoOriginal.HasValue &&
                (fechaOriginal.Value.Date != cabecera.FechaAsiento.Date ||
                 asientoOriginal.Value != cabecera.Asiento ||
                 !string.Equals((seccionOriginal ?? cabecera.Seccion).Trim(), (cabecera.Seccion ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                AccessAnaliticaRepository.MoverLasDeUnAsiento(cn, tx,
                    new AsientoCabecera { FechaAsiento = fechaOriginal.Value, Asiento = asientoOriginal.Value, Seccion = seccionOriginal ?? cabecera.Seccion },
                    cabecera);
            }

            // Qué líneas han quedado igual que estaban: esas conservan la analítica que ya
            // tengan. La identidad de cada apunte es su número de línea.
            var sinCambios = ReglasVolverAGuardarUnAsiento.LosQueConservanSuAnalitica(
                centrosDeAntes,
                lineas.Select(l => new ApunteParaComparar
                {
                    Apunte = l.Apunte,
                    Cuenta = l.CodCuenta,
                    Importe = ReglasAnalitica.ElImporteDeUnApunte(l.CantidadD, l.CantidadH),
                    Centro = l.CentroCoste,
                }));

            // Escribe la analítica del asiento; los tipos excluidos de balances no la llevan.
            AccessAnaliticaRepository.EscribirLasDeUnAsiento(cn, tx, cabecera, lineas,
                AccessAnaliticaRepository.RangosDeLaEmpresa(cn, null), TiposAsiento.ExcluidosDeBalances,
                sinCambios, esNuevo);
            // Commit comes only after lines and analytics are written, so a failure in either
            // leaves the entry as it was before the save.
            tx.Commit();
        }
        catch
        {
            // An error during rollback is swallowed so that the original exception reaches the
            // caller.
            try { tx.Rollback(); } catch { }
            throw;
        }

        // Al insertar un asiento nuevo, se incrementa el contador de su sección.
        if (esNuevo)
        {
            // Runs only after a successful commit, on a separate path. The counter goes up by one
            // whatever number was saved: a counter of 57 becomes 58 even if the user saved entry
            // 60.
            IncrementarNumeroAsiento(cabecera.Seccion);
        }

        // Si el asiento cae en un ejercicio ya cerrado, se apunta un aviso.
        AvisarSiCaeEnEjercicioCerrado(cabecera.FechaAsiento, cabecera.Asiento, cabecera.Seccion);
    }

    /// <summary>
    /// Deletes lines, then analytics, then the header, all in one transaction, so an error leaves
    /// the entry whole.
    /// </summary>
    public void EliminarAsiento(AsientoCabecera cabecera)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var tx = cn.BeginTransaction();
        try
        {
            string tablaAs = ResolverTabla(cn, "Asientos");
            var camposAs = ObtenerCampos(cn, tablaAs);

            string tablaAp = ResolverTabla(cn, "Apuntes");
            var camposAp = ObtenerCampos(cn, tablaAp);

            // The lines go first, with the same key as the header delete further down.
            BorrarApuntesFisicos(cn, tx, tablaAp, camposAp, cabecera.FechaAsiento, cabecera.Asiento, cabecera.Seccion);
            // y también su analítica, para no dejar líneas sueltas sin asiento que las sostenga
            AccessAnaliticaRepository.BorrarLasDeUnAsiento(cn, tx, cabecera, true);

            string cFecha = ResolverCampo(camposAs, "FechaAsiento");
            string cAsiento = ResolverCampo(camposAs, "Asiento");
            string cSeccion = ResolverCampo(camposAs, "Seccion");

            string sql =
                $"DELETE FROM {C(tablaAs)} WHERE {C(cFecha)} = {DbEngineHelper.Placeholder(1)} AND {C(cAsiento)} = {DbEngineHelper.Placeholder(2)} AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}";

            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), cabecera.FechaAsiento.Date);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), cabecera.Asiento);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), cabecera.Seccion);
            // If no header matches, nothing is deleted and no error is raised; the transaction
            // still commits.
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Los apuntes tal como están en la base AHORA, antes de empezar a cambiarlos.
    /// Sirven para poder contestar al final la pregunta que importa: ¿qué líneas han
    /// cambiado en lo que le interesa a la analítica —importe y centro— y cuáles no?
    /// Las que no han cambiado conservan la analítica que ya tenían.
    /// </summary>
    private static List<ApunteParaComparar> ApuntesComoEstaban(
        DbConnection cn, DbTransaction tx, string tablaAp, System.Collections.Generic.HashSet<string> camposAp,
        DateTime fecha, int asiento, string seccion)
    {
        // Reads inside the save transaction, before any change, and keeps only what the analytics
        // comparison needs. The amount comes from ReglasAnalitica.ElImporteDeUnApunte over debit
        // and credit.
        string cFecha = ResolverCampo(camposAp, "FechaAsiento");
        string cAsiento = ResolverCampo(camposAp, "Asiento");
        string cSeccion = ResolverCampo(camposAp, "Seccion");

        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            $"SELECT * FROM {C(tablaAp)} WHERE {C(cFecha)} = {DbEngineHelper.Placeholder(1)} " +
            $"AND {C(cAsiento)} = {DbEngineHelper.Placeholder(2)} AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fecha.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), asiento);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (seccion ?? "0").Trim());

        var apuntes = new List<ApunteParaComparar>();
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                apuntes.Add(new ApunteParaComparar
                {
                    Apunte = GetInt(rd, camposAp, "Apunte"),
                    Cuenta = GetString(rd, camposAp, "CodCuenta"),
                    Importe = ReglasAnalitica.ElImporteDeUnApunte(
                        GetDecimal(rd, camposAp, "CantidadD"), GetDecimal(rd, camposAp, "CantidadH")),
                    Centro = GetString(rd, camposAp, "CentroCoste"),
                });
            }
        }
        return apuntes;
    }

    /// <summary>
    /// Deletes every line of the key. The date is compared without time, and a null section is read
    /// as "0".
    /// </summary>
    private static void BorrarApuntesFisicos(
        DbConnection cn, DbTransaction tx, string tablaAp, System.Collections.Generic.HashSet<string> camposAp,
        DateTime fecha, int asiento, string seccion)
    {
        string cFecha = ResolverCampo(camposAp, "FechaAsiento");
        string cAsiento = ResolverCampo(camposAp, "Asiento");
        string cSeccion = ResolverCampo(camposAp, "Seccion");

        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"DELETE FROM {C(tablaAp)} WHERE {C(cFecha)} = {DbEngineHelper.Placeholder(1)} AND {C(cAsiento)} = {DbEngineHelper.Placeholder(2)} AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fecha.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), asiento);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (seccion ?? "0").Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the four key and type columns are written. An empty type is stored as NULL, which is
    /// why readers treat a null type as "".
    /// </summary>
    private static void InsertarCabecera(DbConnection cn, DbTransaction tx, string tabla, System.Collections.Generic.HashSet<string> campos, AsientoCabecera c)
    {
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cTipo = ResolverCampo(campos, "Tipo");

        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"INSERT INTO {C(tabla)} ({C(cFecha)}, {C(cAsiento)}, {C(cSeccion)}, {C(cTipo)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)})";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.FechaAsiento.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Asiento);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), c.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), string.IsNullOrEmpty(c.Tipo) ? DBNull.Value : c.Tipo);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Parameters 1-4 carry the new values and 5-7 the original key. The original section is
    /// trimmed; the new one is written as given.
    /// </summary>
    private static void ActualizarCabecera(DbConnection cn, DbTransaction tx, string tabla, System.Collections.Generic.HashSet<string> campos, AsientoCabecera c, DateTime fechaOriginal, int asientoOriginal, string seccionOriginal)
    {
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cTipo = ResolverCampo(campos, "Tipo");

        string sql =
            $"UPDATE {C(tabla)} SET {C(cFecha)} = {DbEngineHelper.Placeholder(1)}, {C(cAsiento)} = {DbEngineHelper.Placeholder(2)}, {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}, {C(cTipo)} = {DbEngineHelper.Placeholder(4)} " +
            $"WHERE {C(cFecha)} = {DbEngineHelper.Placeholder(5)} AND {C(cAsiento)} = {DbEngineHelper.Placeholder(6)} AND {C(cSeccion)} = {DbEngineHelper.Placeholder(7)}";

        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.FechaAsiento.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Asiento);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), c.Seccion);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), string.IsNullOrEmpty(c.Tipo) ? DBNull.Value : c.Tipo);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), fechaOriginal.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), asientoOriginal);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(7), (seccionOriginal ?? "0").Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one line. The required columns are always listed; the center, imputation date and
    /// months columns are added only when present and needed, so older files keep their schema.
    /// </summary>
    private static void InsertarApunte(DbConnection cn, DbTransaction tx, string tabla, System.Collections.Generic.HashSet<string> campos, ApunteLinea l)
    {
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cApunte = ResolverCampo(campos, "Apunte");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cCodCuenta = ResolverCampo(campos, "CodCuenta");
        string cDescripcion = ResolverCampo(campos, "Descripcion");
        string cDebe = ResolverCampo(campos, "CantidadD");
        string cHaber = ResolverCampo(campos, "CantidadH");
        string cDivisa = ResolverCampo(campos, "Divisa");
        string cCambio = ResolverCampo(campos, "Cambio");
        string? cCentro = ResolverCampoOpcional(campos, "CentroCoste");

        // Descripción: antes de escribir se mira cuánto acepta la columna y, si el texto
        // se pasa, se recorta (en caracteres, no en bytes).
        string descripcion = l.Descripcion ?? "";
        // The width comes from DbEngineHelper.ObtenerColumnasTabla on every insert. With a width
        // of 40, a 55-character text keeps its first 40 characters. A width of 0 or an unknown
        // column leaves the text whole.
        if (DbEngineHelper.ObtenerColumnasTabla(cn, tabla).TryGetValue(cDescripcion, out int anchoDescripcion)
            && anchoDescripcion > 0 && descripcion.Length > anchoDescripcion)
        {
            descripcion = descripcion[..anchoDescripcion];
        }

        var colsIns = new System.Collections.Generic.List<string>
        {
            C(cFecha), C(cAsiento), C(cApunte), C(cSeccion), C(cCodCuenta), C(cDescripcion),
            C(cDebe), C(cHaber), C(cDivisa), C(cCambio)
        };
        // Defaults for blank values: an account becomes "", a currency becomes EUR, and an
        // exchange rate of 0 becomes 1. The rate is written as a double.
        var valsIns = new System.Collections.Generic.List<object?>
        {
            l.FechaAsiento.Date,
            l.Asiento,
            l.Apunte,
            l.Seccion,
            l.CodCuenta ?? "",
            descripcion,
            l.CantidadD,
            l.CantidadH,
            string.IsNullOrWhiteSpace(l.Divisa) ? "EUR" : l.Divisa,
            Convert.ToDouble(l.Cambio == 0 ? 1M : l.Cambio),
        };

        // The center is written only when the column exists and the value is not blank. Otherwise
        // the column is left out of the INSERT.
        if (cCentro is not null && !string.IsNullOrWhiteSpace(l.CentroCoste))
        {
            colsIns.Add(C(cCentro));
            valsIns.Add(l.CentroCoste!.Trim());
        }

        // Fecha de imputación y meses: SOLO si la tabla ya tiene el campo,
        // y solo cuando el valor se aparta del que el programa da por supuesto. Así una base
        // aún sin migrar se queda exactamente como estaba.
        string? cFechaAna = ResolverCampoOpcional(campos, "FechaAnalitica");
        // ReglasFechaAnalitica.LaQueSeGuarda decides from the entry date and the line's imputation
        // date; when it returns null, the column is left out.
        if (cFechaAna != null)
        {
            var fechaAna = ReglasFechaAnalitica.LaQueSeGuarda(l.FechaAsiento, l.FechaAnalitica);
            if (fechaAna.HasValue) { colsIns.Add(C(cFechaAna)); valsIns.Add(fechaAna.Value); }
        }
        // Months of 1 or less are not written. Larger values pass through
        // ReglasRepartoEnMeses.LosQueValen first.
        if (l.MesesAnalitica > 1)
        {
            string? cMeses = ResolverCampoOpcional(campos, "MesesAnalitica");
            if (cMeses != null) { colsIns.Add(C(cMeses)); valsIns.Add(ReglasRepartoEnMeses.LosQueValen(l.MesesAnalitica)); }
        }

        // Placeholders 1..n are generated to match colsIns, and values are bound in the same
        // order. Twelve columns give twelve placeholders and twelve parameters.
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            $"INSERT INTO {C(tabla)} ({string.Join(", ", colsIns)}) " +
            $"VALUES ({string.Join(", ", Enumerable.Range(1, colsIns.Count).Select(DbEngineHelper.Placeholder))})";
        for (int i = 0; i < valsIns.Count; i++)
        {
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), valsIns[i] ?? DBNull.Value);
        }
        cmd.ExecuteNonQuery();
    }

    // Catálogo cuentas / Plan de cuentas / Subcuentas
    public string ObtenerTituloCuenta(string? codCuenta)
    {
        // Subaccounts are searched first, then accounts. The first non-null title wins. A blank
        // code, or one found in neither table, gives "".
        if (string.IsNullOrWhiteSpace(codCuenta)) return "";
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        foreach (string nombreTabla in new[] { "SubCuentas08", "Cuentas08" })
        {
            string tabla = ResolverTabla(cn, nombreTabla);
            if (string.IsNullOrWhiteSpace(tabla)) continue;
            var campos = ObtenerCampos(cn, tabla);
            string cCod = ResolverCampo(campos, "CodCuenta");
            string cTit = ResolverCampo(campos, "Titulo");
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {C(cTit)} FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCuenta.Trim());
            object? r = cmd.ExecuteScalar();
            if (r is not null and not DBNull) return r.ToString()?.Trim() ?? "";
        }
        return "";
    }

    // Suma de todos los apuntes de la cuenta = saldo actual
    public decimal ObtenerSaldoCuenta(string? codCuenta)
    {
        if (string.IsNullOrWhiteSpace(codCuenta)) return 0;
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Apuntes");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        string cDebe = ResolverCampo(campos, "CantidadD");
        string cHaber = ResolverCampo(campos, "CantidadH");
        using var cmd = cn.CreateCommand();
        // The balance spans every line of the account, in all dates and sections: debits of 1500
        // and credits of 400 give 1100. With no lines the sums are NULL and the result is 0.
        cmd.CommandText = $"SELECT SUM({C(cDebe)}) - SUM({C(cHaber)}) FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCuenta.Trim());
        object? r = cmd.ExecuteScalar();
        return r is null or DBNull ? 0 : Convert.ToDecimal(r, System.Globalization.CultureInfo.InvariantCulture);
    }

    // Conceptos

    public List<(string Codigo, string Descripcion)> ObtenerConceptos()
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Conceptos");
        // A file without Conceptos returns an empty list.
        if (string.IsNullOrWhiteSpace(tabla)) return [];
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodConcepto");
        string cDesc = ResolverCampo(campos, "Descripcion");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {C(cCod)}, {C(cDesc)} FROM {C(tabla)} ORDER BY {C(cCod)}";
        using var rd = cmd.ExecuteReader();
        var lista = new List<(string, string)>();
        while (rd.Read())
            lista.Add((rd[0]?.ToString()?.Trim() ?? "", rd[1]?.ToString()?.Trim() ?? ""));
        return lista;
    }

    /// <summary>
    /// Built from ObtenerConceptos, so it shares that method's order and trimming.
    /// </summary>
    public List<ConceptoContable> ObtenerConceptosCompletos()
        => ObtenerConceptos().Select(c => new ConceptoContable { CodConcepto = c.Codigo, Descripcion = c.Descripcion }).ToList();

    /// <summary>
    /// An edit can change the code itself. The row is found by codigoOriginal, or by the current
    /// code when none is given.
    /// </summary>
    public void GuardarConcepto(ConceptoContable c, bool esNuevo, string? codigoOriginal = null)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Conceptos");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodConcepto");
        string cDesc = ResolverCampo(campos, "Descripcion");

        if (esNuevo)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {C(tabla)} ({C(cCod)}, {C(cDesc)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)})";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.CodConcepto.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Descripcion ?? "");
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C(tabla)} SET {C(cCod)} = {DbEngineHelper.Placeholder(1)}, {C(cDesc)} = {DbEngineHelper.Placeholder(2)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.CodConcepto.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Descripcion ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (codigoOriginal ?? c.CodConcepto).Trim());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes by trimmed code. No rows matching is not an error.
    /// </summary>
    public void EliminarConcepto(string codigo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Conceptos");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodConcepto");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codigo.Trim());
        cmd.ExecuteNonQuery();
    }

    // Cuentas 2008

    public List<CuentaContable> ObtenerCuentas()
    {
        // A file without Cuentas08 returns an empty list. Missing columns come back as "" or false
        // through the Get helpers.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Cuentas08");
        if (string.IsNullOrWhiteSpace(tabla)) return [];
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM " + C(tabla) + " ORDER BY " + C(cCod);
        using var rd = cmd.ExecuteReader();
        var lista = new List<CuentaContable>();
        while (rd.Read())
        {
            lista.Add(new CuentaContable
            {
                CodCuenta = GetString(rd, campos, "CodCuenta"),
                Titulo = GetString(rd, campos, "Titulo"),
                TituloSituacion = GetString(rd, campos, "TituloSituacion"),
                DebeHaber = GetString(rd, campos, "DebeHaber"),
                CuentaExplotacion = GetBool(rd, campos, "CuentaExplotacion"),
            });
        }
        return lista;
    }

    /// <summary>
    /// Same pattern as GuardarConcepto: insert when new, otherwise update every column, the code
    /// included, under the original code.
    /// </summary>
    public void GuardarCuenta(CuentaContable c, bool esNuevo, string? codigoOriginal = null)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Cuentas08");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        string cTit = ResolverCampo(campos, "Titulo");
        string cTitSit = ResolverCampo(campos, "TituloSituacion");
        string cDebHab = ResolverCampo(campos, "DebeHaber");
        string cExpl = ResolverCampo(campos, "CuentaExplotacion");

        if (esNuevo)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {C(tabla)} ({C(cCod)}, {C(cTit)}, {C(cTitSit)}, {C(cDebHab)}, {C(cExpl)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)})";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.CodCuenta.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Titulo ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), c.TituloSituacion ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), c.DebeHaber ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), c.CuentaExplotacion);
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C(tabla)} SET {C(cCod)} = {DbEngineHelper.Placeholder(1)}, {C(cTit)} = {DbEngineHelper.Placeholder(2)}, {C(cTitSit)} = {DbEngineHelper.Placeholder(3)}, {C(cDebHab)} = {DbEngineHelper.Placeholder(4)}, {C(cExpl)} = {DbEngineHelper.Placeholder(5)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(6)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), c.CodCuenta.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), c.Titulo ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), c.TituloSituacion ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), c.DebeHaber ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), c.CuentaExplotacion);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), (codigoOriginal ?? c.CodCuenta).Trim());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes by trimmed code, with no usage check, unlike EliminarSubCuenta.
    /// </summary>
    public void EliminarCuenta(string codigo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Cuentas08");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codigo.Trim());
        cmd.ExecuteNonQuery();
    }

    // Subcuentas 2008

    public List<SubCuentaContable> ObtenerSubCuentas()
    {
        // Columns missing in an older file, such as CentroCosteDefecto, are read as "" by
        // GetString instead of failing.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "SubCuentas08");
        if (string.IsNullOrWhiteSpace(tabla)) return [];
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM " + C(tabla) + " ORDER BY " + C(cCod);
        using var rd = cmd.ExecuteReader();
        var lista = new List<SubCuentaContable>();
        while (rd.Read())
        {
            lista.Add(new SubCuentaContable
            {
                CodCuenta = GetString(rd, campos, "CodCuenta"),
                Titulo = GetString(rd, campos, "Titulo"),
                CuentaExplotacion = GetBool(rd, campos, "CuentaExplotacion"),
                DebeHaber = GetString(rd, campos, "DebeHaber"),
                TipoTercero = GetString(rd, campos, "(C)li (P)ro (B)an (R)epr (E)m"),
                CuentaNV = GetString(rd, campos, "CuentaNV"),
                CentroCosteDefecto = GetString(rd, campos, "CentroCosteDefecto"),
            });
        }
        return lista;
    }

    public void GuardarSubCuenta(SubCuentaContable s, bool esNuevo, string? codigoOriginal = null)
    {
        // El centro de la ficha se comprueba antes de tocar la base: si no vale, no se
        // guarda nada y el aviso sale en el momento.
        AccessAnaliticaRepository.ExigirQueElCentroDeLaFichaValga(s.CentroCosteDefecto);

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "SubCuentas08");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        string cTit = ResolverCampo(campos, "Titulo");
        string cExpl = ResolverCampo(campos, "CuentaExplotacion");
        string cDebHab = ResolverCampo(campos, "DebeHaber");
        string cTipoTer = ResolverCampo(campos, "(C)li (P)ro (B)an (R)epr (E)m");
        string cCuentaNV = ResolverCampo(campos, "CuentaNV");
        string? cCentroDef = ResolverCampoOpcional(campos, "CentroCosteDefecto");

        // El centro de coste por defecto: si la subcuenta lo lleva se guarda tal cual,
        // y si va vacío se guarda nulo.
        // Si la tabla no tiene todavía el campo, no se toca (esquema intacto).

        // Lista única de columnas de datos, en el orden en que se guardan: el INSERT y el
        // UPDATE salen de ella.
        var cols = new System.Collections.Generic.List<string>
        {
            C(cCod), C(cTit), C(cExpl), C(cDebHab), C(cTipoTer), C(cCuentaNV),
        };
        // Value i belongs to column i. Blank texts in the optional fields are stored as NULL
        // through NuloSiVacio, while the title is stored as "".
        var vals = new System.Collections.Generic.List<object?>
        {
            s.CodCuenta.Trim(), s.Titulo ?? "", s.CuentaExplotacion,
            NuloSiVacio(s.DebeHaber),
            NuloSiVacio(s.TipoTercero),
            NuloSiVacio(s.CuentaNV),
        };
        // Column and value are added together only when the table has the field, so both lists
        // stay the same length.
        if (cCentroDef != null)
        {
            cols.Add(C(cCentroDef));
            vals.Add(NuloSiVacio(s.CentroCosteDefecto));
        }

        // The INSERT and UPDATE below share the same lists, so they always cover the same columns.
        if (esNuevo)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText =
                $"INSERT INTO {C(tabla)} ({string.Join(", ", cols)}) VALUES ({string.Join(", ", Enumerable.Range(1, cols.Count).Select(DbEngineHelper.Placeholder))})";
            for (int i = 0; i < vals.Count; i++) DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), vals[i]);
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = cn.CreateCommand();
            // The assignments take placeholders 1..n and the key takes n+1: with seven columns,
            // the WHERE uses placeholder 8.
            string asignaciones = string.Join(", ", cols.Select((col, i) => col + " = " + DbEngineHelper.Placeholder(i + 1)));
            cmd.CommandText = $"UPDATE {C(tabla)} SET {asignaciones} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(cols.Count + 1)}";
            for (int i = 0; i < vals.Count; i++) DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(i + 1), vals[i]);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(cols.Count + 1), (codigoOriginal ?? s.CodCuenta).Trim());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Trims non-blank text. Null, empty or whitespace becomes DBNull, so the column stores NULL.
    /// </summary>
    private static object NuloSiVacio(string? valor)
    {
        if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
        return DBNull.Value;
    }

    /// <summary>
    /// Devuelve el centro de coste por defecto de una subcuenta concreta, o cadena vacía
    /// si no lo tiene o si la propia base aún no tiene el campo.
    /// </summary>
    public string ObtenerCentroCosteDefectoDeSubCuenta(string codCuenta)
    {
        // Every way of not having a value gives "": a blank code, no table, no column, no row, or
        // a NULL value.
        if (string.IsNullOrWhiteSpace(codCuenta)) return "";
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "SubCuentas08");
        if (string.IsNullOrWhiteSpace(tabla)) return "";
        var campos = ObtenerCampos(cn, tabla);
        string? cCentroDef = ResolverCampoOpcional(campos, "CentroCosteDefecto");
        if (cCentroDef == null) return "";
        string cCod = ResolverCampo(campos, "CodCuenta");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {C(cCentroDef)} FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCuenta.Trim());
        object? valor = cmd.ExecuteScalar();
        return valor is not null and not DBNull ? valor.ToString()?.Trim() ?? "" : "";
    }

    /// <summary>
    /// Refuses to delete while any line in any date or section uses the code. The count and the
    /// delete are separate statements with no transaction.
    /// </summary>
    public void EliminarSubCuenta(string codigo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "SubCuentas08");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        // No se borra una subcuenta que tenga apuntes.
        string tablaAp = ResolverTabla(cn, "Apuntes");
        {
            using var cmdChk = cn.CreateCommand();
            var camposAp = ObtenerCampos(cn, tablaAp);
            cmdChk.CommandText = $"SELECT COUNT(*) FROM {C(tablaAp)} WHERE {C(ResolverCampo(camposAp, "CodCuenta"))} = {DbEngineHelper.Placeholder(1)}";
            DbEngineHelper.AgregarParametro(cmdChk, DbEngineHelper.NombreParametro(1), codigo.Trim());
            // The message is localized through LanguageService and carries the trimmed code and
            // the number of lines.
            int usados = Convert.ToInt32(cmdChk.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            if (usados > 0)
                throw new InvalidOperationException(string.Format(LanguageService.T("SubCuentas.Aviso.TieneApuntes", "La subcuenta {0} tiene {1} apunte(s) y no se puede borrar."), codigo.Trim(), usados));
        }
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codigo.Trim());
        cmd.ExecuteNonQuery();
    }

    // Asientos especiales (cierre / regularización / apertura)

    /// <summary>
    /// Comprueba si ya existe un asiento con la misma (fecha, asiento, sección).
    /// Se usa antes de crear un asiento especial para evitar claves duplicadas.
    /// </summary>
    public bool ExisteAsientoEspecial(DateTime fecha, int numero, string seccion)
    {
        // True when any entry has this key, whatever its type. It opens its own connection,
        // separate from the callers' inserts.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Asientos");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cSeccion = ResolverCampo(campos, "Seccion");

        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(cFecha)} = {DbEngineHelper.Placeholder(1)} AND {C(cAsiento)} = {DbEngineHelper.Placeholder(2)} AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fecha.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numero);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (seccion ?? "0").Trim());
        object? r = cmd.ExecuteScalar();
        return r is not null && Convert.ToInt32(r) > 0;
    }

    /// <summary>
    /// Comprueba si el asiento es de un tipo concreto (C/R/A).
    /// </summary>
    public bool ExisteAsientoEspecialDeTipo(DateTime fecha, int numero, string seccion, string tipo)
    {
        // ExecuteScalar gives the first row's type. No row or a NULL type returns false. The
        // stored type is trimmed, then compared case-insensitively with tipo as passed.
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Asientos");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cTipo = ResolverCampo(campos, "Tipo");

        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $"SELECT {C(cTipo)} FROM {C(tabla)} WHERE {C(cFecha)} = {DbEngineHelper.Placeholder(1)} AND {C(cAsiento)} = {DbEngineHelper.Placeholder(2)} AND {C(cSeccion)} = {DbEngineHelper.Placeholder(3)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fecha.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numero);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (seccion ?? "0").Trim());
        object? valorTipo = cmd.ExecuteScalar();
        return valorTipo is not null and not DBNull &&
               string.Equals(Convert.ToString(valorTipo, System.Globalization.CultureInfo.InvariantCulture)?.Trim(), tipo, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The existence check runs on its own connection. Only the header is inserted, with no lines
    /// and no transaction, and a null type is stored as "" rather than NULL.
    /// </summary>
    public void CrearAsientoEspecial(DateTime fecha, int numero, string seccion, string tipo)
    {
        if (ExisteAsientoEspecial(fecha, numero, seccion))
            throw new InvalidOperationException($"Ya existe un asiento nº{numero} con fecha {fecha:dd/MM/yyyy} en la sección {seccion}.");

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Asientos");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cTipo = ResolverCampo(campos, "Tipo");

        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $"INSERT INTO {C(tabla)} ({C(cFecha)}, {C(cAsiento)}, {C(cSeccion)}, {C(cTipo)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)})";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), fecha.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), numero);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), (seccion ?? "0").Trim());
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), tipo ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes only an entry of the requested type, through EliminarAsiento, so its lines and
    /// analytics go with it.
    /// </summary>
    public void EliminarAsientoEspecial(DateTime fecha, int numero, string seccion, string tipo)
    {
        // Si no existe o no es de ese tipo, no hace nada.
        if (!ExisteAsientoEspecialDeTipo(fecha, numero, seccion, tipo))
            return;
        EliminarAsiento(new AsientoCabecera { FechaAsiento = fecha, Asiento = numero, Seccion = seccion });
    }

    // Cerrar / abrir ejercicio

    public void MarcarEjercicioCerrado(string codEjercicio, bool cerrado)
    {
        // The key column is looked up as CodEjercicio, then Codigo. A null code is sent as "".
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Ejercicios");
        var campos = ObtenerCampos(cn, tabla);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"UPDATE {C(tabla)} SET {C(ResolverCampo(campos, "Cerrado"))} = {DbEngineHelper.Placeholder(1)} WHERE {C(ResolverCampo(campos, "CodEjercicio", "Codigo"))} = {DbEngineHelper.Placeholder(2)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), cerrado);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), (codEjercicio ?? "").Trim());
        cmd.ExecuteNonQuery();
        _ejerciciosEnMemoria = null; // un cierre o reapertura cambia el resultado de la regla
    }

    /// <summary>Ejercicio CERRADO que contiene una fecha; null si no hay ninguno.</summary>
    public string? EjercicioCerradoDe(DateTime fecha) =>
        ReglasEjercicioCerrado.ElCerradoQueLaContiene(fecha, LeerEjerciciosParaLaRegla());

    /// <summary>
    /// Reads all years through ObtenerEjercicios, which opens its own connection, and reduces each
    /// to the four values the rule needs.
    /// </summary>
    private List<EjercicioParaLaRegla> LeerEjerciciosParaLaRegla() =>
        ObtenerEjercicios()
            .Select(e => new EjercicioParaLaRegla(e.CodEjercicio, e.FechaInicio, e.FechaFin, e.Cerrado))
            .ToList();

    // Ejercicios leídos para la regla, por empresa: se vuelven a leer pasado un minuto,
    // al cambiar de empresa o tras cambiar un ejercicio.
    private static (string Empresa, DateTime Leido, List<EjercicioParaLaRegla> Lista)? _ejerciciosEnMemoria;

    /// <summary>
    /// Avisa, sin impedir el guardado, si un asiento cae en un ejercicio ya cerrado:
    /// el aviso se apunta en la lista de incidencias.
    /// </summary>
    public static void AvisarSiCaeEnEjercicioCerrado(DateTime fecha, int asiento, string? seccion)
    {
        // Static, so it can be called from outside an instance. When the cache needs filling it
        // builds a fresh repository to read the years.
        try
        {
            // Local time is used only to measure the age of the cache.
            var hoy = DateTime.Now;
            string empresa = SolvaDor.Shared.Services.AppSession.CurrentCompany?.Codigo ?? "";
            // The list is read again when the cache is empty, the company code differs, or more
            // than 60 seconds have passed: read at 10:00:00, reused at 10:00:45, read again at
            // 10:01:01. With no company the code is "".
            if (_ejerciciosEnMemoria is null || _ejerciciosEnMemoria.Value.Empresa != empresa
                || (hoy - _ejerciciosEnMemoria.Value.Leido).TotalSeconds > 60)
                _ejerciciosEnMemoria = (empresa, hoy, new AccessAsientoRepository().LeerEjerciciosParaLaRegla());
            // Null means no closed year contains the date, and no incident is logged.
            string? cerrado = ReglasEjercicioCerrado.ElCerradoQueLaContiene(fecha, _ejerciciosEnMemoria.Value.Lista);
            if (cerrado == null) return;
            // The localized text receives the number, section, date and closed year in that order.
            // IncidenciaHelper.Registrar records it without stopping the save.
            SolvaDor.Shared.Services.IncidenciaHelper.Registrar(string.Format(
                SolvaDor.Shared.I18n.LanguageService.T("Ejercicios.Cerrado.IncidenciaAutomatico",
                    "Se ha generado el asiento {0} (sección {1}, {2:dd/MM/yyyy}) en el ejercicio cerrado {3}. Su cierre ya no lo recoge: hay que anularlo y repetirlo."),
                asiento, seccion, fecha, cerrado));
        }
        catch (Exception)
        {
            // Es un aviso colateral: si la tabla de ejercicios falla, el guardado
            // y el reordenado tienen que salir igualmente.
        }
    }

    // Cierre de ejercicio

    /// <summary>Saldos por cuenta para el cierre de ejercicio (fecha inclusive en ambos extremos).</summary>
    public List<SaldoDeCuenta> ObtenerSaldosParaCierre(DateTime desde, DateTime hasta,
        bool incluirRegularizacion = false)
    {
        // First maps every subaccount to its profit-and-loss flag. Then the lines of the period
        // are summed per account, and each account gets its flag, false when the account is
        // unknown.
        var saldos = new List<SaldoDeCuenta>();
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();

        var esExplotacion = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        string tablaSub = ResolverTabla(cn, "SubCuentas08");
        var camposSub = ObtenerCampos(cn, tablaSub);
        string cCodSub = ResolverCampo(camposSub, "CodCuenta");
        string? cExplSub = ResolverCampoOpcional(camposSub, "CuentaExplotacion");
        using (var cmdSub = cn.CreateCommand())
        {
            cmdSub.CommandText = "SELECT " + C(cCodSub) + (cExplSub == null ? "" : ", " + C(cExplSub)) + " FROM " + C(tablaSub);
            using var rdSub = cmdSub.ExecuteReader();
            while (rdSub.Read())
            {
                // Blank codes are skipped. Codes are trimmed so they match the trimmed codes from
                // Apuntes.
                string c = rdSub.IsDBNull(0) ? "" : (rdSub.GetValue(0)?.ToString() ?? "");
                c = c.Trim();
                if (c.Length == 0) continue;
                // ConvertirABool is used instead of GetBool because the flag may be stored as text
                // such as "S". With no flag column every account is false.
                bool e = cExplSub != null && !rdSub.IsDBNull(1) && ConvertirABool(rdSub.GetValue(1));
                esExplotacion[c] = e;
            }
        }

        string tablaAp = ResolverTabla(cn, "Apuntes");
        var camposAp = ObtenerCampos(cn, tablaAp);
        string cCodAp = ResolverCampo(camposAp, "CodCuenta");
        string cFechaAp = ResolverCampo(camposAp, "FechaAsiento");
        string cDebeAp = ResolverCampo(camposAp, "CantidadD");
        string cHaberAp = ResolverCampo(camposAp, "CantidadH");
        string cAsientoAp = ResolverCampo(camposAp, "Asiento");
        string cSeccionAp = ResolverCampo(camposAp, "Seccion");

        // Tipo del asiento: se une con Asientos para poder excluir por tipo.
        string tablaAs = ResolverTabla(cn, "Asientos");
        var camposAs = ObtenerCampos(cn, tablaAs);
        string cTipo = ResolverCampo(camposAs, "Tipo");
        string cFechaAs = ResolverCampo(camposAs, "FechaAsiento");
        string cAsientoAs = ResolverCampo(camposAs, "Asiento");
        string cSeccionAs = ResolverCampo(camposAs, "Seccion");

        // Los de cierre (C) siempre fuera; los de regularización (R), salvo que se pidan.
        var tiposAExcluir = new List<string> { "C" };
        // Closing entries (C) are always excluded. Regularization (R) is excluded unless
        // incluirRegularizacion is set.
        if (!incluirRegularizacion) tiposAExcluir.Add("R");

        // Una sola consulta agrupada por cuenta.
        var saldosGene = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        using (var cmdAp = cn.CreateCommand())
        {
            // One clause per excluded type, with placeholders starting at 3 after the two dates.
            // IS NULL is written out because, in SQL, comparing NULL with <> is never true. For C
            // and R this gives (Tipo IS NULL OR Tipo <> 3) AND (Tipo IS NULL OR Tipo <> 4).
            string clausulaTipo = string.Join(" AND ", tiposAExcluir.Select((_, i) => $"(A.{C(cTipo)} IS NULL OR A.{C(cTipo)} <> {DbEngineHelper.Placeholder(i + 3)})"));
            // The inner join needs a matching header by date, number and section, so lines without
            // one are not summed. The upper bound is hasta.Date with no time added.
            cmdAp.CommandText =
                $@"SELECT P.{C(cCodAp)}, SUM(P.{C(cDebeAp)}), SUM(P.{C(cHaberAp)})
                     FROM {C(tablaAp)} P INNER JOIN {C(tablaAs)} A
                       ON P.{C(cFechaAp)} = A.{C(cFechaAs)} AND P.{C(cAsientoAp)} = A.{C(cAsientoAs)} AND P.{C(cSeccionAp)} = A.{C(cSeccionAs)}
                    WHERE P.{C(cFechaAp)} >= {DbEngineHelper.Placeholder(1)} AND P.{C(cFechaAp)} <= {DbEngineHelper.Placeholder(2)}
                      AND {clausulaTipo}
                    GROUP BY P.{C(cCodAp)}";
            DbEngineHelper.AgregarParametro(cmdAp, DbEngineHelper.NombreParametro(1), desde.Date);
            DbEngineHelper.AgregarParametro(cmdAp, DbEngineHelper.NombreParametro(2), hasta.Date);
            for (int i = 0; i < tiposAExcluir.Count; i++)
            {
                DbEngineHelper.AgregarParametro(cmdAp, DbEngineHelper.NombreParametro(i + 3), tiposAExcluir[i]);
            }
            using var rdAp = cmdAp.ExecuteReader();
            while (rdAp.Read())
            {
                string c = rdAp.IsDBNull(0) ? "" : (rdAp.GetValue(0)?.ToString() ?? "");
                c = c.Trim();
                if (c.Length == 0) continue;
                decimal d = rdAp.IsDBNull(1) ? 0M : Convert.ToDecimal(rdAp.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                decimal e = rdAp.IsDBNull(2) ? 0M : Convert.ToDecimal(rdAp.GetValue(2), System.Globalization.CultureInfo.InvariantCulture);
                // The balance is debit minus credit: sums of 800 and 300 give 500.
                saldosGene[c] = d - e;
            }
        }

        // Accounts missing from the subaccount map count as not profit-and-loss.
        foreach (var par in saldosGene)
        {
            saldos.Add(new SaldoDeCuenta(
                par.Key,
                par.Value,
                esExplotacion.TryGetValue(par.Key, out bool esExpl) && esExpl));
        }

        return saldos;
    }

    /// <summary>
    /// Cuentas con saldo en los apuntes de un periodo que no están en el plan de subcuentas.
    /// </summary>
    public List<string> CuentasConSaldoQueNoEstanEnElPlan(DateTime desde, DateTime hasta)
    {
        // Reads known subaccount codes on one connection, then gets balances through
        // ObtenerSaldosParaCierre on another, including regularization entries. Accounts with zero
        // balance are dropped, and the result is sorted by ordinal code.
        var conocidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cn = AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            string tabla = ResolverTabla(cn, "SubCuentas08");
            var campos = ObtenerCampos(cn, tabla);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT " + C(ResolverCampo(campos, "CodCuenta")) + " FROM " + C(tabla);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                if (!rd.IsDBNull(0)) conocidas.Add((rd.GetValue(0)?.ToString() ?? "").Trim());
        }
        return ObtenerSaldosParaCierre(desde, hasta, incluirRegularizacion: true)
            .Where(s => s.Saldo != 0M && !conocidas.Contains(s.CodCuenta))
            .Select(s => s.CodCuenta)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Asientos de un periodo cuyos apuntes no cuadran: el Debe total y el Haber total
    /// del asiento son distintos.
    /// </summary>
    public List<string> AsientosDescuadrados(DateTime desde, DateTime hasta)
    {
        // Sums each entry's lines grouped by date, number and section, straight from Apuntes with
        // no join to headers. The end bound is hasta.Date.
        var resultado = new List<string>();
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tablaAp = ResolverTabla(cn, "Apuntes");
        var camposAp = ObtenerCampos(cn, tablaAp);
        string cFecha = ResolverCampo(camposAp, "FechaAsiento");
        string cAsiento = ResolverCampo(camposAp, "Asiento");
        string cSeccion = ResolverCampo(camposAp, "Seccion");
        string cDebe = ResolverCampo(camposAp, "CantidadD");
        string cHaber = ResolverCampo(camposAp, "CantidadH");

        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            $@"SELECT {C(cFecha)}, {C(cAsiento)}, {C(cSeccion)}, SUM({C(cDebe)}), SUM({C(cHaber)})
                 FROM {C(tablaAp)}
                WHERE {C(cFecha)} >= {DbEngineHelper.Placeholder(1)} AND {C(cFecha)} <= {DbEngineHelper.Placeholder(2)}
                GROUP BY {C(cFecha)}, {C(cAsiento)}, {C(cSeccion)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), desde.Date);
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), hasta.Date);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            decimal debe = rd.IsDBNull(3) ? 0M : Convert.ToDecimal(rd.GetValue(3), System.Globalization.CultureInfo.InvariantCulture);
            decimal haber = rd.IsDBNull(4) ? 0M : Convert.ToDecimal(rd.GetValue(4), System.Globalization.CultureInfo.InvariantCulture);
            // An exact decimal comparison: a difference of 0.01 already counts as unbalanced.
            if (debe == haber) continue;
            // A NULL date prints as DateTime.MinValue, 01/01/0001.
            DateTime fecha = rd.IsDBNull(0) ? DateTime.MinValue : Convert.ToDateTime(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
            resultado.Add($"{fecha:dd/MM/yyyy} nº {rd.GetValue(1)} (sección {rd.GetValue(2)}): Debe {debe:N2} / Haber {haber:N2}");
        }
        return resultado;
    }

    /// <summary>
    /// Versión de CrearAsientoEspecial con líneas: inserta la cabecera con su Tipo y
    /// cada línea de cierre (cuenta + debe + haber) como Apuntes contiguos.
    /// </summary>
    public void CrearAsientoEspecialConLineas(DateTime fecha, int numero, string seccion, string tipo,
        IReadOnlyList<LineaDeCierre> lineas)
    {
        // Three checks before any connection opens: the key must be free, there must be lines, and
        // debits must equal credits. For example, 1000.00 against 999.99 throws and nothing is
        // saved.
        if (ExisteAsientoEspecial(fecha, numero, seccion))
            throw new InvalidOperationException($"Ya existe un asiento nº{numero} con fecha {fecha:dd/MM/yyyy} en la sección {seccion}.");

        if (lineas.Count == 0)
            throw new InvalidOperationException("No hay ninguna línea que apuntar: no se crea un asiento vacío.");

        decimal totalDebe = lineas.Sum(l => l.Debe);
        decimal totalHaber = lineas.Sum(l => l.Haber);
        if (totalDebe != totalHaber)
            throw new InvalidOperationException($"El asiento no cuadra: Debe {totalDebe:N2} y Haber {totalHaber:N2}. No se guarda.");

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tablaAs = ResolverTabla(cn, "Asientos");
        var camposAs = ObtenerCampos(cn, tablaAs);
        string tablaAp = ResolverTabla(cn, "Apuntes");
        var camposAp = ObtenerCampos(cn, tablaAp);

        // The header and all lines go in one transaction, so no entry is left without its lines.
        // Lines are numbered 1..n in the given order, with currency EUR and rate 1.
        using var tx = cn.BeginTransaction();
        try
        {
            using (var cmdAs = cn.CreateCommand())
            {
                cmdAs.Transaction = tx;
                cmdAs.CommandText =
                    $"INSERT INTO {C(tablaAs)} ({C(ResolverCampo(camposAs, "FechaAsiento"))}, {C(ResolverCampo(camposAs, "Asiento"))}, {C(ResolverCampo(camposAs, "Seccion"))}, {C(ResolverCampo(camposAs, "Tipo"))}) " +
                    $"VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)})";
                DbEngineHelper.AgregarParametro(cmdAs, DbEngineHelper.NombreParametro(1), fecha.Date);
                DbEngineHelper.AgregarParametro(cmdAs, DbEngineHelper.NombreParametro(2), numero);
                DbEngineHelper.AgregarParametro(cmdAs, DbEngineHelper.NombreParametro(3), (seccion ?? "0").Trim());
                DbEngineHelper.AgregarParametro(cmdAs, DbEngineHelper.NombreParametro(4), tipo ?? "");
                cmdAs.ExecuteNonQuery();
            }

            int apunte = 1;
            foreach (var l in lineas)
            {
                // Goes through InsertarApunte, so descriptions are cut to the column width just as
                // in GuardarAsiento.
                InsertarApunte(cn, tx, tablaAp, camposAp, new ApunteLinea
                {
                    FechaAsiento = fecha.Date,
                    Asiento = numero,
                    Apunte = apunte++,
                    Seccion = (seccion ?? "0").Trim(),
                    CodCuenta = l.CodCuenta,
                    Descripcion = l.Descripcion,
                    CantidadD = l.Debe,
                    CantidadH = l.Haber,
                    Divisa = "EUR",
                    Cambio = 1M
                });
            }
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Blank codes return false without querying. Otherwise it counts rows with the trimmed code.
    /// </summary>
    public bool ExisteSubCuenta(string codCuenta)
    {
        if (string.IsNullOrWhiteSpace(codCuenta)) return false;
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "SubCuentas08");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodCuenta");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCuenta.Trim());
        object? r = cmd.ExecuteScalar();
        return r is not null and not DBNull && Convert.ToInt32(r, System.Globalization.CultureInfo.InvariantCulture) > 0;
    }
    /// <summary>
    /// Bools pass through and null or DBNull is false. Anything else is compared as trimmed text
    /// against a fixed list: -1 or 1 of any numeric type gives true, 2 gives false, and "no" or "0"
    /// give false.
    /// </summary>
    private static bool ConvertirABool(object? valor)
    {
        if (valor is bool b)
            return b;
        if (valor is null || valor is DBNull)
            return false;
        var texto = valor.ToString()?.Trim() ?? "";
        return texto switch
        {
            "-1" or "Sí" or "Si" or "True" or "true" or "1" or "S" or "Y" => true,
            _ => false
        };
    }
    /// <summary>
    /// Trims the code on the object the caller passed, so the caller sees the trimmed code
    /// afterwards.
    /// </summary>
    private static void ValidarEjercicio(EjercicioContable e)
    {
        e.CodEjercicio = (e.CodEjercicio ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(e.CodEjercicio))
            throw new InvalidOperationException("El código del ejercicio es obligatorio.");
    }
    /// <summary>
    /// Same insert-or-update pattern as accounts: an edit can change the code and looks the row up
    /// by codigoOriginal. Only the update path clears the fiscal-year cache.
    /// </summary>
    public void GuardarEjercicio(EjercicioContable e, bool esNuevo, string? codigoOriginal = null)
    {
        ValidarEjercicio(e);
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Ejercicios");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodEjercicio");
        string cNombre = ResolverCampo(campos, "Ejercicio");
        string cIni = ResolverCampo(campos, "FechaInicio");
        string cFin = ResolverCampo(campos, "FechaFin");
        string cCer = ResolverCampo(campos, "Cerrado");

        if (esNuevo)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"INSERT INTO {C(tabla)} ({C(cCod)}, {C(cNombre)}, {C(cIni)}, {C(cFin)}, {C(cCer)}) VALUES ({DbEngineHelper.Placeholder(1)}, {DbEngineHelper.Placeholder(2)}, {DbEngineHelper.Placeholder(3)}, {DbEngineHelper.Placeholder(4)}, {DbEngineHelper.Placeholder(5)})";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), e.CodEjercicio.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), e.Ejercicio ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), e.FechaInicio.Date);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), e.FechaFin.Date);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), e.Cerrado);
            cmd.ExecuteNonQuery();
        }
        else
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"UPDATE {C(tabla)} SET {C(cCod)} = {DbEngineHelper.Placeholder(1)}, {C(cNombre)} = {DbEngineHelper.Placeholder(2)}, {C(cIni)} = {DbEngineHelper.Placeholder(3)}, {C(cFin)} = {DbEngineHelper.Placeholder(4)}, {C(cCer)} = {DbEngineHelper.Placeholder(5)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(6)}";
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), e.CodEjercicio.Trim());
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), e.Ejercicio ?? "");
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), e.FechaInicio.Date);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(4), e.FechaFin.Date);
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(5), e.Cerrado);
            _ejerciciosEnMemoria = null; // un cierre o reapertura cambia el resultado de la regla
            DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(6), (codigoOriginal ?? e.CodEjercicio).Trim());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes by trimmed code. The cache is not cleared here; it is refreshed by its 60-second age
    /// check.
    /// </summary>
    public void EliminarEjercicio(string codigo)
    {
        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Ejercicios");
        var campos = ObtenerCampos(cn, tabla);
        string cCod = ResolverCampo(campos, "CodEjercicio");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"DELETE FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)}";
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codigo.Trim());
        cmd.ExecuteNonQuery();
    }

    // Extracto de una cuenta (mayor: fecha/asiento/sección + Debe/Haber/Saldo acumulado)
    public List<ExtractoLinea> ObtenerExtracto(string? codCuenta)
    {
        // A blank code returns an empty list. The ledger spans every date and section of the
        // account.
        var lineas = new List<ExtractoLinea>();
        if (string.IsNullOrWhiteSpace(codCuenta)) return lineas;

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Apuntes");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cAsiento = ResolverCampo(campos, "Asiento");
        string cApunte = ResolverCampo(campos, "Apunte");
        string cSeccion = ResolverCampo(campos, "Seccion");
        string cCod = ResolverCampo(campos, "CodCuenta");
        string cDescripcion = ResolverCampo(campos, "Descripcion");
        string cDebe = ResolverCampo(campos, "CantidadD");
        string cHaber = ResolverCampo(campos, "CantidadH");
        string cDivisa = ResolverCampo(campos, "Divisa");
        string cCambio = ResolverCampo(campos, "Cambio");

        // Selecciona sólo las líneas de esta cuenta ordenadas cronológicamente
        string sql =
            $"SELECT {C(cFecha)}, {C(cAsiento)}, {C(cApunte)}, {C(cSeccion)}, {C(cDescripcion)}, {C(cDebe)}, {C(cHaber)}, {C(cDivisa)}, {C(cCambio)} " +
            $"FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)} ORDER BY {C(cFecha)}, {C(cAsiento)}, {C(cApunte)}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCuenta.Trim());
        using var rd = cmd.ExecuteReader();
        // The running balance follows the ORDER BY: lines of D 100, H 30 and H 80 give balances of
        // 100, 70 and -10.
        decimal acumulado = 0;
        while (rd.Read())
        {
            decimal debe  = rd[5] is DBNull ? 0 : Convert.ToDecimal(rd[5], System.Globalization.CultureInfo.InvariantCulture);
            decimal haber = rd[6] is DBNull ? 0 : Convert.ToDecimal(rd[6], System.Globalization.CultureInfo.InvariantCulture);
            acumulado += debe - haber;
            lineas.Add(new ExtractoLinea
            {
                FechaAsiento = (rd[0] as DateTime?) ?? DateTime.Today,
                Asiento      = Convert.ToInt32(rd[1]),
                Apunte       = Convert.ToInt32(rd[2]),
                Seccion      = rd[3]?.ToString()?.Trim() ?? "0",
                Descripcion  = rd[4]?.ToString()?.Trim() ?? "",
                CantidadD    = debe,
                CantidadH    = haber,
                Saldo        = acumulado,
                Divisa       = rd[7]?.ToString()?.Trim() ?? "EUR",
                Cambio       = rd[8] is DBNull ? 1M : Convert.ToDecimal(rd[8], System.Globalization.CultureInfo.InvariantCulture),
            });
        }

        // Centers are added after all lines are read, on the same connection. Any error there
        // leaves the lines without centers.
        PonerLosCentros(cn, lineas, codCuenta.Trim());
        return lineas;
    }

    /// <summary>
    /// A cada línea del extracto le pone sus imputaciones y cómo se ve su centro de coste.
    /// Sin líneas no hay nada que leer.
    /// </summary>
    private static void PonerLosCentros(DbConnection cn, List<ExtractoLinea> lineas, string cuenta)
    {
        // Without lines there is no date range, and Min/Max would throw on an empty list.
        if (lineas.Count == 0) return;

        try
        {
            // Ranges are read once for the whole ledger and passed to the display rule for each
            // line.
            var rangos = AccessAnaliticaRepository.RangosDeLaEmpresa(cn, null);

            // Imputaciones del eje 1 (o sin eje), leídas en una sola consulta acotada por la
            // fecha mínima y máxima del extracto, en vez de una consulta por apunte.
            var lecturas = new Dictionary<string, List<(string centro, decimal importe)>>(StringComparer.OrdinalIgnoreCase);
            // Without an Imputaciones table, every line gets an empty imputation list but still
            // goes through the center rule.
            if (ExisteLaTablaDeImputaciones(cn))
            {
                // One query bounded by the earliest and latest date of the ledger fetches all
                // imputations. Ones from other accounts are fetched too, but no line key picks
                // them up.
                var desde = lineas.Min(l => l.FechaAsiento).Date;
                var hasta = lineas.Max(l => l.FechaAsiento).Date;
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    $"SELECT {C("FechaAsiento")}, {C("Asiento")}, {C("Apunte")}, {C("Seccion")}, {C("CodCentro")}, {C("Importe")} FROM {C("Imputaciones")} " +
                    $"WHERE {C("FechaAsiento")} >= {DbEngineHelper.Placeholder(1)} " +
                    $"AND {C("FechaAsiento")} <= {DbEngineHelper.Placeholder(2)} " +
                    $"AND ({C("CodEje")} = {DbEngineHelper.Placeholder(3)} OR {C("CodEje")} IS NULL OR {C("CodEje")} = '')";
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), desde);
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(2), hasta);
                // Axis "1", a NULL axis and an empty axis all count as the first axis.
                DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(3), "1");
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // The key must be built the same way as in the lookup below. Null numbers
                    // become 0 and the section goes through
                    // ReglasSeccionDeLaImputacion.ComoNumero.
                    string clave = ClaveDelApunte(
                        rd[0] as DateTime?,
                        rd[1] is DBNull ? 0 : Convert.ToInt32(rd[1], System.Globalization.CultureInfo.InvariantCulture),
                        rd[2] is DBNull ? 0 : Convert.ToInt32(rd[2], System.Globalization.CultureInfo.InvariantCulture),
                        rd[3]?.ToString());
                    // Several imputations on one line gather in a single list under its key.
                    if (!lecturas.TryGetValue(clave, out var imputaciones)) lecturas[clave] = imputaciones = [];
                    imputaciones.Add((
                        rd[4]?.ToString()?.Trim() ?? "",
                        rd[5] is DBNull ? 0 : Convert.ToDecimal(rd[5], System.Globalization.CultureInfo.InvariantCulture)));
                }
            }

            foreach (var l in lineas)
            {
                // The key is the date as yyyyMMdd, then entry, line and numeric section joined by
                // "|". A line with no imputations gets an empty list, never null.
                lecturas.TryGetValue(ClaveDelApunte(l.FechaAsiento, l.Asiento, l.Apunte, l.Seccion), out var leidas);
                l.Imputaciones = leidas ?? [];

                // ReglasAnaliticaDelExtracto.ComoSeVeElCentro works out from the account, the
                // ranges and the imputations both the text shown and what kind of center it is.
                var centro = ReglasAnaliticaDelExtracto.ComoSeVeElCentro(cuenta, rangos, l.Imputaciones);
                l.CentroTexto = centro.Texto;
                l.CentroQue = centro.Que;
            }
        }
        catch (Exception)
        {
            // El centro es un dato de lectura: si la tabla Imputaciones falla, el extracto
            // se ve sin centro.
        }
    }

    /// <summary>
    /// Any error while listing tables counts as "no table", so the ledger still loads.
    /// </summary>
    private static bool ExisteLaTablaDeImputaciones(DbConnection cn)
    {
        try
        {
            return DbEngineHelper.ObtenerNombresTablas(cn)
                .Any(x => string.Equals(x, "Imputaciones", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Identidad de un apunte como la apunta Imputaciones: fecha|asiento|apunte|sección.</summary>
    private static string ClaveDelApunte(DateTime? fecha, int asiento, int apunte, string? seccion) =>
        (fecha?.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) ?? "")
        + "|" + asiento.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + "|" + apunte.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + "|" + ReglasSeccionDeLaImputacion.ComoNumero(seccion).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Monthly totals for one account across all dates and sections, with a running balance. Months
    /// with no lines do not appear.
    /// </summary>
    public List<AcumuladoLinea> ObtenerAcumulados(string? codCuenta)
    {
        var lineas = new List<AcumuladoLinea>();
        if (string.IsNullOrWhiteSpace(codCuenta)) return lineas;

        using var cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        string tabla = ResolverTabla(cn, "Apuntes");
        var campos = ObtenerCampos(cn, tabla);
        string cFecha = ResolverCampo(campos, "FechaAsiento");
        string cCod = ResolverCampo(campos, "CodCuenta");
        string cDebe = ResolverCampo(campos, "CantidadD");
        string cHaber = ResolverCampo(campos, "CantidadH");
        string sql =
            $"SELECT {C(cFecha)}, {C(cDebe)}, {C(cHaber)} FROM {C(tabla)} WHERE {C(cCod)} = {DbEngineHelper.Placeholder(1)} ORDER BY {C(cFecha)}";

        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        DbEngineHelper.AgregarParametro(cmd, DbEngineHelper.NombreParametro(1), codCuenta.Trim());
        using var rd = cmd.ExecuteReader();

        // Agrupa en memoria por año+mes sumando Debe y Haber de cada apunte
        var porMes = new System.Collections.Generic.SortedDictionary<(int Anio, int Mes), (decimal Debe, decimal Haber)>();
        while (rd.Read())
        {
            DateTime fecha  = (rd[0] as DateTime?) ?? DateTime.Today;
            decimal debe    = rd[1] is DBNull ? 0 : Convert.ToDecimal(rd[1], System.Globalization.CultureInfo.InvariantCulture);
            decimal haber   = rd[2] is DBNull ? 0 : Convert.ToDecimal(rd[2], System.Globalization.CultureInfo.InvariantCulture);
            var clave = (fecha.Year, fecha.Month);
            // The first line of a month finds no entry, and the default (0, 0) starts its sums.
            porMes.TryGetValue(clave, out var acum);
            porMes[clave] = (acum.Debe + debe, acum.Haber + haber);
        }

        decimal saldoAcumulado = 0;
        // SortedDictionary walks the months in year-then-month order. January D 500 H 200 followed
        // by February H 100 gives balances of 300 and 200.
        foreach (var par in porMes)
        {
            saldoAcumulado += par.Value.Debe - par.Value.Haber;
            lineas.Add(new AcumuladoLinea
            {
                Anio  = par.Key.Anio,
                Mes   = par.Key.Mes,
                Debe  = par.Value.Debe,
                Haber = par.Value.Haber,
                Saldo = saldoAcumulado,
            });
        }

        return lineas;
    }

    // =========================================================================
    // Helpers de esquema compartidos (leen el archivo activo)
    // =========================================================================

    private static HashSet<string> ObtenerNombresTablas(DbConnection cn)
    {
        // Comparado sin distinguir mayúsculas/minúsculas: cada motor puede devolver los
        // nombres de las tablas con distinta capitalización.
        return new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(cn), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists all tables on each call. It returns the name as the engine spells it, so later SQL
    /// uses that exact spelling, or "" when the table is missing.
    /// </summary>
    private static string ResolverTabla(DbConnection cn, string tableName)
    {
        // Devuelve el nombre real de la tabla (sin distinguir mayúsculas), o "" si no existe.
        string? existente = ObtenerNombresTablas(cn).FirstOrDefault(n => n.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(existente)) return existente!;
        return "";
    }

    /// <summary>
    /// An empty table name gives an empty set, so every later lookup falls back to its candidate
    /// names.
    /// </summary>
    private static HashSet<string> ObtenerCampos(DbConnection cn, string tabla)
    {
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(tabla)) return campos;
        // Nombres de columna tal como los da el motor, comparados sin distinguir mayúsculas.
        foreach (string nombre in DbEngineHelper.ObtenerColumnasTabla(cn, tabla).Keys)
            campos.Add(nombre);
        return campos;
    }

    /// <summary>
    /// Candidates are tried in order and the first match wins, with the engine's spelling. With no
    /// match the first candidate is returned as written: for "CodEjercicio", "Codigo" against a
    /// table with only CODIGO, the result is CODIGO. With no candidates the result is "".
    /// </summary>
    private static string ResolverCampo(HashSet<string> campos, params string[] candidatos)
    {
        foreach (string candidato in candidatos)
        {
            string? coincidencia = campos.FirstOrDefault(c =>
                c.Equals(candidato, StringComparison.OrdinalIgnoreCase));
            if (coincidencia is not null) return coincidencia;
        }
        return candidatos.FirstOrDefault() ?? "";
    }

    // Igual que ResolverCampo pero devuelve null si ninguno de los candidatos existe.
    // Se usa con tablas que pueden no tener el campo.
    private static string? ResolverCampoOpcional(HashSet<string> campos, params string[] candidatos)
    {
        // Same order as ResolverCampo, but null when nothing matches, so callers can leave the
        // column out.
        foreach (string candidato in candidatos)
        {
            string? coincidencia = campos.FirstOrDefault(c =>
                c.Equals(candidato, StringComparison.OrdinalIgnoreCase));
            if (coincidencia is not null) return coincidencia;
        }
        return null;
    }

    /// <summary>
    /// When the column is missing, the fallback name makes the indexer throw. The catch turns that,
    /// like any read error, into "".
    /// </summary>
    private static string GetString(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try
        {
            object? v = rd[ResolverCampo(campos, nombre)];
            return v is DBNull ? "" : v.ToString()?.Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Convert.ToBoolean accepts bools, numbers (non-zero is true) and the texts "True"/"False".
    /// Text such as "S" throws and reads as false, unlike ConvertirABool.
    /// </summary>
    private static bool GetBool(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try
        {
            object? v = rd[ResolverCampo(campos, nombre)];
            return v is not DBNull && Convert.ToBoolean(v);
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing column, a NULL, or a value that does not convert all read as 0.
    /// </summary>
    private static int GetInt(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try
        {
            object? v = rd[ResolverCampo(campos, nombre)];
            return v is DBNull ? 0 : Convert.ToInt32(v);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Converted with the invariant culture. A missing or invalid value reads as 0.
    /// </summary>
    private static decimal GetDecimal(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try
        {
            object? v = rd[ResolverCampo(campos, nombre)];
            return v is DBNull ? 0M : Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return 0M; }
    }

    /// <summary>
    /// A missing column, a NULL, or a value that does not convert gives null, which callers replace
    /// with their own default date.
    /// </summary>
    private static DateTime? GetDate(IDataRecord rd, HashSet<string> campos, string nombre)
    {
        try
        {
            object? v = rd[ResolverCampo(campos, nombre)];
            return v is DBNull ? null : Convert.ToDateTime(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    // GetDate por índice de columna (para cuando el nombre de la columna no va a ser canónico)
    private static DateTime? GetDate(IDataRecord rd, string indice)
    {
        // The index comes as text and is parsed here: "0" reads column 0. A bad index or value
        // gives null.
        try
        {
            int col = int.Parse(indice);
            object? v = rd[col];
            return v is DBNull ? null : Convert.ToDateTime(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    /// <summary>
    /// Result of a reorder: NumeroHasta equals NumeroDesde plus Cantidad minus 1, so when nothing
    /// is renumbered it ends one below NumeroDesde.
    /// </summary>
    public sealed class ResultadoReordenarAsientos
    {
        public int Cantidad { get; init; }
        public int NumeroDesde { get; init; }
        public int NumeroHasta { get; init; }
    }
}
