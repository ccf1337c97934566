using System.Collections.ObjectModel;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolvaDor.Modules.Documentos.ViewModels;

/// <summary>
/// Aceptar pedido de cliente: recibe las líneas del pedido y el
/// usuario marca cuánto se sirve (da igual si es más o menos, el
/// saldo se queda pendiente).
/// Admite múltiples pedidos: se juntan y se aceptan en conjunto
/// como si todo fuera uno.
/// </summary>
public sealed class AceptarPedidoViewModel : ObservableObject
{
    private Dictionary<string, decimal>? _stock;

    /// <summary>True si vienen dos o más pedidos juntos.</summary>
    public bool EsMultiplesPedidos { get; }

    public ObservableCollection<AceptarPedidoLineaViewModel> Lineas { get; }
        = new();

    /// <summary>
    /// Article codes are compared ignoring case.
    /// </summary>
    private ISet<string> _sinStock = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mira el stock de cada línea del pedido y colorea lo que se
    /// pueda servir: verde si hay, rojo si no. El color es solo
    /// una referencia visual, el usuario decide igual qué sirve.
    /// La regla está en SolvaDor.Shared.Documentos.ReglasStockAlServir.
    /// </summary>
    public void MirarElStock()
    {
        try
        {
            using var cn = AppSession.CrearConexionEmpresa();
            cn.Open();
            _stock = SolvaDor.Modules.Articulos.Repositories.AccessStockRepository.StockDe(cn,
                Lineas.Select(l => l.CodArticulo));
            _sinStock = SolvaDor.Modules.Articulos.Repositories.AccessStockRepository
                .LosQueNoLlevanStock(cn, null);
            foreach (var kv in SolvaDor.Modules.Articulos.Repositories.AccessVariantesRepository
                .StockDe(cn, Lineas.Select(l => l.CodArticulo)))
            {
                // Variant stock overrides the base stock of any article code that appears in both
                // results.
                _stock[kv.Key] = kv.Value;
            }
        }
        catch (Exception)
        {
            // Si no hay conexión no pasa nada, las líneas siguen
            // sin color
            _stock = null;
            // Leaving here skips the handler subscription below. Later edits of "a servir" then
            // never recolour anything.
            return;
        }

        // Recolorear cada vez que cambia lo que se sirve de una línea
        foreach (var l in Lineas)
        {
            // Any single change recomputes every line, because the rule is evaluated over the
            // whole list at once.
            l.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AceptarPedidoLineaViewModel.AServir))
                    ColorearSegunElStock();
            };
        }

        ColorearSegunElStock();
    }

    /// <summary>Colorea cada línea según su "a servir" contra el stock.</summary>
    private void ColorearSegunElStock()
    {
        var stock = _stock;
        // With no stock loaded, HayStock keeps its previous value. Initially that is null, which
        // shows as black.
        if (stock == null) return;

        // Por línea: se evalúa lo que se sirve contra el stock de su almacén, talla y color.
        var lin = Lineas.ToList();
        var resultado = SolvaDor.Shared.Documentos.ReglasStockAlServir.HayStock(
            lin.Select(l => new SolvaDor.Shared.Documentos.LineaAServir(
                l.CodArticulo, l.LineaOriginal.CodAlmacen,
                l.AServirDecimal,
                l.LineaOriginal.CodTalla, l.LineaOriginal.CodColor)).ToList(),
            stock, _sinStock);
        // The result is read by position, so HayStock must return one value per input line in the
        // same order as the list.
        for (var i = 0; i < lin.Count; i++)
        {
            lin[i].HayStock = resultado[i];
        }
    }

    /// <summary>
    /// Código y descripción de las líneas que se quedan sin stock.
    /// Se muestra como aviso, NO bloquea — puede guardar de
    /// todas formas.
    /// </summary>
    public IReadOnlyList<string> LoQueNoTieneStock()
    {
        // Only lines explicitly marked false are listed; null (stock not calculated) is not.
        // Distinct collapses lines whose code and description text are identical, such as the same
        // article coming from several orders.
        return Lineas
            .Where(l => l.HayStock == false)
            .Select(l => $"{l.CodArticulo.Trim()} — {l.Descripcion}")
            .Distinct()
            .ToList();
    }

    public string Seccion { get; }

    public AceptarPedidoViewModel(
        string codCliente,
        string nombreCliente,
        string numeroPedido,
        string fechaPedido,
        string seccion,
        IEnumerable<DocumentoLinea> lineas)
    {
        CodCliente = codCliente;
        NombreCliente = nombreCliente;
        NumeroPedido = numeroPedido;
        FechaPedido = fechaPedido;
        Seccion = seccion;
        EsMultiplesPedidos = false;

        // Por defecto, se rellena con lo pendiente del pedido
        foreach (var linea in lineas)
        {
            var cantidad = ParseDecimal(linea.Cantidad);
            var servida = ParseDecimal(linea.CantidadServida);
            // Over-served lines are clamped to zero pending. For example, Cantidad 10 and Servida
            // 12 give 0, not -2.
            var pendiente = Math.Max(0m,cantidad - servida);

            Lineas.Add(new AceptarPedidoLineaViewModel(linea, pendiente, numeroPedido));
        }
    }

    /// <summary>
    /// Constructor para múltiples pedidos: se juntan en un solo
    /// albarán, las líneas siguen indicando de qué pedido venían
    /// </summary>
    public AceptarPedidoViewModel(
        string codCliente,
        string nombreCliente,
        string seccion,
        IEnumerable<(string numPedido, string fecha, IEnumerable<DocumentoLinea> lineas)> pedidos)
    {
        CodCliente = codCliente;
        NombreCliente = nombreCliente;
        Seccion = seccion;
        EsMultiplesPedidos = true;

        // La cabecera del albarán recoge los números de pedido, separados
        var numeros = new List<string>();
        var fecha = "";

        foreach (var (numPedido, fechaPedido, lineas) in pedidos)
        {
            numeros.Add(numPedido);
            // The header date is the first non-empty order date in the input order.
            if (string.IsNullOrEmpty(fecha)) fecha = fechaPedido;

            foreach (var linea in lineas)
            {
                var cantidad = ParseDecimal(linea.Cantidad);
                var servida = ParseDecimal(linea.CantidadServida);
                // Same clamp as the single-order constructor. Each line keeps the number of the
                // order it came from.
                var pendiente = Math.Max(0m, cantidad - servida);

                Lineas.Add(new AceptarPedidoLineaViewModel(linea, pendiente, numPedido));
            }
        }

        // For example, orders "P1" and "P2" give "P1, P2".
        NumeroPedido = string.Join(", ", numeros);
        FechaPedido = fecha;
    }

    public string CodCliente { get; }
    public string NombreCliente { get; }
    public string NumeroPedido { get; }
    public string FechaPedido { get; }

    /// <summary>
    /// Marca todas las líneas como servidas al 100% de lo pendiente
    /// </summary>
    public void ConformidadTotal()
    {
        foreach (var linea in Lineas)
        {
            // Recomputed from the original quantities, so any edits the user made are overwritten.
            // Assigning AServir raises PropertyChanged, which triggers recolouring once the stock
            // has been loaded.
            linea.AServir = FormatDecimal(Math.Max(0m,
                linea.CantidadDecimal - linea.ServidaDecimal));
        }
    }

    public IReadOnlyList<AceptarPedidoLineaViewModel> ObtenerLineasAServir()
    {
        // Lines with zero, negative or unparsable "a servir" are left out of the delivery note.
        // They stay pending.
        return Lineas.Where(l => l.AServirDecimal > 0).ToList();
    }

    /// <summary>
    /// Convierte una cadena con decimales españoles (coma decimal,
    /// punto de miles) o formatos alternativos (punto decimal)
    /// </summary>
    internal static decimal ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;

        var trimmed = value.Trim().Replace(" ", string.Empty);
        var hasComma = trimmed.Contains(',');
        var hasDot = trimmed.Contains('.');

        if (hasComma && !hasDot)
        {
            // Comma only: the comma is treated as the decimal separator and any dots are dropped.
            // For example, "1,5" is read as 1.5.
            if (decimal.TryParse(
                trimmed.Replace(".", string.Empty).Replace(",", "."),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var res))
                return res;
        }
        else if (hasDot && !hasComma)
        {
            // Dot only: the dot is always read as the decimal separator, never as thousands. So
            // "1.234" is 1.234, not 1234.
            if (decimal.TryParse(trimmed,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var resDot))
                return resDot;
        }
        else if (hasComma && hasDot)
        {
            // Forma mixta: el último delimitador es el decimal
            var lastComma = trimmed.LastIndexOf(',');
            var lastDot = trimmed.LastIndexOf('.');

            // Mixed form: whichever separator appears last is the decimal one. For example,
            // "1.234,5" becomes "1234.5" and "1,234.5" becomes "1234.5". Either way the result is
            // 1234.5.
            if (decimal.TryParse(
                lastComma > lastDot
                    ? trimmed.Replace(".", string.Empty).Replace(",", ".")
                    : trimmed.Replace(",", string.Empty),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var resMix))
                return resMix;
        }

        // Último intento: formato de la cultura actual
        if (decimal.TryParse(
            trimmed,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture,
            out var resCurrent))
            return resCurrent;

        if (decimal.TryParse(
            trimmed,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var resInv))
            return resInv;

        // Any text that cannot be parsed counts as 0. Such a line therefore drops out of
        // ObtenerLineasAServir and is never flagged as lacking stock for a positive amount.
        return 0m;
    }

    internal static string FormatDecimal(decimal value)
    {
        // Formato fijo único: se ve igual siempre, con coma.
        return value.ToString("0.####",
            new System.Globalization.CultureInfo("es-ES"));
    }
}

