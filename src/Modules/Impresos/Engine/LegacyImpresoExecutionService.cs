/*
 * Turns an imported print template plus data rows into page objects full of drawing commands, with
 * one nested loop per group and a page break whenever the vertical cursor would pass the body
 * limit. ExecutePages drives the pass: it fetches rows from the data provider, stores the current
 * row of each group in a shared dictionary, and accumulates named calculations. AddBlock then
 * turns each block element into text, rectangle, line, image, chart or QR commands, resolving
 * fields, formulas, functions and conditions against that shared row and calculation state.
 * Amounts can also be spelled out in Spanish words, and several steps append diagnostic lines to
 * text files beside the executable.
 */
using System.Globalization;
using System.Text;
using SolvaDor.Modules.Impresos.Data;
using SolvaDor.Modules.Impresos.Models;
using SolvaDor.Modules.Impresos.Renderers;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Impresos.Engine;

/// <summary>
/// Ejecuta el modelo importado a una lista de paginas de impresion.
/// </summary>
public sealed class LegacyImpresoExecutionService
{
    /// <summary>
    /// Supplies the rows of each group; it is queried per group with the rows already chosen for
    /// the enclosing groups.
    /// </summary>
    private readonly IImpresoDataProvider _dataProvider;
    /// <summary>
    /// Decimal places for quantities, handed to the shared quantity formatter in FormatValue.
    /// </summary>
    private readonly int _decimalesCantidad;

    public LegacyImpresoExecutionService(IImpresoDataProvider dataProvider, int decimalesCantidad = 2)
    {
        _dataProvider = dataProvider;
        _decimalesCantidad = decimalesCantidad;
    }

    /// <summary>El primer papel del documento. El motor completo esta en ExecutePages.</summary>
    public LegacyRenderPage ExecuteFirstPage(
        LegacyImpresoDefinition definition,
        IReadOnlyDictionary<string, object>? parameters = null)
    {
        // Runs the full pagination and keeps only the first page; if the sequence were empty, a
        // blank page 1 with the template's paper size is returned instead.
        LegacyRenderPage primera = ExecutePages(definition, parameters).FirstOrDefault()
            ?? new LegacyRenderPage { PageNumber = 1, WidthMm = definition.PageWidthMm, HeightMm = definition.PageHeightMm };
        return primera;
    }

