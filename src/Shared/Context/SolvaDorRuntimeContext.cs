/*
 * A process-wide access point: one service built at type initialisation, whose properties trigger
 * the lazy load on their first read.
 */
namespace SolvaDor.Shared.Context;

public static class SolvaDorRuntimeContext
{
    public static ISolvaDorContextService Current { get; } = new SolvaDorContextService();

    public static EmpresaActivaContext Empresa => Current.Empresa;
    public static FormatosEmpresaContext Formatos => Current.Formatos;
    public static ValoresDefectoContext ValoresDefecto => Current.ValoresDefecto;
    public static OpcionesOperativasContext Opciones => Current.Opciones;
}