public sealed partial class AceptarPedidoLineaViewModel(
    DocumentoLinea linea, decimal aServirInicial, string numPedidoOrigen = "")
    : ObservableObject
{
    public DocumentoLinea LineaOriginal { get; } = linea;
    public int NumLinea => LineaOriginal.NumLinea;
    public string CodArticulo => LineaOriginal.CodArticulo;
    public string Descripcion => LineaOriginal.Descripcion;
    public string Cantidad => LineaOriginal.Cantidad;
    public string CantidadServida => LineaOriginal.CantidadServida;
    public string Precio => LineaOriginal.Precio;
    /// <summary>
    /// Parsed from the original line text on each read, not cached.
    /// </summary>
    public decimal CantidadDecimal => AceptarPedidoViewModel.ParseDecimal(Cantidad);
    public decimal ServidaDecimal => AceptarPedidoViewModel.ParseDecimal(CantidadServida);
    /// <summary>
    /// Parsed again on every access, so it always reflects the current text of AServir.
    /// </summary>
    public decimal AServirDecimal => AceptarPedidoViewModel.ParseDecimal(AServir);
    /// <summary>Número del pedido de origen (cuando se sirven varios a la vez)</summary>
    public string NumPedidoOrigen { get; } = numPedidoOrigen;

    /// <summary>
    /// Lo que se va a servir en esta línea. Por defecto, lo que
    /// aún queda por servir del pedido
    /// </summary>
    [ObservableProperty] private string aServir = AceptarPedidoViewModel.FormatDecimal(aServirInicial);

    /// <summary>
    /// Si hay stock de este artículo en el almacén de la línea.
    /// Null = stock no calculado.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorAServir))]
    private bool? hayStock = null;

    /// <summary>Color del campo "a servir": verde con stock, rojo sin stock</summary>
    public Avalonia.Media.IBrush ColorAServir => HayStock switch
    {
        true => Avalonia.Media.Brushes.Green,
        false => Avalonia.Media.Brushes.Red,
        _ => Avalonia.Media.Brushes.Black
    };
}

public sealed class FacturaOrigenLineaVisual
{
    public string NumAlbaran { get; set; } = string.Empty;
    public string CodArticulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Cantidad { get; set; } = string.Empty;
    public string Precio { get; set; } = string.Empty;
    public string Total { get; set; } = string.Empty;
}