    /// <summary>Calcula el reparto de un documento en papeles, antes de mandarlo a la impresora.</summary>
    /// <remarks>
    /// Los grupos que no son Cos se anidan en el orden de la plantilla y las lineas de Cos se
    /// pintan dentro del ultimo. En cada corte de papel se repiten las cabeceras de los grupos
    /// abiertos que lo piden (PrintAll) y, si la plantilla acumula un calculo sobre Cos, se pone
    /// la suma y sigue al pie del papel que se cierra.
    /// </remarks>
    public IReadOnlyList<LegacyRenderPage> ExecutePages(
        LegacyImpresoDefinition definition,
        IReadOnlyDictionary<string, object>? parameters = null)
    {
        // El diario es de cada ejecucion: no arrastra los QR de una llamada anterior.
        _qrTributariosYaPuestos.Clear();
        // A null parameter set becomes an empty dictionary, so every later provider call receives
        // a non-null argument.
        parameters ??= new Dictionary<string, object>();
        // Holds the row currently being printed for each group, keyed by group name in any letter
        // case; field resolution reads it, and each group loop overwrites its own entry before
        // drawing.
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows = new(StringComparer.OrdinalIgnoreCase);
        // Every defined calculation starts at zero; ToDictionary throws if two calculation names
        // differ only in letter case.
        Dictionary<string, decimal> calculations = definition.Calculations
            .ToDictionary(c => c.Name, _ => 0m, StringComparer.OrdinalIgnoreCase);

        // Only the first Cos group drives the line loop; the nested chain built below leaves out
        // every Cos group.
        LegacyGroup? cosGroup = definition.Groups.FirstOrDefault(g => g.Type == LegacyGroupType.Cos);
        if (cosGroup == null)
        {
            // Sin grupo de lineas: un papel con la primera fila de cada grupo.
            foreach (LegacyGroup grupo in definition.Groups.Where(g => g.Type != LegacyGroupType.Cos))
            {
                // Without a Cos group, each non-Cos group contributes just its first row, and
                // later groups see the rows chosen for earlier ones.
                IReadOnlyList<IReadOnlyDictionary<string, object?>> filas = _dataProvider.GetRows(definition, grupo, parameters, currentRows);
                // A group with no rows gets an empty row, so its fields resolve to null and print
                // as empty text instead of failing.
                currentRows[grupo.Name] = filas.FirstOrDefault() ?? new Dictionary<string, object?>();
            }

            // This path always yields exactly one page: the headers are stacked from the top
            // margin and the footers are pinned to the bottom.
            LegacyRenderPage unico = NewPage(definition, 1);
            AddRepeatedNonCosHeaders(unico, definition, currentRows, calculations, parameters);
            AddFooters(unico, definition, currentRows, calculations, parameters, true);
            return new[] { unico };
        }

        // Todos los grupos que no son Cos se anidan, en el orden de la plantilla.
        List<LegacyGroup> gruposAnidados = definition.Groups
            .Where(g => g.Type != LegacyGroupType.Cos)
            .ToList();

        // Pages that are already closed; currentPage is still being filled and only joins this
        // list on a break or at the end.
        var pages = new List<LegacyRenderPage>();
        LegacyRenderPage currentPage = NewPage(definition, 1);
        // Vertical cursor in millimetres, measured from the top of the paper; every block is drawn
        // at this position and then pushes it down.
        double yCursor = definition.MarginYMm;
        // Each Cos line takes the height of the Cos header, but never less than 4.5 mm; for
        // example, a 3 mm header still advances 4.5 mm per line.
        double rowHeight = Math.Max(cosGroup.Header.HeightMm, 4.5);
        // El primer grupo anidado que trae varias filas: su pie "Fin" puede anclarse al fondo del papel.
        int primerNivelDeDatos = gruposAnidados.FindIndex(
            g => g.Type is not (LegacyGroupType.Capcalera or LegacyGroupType.BlocDades));
        // Set once the first data level's "Fin" footer has jumped to the bottom anchor; from then
        // on, footers are drawn without forcing breaks.
        bool anclaFinalActiva = false;
        // Lowest Y the body may reach: page height minus the reserved footer space, but never less
        // than 40. For example, 297 − 30 gives 267, while 60 − 30 gives 30, which is raised to 40.
        double bottomLimit = Math.Max(40, definition.PageHeightMm - definition.ReservedFooterMm);
        // Groups whose header is currently open, outermost first; Descargar repeats their PrintAll
        // headers at the top of each new page.
        List<LegacyGroup> gruposActivos = new();

        // El calculo que acumula el grupo Cos: es el importe que arrastra la suma y sigue.
        LegacyCalculation? calculoDesdeCos = definition.Calculations.FirstOrDefault(
            c => string.Equals(c.SourceGroup, cosGroup.Name, StringComparison.OrdinalIgnoreCase));

        // Starts a fresh page: it resets the cursor to the top margin and redraws the PrintAll
        // headers of the open groups in nesting order, each one placed below the last.
        void Descargar()
        {
            yCursor = definition.MarginYMm;
            double yPapel = yCursor;
            foreach (LegacyGroup grupo in gruposActivos)
            {
                // Headers without elements, or without PrintAll, are left off continuation pages.
                if (grupo.Header.Elements.Count == 0 || !grupo.Header.PrintAll) continue;

                AddBlock(currentPage, grupo.Header, yCursor, definition.MarginXMm,
                    currentRows, calculations, definition, parameters);
                double alto = Math.Max(grupo.Header.HeightMm, 0);
                // Un grafico de la cabecera puede bajar mas que su alto declarado: el cursor
                // no se queda por encima de lo que la cabecera ocupa de verdad.
                double extension = ExtensionVisualDelBloque(grupo.Header);
                // yPapel tracks the lowest point any header reaches. For example, with a 10 mm
                // margin and a 20 mm header whose graphic reaches 25 mm, yPapel becomes 35 while
                // the next header still starts at 30.
                yPapel = Math.Max(yPapel, yCursor + Math.Max(alto, extension));
                yCursor += alto;
            }
            // The body then starts below whichever is lower: the stacked declared heights or the
            // deepest drawn element.
            yCursor = yPapel;
        }

        void PintarSumaYSigue()
        {
            // The label is placed 70 mm and the amount 12 mm from the right edge of the paper, on
            // the same Y.
            double xTitulo = definition.PageWidthMm - 70;
            double xImporte = definition.PageWidthMm - 12;
            // There is nothing to carry forward when no calculation is sourced from Cos; a note
            // records why the line was skipped.
            if (calculoDesdeCos == null || !calculations.ContainsKey(calculoDesdeCos.Name))
            {
                TrazaTiempos.Nota("Impresion", $"suma y sigue en la pagina {pages.Count + 1}: no se pone, este impreso no " +
                    "arrastra ningun importe acumulado (no es un documento con totales, es un listado)");
                return;
            }

            // PosicionSumaYSigue.Cabe decides whether there is room between the body limit and the
            // paper edge; if not, the carry-forward is dropped from this page and only a note is
            // recorded.
            if (!PosicionSumaYSigue.Cabe(bottomLimit, definition.PageHeightMm, 12))
            {
                TrazaTiempos.Nota("Impresion", $"suma y sigue en la pagina {pages.Count + 1}: NO CABE en el papel y no se pone " +
                    $"(limite del cuerpo={bottomLimit:0.#}, alto de pagina={definition.PageHeightMm:0.#}, " +
                    $"harian falta {16:0.#} mm libres)");
                return;
            }

            // The Y is computed from the commands already on the page, so the line sits relative
            // to what has been drawn.
            double y = PosicionSumaYSigue.Calcular(currentPage.Commands, bottomLimit, definition.PageHeightMm, 12);
            TrazaTiempos.Nota("Impresion", $"suma y sigue en la pagina {pages.Count + 1}: y={y:0.#} " +
                $"(fondo del cuadro={PosicionSumaYSigue.FondoDelCuerpo(currentPage.Commands, bottomLimit):0.#}, " +
                $"limite del cuerpo={bottomLimit:0.#}, alto de pagina={definition.PageHeightMm:0.#})");

            currentPage.Commands.Add(new LegacyRenderCommand
            {
                Type      = LegacyRenderCommandType.Text,
                Text      = "Suma y sigue",
                Xmm       = xTitulo,
                Ymm       = y,
                FontSize  = 8,
                StyleBits = 8,
            });

            // The amount is the calculation's value at the moment the page closes, formatted like
            // any other decimal.
            if (calculoDesdeCos != null && calculations.TryGetValue(calculoDesdeCos.Name, out decimal acumulado))
            {
                currentPage.Commands.Add(new LegacyRenderCommand
                {
                    Type      = LegacyRenderCommandType.Text,
                    Text      = FormatValue(acumulado, string.Empty),
                    Xmm       = xImporte,
                    Ymm       = y,
                    FontSize  = 8,
                    StyleBits = 8,
                    Align     = 1,
                });
            }
        }

        // Closes the current page and opens the next one when the requested height would pass
        // bottomLimit. An empty page never breaks, so a block taller than the whole body is drawn
        // anyway instead of producing endless blank pages.
        void ForzarCorteSiFaltan(double alturaNecesaria, bool avisoSumaYSigue = false)
        {
            // For example, with the cursor at 264 and a 4.5 mm line, 268.5 is over a 267 limit, so
            // the page is closed.
            if (yCursor + alturaNecesaria > bottomLimit && currentPage.Commands.Count > 0)
            {
                TrazaTiempos.Nota("Impresion", $"corte de pagina {pages.Count + 1}: cursor={yCursor:0.#} + necesita={alturaNecesaria:0.#} " +
                    $"> limite={bottomLimit:0.#} (alto de pagina={definition.PageHeightMm:0.#}, " +
                    $"hueco reservado al pie={definition.ReservedFooterMm:0.#}, alto de fila={rowHeight:0.#}, " +
                    $"{(avisoSumaYSigue ? "lo pide una LINEA" : "lo pide una cabecera o un pie")})");

                // El aviso de la suma y sigue se pinta antes de abrir el papel nuevo, con el
                // calculo del grupo Cos todavia al valor del papel que se cierra.
                if (avisoSumaYSigue) PintarSumaYSigue();

                // The closed page goes into the list first, so the new page number is the list
                // count plus one.
                pages.Add(currentPage);
                currentPage = NewPage(definition, pages.Count + 1);
                // Descargar must run after currentPage has been replaced, because it draws the
                // repeated headers onto the new page.
                Descargar();

                TrazaTiempos.Nota("Impresion", $"   pagina {pages.Count + 1} empieza con el cursor en {yCursor:0.#} " +
                    $"(le quedan {bottomLimit - yCursor:0.#} mm = {Math.Floor((bottomLimit - yCursor) / Math.Max(rowHeight, 0.1)):0} lineas)");
            }
        }

        // Zeroes every calculation whose reset group is the given group; callers run it before
        // each row of that group is accumulated.
        void ResetearCalculo(string nombreGrupo)
        {
            foreach (LegacyCalculation c in definition.Calculations)
            {
                if (string.Equals(c.ResetGroup, nombreGrupo, StringComparison.OrdinalIgnoreCase))
                    calculations[c.Name] = 0m;
            }
        }

        // Prints every Cos row at the current nesting position, using the Cos header as the line
        // template, and then the Cos footer once.
        void EscribirLineas()
        {
            // The provider receives the rows of all enclosing groups, so the line set belongs to
            // the current combination of outer rows.
            foreach (IReadOnlyDictionary<string, object?> fila in _dataProvider.GetRows(definition, cosGroup, parameters, currentRows))
            {
                // The break check runs before this row is stored and accumulated, so a
                // carry-forward painted on the closing page covers only the lines already printed
                // there.
                ForzarCorteSiFaltan(rowHeight, true);
                currentRows[cosGroup.Name] = fila;
                // A calculation that resets on Cos is zeroed on every line, so it holds only the
                // current line's value when the line is drawn.
                ResetearCalculo(cosGroup.Name);
                Accumulate(definition, cosGroup, fila, calculations);
                AddBlock(currentPage, cosGroup.Header, yCursor, definition.MarginXMm, currentRows, calculations, definition, parameters);
                // Lines always advance by rowHeight, whatever the elements inside the line
                // template occupy.
                yCursor += rowHeight;
            }

            if (cosGroup.Footer.Elements.Count > 0)
            {
                double alturaPie = Math.Max(cosGroup.Footer.HeightMm, 0);
                // The Cos footer may force a break, but without the carry-forward line, because
                // the flag stays false.
                ForzarCorteSiFaltan(alturaPie);
                AddBlock(currentPage, cosGroup.Footer, yCursor, definition.MarginXMm, currentRows, calculations, definition, parameters);
                yCursor += alturaPie;
            }
        }

        // Cada grupo anidado recorre sus filas y, dentro de cada una, el grupo siguiente;
        // al final de la cadena van las lineas de Cos.
        void EscribirGrupo(int indice)
        {
            // Past the last nested group, recursion ends in the Cos lines, so they print inside
            // the innermost current row.
            if (indice >= gruposAnidados.Count) { EscribirLineas(); return; }

            LegacyGroup grupo = gruposAnidados[indice];
            // Rows are fetched again for every row of the enclosing group, because the provider
            // sees the updated currentRows.
            IReadOnlyList<IReadOnlyDictionary<string, object?>> subfilas = _dataProvider.GetRows(
                definition, grupo, parameters, currentRows);
            // Los grupos de cabecera aportan una sola fila, aunque la consulta no traiga ninguna.
            IReadOnlyList<IReadOnlyDictionary<string, object?>> filas =
                grupo.Type is LegacyGroupType.Capcalera or LegacyGroupType.BlocDades
                    ? new IReadOnlyDictionary<string, object?>[] { subfilas.FirstOrDefault() ?? new Dictionary<string, object?>() }
                    : subfilas;

            // Negative declared heights count as zero for cursor movement.
            double alturaCabecera = Math.Max(grupo.Header.HeightMm, 0);
            double alturaPie = Math.Max(grupo.Footer.HeightMm, 0);
            bool esUltimoDeLosAnidados = indice == gruposAnidados.Count - 1;

            foreach (IReadOnlyDictionary<string, object?> sub in filas)
            {
                // The row is stored before reset, accumulation and drawing, so the header's fields
                // and the calculations already reflect this row.
                currentRows[grupo.Name] = sub;
                ResetearCalculo(grupo.Name);
                Accumulate(definition, grupo, sub, calculations);

                if (grupo.Header.Elements.Count > 0)
                {
                    // La cabecera del ultimo grupo anidado no se queda sola al pie del papel:
                    // tiene que caber con ella al menos una linea.
                    ForzarCorteSiFaltan(alturaCabecera + (esUltimoDeLosAnidados ? rowHeight : 0));
                    AddBlock(currentPage, grupo.Header, yCursor, definition.MarginXMm, currentRows, calculations, definition, parameters);
                    yCursor += alturaCabecera;
                }

                // The group is registered as open before its children run, so breaks inside them
                // repeat this group's PrintAll header.
                gruposActivos.Add(grupo);
                EscribirGrupo(indice + 1);

                if (grupo.Footer.Elements.Count > 0)
                {
                    // Only footers positioned at "Fin" take part in the bottom anchoring.
                    bool inicioEnLinea = grupo.Footer.Position == LegacyBlockPosition.Fin;

                    // El pie "Fin" del primer nivel de datos se ancla encima de los pies del
                    // documento si todavia queda sitio hasta el fondo del papel.
                    if (indice == primerNivelDeDatos && !anclaFinalActiva && inicioEnLinea)
                    {
                        // Uses the same formula as AddFooters. For example, page 297, reserved 30
                        // and 40 mm of footers give 297 − 42 = 255, so a cursor at 180 jumps to
                        // 255, provided 255 + 40 still fits within 297.
                        double alturaPies = TotalFooterHeight(definition);
                        double corteInicial = definition.PageHeightMm - Math.Max(definition.ReservedFooterMm, alturaPies + 2);
                        if (yCursor < corteInicial
                            && corteInicial + alturaPies <= definition.PageHeightMm)
                        {
                            yCursor = corteInicial;
                            anclaFinalActiva = true;
                        }
                    }

                    // Un pie intermedio del primer nivel que cabe en el papel va pegado a sus
                    // lineas sin forzar corte; el resto corta si no cabe.
                    bool esPieIntermedio = indice == primerNivelDeDatos && !inicioEnLinea;
                    // This checks the full paper height, not bottomLimit, so an intermediate
                    // first-level footer may extend into the reserved footer zone without
                    // breaking.
                    bool primerNivelCabe = yCursor + alturaPie <= definition.PageHeightMm;
                    // Once the anchor is active, footers are drawn where the cursor is and no
                    // break is forced for them.
                    if (!anclaFinalActiva && !(esPieIntermedio && primerNivelCabe))
                        ForzarCorteSiFaltan(alturaPie);

                    AddBlock(currentPage, grupo.Footer, yCursor, definition.MarginXMm, currentRows, calculations, definition, parameters);
                    yCursor += alturaPie;
                }

                // The group is removed only after its footer, so a break caused by the footer
                // still repeats this group's header.
                gruposActivos.Remove(grupo);
            }
        }

        EscribirGrupo(0);
        // The page being filled when the recursion ends is always part of the result, even if it
        // only holds repeated headers.
        if (!pages.Contains(currentPage)) pages.Add(currentPage);
        if (pages.Count == 0) pages.Add(currentPage);

        return pages;
    }

