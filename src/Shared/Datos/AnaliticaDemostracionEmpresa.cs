using SolvaDor.Shared.Contabilidad;

namespace SolvaDor.Shared.Datos;

/// <summary>
/// Los datos de demostración de la analítica: centros, plantilla de reparto, regla,
/// reparto, presupuestos y unidades.
/// </summary>
/// <remarks>
/// LO QUE CONTIENE
/// 1. Los centros: seis delegaciones, una cerrada a final del año pasado y otra abierta
///    el 1 de enero de este, Venta directa y el almacén.
/// 2. La plantilla, con dos versiones: las dos mandan a Bilbao y a Venta directa, pero la
///    de este año sale con Zaragoza a 130 y Sevilla a 90, y entra Málaga en lugar de Logroño.
/// 3. La regla y el reparto.
/// 4. Los presupuestos y las unidades de los dos años.
/// </remarks>
public static class AnaliticaDemostracionEmpresa
{
	public const string Eje = "1";

	// Los grupos: la red comercial, con las delegaciones repartidas entre Norte y
	// Levante-Sur, Venta directa y Estructura.
	public const string GrupoRed = "RED";
	public const string GrupoNorte = "NORTE";
	public const string GrupoLevanteSur = "LEVSUR";
	public const string GrupoEstructura = "ESTRUC";

	// Los centros: seis delegaciones, Venta directa y el almacén. "Logroño" se cerró a
	// 31 de diciembre del año anterior y "Málaga" se abrió el 1 de enero de este.
	public const string Bilbao = "DEL01";
	public const string Zaragoza = "DEL02";
	public const string Valencia = "DEL03";
	public const string Sevilla = "DEL04";
	public const string Malaga = "DEL05";
	public const string Logrono = "DEL06";
	public const string VentaDirecta = "DIRECTA";
	public const string Almacen = "ALMACEN";

	// La cuenta de la regla: las compras.
	public const string CuentaDeLaRegla = "600";

	public const string CodigoDeLaPlantilla = "METROS";

	/// <summary>El presupuesto del año pasado, en por ciento.</summary>
	public const decimal PorCientoDelAnoPasado = 5;

	/// <summary>El de este año.</summary>
	public const decimal PorCientoDeEsteAno = 8;

	/// <summary>El presupuesto de Málaga.</summary>
	public const decimal PresupuestoDeMalaga = 42000;

	/// <summary>
	/// Las posiciones de cliente cuyas ventas se quedan sin centro.
	/// </summary>
	public static readonly int[] ClientesSinCentro = [41, 47];

	public static IReadOnlyList<GrupoDeCentros> Grupos { get; } =
	[
		new GrupoDeCentros
		{
			CodEje = Eje,
			CodGrupo = GrupoRed,
			Nombre = "Red comercial",
			Orden = 1,
		},
		new GrupoDeCentros
		{
			CodEje = Eje,
			CodGrupo = GrupoNorte,
			Nombre = "Zona Norte",
			GrupoPadre = GrupoRed,
			Orden = 1,
		},
		new GrupoDeCentros
		{
			CodEje = Eje,
			CodGrupo = GrupoLevanteSur,
			Nombre = "Levante y Sur",
			GrupoPadre = GrupoRed,
			Orden = 2,
		},
		new GrupoDeCentros
		{
			CodEje = Eje,
			CodGrupo = GrupoEstructura,
			Nombre = "Estructura",
			Orden = 2,
		},
	];

	/// <summary>
	/// Las personas de cada delegación, que mandan las unidades.
	/// </summary>
	public static IReadOnlyDictionary<string, decimal> PersonasPorCentro { get; } =
		new Dictionary<string, decimal>
		{
			[Bilbao] = 3,
			[Zaragoza] = 2,
			[Logrono] = 2,
			[Valencia] = 4,
			[Sevilla] = 3,
			[Malaga] = 2,
			[VentaDirecta] = 2,
		};

