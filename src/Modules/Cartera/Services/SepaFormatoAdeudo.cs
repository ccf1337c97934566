/*
 * The three SEPA direct debit schemes: Core, COR1 and B2B.
 */
using Npgsql;

namespace SolvaDor.Modules.Cartera.Services;

public enum SepaFormatoAdeudo { Core, Cor1, B2B }
