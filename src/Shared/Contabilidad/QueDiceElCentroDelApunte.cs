namespace SolvaDor.Shared.Contabilidad;

/// <summary>Lo que dice el centro de un apunte en el extracto.</summary>
public enum QueDiceElCentroDelApunte
{
    NoLlevaAnalitica,
    Pendiente,
    UnCentro,
    Varios,
    LeerDelApunte,
}
