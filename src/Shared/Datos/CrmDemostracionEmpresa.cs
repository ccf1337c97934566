namespace SolvaDor.Shared.Datos;

/// <summary>
/// Oportunidades inventadas para enseñar el CRM a una empresa nueva.
///
/// El CRM se entiende de verdad con muchas oportunidades: el embudo, los
/// vendedores, la rueda de seguimiento y, sobre todo, las estadísticas
/// necesitan materia para contar.
///
/// Se parte de la cartera de clientes que se recibe: sólo se inventa la
/// parte que depende del tiempo (en qué estado está una oportunidad y
/// cuándo se cerró), porque el estado condiciona la fecha.
/// </summary>
public static class CrmDemostracionEmpresa
{
    /// <summary>Estados que no se cierran: son los que aparecen en el
    /// embudo y los que tienen o no tienen "próxima acción".</summary>
    public static readonly string[] EstadosAbiertos =
    {
        "LEAD",
        "CONTACTADO",
        "REUNION",
        "PRESUPUESTO",
        "NEGOCIACION",
    };
    public const string EstadoGanado = "GANADO";
    public const string EstadoPerdido = "PERDIDO";

    /// <summary>Cuántas se inventan: abiertas, ganadas, perdidas y las
    /// perdidas antiguas.</summary>
    public const int CuantasOportunidades = 26;

    /// <summary>Oportunidades abiertas sin "próxima acción".</summary>
    public const int SinProximaAccion = 4;

    /// <summary>De las que sí llevan, cuántas quedaron sin tocar: enseña el
    /// aviso de "sin movimiento desde hace semanas".</summary>
    public const int ActividadesVencidas = 3;

    // Los trabajos de un distribuidor de agua de riego: bombas, depósitos,
    // programadores, instalaciones para horticultura. Títulos y observaciones
    // completos, como en el resto de la demo.
    private static readonly (string Titulo, string Observaciones)[] Encargos =
    {
        ("Renovación del riego del campo norte", "Sustituir la instalación de 2014, unos 2.400 m²."),
        ("Instalación de riego por goteo en invernadero", "Dos invernaderos nuevos, con programador."),
        ("Mantenimiento anual de la red de riego", "Contrato de revisión trimestral."),
        ("Bombeo para la balsa de la finca", "Bomba sumergible y cuadro eléctrico."),
        ("Programadores para los jardines del polígono", "Seis zonas, control centralizado."),
        ("Depósito de 10.000 litros y accesorios", "Incluye montaje y conexión."),
        ("Red de aspersión para el campo de fútbol", "Pendiente de medición en obra."),
        ("Sustitución de tuberías de la nave", "Hay que ir por el falso techo."),
        ("Sistema de filtrado para el pozo", "El agua trae mucha arena."),
        ("Riego de la zona ajardinada del hotel", "Obra nueva, entrega en primavera."),
        ("Automatización del riego de los viveros", "Con sondas de humedad."),
        ("Ampliación de la instalación del almacén", "Dos tomas más y un contador."),
        ("Recambios y repuestos para la temporada", "Pedido anual de campaña."),
    };

    private static readonly string[] Origenes =
    {
        "REFERIDO",
        "WEB",
        "CLIENTE",
        "LLAMADA",
        "EVENTO",
        "CAMPANA",
        "",  // Unas cuantas sin origen: es real y se ve en el filtro.
    };

    // En las perdidas: hay de varios sitios y de todos los motivos, para
    // que el análisis de por qué se pierden no salga con una o dos barras.
    private static readonly string[] Motivos =
    {
        "PRECIO",
        "COMPETENCIA",
        "APLAZADO",
        "NORESPONDE",
        "NOINTERESA",
        "PRECIO",  // Dos veces a propósito.
    };

    private static readonly string[] Competidores =
    {
        "RiegosEjemplo", "AguaModelo", "", "CampoDemo", "", "RiegosEjemplo",
    };

