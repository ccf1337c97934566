/*
 * Builds the import targets for clients and suppliers and maps each TipoTercero to its target
 * definition. Crear assembles one field list of identity, address, contact, classification,
 * payment and bank-account fields. It takes only a display name, a table and a code column as
 * parameters, and it runs once each for Clientes and Proveedores during static initialization.
 * Para is the lookup point: it returns the two definitions built here, the article one from
 * DestinoArticulos, or those exposed by DestinosContabilidad and DestinosRecibos. Claves supplies
 * the key strings, and DestinoArticulos uses two of them.
 */
using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Importacion.Destinos;

public static class DestinosTerceros
{
    /// <summary>
    /// Any TipoTercero without its own arm, including an unnamed value cast into the enum, falls to
    /// the discard arm and gets Proveedores. A new kind added to the enum therefore resolves to
    /// suppliers until an arm is written for it.
    /// </summary>
    public static DefinicionDestino Para(TipoTercero tipo) => tipo switch
    {
        TipoTercero.Cliente => Clientes,
        TipoTercero.Articulo => DestinoArticulos.Articulos,
        TipoTercero.Subcuenta => DestinosContabilidad.Subcuentas,
        TipoTercero.Asiento => DestinosContabilidad.Asientos,
        TipoTercero.Apertura => DestinosContabilidad.Apertura,
        TipoTercero.RecibosClientes => DestinosRecibos.Clientes,
        TipoTercero.RecibosProveedores => DestinosRecibos.Proveedores,
        _ => Proveedores,
    };

