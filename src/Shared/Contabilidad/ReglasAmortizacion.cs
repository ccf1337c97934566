using System.Globalization;

namespace SolvaDor.Shared.Contabilidad;

/// <summary>
/// Las reglas de la amortización, sin base de datos ni pantalla: que se pueda calcular sin
/// ejecutar el programa y se <b>vea</b> en una prueba.
/// </summary>
public static class ReglasAmortizacion
{
    /// <summary>
    /// Redondeo a céntimo. <c>AwayFromZero</c> y no <c>ToEven</c>: los medios se alejan del cero.
    /// </summary>
    public static decimal Redondear(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Si el Debe y el Haber de las líneas, redondeados a céntimo, suman lo mismo. Sin líneas,
    /// cuadra. Devuelve además las dos sumas.
    /// </summary>
    public static bool Cuadra(IReadOnlyList<ApunteCalculado>? lineas, out decimal debe, out decimal haber)
    {
        debe = 0m;
        haber = 0m;
        // A null list counts as balanced with both sums at zero, the same as an empty one.
        if (lineas is null)
        {
            return true;
        }

        foreach (var l in lineas)
        {
            debe += l.Debe;
            haber += l.Haber;
        }

        // Each sum is rounded only after the loop, so sub-cent amounts across lines can still make
        // it balance: 0.004 + 0.004 in the Debe rounds to 0.01 against a 0.01 Haber.
        debe = Redondear(debe);
        haber = Redondear(haber);
        return debe == haber;
    }

    /// <summary>
    /// Lo que le dice a quien está asentando por qué no: <b>cuánto sobra y por dónde</b>.
    /// Vacío si cuadra.
    /// </summary>
    public static string ExplicarDescuadre(IReadOnlyList<ApunteCalculado> lineas)
    {
        // A null list gives an empty message, because Cuadra treats null as balanced.
        if (Cuadra(lineas, out var debe, out var haber))
        {
            return "";
        }

        return string.Format(CultureInfo.CurrentCulture,
            "El asiento no cuadra: el Debe suma {0:N2} y el Haber {1:N2} (sobran {2:N2} en el {3}). "
            + "No se genera: un asiento descuadrado en los libros se descubre al cuadrar el ejercicio, meses después.",
            debe, haber, Math.Abs(debe - haber), debe > haber ? "Debe" : "Haber");
    }

    /// <summary>
    /// Los huecos que tiene el activo para poderse asentar, en el lenguaje de mesa de
    /// trabajo. Vacía si está completo <b>y</b> hay una dotación con la que trabajar.
    /// </summary>
    public static IReadOnlyList<string> LoQueFaltaParaAsentarLaDotacion(
        DatosDelActivo activo, decimal dotacion)
    {
        if (activo is null)
        {
            throw new ArgumentNullException(nameof(activo));
        }

        var falta = new List<string>();
        if (string.IsNullOrWhiteSpace(activo.SubDotacion))
        {
            falta.Add("la cuenta de Dotación (el gasto del año, grupo 68)");
        }

        if (string.IsNullOrWhiteSpace(activo.SubAmortizacion))
        {
            falta.Add("la cuenta de Amortización Acumulada (grupo 28)");
        }

        // The amount is checked rounded, so 0.004 counts as zero and is reported missing even
        // though it is positive.
        if (Redondear(dotacion) <= 0m)
        {
            falta.Add("una dotación mayor que cero");
        }

        return falta;
    }

    /// <summary>
    /// El asiento de la dotación de un año y de un activo, ya cuadrado: <c>Debe</c> la
    /// dotación en la cuenta de gasto y <c>Haber</c> la misma cifra en la de la amortización
    /// acumulada.
    ///
    /// <para>Lista vacía si no hay con qué asentar: no se inventa una cuenta de gasto ni se
    /// deja creada una línea a medias. Lo que falta lo dice
    /// <see cref="LoQueFaltaParaAsentarLaDotacion"/>, para decirlo con la misma frase.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ApunteCalculado> ApuntesDeLaDotacion(DatosDelActivo activo, decimal dotacion)
    {
        if (activo is null)
        {
            throw new ArgumentNullException(nameof(activo));
        }

        // The amount is rounded before the check, so both lines carry exactly the same cent figure
        // and the entry balances by construction.
        var d = Redondear(dotacion);
        // Any missing item returns an empty list rather than a partial one. The reason is left to
        // the companion method, so the wording stays the same.
        if (LoQueFaltaParaAsentarLaDotacion(activo, d).Count > 0)
        {
            return Array.Empty<ApunteCalculado>();
        }

        var descripcion = "Amortización " + activo.CodInventario + " - " + activo.Concepto;
        return new[]
        {
            new ApunteCalculado { Cuenta = activo.SubDotacion, Descripcion = descripcion, Debe = d, Haber = 0m },
            new ApunteCalculado { Cuenta = activo.SubAmortizacion, Descripcion = descripcion, Debe = 0m, Haber = d },
        };
    }

    /// <summary>
    /// Las tres cifras del activo redondeadas, que es como se compara todo lo que sigue.
    /// </summary>
    public static (decimal Compra, decimal Amortizado, decimal Baja) ImportesRedondeados(DatosDelActivo activo)
    {
        if (activo is null)
        {
            throw new ArgumentNullException(nameof(activo));
        }

        return (Redondear(activo.ImpCompra), Redondear(activo.ImpAmortizado), Redondear(activo.ImpBaja));
    }

    /// <summary>
    /// Lo que queda en los libros por este activo: lo que costó menos lo que se ha
    /// amortizado hasta ahora.
    /// </summary>
    public static decimal ValorNetoContable(DatosDelActivo activo)
    {
        var (compra, amortizado, _) = ImportesRedondeados(activo);
        // This is computed from the rounded figures. Cost 1000.005 and depreciated 400 give
        // 600.01, not 600.005.
        return compra - amortizado;
    }

    /// <summary>
    /// Lo que la baja <b>deja</b> en la cuenta de pérdidas y ganancias: lo que costó,
    /// menos lo que se había amortizado, menos lo que se recibe a cambio.
    ///
    /// <para>Positivo es una pérdida, cero es una baja limpia y negativo es un beneficio: el signo
    /// va por las cifras y no se le pone a mano.
    /// </para>
    /// </summary>
    public static decimal PerdidaDeLaBaja(DatosDelActivo activo)
    {
        var (compra, amortizado, baja) = ImportesRedondeados(activo);
        // Example: cost 1000, depreciated 600, received 300 gives 100, a loss. Received 500
        // instead gives -100, a gain.
        return compra - amortizado - baja;
    }

    /// <summary>
    /// Lo que le falta a una baja para poderse asentar. Vacía si está completa.
    /// </summary>
    public static IReadOnlyList<string> LoQueFaltaParaAsentarLaBaja(
        DatosDelActivo activo, string? cuentaDelCobro, string? cuentaDePerdidasOBeneficios)
    {
        if (activo is null)
        {
            throw new ArgumentNullException(nameof(activo));
        }

        var falta = new List<string>();
        if (string.IsNullOrWhiteSpace(activo.SubInmovilizado))
        {
            falta.Add("la cuenta de Inmovilizado del activo (grupo 2), que es la que se da de baja");
        }

        var (compra, amortizado, baja) = ImportesRedondeados(activo);
        // The depreciation account is required only when something has been depreciated, because
        // it is the only case that writes a line to it.
        if (amortizado > 0m && string.IsNullOrWhiteSpace(activo.SubAmortizacion))
        {
            falta.Add("la cuenta de Amortización Acumulada (grupo 28): este activo lleva "
                + amortizado.ToString("N2", CultureInfo.CurrentCulture) + " amortizados y hay que cancelarlos");
        }

        // El cobro solo se pide cuando hay importe: una baja a cero (rotura, donación sin
        // reconocimiento) no necesita cuenta de tesorería y pedírsela bloquearía el asiento sin
        // motivo. Si hay importe, hay que decir dónde ha entrado.
        if (baja > 0m && string.IsNullOrWhiteSpace(cuentaDelCobro))
        {
            falta.Add("la cuenta del cobro: has puesto un importe de baja de "
                + baja.ToString("N2", CultureInfo.CurrentCulture)
                + " y hay que decir dónde ha entrado ese dinero (caja, banco o el cliente que lo debe)");
        }

        // The same figure is computed again in ApuntesDeLaBaja, so the account asked for here
        // matches the line written there.
        var l = PerdidaDeLaBaja(activo);
        // The label depends on the sign: positive asks for the loss account and negative for the
        // gain account.
        if (l != 0m && string.IsNullOrWhiteSpace(cuentaDePerdidasOBeneficios))
        {
            falta.Add("la cuenta de " + (l > 0m ? "pérdidas (671)" : "beneficios (771)")
                + ": hay " + Math.Abs(l).ToString("N2", CultureInfo.CurrentCulture)
                + " de diferencia entre lo que el bien valía en los libros y lo que has recibido");
        }

        return falta;
    }

    /// <summary>
    /// El asiento de la baja, ya cuadrado: lo que se cancela de la amortización, lo que entra
    /// en tesorería y el bien fuera. Una pérdida va al <c>Debe</c> y un beneficio al <c>Haber</c>.
    ///
    /// <para>Lista vacía si no hay con qué asentar o si no cuadra. Lo que falta lo dice
    /// <see cref="LoQueFaltaParaAsentarLaBaja"/>, para decirlo con la misma frase.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ApunteCalculado> ApuntesDeLaBaja(
        DatosDelActivo activo, string? cuentaDelCobro, string? cuentaDePerdidasOBeneficios)
    {
        if (activo is null)
        {
            throw new ArgumentNullException(nameof(activo));
        }

        // Building the entry requires that nothing is missing, which is what makes the
        // null-forgiving account accesses below hold.
        if (LoQueFaltaParaAsentarLaBaja(activo, cuentaDelCobro, cuentaDePerdidasOBeneficios).Count > 0)
        {
            return Array.Empty<ApunteCalculado>();
        }

        var descripcion = "Baja " + activo.CodInventario + " - " + activo.Concepto;
        var lineas = new List<ApunteCalculado>();

        // Debe lines: depreciation + received + loss. Haber lines: cost + gain. With loss = cost -
        // depreciation - received, both sides equal the cost.
        var (compra, amortizado, baja) = ImportesRedondeados(activo);

        // La amortización acumulada tiene saldo acreedor: se cancela cargándola en el Debe.
        if (amortizado > 0m)
        {
            lineas.Add(new ApunteCalculado
            {
                Cuenta = activo.SubAmortizacion!, Descripcion = "Cancelación amort.acum. " + descripcion, Debe = amortizado,
            });
        }

        if (baja > 0m)
        {
            lineas.Add(new ApunteCalculado
            {
                Cuenta = (cuentaDelCobro ?? "").Trim(), Descripcion = "Cobro por la " + descripcion, Debe = baja,
            });
        }

        var perdida = PerdidaDeLaBaja(activo);
        if (perdida > 0m)
        {
            lineas.Add(new ApunteCalculado
            {
                Cuenta = (cuentaDePerdidasOBeneficios ?? "").Trim(), Descripcion = "Pérdida en la " + descripcion, Debe = perdida,
            });
        }
        else if (perdida < 0m)
        {
            lineas.Add(new ApunteCalculado
            {
                Cuenta = (cuentaDePerdidasOBeneficios ?? "").Trim(), Descripcion = "Beneficio en la " + descripcion, Haber = -perdida,
            });
        }

        // El Inmovilizado es deudor: la baja baja su saldo acreditándolo. Si va al Debe, sube.
        lineas.Add(new ApunteCalculado
        {
            Cuenta = activo.SubInmovilizado!, Descripcion = "Baja del inmovilizado " + descripcion, Haber = compra,
        });

        // This is a final check. If it fails, an empty list is returned rather than an unbalanced
        // entry.
        return Cuadra(lineas, out _, out _) ? lineas : Array.Empty<ApunteCalculado>();
    }

