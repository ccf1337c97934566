using SolvaDor.Shared.Fiscal.Oficial;
using SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

namespace SolvaDor.Shared.Fiscal.Oficial;

/// <summary>Resultado de validar una factura antes de meterla en VERI*FACTU.</summary>
public sealed class ResultadoValidacion
{
    public List<string> Errores { get; } = new();
    public List<string> Avisos { get; } = new();

    /// <summary>
    /// Only errors decide validity; any number of warnings still leaves the invoice valid.
    /// </summary>
    public bool EsValida => Errores.Count == 0;

    public void Error(string mensaje) => Errores.Add(mensaje);
    public void Aviso(string mensaje) => Avisos.Add(mensaje);

    /// <summary>Texto con todos los errores, uno por línea, para enseñárselo al usuario.</summary>
    public string TextoErrores()
    {
        // Meant for use when EsValida is false; with no errors it still returns the heading and a
        // single empty bullet.
        return "La factura no se puede emitir porque no cuadra con lo que exige VERI*FACTU:"
               + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", Errores);
    }
}
