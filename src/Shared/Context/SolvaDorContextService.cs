/*
 * Loads the company context lazily, once, and serves it through the interface. The first read of
 * Contexto, of any section, or of CargarAsync loads it under a lock with a second check inside, so
 * concurrent first readers load only once. If that load throws, the all-default context is kept
 * and still marked as loaded, so nothing retries until Recargar. Recargar always reloads and lets
 * errors propagate, leaving the previous context in place. The async methods run synchronously and
 * return a completed task.
 */
namespace SolvaDor.Shared.Context;

public interface ISolvaDorContextService
{
    SolvaDorGlobalContext Contexto { get; }
    EmpresaActivaContext Empresa { get; }
    FormatosEmpresaContext Formatos { get; }
    ValoresDefectoContext ValoresDefecto { get; }
    OpcionesOperativasContext Opciones { get; }
    Task CargarAsync();
    Task RecargarAsync();
}

public sealed class SolvaDorContextService : ISolvaDorContextService
{
    private readonly object _sync = new();
    private readonly AccessSolvaDorContextRepository _repository;
    /// <summary>
    /// Starts as the default context, so the field is never null, even before loading.
    /// </summary>
    private SolvaDorGlobalContext _contexto = SolvaDorGlobalContext.CrearFallback();
    private bool _cargado;

    public SolvaDorContextService()
        : this(new AccessSolvaDorContextRepository())
    {
    }

    public SolvaDorContextService(AccessSolvaDorContextRepository repository)
    {
        _repository = repository;
    }

    public SolvaDorGlobalContext Contexto
    {
        get
        {
            EnsureLoaded();
            return _contexto;
        }
    }

    public EmpresaActivaContext Empresa => Contexto.Empresa;
    public FormatosEmpresaContext Formatos => Contexto.Formatos;
    public ValoresDefectoContext ValoresDefecto => Contexto.ValoresDefecto;
    public OpcionesOperativasContext Opciones => Contexto.Opciones;

    public Task CargarAsync()
    {
        EnsureLoaded();
        return Task.CompletedTask;
    }

    public Task RecargarAsync()
    {
        Recargar();
        return Task.CompletedTask;
    }

    public void Recargar()
    {
        lock (_sync)
        {
            _contexto = _repository.Cargar();
            _cargado = true;
        }
    }

    private void EnsureLoaded()
    {
        if (_cargado)
        {
            return;
        }

        lock (_sync)
        {
            if (_cargado)
            {
                return;
            }

            try
            {
                _contexto = _repository.Cargar();
            }
            catch
            {
                _contexto = SolvaDorGlobalContext.CrearFallback();
            }

            _cargado = true;
        }
    }
}