    /// <summary>
    /// Lo que quedaría de la amortización al <b>deshacer</b> una pasada, o <c>null</c> si no
    /// se puede dar por cierto.
    ///
    /// <para>Solo se deshace la última pasada. Lo que se deshace es la suma de las dotaciones
    /// con la misma fecha contable; lo que queda, lo amortizado menos eso, con la fecha de la
    /// última dotación anterior. Si no hay nada que deshacer, si quedaría un negativo o si
    /// queda algo sin ninguna dotación anterior que lo respalde, <c>null</c>.
    /// </para>
    /// </summary>
    /// <param name="dotaciones">
    /// Los apuntes de gasto de <b>este activo</b>: la fecha contable y el importe de cada uno.
    /// </param>
    public static (decimal Quedaria, DateTime? UltimaQueQueda, decimal PorDeshacer)? ComoQuedaAlDeshacer(
        decimal amortizadoAhora, DateTime? ultimaFecha, DateTime fechaADeshacer,
        IReadOnlyCollection<(DateTime Fecha, decimal Dot)>? dotaciones)
    {
        // Con hora y sin ella es el mismo día.
        if (ultimaFecha?.Date != fechaADeshacer.Date || dotaciones is null)
        {
            // An undo is refused unless the date being undone is the last recorded date. Only the
            // date part is compared.
            return null;
        }

        var porDeshacer = 0m;
        DateTime? ultimaQueQueda = null;
        foreach (var (fecha, dot) in dotaciones)
        {
            if (fecha.Date == fechaADeshacer.Date)
            {
                porDeshacer += dot;
            }
            else if (fecha.Date < fechaADeshacer.Date && (ultimaQueQueda is null || fecha.Date > ultimaQueQueda))
            {
                // This keeps the latest date strictly before the one being undone. Dotations after
                // that date are ignored.
                ultimaQueQueda = fecha.Date;
            }
        }

        // If nothing was posted on that date, there is nothing to undo.
        if (porDeshacer <= 0m)
        {
            return null;
        }

        var quedaria = Redondear(amortizadoAhora) - Redondear(porDeshacer);
        // Null if the result would be negative, or if depreciation would remain with no earlier
        // dotation to back it. Exactly zero is allowed with no earlier date.
        return quedaria < 0m || (quedaria > 0m && ultimaQueQueda is null) ? null : (quedaria, ultimaQueQueda, Redondear(porDeshacer));
    }

