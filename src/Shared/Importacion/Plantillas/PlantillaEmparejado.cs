using System.Text.Json;
using SolvaDor.Shared.Importacion.Emparejado;
using SolvaDor.Shared.Importacion.Lectura;
using SolvaDor.Shared.Importacion.Normalizacion;
using SolvaDor.Shared.Importacion.Proceso;

namespace SolvaDor.Shared.Importacion.Plantillas;

/// <summary>
/// Un emparejado de columnas guardado con nombre, para volver a importar ficheros con la misma
/// forma. Las columnas se guardan por su título (y su letra), no por su posición, para que valga
/// aunque el fichero nuevo traiga las columnas en otro orden.
/// </summary>
public sealed record PlantillaEmparejado
{
    public required string Nombre { get; init; }
    public required string Destino { get; init; }
    public string Usuario { get; init; } = string.Empty;
    public DateTime Fecha { get; init; }
    public List<AsignacionPlantilla> Asignaciones { get; init; } = new();

    public static PlantillaEmparejado Crear(string nombre, string destino, HojaCalculo hoja, EmparejadoColumnas emparejado, string usuario)
    {
        var asignaciones = new List<AsignacionPlantilla>();
        foreach (var a in emparejado.Asignaciones)
        {
            asignaciones.Add(new AsignacionPlantilla
            {
                Campo = a.CampoClave,
                Modo = a.Modo switch
                {
                    ModoAsignacion.Columna => ModoAsignacion.ColumnaExcel,
                    ModoAsignacion.Juntar => ModoAsignacion.Concatenar,
                    _ => a.Modo,
                },
                TitulosColumnas = a.Columnas.Select(c => emparejado.FilaTitulos >= 0 ? Normalizar.Texto(hoja.Celda(emparejado.FilaTitulos, c)) : string.Empty).ToList(),
                LetrasColumnas = a.Columnas.Select(HojaCalculo.LetraColumna).ToList(),
                ValorFijo = a.ValorFijo,
                Separador = a.Separador.ToString(),
            });
        }
        return new PlantillaEmparejado
        {
            Nombre = nombre,
            Destino = destino,
            Usuario = usuario ?? string.Empty,
            Fecha = DateTime.Now,
            Asignaciones = asignaciones,
        };
    }

    /// <summary>
    /// El emparejado de esta plantilla sobre una hoja con los títulos en <paramref name="filaTitulos"/>:
    /// cada columna se busca por su título y, si la hoja no tiene títulos o no lo encuentra, por su
    /// letra. Los campos que no encuentran sus columnas quedan en <paramref name="sinCoincidir"/>.
    /// </summary>
    public EmparejadoColumnas Aplicar(HojaCalculo hoja, int filaTitulos, out List<string> sinCoincidir)
    {
        sinCoincidir = new List<string>();
        var emparejado = new EmparejadoColumnas { FilaTitulos = filaTitulos };
        var titulos = Enumerable.Range(0, hoja.NumeroColumnas)
            .Select(c => filaTitulos >= 0 ? Normalizar.ParaComparar(hoja.Celda(filaTitulos, c)) : string.Empty).ToList();

        foreach (var a in Asignaciones)
        {
            var modo = a.Modo switch
            {
                ModoAsignacion.ColumnaExcel or ModoAsignacion.DirectoCampo => ModoAsignacion.Columna,
                ModoAsignacion.Concatenar => ModoAsignacion.Juntar,
                _ => a.Modo,
            };
            if (modo == ModoAsignacion.SinAsignar) continue;
            if (modo == ModoAsignacion.ValorFijo)
            {
                emparejado.Poner(new Asignacion { CampoClave = a.Campo, Modo = modo, ValorFijo = a.ValorFijo, Confianza = Confianza.Segura, Motivo = "plantilla «" + Nombre + "»" });
                continue;
            }

            var columnas = new List<int>();
            int cuantas = Math.Max(a.TitulosColumnas.Count, a.LetrasColumnas.Count);
            for (int i = 0; i < cuantas; i++)
            {
                string titulo = i < a.TitulosColumnas.Count ? Normalizar.ParaComparar(a.TitulosColumnas[i]) : string.Empty;
                int c = titulo.Length > 0 ? titulos.IndexOf(titulo) : -1;
                if (c < 0 && (filaTitulos < 0 || titulo.Length == 0) && i < a.LetrasColumnas.Count)
                {
                    c = Enumerable.Range(0, hoja.NumeroColumnas).FirstOrDefault(x => HojaCalculo.LetraColumna(x) == a.LetrasColumnas[i], -1);
                }
                if (c >= 0) columnas.Add(c);
            }
            if (columnas.Count == 0)
            {
                sinCoincidir.Add(a.Campo);
                continue;
            }
            emparejado.Poner(new Asignacion
            {
                CampoClave = a.Campo,
                Modo = modo,
                Columnas = columnas.ToArray(),
                Separador = string.IsNullOrEmpty(a.Separador) ? ' ' : a.Separador[0],
                Confianza = Confianza.Segura,
                Motivo = "plantilla «" + Nombre + "»",
            });
        }
        return emparejado;
    }

    public string ATexto() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    public static PlantillaEmparejado DeTexto(string json) =>
        JsonSerializer.Deserialize<PlantillaEmparejado>(json) ?? throw new InvalidDataException("Plantilla vacía.");
}