	/// <summary>
	/// Los centros, como estaban entonces. <paramref name="hoy"/> marca "hoy": de él
	/// dependen el cierre de Logroño y la apertura de Málaga.
	/// </summary>
	public static List<CentroDeCoste> Centros(DateTime hoy, bool conLaBaja = true)
	{
		// With conLaBaja false, Logroño comes out active with no closing date. That form is used
		// only to validate the templates.
		var centros = new List<CentroDeCoste>
		{
			Centro(Bilbao, "Delegación Bilbao", GrupoNorte),
			Centro(Zaragoza, "Delegación Zaragoza", GrupoNorte),
			new()
			{
				CodCentro = Logrono,
				Nombre = "Delegación Logroño (cerrada)",
				CodEje = Eje,
				CodGrupo = GrupoNorte,
				Tipo = TipoDeCentro.Principal,
				Activo = !conLaBaja,
				FechaBaja = conLaBaja ? FinDelAnoPasado(hoy) : null,
			},
			Centro(Valencia, "Delegación Valencia", GrupoLevanteSur),
			Centro(Sevilla, "Delegación Sevilla", GrupoLevanteSur),
			new()
			{
				CodCentro = Malaga,
				Nombre = "Delegación Málaga",
				CodEje = Eje,
				CodGrupo = GrupoLevanteSur,
				Tipo = TipoDeCentro.Principal,
				Activo = true,
				FechaAlta = AperturaDeMalaga(hoy),
			},
			Centro(VentaDirecta, "Venta directa", GrupoRed),
			new()
			{
				CodCentro = Almacen,
				Nombre = "Almacén y logística",
				CodEje = Eje,
				CodGrupo = GrupoEstructura,
				Tipo = TipoDeCentro.Comun,
				Activo = true,
			},
		};
		return centros;
	}

	/// <summary>El 1 de enero de este año: abrió Málaga, y Logroño ya llevaba cerrada uno.</summary>
	public static DateTime AperturaDeMalaga(DateTime hoy) => new DateTime(hoy.Year, 1, 1);

	/// <summary>31 de diciembre del año pasado: el cierre de Logroño.</summary>
	public static DateTime FinDelAnoPasado(DateTime hoy) => new DateTime(hoy.Year - 1, 12, 31);

	/// <summary>
	/// La delegación que atendía una posición en una fecha. "" es una venta sin centro:
	/// es <b>a propósito</b>, y está en dos clientes.
	///
	/// Desde la apertura de Málaga, Málaga se lleva la mitad de las posiciones de Sevilla
	/// y las de Logroño pasan a Zaragoza: el total no se mueve y el reparto, sí.
	/// </summary>
	public static string ElCentroDeLaVenta(int posicionDelCliente, DateTime fecha, DateTime hoy)
	{
		// Negative positions and those listed in ClientesSinCentro get "", which means a sale with
		// no centre. This check runs before the bucketing, so 41 and 47 never reach Venta directa.
		if (posicionDelCliente < 0 || Array.IndexOf(ClientesSinCentro, posicionDelCliente) >= 0)
			return "";

		// Only the date part is compared. Any time on 1 January already counts as Málaga being
		// open.
		bool antesDeMalaga = fecha.Date < AperturaDeMalaga(hoy);

		// Positions are bucketed by tens. 0–9 go to Bilbao, 10–19 to Zaragoza, 20–29 to Valencia
		// and 30–39 to Sevilla; 40 and above go to Venta directa. Before Málaga opens, positions
		// 10–14 go to Logroño, so 12 goes to Logroño and 15 to Zaragoza. From the opening,
		// positions 35–39 go to Málaga, so 35 goes to Málaga and 34 stays with Sevilla.
		return (posicionDelCliente / 10) switch
		{
			0 => Bilbao,
			1 => antesDeMalaga && posicionDelCliente % 10 < 5 ? Logrono : Zaragoza,
			2 => Valencia,
			3 => !antesDeMalaga && posicionDelCliente % 10 >= 5 ? Malaga : Sevilla,
			_ => VentaDirecta,
		};
	}

	/// <summary>
	/// La misma rueda, para saber a qué delegación corresponde cada cliente.
	/// </summary>
	public static string ElCentroDelCliente(int posicionDelCliente, DateTime hoy) =>
		ElCentroDeLaVenta(posicionDelCliente, hoy, hoy);

	/// <summary>La plantilla, en su primera forma.</summary>
	public static PlantillaDeReparto LaPlantilla() =>
		new()
		{
			CodPlantilla = CodigoDeLaPlantilla,
			Nombre = "Almacén: por metros de cada delegación",
			CodEje = Eje,
			Como = ComoSeReparte.PorUnidades,
			Activo = true,
		};

	/// <summary>
	/// La plantilla de siempre: Bilbao, 120; Zaragoza, 100; Logroño, 40; Valencia, 90;
	/// Sevilla, 110; Venta directa, 30 — 490 metros, Logroño con los suyos.
	/// </summary>
	public static List<LineaDePlantilla> LineasDeSiempre() =>
		Lineas((Bilbao, 120), (Zaragoza, 100), (Logrono, 40), (Valencia, 90), (Sevilla, 110),
			(VentaDirecta, 30));

