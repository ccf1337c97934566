using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>
    /// Lo que se ha guardado de una factura para su registro VeriFactu. Los importes se
    /// guardan como decimales y se formatean al calcular la huella.
    /// </summary>
    public sealed class RegistroGuardado
    {
        public int Orden { get; init; }
        public string NifEmisor { get; init; } = "";

        /// <summary>
        /// En qué entorno se guardó: «PRODUCCION» o «PRUEBAS».
        /// </summary>
        public string Entorno { get; init; } = "";
        public string NumSerieFactura { get; init; } = "";
        public string NumFactura { get; init; } = "";

        /// <summary>
        /// Qué parte de la factura declara este registro. Vacío es la sección por defecto.
        /// </summary>
        public string Seccion { get; init; } = "";

        public string TipoRegistro { get; init; } = "";
        public string FechaExpedicion { get; init; } = "";
        public string TipoFactura { get; init; } = "";
        public decimal CuotaTotal { get; init; }
        public decimal ImporteTotal { get; init; }
        public string FechaHoraGeneracion { get; init; } = "";
        public string Huella { get; init; } = "";
        public string HuellaAnterior { get; init; } = "";
        public string NumSerieAnterior { get; init; } = "";
        public string FechaAnterior { get; init; } = "";
        public bool PrimerRegistro { get; init; }
        public string Estado { get; init; } = "";

        /// <summary>
        /// El XML del registro. Con él se compara una corrección con la versión anterior
        /// de la misma factura.
        /// </summary>
        public string Xml { get; set; } = "";

        /// <summary>
        /// Matches by prefix and ignores case, so "Anulacion", "Anulación" and "ANULA…" all count
        /// as a cancellation.
        /// </summary>
        public bool EsAnulacion => (TipoRegistro ?? "").Trim().StartsWith("Anula", StringComparison.OrdinalIgnoreCase);

        public bool EsSubsanacion => (TipoRegistro ?? "").Trim().StartsWith("Subsan", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Un problema encontrado al repasar la cadena. «Grave» quiere decir que la huella de
    /// ese registro no cuadra con sus datos, o que el enlace con el anterior está roto.
    /// </summary>
    public sealed class ProblemaCadena
    {
        public int Orden { get; init; }
        public string NumSerieFactura { get; init; } = "";
        public string Descripcion { get; init; } = "";
        /// <summary>
        /// A new problem is grave unless the caller sets it otherwise; AddAviso sets false
        /// explicitly.
        /// </summary>
        public bool EsGrave { get; init; } = true;

        public override string ToString() => $"#{Orden} {NumSerieFactura}: {Descripcion}";
    }

    /// <summary>Resultado de repasar la cadena.</summary>
    public sealed class ResultadoCadena
    {
        public List<ProblemaCadena> Problemas { get; } = new();
        public int Registros { get; init; }

        /// <summary>
        /// Cuántas cadenas distintas hay (una por cada NIF emisor, se calcula por separado).
        /// Solo cambia el texto del resumen; <see cref="Correcta"/>, <see cref="Problemas"/> y
        /// <see cref="UltimaHuella"/> valen igual que antes para una cadena sola.
        /// </summary>
        public int Cadenas { get; init; } = 1;
        public string PrimeraFactura { get; init; } = "";
        public string UltimaFactura { get; init; } = "";
        public string UltimaHuella { get; init; } = "";

        /// <summary>
        /// El detalle de cada cadena cuando hay más de una, una línea por NIF con su
        /// situación.
        /// </summary>
        public List<string> ResumenPorNif { get; } = new();

        /// <summary>
        /// Warnings never make the chain incorrect; with no problems at all it is correct.
        /// </summary>
        public bool Correcta => Problemas.All(p => !p.EsGrave);

        public string Resumen()
        {
            // This test comes before the per-chain count, so an empty set always gives this text.
            if (Registros == 0) return "No hay ningún registro en esta cadena todavía.";

            int graves = Problemas.Count(p => p.EsGrave);
            int avisos = Problemas.Count - graves;

            if (Cadenas > 1)
            {
                // Con varias cadenas se da el total; el detalle de cada una va en ResumenPorNif.
                string texto = Correcta
                    ? $"{Cadenas} cadenas correctas ({Registros} registro(s) en total), una por cada NIF emisor."
                    : $"⚠ {graves} problema(s) grave(s) repartidos en {Cadenas} cadenas ({Registros} registro(s)).";
                if (avisos > 0) texto += $" Avisos: {avisos}.";
                return texto;
            }

            string s = Correcta
                ? $"Cadena correcta: {Registros} registro(s), de {PrimeraFactura} a {UltimaFactura}. Todas las huellas encajan."
                : $"⚠ Cadena ROTA: {graves} problema(s) grave(s) en {Registros} registro(s).";
            if (avisos > 0) s += $" Avisos: {avisos}.";
            return s;
        }
    }

    /// <summary>
    /// Repasa la cadena de registros VeriFactu y dice si está bien o si hay algún registro
    /// roto.
    ///
    /// PURO, como VerifactuHuella: recibe los registros y devuelve el resultado, sin base de
    /// datos ni ventanas, para poder probarlo.
    ///
    /// Cada registro lleva la huella del anterior, y la huella sale de los datos del propio
    /// registro (NIF, número de factura, fecha de expedición, tipo e importes en las altas,
    /// la huella anterior y el momento de generación). De ahí sale que:
    ///
    ///   - si se toca cualquier cosa de un registro, su huella deja de cuadrar con la que
    ///     dice llevar,
    ///   - y si se borra o cambia el SITIO de un registro, el siguiente deja de enlazar con
    ///     el que tiene delante: la cadena se rompe.
    ///
    /// Además se comprueba que los números de orden van seguidos y que solo el primero no
    /// tiene registro anterior.
    /// </summary>
    public static class ComprobadorCadena
    {
        /// <summary>
        /// Repasa los registros agrupándolos por NIF emisor, cada cadena por su lado, y suma
        /// los problemas de todas.
        /// </summary>
        public static ResultadoCadena ComprobarTodasLasCadenas(IReadOnlyList<RegistroGuardado> registros)
        {
            var todos = (registros ?? new List<RegistroGuardado>()).ToList();
            // NIFs are compared trimmed and ignoring case, so "b123" and "B123 " form the same
            // chain; a blank NIF is its own group.
            var porNif = todos
                .Select(x => (x.NifEmisor ?? "").Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With one NIF or none the plain check is returned, and the result is the same as
            // calling Comprobar directly.
            if (porNif.Count <= 1) return Comprobar(todos);

            // With several chains, first and last invoice and the last fingerprint stay empty,
            // because there is no single order to take them from.
            var r = new ResultadoCadena { Registros = todos.Count, PrimeraFactura = "", UltimaFactura = "", UltimaHuella = "", Cadenas = porNif.Count };
            foreach (var nif in porNif)
            {
                var delNif = todos.Where(x => string.Equals((x.NifEmisor ?? "").Trim(), nif, StringComparison.OrdinalIgnoreCase)).ToList();
                var sub = Comprobar(delNif);
                string et = nif.Length == 0 ? "(sin NIF)" : nif;
                foreach (var p in sub.Problemas)
                    r.Problemas.Add(new ProblemaCadena { Orden = p.Orden, NumSerieFactura = p.NumSerieFactura, Descripcion = $"[NIF {et}] " + p.Descripcion, EsGrave = p.EsGrave });
                r.ResumenPorNif.Add($"NIF {et}: {sub.Resumen()}");
            }
            return r;
        }

        public static ResultadoCadena Comprobar(IReadOnlyList<RegistroGuardado> registros)
        {
            // Records are sorted by Orden, not by the order they arrive in; equal numbers keep
            // their input order because OrderBy is stable.
            var lista = (registros ?? new List<RegistroGuardado>())
                .OrderBy(r => r.Orden)
                .ToList();

            var r = new ResultadoCadena
            {
                Registros = lista.Count,
                PrimeraFactura = lista.Count > 0 ? lista[0].NumSerieFactura : "",
                UltimaFactura = lista.Count > 0 ? lista[^1].NumSerieFactura : "",
                UltimaHuella = lista.Count > 0 ? lista[^1].Huella : "",
            };

            if (lista.Count == 0) return r;

            // Cada alta y cada anulación de un número, una sola vez («F|número» y «A|número»).
            var registrosHechos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Los números que ya tienen un alta, para saber si una subsanación corrige algo.
            var altasHechas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Tipo e importes de la última alta de cada factura.
            var ultimaAltaPorFactura = new Dictionary<string, (string Tipo, decimal Cuota, decimal Importe)>(StringComparer.OrdinalIgnoreCase);

            // El XML de la última alta de cada factura, para saber si una corrección cambia
            // algo o vuelve a mandar lo mismo.
            var xmlPorFactura = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            RegistroGuardado anterior = null;
            DateTimeOffset? horaAnterior = null;

            for (int i = 0; i < lista.Count; i++)
            {
                var reg = lista[i];
                // The key joins number and section, so two sections of the same invoice are
                // different records and each correction is compared within its own section.
                var numero = reg.NumSerieFactura.Trim() + "|" + (reg.Seccion ?? "").Trim();

                if (!reg.EsSubsanacion)
                {
                    // Separate prefixes let one number have one issue record and one cancellation
                    // without being seen as a duplicate.
                    var clave = (reg.EsAnulacion ? "A|" : "F|") + numero;
                    if (!registrosHechos.Add(clave))
                    {
                        AddGrave(r, reg, reg.EsAnulacion
                            ? $"hay dos anulaciones de la factura {reg.NumSerieFactura}: una factura solo se anula una vez."
                            : $"el número de factura {reg.NumSerieFactura} está repetido en la cadena.");
                    }

                    // A cancellation does not count as an issue record, so a later correction of a
                    // number that was only cancelled is reported as grave.
                    if (!reg.EsAnulacion)
                        altasHechas.Add(numero);
                }
                else if (!altasHechas.Contains(numero))
                {
                    AddGrave(r, reg,
                        $"es una subsanación de la factura {reg.NumSerieFactura}, pero antes en la cadena no hay ningún alta con ese número: una subsanación corrige un alta, no puede ir sola.");
                }

                // Corrections go into this block too, so the next correction is compared against
                // the last version, not the first.
                if (!reg.EsAnulacion)
                {
                    var tupla = (reg.TipoFactura ?? "", reg.CuotaTotal, reg.ImporteTotal);
                    // With no earlier issue record there is nothing to compare; that case was
                    // already reported as grave above.
                    if (reg.EsSubsanacion && ultimaAltaPorFactura.TryGetValue(numero, out var previa))
                    {
                        // Con el XML de las dos versiones se compara todo lo que va a la AEAT;
                        // si no se puede, solo el tipo y los importes.
                        var cambios = xmlPorFactura.TryGetValue(numero, out var xmlAnterior)
                            ? ResumenRegistroAlta.Comparar(xmlAnterior, reg.Xml)
                            : null;
                        // Null means the XML comparison could not be done, and then the code falls
                        // back to comparing type and amounts.
                        if (cambios != null)
                        {
                            if (cambios.Count == 0)
                                AddAviso(r, reg,
                                    $"la corrección de la factura {reg.NumSerieFactura} no cambia NADA de lo que va a la AEAT (ni importes, ni tipo, ni los datos del destinatario, ni el desglose): comprueba que de verdad se corrigió algo antes de mandarla.");
                        }
                        else if (previa.Equals(tupla))
                            AddAviso(r, reg,
                                $"la corrección de la factura {reg.NumSerieFactura} lleva los mismos importes y el mismo tipo que la versión anterior. No se ha podido comparar el resto (falta el XML guardado de alguna de las dos), así que puede que sí corrigiera el destinatario: compruébalo.");
                    }

                    // Updated after the comparison, so the correction never ends up being compared
                    // with itself.
                    ultimaAltaPorFactura[numero] = tupla;
                    xmlPorFactura[numero] = reg.Xml;
                }

                // The first record after sorting is taken as the start of the chain, whatever its
                // Orden value.
                if (i == 0)
                {
                    if (!reg.PrimerRegistro)
                        AddGrave(r, reg, "es el primero de la cadena, pero no está marcado como tal.");
                    if (!string.IsNullOrWhiteSpace(reg.HuellaAnterior))
                        AddGrave(r, reg, "es el primero de la cadena, pero dice tener un registro anterior.");
                }
                else
                {
                    if (reg.PrimerRegistro)
                        AddGrave(r, reg, "está marcado como primero de la cadena, pero no lo es.");
                    // For example, with the previous at 7 and this one at 9, number 8 is reported
                    // missing; a repeated 7 is reported the same way.
                    if (reg.Orden != anterior.Orden + 1)
                        AddGrave(r, reg, $"falta el registro nº {anterior.Orden + 1}: los números de orden tienen que ir seguidos.");
                    // The fingerprint comparison ignores case and surrounding spaces, so the same
                    // hex written in lowercase still links.
                    if (!string.Equals(reg.HuellaAnterior.Trim(), anterior.Huella.Trim(), StringComparison.OrdinalIgnoreCase))
                        AddGrave(r, reg, $"no enlaza con el registro anterior ({anterior.NumSerieFactura}): la huella anterior que guarda no es la suya.");
                    if (!string.Equals(reg.NumSerieAnterior.Trim(), anterior.NumSerieFactura.Trim(), StringComparison.OrdinalIgnoreCase))
                        AddGrave(r, reg, $"dice venir de la factura {reg.NumSerieAnterior}, pero la anterior de la cadena es {anterior.NumSerieFactura}.");
                    if (!string.Equals(reg.FechaAnterior.Trim(), anterior.FechaExpedicion.Trim(), StringComparison.OrdinalIgnoreCase))
                        AddGrave(r, reg, $"la fecha de la factura anterior que guarda ({reg.FechaAnterior}) no es la de {anterior.NumSerieFactura} ({anterior.FechaExpedicion}).");
                }

                string huellaCalc = reg.EsAnulacion
                    ? VerifactuHuella.HuellaAnulacion(
                        reg.NifEmisor, reg.NumSerieFactura, reg.FechaExpedicion,
                        i == 0 ? "" : reg.HuellaAnterior,
                        reg.FechaHoraGeneracion)
                    : VerifactuHuella.HuellaAlta(
                        reg.NifEmisor, reg.NumSerieFactura, reg.FechaExpedicion,
                        reg.TipoFactura,
                        VerifactuHuella.FormatearImporte(reg.CuotaTotal),
                        VerifactuHuella.FormatearImporte(reg.ImporteTotal),
                        i == 0 ? "" : reg.HuellaAnterior,
                        reg.FechaHoraGeneracion);

                if (!string.Equals(huellaCalc, reg.Huella.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // An issue record and a cancellation use different inputs, so a record marked
                    // with the wrong type will also fail here.
                    AddGrave(r, reg, "la huella no cuadra con los datos del registro: alguien ha cambiado la factura o el registro después de emitirla.");
                }

                // Invariant culture keeps the reading independent of the machine settings; a date
                // that cannot be read only gives a warning.
                if (DateTimeOffset.TryParse(reg.FechaHoraGeneracion, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var hora))
                {
                    // Only the last date that parsed is compared, so a record with an unreadable
                    // date does not reset the order check.
                    if (horaAnterior is { } ha && hora < ha)
                        AddAviso(r, reg, $"se generó ({reg.FechaHoraGeneracion}) antes que el registro anterior.");
                    horaAnterior = hora;
                }
                else
                {
                    AddAviso(r, reg, $"la fecha y hora de generación ({reg.FechaHoraGeneracion}) no se entiende.");
                }

                // Set at the end of each pass whatever was found, so the next record is always
                // linked to this one even when it has problems.
                anterior = reg;
            }

            return r;
        }

        private static void AddGrave(ResultadoCadena r, RegistroGuardado reg, string texto)
            => r.Problemas.Add(new ProblemaCadena { Orden = reg.Orden, NumSerieFactura = reg.NumSerieFactura, Descripcion = texto });

        private static void AddAviso(ResultadoCadena r, RegistroGuardado reg, string texto)
            => r.Problemas.Add(new ProblemaCadena { Orden = reg.Orden, NumSerieFactura = reg.NumSerieFactura, Descripcion = texto, EsGrave = false });
    }
}
