using System.Globalization;

namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu;

/// <summary>Lo que marca cada renglón de la comparación.</summary>
public enum TipoDiferenciaAeat
{
    /// <summary>La AEAT la tiene y «aquí» no existe ningún registro suyo: otra base de datos la emitió.</summary>
    NoEstaAqui,
    /// <summary>Aquí consta como aceptada y la AEAT no la tiene.</summary>
    NoEstaEnLaAeat,
    /// <summary>La AEAT la tiene pero aquí ninguno de sus registros consta como aceptado: el estado guardado está mal.</summary>
    AquiNoConstaAdmitida,
    /// <summary>La AEAT está anulada y aquí no consta ninguna anulación aceptada.</summary>
    AnuladaSoloEnLaAeat,
    /// <summary>Aquí consta anulada y para la AEAT no lo está.</summary>
    AnuladaSoloAqui,
    /// <summary>La huella de la AEAT no es ninguna de las huellas de «aquí»: hay dos cadenas.</summary>
    HuellaDistinta,
    /// <summary>La AEAT tiene registros de esta empresa generados por otro programa/productor (otro NIF productor o ID del SIF).</summary>
    OtroPrograma,
    /// <summary>La AEAT tiene registros de otra instalación del programa (otro número de instalación): otra base de datos facturando.</summary>
    OtraInstalacion,
    /// <summary>Hay registros generados con una versión del programa más reciente que la de este puesto.</summary>
    VersionMasNueva
}

/// <summary>
/// Cotejo registro a registro de lo que la AEAT tiene, de esta empresa y de
/// este ejercicio, contra lo que hay guardado aquí: qué cuadra y qué no.
/// </summary>
public static class CotejoConLaAeat
{
    /// <summary>De qué instalación se está mirando el cotejo, para saber si lo que la AEAT ha visto son registros suyos o de otro sitio.</summary>
    public sealed class SistemaDeAqui
    {
        /// <summary>El NIF de quien produce el programa aquí.</summary>
        public string NifProductor { get; init; } = "";
        /// <summary>El identificador del sistema informático.</summary>
        public string IdSistemaInformatico { get; init; } = "";
        /// <summary>El número de instalación de esta base de datos.</summary>
        public string NumeroInstalacion { get; init; } = "";
        /// <summary>La versión de este programa.</summary>
        public string Version { get; init; } = "";
        /// <summary>True si al menos el número de instalación es conocido: sin él no se puede saber de quién es un registro.</summary>
        public bool SePuedeComparar => NumeroInstalacion.Length > 0;
    }

    /// <summary>
    /// Los registros guardados de un ejercicio concreto.
    /// <para>
    /// El año se saca de la fecha de expedición.
    /// </para>
    /// </summary>
    public static List<RegistroGuardado> DelEjercicio(IEnumerable<RegistroGuardado> registros, int ejercicio)
    {
        List<RegistroGuardado> delAno = [];
        // A non-positive year returns an empty list at once; this also keeps records whose date
        // cannot be read, which give year 0, from ever being counted.
        if (ejercicio <= 0) return delAno;
        foreach (RegistroGuardado registro in registros ?? Enumerable.Empty<RegistroGuardado>())
        {
            if (AnoDeLaFecha(registro.FechaExpedicion) == ejercicio) delAno.Add(registro);
        }

        return delAno;
    }