    /// <summary>
    /// Builds 26 opportunities in fixed order: 12 open (by stage), 7 won, 5 lost, 2 old lost. The
    /// shared counter n drives client, job, amount, origin and competitor, so the same inputs
    /// always give the same list. Returns an empty list when there are no client codes; null
    /// representatives means no representative anywhere.
    /// </summary>
    public static IReadOnlyList<OportunidadDemostracion> Generar(
        IReadOnlyList<string> codigosDeCliente,
        IReadOnlyList<string> representantes,
        string usuarioPrincipal,
        string otroUsuario,
        DateTime hoy)
    {
        ArgumentNullException.ThrowIfNull(codigosDeCliente);
        if (codigosDeCliente.Count == 0)
            return Array.Empty<OportunidadDemostracion>();

        var reps = representantes?.ToList() ?? new List<string>();
        // A blank main user falls back to "DEMO"; a blank second user falls back to the main one,
        // so every opportunity has an owner.
        var usuario = string.IsNullOrWhiteSpace(usuarioPrincipal) ? "DEMO" : usuarioPrincipal.Trim();
        var otro = string.IsNullOrWhiteSpace(otroUsuario) ? usuario : otroUsuario.Trim();

        var lista = new List<OportunidadDemostracion>();
        int n = 0;

        // Los clientes se reparten por turnos: cuando todos tienen la suya
        // se vuelve al principio.
        string Cliente() => codigosDeCliente[n % codigosDeCliente.Count];

        // Qué estado, con qué probabilidad, cuántas y hace cuántos días se
        // dieron de alta. Los estados más tempranos son los más recientes.
        var etapas = new[]
        {
            ("LEAD", 10m, 3, 12),
            ("CONTACTADO", 20m, 2, CuantasOportunidades),
            ("REUNION", 40m, 2, 45),
            ("PRESUPUESTO", 60m, 3, 70),
            ("NEGOCIACION", 80m, 2, 95),
        };

        // The stage table's counts add up to 12 open opportunities. Within a stage each extra one
        // is registered 9 days earlier, e.g. the third LEAD is 12 + 2·9 = 30 days old.
        foreach (var (estado, probabilidad, cuantas, diasDesdeAlta) in etapas)
        {
            for (int i = 0; i < cuantas; i++)
            {
                // Los encargos se reparten por turnos, que ya vienen revueltos
                // entre estados distintos.
                var (titulo, observaciones) = Encargos[n % Encargos.Length];
                var alta = hoy.AddDays(-(diasDesdeAlta + i * 9));

                // Validity is 45, 60, 75 or 90 days after registration, cycling with n.
                var vigenteHasta = alta.AddDays(45 + (n % 4) * 15);

                lista.Add(new OportunidadDemostracion(
                    Cliente(),
                    titulo,
                    observaciones,
                    estado,
                    ImporteDe(n),
                    probabilidad,
                    alta,
                    vigenteHasta,
                    null,
                    n % 5 == 0 ? otro : usuario,
                    Rep(3),
                    Origenes[n % Origenes.Length],
                    n % 7 == 0 ? 2 : 0,
                    "",
                    Competidores[n % Competidores.Length],
                    false,
                    i == 1 ? alta.AddDays(3) : hoy.AddDays(-(n % 9))));
                // n must advance after each add: every modulo pick and the local Rep read it, so
                // moving this increment shifts all the rotations.
                n++;
            }
        }

        // Las ganadas: repartidas en el tiempo, para que la conversión por
        // meses tenga varios valores y no quede plana.
        int[] diasAtras = { 20, 55, 110, 160, 240, 400, 520 };
        foreach (int atras in diasAtras)
        {
            var (titulo, observaciones) = Encargos[n % Encargos.Length];
            // Registration falls 40 to 68 days before the close (40 plus 0–4 steps of 7); with
            // atras = 20 and n = 12 that is 20 + 40 + 14 = 74 days ago.
            var alta = hoy.AddDays(-(atras + 40 + (n % 5) * 7));
            var cerrada = hoy.AddDays(-atras);

            lista.Add(new OportunidadDemostracion(
                Cliente(),
                titulo,
                observaciones,
                EstadoGanado,
                ImporteDe(n),
                100m,
                alta,
                cerrada.AddDays(-5),
                cerrada,
                n % 4 == 0 ? otro : usuario,
                Rep(2),
                Origenes[n % Origenes.Length],
                0,
                "",
                "",
                false,
                cerrada));
            n++;
        }

        // Y las perdidas, menos que las ganadas, cada una con su motivo.
        int[] perdidaAtras = { 35, 80, 150, 300, 430 };
        foreach (int atras in perdidaAtras)
        {
            var (titulo, observaciones) = Encargos[n % Encargos.Length];
            // Lost ones are registered 50, 61 or 72 days before closing, depending on n % 3.
            var alta = hoy.AddDays(-(atras + 50 + (n % 3) * 11));
            var cerrada = hoy.AddDays(-atras);

            lista.Add(new OportunidadDemostracion(
                Cliente(),
                titulo,
                observaciones,
                EstadoPerdido,
                ImporteDe(n),
                0m,
                alta,
                cerrada.AddDays(-8),
                cerrada,
                usuario,
                Rep(3),
                Origenes[n % Origenes.Length],
                0,
                Motivos[n % Motivos.Length],
                Competidores[n % Competidores.Length],
                false,
                cerrada));
            n++;
        }

        // Dos perdidas antiguas, sin representante ni competidor.
        int[] viejasAtras = { 480, 610 };
        foreach (int atras in viejasAtras)
        {
            var (titulo, observaciones) = Encargos[n % Encargos.Length];
            // These two are the only ones created with the flag set to true, and they get no
            // representative or competitor.
            var alta = hoy.AddDays(-(atras + 60));
            var cerrada = hoy.AddDays(-atras);

            lista.Add(new OportunidadDemostracion(
                Cliente(),
                titulo + " (del año pasado)",
                observaciones,
                EstadoPerdido,
                ImporteDe(n),
                0m,
                alta,
                cerrada.AddDays(-10),
                cerrada,
                usuario,
                "",
                Origenes[n % Origenes.Length],
                0,
                Motivos[n % Motivos.Length],
                "",
                true,
                cerrada));
            n++;
        }

        return lista;

        // Gives a representative only when n is a multiple of the step, e.g. Rep(3) at n = 0, 3,
        // 6…, so most opportunities have none. Because it reads n, it must be called before the
        // n++ of its loop.
        string Rep(int cada) => reps.Count == 0 || n % cada != 0 ? "" : reps[n % reps.Count];
    }