    /// <summary>
    /// Los meses en que se amortiza con un porcentaje anual, redondeados al entero más cercano.
    /// Sin porcentaje, cero; del 100 % en adelante, 12; y nunca más de 1200.
    /// </summary>
    public static int MesesDesdePorcentaje(decimal porcentajeAnual)
    {
        if (porcentajeAnual <= 0m)
        {
            return 0; // sin tipo no hay plazo que contar
        }

        if (porcentajeAnual >= 100m)
        {
            return 12;
        }

        // Example: 25 % gives 100/25*12 = 48 months. 0.5 % gives 2400, which is capped at 1200.
        var meses = 100m / porcentajeAnual * 12m;
        // Halves round away from zero, the same rule Redondear applies to cents.
        return meses > 1200m ? 1200 : (int)Math.Round(meses, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// El porcentaje anual de un plazo en meses, redondeado a dos decimales. Cero sin meses.
    /// </summary>
    public static decimal PorcentajeDesdeMeses(int meses) =>
        meses > 0 ? Redondear(1200m / meses) : 0m;

    /// <summary>
    /// Si el porcentaje y los meses se contradicen: los meses que salen del porcentaje se
    /// apartan en más de uno de los que se han puesto. <paramref name="explicacion"/> dice por qué.
    /// </summary>
    public static bool PorcentajeYMesesSeContradicen(decimal porcentajeAnual, int meses, out string explicacion)
    {
        explicacion = "";
        // A figure that is zero or negative is treated as not given, so there is nothing to
        // contradict.
        if (porcentajeAnual <= 0m || meses <= 0)
        {
            return false;
        }

        var mesesUnitarios = MesesDesdePorcentaje(porcentajeAnual);
        // A difference of one month is tolerated because of rounding in MesesDesdePorcentaje. For
        // example, 15 % gives 80 months, and 79 or 81 pass.
        if (Math.Abs(mesesUnitarios - meses) <= 1)
        {
            return false;
        }

        var porUnitario = PorcentajeDesdeMeses(meses);
        explicacion = string.Format(CultureInfo.CurrentCulture,
            "El {0:N2} % y los {1} meses no dicen lo mismo: al {0:N2} % se amortizaría en {2} meses, y al amortizar en {1} meses el porcentaje real es el {3:N2} %. Manda el plazo en MESES, que es con lo que el programa calcula. Corrige la cifra que esté mal.",
            porcentajeAnual, meses, mesesUnitarios, porUnitario);
        return true;
    }
}
