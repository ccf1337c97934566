namespace SolvaDor.Shared.ViewModels;

/// <summary>Una ficha que pide a su barra de registro que confirme una baja o un borrado.</summary>
public interface IPideBajaOBorrado
{
    event EventHandler<PeticionBajaOBorrado> SolicitarBajaOBorrado;
}
