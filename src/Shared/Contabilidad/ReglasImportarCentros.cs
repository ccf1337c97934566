/*
 * Turns the rows of a tabular file into a preview of what importing cost centres or centre groups
 * would do, working only on the rows and existing records passed in. DondeEstaCadaCampo maps
 * header titles to column positions by comparing them through Pelado, and
 * PorQueNoSePuedeLeerElFichero says whether the code and name columns were found.
 * LoQueVaAPasarConLosCentros and LoQueVaAPasarConLosGrupos then mark each row as created, updated,
 * unchanged or rejected, comparing it with the records that already exist. LoQueSeVaAHacer and
 * ComoSeDiceQuePasa turn the counts and row states into translated text in the current culture,
 * and the template titles and example rows feed a downloadable template.
 */
using System.Globalization;
using System.Text;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Shared.Contabilidad
{
    /// <summary>
    /// Lo que hay que saber de una fila del fichero antes de dejarla pasar: si se crea, si se actualiza,
    /// si queda igual o si no se puede grabar.
    /// </summary>
    public sealed class FilaDeCentroLeida
    {
        /// <summary>
        /// Counted from primeraFila and advanced for every item, blank or null rows included, so
        /// the number follows the row's position in the input sequence.
        /// </summary>
        public int NumeroDeFila { get; init; }
        public string CodCentro { get; init; } = "";
        public string Nombre { get; init; } = "";
        /// <summary>
        /// CodGrupo, Tipo and Activo come from the file when their column exists; otherwise from
        /// the existing centre; otherwise "", Principal and true.
        /// </summary>
        public string CodGrupo { get; init; } = "";
        public TipoDeCentro Tipo { get; init; }
        public bool Activo { get; init; } = true;
        /// <summary>
        /// NoSePuede rows carry their reason in PorQueNo; the other states leave it empty.
        /// </summary>
        public QuePasaConLaFila Que { get; init; }

        /// <summary>Por qué no se va a grabar. Vacío si la fila es válida.</summary>
        public string PorQueNo { get; init; } = "";
    }

    /// <summary>
    /// The group counterpart of FilaDeCentroLeida; a row accepted in the first pass can still turn
    /// into NoSePuede when the parent check finds a loop.
    /// </summary>
    public sealed class FilaDeGrupoLeida
    {
        public int NumeroDeFila { get; init; }
        public string CodGrupo { get; init; } = "";
        public string Nombre { get; init; } = "";

        /// <summary>Vacía: el grupo no cuelga de otro.</summary>
        public string GrupoPadre { get; init; } = "";
        /// <summary>
        /// 0 when the cell does not parse as an integer in the current culture, or when there is no
        /// column and no existing group.
        /// </summary>
        public int Orden { get; init; }
        public QuePasaConLaFila Que { get; init; }
        public string PorQueNo { get; init; } = "";
    }

    /// <summary>
    /// Reglas puras de importar centros y sus grupos, sin tocar la base de datos, para que se puedan
    /// probar solas. Los mensajes salen traducidos y con la cultura actual.
    /// </summary>
    public static class ReglasImportarCentros
    {
        /// <summary>
        /// Los títulos que se aceptan para cada campo. Se comparan sin mayúsculas ni tildes.
        /// </summary>
        public static readonly Dictionary<string, string[]> ColumnasDelCentro = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["CodCentro"] = new[] { "codcentro", "codigo", "código", "cod", "centro", "code" },
            ["Nombre"] = new[] { "nombre", "descripcion", "descripción", "titulo", "título", "name" },
            ["CodGrupo"] = new[] { "codgrupo", "grupo", "group" },
            ["Tipo"] = new[] { "tipo", "type" },
            ["Activo"] = new[] { "activo", "alta", "active" }
        };

        /// <summary>
        /// Aliases are compared after Pelado, so "grupo padre" and "grupopadre" both match the
        /// heading "Grupo Padre".
        /// </summary>
        public static readonly Dictionary<string, string[]> ColumnasDelGrupo = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["CodGrupo"] = new[] { "codgrupo", "codigo", "código", "cod", "grupo", "code" },
            ["Nombre"] = new[] { "nombre", "descripcion", "descripción", "titulo", "título", "name" },
            ["GrupoPadre"] = new[] { "grupopadre", "padre", "grupo padre", "parent" },
            ["Orden"] = new[] { "orden", "order" }
        };

        /// <summary>Lo que cabe como mucho en el código y en el nombre.</summary>
        public const int LargoDelCodigo = 20;
        /// <summary>
        /// Lengths are counted in .NET chars after trimming; longer values reject the row rather
        /// than being cut.
        /// </summary>
        public const int LargoDelNombre = 60;

        /// <summary>Los títulos con que sale la plantilla, en el orden de sus columnas.</summary>
        public static readonly string[] TitulosDeLaPlantillaDeCentros =
            { "CodCentro", "Nombre", "CodGrupo", "Tipo", "Activo" };

        /// <summary>
        /// Each template title, once peeled, is one of the aliases of its field, so a downloaded
        /// template is read back with every column found.
        /// </summary>
        public static readonly string[] TitulosDeLaPlantillaDeGrupos =
            { "CodGrupo", "Nombre", "GrupoPadre", "Orden" };

        /// <summary>
        /// Dónde está cada columna que se busca, por su título. La que no está no aparece: un fichero con lo
        /// justo, sin las columnas de activo ni de tipo, es válido.
        /// </summary>
        public static Dictionary<string, int> DondeEstaCadaCampo(
            IEnumerable<string> titulos, Dictionary<string, string[]> queSeBusca)
        {
            // Keys are the field names of queSeBusca; a field with no matching column is simply
            // absent.
            Dictionary<string, int> sitios = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Titles are peeled once up front; a null list gives an empty map.
            List<string> cab = (titulos ?? Enumerable.Empty<string>()).Select(Pelado).ToList();
            // Each field is searched on its own, left to right, keeping only the first match. With
            // headers "Código", "Nombre", "Código" the code field gets column 0 and the third
            // column is ignored.
            foreach (KeyValuePair<string, string[]> queba in queSeBusca)
            {
                for (int i = 0; i < cab.Count; i++)
                {
                    // A heading that peels to nothing, such as a blank one or "#", can never
                    // match.
                    if (cab[i].Length == 0) continue;
                    // The aliases go through the same peeling, so "Cod.", "COD" and "cod" all meet
                    // the alias "cod".
                    if (queba.Value.Any(s => string.Equals(Pelado(s), cab[i], StringComparison.Ordinal)))
                    {
                        sitios[queba.Key] = i;
                        break;
                    }
                }
            }
            return sitios;
        }

        /// <summary>
        /// Mayúsculas, tildes y todo lo que no sea letra o número fuera. "Código" y "codigo" son la misma columna.
        /// </summary>
        public static string Pelado(string s)
        {
            // Null is handled as an empty string.
            string x = (s ?? "").Trim();
            StringBuilder conTilde = new StringBuilder(x.Length);
            // FormD splits an accented letter into its base letter plus a combining mark; the loop
            // drops those marks, so "Código" becomes "Codigo".
            string descompuesto = x.Normalize(NormalizationForm.FormD);
            foreach (char c in descompuesto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) conTilde.Append(c);
            }
            // ł and Ł have no decomposition, so they are mapped by hand; the middle dot becomes a
            // space, which the next loop removes anyway.
            string juntado = conTilde.ToString().Normalize(NormalizationForm.FormC).Replace('ł', 'l').Replace('Ł', 'L')
                .Replace('·', ' ');
            StringBuilder limpio = new StringBuilder(juntado.Length);
            // Lowercased invariantly and cut down to letters and digits, so "Cod_Centro" and "Cod.
            // Centro" both give "codcentro".
            foreach (char c in juntado.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) limpio.Append(c);
            }
            return limpio.ToString();
        }

        /// <summary>"" si el fichero se puede leer.</summary>
        public static string PorQueNoSePuedeLeerElFichero(Dictionary<string, int> donde, bool esDeCentros)
        {
            // A null map counts as empty, so both required fields are reported missing.
            Dictionary<string, int> d = donde ?? new Dictionary<string, int>();
            List<string> falta = new List<string>();
            // Which code column is required depends on whether the file holds centres or groups.
            if (!d.ContainsKey(esDeCentros ? "CodCentro" : "CodGrupo")) falta.Add(esDeCentros ? LanguageService.T("Analitica.Regla.ImportarCentros.1", "el código del centro") : LanguageService.T("Analitica.Regla.ImportarCentros.2", "el código del grupo"));
            if (!d.ContainsKey("Nombre")) falta.Add(LanguageService.T("Analitica.Regla.ImportarCentros.3", "el nombre"));
            if (falta.Count == 0) return "";
            // The missing pieces are joined with the literal " ni ", e.g. "el código del centro ni
            // el nombre" when both are absent.
            return string.Format(CultureInfo.CurrentCulture,
                    LanguageService.T("Analitica.Regla.ImportarCentros.4", "En la primera fila del fichero no se encuentra {0}. Descarga la plantilla con el botón de al lado y copia tus datos en ella, o ponle a la primera fila los títulos que lleva la plantilla."), string.Join(" ni ", falta));
        }

        /// <summary>Común o principal. Lo que no se sepa es principal.</summary>
        public static TipoDeCentro ElTipoQueDice(string celda)
        {
            // Peeling makes "Común", "comun" and "COMÚN" all "comun", which starts with "c" and
            // gives Comun.
            string c = Pelado(celda);
            if (c.Length == 0) return TipoDeCentro.Principal;
            // A leading "c" or "a", or exactly "1", gives Comun; "principal", "p", "0", "2" and
            // anything else give Principal.
            if (c.StartsWith("c", StringComparison.Ordinal) || c.StartsWith("a", StringComparison.Ordinal) || c == "1") return TipoDeCentro.Comun;
            return TipoDeCentro.Principal;
        }

        /// <summary>Sí o no según la celda. Una celda vacía o que no se entiende da siNoSeSabe.</summary>
        public static bool ElSiONoQueDice(string celda, bool siNoSeSabe = true)
        {
            // Peeling turns "Sí" into "si" and "N/A" into "na" before the prefixes are tested.
            string c = Pelado(celda);
            if (c.Length == 0) return siNoSeSabe;
            // Yes for a leading s, t, a or y, or exactly "1": "sí", "true", "alta", "yes". These
            // prefixes do not overlap the no list.
            if (c.StartsWith("s", StringComparison.Ordinal) || c.StartsWith("t", StringComparison.Ordinal) || c == "1" || c.StartsWith("a", StringComparison.Ordinal) || c.StartsWith("y", StringComparison.Ordinal)) return true;
            // No for a leading n, f or b, or exactly "0": "no", "falso", "baja". Anything else,
            // such as "2", falls back to siNoSeSabe.
            if (c.StartsWith("n", StringComparison.Ordinal) || c == "0" || c.StartsWith("f", StringComparison.Ordinal) || c.StartsWith("b", StringComparison.Ordinal)) return false;
            return siNoSeSabe;
        }

        /// <summary>
        /// Lo que se va a hacer con cada fila. Los grupos que se pasan son los que ya hay; con codEje solo
        /// cuentan los de ese eje. Lo que el fichero no trae se toma del centro que ya estaba.
        /// </summary>
        public static List<FilaDeCentroLeida> LoQueVaAPasarConLosCentros(
            IEnumerable<string[]> filas, Dictionary<string, int> donde, IEnumerable<CentroDeCoste> losQueYaEstan,
            IEnumerable<GrupoDeCentros> losGrupos, int primeraFila = 2, string codEje = null)
        {
            // Without the code or name column nothing is classified and the list stays empty, the
            // same condition PorQueNoSePuedeLeerElFichero reports.
            List<FilaDeCentroLeida> devolver = new List<FilaDeCentroLeida>();
            Dictionary<string, int> d = donde ?? new Dictionary<string, int>();
            if (!d.ContainsKey("CodCentro") || !d.ContainsKey("Nombre")) return devolver;
            // Existing centres indexed by trimmed code, case-insensitively; blank codes are left
            // out and, among duplicates, the first one wins.
            Dictionary<string, CentroDeCoste> enBase = (losQueYaEstan ?? Enumerable.Empty<CentroDeCoste>()).Where(c => c != null && (c.CodCentro ?? "").Trim().Length > 0)
                .GroupBy(c => c.CodCentro.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // The group codes a row may name: all groups when codEje is null, otherwise only those
            // ReglasEjesAnaliticos.EsDelEje accepts for codEje.
            HashSet<string> grupos = new HashSet<string>((losGrupos ?? Enumerable.Empty<GrupoDeCentros>()).Where(g => g != null && (codEje == null || ReglasEjesAnaliticos.EsDelEje(g.CodEje, codEje))).Select(g => (g.CodGrupo ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            // Holds only the codes of accepted rows. If row 2 is rejected for a long name and row
            // 3 has the same code and is valid, row 3 is accepted, not flagged as repeated.
            HashSet<string> yaVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = primeraFila;
            foreach (string[] fila in filas ?? Enumerable.Empty<string[]>())
            {
                // The counter moves before the skips, so with primeraFila 2 the third item is
                // numbered 4 even if the second item was blank.
                int fl = n++;
                if (fila == null) continue;
                // Fully blank rows are dropped silently and appear in no count.
                if (fila.All(string.IsNullOrWhiteSpace)) continue;
                string cod = Celda(fila, d, "CodCentro").Trim();
                string nom = Celda(fila, d, "Nombre").Trim();
                // enBd stays null for new codes; an empty code never matches, since blank codes
                // were not indexed.
                CentroDeCoste enBd; enBase.TryGetValue(cod, out enBd);
                // A missing column keeps the existing centre's value, so a file with only code and
                // name does not reset group, type or active state. A present but empty cell means
                // no group, Principal and active.
                string grupo = d.ContainsKey("CodGrupo") ? Celda(fila, d, "CodGrupo").Trim() : (enBd?.CodGrupo ?? "").Trim();
                TipoDeCentro tipo = d.ContainsKey("Tipo") ? ElTipoQueDice(Celda(fila, d, "Tipo")) : (enBd?.Tipo ?? TipoDeCentro.Principal);
                bool activo = d.ContainsKey("Activo") ? ElSiONoQueDice(Celda(fila, d, "Activo")) : (enBd?.Activo ?? true);

                // Checked first; the other-axis test below runs only on rows that pass these
                // checks.
                string malo = PorQueNoValeLaFila(cod, nom, grupo, grupos, yaVistos);
                // Only with an axis given: an existing centre whose axis EsDelEje does not accept
                // for codEje rejects the row.
                if (malo.Length == 0 && codEje != null && enBd != null && !ReglasEjesAnaliticos.EsDelEje(enBd.CodEje, codEje))
                    malo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.5", "El centro «{0}» ya existe, en otro eje. El código de un centro no se puede repetir entre ejes."), cod);
                if (malo.Length > 0)
                {
                    devolver.Add(new FilaDeCentroLeida { NumeroDeFila = fl, CodCentro = cod, Nombre = nom, CodGrupo = grupo, Tipo = tipo, Activo = activo, Que = QuePasaConLaFila.NoSePuede, PorQueNo = malo });
                    continue;
                }
                // Added after validation, so a later row with the same code is reported as
                // repeated.
                yaVistos.Add(cod);
                QuePasaConLaFila queva = QuePasaConLaFila.SeCrea;
                // Unchanged only when all four values match. The name is compared with case, the
                // group without: "Tienda" against "TIENDA" gives SeActualiza, while "tiendas"
                // against "TIENDAS" still counts as equal.
                if (enBd != null)
                    queva = (string.Equals((enBd.Nombre ?? "").Trim(), nom, StringComparison.Ordinal)
                             && string.Equals((enBd.CodGrupo ?? "").Trim(), grupo, StringComparison.OrdinalIgnoreCase)
                             && enBd.Tipo == tipo && enBd.Activo == activo) ? QuePasaConLaFila.IgualQueEstaba : QuePasaConLaFila.SeActualiza;
                devolver.Add(new FilaDeCentroLeida { NumeroDeFila = fl, CodCentro = cod, Nombre = nom, CodGrupo = grupo, Tipo = tipo, Activo = activo, Que = queva });
            }
            return devolver;
        }

        /// <summary>"" si la fila vale.</summary>
        private static string PorQueNoValeLaFila(string cod, string nombre, string grupo, HashSet<string> gruposQueHay, HashSet<string> yaVistos)
        {
            // Only the first failing check is reported, in this order: code empty, code length,
            // name empty, name length, repeated code, unknown group.
            if (cod.Length == 0) return LanguageService.T("Analitica.Regla.ImportarCentros.6", "Falta el código.");
            if (cod.Length > LargoDelCodigo)
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.7", "El código tiene {0} caracteres y como mucho caben {1}."), cod.Length.ToString(CultureInfo.CurrentCulture), LargoDelCodigo.ToString(CultureInfo.CurrentCulture));
            if (nombre.Length == 0) return LanguageService.T("Analitica.Regla.ImportarCentros.8", "Falta el nombre.");
            if (nombre.Length > LargoDelNombre)
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.9", "El nombre tiene {0} caracteres y como mucho caben {1}. Recórtalo en el fichero: recortarlo aquí sería guardar un nombre que no es el que has escrito."), nombre.Length.ToString(CultureInfo.CurrentCulture), LargoDelNombre.ToString(CultureInfo.CurrentCulture));
            // Because this comes after the length checks, an over-long repeated code reports its
            // length.
            if (yaVistos.Contains(cod))
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.10", "El código «{0}» está dos veces en el fichero."), cod);
            // An empty group is allowed; a non-empty one must be in the set, compared
            // case-insensitively.
            if (grupo.Length > 0 && !gruposQueHay.Contains(grupo))
                return string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.11", "El grupo «{0}» no existe. Impórtalo primero en la pestaña de grupos, o deja la celda vacía y el centro quedará sin grupo."), grupo);
            return "";
        }

        /// <summary>
        /// Gives "" when the field has no column, the row is shorter than the column index, or the
        /// cell is null.
        /// </summary>
        private static string Celda(string[] fila, Dictionary<string, int> donde, string campo)
        {
            if (!donde.TryGetValue(campo, out int i)) return "";
            return i >= 0 && i < fila.Length ? fila[i] ?? "" : "";
        }

        public static List<FilaDeGrupoLeida> LoQueVaAPasarConLosGrupos(
            IEnumerable<string[]> filas, Dictionary<string, int> donde, IEnumerable<GrupoDeCentros> losQueYaEstan, int primeraFila = 2)
        {
            List<FilaDeGrupoLeida> devolver = new List<FilaDeGrupoLeida>();
            Dictionary<string, int> d = donde ?? new Dictionary<string, int>();
            // Same guard as for centres: without code and name columns the result is empty.
            if (!d.ContainsKey("CodGrupo") || !d.ContainsKey("Nombre")) return devolver;
            // Existing groups indexed by trimmed code, case-insensitively; blank codes are skipped
            // and the first duplicate wins.
            Dictionary<string, GrupoDeCentros> enBase = (losQueYaEstan ?? Enumerable.Empty<GrupoDeCentros>()).Where(g => g != null && (g.CodGrupo ?? "").Trim().Length > 0)
                .GroupBy(g => g.CodGrupo.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> yaVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = primeraFila;
            foreach (string[] fila in filas ?? Enumerable.Empty<string[]>())
            {
                // Numbering advances before blank or null rows are skipped, as for centres.
                int fl = n++;
                if (fila == null) continue;
                if (fila.All(string.IsNullOrWhiteSpace)) continue;
                string cod = Celda(fila, d, "CodGrupo").Trim();
                string nom = Celda(fila, d, "Nombre").Trim();
                GrupoDeCentros enBd; enBase.TryGetValue(cod, out enBd);
                // A missing parent column keeps the existing parent; an empty cell means the group
                // hangs from none.
                string padre = d.ContainsKey("GrupoPadre") ? Celda(fila, d, "GrupoPadre").Trim() : (enBd?.GrupoPadre ?? "").Trim();
                int orden;
                // Parsed with NumberStyles.Integer in the current culture. An empty or non-numeric
                // cell gives 0, so an existing group with Orden 10 and a cell "abc" becomes
                // SeActualiza.
                if (d.ContainsKey("Orden")) orden = int.TryParse(Celda(fila, d, "Orden").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int o) ? o : 0; else orden = enBd?.Orden ?? 0;
                string malo = "";
                if (cod.Length == 0) malo = LanguageService.T("Analitica.Regla.ImportarCentros.12", "Falta el código.");
                else if (cod.Length > LargoDelCodigo) malo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.13", "El código tiene {0} caracteres y como mucho caben {1}."), cod.Length.ToString(CultureInfo.CurrentCulture), LargoDelCodigo.ToString(CultureInfo.CurrentCulture));
                else if (nom.Length == 0) malo = LanguageService.T("Analitica.Regla.ImportarCentros.14", "Falta el nombre.");
                else if (nom.Length > LargoDelNombre) malo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.15", "El nombre tiene {0} caracteres y como mucho caben {1}."), nom.Length.ToString(CultureInfo.CurrentCulture), LargoDelNombre.ToString(CultureInfo.CurrentCulture));
                else if (yaVistos.Contains(cod)) malo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.16", "El código «{0}» está dos veces en el fichero."), cod);
                else if (string.Equals(padre, cod, StringComparison.OrdinalIgnoreCase)) malo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.17", "El grupo «{0}» cuelga de sí mismo. Así el árbol da vueltas y la pantalla de centros se queda colgada al pintarlo."), cod);
                // Only direct self-parenting is caught here; longer loops are found after every
                // row has been read.
                if (malo.Length > 0) { devolver.Add(new FilaDeGrupoLeida { NumeroDeFila = fl, CodGrupo = cod, Nombre = nom, GrupoPadre = padre, Orden = orden, Que = QuePasaConLaFila.NoSePuede, PorQueNo = malo }); continue; }
                yaVistos.Add(cod);
                QuePasaConLaFila queva = QuePasaConLaFila.SeCrea;
                // Name compared with case, parent without, order exactly.
                if (enBd != null) queva = (string.Equals((enBd.Nombre ?? "").Trim(), nom, StringComparison.Ordinal) && string.Equals((enBd.GrupoPadre ?? "").Trim(), padre, StringComparison.OrdinalIgnoreCase) && enBd.Orden == orden) ? QuePasaConLaFila.IgualQueEstaba : QuePasaConLaFila.SeActualiza;
                devolver.Add(new FilaDeGrupoLeida { NumeroDeFila = fl, CodGrupo = cod, Nombre = nom, GrupoPadre = padre, Orden = orden, Que = queva });
            }
            // Parents as they would stand after saving: the existing ones, replaced by the valid rows.
            Dictionary<string, string> padres = enBase.ToDictionary(k => k.Key, k => (k.Value.GrupoPadre ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
            // Valid rows override the parent of their code, so the loop check sees the tree as it
            // would be after saving; rejected rows leave the existing parent in place.
            foreach (FilaDeGrupoLeida f in devolver) if (f.Que != QuePasaConLaFila.NoSePuede) padres[f.CodGrupo] = f.GrupoPadre;
            // Rows rejected in this pass keep their parent in padres, so every group on a loop is
            // marked. File rows A→B and B→A both fail. A row C→A, which only leads into that loop,
            // is accepted, because the walk from C ends when it revisits A.
            for (int i = 0; i < devolver.Count; i++)
            {
                FilaDeGrupoLeida f = devolver[i];
                if (f.Que == QuePasaConLaFila.NoSePuede || !ColgariaDeSiMismo(f.CodGrupo, padres)) continue;
                // The properties are init-only, so the row is replaced by a copy with NoSePuede
                // and the reason.
                devolver[i] = new FilaDeGrupoLeida { NumeroDeFila = f.NumeroDeFila, CodGrupo = f.CodGrupo, Nombre = f.Nombre, GrupoPadre = f.GrupoPadre, Orden = f.Orden, Que = QuePasaConLaFila.NoSePuede,
                    PorQueNo = string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.31", "El grupo «{0}» acaba colgando de sí mismo a través de otros grupos. Así el árbol da vueltas y la pantalla de centros se queda colgada al pintarlo."), f.CodGrupo) };
            }
            return devolver;
        }

        /// <summary>
        /// Follows the parent chain upward from cod; true only when the chain comes back to cod
        /// itself.
        /// </summary>
        private static bool ColgariaDeSiMismo(string cod, Dictionary<string, string> padres)
        {
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string p = padres.TryGetValue(cod, out string x) ? x : "";
            // Stops at an empty parent, at a code with no known parent, or at a code already
            // visited, so loops that do not pass through cod end without returning true.
            while (p.Length > 0 && vistos.Add(p))
            {
                if (string.Equals(p, cod, StringComparison.OrdinalIgnoreCase)) return true;
                p = padres.TryGetValue(p, out string y) ? y : "";
            }
            return false;
        }

        /// <summary>
        /// Parts go in a fixed order: rejected, created, updated, unchanged. Counts of zero or less
        /// are left out. (3, 1, 0, 2) gives "2 filas NO se van a grabar porque tienen algo mal; se
        /// van a crear 3; se van a actualizar 1."
        /// </summary>
        public static string LoQueSeVaAHacer(int seCrean, int seActualizan, int igual, int malas)
        {
            List<string> partes = new List<string>();
            if (malas > 0) partes.Add(malas == 1 ? LanguageService.T("Analitica.Regla.ImportarCentros.18", "1 fila NO se va a grabar porque tiene algo mal") : string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.19", "{0} filas NO se van a grabar porque tienen algo mal"), malas.ToString(CultureInfo.CurrentCulture)));
            if (seCrean > 0) partes.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.20", "se van a crear {0}"), seCrean.ToString(CultureInfo.CurrentCulture)));
            if (seActualizan > 0) partes.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.21", "se van a actualizar {0}"), seActualizan.ToString(CultureInfo.CurrentCulture)));
            if (igual > 0) partes.Add(string.Format(CultureInfo.CurrentCulture, LanguageService.T("Analitica.Regla.ImportarCentros.22", "{0} ya estaban igual y se saltan"), igual.ToString(CultureInfo.CurrentCulture)));
            // All four counts at zero or less give the no-data message instead of an empty
            // sentence.
            if (partes.Count == 0) return LanguageService.T("Analitica.Regla.ImportarCentros.23", "El fichero no tiene ninguna fila con datos.");
            // Only the first character is uppercased in the current culture; a leading digit is
            // left as it is. It needs the first translated part to be non-empty.
            return char.ToUpper(partes[0][0], CultureInfo.CurrentCulture) + partes[0].Substring(1) + (partes.Count > 1 ? "; " + string.Join("; ", partes.Skip(1)) : "") + ".";
        }

        /// <summary>Solo hay algo que grabar si algo se crea o se actualiza.</summary>
        public static bool HayAlgoQueGrabar(int seCrean, int seActualizan) => seCrean + seActualizan > 0;

        /// <summary>
        /// Any value that is not one of the three listed, NoSePuede included, gives "NO SE GRABA".
        /// </summary>
        public static string ComoSeDiceQuePasa(QuePasaConLaFila que)
        {
            switch (que)
            {
                case QuePasaConLaFila.SeCrea: return LanguageService.T("Analitica.Regla.ImportarCentros.24", "se crea");
                case QuePasaConLaFila.SeActualiza: return LanguageService.T("Analitica.Regla.ImportarCentros.25", "se actualiza");
                case QuePasaConLaFila.IgualQueEstaba: return LanguageService.T("Analitica.Regla.ImportarCentros.26", "igual, se salta");
                default: return LanguageService.T("Analitica.Regla.ImportarCentros.27", "NO SE GRABA");
            }
        }

        /// <summary>
        /// Cells follow TitulosDeLaPlantillaDeCentros. "principal", "común" and "sí" read back as
        /// Principal, Comun and true. "TIENDAS" is the first group example, so importing the group
        /// template first lets this row pass the group check.
        /// </summary>
        public static List<string[]> EjemplosDeLaPlantillaDeCentros()
        {
            List<string[]> n = new List<string[]>();
            n.Add(new[] { "TIENDA1", LanguageService.T("Analitica.Regla.ImportarCentros.28", "Tienda del centro"), "TIENDAS", "principal", "sí" });
            n.Add(new[] { "LIMPIEZA", LanguageService.T("Analitica.Regla.ImportarCentros.29", "Limpieza de los locales"), "", "común", "sí" });
            return n;
        }

        /// <summary>
        /// Cells follow TitulosDeLaPlantillaDeGrupos; "NORTE" hangs from "TIENDAS", and the orders
        /// "10" and "20" parse as integers.
        /// </summary>
        public static List<string[]> EjemplosDeLaPlantillaDeGrupos()
        {
            List<string[]> n = new List<string[]>();
            n.Add(new[] { "TIENDAS", "Tiendas", "", "10" });
            n.Add(new[] { "NORTE", LanguageService.T("Analitica.Regla.ImportarCentros.30", "Zona norte"), "TIENDAS", "20" });
            return n;
        }
    }
}
