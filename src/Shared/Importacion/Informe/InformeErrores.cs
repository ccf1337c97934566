using SolvaDor.Shared.Importacion.Proceso;

namespace SolvaDor.Shared.Importacion.Informe;

/// <summary>
/// El informe de las filas que no han entrado (rechazadas o saltadas), con sus datos tal como
/// venían en el fichero y el motivo, para corregirlas y volver a importarlas.
/// </summary>
public static class InformeErrores
{
    public static void Guardar(string ruta, VistaPrevia vista, ResultadoImportacion? resultado)
    {
        var porFila = vista.Filas.ToDictionary(f => f.FilaExcel);
        var motivos = new List<(int Fila, string Que, string Motivo)>();
        if (resultado is not null)
        {
            motivos.AddRange(resultado.Rechazadas.Select(r => (r.FilaExcel, "Rechazada", r.Detalle)));
            motivos.AddRange(resultado.Saltadas.Select(r => (r.FilaExcel, "Saltada", r.Detalle)));
        }
        else
        {
            // Sin importar todavía: las que no entrarían tal como están.
            motivos.AddRange(vista.Filas.Where(f => f.Estado == EstadoFila.Rojo)
                .Select(f => (f.FilaExcel, "Con errores", f.ResumenAvisos(NivelAviso.Error))));
        }

        var titulos = new List<string> { "Fila", "Qué ha pasado", "Motivo" };
        titulos.AddRange(vista.Titulos);
        var filas = motivos.OrderBy(m => m.Fila).Select(m =>
        {
            var celdas = new List<string> { m.Fila.ToString(System.Globalization.CultureInfo.InvariantCulture), m.Que, m.Motivo ?? string.Empty };
            if (porFila.TryGetValue(m.Fila, out var fila)) celdas.AddRange(fila.Original);
            return (IReadOnlyList<string>)celdas;
        });
        EscritorXlsx.Escribir(ruta, "No importadas", titulos, filas, null);
    }
}