    // Entre unos cientos y unas decenas de miles de euros: un sistema de
    // riego pequeño, una nave de hortícola, una instalación grande.
    private static decimal ImporteDe(int n)
    {
        decimal[] importes =
        {
            1850m, 3400m, 920m, 12600m, 5750m, 2480m, 8300m, 1500m, 24900m, 4100m,
        };
        // Adds 0 to 210 in steps of 35 so repeated base amounts still differ: n = 10 gives 1850 +
        // 3·35 = 1955.
        return importes[n % importes.Length] + (n % 7) * 35m;
    }

    // Qué se hizo y qué queda por hacer en cada oportunidad.
    //
    // Las primeras abiertas se dejan sin nada: son las que no tienen
    // "próxima acción". Las demás llevan un primer contacto hecho y una
    // acción pendiente, y las primeras de ellas quedan ya vencidas.
    //
    // Las ganadas llevan la firma del pedido el día del cierre.

    public static IReadOnlyList<ActividadDemostracion> GenerarActividades(
        IReadOnlyList<OportunidadDemostracion> oportunidades, string usuarioPrincipal, DateTime hoy)
    {
        ArgumentNullException.ThrowIfNull(oportunidades);

        var usuario = string.IsNullOrWhiteSpace(usuarioPrincipal) ? "DEMO" : usuarioPrincipal.Trim();
        var lista = new List<ActividadDemostracion>();

        var abiertas = new List<int>();
        for (int i = 0; i < oportunidades.Count; i++)
            if (EstadosAbiertos.Contains(oportunidades[i].IdEstado))
                abiertas.Add(i);

        // The open ones are taken in list order; the first four get no activity at all and show up
        // as lacking a next action. With fewer than five open ones, no activities are generated
        // for them.
        var calladas = abiertas.Skip(SinProximaAccion).ToList();
        int cuantasVencidas = 0;

        foreach (int pos in calladas)
        {
            var o = oportunidades[pos];
            lista.Add(new ActividadDemostracion(
                pos,
                o.CodCliente,
                "L",
                "Primer contacto con el cliente",
                "Se interesa por " + o.Titulo.ToLowerInvariant() + ".",
                o.FechaAlta.AddDays(1),
                o.FechaAlta.AddDays(1),
                true,
                o.FechaAlta.AddDays(1),
                0,
                usuario));

            // Only the first three of the remaining open ones are overdue, 2, 5 and 8 days ago;
            // the rest fall due 2, 6, 10… days ahead (the fourth at hoy + 2).
            bool vencida = cuantasVencidas < ActividadesVencidas;
            var fechaPrevista = vencida
                ? hoy.AddDays(-(2 + cuantasVencidas * 3))
                : hoy.AddDays(2 + (cuantasVencidas - ActividadesVencidas) * 4);

            // The first activity argument is the opportunity's position in the list passed in, so
            // the two lists must be kept in the same order when saved.
            lista.Add(new ActividadDemostracion(
                pos,
                o.CodCliente,
                vencida
                    ? "V"
                    : "L",
                vencida ? "Llamar para cerrar la visita" : "Enviar la propuesta revisada",
                vencida
                    ? "Quedó en contestar y no ha dicho nada."
                    : "Con los precios de este año.",
                hoy.AddDays(-1),
                fechaPrevista,
                false,
                null,
                vencida ? 2 : 0,
                usuario));

            cuantasVencidas++;
        }

        // Las ganadas se registran con la firma del pedido, hecha el día
        // del cierre.
        for (int pos = 0; pos < oportunidades.Count; pos++)
        {
            if (oportunidades[pos].IdEstado != EstadoGanado)
                continue;
            // A won one with no real close date gets its signature dated today.
            var cerrada = oportunidades[pos].FechaCierreReal ?? hoy;
            lista.Add(new ActividadDemostracion(
                pos,
                oportunidades[pos].CodCliente,
                "R",
                "Firma del pedido",
                "Aceptado el presupuesto.",
                cerrada,
                cerrada,
                true,
                cerrada,
                0,
                usuario));
        }

        return lista;
    }
}