    /// <summary>
    /// Each call allocates a new list and new CampoDestino objects, so Clientes and Proveedores
    /// never share field instances. Only the code field's Columna comes from the parameters; every
    /// other column name is fixed, so both definitions name the same columns within their own
    /// tables.
    /// </summary>
    private static DefinicionDestino Crear(string nombre, string tabla, string columnaCodigo)
    {
        // The code, name and contact synonyms mix client and supplier terms such as "cod cliente",
        // "cod proveedor" and "acreedor", because one list serves both targets. Population and
        // province use TablaCampo.SoloComprobar and set no Columna. The phone field's CopiaEn
        // names the Direccion table, column Telefono and length 15, matching its own length. There
        // are two email fields, Mail (75) on the record and E-Mail (30) on the address.
        // Observaciones1 and EmailDireccion list no synonyms. IBAN allows 34 characters and BIC
        // 11.
        var campos = new List<CampoDestino>
        {
            new() { Clave = Claves.Codigo, Etiqueta = "Código", Tabla = TablaCampo.Ficha,
                Columna = columnaCodigo, Longitud = 10, Tipo = TipoCampo.CodigoFicha,
                Sinonimos = new[] { "codigo", "cod", "código", "codi", "code", "cod cliente", "codigo cliente", "cod proveedor", "codigo proveedor", "num cliente", "nº cliente", "n cliente", "id" } },
            new() { Clave = Claves.Nombre, Etiqueta = "Nombre (comercial)", Tabla = TablaCampo.Ficha,
                Columna = "Nombre", Longitud = 50, Sinonimos = new[] { "nombre", "nombre comercial", "comercial", "empresa", "cliente", "proveedor", "nom", "nom comercial", "denominacion", "denominación", "nombre cliente", "nombre proveedor", "nombre empresa", "name", "company", "acreedor" } },
            new() { Clave = Claves.NombreFiscal, Etiqueta = "Nombre fiscal (razón social)", Tabla = TablaCampo.Ficha,
                Columna = "NombreFiscal", Longitud = 50, Sinonimos = new[] { "razon social", "razón social", "nombre fiscal", "rao social", "raó social", "titular", "denominacion social", "denominación social", "razon", "social", "nom fiscal", "raison sociale", "company name", "legal name" } },
            new() { Clave = Claves.NombrePersonaFisica, Etiqueta = "Nombre (persona física)", Tabla = TablaCampo.Ficha,
                Columna = "NombrePersonaFisica", Longitud = 100, Sinonimos = new[] { "nombre persona fisica", "nombre de pila", "first name" } },
            new() { Clave = Claves.Apellidos, Etiqueta = "Apellidos (persona física)", Tabla = TablaCampo.Ficha,
                Columna = "Apellidos", Longitud = 100, Sinonimos = new[] { "apellidos", "apellido", "cognoms", "cognom", "primer apellido", "last name", "surname" } },
            new() { Clave = Claves.Nif, Etiqueta = "NIF / CIF", Tabla = TablaCampo.Ficha,
                Columna = "NIF", Longitud = 15, Tipo = TipoCampo.Nif, Sinonimos = new[] { "nif", "cif", "dni", "nie", "nif cif", "cif nif", "nif/cif", "id fiscal", "identificacion fiscal", "vat", "nif iva", "n i f", "c i f", "documento" } },
            new() { Clave = Claves.Direccion, Etiqueta = "Dirección", Tabla = TablaCampo.Direccion,
                Columna = "Direccion", Longitud = 140, Sinonimos = new[] { "direccion", "dirección", "domicilio", "calle", "adreca", "adreça", "adresse", "address", "via", "domicilio fiscal", "direccion fiscal", "domicili" } },
            new() { Clave = Claves.CodigoPostal, Etiqueta = "Código postal", Tabla = TablaCampo.Direccion,
                Columna = "CodPostal", Longitud = 10, Tipo = TipoCampo.CodigoPostal, Sinonimos = new[] { "cp", "c p", "c.p.", "codigo postal", "código postal", "cod postal", "codi postal", "postal", "zip", "code postal", "cod post", "d postal", "dp" } },
            new() { Clave = Claves.Poblacion, Etiqueta = "Población (comprueba el CP)", Tabla = TablaCampo.SoloComprobar,
                Tipo = TipoCampo.Poblacion, Sinonimos = new[] { "poblacion", "población", "municipio", "localidad", "ciudad", "municipi", "poblacio", "població", "ville", "city", "town", "localitat" } },
            new() { Clave = Claves.Provincia, Etiqueta = "Provincia", Tabla = TablaCampo.SoloComprobar,
                Tipo = TipoCampo.Provincia, Sinonimos = new[] { "provincia", "província", "prov", "state" } },
            new() { Clave = Claves.Pais, Etiqueta = "País", Tabla = TablaCampo.Direccion,
                Columna = "CodPais", Longitud = 3, Tipo = TipoCampo.Pais, Sinonimos = new[] { "pais", "país", "pays", "country", "cod pais", "codigo pais" } },
            new() { Clave = Claves.Telefono, Etiqueta = "Teléfono", Tabla = TablaCampo.Ficha,
                Columna = "Telefono", Longitud = 15, Tipo = TipoCampo.Telefono,
                CopiaEn = (TablaCampo.Direccion, "Telefono", 15),
                Sinonimos = new[] { "telefono", "teléfono", "tel", "tlf", "tfno", "telf", "telefon", "telèfon", "telephone", "phone", "telefono 1", "telefono fijo", "fijo", "movil", "móvil", "mobil", "mòbil" } },
            new() { Clave = Claves.Telefono2, Etiqueta = "Teléfono 2 / Fax", Tabla = TablaCampo.Ficha,
                Columna = "FAX", Longitud = 15, Tipo = TipoCampo.Telefono, Sinonimos = new[] { "fax", "telefono 2", "telefono2", "tel 2", "otro telefono" } },
            new() { Clave = Claves.Email, Etiqueta = "Email", Tabla = TablaCampo.Ficha,
                Columna = "Mail", Longitud = 75, Tipo = TipoCampo.Email, Sinonimos = new[] { "email", "e-mail", "e mail", "mail", "correo", "correo electronico", "correu", "correu electronic", "courriel" } },
            new() { Clave = Claves.Web, Etiqueta = "Web", Tabla = TablaCampo.Ficha,
                Columna = "Web", Longitud = 75, Tipo = TipoCampo.Web, Sinonimos = new[] { "web", "pagina web", "página web", "url", "sitio web", "website", "pagina", "site" } },
            new() { Clave = Claves.PersonaContacto, Etiqueta = "Persona de contacto", Tabla = TablaCampo.Ficha,
                Columna = "PersonaContacto", Longitud = 30, Sinonimos = new[] { "contacto", "persona contacto", "persona de contacto", "contact", "persona", "contacte", "atencion", "att" } },
            new() { Clave = Claves.CargoContacto, Etiqueta = "Cargo del contacto", Tabla = TablaCampo.Ficha,
                Columna = "CargoContacto", Longitud = 15, Sinonimos = new[] { "cargo", "puesto", "carrec", "càrrec" } },
            new() { Clave = Claves.Observaciones, Etiqueta = "Observaciones", Tabla = TablaCampo.Ficha,
                Columna = "Observaciones", Tipo = TipoCampo.TextoLargo, Sinonimos = new[] { "observaciones", "notas", "nota", "comentarios", "comentario", "notes", "observacions", "obs", "remarks" } },
            new() { Clave = Claves.Observaciones1, Etiqueta = "Observaciones (línea corta)", Tabla = TablaCampo.Ficha,
                Columna = "Observaciones1", Longitud = 100, Sinonimos = Array.Empty<string>() },
            new() { Clave = Claves.CodPropio1, Etiqueta = "Propio 1 (actividad)", Tabla = TablaCampo.Ficha,
                Columna = "CodPropio1", Longitud = 10, Tipo = TipoCampo.CodigoPropio,
                Sinonimos = new[] { "actividad", "activitat", "activite", "activité", "sector", "actividad economica", "tipo de empresa", "propio 1", "propios 1", "propios1" } },
            new() { Clave = Claves.CodPropio2, Etiqueta = "Propio 2", Tabla = TablaCampo.Ficha,
                Columna = "CodPropio2", Longitud = 15, Tipo = TipoCampo.CodigoPropio, Sinonimos = new[] { "propio 2", "propios 2", "propios2" } },
            new() { Clave = Claves.CodPropio3, Etiqueta = "Propio 3", Tabla = TablaCampo.Ficha,
                Columna = "CodPropio3", Longitud = 15, Tipo = TipoCampo.CodigoPropio, Sinonimos = new[] { "propio 3", "propios 3", "propios3" } },
            new() { Clave = Claves.Representante, Etiqueta = "Representante", Tabla = TablaCampo.Ficha,
                Columna = "CodRepresentante", Longitud = 3, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = new[] { "representante", "cod representante", "agente", "vendedor", "repr", "representant", "comercial asignado" } },
            new() { Clave = Claves.FormaPago, Etiqueta = "Forma de pago", Tabla = TablaCampo.Ficha,
                Columna = "CodFormaPago", Longitud = 3, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = new[] { "forma de pago", "forma pago", "fp", "medio de pago", "modo de pago", "forma de pagament", "cod forma pago" } },
            new() { Clave = Claves.TipoPago, Etiqueta = "Tipo de pago (vencimientos)", Tabla = TablaCampo.Ficha,
                Columna = "CodTipoPago", Longitud = 3, Tipo = TipoCampo.CodigoMaestro,
                Sinonimos = new[] { "tipo de pago", "tipo pago", "vencimiento", "vencimientos", "condiciones de pago", "plazo de pago", "plazo", "venciments", "cod tipo pago" } },
            new() { Clave = Claves.Destinatario, Etiqueta = "Destinatario", Tabla = TablaCampo.Direccion,
                Columna = "Destinatario", Longitud = 50, Sinonimos = new[] { "destinatario", "a la atencion de", "destinatari" } },
            new() { Clave = Claves.EmailDireccion, Etiqueta = "Email", Tabla = TablaCampo.Direccion,
                Columna = "E-Mail", Longitud = 30, Tipo = TipoCampo.Email, Sinonimos = Array.Empty<string>() },
            new() { Clave = Claves.Iban, Etiqueta = "IBAN", Tabla = TablaCampo.CuentaBancaria,
                Columna = "IBAN", Longitud = 34, Tipo = TipoCampo.Iban, Sinonimos = new[] { "iban", "cuenta bancaria", "cuenta", "ccc", "numero de cuenta", "n cuenta", "cta", "cuenta corriente", "compte", "compte bancari", "bank account" } },
            new() { Clave = Claves.Bic, Etiqueta = "BIC / SWIFT", Tabla = TablaCampo.CuentaBancaria,
                Columna = "BIC", Longitud = 11, Tipo = TipoCampo.Bic, Sinonimos = new[] { "bic", "swift", "bic swift", "codigo swift" } },
            new() { Clave = Claves.DescripcionCuenta, Etiqueta = "Descripción de la cuenta", Tabla = TablaCampo.CuentaBancaria,
                Columna = "Descripcion", Longitud = 100, Sinonimos = new[] { "banco", "entidad", "entidad bancaria", "nombre banco" } },
        };
        // Passes false, true before ModoDestino.Fichas, where the article target passes true,
        // false. For example, Crear("Clientes", "Clientes", "CodCliente") yields a target named
        // Clientes on table Clientes keyed by CodCliente.
        return new DefinicionDestino(nombre, tabla, columnaCodigo, campos, false, true, ModoDestino.Fichas);
    }

