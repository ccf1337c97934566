/*
 * Builds the CRM kanban board. LoQueSeVeEnElTablero chooses which opportunities appear, and
 * Columnas groups them into one column per catalog state, plus trailing columns for state ids the
 * catalog lacks. Montar sorts each column's cards and totals their amounts, and Resumir adds up
 * the finished columns. ADondeSePuedeMover lists valid targets for a card, and AlMover validates a
 * move and works out the probability the card carries. The forgotten-reminder check is delegated
 * to ReglasPipeline through a temporary OportunidadEnElPipeline.
 */
using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Crm
{
    public static class ReglasTableroKanban
    {
        /// <summary>
        /// Days, counted back from today's date, during which closed opportunities stay on the
        /// board.
        /// </summary>
        public const int DiasQueSeVeLoCerrado = 30;

        public static List<OportunidadDelListado> LoQueSeVeEnElTablero(
            IEnumerable<OportunidadDelListado> todas,
            IReadOnlyList<EstadoDelPipeline> estados,
            FiltroDeOportunidades filtro,
            DateTime ahora)
        {
            var resultado = new List<OportunidadDelListado>();
            // A null list or a null filter gives an empty board instead of throwing.
            if (todas == null || filtro == null) return resultado;

            // 1) Las abiertas van enteras: siguen en marcha y para eso está el tablero.
            resultado.AddRange(ReglasListadoDeOportunidades.Filtrar(
                todas, estados, filtro with { Situacion = SituacionDeLaOportunidad.Abiertas }, ahora));

            // 2) De las cerradas solo las que se cerraron hace menos de 30 días.
            DateTime limite = ahora.Date.AddDays(-DiasQueSeVeLoCerrado);
            // The caller's filter runs twice with only Situacion changed. Each with expression
            // works on a copy, so the caller's filter keeps its own Situacion.
            foreach (OportunidadDelListado o in ReglasListadoDeOportunidades.Filtrar(
                todas, estados, filtro with { Situacion = SituacionDeLaOportunidad.Cerradas }, ahora))
            {
                // With ahora on 31 March the limit is 1 March, so a card closed on 28 February is
                // dropped and one closed on 1 March stays. A closed card with no real closing date
                // is always kept.
                if (o.FechaCierreReal.HasValue && o.FechaCierreReal.Value.Date < limite) continue;
                resultado.Add(o);
            }
            return resultado;
        }

        public static List<ColumnaDelTablero> Columnas(
            IEnumerable<OportunidadDelListado> oportunidades,
            IEnumerable<EstadoDelPipeline> estados,
            DateTime ahora)
        {
            // Ids are trimmed and compared case-insensitively. The first state with a given id
            // wins, and later duplicates and blank ids are skipped.
            var catalogo = new Dictionary<string, EstadoDelPipeline>(StringComparer.OrdinalIgnoreCase);
            var sinOrigen = new List<EstadoDelPipeline>();
            foreach (EstadoDelPipeline e in estados ?? Array.Empty<EstadoDelPipeline>())
            {
                if (e == null || string.IsNullOrWhiteSpace(e.Id)) continue;
                string id = e.Id.Trim();
                if (catalogo.ContainsKey(id)) continue;
                catalogo[id] = e;
                sinOrigen.Add(e);
            }
            // Columns follow Orden, and states with equal Orden are ordered by name in the current
            // culture.
            sinOrigen.Sort((a, b) => a.Orden == b.Orden
                ? string.Compare(a.Nombre, b.Nombre, StringComparison.CurrentCultureIgnoreCase)
                : a.Orden.CompareTo(b.Orden));

            var grupos = new Dictionary<string, List<OportunidadDelListado>>(StringComparer.OrdinalIgnoreCase);
            var sinCatalogo = new List<string>();
            // Every catalog state gets a column, even when no card is in it.
            foreach (EstadoDelPipeline e in sinOrigen) grupos[e.Id.Trim()] = new List<OportunidadDelListado>();

            foreach (OportunidadDelListado o in oportunidades ?? Array.Empty<OportunidadDelListado>())
            {
                if (o == null) continue;
                string id = (o.IdEstado ?? "").Trim();
                // A card whose state id is not in the catalog gets its own group. This includes a
                // blank id, which becomes "" and never matches a catalog id. The group is created
                // once and its id recorded once in sinCatalogo.
                if (!grupos.TryGetValue(id, out var lista))
                {
                    lista = new List<OportunidadDelListado>();
                    grupos[id] = lista; // la carpeta existe aunque el estado se haya borrado
                    sinCatalogo.Add(id);
                }
                lista.Add(o);
            }

            var columnas = new List<ColumnaDelTablero>();
            foreach (EstadoDelPipeline e in sinOrigen)
            {
                columnas.Add(Montar(e.Id.Trim(), e.Nombre, e.Orden, e, grupos[e.Id.Trim()], ahora));
            }
            // Las de estados borrados, al final, sin orden propio y ordenadas entre ellas.
            sinCatalogo.Sort(StringComparer.CurrentCultureIgnoreCase);
            foreach (string id in sinCatalogo)
            {
                // Orphan columns use the raw id as their name and int.MaxValue as Orden, and have
                // no state. So no state-based card rules apply to them, and EsSoloUnaParte is
                // false.
                columnas.Add(Montar(id, id, int.MaxValue, null, grupos[id], ahora));
            }
            return columnas;
        }

        private static ColumnaDelTablero Montar(string id, string nombre, int orden, EstadoDelPipeline estado,
            List<OportunidadDelListado> tarjetas, DateTime ahora)
        {
            // Sorts in place; this same list object becomes the column's Tarjetas.
            OrdenarLasTarjetas(tarjetas, estado, ahora);
            // Sums are rounded only once, at the end, to 2 decimals half away from zero; for
            // example, 0.125 becomes 0.13.
            decimal total = 0, pond = 0;
            int olvidadas = 0;
            foreach (OportunidadDelListado o in tarjetas)
            {
                total += o.ImporteEstimado;
                pond += ReglasPipeline.ValorPonderado(o.ImporteEstimado, o.Probabilidad);
                if (EstaOlvidada(o, estado, ahora)) olvidadas++;
            }
            return new ColumnaDelTablero
            {
                IdEstado = id,
                NombreEstado = string.IsNullOrWhiteSpace(nombre) ? id : nombre,
                Orden = orden,
                Tarjetas = tarjetas,
                Total = Math.Round(total, 2, MidpointRounding.AwayFromZero),
                Ponderado = Math.Round(pond, 2, MidpointRounding.AwayFromZero),
                Olvidadas = olvidadas,
                EsSoloUnaParte = estado != null && estado.EsCerrado
            };
        }

        public static void OrdenarLasTarjetas(List<OportunidadDelListado> tarjetas, EstadoDelPipeline estado, DateTime ahora)
        {
            // A null list or one with fewer than two cards needs no sorting.
            if (tarjetas == null || tarjetas.Count < 2) return;
            // Sort keys, in order: forgotten cards first, then higher normalized priority. Next
            // come cards with a planned close date, earliest first, before those without one. Then
            // larger estimated amount, and finally higher id, so distinct ids always give one
            // fixed order.
            tarjetas.Sort((a, b) =>
            {
                // Recordatorio olvidado primero: el tablero te lleva a la tarjeta que ya no puede esperar.
                bool oa = EstaOlvidada(a, estado, ahora), ob = EstaOlvidada(b, estado, ahora);
                if (oa != ob) return oa ? -1 : 1;

                // b is compared with a, so the higher priority comes first.
                int c = ReglasPipeline.PrioridadNormalizada(b.Prioridad).CompareTo(ReglasPipeline.PrioridadNormalizada(a.Prioridad));
                if (c != 0) return c;

                bool fa = a.FechaCierrePrevista.HasValue, fb = b.FechaCierrePrevista.HasValue;
                if (fa != fb) return fa ? -1 : 1;
                if (fa)
                {
                    c = a.FechaCierrePrevista.Value.Date.CompareTo(b.FechaCierrePrevista.Value.Date);
                    if (c != 0) return c;
                }
                c = b.ImporteEstimado.CompareTo(a.ImporteEstimado);
                if (c != 0) return c;
                return b.IdOportunidad.CompareTo(a.IdOportunidad);
            });
        }

        private static bool EstaOlvidada(OportunidadDelListado o, EstadoDelPipeline estado, DateTime ahora)
        {
            // Only the fields copied here reach ReglasPipeline.EstaOlvidada, and the id is passed
            // as invariant-culture text. This runs on every comparison in the sort as well as in
            // Montar.
            var op = new OportunidadEnElPipeline
            {
                Id = o.IdOportunidad.ToString(System.Globalization.CultureInfo.InvariantCulture),
                IdEstado = o.IdEstado,
                ImporteEstimado = o.ImporteEstimado,
                Probabilidad = o.Probabilidad,
                FechaCierreReal = o.FechaCierreReal,
                ProximaActividad = o.ProximaActividad,
                ProximaActividadPorDelante = o.ProximaActividadPorDelante
            };
            return ReglasPipeline.EstaOlvidada(op, estado, ahora);
        }

        /// <summary>
        /// Targets are active states with a non-blank id, leaving out the current one after
        /// trimming and a case-insensitive compare, sorted by Orden. A null current id leaves out
        /// nothing.
        /// </summary>
        public static List<EstadoDelPipeline> ADondeSePuedeMover(IEnumerable<EstadoDelPipeline> estados, string idEstadoActual)
        {
            var lista = new List<EstadoDelPipeline>();
            foreach (EstadoDelPipeline e in estados ?? Array.Empty<EstadoDelPipeline>())
            {
                if (e == null || string.IsNullOrWhiteSpace(e.Id) || !e.Activo) continue;
                if (string.Equals(e.Id.Trim(), (idEstadoActual ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                lista.Add(e);
            }
            lista.Sort((a, b) => a.Orden.CompareTo(b.Orden));
            return lista;
        }

        public static MovimientoDeTarjeta AlMover(
            OportunidadDelListado tarjeta,
            EstadoDelPipeline destino,
            string motivoDePerdida,
            EstadoDelPipeline estadoDeOrigen = null)
        {
            // The checks run in order, and the first failure returns its message with SePuede
            // false.
            if (tarjeta == null) return MovimientoDeTarjeta.No("Elige una tarjeta.");
            if (destino == null) return MovimientoDeTarjeta.No("Elige un estado de destino.");
            if (!destino.Activo) return MovimientoDeTarjeta.No("Ese estado está dado de baja.");
            if (string.Equals((tarjeta.IdEstado ?? "").Trim(), destino.Id.Trim(), StringComparison.OrdinalIgnoreCase))
                return MovimientoDeTarjeta.No("La tarjeta ya está en ese estado.");

            // La probabilidad que la tarjeta traerá a su nuevo estado. La respetamos si la escribió
            // la persona; si no, es la del estado.
            decimal probabilidad = ReglasPipeline.ProbabilidadAlPasarA(destino, tarjeta.Probabilidad, ReglasPipeline.LaHaEscritoLaPersona(estadoDeOrigen, tarjeta.Probabilidad));

            // A closing target must also pass PuedeCerrarse with the loss reason and the amount. A
            // refusal still reports the computed probability and whether a loss reason is asked
            // for.
            if (destino.EsCerrado)
            {
                DecisionDeCierre cierre = ReglasPipeline.PuedeCerrarse(destino, motivoDePerdida, tarjeta.ImporteEstimado);
                if (!cierre.SePuede)
                    return new MovimientoDeTarjeta
                    {
                        SePuede = false,
                        Motivo = cierre.Motivo,
                        Probabilidad = probabilidad,
                        PideMotivo = destino.EsPerdido,
                        EsCierre = true
                    };
            }

            // Once the checks above pass, a move to a state that is not closed always succeeds.
            return new MovimientoDeTarjeta
            {
                SePuede = true,
                Probabilidad = probabilidad,
                PideMotivo = destino.EsPerdido,
                EsCierre = destino.EsCerrado
            };
        }

        /// <summary>
        /// Adds up each column's count and its already rounded amounts, then rounds the sums once
        /// more. A null list or null columns add nothing.
        /// </summary>
        public static (int Oportunidades, decimal Total, decimal Ponderado, int Olvidadas) Resumir(IEnumerable<ColumnaDelTablero> columnas)
        {
            int oportunidades = 0, olvidadas = 0;
            decimal total = 0, pond = 0;
            foreach (ColumnaDelTablero c in columnas ?? Array.Empty<ColumnaDelTablero>())
            {
                if (c == null) continue;
                oportunidades += c.Cuantas;
                total += c.Total;
                pond += c.Ponderado;
                olvidadas += c.Olvidadas;
            }
            return (oportunidades, Math.Round(total, 2, MidpointRounding.AwayFromZero),
                Math.Round(pond, 2, MidpointRounding.AwayFromZero), olvidadas);
        }
    }
}