    /// <summary>Año de una fecha dd-MM-yyyy, 0 si no es una fecha.</summary>
    public static int AnoDeLaFecha(string fecha)
    {
        string f = (fecha ?? "").Trim();
        if (f.Length < 10) return 0;
        string[] trozos = f.Split('-');
        if (trozos.Length != 3) return 0;
        // The year is always the third piece after splitting on '-', so "07-03-2024" gives 2024.
        // Anything under 10 characters, or without exactly three pieces, gives 0.
        return int.TryParse(trozos[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ano) ? ano : 0;
    }

    /// <summary>
    /// Lo de «aquí» contra lo que dice la AEAT, una por una.
    /// <para>
    /// La clave es el número de la factura.
    /// </para>
    /// </summary>
    public static ResultadoCotejoAeat Comparar(IEnumerable<RegistroGuardado> aqui,
                                                IEnumerable<RegistroEnAeat> enLaAeat,
                                                int ejercicio,
                                                SistemaDeAqui? sistemaDeAqui = null)
    {
        List<RegistroGuardado> listaAqui = (aqui ?? Enumerable.Empty<RegistroGuardado>()).ToList();
        List<RegistroEnAeat> listaAeat = (enLaAeat ?? Enumerable.Empty<RegistroEnAeat>()).ToList();

        // Los registros de aquí se agrupan por número de factura: altas y
        // anulaciones. Una factura puede tener más de un alta si algo se
        // rechazó y se volvió a enviar.
        Dictionary<string, List<RegistroGuardado>> aquiPorFactura = new(StringComparer.Ordinal);
        foreach (RegistroGuardado registro in listaAqui)
        {
            string clave = (registro.NumSerieFactura ?? "").Trim();
            if (clave.Length == 0) continue;
            if (!aquiPorFactura.TryGetValue(clave, out List<RegistroGuardado>? lista))
            {
                lista = [];
                aquiPorFactura[clave] = lista;
            }

            lista.Add(registro);
        }

        // Lo de la AEAT, indexado por número de factura: si viene alguna
        // repetida, vale la última.
        Dictionary<string, RegistroEnAeat> deLaAeat = new(StringComparer.Ordinal);
        foreach (RegistroEnAeat registro in listaAeat)
        {
            string clave = (registro.NumSerieFactura ?? "").Trim();
            if (clave.Length == 0) continue;
            deLaAeat[clave] = registro;
        }

        // Both counts are distinct non-empty invoice numbers, not record counts. An invoice with a
        // rejected alta, a resent alta and an annulment counts once. Coinciden compares these two
        // figures.
        ResultadoCotejoAeat resultado = new() { Ejercicio = ejercicio, FacturasAqui = aquiPorFactura.Count, FacturasEnLaAeat = deLaAeat.Count };

        // De «aquí» a la AEAT.
        foreach ((string numero, List<RegistroGuardado> deAqui) in aquiPorFactura.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Any registered alta is enough. A rejected first send followed by an accepted resend
            // still counts as accepted here.
            bool aceptadaAqui = deAqui.Any(r => !r.EsAnulacion && ResultadoEnvioVerifactu.EstaRegistrado(r.Estado));
            bool anuladaAqui = deAqui.Any(r => r.EsAnulacion && ResultadoEnvioVerifactu.EstaRegistrado(r.Estado));
            // The date comes from the first stored record of the group, in input order. Every
            // record of one invoice is assumed to carry the same date.
            string fecha = deAqui[0].FechaExpedicion ?? "";

            if (!deLaAeat.TryGetValue(numero, out RegistroEnAeat? deAeat))
            {
                // Aquí consta como aceptada y la AEAT no la tiene: o se guardó
                // como aceptada una respuesta que no lo era, o el registro se perdió.
                if (aceptadaAqui)
                {
                    resultado.Diferencias.Add(new DiferenciaConLaAeat
                    {
                        Tipo = TipoDiferenciaAeat.NoEstaEnLaAeat,
                        NumSerieFactura = numero,
                        FechaExpedicion = fecha,
                        EsGrave = true,
                        Explicacion =
                            "aquí consta como ACEPTADA por la AEAT, pero la AEAT no la tiene. O se guardó como " +
                            "aceptada una respuesta que no lo era, o el registro se ha perdido. Esta factura " +
                            "está sin registrar."
                    });
                }

                continue;
            }

            // From here on the invoice exists on both sides. Each check below adds its own row, so
            // one invoice can give several differences.
            bool anuladaEnAeat = deAeat.EstaAnulada;

            // Anulada en los dos lados: no hace falta un alta aceptada aquí.
            bool anuladaEnAmbos = anuladaEnAeat && anuladaAqui;

            // When both sides have an accepted annulment, a missing accepted alta is not reported.
            // That case is consistent even if the alta's state was never saved.
            if (!aceptadaAqui && !anuladaEnAmbos)
            {
                resultado.Diferencias.Add(new DiferenciaConLaAeat
                {
                    Tipo = TipoDiferenciaAeat.AquiNoConstaAdmitida,
                    NumSerieFactura = numero,
                    FechaExpedicion = fecha,
                    EsGrave = true,
                    Explicacion =
                        "la AEAT SÍ la tiene registrada, pero aquí ninguno de sus registros consta como " +
                        "aceptado (la AEAT dice «" + Estado(deAeat) + "»). El estado guardado aquí está mal: " +
                        "cuidado con volver a enviarla, porque un alta de una factura que la AEAT ya tiene " +
                        "se rechaza siempre."
                });
            }

            // Tiene que encontrarse su huella en alguno de sus registros.
            string huellaSuya = (deAeat.Huella ?? "").Trim();
            // If the agency sends no hash, the chain check is skipped. Hashes are compared trimmed
            // and ignoring case, against every stored record of the invoice, including rejected
            // and annulment records.
            if (huellaSuya.Length > 0 &&
                !deAqui.Any(r => string.Equals((r.Huella ?? "").Trim(), huellaSuya, StringComparison.OrdinalIgnoreCase)))
            {
                resultado.Diferencias.Add(new DiferenciaConLaAeat
                {
                    Tipo = TipoDiferenciaAeat.HuellaDistinta,
                    NumSerieFactura = numero,
                    FechaExpedicion = fecha,
                    EsGrave = true,
                    Explicacion =
                        "la huella que tiene la AEAT no es ninguna de las que hay aquí de esta factura. Eso " +
                        "significa que el registro que la AEAT tiene lo generó OTRA instalación del " +
                        "programa: hay dos cadenas. Huella en la AEAT: " + Corta(huellaSuya) + "; aquí: " +
                        string.Join(", ", deAqui.Select(r => Corta(r.Huella)).Where(h => h.Length > 0)) + "."
                });
            }

            // This is an else-if, so at most one annulment mismatch is reported per invoice.
            // Annulment mismatches are not grave, so on their own they do not change Coinciden.
            if (anuladaEnAeat && !anuladaAqui)
            {
                resultado.Diferencias.Add(new DiferenciaConLaAeat
                {
                    Tipo = TipoDiferenciaAeat.AnuladaSoloEnLaAeat,
                    NumSerieFactura = numero,
                    FechaExpedicion = fecha,
                    EsGrave = false,
                    Explicacion =
                        "para la AEAT está ANULADA, y aquí no consta ninguna anulación aceptada. Si la " +
                        "anulación la hizo otra instalación, míralo; si la hiciste tú y aquí no se guardó, " +
                        "el programa la sigue tratando como una factura viva."
                });
            }
            else if (!anuladaEnAeat && anuladaAqui)
            {
                resultado.Diferencias.Add(new DiferenciaConLaAeat
                {
                    Tipo = TipoDiferenciaAeat.AnuladaSoloAqui,
                    NumSerieFactura = numero,
                    FechaExpedicion = fecha,
                    EsGrave = false,
                    Explicacion =
                        "aquí consta una anulación aceptada, pero para la AEAT sigue viva (dice «" + Estado(deAeat) + "»). " +
                        "Revisa la respuesta que se guardó de esa anulación."
                });
            }
        }

        // De la AEAT a «aquí»: lo que la AEAT tiene y aquí no hay nada.
        foreach ((string numero, RegistroEnAeat deAeat) in deLaAeat.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Invoices found on both sides were already handled in the first loop. Only numbers
            // with no local record at all are reported here.
            if (aquiPorFactura.ContainsKey(numero)) continue;
            resultado.Diferencias.Add(new DiferenciaConLaAeat
            {
                Tipo = TipoDiferenciaAeat.NoEstaAqui,
                NumSerieFactura = numero,
                FechaExpedicion = deAeat.FechaExpedicion,
                EsGrave = true,
                Explicacion =
                    "la AEAT tiene esta factura registrada y aquí no existe ningún registro suyo. Alguien la " +
                    "ha emitido desde OTRA copia de la base de datos. Importe total: " + deAeat.ImporteTotal.ToString("0.00") +
                    "; presentada el " + (deAeat.TimestampPresentacion.Length > 0 ? deAeat.TimestampPresentacion : "(sin fecha)") + "."
            });
        }

        // This gets the full agency list, not the dictionary. Records with an empty invoice
        // number, and repeated numbers that the dictionary collapsed, still count towards program,
        // installation and version checks.
        CompararSistemaInformatico(resultado, listaAeat, sistemaDeAqui);
        return resultado;
    }

    /// <summary>
    /// Lo que cuenta la AEAT sobre quién ha generado estos registros: otro
    /// programa, otra instalación u otra versión.
    /// </summary>
    private static void CompararSistemaInformatico(ResultadoCotejoAeat resultado, List<RegistroEnAeat> suyos, SistemaDeAqui? aqui)
    {
        List<RegistroEnAeat> conDato = suyos.Where(r => r.HaySistemaInformatico).ToList();
        if (conDato.Count == 0) return;

        // Versions are sorted with the numeric comparer, so later code can rely on the last entry
        // being the newest.
        resultado.VersionesVistas.AddRange(conDato.Select(r => r.VersionSif).Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, new ComparadorVersiones()));
        resultado.InstalacionesVistas.AddRange(conDato.Select(r => r.NumeroInstalacion).Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.Ordinal));

