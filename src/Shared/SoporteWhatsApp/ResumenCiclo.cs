namespace SolvaDor.Shared.SoporteWhatsApp;

// Qué ha pasado en una vuelta del proceso.
//
// `Fallo` es lo que marca la diferencia entre no haber tenido nada que hacer y
// no haber podido mirar.
public sealed record ResumenCiclo(int Recogidos, int Atendidos, int Confirmados,
                                  int FirmasMalas, bool Fallo);