	/// <summary>
	/// La de este año: Zaragoza pasó de 100 a 130, Sevilla de 110 a 90, Logroño sale y
	/// entra Málaga con 60 — 520 metros. En Bilbao, en Valencia y en Venta directa no pasa nada.
	/// </summary>
	public static List<LineaDePlantilla> LineasDeEsteAno() =>
		Lineas((Bilbao, 120), (Zaragoza, 130), (Valencia, 90), (Sevilla, 90), (Malaga, 60),
			(VentaDirecta, 30));

	/// <summary>
	/// La versión de este año, que manda desde la apertura de Málaga.
	/// </summary>
	public static VersionDePlantilla LaVersionDeEsteAno(int idPlantilla, DateTime hoy) =>
		new()
		{
			IdPlantilla = idPlantilla,
			Desde = AperturaDeMalaga(hoy),
			Hasta = null,
			Nombre = "Desde la apertura de Málaga",
		};

	/// <summary>
	/// La regla: «las compras, todo el dinero de la cuenta 600, va al almacén».
	/// </summary>
	public static ReglaDeImputacion LaRegla() =>
		new()
		{
			CodEje = Eje,
			Orden = 1,
			Nombre = "Las compras, al almacén",
			Que = QueMiraLaRegla.Cuenta,
			Valor = CuentaDeLaRegla,
			CodCentro = Almacen,
			Activo = true,
		};

	/// <summary>
	/// El reparto: del almacén a las delegaciones, con la plantilla.
	/// </summary>
	public static RepartoPeriodico ElReparto(int idPlantilla) =>
		new()
		{
			CodEje = Eje,
			Nombre = "Almacén a las delegaciones",
			CodCentroOrigen = Almacen,
			Orden = 1,
			Como = ComoRepartePeriodico.ConUnaPlantilla,
			IdPlantilla = idPlantilla,
			Activo = true,
		};

	/// <summary>
	/// Los meses que se reparten: desde el del primer dato hasta el anterior al mes en
	/// curso o al de las últimas compras, el que llegue antes, y como mucho 240.
	/// </summary>
	public static List<(DateTime Desde, DateTime Hasta)> LosMesesQueSeReparten(
		DateTime primero, DateTime hoy, DateTime ultimasCompras)
	{
		var lista = new List<(DateTime, DateTime)>();
		var desde = new DateTime(primero.Year, primero.Month, 1);
		// The limit is the earlier of the first day of the current month and the first day of the
		// month of the last purchases. It is exclusive. For example, with first data on 15 March,
		// today 10 June and last purchases on 20 May, the limit is 1 May and only March and April
		// are returned.
		var tope = new DateTime(hoy.Year, hoy.Month, 1) < new DateTime(ultimasCompras.Year, ultimasCompras.Month, 1)
			? new DateTime(hoy.Year, hoy.Month, 1)
			: new DateTime(ultimasCompras.Year, ultimasCompras.Month, 1);
		// The 240 cap bounds the list when the first date is far in the past. If the first date is
		// not before the limit, the list is empty.
		for (var d = desde; d < tope && lista.Count < 240; d = d.AddMonths(1))
			lista.Add((d, d.AddMonths(1).AddDays(-1)));
		return lista;
	}

	/// <summary>
	/// Los presupuestos: el año pasado, el 5 por ciento, y este, el 8.
	/// </summary>
	public static List<(int Ano, decimal PorCiento)> LosPresupuestos(DateTime hoy) =>
		new()
		{
			(hoy.Year - 1, PorCientoDelAnoPasado),
			(hoy.Year, PorCientoDeEsteAno),
		};

	/// <summary>
	/// Las unidades de los dos años. "personas" son las de cada delegación de
	/// <see cref="PersonasPorCentro"/> cada uno de los meses en que ya ha abierto —
	/// Logroño, del año pasado entero, y Málaga, los que van del año en curso — y
	/// "pedidos" son las del almacén, de 150 a 180 según el mes.
	/// </summary>
	public static List<(int Ano, string Centro, string Unidad, decimal?[] Unidades)> LasUnidades(DateTime hoy)
	{
		var lista = new List<(int, string, string, decimal?[])>();
		foreach (var ano in new[] { hoy.Year - 1, hoy.Year })
		{
			// The past year is filled for all twelve months. The current year is filled up to and
			// including the current month, and the remaining months stay null.
			var meses = ano < hoy.Year ? 12 : hoy.Month;
			foreach (var (centro, personas) in PersonasPorCentro)
			{
				// Logroño has no row this year, since it is closed for the whole year.
				if (centro == Logrono && ano == hoy.Year) continue;
				// Málaga has no row last year, since it had not opened yet.
				if (centro == Malaga && ano < hoy.Year) continue;
				var fila = new decimal?[12];
				for (var m = 1; m <= meses; m++) fila[m - 1] = personas;
				// Zaragoza, sin dato el mes anterior al actual: hueco en vez de un cero.
				if (centro == Zaragoza && ano == hoy.Year && hoy.Month >= 2) fila[hoy.Month - 2] = null;
				lista.Add((ano, centro, "personas", fila));
			}
			var pedidos = new decimal?[12];
			// m % 4 runs from 0 to 3, giving 150 to 180. January gives 160, April 150 and July
			// 180.
			for (var m = 1; m <= meses; m++) pedidos[m - 1] = 150 + 10 * (m % 4);
			lista.Add((ano, Almacen, "pedidos", pedidos));
		}
		return lista;
	}

