namespace SolvaDor.Shared.Datos;

// Un código postal tal y como viene en CodigosPostales.csv: el país, las cinco cifras, la
// localidad y la provincia.
public sealed record CodigoPostalLeido(string CodPais, string CodPostal, string Ciudad, string CodProvincia);
