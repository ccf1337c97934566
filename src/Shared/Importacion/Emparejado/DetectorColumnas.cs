using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Lectura;
using SolvaDor.Shared.Importacion.Normalizacion;
using SolvaDor.Shared.Importacion.Proceso;

namespace SolvaDor.Shared.Importacion.Emparejado;

/// <summary>
/// POR QUÉ EXISTE. Es el auto-emparejado: la plataforma mira las columnas del fichero y
/// PROPONE qué es cada una, para que el cliente NO tenga que emparejar a mano cuando no
/// hace falta.
///
/// Dos señales:
///
///   1. EL TÍTULO. Se compara con los sinónimos de los campos del destino, normalizados
///      para comparar. Si coincide exacto, es seguro; si solo lo contiene, es probable.
///
///   2. EL CONTENIDO. Se mira qué hay dentro: si casi toda la columna tiene pinta de
///      email, de web, de IBAN, de NIF, de código postal, de teléfono, de calle o de
///      población conocida.
///
/// Si por título parece una cosa y por contenido otra que no es compatible, gana el
/// contenido; si son compatibles, manda el título.
/// </summary>
public static class DetectorColumnas
{
    /// <summary>Cuántas celdas de muestra se guardan por columna para analizarla. No todas:
    /// la autodetección tiene que ser instantánea.</summary>
    private const int MaximoMuestrasAnalisis = 200;

    /// <summary>Porcentaje de las muestras de la columna que tienen que encajar con un patrón
    /// para darlo por bueno. No el 100 %: en un fichero real siempre se cuela algún dato
    /// raro, y el 80 % aguanta eso.</summary>
    private const double UmbralContenido = 0.8;

