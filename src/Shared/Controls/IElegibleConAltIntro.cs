namespace SolvaDor.Shared.Controls;

/// <summary>Una ventana en la que Alt+Intro elige lo que se está viendo (véase AceptarConAltIntro).</summary>
public interface IElegibleConAltIntro
{
    void ElegirLoQueSeEstaViendo();
}
