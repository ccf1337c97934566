namespace SolvaDor.Modules.Cartera.Services
{
    using System.Linq;

    /// <summary>
    /// Cálculo del CCC = Entidad + Oficina + DC + Número de cuenta.
    ///
    /// Valida o reconstruye los dos dígitos de control a partir de entidad, oficina y número de cuenta.
    /// Los campos se reducen a sus dígitos, se rellenan con ceros a la izquierda y se toman los últimos
    /// 4 (entidad, oficina) o 10 (cuenta) dígitos.
    /// Pesos (el 0 vale 10):
    ///  - Entidad + Oficina: {4,8,5,0,9,7,3,6}
    ///  - NumCta:            {1,2,4,8,5,0,9,7,3,6}
    /// Dígito = 11 - (SUMA % 11): si da 10 → 1; si da 11 → 0.
    /// </summary>
    public static class CccService
    {
        private const string PesosEntidadOficina = "48509736";
        private const string PesosCuenta = "1248509736";

        /// <summary>Calcula los 2 dígitos de control a partir de entidad + oficina + número de cuenta (10 últimos dígitos). Devuelve "dcEntOfi" + "dcCta"</summary>
        public static string CalcularDigitosControl(string entidad, string oficina, string numCuenta)
        {
            // Digits only, then left-padded and cut to the last 4, so "12345" keeps "2345" and ""
            // becomes "0000".
            string ent = SoloDigitos(entidad).PadLeft(4,'0');ent = ent.Length > 4 ? ent.Substring(ent.Length - 4) : ent;
            string ofi = SoloDigitos(oficina).PadLeft(4,'0');ofi = ofi.Length > 4 ? ofi.Substring(ofi.Length - 4) : ofi;
            // The account number keeps its last 10 digits; extra leading digits are dropped, not
            // rejected.
            string cta = SoloDigitos(numCuenta).PadLeft(10, '0');cta = cta.Length > 10 ? cta.Substring(cta.Length - 10) : cta;

            // The first digit checks entity plus office together: 8 digits against the 8 weights.
            int dcEntOfi = DigitoDeControl(ent + ofi, PesosEntidadOficina);
            int dcCta = DigitoDeControl(cta, PesosCuenta);
            // Concatenating two ints with "" gives two characters, e.g. 5 and 0 give "50", never a
            // sum.
            return dcEntOfi + "" + dcCta;
        }

        /// <summary>Comprueba que el CCC es válido: el DC indicado (rellenado a 2 dígitos) coincide con el calculado</summary>
        public static bool EsValido(string entidad, string oficina, string dc, string numCuenta) => SoloDigitos(dc).PadLeft(2,'0') == CalcularDigitosControl(entidad, oficina, numCuenta);

        /// <summary>Recorre desde el principio las dos cadenas, multiplica dígito a dígito y SUMA.
        /// El 0 del peso se toma como 10. Dígito = 11 - (SUMA % 11); si da 10 → 1; si da 11 → 0.</summary>
        private static int DigitoDeControl(string cifras, string pesos)
        {
            int suma = 0;
            // Stops at the shorter string, so the lengths must already match the weights, which
            // the padding and cutting above guarantee.
            for (int a = 0; a < cifras.Length && a < pesos.Length; a++)
            {
                int peso = pesos[a] - '0';
                // A '0' in the weight string stands for weight 10.
                if (peso == 0) peso = 10;
                int cifra = cifras[a] - '0';
                suma += peso * cifra;
            }
            // Example: a sum of 100 gives 100 % 11 = 1, so 11 - 1 = 10, which maps to 1.
            int digito = 11 - (suma % 11);
            if (digito == 10) return 1;
            if (digito == 11) return 0;
            return digito;
        }

        private static string SoloDigitos(string texto) => string.IsNullOrEmpty(texto) ? "" : new string(texto.Where(char.IsDigit).ToArray());
    }
}