    /// <summary>
    /// Propone las asignaciones del emparejado a partir del título de cada columna y de
    /// su contenido. Devuelve el EmparejadoColumnas con lo que dice y el análisis de cada
    /// columna (para que la pantalla le enseñe al cliente POR QUÉ se llegó a esa decisión
    /// y pueda cambiarla).
    /// </summary>
    public static ResultadoDeteccion Detectar(HojaCalculo hoja, DefinicionDestino destino,
                                              ISet<string>? poblacionesConocidas = null,
                                              int? filaTitulos = null)
    {
        int fila = filaTitulos ?? DetectorFilaTitulos.Detectar(hoja, destino.TodosLosSinonimos);
        var columnas = Analizar(hoja, fila);

        // TryAdd keeps the first field that declares a synonym. If two fields share one, the field
        // listed earlier in destino.Campos owns it.
        var porTituloNormalizado = new Dictionary<string, string>();
        foreach (var c in destino.Campos)
            foreach (var s in c.Sinonimos)
                porTituloNormalizado.TryAdd(Normalizar.ParaComparar(s), c.Clave);

        // Propuestas de COLUMNA por título y por contenido. Las de EXTRACCIÓN
        // (dirección / CP+población) se deciden APARTE.
        var propuestas = new List<(int indice, string campo, Confianza confianza, string motivo, ModoAsignacion modo)>();
        var extracciones = new List<(int indice, string tipo)>();

        foreach (var col in columnas)
        {
            // Empty columns stay in the result so the screen can list them, but they get no
            // proposal.
            if (col.Rellenas == 0) continue;
            var porTitulo = PorTitulo(Normalizar.ParaComparar(col.Titulo), porTituloNormalizado);
            var porContenido = PorContenido(col, poblacionesConocidas);
            var campoPorContenido = porContenido.campo;
            var tipoExtraccion = porContenido.extraccion;

            // Content may suggest a field this destination lacks, for example an IBAN in a
            // destination without Iban. That suggestion is discarded so the title, if any,
            // decides.
            if (campoPorContenido is not null && destino.Campo(campoPorContenido) is null)
                campoPorContenido = null;   // el destino no tiene ese campo (p. ej. es de proveedores)
            // Both extraction kinds need CodigoPostal in the destination. Without it, the column
            // is not split.
            if (tipoExtraccion is not null && destino.Campo("CodigoPostal") is null)
                tipoExtraccion = null;      // idem: sin CP no hay extracción posible

            // EXTRACCIÓN: solo si el título no dice nada o dice la dirección, el CP o la población.
            var extraer = tipoExtraccion is not null
                          && porTitulo.campo is null or "Direccion" or "Poblacion" or "CodigoPostal";

            // Extraction is decided before any title/content conflict. A column whose title says
            // nothing, or says address, postcode or town, is split rather than assigned whole.
            if (extraer)
            {
                extracciones.Add((col.Indice, tipoExtraccion!));
            }
            else if (porTitulo.campo is not null && campoPorContenido is not null
                     && porTitulo.campo != campoPorContenido && !SonCompatibles(porTitulo.campo, campoPorContenido))
            {
                // Title and content disagree in a way SonCompatibles does not allow, so content
                // wins. It is only Probable, because the title still argues against it.
                propuestas.Add((col.Indice, campoPorContenido, Confianza.Probable,
                    "el título dice «" + col.Titulo + "» pero el contenido parece " + destino.Campo(campoPorContenido)?.Etiqueta, ModoAsignacion.Columna));
            }
            else if (porTitulo.campo is not null)
            {
                // Título y contenido dicen lo mismo: es seguro.
                var confianza = campoPorContenido == porTitulo.campo ? Confianza.Segura : porTitulo.confianza;
                // Confidence rises to Segura only when content confirms the same field. Otherwise
                // the title's own Segura or Probable stands.
                propuestas.Add((col.Indice, porTitulo.campo, confianza,
                    "por el título «" + col.Titulo + "»", ModoAsignacion.Columna));
            }
            else if (campoPorContenido is not null)
            {
                propuestas.Add((col.Indice, campoPorContenido, Confianza.Probable,
                    "por el contenido (p. ej. «" + col.Muestras.FirstOrDefault() + "»)", ModoAsignacion.Columna));
            }
        }

        var emparejado = new EmparejadoColumnas { FilaTitulos = fila };
        var usadas = new HashSet<int>();
        // Por confianza de mayor a menor; a igual confianza, gana la columna de la izquierda.
        foreach (var p in propuestas.OrderByDescending(p => p.confianza).ThenBy(p => p.indice))
        {
            if (usadas.Contains(p.indice)) continue;
            var campo = p.campo;
            if (emparejado.De(campo) is not null)
            {
                // El campo ya lo tiene otra columna (con más confianza que esta, o más a
                // la izquierda). Si es un teléfono y está libre el otro, va ahí.
                if (campo == "Telefono" && emparejado.De("Telefono2") is null)
                    campo = "Telefono2";
                else
                    continue;
            }
            emparejado.Poner(Asignacion.DeColumna(campo, p.indice, p.confianza, p.motivo));
            usadas.Add(p.indice);
        }

        // EXTRACCIONES: una dirección entera con su CP y su población, o un «CP Población»
        // suelto que trae las dos cosas.
        foreach (var x in extracciones)
        {
            // This indexes by column number, which holds because Analizar adds exactly one entry
            // per column, in order from 0.
            var titulo = columnas[x.indice].Titulo;
            if (x.tipo == "direccion")
            {
                PonerSiLibre(emparejado, "Direccion", ModoAsignacion.ExtraerDireccion, x.indice,
                    "«" + titulo + "» trae la dirección completa: se separa la calle");
                PonerSiLibre(emparejado, "CodigoPostal", ModoAsignacion.ExtraerCodigoPostal, x.indice,
                    "se saca el CP del final de «" + titulo + "»");
                PonerSiLibre(emparejado, "Poblacion", ModoAsignacion.ExtraerPoblacion, x.indice,
                    "se saca la población del final de «" + titulo + "»");
            }
            else
            {
                PonerSiLibre(emparejado, "CodigoPostal", ModoAsignacion.ExtraerCodigoPostal, x.indice,
                    "«" + titulo + "» trae CP y población juntos: se separan");
                PonerSiLibre(emparejado, "Poblacion", ModoAsignacion.ExtraerPoblacion, x.indice,
                    "«" + titulo + "» trae CP y población juntos: se separan");
            }
        }

        // This runs last, so it only sees Nombre and Apellidos once both are settled. It acts only
        // when both are whole columns.
        AjustarPersonaFisica(emparejado);

        return new ResultadoDeteccion(emparejado, columnas);
    }

