/*
 * Handles pricing, VAT, stock and discounts for the line being edited in a document, and works out
 * the document totals. The price dropdown is built from the article's tariff prices. Picking an
 * entry, or entering a price with VAT, writes LineaPrecio and recalculates the line. Stock and
 * line discounts are read directly from the company database by trying lists of candidate table
 * and column names, with the query adapted for PostgreSQL LIMIT when needed. Totals come from the
 * stored header bases for invoices, and from the lines through CalculoTotalesDocumento for other
 * documents; commercial discount and freight VAT lookups are cached by code. Shift-accepting a
 * line also inserts the article's extended description as extra lines beneath it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Npgsql;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Shared.ViewModels;

namespace SolvaDor.Modules.Documentos.ViewModels;

public partial class DocumentoViewModel : RegistroViewModelBase<DocumentoCabecera>
{
	/// <summary>
	/// Inserta bajo la línea activa las líneas con la descripción ampliada del artículo,
	/// una por cada bloque de 60 caracteres del campo DescripAmplia.
	/// </summary>
	private void ProcesarDescripcionAmpliadaAlAceptarLinea(bool shiftPulsado)
	{
		// Logging happens before any guard, so the diagnostic file also records calls that return
		// early.
		EscribirLogDescripcionAmpliada(
			$"Entrada. shiftPulsado={shiftPulsado}, IsEnEdicion={IsEnEdicion}, LineaSeleccionada={(LineaSeleccionada is null ? "<null>" : "OK")}, LineaCodArticulo='{LineaCodArticulo}'.");
		try
		{
			// Nothing is inserted unless Shift was held, the document is in edit mode and a line
			// is selected.
			if (!shiftPulsado || !IsEnEdicion || LineaSeleccionada is null)
				return;
			var codArticulo = LineaCodArticulo?.Trim() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(codArticulo))
				return;

			// The article is resolved with the document's client and tariff type; an unknown
			// article or a blank extended description ends the method without any message.
			var articulo = _repository.ObtenerArticuloParaLinea(codArticulo, CodCliente, TipoTarifa);
			EscribirLogDescripcionAmpliada(
				$"Artículo '{codArticulo}' resuelto={(articulo is null ? "NO" : "SI")}, DescripcionAmpliada={(string.IsNullOrWhiteSpace(articulo?.DescripcionAmpliada) ? "<vacía>" : $"{articulo!.DescripcionAmpliada.Length} caracteres")}.");
			if (articulo is null || string.IsNullOrWhiteSpace(articulo.DescripcionAmpliada))
				return;

				// The text is word-wrapped at 60 characters rather than cut every 60 characters,
				// so a block can be shorter than the limit.
				var bloques = PartirTextoEnLineas(articulo.DescripcionAmpliada, 60);
				if (bloques.Count == 0)
					return;

			// If the selected line is not found in Lineas (IndexOf gives -1), the blocks are
			// appended at the end. Otherwise they start directly below it: a selection at index 2
			// puts the first block at index 3.
			var indice = Lineas.IndexOf(LineaSeleccionada);
			var posicion = indice >= 0 ? indice + 1 : Lineas.Count;

			foreach (var bloque in bloques)
			{
				// The 1-based number passed matches the slot the line is inserted into. The
				// following lines still shift down, which is why RecalcularNumerosLinea runs
				// afterwards.
				var linea = CrearLineaVacia(posicion + 1);
				linea.Descripcion = bloque;
				Lineas.Insert(posicion, linea);
				// Advancing the position after each insert keeps the blocks in their original
				// reading order.
				posicion++;
			}

			RecalcularNumerosLinea();
			// The grid is refreshed after renumbering, and the originally selected line stays
			// selected rather than moving to an inserted one.
			RefrescarLineasGridDespuesDeRenumerar(LineaSeleccionada);
			ArticuloAviso = $"Se han añadido {bloques.Count} línea(s) con la descripción ampliada de '{codArticulo}'.";
			ArticuloAvisoColor = "#008000";
			EscribirLogDescripcionAmpliada($"OK: insertadas {bloques.Count} líneas.");
		}
		catch (Exception ex)
		{
			// Any failure is shown in red and logged with the full exception. Lines inserted
			// before the failure are not removed.
			ArticuloAviso = "Error al insertar la descripción ampliada: " + ex.Message;
			ArticuloAvisoColor = "#C00000";
			EscribirLogDescripcionAmpliada($"EXCEPCIÓN: {ex}");
		}
	}

	private static void EscribirLogDescripcionAmpliada(string texto)
	{
		try
		{
			// Appends a timestamped line to a text file in the application folder. The empty catch
			// means a file error never interrupts the line workflow.
			File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "diagnostico_descripcion_ampliada.txt"),
				$"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [DOCUMENTO VM DESC AMPLIADA] {texto}{Environment.NewLine}");
		}
		catch
		{
		}
	}

	/// <summary>
	/// Parte un texto en líneas de como mucho <paramref name="anchoMaximo"/>
	/// caracteres, intentando no cortar las palabras a la mitad.
	/// </summary>
	private static List<string> PartirTextoEnLineas(string texto, int anchoMaximo)
	{
		var resultado = new List<string>();
		if (string.IsNullOrWhiteSpace(texto))
			return resultado;

		// A width of zero or less falls back to 60, so the wrapping loop always makes progress.
		if (anchoMaximo <= 0)
			anchoMaximo = 60;

		// CRLF and lone CR are first turned into LF, so each paragraph is split exactly once
		// whatever line endings the text uses.
		foreach (var parrafo in texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
		{
			// Blank paragraphs are kept as empty strings, so blank lines in the source text
			// survive as empty document lines.
			if (string.IsNullOrWhiteSpace(parrafo))
			{
				resultado.Add(string.Empty);
				continue;
			}

			// Only spaces separate words; runs of spaces collapse, and tabs stay inside the word.
			var palabras = parrafo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var actual = string.Empty;
			foreach (var palabraOriginal in palabras)
			{
				var palabra = palabraOriginal;
				// Una palabra más larga que el ancho se parte duramente.
				while (palabra.Length > anchoMaximo)
				{
					// The pending text is flushed first, so each hard-cut chunk starts its own
					// line. With width 5, "abcdefgh" gives "abcde", and "fgh" then continues as an
					// ordinary word.
					if (actual.Length > 0)
					{
						resultado.Add(actual);
						actual = string.Empty;
					}
					resultado.Add(palabra.Substring(0, anchoMaximo));
					palabra = palabra.Substring(anchoMaximo);
				}

				var separador = actual.Length == 0 ? 0 : 1;
				// The check counts the joining space. With width 10, "hola que" (8) + 1 + "tal"
				// (3) = 12, so "hola que" is emitted and "tal" starts a new line.
				if (actual.Length + separador + palabra.Length > anchoMaximo && actual.Length > 0)
				{
					resultado.Add(actual);
					actual = string.Empty;
				}

				actual = actual.Length == 0 ? palabra : actual + " " + palabra;
			}

			// Whatever is still pending when a paragraph ends becomes its final line.
			if (actual.Length > 0)
				resultado.Add(actual);
		}

		return resultado;
	}

	private void PrepararPreciosTarifaLinea(DocumentoArticuloLineaInfo articulo)
	{
		// The list is rebuilt on every call. The four tariffs are added in order, skipping blank
		// prices, non-positive prices and prices already present.
		LineaPreciosTarifaDisponibles.Clear();
		AgregarPrecioTarifaDisponible("Tarifa 1", articulo.Pvp1);
		AgregarPrecioTarifaDisponible("Tarifa 2", articulo.Pvp2);
		AgregarPrecioTarifaDisponible("Tarifa 3", articulo.Pvp3);
		AgregarPrecioTarifaDisponible("Tarifa 4", articulo.Pvp4);

		// The VAT-inclusive price is added without the positive or duplicate checks that the
		// tariffs go through.
		if (!string.IsNullOrWhiteSpace(articulo.PrecioConIva))
			LineaPreciosTarifaDisponibles.Add("PVP con IVA - " + NormalizarPrecioVisible(articulo.PrecioConIva));

		// The current line price goes first, labelled "Actual", only if no entry already ends with
		// the same formatted text. A current price of 12,50 next to "Tarifa 2 - 12,50" adds no
		// extra entry.
		var precioActual = NormalizarPrecioVisible(articulo.Precio);
		if (!string.IsNullOrWhiteSpace(precioActual) &&
			!LineaPreciosTarifaDisponibles.Any(p => p.EndsWith(precioActual, StringComparison.OrdinalIgnoreCase)))
		{
			LineaPreciosTarifaDisponibles.Insert(0, "Actual - " + precioActual);
		}
	}

	private void AgregarPrecioTarifaDisponible(string etiqueta, string precio)
	{
		if (string.IsNullOrWhiteSpace(precio))
			return;

		// Una tarifa sin precio (cero o negativo) no se ofrece en el desplegable.
		if (ParseDecimalLinea(precio) <= 0)
			return;

		var precioNormalizado = NormalizarPrecioVisible(precio);
		// Duplicates are detected by the ending of the text, so when two tariffs share a price
		// only the first label is shown.
		if (LineaPreciosTarifaDisponibles.Any(p => p.EndsWith(precioNormalizado, StringComparison.OrdinalIgnoreCase)))
			return;

		LineaPreciosTarifaDisponibles.Add($"{etiqueta} - {precioNormalizado}");
	}

	public void AplicarPrecioDesdeComboTexto(string texto)
	{
		if (!IsEnEdicion || string.IsNullOrWhiteSpace(texto))
			return;

		// Accepts either a dropdown entry of the form "label - price" or a bare typed price.
		var precio = ExtraerPrecioDesdeComboTexto(texto);
		if (string.IsNullOrWhiteSpace(precio))
			return;

		// The price is normalised to the grid format before the line total is recalculated and
		// copied into the selected line.
		LineaPrecio = NormalizarPrecioVisible(precio);
		RecalcularTotalLinea();
		ActualizarLineaSeleccionada();
		ArticuloAviso = "Precio aplicado desde tarifa.";
		ArticuloAvisoColor = "#000000";
	}

	private static string ExtraerPrecioDesdeComboTexto(string texto)
	{
		// The last hyphen splits label from price. "Tarifa 1 - 10,00" yields "10,00". Text with no
		// hyphen, or ending in one, is returned whole and trimmed.
		var separador = texto.LastIndexOf('-');
		if (separador < 0 || separador >= texto.Length - 1)
			return texto.Trim();

		return texto[(separador + 1)..].Trim();
	}

	/// <summary>El precio de la línea en edición con su IVA, formateado: lo que enseña el desglose del precio (F6).</summary>
	public string PvpConIvaFormateado
	{
		get
		{
			// When LineaIva is not positive, LineaCodIva is parsed as a percentage instead. A
			// price of 100 with 21 gives 100 × 1.21 = 121.
			var iva = ParseDecimalLinea(LineaIva);
			if (iva <= 0)
				iva = ParseDecimalLinea(LineaCodIva);
			return FormatearPrecioLinea(ParseDecimalLinea(LineaPrecio) * (1m + iva / 100m));
		}
	}

	public bool AplicarPvpConIva(string pvpConIvaTexto)
	{
		// An unparsable or non-positive amount returns false and leaves the line unchanged.
		var pvpConIva = ParseDecimalLinea(pvpConIvaTexto);
		if (pvpConIva <= 0)
			return false;

		var iva = ParseDecimalLinea(LineaIva);
		if (iva <= 0)
			iva = ParseDecimalLinea(LineaCodIva);

		// This reverses the VAT: 121 / 1.21 = 100 becomes the net price. A divisor at or below
		// zero, which only a rate of −100% or less produces, leaves the amount as entered.
		var divisor = 1m + (iva / 100m);
		var precioSinIva = divisor <= 0 ? pvpConIva : pvpConIva / divisor;
		LineaPrecio = FormatearPrecioLinea(precioSinIva);
		RecalcularTotalLinea();
		ActualizarLineaSeleccionada();
		ArticuloAviso = $"PVP con IVA {pvpConIvaTexto} aplicado. Precio sin IVA: {LineaPrecio}.";
		ArticuloAvisoColor = "#000000";
		return true;
	}

	private void AplicarIvaLinea(string codIva)
	{
		if (!IsEnEdicion || string.IsNullOrWhiteSpace(codIva))
			return;

		var iva = _repository.ObtenerIvaParaLinea(codIva);
		if (iva is null)
			return;

		try
		{
			// The flag stays raised while the VAT fields are set and is cleared in finally, so an
			// exception cannot leave it on.
			_cargandoLinea = true;
			LineaCodIva = iva.CodIva;
			LineaDescripcionIva = iva.Descripcion;
			// A VAT type without a percentage keeps the line's previous LineaIva.
			if (!string.IsNullOrWhiteSpace(iva.Porcentaje))
				LineaIva = iva.Porcentaje;

			// El recargo del tipo de IVA solo aplica si el cliente del documento está
			// sujeto al recargo de equivalencia.
			_lineaRecargoActual = ClienteSujetoRecargoEquivalencia(CodCliente) ? iva.Recargo ?? string.Empty : string.Empty;
		}
		finally
		{
			_cargandoLinea = false;
		}
	}

	private bool ClienteSujetoRecargoEquivalencia(string codCliente)
	{
		if (string.IsNullOrWhiteSpace(codCliente))
			return false;

		try
		{
			// A failed lookup counts as not subject to the equivalence surcharge, so the line gets
			// no surcharge.
			return _repository.ObtenerTerceroDocumento(Config, codCliente.Trim())?.ReEquivalencia == true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	private void CargarDescripcionIvaLinea(string codIva)
	{
		if (string.IsNullOrWhiteSpace(codIva))
		{
			LineaDescripcionIva = string.Empty;
			return;
		}

		// Unlike AplicarIvaLinea, this has no edit-mode check and fills LineaIva only when it is
		// empty, so a percentage already on the line is kept.
		var iva = _repository.ObtenerIvaParaLinea(codIva);
		LineaDescripcionIva = iva?.Descripcion ?? string.Empty;
		if (string.IsNullOrWhiteSpace(LineaIva) && !string.IsNullOrWhiteSpace(iva?.Porcentaje))
			LineaIva = iva.Porcentaje;
	}

	/// <summary>
	/// For PostgreSQL the "SELECT TOP n " prefix is removed and LIMIT n is appended. "SELECT TOP 1
	/// * FROM x WHERE a = ?" becomes "SELECT * FROM x WHERE a = ? LIMIT 1". The SQL must contain
	/// exactly that prefix text.
	/// </summary>
	private static string ConTope(string sqlConTopN, int n) =>
		!DbEngineHelper.EsPostgres ? sqlConTopN : sqlConTopN.Replace($"SELECT TOP {n} ", "SELECT ") + $" LIMIT {n}";

	private static string ObtenerStockArticuloDesdeAccess(string codArticulo, string codAlmacen)
	{
		if (string.IsNullOrWhiteSpace(codArticulo))
			return string.Empty;

		try
		{
			// One connection is shared by all probes, which are tried in order. Null means "try
			// the next table", and the first table that returns a value wins.
			using var connection = AppSession.CrearConexionEmpresa();
			connection.Open();
			return ObtenerStockDesdeTabla(connection, "Stock", codArticulo, codAlmacen)
				?? ObtenerStockDesdeTabla(connection, "Stocks", codArticulo, codAlmacen)
				?? ObtenerStockDesdeTabla(connection, "ArticulosStock", codArticulo, codAlmacen)
				?? ObtenerStockDesdeTabla(connection, "ArticuloStock", codArticulo, codAlmacen)
				?? ObtenerStockDesdeTabla(connection, "Existencias", codArticulo, codAlmacen)
				?? ObtenerStockDesdeTabla(connection, "Articulos", codArticulo, codAlmacen)
				?? string.Empty;
		}
		catch (Exception)
		{
			// Any database error yields an empty string instead of a stock figure.
			return string.Empty;
		}
	}

	private static string? ObtenerStockDesdeTabla(DbConnection connection, string tabla, string codArticulo, string codAlmacen)
	{
		// A table that is missing, lacks an article column or lacks any stock column returns null,
		// which passes the search to the next candidate table.
		if (!ExisteTablaStock(connection, tabla))
			return null;

		// The column-set and alias helpers are shared with the discount lookup; aliases are tried
		// in argument order.
		var campos = ObtenerCamposDescuentoLinea(connection, tabla);
		var campoArticulo = ResolverCampoDescuentoLinea(campos, "CodArticulo", "CodigoArticulo", "Articulo", "Codigo", "CodArt");
		if (campoArticulo is null)
			return null;

		var campoAlmacen = ResolverCampoDescuentoLinea(campos, "CodAlmacen", "Almacen", "CodigoAlmacen", "CodAlm");
		var campoDisponible = ResolverCampoDescuentoLinea(campos, "Disponible", "StockDisponible", "ExistenciaDisponible", "ExistenciasDisponibles");
		// An "available" column is preferred because it is already net. Only without one does the
		// code fall back to a generic stock column.
		var campoStock = campoDisponible ?? ResolverCampoDescuentoLinea(campos, "Stock", "Existencias", "Existencia", "StockActual", "Actual", "Unidades", "Cantidad");

		if (campoStock is null)
			return null;

		var campoReservado = ResolverCampoDescuentoLinea(campos, "Reservado", "Comprometido", "PendienteServir", "Pendiente", "Bloqueado");
		var filtros = new List<string>
		{
			$"{DbEngineHelper.ExpresionTextoTolerante(campoArticulo)} = ?"
		};
		var valores = new List<object?> { codArticulo.Trim() };

		// The warehouse filter is added only when the table has a warehouse column and a code was
		// given. Otherwise the first row for the article is read, whatever its warehouse.
		if (campoAlmacen is not null && !string.IsNullOrWhiteSpace(codAlmacen))
		{
			filtros.Add($"{DbEngineHelper.ExpresionTextoTolerante(campoAlmacen)} = ?");
			valores.Add(codAlmacen.Trim());
		}

		var sql = ConTope($"SELECT TOP 1 * FROM {DbEngineHelper.Comillas(tabla)} WHERE {string.Join(" AND ", filtros)}", 1);

		using var command = connection.CreateCommand();
		// Placeholders are numbered for the engine, and parameters are added with names 1, 2… in
		// the same order as the filters.
		command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
		var i = 1;
		foreach (var valor in valores)
			DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(i++), valor ?? DBNull.Value);

		using var reader = command.ExecuteReader();
		if (reader is null || !reader.Read())
			return null;

		var stock = LeerDecimalStock(reader, campoStock);

		// Reserved units are subtracted only from a generic stock column. Stock 10 with Reservado
		// 3 gives 7.
		if (campoDisponible is null && campoReservado is not null)
			stock -= LeerDecimalStock(reader, campoReservado);

		// "0.##" drops trailing zeros, so 7.50 is shown as 7.5 using the current culture's decimal
		// separator.
		return stock.ToString("0.##", CultureInfo.CurrentCulture);
	}

	private static bool ExisteTablaStock(DbConnection connection, string table)
		=> DbEngineHelper.ObtenerNombresTablas(connection)
			.Any(name => string.Equals(name, table, StringComparison.OrdinalIgnoreCase));

	private static decimal LeerDecimalStock(DbDataReader reader, string field)
	{
		try
		{
			// A missing column, NULL or an unconvertible value all read as 0. Text is parsed with
			// the current culture first, then the invariant culture.
			var ordinal = reader.GetOrdinal(field);
			if (reader.IsDBNull(ordinal))
				return 0m;

			var raw = reader.GetValue(ordinal);
			if (raw is decimal d)
				return d;
			if (decimal.TryParse(raw.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var parsed))
				return parsed;
			if (decimal.TryParse(raw.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
				return parsed;
		}
		catch
		{
		}

		return 0m;
	}

	private void AplicarDescuentoLinea(string codDescuento)
	{
		// The three percentages are cleared first, so an empty or unknown code never leaves the
		// previous discount on the line.
		LineaDescuento1 = string.Empty;
		LineaDescuento2 = string.Empty;
		LineaDescuento3 = string.Empty;

		if (string.IsNullOrWhiteSpace(codDescuento))
		{
			LineaDescripcionDescuento = string.Empty;
			return;
		}

		var descuento = ObtenerDescuentoLineaDesdeAccess(codDescuento);
		if (descuento is null)
		{
			// An unknown code is shown as its own description, with empty percentages.
			LineaDescripcionDescuento = codDescuento;
			return;
		}

		LineaDescripcionDescuento = descuento.Descripcion;
		LineaDescuento1 = descuento.Descuento1;
		LineaDescuento2 = descuento.Descuento2;
		LineaDescuento3 = descuento.Descuento3;
	}

	private static DescuentoLineaInfo? ObtenerDescuentoLineaDesdeAccess(string codDescuento)
	{
		try
		{
			using var connection = AppSession.CrearConexionEmpresa();
			connection.Open();

			// The first existing table in this candidate order is used; none found means no
			// discount.
			var table = ResolverTablaDescuentoLinea(connection, "Descuentos", "TipoDescuento", "TiposDescuento", "DescuentosLineas", "DescuentosLinea");
			if (string.IsNullOrWhiteSpace(table))
				return null;

			var campos = ObtenerCamposDescuentoLinea(connection, table);
			// Only the code column is required. Description and percentage columns may be missing,
			// and then they read as empty text.
			var campoCodigo = ResolverCampoDescuentoLinea(campos, "CodDescuento", "CodigoDescuento", "CodDto", "CodDtoLinea", "Codigo", "CodigoDto", "CodTipo", "TipoDescuento");
			if (campoCodigo is null)
				return null;

			var campoDescripcion = ResolverCampoDescuentoLinea(campos, "Descripcion", "Descripción", "Descripcio", "Descripció", "Nombre", "Texto");
			var campoDescuento1 = ResolverCampoDescuentoLinea(campos, "Dto1", "Dto_1", "Descuento1", "Descuento01", "Descuento", "Dto", "DtoLinea1", "DescuentoLinea1");
			var campoDescuento2 = ResolverCampoDescuentoLinea(campos, "Dto2", "Dto_2", "Descuento2", "Descuento02", "DtoLinea2", "DescuentoLinea2", "DtoComercial", "DescuentoComercial");
			var campoDescuento3 = ResolverCampoDescuentoLinea(campos, "Dto3", "Dto_3", "Descuento3", "Descuento03", "DtoLinea3", "DescuentoLinea3", "DtoPP", "DescuentoPP", "ProntoPago");
			var columnas = "*";

			var sql = ConTope($"SELECT TOP 1 {columnas} FROM {DbEngineHelper.Comillas(table)} WHERE {DbEngineHelper.ExpresionTextoTolerante(campoCodigo)} = ?", 1);

			using var command = connection.CreateCommand();
			command.CommandText = DbEngineHelper.NumerarPlaceholders(sql);
			DbEngineHelper.AgregarParametro(command, DbEngineHelper.NombreParametro(1), codDescuento.Trim());
			using var reader = command.ExecuteReader();
			if (reader is null || !reader.Read())
				return null;

			return new DescuentoLineaInfo(
				LeerCampoDescuentoLinea(reader, campoDescripcion),
				LeerCampoDescuentoLinea(reader, campoDescuento1),
				LeerCampoDescuentoLinea(reader, campoDescuento2),
				LeerCampoDescuentoLinea(reader, campoDescuento3));
		}
		catch (Exception)
		{
			// Any database error returns null, which makes the caller show the raw code.
			return null;
		}
	}

	private static HashSet<string> ObtenerCamposDescuentoLinea(DbConnection connection, string table)
	{
		// The set ignores case, so aliases match column names regardless of capitalisation.
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var columnas = DbEngineHelper.ObtenerColumnasTabla(connection, table);
		foreach (var name in columnas.Keys)
		{
			set.Add(name);
		}

		return set;
	}

	// El valor del campo como texto; un campo que la tabla no tiene, o NULL, da "".
	private static string LeerCampoDescuentoLinea(DbDataReader reader, string? campo)
	{
		if (string.IsNullOrWhiteSpace(campo))
			return string.Empty;
		int ordinal = reader.GetOrdinal(campo);
		return reader.IsDBNull(ordinal)
			? string.Empty
			: Convert.ToString(reader.GetValue(ordinal), CultureInfo.CurrentCulture)?.Trim() ?? string.Empty;
	}

	private static string ResolverTablaDescuentoLinea(DbConnection connection, params string[] candidates)
	{
		// Candidate order decides priority when several tables exist. An empty string signals that
		// none was found.
		var disponibles = new HashSet<string>(DbEngineHelper.ObtenerNombresTablas(connection), StringComparer.OrdinalIgnoreCase);
		return candidates.FirstOrDefault(disponibles.Contains) ?? string.Empty;
	}

	private static string? ResolverCampoDescuentoLinea(HashSet<string> fields, params string[] aliases)
	{
		// The alias is returned in the caller's spelling; case-insensitive SQL identifiers let it
		// still select the real column.
		foreach (var alias in aliases)
		{
			if (fields.Contains(alias))
				return alias;
		}

		return null;
	}

	// Normaliza los textos numéricos al formato del grid; si no se pueden interpretar
	// se devuelven tal cual (o vacíos si solo contienen espacios).
	private string NormalizarCantidadVisible(string? value)
		=> TryParseDecimalVisible(value, out var d) ? _numberFormatService.FormatearCantidad(d) : string.IsNullOrWhiteSpace(value) ? string.Empty : value;

	private string NormalizarPrecioVisible(string? value)
		=> TryParseDecimalVisible(value, out var d) ? _numberFormatService.FormatearPrecio(d) : string.IsNullOrWhiteSpace(value) ? string.Empty : value;

	private string NormalizarTotalVisible(string? value)
		=> TryParseDecimalVisible(value, out var d) ? _numberFormatService.FormatearTotal(d) : string.IsNullOrWhiteSpace(value) ? string.Empty : value;

	// Acepta tanto la coma como el punto como separador decimal (1250.50 / 1,25).
	private static bool TryParseDecimalVisible(string? value, out decimal result)
	{
		result = 0m;
		if (string.IsNullOrWhiteSpace(value))
			return false;

		// A leading separator gets a zero in front, so ",5" is parsed as "0,5".
		var texto = value.Trim();
		if (texto.StartsWith(",", StringComparison.Ordinal))
			texto = "0" + texto;
		if (texto.StartsWith(".", StringComparison.Ordinal))
			texto = "0" + texto;

		// Dots are first turned into commas and parsed as Spanish, so "1250.50" reads as 1250.50.
		// If that fails, commas are turned into dots and parsed with the invariant culture.
		return decimal.TryParse(texto.Replace(".", ","), NumberStyles.Number, new CultureInfo("es-ES"), out result)
			|| decimal.TryParse(texto.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
	}

	/// <summary>
	/// Importe bruto de las líneas: Σ(cantidad × precio), sin descuentos ni impuestos.
	/// </summary>
	private decimal CalcularTotalBrutoLineas()
	{
		var total = 0m;
		foreach (var linea in Lineas)
		{
			// Every line counts, including description-only lines with no quantity or price. For
			// example, 2 × 10 + 1 × 5 = 25.
			var cantidad = ParseDecimalLinea(linea.Cantidad);
			var precio = ParseDecimalLinea(linea.Precio);
			total += cantidad * precio;
		}

		return total;
	}

	/// <summary>
	/// Calcula el total del documento: en facturas, la suma de las bases imponibles de la
	/// cabecera; en el resto, Σ cantidad × precio de las líneas, que se vuelca también en la
	/// cabecera. Después recalcula los totales con IVA.
	/// </summary>
	private void RecalcularTotalDocumentoBruto()
	{
		// An invoice with a loaded header takes its total from the stored taxable bases and does
		// not overwrite the header's Total.
		if (EsFacturaDeCualquierTipo && _cabeceraActual is not null)
		{
			var totalFactura = _cabeceraActual.BaseImponible1 + _cabeceraActual.BaseImponible2 + _cabeceraActual.BaseImponible3;
			TotalDocumento = FormatearTotalDocumento(totalFactura);
			RecalcularTotalesConIvaDocumento();
			return;
		}

		var totalBruto = CalcularTotalBrutoLineas();
		TotalDocumento = FormatearTotalDocumento(totalBruto);
		// Other documents write the recalculated total back into the header.
		if (_cabeceraActual is not null)
			_cabeceraActual.Total = TotalDocumento;

		RecalcularTotalesConIvaDocumento();
	}

	/// <summary>
	/// Calcula los totales fiscales del documento (base imponible, cuota de IVA, IRPF y total)
	/// a partir de las líneas, los descuentos del documento y los portes.
	/// </summary>
	private TotalesDocumento CalcularTotalesConIvaLineas(decimal porcentajeIrpf)
	{
		var lineas = new List<LineaImporteDocumento>();
		foreach (var linea in Lineas)
		{
			// Each line is copied as parsed decimals, so the calculation never works on the grid's
			// text values.
			lineas.Add(new LineaImporteDocumento
			{
				Cantidad = ParseDecimalLinea(linea.Cantidad),
				Precio = ParseDecimalLinea(linea.Precio),
				Descuento1 = ParseDecimalLinea(linea.Descuento1),
				Descuento2 = ParseDecimalLinea(linea.Descuento2),
				Descuento3 = ParseDecimalLinea(linea.Descuento3),
				Iva = ParseDecimalLinea(linea.Iva),
				Recargo = ParseDecimalLinea(linea.Recargo),
				LineaNeta = linea.LineaNeta
			});
		}

		var (dtoPorcentaje1, dtoPorcentaje2, dtoPorcentaje3) = DescuentosComercialesDelDocumento();
		var dtoPP = ParseDecimalLinea(DescuentoPP);
		var importePorte = ParseDecimalLinea(ImportePorte);
		// Freight VAT is added only when there is a freight amount and PortesSinIvaDelTercero is
		// false; otherwise it is zero.
		var ivaPortes = importePorte != 0 && !PortesSinIvaDelTercero() ? IvaDeLosPortes() : 0m;
		return CalculoTotalesDocumento.Calcular(lineas, porcentajeIrpf, dtoPorcentaje1, dtoPorcentaje2, dtoPorcentaje3, dtoPP, importePorte, ivaPortes, OperacionSinIvaDelTercero());
	}

	/// <summary>Porcentajes de descuento comercial del documento, recordados por código.</summary>
	private (decimal, decimal, decimal) DescuentosComercialesDelDocumento()
	{
		var codigo = (DescuentoComercial ?? string.Empty).Trim();
		if (codigo.Length == 0)
			return (0m, 0m, 0m);

		// A single entry is cached, keyed case-insensitively by code. A different code triggers a
		// repository read and replaces the cached entry; a blank code returns zeros without
		// touching the cache.
		if (_descuentoComercialRecordado is { } previo && string.Equals(previo.Codigo, codigo, StringComparison.OrdinalIgnoreCase))
			return previo.Porcentajes;

		var porcentajes = _repository.ObtenerDescuentosComerciales(codigo);
		_descuentoComercialRecordado = (codigo, porcentajes);
		return porcentajes;
	}

	/// <summary>Porcentaje de IVA de la forma de portes del documento, recordado por código.</summary>
	private decimal IvaDeLosPortes()
	{
		// Nunca se asume un IVA: forma de portes vacía → sin IVA.
		var codigo = (CodIva ?? string.Empty).Trim();
		if (codigo.Length == 0)
			return 0m;

		// The freight VAT percentage is looked up by the document's CodIva and cached as one entry
		// in the same way as the commercial discount.
		if (_ivaPortesRecordado is { } previo && string.Equals(previo.Codigo, codigo, StringComparison.OrdinalIgnoreCase))
			return previo.Porcentaje;

		var porcentaje = _repository.ObtenerIvaPortes(codigo);
		_ivaPortesRecordado = (codigo, porcentaje);
		return porcentaje;
	}

	private void RecalcularTotalesConIvaDocumento()
	{
		// An invoice shows its stored header figures. Total = base + VAT + surcharge − IRPF, so
		// 100 + 21 + 5.2 − 15 = 111.2.
		if (EsFacturaDeCualquierTipo && _cabeceraActual is not null)
		{
			var baseFactura = _cabeceraActual.BaseImponible1 + _cabeceraActual.BaseImponible2 + _cabeceraActual.BaseImponible3;
			var cuotaFactura = _cabeceraActual.TIva1 + _cabeceraActual.TIva2 + _cabeceraActual.TIva3;
			var irpfFactura = _cabeceraActual.TotalIrpf;
			var recargoFactura = _cabeceraActual.TotalRecargo;
			MostrarIrpfDocumento(irpfFactura, _cabeceraActual.PorcentajeIrpf);
			MostrarRecargoDocumento(recargoFactura, PorcentajeRecargoDeLaFactura());
			TotalBaseImponibleDocumento = FormatearTotalDocumento(baseFactura);
			TotalCuotaIvaDocumento = FormatearTotalDocumento(cuotaFactura);
			TotalConIvaDocumento = FormatearTotalDocumento(baseFactura + cuotaFactura + recargoFactura - irpfFactura);
			return;
		}

		// Other documents compute the figures from the lines using the third party's IRPF
		// percentage.
		var porcentajeIrpf = PorcentajeIrpfDelTercero();
		var totales = CalcularTotalesConIvaLineas(porcentajeIrpf);
		MostrarIrpfDocumento(totales.Irpf, porcentajeIrpf);
		MostrarRecargoDocumento(totales.CuotaRecargo, PorcentajeRecargoDeLasLineas());
		TotalBaseImponibleDocumento = FormatearTotalDocumento(totales.BaseImponible);
		TotalCuotaIvaDocumento = FormatearTotalDocumento(totales.CuotaIva);
		TotalConIvaDocumento = FormatearTotalDocumento(totales.Total);
	}

	private void MostrarIrpfDocumento(decimal importe, decimal porcentaje)
	{
		// Se muestra restada, precedida de signo negativo.
		HayIrpfDocumento = importe != 0 || porcentaje != 0;
		TotalIrpfDocumento = FormatearTotalDocumento(importe == 0 ? 0 : -importe);
		var etiqueta = SolvaDor.Shared.I18n.LanguageService.T("Docs.Label.Irpf", "IRPF");
		// The label gets the rate appended, e.g. "IRPF 15%". Without a rate it is the bare
		// translated label.
		EtiquetaIrpfDocumento = porcentaje != 0 ? string.Format(CultureInfo.CurrentCulture, "{0} {1:0.##}%", etiqueta, porcentaje) : etiqueta;
	}

	private void MostrarRecargoDocumento(decimal importe, decimal porcentaje)
	{
		// Unlike IRPF, the surcharge row shows only when the amount itself is non-zero.
		HayRecargoDocumento = importe != 0;
		TotalRecargoDocumento = FormatearTotalDocumento(importe);
		var etiqueta = SolvaDor.Shared.I18n.LanguageService.T("Docs.Label.Recargo", "R.E.");
		EtiquetaRecargoDocumento = porcentaje != 0 ? string.Format(CultureInfo.CurrentCulture, "{0} {1:0.##}%", etiqueta, porcentaje) : etiqueta;
	}

	private decimal PorcentajeRecargoDeLasLineas()
	{
		// El porcentaje es el del recargo de las líneas. Si no es único, cero.
		var porcentaje = 0m;
		// Zero rates are ignored. Lines with 5.2, 0 and 5.2 give 5.2, while 5.2 and 1.4 give 0
		// because no single rate applies.
		foreach (var linea in Lineas)
		{
			var valor = ParseDecimalLinea(linea.Recargo);
			if (valor == 0)
				continue;
			if (porcentaje == 0)
				porcentaje = valor;
			else if (porcentaje != valor)
				return 0m;
		}

		return porcentaje;
	}

	private decimal PorcentajeRecargoDeLaFactura()
	{
		if (_cabeceraActual is null)
			return 0m;

		var porcentaje = 0m;
		foreach (var (recargo, totalRecargo) in new[] { (_cabeceraActual.RE1, _cabeceraActual.TRE1), (_cabeceraActual.RE2, _cabeceraActual.TRE2), (_cabeceraActual.RE3, _cabeceraActual.TRE3) })
		{
			// A rate is skipped when either it or its amount is zero; differing rates among the
			// three pairs give 0.
			if (totalRecargo == 0 || recargo == 0)
				continue;
			if (porcentaje == 0)
				porcentaje = recargo;
			else if (porcentaje != recargo)
				return 0m;
		}

		return porcentaje;
	}

	// IRPF y situación fiscal del IVA del tercero del documento.
	private decimal PorcentajeIrpfDelTercero() => CondicionesFiscalesDelTercero().Porcentaje;

	/// <summary>
	/// Each of these members reads one field of the result of CondicionesFiscalesDelTercero().
	/// </summary>
	private bool OperacionSinIvaDelTercero() => CondicionesFiscalesDelTercero().Exento;

	private bool PortesSinIvaDelTercero() => CondicionesFiscalesDelTercero().ObligatorioRepercutir;
}
