namespace SolvaDor.Shared.Fiscal.Oficial.Espana.Verifactu
{
    /// <summary>
    /// El desfase entre el reloj de este equipo y la hora que da la AEAT en sus respuestas.
    /// </summary>
    public static class RelojDeLaAeat
    {
        private static readonly object Cerrojo = new object();

        private static TimeSpan? _desfase;

        /// <summary>Lo que va adelantado este equipo respecto a la AEAT; null si aún no se sabe.</summary>
        public static TimeSpan? Desfase
        {
            get
            {
                lock (Cerrojo)
                    return _desfase;
            }
        }

        /// <summary>
        /// The offset is positive when this machine is ahead; the last reading replaces the
        /// previous one without averaging.
        /// </summary>
        public static void Anotar(DateTimeOffset horaAeat, DateTimeOffset localAlRecibir)
        {
            lock (Cerrojo)
                _desfase = localAlRecibir - horaAeat;
        }

        /// <summary>La hora local corregida con el desfase; sin desfase conocido, la misma.</summary>
        public static DateTimeOffset AhoraSegunLaAeat(DateTimeOffset local)
        {
            // The offset is read once under the lock, so a concurrent Olvidar cannot leave a null
            // between the check and its use.
            TimeSpan? desfase = Desfase;
            if (!desfase.HasValue)
                return local;
            // Example: with a local time of 10:00:05 and an offset of +5 s, this gives 10:00:00.
            return local - desfase.Value;
        }

        public static void Olvidar()
        {
            lock (Cerrojo)
                _desfase = null;
        }
    }
}