    /// <summary>Analiza cada columna de la hoja: título, muestras y cuántas celdas están rellenas.</summary>
    public static List<ColumnaAnalizada> Analizar(HojaCalculo hoja, int filaTitulos)
    {
        var resultado = new List<ColumnaAnalizada>();
        // Data starts on the row after the titles. With filaTitulos of -1 (no title row), every
        // row is data and titles fall back to "Columna X".
        var primeraFila = filaTitulos + 1;
        for (var numeroColumna = 0; numeroColumna < hoja.NumeroColumnas; numeroColumna++)
        {
            var muestras = new List<string>();
            var rellenas = 0;
            for (var fila = primeraFila; fila < hoja.Filas.Count; fila++)
            {
                var valor = Normalizar.Texto(hoja.Filas[fila][numeroColumna]);
                // Blank cells count neither as filled nor as samples, so the 80 % threshold is
                // measured over non-empty values only.
                if (valor.Length == 0) continue;
                rellenas++;
                // Only the first 200 non-empty cells are sampled, but rellenas still counts every
                // filled cell.
                if (muestras.Count < MaximoMuestrasAnalisis) muestras.Add(valor);
            }
            var titulo = filaTitulos >= 0 ? Normalizar.Texto(hoja.Celda(filaTitulos, numeroColumna)) : string.Empty;
            var letra = HojaCalculo.LetraColumna(numeroColumna);
            resultado.Add(new ColumnaAnalizada(numeroColumna, letra, titulo.Length > 0 ? titulo : "Columna " + letra, muestras, rellenas));
        }
        return resultado;
    }

    /// <summary>Propuesta por el título: exacto es seguro; si lo contiene (el sinónimo más largo), probable.</summary>
    private static (string? campo, Confianza confianza) PorTitulo(string tituloNorm, Dictionary<string, string> exactos)
    {
        if (tituloNorm.Length == 0)
            return (null, Confianza.Ninguna);

        if (exactos.TryGetValue(tituloNorm, out var exacto))
            return (exacto, Confianza.Segura);

        // Synonyms shorter than 4 characters are ignored for containment, since they would match
        // inside unrelated titles. Among the rest, the longest contained synonym wins, so a more
        // specific name beats a generic one.
        var contenido = exactos
            .Where(kv => kv.Key.Length >= 4 && tituloNorm.Contains(kv.Key))
            .OrderByDescending(kv => kv.Key.Length)
            .FirstOrDefault();
        // With no match, FirstOrDefault returns a default pair whose Value is null, which is what
        // this checks.
        if (contenido.Value is null)
            return (null, Confianza.Ninguna);

        return (contenido.Value, Confianza.Probable);
    }