        // The seen versions and installations are always filled in, even without local data. Only
        // the checks that need a local identity stop here.
        if (aqui is null || !aqui.SePuedeComparar) return;

        // && binds tighter than ||. A record counts as another program if its producer NIF
        // differs, or its system id differs. A field empty on either side never counts as a
        // difference.
        List<RegistroEnAeat> deOtroPrograma = conDato.Where(r =>
            r.NifProductor.Length > 0 && aqui.NifProductor.Length > 0 && !r.NifProductor.Equals(aqui.NifProductor, StringComparison.OrdinalIgnoreCase) ||
            r.IdSistemaInformatico.Length > 0 && aqui.IdSistemaInformatico.Length > 0 && !r.IdSistemaInformatico.Equals(aqui.IdSistemaInformatico, StringComparison.OrdinalIgnoreCase)).ToList();

        if (deOtroPrograma.Count > 0)
        {
            // All matching records give a single row. It carries the first record's invoice as an
            // example and the total count in its text.
            RegistroEnAeat ejemplo = deOtroPrograma[0];
            resultado.Diferencias.Add(new DiferenciaConLaAeat
            {
                Tipo = TipoDiferenciaAeat.OtroPrograma,
                NumSerieFactura = ejemplo.NumSerieFactura,
                FechaExpedicion = ejemplo.FechaExpedicion,
                EsGrave = true,
                Explicacion =
                    $"la AEAT tiene {deOtroPrograma.Count} registro(s) de esta empresa generados por OTRO PROGRAMA " +
                    $"(productor «{Algo(ejemplo.NombreProductor, ejemplo.NifProductor)}», programa «{Algo(ejemplo.NombreSistemaInformatico, ejemplo.IdSistemaInformatico)}»). " +
                    "Si la empresa factura con dos programas a la vez por el mismo NIF, cada uno lleva su propia cadena y ninguna de las dos está completa."
            });
        }

