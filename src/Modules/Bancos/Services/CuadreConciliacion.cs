/*
 * Whether a receipt amount matches, exceeds or falls short when compared.
 */
using Npgsql;

namespace SolvaDor.Modules.Bancos.Services;

public enum CuadreConciliacion { Coincide, ReciboMayor, ReciboMenor }