    private static LegacyRenderPage NewPage(LegacyImpresoDefinition definition, int pageNumber)
    {
        return new LegacyRenderPage
        {
            PageNumber = pageNumber,
            WidthMm = definition.PageWidthMm,
            HeightMm = definition.PageHeightMm,
        };
    }

    /// <summary>
    /// Stacks every non-empty non-Cos header from the top margin using declared heights, and
    /// returns the Y just below the last one.
    /// </summary>
    private double AddRepeatedNonCosHeaders(
        LegacyRenderPage page,
        LegacyImpresoDefinition definition,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows,
        Dictionary<string, decimal> calculations,
        IReadOnlyDictionary<string, object?> parameters)
    {
        double y = definition.MarginYMm;
        foreach (LegacyGroup group in definition.Groups.Where(g => g.Type != LegacyGroupType.Cos))
        {
            if (group.Header.Elements.Count == 0) continue;

            AddBlock(page, group.Header, y, definition.MarginXMm, currentRows, calculations, definition, parameters);
            y += group.Header.HeightMm;
        }
        return y;
    }

    /// <summary>
    /// El alto "visual" de un bloque para el cursor: el fondo mas bajo de sus elementos, que
    /// puede ser mayor que la altura declarada del bloque.
    /// </summary>
    private static double ExtensionVisualDelBloque(LegacyBlock block)
    {
        // Measured from the top of the block. Text assumes a 5 mm height, graphics use their lower
        // point, and images and QR codes add their size to their Y.
        double extension = 0;
        foreach (LegacyElement element in block.Elements)
        {
            switch (element)
            {
                case LegacyTextField t:
                    extension = Math.Max(extension, t.Ymm + 5);
                    break;
                case LegacyGraphicElement g:
                    extension = Math.Max(extension, g.Ymm);
                    // A negative Y2 counts from the bottom of the page, so it is left out of the
                    // block's own extent.
                    if (g.Y2mm >= 0) extension = Math.Max(extension, g.Y2mm);
                    break;
                case LegacyImageElement i:
                    extension = Math.Max(extension, i.Ymm + i.Y2mm);
                    break;
                case LegacyQrElement q:
                    extension = Math.Max(extension, q.Ymm + q.LadoMm);
                    break;
            }
        }
        return extension;
    }