    /// <summary>Propuesta por el contenido: mira las muestras de la columna.</summary>
    private static (string? campo, string? extraccion) PorContenido(
        ColumnaAnalizada col, ISet<string>? poblaciones)
    {
        var muestras = col.Muestras;
        if (muestras.Count == 0)
            return (null, null);

        // The division is safe because the empty case returned above. For example, 170 matches out
        // of 200 samples gives 0.85, which passes the 0.8 threshold.
        double Proporcion(Func<string, bool> patron) => (double)muestras.Count(patron) / muestras.Count;

        if (Proporcion(PatronesContenido.EsEmail) >= UmbralContenido) return ("Email", null);
        if (Proporcion(PatronesContenido.EsWeb) >= UmbralContenido) return ("Web", null);
        if (Proporcion(PatronesContenido.EsIban) >= UmbralContenido) return ("Iban", null);
        if (Proporcion(PatronesContenido.EsNif) >= UmbralContenido) return ("Nif", null);
        // Order matters here: a "CP Población" or full address cell also contains a postcode, so
        // those combined patterns must be tried before the plain postcode check, and full address
        // before the street check, or the column would be taken as a single field and never split.
        if (Proporcion(PatronesContenido.EsCodigoPostalYPoblacion) >= UmbralContenido) return (null, "cp_poblacion");
        if (Proporcion(PatronesContenido.EsDireccionCompleta) >= UmbralContenido) return (null, "direccion");
        if (Proporcion(PatronesContenido.EsCodigoPostal) >= UmbralContenido) return ("CodigoPostal", null);
        if (Proporcion(PatronesContenido.EsTelefono) >= UmbralContenido) return ("Telefono", null);
        if (Proporcion(PatronesContenido.PareceCalle) >= UmbralContenido) return ("Direccion", null);
        // The town check is skipped when no list of known towns is given. Values are compared
        // after Normalizar.ParaComparar, so the set must hold normalised names.
        if (poblaciones is not null && poblaciones.Count > 0
            && Proporcion(v => poblaciones.Contains(Normalizar.ParaComparar(v))) >= UmbralContenido)
            return ("Poblacion", null);

        return (null, null);
    }

    /// <summary>Si el campo del título admite ese contenido sin contradecirse.</summary>
    private static bool SonCompatibles(string campoTitulo, string campoContenido) => campoTitulo switch
    {
        "Telefono2" => campoContenido == "Telefono",
        "Codigo" => campoContenido is "CodigoPostal" or "Telefono",
        "Observaciones" or "Observaciones1" => true,
        "CodPropio1" or "CodPropio2" or "CodPropio3" => true,
        "FormaPago" or "Representante" or "TipoPago" => true,
        _ => false
    };

    private static void PonerSiLibre(EmparejadoColumnas e, string campo, ModoAsignacion modo, int columna, string motivo)
    {
        // A field that already has an assignment is left as is. For a full address, only the
        // missing parts among street, postcode and town are filled from it.
        if (e.De(campo) is not null) return;
        e.Poner(new Asignacion
        {
            CampoClave = campo,
            Modo = modo,
            Columnas = new[] { columna },
            Confianza = Confianza.Probable,
            Motivo = motivo
        });
    }

    /// <summary>
    /// Persona física: con nombre y apellidos en columnas sueltas y sin nombre fiscal,
    /// el nombre de pila va a su campo y el nombre se forma juntando las dos columnas.
    /// </summary>
    private static void AjustarPersonaFisica(EmparejadoColumnas e)
    {
        var apellidos = e.De("Apellidos");
        var nombre = e.De("Nombre");
        if (apellidos is null || nombre is null || e.De("NombreFiscal") is not null
            || nombre.Modo != ModoAsignacion.Columna || apellidos.Modo != ModoAsignacion.Columna)
            return;

        // The original first-name column is copied to NombrePersonaFisica before Nombre is
        // reassigned below. An existing NombrePersonaFisica assignment is left untouched.
        if (e.De("NombrePersonaFisica") is null)
            e.Poner(nombre with { CampoClave = "NombrePersonaFisica", Motivo = "persona física: el nombre de pila" });

        // Nombre becomes the joined first name plus surname, taking the first column of each
        // assignment, first name first.
        e.Poner(new Asignacion
        {
            CampoClave = "Nombre",
            Modo = ModoAsignacion.Juntar,
            Columnas = new[] { nombre.Columnas[0], apellidos.Columnas[0] },
            Confianza = Confianza.Probable,
            Motivo = "persona física: nombre y apellidos juntos"
        });
    }
}
