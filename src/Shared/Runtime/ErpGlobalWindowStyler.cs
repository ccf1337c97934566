/*
 * Restyles every desktop window of the running application. A module initializer starts a
 * half-second UI timer that scans the open windows. Each window seen for the first time gets the
 * tab-title style and, unless it is a generic table window, a toolbar styler that is looked up by
 * reflection. A window's content may still be building when it is detected, so styling is repeated
 * at several moments after detection and again on its Opened event. Every step swallows
 * exceptions, so styling can never stop a window from opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SolvaDor.Shared.Styles;

namespace SolvaDor.Shared.Runtime
{
    public static class ErpGlobalWindowStyler
    {
        /// <summary>
        /// Holds the identity hash codes of windows already hooked. An entry is removed when its
        /// window closes, so each live window gets its Closed and Opened handlers only once.
        /// </summary>
        private static readonly HashSet<int> VentanasDetectadas = new();

        private static bool _started;
        private static DispatcherTimer? _timer;

        /// <summary>
        /// Runs when the module loads, so scanning starts without any caller needing to invoke
        /// Start.
        /// </summary>
        [ModuleInitializer]
        public static void Init()
        {
            Start();
        }

        public static void Start()
        {
            // Makes repeated calls to Start create only one timer.
            if (_started)
                return;

            _started = true;

            // Posted at Background priority, so the first scan and the timer creation run on the
            // UI thread after the work already queued there.
            Dispatcher.UIThread.Post(() =>
            {
                AplicarAventanasAbiertas();

                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };

                _timer.Tick += (_, _) => AplicarAventanasAbiertas();
                _timer.Start();
            }, DispatcherPriority.Background);
        }

        public static void AplicarAventanasAbiertas()
        {
            try
            {
                if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
                    return;

                foreach (var rawWindow in lifetime.Windows.ToList())
                {
                    if (rawWindow is not Window window)
                        continue;

                    // RuntimeHelpers.GetHashCode gives the object-identity hash, which ignores any
                    // GetHashCode override on the window type.
                    var id = RuntimeHelpers.GetHashCode(window);

                    if (!VentanasDetectadas.Add(id))
                        continue;

                    window.Closed += (_, _) => VentanasDetectadas.Remove(id);

                    ProgramarAplicacionesDiferidas(window);

                    window.Opened += (_, _) => ProgramarAplicacionesDiferidas(window);
                }
            }
            catch (Exception)
            {
                // No romper arranque ni apertura de ventanas por estilo global.
            }
        }

        /// <summary>
        /// Styles the window at Background priority, at Render priority, and then after further
        /// waits of 150, 350 and 750 ms (about 150, 500 and 1250 ms after the delayed sequence
        /// starts). This reaches controls that the window's own loading code adds late. Aplicar
        /// runs many times on the same window, so it must tolerate being repeated.
        /// </summary>
        private static void ProgramarAplicacionesDiferidas(Window window)
        {
            Dispatcher.UIThread.Post(() => Aplicar(window), DispatcherPriority.Background);
            Dispatcher.UIThread.Post(() => Aplicar(window), DispatcherPriority.Render);

            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await Task.Delay(150);
                    Aplicar(window);

                    await Task.Delay(350);
                    Aplicar(window);

                    await Task.Delay(750);
                    Aplicar(window);
                }
                catch (Exception)
                {
                    // No romper apertura de ventanas por estilo global.
                }
            }, DispatcherPriority.Background);
        }

        public static void Aplicar(Window window)
        {
            if (window == null)
                return;

            try
            {
                ErpTabTitleStyle.ApplyTo(window);

                // Generic table windows keep the tab-title style but skip the global toolbar.
                if (IsGenericTableWindow(window))
                    return;

                AplicarToolbarGlobalSiExiste(window);
            }
            catch (Exception)
            {
                // No romper por mejorar visual.
            }
        }

        private static bool IsGenericTableWindow(Window window)
        {
            var type = window.GetType();
            var fullName = type.FullName ?? string.Empty;

            return string.Equals(type.Name, "GenericTableWindow", StringComparison.Ordinal) ||
                   fullName.Contains("SolvaDor.Modules.Tablas.Generic", StringComparison.OrdinalIgnoreCase) ||
                   fullName.Contains("GenericTableWindow", StringComparison.OrdinalIgnoreCase);
        }

        private static void AplicarToolbarGlobalSiExiste(Window window)
        {
            try
            {
                // The toolbar styler is resolved by name at run time. If no type by that name can
                // be found, the step is skipped; otherwise its public static Aplicar method is
                // invoked with the window.
                var stylerType = Type.GetType("SolvaDor.Shared.Runtime.ErpGlobalToolbarStyler");

                if (stylerType == null)
                    return;

                var method = stylerType.GetMethod(
                    "Aplicar",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

                method?.Invoke(null, new object[] { window });
            }
            catch (Exception)
            {
                // No romper por mejorar visual.
            }
        }
    }
}