    private static double TotalFooterHeight(LegacyImpresoDefinition definition)
    {
        // Sums the footer heights of all groups that have footer elements, with negative heights
        // counted as zero.
        return definition.Groups
            .Where(g => g.Footer.Elements.Count > 0)
            .Sum(g => Math.Max(g.Footer.HeightMm, 0));
    }

    private void AddFooters(
        LegacyRenderPage page,
        LegacyImpresoDefinition definition,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows,
        IReadOnlyDictionary<string, decimal> calculations,
        IReadOnlyDictionary<string, object?> parameters,
        bool lastPage)
    {
        // Footers are only written on the last page.
        if (!lastPage) return;

        double footerHeight = TotalFooterHeight(definition);
        // Los pies se situan lo mas abajo posible del papel.
        double y = Math.Max(
            definition.MarginYMm,
            page.HeightMm - Math.Max(definition.ReservedFooterMm, footerHeight + 2));
        // Footers are stacked in template group order, each below the previous one.
        foreach (LegacyGroup group in definition.Groups)
        {
            if (group.Footer.Elements.Count == 0) continue;
            AddBlock(page, group.Footer, y, definition.MarginXMm, currentRows, calculations, definition, parameters);
            y += Math.Max(group.Footer.HeightMm, 0);
        }
    }

    private static void Accumulate(
        LegacyImpresoDefinition definition,
        LegacyGroup group,
        IReadOnlyDictionary<string, object?> row,
        Dictionary<string, decimal> calculations)
    {
        // Adds the row's field value to each calculation sourced from this group; a missing or
        // non-numeric value adds 0, and a calculation missing from the dictionary is created at 0
        // first.
        foreach (LegacyCalculation calc in definition.Calculations.Where(c =>
            string.Equals(c.SourceGroup, group.Name, StringComparison.OrdinalIgnoreCase)))
        {
            if (!calculations.ContainsKey(calc.Name)) calculations[calc.Name] = 0m;
            calculations[calc.Name] += ToDecimal(GetValue(row, calc.Field));
        }
    }

