using System;
using SolvaDor.Shared.Importacion.Destinos;
using SolvaDor.Shared.Importacion.Emparejado;

namespace SolvaDor.Shared.Importacion.Proceso;

/// <summary>Las decisiones del usuario sobre la importación.</summary>
public sealed record OpcionesImportacion
{
    /// <summary>Tipo de tercero, para destinos genéricos.</summary>
    public TipoTercero Tipo { get; init; } = TipoTercero.Cliente;

    /// <summary>Qué hacer con los registros que ya existen.</summary>
    public PoliticaDuplicados Duplicados { get; init; } = PoliticaDuplicados.Ignorar;

    /// <summary>Transformación de mayúsculas de los textos.</summary>
    public Mayusculas Mayusculas { get; init; } = Mayusculas.Ninguna;

    /// <summary>
    /// Crear también los códigos postales que no estén, con la provincia
    /// y la ciudad del Excel. Por defecto sí.
    /// </summary>
    public bool DarDeAltaCodigosPostales { get; init; } = true;

    /// <summary>Usuario que firma los registros. Vacío en modo autónomo.</summary>
    public string Usuario { get; init; } = "";

    /// <summary>Fichero, para registrar la huella.</summary>
    public string Fichero { get; init; } = "";

    /// <summary>
    /// Código desde el que continuar la numeración idéntica, o vacío para
    /// empezar desde la raíz del padre en la base de datos.
    /// </summary>
    public string CodigoInicial { get; init; } = "";

    /// <summary>Almacén, para los destinos que lo requieren.</summary>
    public string Almacen { get; init; } = "";

    /// <summary>Fecha de apertura, la de hoy si está vacía.</summary>
    public DateTime? FechaApertura { get; init; }

    /// <summary>Sección, en destinos genéricos.</summary>
    public string Seccion { get; init; } = "";

    /// <summary>Longitud de cuenta, en destinos genéricos.</summary>
    public int LongitudCuentas { get; init; } = 10;
}