        // Unlike the program check, only the record's side must be non-empty. The local
        // installation number is known to be non-empty, because SePuedeComparar passed.
        List<RegistroEnAeat> deOtraInstalacion = conDato.Where(r => r.NumeroInstalacion.Length > 0 && !r.NumeroInstalacion.Equals(aqui.NumeroInstalacion, StringComparison.OrdinalIgnoreCase)).ToList();
        if (deOtraInstalacion.Count > 0)
        {
            List<string> cuales = deOtraInstalacion.Select(r => r.NumeroInstalacion).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.Ordinal).ToList();
            RegistroEnAeat ejemplo = deOtraInstalacion[0];
            resultado.Diferencias.Add(new DiferenciaConLaAeat
            {
                Tipo = TipoDiferenciaAeat.OtraInstalacion,
                NumSerieFactura = ejemplo.NumSerieFactura,
                FechaExpedicion = ejemplo.FechaExpedicion,
                EsGrave = true,
                Explicacion =
                    $"la AEAT tiene {deOtraInstalacion.Count} registro(s) generados por OTRA INSTALACIÓN del programa " +
                    $"(nº de instalación {string.Join(", ", cuales)}; este puesto es el {aqui.NumeroInstalacion}). " +
                    "El nº de instalación se crea una sola vez por base de datos, así que otro número es otra " +
                    "base de datos facturando por el mismo NIF. Eso son dos cadenas."
            });
        }

        if (aqui.Version.Length > 0)
        {
            ComparadorVersiones comparador = new();
            // VersionesVistas is sorted ascending, so this picks the newest seen version above the
            // local one. Example: local 1.9, seen 1.8, 1.10 and 1.11 gives 1.11.
            string? masNueva = resultado.VersionesVistas.LastOrDefault(v => comparador.Compare(v, aqui.Version) > 0);
            if (masNueva is not null)
            {
                // This row has no invoice number or date, because it refers to the whole set of
                // records.
                resultado.Diferencias.Add(new DiferenciaConLaAeat
                {
                    Tipo = TipoDiferenciaAeat.VersionMasNueva,
                    NumSerieFactura = "",
                    FechaExpedicion = "",
                    EsGrave = false,
                    Explicacion =
                        $"hay registros generados con la versión {masNueva} del programa, y este puesto tiene la " +
                        $"{aqui.Version}. O hay otro sitio más actualizado, o este se ha quedado atrás: conviene ponerlos todos " +
                        "en la misma versión."
                });
            }
        }
    }

    /// <summary>Comparación de versiones que sabe que «1.10» es más nueva que «1.9»: se mira trozo a trozo, como números.</summary>
    private sealed class ComparadorVersiones : IComparer<string>
    {
        public int Compare(string? a, string? b)
        {
            int[] trozosA = Trozos(a);
            int[] trozosB = Trozos(b);
            // Missing pieces count as 0, so "1.2" and "1.2.0" are numerically equal. Non-numeric
            // pieces also count as 0, so "1.2b" compares as 1.0.
            for (int i = 0; i < Math.Max(trozosA.Length, trozosB.Length); i++)
            {
                int x = i < trozosA.Length ? trozosA[i] : 0;
                int y = i < trozosB.Length ? trozosB[i] : 0;
                if (x != y) return x.CompareTo(y);
            }

            // Numeric ties fall back to a case-insensitive ordinal comparison. That keeps the
            // order deterministic for strings such as "1.2" and "1.2.0".
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static int[] Trozos(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return [];
            List<int> numeros = [];
            foreach (string trozo in v.Trim().Split('.', '-', '_'))
            {
                numeros.Add(int.TryParse(trozo, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0);
            }

            return numeros.ToArray();
        }
    }

    private static string Algo(string preferido, string alternativa)
    {
        string a = (preferido ?? "").Trim();
        return a.Length > 0 ? a : (alternativa ?? "").Trim();
    }

    private static string Estado(RegistroEnAeat r) => r.Estado.Length > 0 ? r.Estado : "sin estado";

    private static string Corta(string huella)
    {
        string h = (huella ?? "").Trim();
        // Example: a 64-character hash shows as its first 12 characters followed by "…". Hashes of
        // 12 characters or fewer are shown whole.
        return h.Length > 12 ? h[..12] + "…" : h;
    }
}