    private void AddBlock(
        LegacyRenderPage page,
        LegacyBlock block,
        double yBase,
        double xBase,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows,
        IReadOnlyDictionary<string, decimal> calculations,
        LegacyImpresoDefinition definition,
        IReadOnlyDictionary<string, object?> parameters)
    {
        // Every element is positioned relative to xBase and yBase; only text fields are subject to
        // conditions.
        foreach (LegacyElement element in block.Elements)
        {
                switch (element)
            {
                case LegacyTextField text:
                {
                    // Because continue sits inside the foreach, a text field whose condition fails
                    // is skipped and the next element is processed.
                    if (!CumpleCondicionCompuesta(text, currentRows, page.PageNumber)) continue;

                    page.Commands.Add(new LegacyRenderCommand
                    {
                        Type       = LegacyRenderCommandType.Text,
                        Text       = ResolveText(text, currentRows, calculations, page.PageNumber),
                        Xmm        = xBase + text.Xmm,
                        Ymm        = yBase + text.Ymm,
                        WidthMm    = text.WidthMm,
                        Align      = (int)text.Align,
                        FontName   = text.FontName,
                        FontSize   = text.FontSize,
                        StyleBits  = text.StyleBits,
                        ColorIndex = text.ColorIndex,
                    });
                    break;
                }

                case LegacyGraphicElement graphic:
                    // Rectangle kind draws a rectangle; every other graphic kind is drawn as a
                    // line.
                    page.Commands.Add(new LegacyRenderCommand
                    {
                        Type       = graphic.GraphicKind == LegacyGraphicKind.Rectangle
                            ? LegacyRenderCommandType.Rectangle
                            : LegacyRenderCommandType.Line,
                        Xmm        = xBase + graphic.Xmm,
                        Ymm        = yBase + graphic.Ymm,
                        X2mm       = xBase + graphic.X2mm,
                        // Un Y2 negativo es una distancia desde el borde inferior de la
                        // pagina, no desde yBase.
                        Y2mm       = graphic.Y2mm < 0
                            ? page.HeightMm + graphic.Y2mm
                            : yBase + graphic.Y2mm,
                        ColorIndex = graphic.ColorIndex,
                        Filled     = graphic.Filled,
                    });
                    break;

                case LegacyImageElement image:
                    // Logo / sello / firma.
                    page.Commands.Add(new LegacyRenderCommand
                    {
                        Type    = LegacyRenderCommandType.Image,
                        Source  = image.ImagePathExpression,
                        Xmm     = xBase + image.Xmm,
                        Ymm     = yBase + image.Ymm,
                        X2mm    = xBase + image.Xmm + image.X2mm,
                        Y2mm    = yBase + image.Ymm + image.Y2mm,
                        Opacity = image.Opacity,
                    });
                    break;

                case LegacyChartElement chart:
                    AddChartCommands(page, chart, xBase, yBase, definition, parameters, currentRows);
                    break;

                case LegacyQrElement qr:
                    AddQrCommand(page, qr, xBase, yBase, currentRows);
                    break;
            }
        }
    }

    /// <summary>Contenidos de QR de Verifactu ya impresos en ESTA ejecución (un solo PrintPreview puede traer muchas facturas).</summary>
    private readonly HashSet<string> _qrTributariosYaPuestos = new(StringComparer.Ordinal);

    /// <summary>El contenido del QR se lee del campo de la plantilla, nunca se calcula aquí.
    /// Un QR de Verifactu ya puesto en esta ejecución no se vuelve a pintar.</summary>
    private void AddQrCommand(
        LegacyRenderPage page,
        LegacyQrElement qr,
        double xBase,
        double yBase,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        // With a group name, the content comes from that group's current row; without one,
        // FieldOrText is used as literal content.
        object? contenido = string.IsNullOrWhiteSpace(qr.GroupName)
            ? null
            : ResolveGroupField(qr.GroupName, qr.FieldOrText, currentRows);

        // A bound QR whose field is null or DBNull produces no command at all.
        if (!string.IsNullOrWhiteSpace(qr.GroupName) && (contenido is null || contenido is DBNull))
        {
            return;   // el campo del grupo no trae valor: no hay QR
        }

        string codigo = contenido is null
            ? qr.FieldOrText                 // contenido escrito en la plantilla
            : FormatValue(contenido, string.Empty);
        if (string.IsNullOrWhiteSpace(codigo)) return;

        // Si la plantilla trae el mismo QR por dos caminos, se pinta una sola vez.
        string? ultimoTramo = qr.FieldOrText?.Split('.').Last();
        if (string.Equals(ultimoTramo, "UrlQrVerifactu", StringComparison.OrdinalIgnoreCase)
            && !_qrTributariosYaPuestos.Add(codigo))
        {
            return;
        }

        // The QR square is never smaller than 10 mm per side.
        double lado = Math.Max(10, qr.LadoMm);

        page.Commands.Add(new LegacyRenderCommand
        {
            Type     = LegacyRenderCommandType.Image,
            QrContent = codigo,
            Xmm      = xBase + qr.Xmm,
            Ymm      = yBase + qr.Ymm,
            X2mm     = xBase + qr.Xmm + lado,
            Y2mm     = yBase + qr.Ymm + lado,
        });
    }

    private void AddChartCommands(
        LegacyRenderPage page,
        LegacyChartElement chart,
        double xBase,
        double yBase,
        LegacyImpresoDefinition definition,
        IReadOnlyDictionary<string, object?> parameters,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        // A chart whose group name matches no group draws nothing.
        LegacyGroup? sourceGroup = definition.Groups.FirstOrDefault(g =>
            g.Name.Equals(chart.GroupName, StringComparison.OrdinalIgnoreCase));
        if (sourceGroup == null) return;

        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows;
        try
        {
            // The chart queries its own group's rows; if the provider throws, the chart is
            // silently omitted.
            rows = _dataProvider.GetRows(definition, sourceGroup, parameters, currentRows);
        }
        catch
        {
            return;
        }

        if (rows.Count == 0) return;
        // MaxBarras of 0 or less means no limit; otherwise only the first MaxBarras rows become
        // bars.
        if (chart.MaxBarras > 0 && rows.Count > chart.MaxBarras)
        {
            rows = rows.Take(chart.MaxBarras).ToList();
        }

        double x1 = xBase + chart.Xmm;
        double y1 = yBase + chart.Ymm;
        double x2 = xBase + chart.X2mm;
        // As with graphics, a negative Y2 is measured up from the bottom of the page.
        double y2 = chart.Y2mm < 0 ? page.HeightMm + chart.Y2mm : yBase + chart.Y2mm;
        double width = Math.Max(1, x2 - x1);
        double height = Math.Max(1, y2 - y1);

        List<decimal> values = rows
            .Select(row => ToDecimal(GetValue(row, chart.ValueField)))
            .ToList();
        // Bars are scaled against the largest value, or against 1 when no value is positive, which
        // avoids dividing by zero.
        decimal maxValue = values.Count > 0 && values.Max() > 0 ? values.Max() : 1m;

        int n = rows.Count;
        // For example, 100 mm wide with 4 rows gives 25 mm slots, 15.5 mm bars, and a 4.75 mm gap
        // on each side of each bar.
        double slotWidth = width / n;
        double barWidth = Math.Max(2, slotWidth * 0.62);

        // A baseline is drawn along the chart bottom from x1 to x2.
        page.Commands.Add(new LegacyRenderCommand
        {
            Type = LegacyRenderCommandType.Line,
            Xmm = x1,
            Ymm = y2,
            X2mm = x2,
            Y2mm = y2,
            ColorIndex = 0,
        });

        for (int i = 0; i < n; i++)
        {
            decimal value = values[i];
            double ratio = value <= 0 ? 0 : (double)(value / maxValue);
            // Bars use at most 80% of the height. For example, value 30 against a maximum of 60 in
            // a 50 mm chart gives a 20 mm bar; values of zero or less give no bar.
            double barHeight = Math.Max(0, height * ratio * 0.8);
            double barX = x1 + (i * slotWidth) + ((slotWidth - barWidth) / 2);
            double barTop = y2 - barHeight;

            // Bars of 0.5 mm or less are not drawn, but their value and label texts still are.
            if (barHeight > 0.5)
            {
                page.Commands.Add(new LegacyRenderCommand
                {
                    Type = LegacyRenderCommandType.Rectangle,
                    Xmm = barX,
                    Ymm = barTop,
                    X2mm = barX + barWidth,
                    Y2mm = y2,
                    ColorIndex = chart.ColorIndex,
                    Filled = true,
                });
            }

            page.Commands.Add(new LegacyRenderCommand
            {
                Type = LegacyRenderCommandType.Text,
                Text = FormatValue(value, "#,##0"),
                Xmm = x1 + (i * slotWidth),
                Ymm = Math.Max(y1, barTop - 4.4),
                WidthMm = slotWidth,
                Align = 2,
                FontName = "Arial",
                FontSize = 6.2,
                StyleBits = 8,
            });

            // The category label is drawn 1.3 mm below the baseline, across the slot width.
            page.Commands.Add(new LegacyRenderCommand
            {
                Type = LegacyRenderCommandType.Text,
                Text = FormatValue(GetValue(rows[i], chart.LabelField), string.Empty),
                Xmm = x1 + (i * slotWidth),
                Ymm = y2 + 1.3,
                WidthMm = slotWidth,
                Align = 2,
                FontName = "Arial",
                FontSize = 6.2,
            });
        }
    }