	/// <summary>
	/// La lista vacía si todo se puede guardar y recalcular, o una línea por cada cosa
	/// que no. Si falla algo antes de mirar la cobertura de las delegaciones, se devuelven
	/// como mucho veinte líneas distintas.
	/// </summary>
	public static IReadOnlyList<string> Comprobar(DateTime hoy)
	{
		var porQue = new List<string>();
		var centros = Centros(hoy);
		var porCodigo = new HashSet<string>(centros.Select(c => c.CodCentro), StringComparer.OrdinalIgnoreCase);
		var grupos = new HashSet<string>(Grupos.Select(g => g.CodGrupo), StringComparer.OrdinalIgnoreCase);

		// The set ignores case, so two codes that differ only in case count as duplicates.
		if (porCodigo.Count != centros.Count) porQue.Add("hay dos centros con el mismo código");
		foreach (var c in centros)
		{
			// Every centre is checked with the closure applied, including Logroño.
			var no = ReglasMaestroDeCentros.SePuedeGuardar(c, null, true);
			if (!no.SePuede) porQue.Add($"el centro {c.CodCentro} no se puede guardar: {no.Motivo}");
			if (!grupos.Contains(c.CodGrupo))
				porQue.Add($"el centro {c.CodCentro} cuelga de un grupo que no existe");
			if (c.CodCentro.Length > 20)
				porQue.Add($"el código {c.CodCentro} no cabe en 20");
		}
		foreach (var g in Grupos.Where(g => g.GrupoPadre.Length > 0))
			if (!grupos.Contains(g.GrupoPadre))
				porQue.Add($"el grupo {g.CodGrupo} cuelga de uno que no existe");

		foreach (var (quien, lineas) in new[] { ("de siempre", LineasDeSiempre()), ("de este año", LineasDeEsteAno()) })
		{
			// The templates are validated against the centres without the closure, so Logroño is
			// active here. This lets the old template keep its Logroño line and still save.
			var no = ReglasPlantillasDeReparto.PorQueNoSePuedeGuardar(LaPlantilla(), lineas, Centros(hoy, conLaBaja: false));
			if (no.Length > 0) porQue.Add($"la plantilla {quien} no se puede guardar: {no}");
			foreach (var l in lineas)
				if (!porCodigo.Contains(l.CodCentro))
					porQue.Add($"la plantilla {quien} manda a {l.CodCentro}, que no existe");
			// If a line pointed to the warehouse, the distribution would send it part of its own
			// cost.
			if (lineas.Any(l => l.CodCentro == Almacen))
				porQue.Add($"la plantilla {quien} se repartiría a sí misma");
		}
		if (!LineasDeSiempre().Any(l => l.CodCentro == Logrono) ||
			LineasDeSiempre().Any(l => l.CodCentro == Malaga))
			porQue.Add("la plantilla de siempre tiene que llevar Logroño y no Málaga");
		if (LineasDeEsteAno().Any(l => l.CodCentro == Logrono) ||
			!LineasDeEsteAno().Any(l => l.CodCentro == Malaga))
			porQue.Add("la de este año tiene que llevar Málaga y no Logroño");

		// This assumes the codes are unique. ToDictionary throws on a duplicate, even though the
		// check above only adds a message.
		var porCentro = centros.ToDictionary(c => c.CodCentro, StringComparer.OrdinalIgnoreCase);
		foreach (var (ano, centro, unidad, porMes) in LasUnidades(hoy))
		{
			var no = ReglasCosteUnitario.PorQueNoSePuedeGuardar(centro, unidad, ano, porMes, centros);
			if (no.Length > 0) porQue.Add($"las {unidad} de {centro} de {ano} no se pueden guardar: {no}");
			// Unidades en un mes en que el centro estaba cerrado.
			if (porCentro.TryGetValue(centro, out var c))
				for (var mes = 1; mes <= 12; mes++)
				{
					if (porMes[mes - 1] is not { } q) continue;
					var ini = new DateTime(ano, mes, 1);
					// A month with units is rejected if it starts after the closing date or ends
					// before the opening date. A partial month at either end is accepted.
					if (c.FechaBaja is { } baja && ini > baja ||
						c.FechaAlta is { } alta && ini.AddMonths(1).AddDays(-1) < alta)
						porQue.Add($"{unidad} de {centro} en {mes}/{ano}, con el centro cerrado");
				}
		}

		// Cada semana de los cuatro últimos años, cada cliente: su venta tiene que ir a
		// una delegación que exista y que estuviera abierta.
		for (var dias = -1464; dias <= 0; dias += 7)
		{
			var cuando = hoy.Date.AddDays(dias);
			for (var i = 0; i < 50; i++)
			{
				var centro = ElCentroDeLaVenta(i, cuando, hoy);
				if (centro.Length == 0) continue; // venta sin centro
				if (!porCentro.TryGetValue(centro, out var c))
				{
					porQue.Add($"venta a {centro}, que no existe");
					continue;
				}
				// Sales must land on main centres. A common centre such as the warehouse should
				// only receive costs through the rule.
				if (c.Tipo != TipoDeCentro.Principal) porQue.Add($"una venta va al común {centro}");
				if (c.FechaAlta is { } alta && cuando < alta)
					porQue.Add($"venta del {cuando:d} a {centro}, que abrió el {alta:d}");
				if (c.FechaBaja is { } baja && cuando > baja)
					porQue.Add($"venta del {cuando:d} a {centro}, que cerró el {baja:d}");
			}
		}

		// If anything fails, the coverage and open/close checks below are skipped. The reasons are
		// de-duplicated and cut to 20, because the weekly sales loop can repeat the same message
		// many times.
		if (porQue.Count > 0)
			return porQue.Distinct().Take(20).ToList();

		// Y que cada delegación tenga clientes en al menos cinco de los seis restos módulo 6.
		foreach (var c in centros.Where(x => x.Tipo == TipoDeCentro.Principal).Select(x => x.CodCentro))
		{
			// Logroño is measured on its last open day, because after that no position maps to it
			// and the count would be zero.
			var cuando = c == Logrono ? FinDelAnoPasado(hoy) : hoy;
			// Only positions 0–49 are scanned, the same range as the weekly check. Bilbao holds
			// 0–9, which cover all six remainders. Málaga holds 35–39, whose remainders are 5, 0,
			// 1, 2 and 3, which is exactly five.
			var cubiertos = Enumerable.Range(0, 50)
				.Where(p => ElCentroDeLaVenta(p, cuando, hoy) == c)
				.Select(p => p % 6).Distinct().Count();
			if (cubiertos < 5)
				porQue.Add($"la delegación {c} solo tiene clientes de {cubiertos} restos módulo 6: habrá años sin ventas");
		}

		// El cierre y la apertura.
		if (!ReglasMaestroDeCentros.SePuedeGuardar(
			centros.First(c => c.CodCentro == Logrono), null, true).SePuede)
			porQue.Add("Logroño con su baja no se puede guardar");
		var malaga = centros.First(c => c.CodCentro == Malaga);
		// Both dates come from the same helpers as Centros, so these checks only fail if Centros
		// stops using them.
		if (malaga.FechaAlta != AperturaDeMalaga(hoy))
			porQue.Add("Málaga tiene que darse de alta el 1 de enero de este año");
		var logrono = centros.First(c => c.CodCentro == Logrono);
		if (logrono.FechaBaja != FinDelAnoPasado(hoy) || logrono.Activo)
			porQue.Add("Logroño tiene que estar de baja desde el 31 de diciembre del año pasado");
		return porQue;
	}

	private static CentroDeCoste Centro(string cod, string nombre, string grupo) =>
		new()
		{
			CodCentro = cod,
			Nombre = nombre,
			CodEje = Eje,
			CodGrupo = grupo,
			Tipo = TipoDeCentro.Principal,
			Activo = true,
		};

	/// <summary>
	/// Order is 1-based and follows the order of the arguments.
	/// </summary>
	private static List<LineaDePlantilla> Lineas(params (string Centro, decimal Unidades)[] lineas) =>
		lineas.Select((l, i) => new LineaDePlantilla
		{
			Orden = i + 1,
			CodCentro = l.Centro,
			Unidades = l.Unidades,
		}).ToList();

	/// <summary>
	/// El importe con dos decimales, en la cultura actual, seguido del símbolo del euro.
	/// </summary>
	public static string Dinero(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " €";
}