    /// <summary>
    /// Static initializers run in textual order, but Crear reads only const keys, so the two
    /// definitions do not depend on each other and both exist before Para is first called.
    /// </summary>
    public static DefinicionDestino Clientes { get; } = Crear("Clientes", "Clientes", "CodCliente");
    public static DefinicionDestino Proveedores { get; } = Crear("Proveedores", "Proveedores", "CodProveedor");

    /// <summary>
    /// Keys identify fields separately from their labels and columns. Codigo and Nombre also key
    /// the article code and description in DestinoArticulos, so changing their values changes both
    /// targets.
    /// </summary>
    public static class Claves
    {
        public const string Codigo = "Codigo";
        public const string Nombre = "Nombre";
        public const string NombreFiscal = "NombreFiscal";
        public const string NombrePersonaFisica = "NombrePersonaFisica";
        /// <summary>
        /// NombrePersonaFisica and Apellidos allow 100 characters, twice the 50 allowed for Nombre
        /// and NombreFiscal.
        /// </summary>
        public const string Apellidos = "Apellidos";
        public const string Nif = "Nif";
        /// <summary>
        /// Direccion, CodigoPostal and Pais write to TablaCampo.Direccion; Poblacion and Provincia,
        /// listed between them, are check-only fields.
        /// </summary>
        public const string Direccion = "Direccion";
        public const string CodigoPostal = "CodigoPostal";
        public const string Poblacion = "Poblacion";
        public const string Provincia = "Provincia";
        public const string Pais = "Pais";
        public const string Telefono = "Telefono";
        public const string Telefono2 = "Telefono2";
        public const string Email = "Email";
        public const string Web = "Web";
        public const string PersonaContacto = "PersonaContacto";
        public const string CargoContacto = "CargoContacto";
        public const string Observaciones = "Observaciones";
        public const string Observaciones1 = "Observaciones1";
        /// <summary>
        /// CodPropio1 has length 10 and is the only one of the three with business-activity
        /// synonyms; CodPropio2 and CodPropio3 have length 15 and accept only their own numbered
        /// names.
        /// </summary>
        public const string CodPropio1 = "CodPropio1";
        public const string CodPropio2 = "CodPropio2";
        public const string CodPropio3 = "CodPropio3";
        /// <summary>
        /// Representante, FormaPago and TipoPago are CodigoMaestro codes of length 3, unlike the
        /// CodigoPropio codes above.
        /// </summary>
        public const string Representante = "Representante";
        public const string FormaPago = "FormaPago";
        public const string TipoPago = "TipoPago";
        public const string Destinatario = "Destinatario";
        /// <summary>
        /// Kept separate from Email because the address row has its own E-Mail column of length 30;
        /// this field lists no synonyms, while Email lists many.
        /// </summary>
        public const string EmailDireccion = "EmailDireccion";
        /// <summary>
        /// Iban, Bic and DescripcionCuenta are the only fields whose Tabla is
        /// TablaCampo.CuentaBancaria.
        /// </summary>
        public const string Iban = "Iban";
        public const string Bic = "Bic";
        public const string DescripcionCuenta = "DescripcionCuenta";
    }
}