    private string ResolveText(
        LegacyTextField text,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows,
        IReadOnlyDictionary<string, decimal> calculations,
        int pageNumber)
    {
        // Picks the raw value by field kind: a literal, a function, a calculation (0 if unknown),
        // a group field, or an evaluated formula; any other kind prints empty.
        object? value = text.Kind switch
        {
            LegacyFieldKind.Constante => text.FieldOrText,
            LegacyFieldKind.Funcion => ResolveFunction(text.FieldOrText, calculations, pageNumber),
            LegacyFieldKind.Calcul => calculations.TryGetValue(text.FieldOrText, out decimal v) ? v : 0m,
            LegacyFieldKind.Dades or LegacyFieldKind.BlocDades => ResolveGroupField(text.GroupName, text.FieldOrText, currentRows),
            LegacyFieldKind.Evalua => ResolveFormula(text.FieldOrText, currentRows, calculations),
            _ => string.Empty,
        };
        if (text.Kind == LegacyFieldKind.Dades || text.Kind == LegacyFieldKind.BlocDades)
        {
            // Data fields whose name contains "Fecha" have their runtime type and raw value
            // appended to a diagnostic file.
            if (text.FieldOrText.Contains("Fecha", StringComparison.OrdinalIgnoreCase))
            {
                EscribirLogFecha($"Grupo='{text.GroupName}' Campo='{text.FieldOrText}' " +
                    $"TipoReal='{value?.GetType().FullName ?? "<null>"}' ValorCrudo='{value ?? "<null>"}'");
            }
        }
        return FormatValue(value, text.Format);
    }

