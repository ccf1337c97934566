/*
 * Groups the four context sections. CrearFallback returns a new instance with every section at its
 * property defaults.
 */
namespace SolvaDor.Shared.Context;

public sealed class SolvaDorGlobalContext
{
    public EmpresaActivaContext Empresa { get; init; } = new();
    public FormatosEmpresaContext Formatos { get; init; } = new();
    public ValoresDefectoContext ValoresDefecto { get; init; } = new();
    public OpcionesOperativasContext Opciones { get; init; } = new();

    public static SolvaDorGlobalContext CrearFallback()
    {
        return new SolvaDorGlobalContext();
    }
}