    private static void EscribirLogFecha(string texto)
    {
        try
        {
            // Appends to a file in the application's base directory; any I/O error is swallowed so
            // printing continues.
            string ruta = System.IO.Path.Combine(AppContext.BaseDirectory, "diagnostico_impresion_fecha.txt");
            System.IO.File.AppendAllText(ruta,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [IMPRESION FECHA] {texto}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// "Evalua": la formula se interpreta con los campos resueltos y los calculos del grupo.
    /// Si no se puede evaluar, se deja en blanco y se anota en el diagnostico.
    /// </summary>
    private static object? ResolveFormula(
        string expresion,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows,
        IReadOnlyDictionary<string, decimal> calculations)
    {
        // The evaluator receives two lookups: group fields from the current rows, and calculations
        // that return null when the name is unknown.
        ResultadoFormula resultado = LegacyFormulaEvaluator.Evaluar(
            expresion,
            (grupo, campo) => ResolveGroupField(grupo, campo, currentRows),
            nombre => calculations.TryGetValue(nombre, out decimal valor) ? valor : null);
        if (resultado.EsCorrecto) return resultado.Valor;

        // A failed formula prints as empty text, and the expression and its error are appended to
        // the formula diagnostic file.
        EscribirLogFormula($"Formula='{expresion}' -> {resultado.Error}");
        return string.Empty;
    }

    private static void EscribirLogFormula(string texto)
    {
        try
        {
            string ruta = System.IO.Path.Combine(AppContext.BaseDirectory, "diagnostico_impresion_formulas.txt");
            System.IO.File.AppendAllText(ruta,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [IMPRESION FORMULA] {texto}{Environment.NewLine}");
        }
        catch { }
    }

    private static object? ResolveFunction(string name, IReadOnlyDictionary<string, decimal> calculations, int pageNumber)
    {
        // Fecha y Hora son las locales del equipo que imprime.
        if (string.Equals(name, "Fecha", StringComparison.OrdinalIgnoreCase))
            return DateTime.Today;
        if (string.Equals(name, "Hora", StringComparison.OrdinalIgnoreCase))
            return DateTime.Now.ToShortTimeString();  // hh:mm
        // Pagina returns the number of the page being drawn, so it is correct on continuation
        // pages.
        if (string.Equals(name, "Pagina", StringComparison.OrdinalIgnoreCase)) return pageNumber;

        // @Condiciones se imprime en blanco.
        if (string.Equals(name, "Condiciones", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // TotalEnLetras: importe del calculo TotalFacturaCalc escrito en letras en mayúsculas.
        if (string.Equals(name, "TotalEnLetras", StringComparison.OrdinalIgnoreCase))
        {
            // Only the calculation named TotalFacturaCalc is spelled out; if it does not exist,
            // the text is empty.
            if (!calculations.TryGetValue("TotalFacturaCalc", out decimal importe)) return string.Empty;
            return ConvertirImporteALetras(importe);
        }

        // Any other name is looked up as a calculation, and an unknown name prints empty.
        if (calculations.TryGetValue(name, out decimal calc)) return calc;
        return string.Empty;
    }

    /// <summary>
    /// Words for 0–29; Spanish writes 0–29 as single words, so these are indexed directly.
    /// </summary>
    private static readonly string[] UnidadesALetras = new[]
    {
        "CERO", "UNO", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO", "NUEVE",
        "DIEZ", "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE",
        "DIECISEIS", "DIECISIETE", "DIECIOCHO", "DIECINUEVE",
        "VEINTE", "VEINTIUNO", "VEINTIDOS", "VEINTITRES", "VEINTICUATRO", "VEINTICINCO",
        "VEINTISEIS", "VEINTISIETE", "VEINTIOCHO", "VEINTINUEVE",
    };

    /// <summary>
    /// Indexed by the tens digit; entries 0–2 stay empty because values below 30 come from the
    /// units table.
    /// </summary>
    private static readonly string[] DecenasALetras = new[]
    {
        "", "", "",
        "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA",
    };

    /// <summary>
    /// Indexed by the hundreds digit; "CIENTO" is the form used when something follows, and exactly
    /// 100 is handled separately.
    /// </summary>
    private static readonly string[] CentenasALetras = new[]
    {
        "", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS",
        "SEISCIENTOS", "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS",
    };

    /// <summary>
    /// Spells a number from 1 to 999; 0 or less gives empty text. For example, 345 gives
    /// "TRESCIENTOS CUARENTA Y CINCO" and 101 gives "CIENTO UNO".
    /// </summary>
    private static string ConvertirGrupoALetras(int n)
    {
        if (n <= 0) return string.Empty;
        if (n == 100) return "CIEN";

        var sb = new StringBuilder();
        int cienes = n / 100;
        int resto = n % 100;

        if (cienes > 0) sb.Append(CentenasALetras[cienes]);

        if (resto > 0)
        {
            if (sb.Length > 0) sb.Append(' ');
            if (resto < 30)
            {
                sb.Append(UnidadesALetras[resto]);
            }
            else
            {
                int decenas = resto / 10;
                int unidades = resto % 10;
                sb.Append(DecenasALetras[decenas]);
                if (unidades > 0)
                {
                    sb.Append(" Y ").Append(UnidadesALetras[unidades]);
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Splits the number into millions, thousands and units and spells each group. For example,
    /// 2,031,001 gives "DOS MILLONES TREINTA Y UN MIL UNO"; zero or less gives "CERO".
    /// </summary>
    private static string ConvertirEnteroALetras(long n)
    {
        if (n <= 0) return "CERO";

        long millones = n / 1_000_000;
        long resto = n % 1_000_000;
        long miles = resto / 1_000;
        long unidades = resto % 1_000;

        var partes = new List<string>();

        if (millones > 0)
        {
            // Apócope gramatical: millón -> "un millón" (no "uno millón").
            if (millones == 1) partes.Add("UN MILLON");
            else partes.Add(ApocoparUno(ConvertirGrupoALetras((int)Math.Min(millones, 999))) + " MILLONES");
        }

        if (miles > 0)
        {
            // Exactly one thousand is "MIL", not "UN MIL".
            if (miles == 1) partes.Add("MIL");
            else partes.Add(ApocoparUno(ConvertirGrupoALetras((int)miles)) + " MIL");
        }

        // The units group is added when it is non-zero; the partes.Count check only matters if
        // neither millions nor thousands were added.
        if (unidades > 0 || partes.Count == 0)
        {
            partes.Add(ConvertirGrupoALetras((int)unidades));
        }

        return string.Join(" ", partes.Where(p => !string.IsNullOrEmpty(p)));
    }

    /// <summary>Apócope gramatical de "UNO" al final del texto (ej.
    /// "TREINTA Y UNO" -> "TREINTA Y UN"), para ponerlo delante de un sustantivo.</summary>
    private static string ApocoparUno(string texto)
    {
        // Only a trailing "UNO" is shortened, so "VEINTIUNO" becomes "VEINTIUN" while "UNO MIL"
        // never arises.
        if (!texto.EndsWith("UNO", StringComparison.Ordinal)) return texto;
        return texto[..^3] + "UN";
    }

    /// <summary>
    /// Convierte un importe a letras:
    /// "... EUROS CON XX CENTIMOS" (sin "DE" antes de "EUROS" ni antes de "CENTIMOS").
    /// </summary>
    private static string ConvertirImporteALetras(decimal importe)
    {
        bool negativo = importe < 0;
        importe = Math.Abs(importe);

        // Works on the absolute value and restores the sign at the end; cents are rounded half
        // away from zero, so 1.005 gives 1 cent.
        long enteros = (long)Math.Truncate(importe);
        int centimos = (int)Math.Round((importe - enteros) * 100m, MidpointRounding.AwayFromZero);

        // Por si round acarrea 100 céntimos.
        if (centimos >= 100)
        {
            enteros += 1;
            centimos = 0;
        }

        string parteEntera = ConvertirEnteroALetras(enteros);
        // For example, 21 becomes "VEINTIUN EUROS" and 1 becomes "UN EURO".
        string resultado = ApocoparUno(parteEntera) + " " + (enteros == 1 ? "EURO" : "EUROS");

        if (centimos > 0)
        {
            string parteCent = ApocoparUno(ConvertirGrupoALetras(centimos));
            resultado += " CON " + parteCent + " " + (centimos == 1 ? "CENTIMO" : "CENTIMOS");
        }

        // "MENOS" is only added when something non-zero remains, so −0.001 prints "CERO EUROS".
        return negativo && (enteros > 0 || centimos > 0) ? "MENOS " + resultado : resultado;
    }

    private static bool CumpleCondicionCompuesta(
        LegacyTextField text,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows,
        int numeroPagina)
    {
        string expresion = text.ConditionExpression?.Trim() ?? string.Empty;
        // Simple conditions without '&' or @Pagina go straight to CumpleCondicion.
        if (!expresion.Contains('&') && !expresion.Contains("@Pagina", StringComparison.OrdinalIgnoreCase))
            return CumpleCondicion(text, currentRows);

        // "campo = valor & @Pagina <> 1": necesita pagina y filas a la vez, asi que se trocea.
        string[] partes = expresion.Split('&', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (string parte in partes)
        {
            if (parte.StartsWith("@Pagina", StringComparison.OrdinalIgnoreCase))
            {
                string valor = parte["@Pagina".Length..].Trim();
                bool distinto = valor.StartsWith("<>", StringComparison.Ordinal);
                // The operator characters are stripped before parsing; a page part with no valid
                // integer is ignored, so it does not block printing.
                if (!int.TryParse(valor.TrimStart('<', '>', '=').Trim(),
                                  System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out int num))
                    continue;
                bool coincide = numeroPagina == num;
                if (distinto ? coincide : !coincide) return false;
                continue;
            }

            // Each field part is checked through a temporary text field carrying the original
            // group and field, so an unqualified name resolves in the element's own group.
            if (!CumpleCondicion(new LegacyTextField
            {
                GroupName = text.GroupName,
                FieldOrText = text.FieldOrText,
                ConditionExpression = parte,
            }, currentRows)) return false;
        }
        return true;
    }

    private static bool CumpleCondicion(LegacyTextField text, Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        string expresion = text.ConditionExpression?.Trim() ?? string.Empty;
        // An empty condition, or one with no '=' or '<>' operator, lets the element print.
        if (expresion.Length == 0) return true;

        // '<>' is checked before '=' so that "a <> b" is not split at a lone '='.
        string operador = expresion.Contains("<>", StringComparison.Ordinal)
            ? "<>"
            : expresion.Contains('=')
                ? "="
                : string.Empty;
        if (operador.Length == 0) return true;

        int indice = expresion.IndexOf(operador, StringComparison.Ordinal);
        string campo = expresion[..indice].Trim();
        // Surrounding quotes are stripped from the expected value, so 'ES' and "ES" both compare
        // as ES.
        string esperado = expresion[(indice + operador.Length)..].Trim().Trim('\'', '"');
        if (campo.Length == 0) return true;

        string groupName = text.GroupName;
        // A qualified name such as "Cli.Pais" reads from group Cli instead of the element's group.
        if (campo.Contains('.'))
        {
            var partes = campo.Split('.', 2);
            groupName = partes[0];
            campo = partes[1];
        }

        object? raw = ResolveGroupField(groupName, campo, currentRows);
        // Fechas en formato europeo dd/MM/yyyy, no el ToString() de CultureInfo.CurrentCulture.
        string valorLeido = raw is DateTime dt
            ? dt.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        bool coincide = string.Equals(valorLeido.Trim(), esperado, StringComparison.OrdinalIgnoreCase);
        bool resultadoCondicion = operador == "<>" ? !coincide : coincide;

        // Every evaluated condition, with its outcome, is appended to the condition diagnostic
        // file.
        EscribirLogCondicion($"Grupo='{groupName}' CampoCondicion='{campo}' Condicion='{expresion}' " +
            $"ValorLeido='{valorLeido}' Esperado='{esperado}' Operador='{operador}' " +
            $"-> Resultado={(resultadoCondicion ? "SE IMPRIME" : "NO se imprime")} " +
            $"(CampoDestino={text.GroupName}.{text.FieldOrText})");

        return resultadoCondicion;
    }

    private static void EscribirLogCondicion(string texto)
    {
        try
        {
            string ruta = System.IO.Path.Combine(AppContext.BaseDirectory, "diagnostico_impresion_condicion.txt");
            System.IO.File.AppendAllText(ruta,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [IMPRESION CONDICION] {texto}{Environment.NewLine}");
        }
        catch { /* diagnóstico no debe romper la impresión */ }
    }

    private static object? ResolveGroupField(
        string groupName,
        string fieldName,
        Dictionary<string, IReadOnlyDictionary<string, object?>> currentRows)
    {
        // A group with no current row yields null, which formats as empty text.
        if (currentRows.TryGetValue(groupName, out IReadOnlyDictionary<string, object?>? row))
        {
            return GetValue(row, fieldName);
        }

        return null;
    }

    private static object? GetValue(IReadOnlyDictionary<string, object?> row, string fieldName)
    {
        // The first lookup uses the row's own key comparer; if that fails, every key is compared
        // ignoring case against the full name and its last dot segment. For example,
        // "Factura.Total" matches a key "total".
        if (row.TryGetValue(fieldName, out object? value)) return value;

        string fieldOnly = fieldName.Contains('.') ? fieldName.Split('.').Last() : fieldName;
        foreach (KeyValuePair<string, object?> pair in row)
        {
            if (string.Equals(pair.Key, fieldOnly, StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Key, fieldName, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Common numeric types convert directly; anything else is parsed as invariant text with
    /// NumberStyles.Any. For example, long 5 parses as 5, "1,234.5" as 1234.5, and unparseable text
    /// as 0.
    /// </summary>
    private static decimal ToDecimal(object? value)
    {
        if (value is null) return 0m;
        if (value is decimal d) return d;
        if (value is int i) return i;
        if (value is double db) return (decimal)db;
        if (value is float fl) return (decimal)fl;

        return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// Null prints empty. The shared quantity formatter is tried first and wins when it returns
    /// text; otherwise dates print as dd/MM/yyyy, and decimals and floating-point values print with
    /// two decimals and group separators in the current culture.
    /// </summary>
    private string FormatValue(object? value, string format)
    {
        if (value is null) return string.Empty;

        if (SolvaDor.Shared.Formatting.FormatoDeCampoDeImpreso.FormatearSiEsCantidad(
                value,
                format,
                _decimalesCantidad,
                CultureInfo.CurrentCulture) is { } cantidadFormateada)
        {
            return cantidadFormateada;
        }

        if (value is DateTime dt) return dt.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        if (value is decimal dec) return dec.ToString("N2", CultureInfo.CurrentCulture);
        if (value is double dbl) return dbl.ToString("N2", CultureInfo.CurrentCulture);
        if (value is float flt) return flt.ToString("N2", CultureInfo.CurrentCulture);

        return NormalizeLegacyText(Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty);
    }

    private static string NormalizeLegacyText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // Only text containing Ã, Â or the replacement character is repaired: it is re-read by
        // turning its characters back into Latin-1 bytes and decoding them as strict UTF-8.
        if (text.Contains('Ã') || text.Contains('Â') || text.Contains('�'))
        {
            try
            {
                byte[] latin1Bytes = Encoding.Latin1.GetBytes(text);
                // The strict decoder throws on invalid byte sequences; the catch then keeps the
                // original text.
                string repaired = new UTF8Encoding(false, true).GetString(latin1Bytes);
                if (!string.IsNullOrWhiteSpace(repaired))
                {
                    // Any replacement characters left after decoding are removed.
                    return repaired.Replace("�", string.Empty);
                }
            }
            catch
            {
                // Si el maquillaje falla, mejor pintar el texto original antes que perder el campo.
            }
        }

        return text;
    }
}
