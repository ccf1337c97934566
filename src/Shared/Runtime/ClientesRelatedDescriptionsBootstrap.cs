/*
 * On module load, this code starts a dispatcher timer that polls the desktop application's open
 * windows every 1.5 seconds and fills description text boxes in the Clientes window from the codes
 * typed beside them. It finds each box by on-screen layout: first a label whose text matches one
 * of a binding's labels, then the text boxes on the same visual row to that label's right. A
 * per-window signature of all code values skips a pass when nothing changed. Descriptions come
 * from a repository type located and called through reflection, with hit and miss caches shared by
 * every window. Exceptions are swallowed at each level so polling keeps running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace SolvaDor.Shared.Runtime;

public static class ClientesRelatedDescriptionsBootstrap
{
    /// <summary>
    /// Module initializers run when the assembly loads, possibly before any UI exists, so the timer
    /// is created later on the UI thread at Background priority.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void Init()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // The null check keeps a single timer even if this posted callback were run more
                // than once.
                if (_timer != null) return;

                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1500)
                };

                // DispatcherTimer ticks on the UI thread, so ApplyAll can read and write controls
                // directly.
                _timer.Tick += (_, _) => ApplyAll();
                _timer.Start();
            }
            catch
            {
            }
        }, DispatcherPriority.Background);
    }

    private static void ApplyAll()
    {
        try
        {
            var windows = GetWindows();

            foreach (var window in windows)
            {
                if (!IsClientesWindow(window))
                    continue;

                ApplyToClientesWindow(window);
            }
        }
        catch
        {
        }
    }

    private static IEnumerable<Window> GetWindows()
    {
        // Under any lifetime other than classic desktop, or with no current application, this
        // yields nothing and each tick does no work.
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
               ?? Enumerable.Empty<Window>();
    }

    /// <summary>
    /// The title must equal "Clientes" exactly, ignoring case, while the type name only has to
    /// contain "ClientesWindow", so a full name such as "App.Views.ClientesWindow" qualifies.
    /// </summary>
    private static bool IsClientesWindow(Window w)
    {
        var title = w.Title ?? string.Empty;
        var typeName = w.GetType().FullName ?? w.GetType().Name;

        return title.Equals("Clientes", StringComparison.OrdinalIgnoreCase)
               || typeName.Contains("ClientesWindow", StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyToClientesWindow(Window window)
    {
        // A newly seen window starts with an empty LastSignature. Every real signature is
        // non-empty because it contains the binding names, so the first pass over a window always
        // applies.
        if (!_states.TryGetValue(window, out var state))
        {
            state = new WindowStateInfo();
            _states[window] = state;
        }

        var signature = BuildSignature(window);
        // When no code box has changed since the last pass, nothing is looked up again. A lookup
        // that found nothing is therefore retried only after the code text changes.
        if (signature == state.LastSignature)
            return;

        state.LastSignature = signature;

        foreach (var binding in LookupBindings)
        {
            try
            {
                // Each binding is isolated, so a failure in one field does not stop the remaining
                // fields from being filled.
                ResolveAndSet(window, binding);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds a string in LookupBindings order, such as "Forma Pago=01|Tipo Pago=|Moneda=EUR|...".
    /// A binding whose code box is not found contributes an empty value.
    /// </summary>
    private static string BuildSignature(Window window)
    {
        var parts = new List<string>();

        foreach (var binding in LookupBindings)
        {
            var (codeBox, _) = FindCodeAndDescriptionTextBoxes(window, binding.Labels);
            var current = codeBox?.Text?.Trim() ?? string.Empty;
            parts.Add($"{binding.Name}={current}");
        }

        return string.Join("|", parts);
    }

    private static void ResolveAndSet(Window window, LookupBinding binding)
    {
        var (codeBox, descBox) = FindCodeAndDescriptionTextBoxes(window, binding.Labels);
        if (codeBox == null)
            return;

        var keyValue = codeBox.Text?.Trim() ?? string.Empty;
        // Clearing the code also clears its description, so no stale text is left next to an empty
        // code.
        if (string.IsNullOrWhiteSpace(keyValue))
        {
            if (descBox != null)
                descBox.Text = string.Empty;

            return;
        }

        var description = LookupDescription(binding, keyValue);
        // A lookup that finds nothing leaves whatever text the description box already holds.
        if (string.IsNullOrWhiteSpace(description))
            return;

        if (descBox != null)
            descBox.Text = description;
    }

    private static (TextBox? CodeBox, TextBox? DescBox) FindCodeAndDescriptionTextBoxes(Window window, string[] labels)
    {
        // Every control with a position relative to the window becomes a label candidate. Controls
        // without plain string text get null text, which never matches a label.
        var labelControls = GetAllControls(window)
            .Select(c => new
            {
                Control = c,
                Text = GetControlText(c),
                Rect = GetRect(window, c)
            })
            .Where(x => x.Rect != null)
            .ToList();

        var textBoxes = GetAllControls(window)
            .OfType<TextBox>()
            .Select(tb => new
            {
                TextBox = tb,
                Rect = GetRect(window, tb)
            })
            .Where(x => x.Rect != null)
            .ToList();

        // Labels are tried in their listed order. The first label that yields a code box decides
        // the result, even when no description box is found for it.
        foreach (var label in labels)
        {
            // When several controls match a label, the topmost one (smallest Y) is used.
            var labelControl = labelControls
                .Where(x => TextLooksLikeLabel(x.Text, label))
                .OrderBy(x => x.Rect!.Value.Y)
                .FirstOrDefault();

            if (labelControl == null)
                continue;

            var labelRect = labelControl.Rect!.Value;
            var rowY = labelRect.Center.Y;

            // A text box shares the label's row when their vertical centres differ by less than 18
            // px. For example, a label centred at Y 100 and a box from Y 88 with height 24 (centre
            // 100) qualify.
            var candidatesRow = textBoxes
                .Where(x => Math.Abs(x.Rect!.Value.Center.Y - rowY) < 18)
                .OrderBy(x => x.Rect!.Value.X)
                .ToList();

            // The code box is the leftmost row box that starts to the right of the label, with up
            // to 4 px of overlap allowed.
            var codeBox = candidatesRow
                .Where(x => x.Rect!.Value.X > labelRect.Right - 4)
                .OrderBy(x => x.Rect!.Value.X)
                .FirstOrDefault();

            if (codeBox == null)
                continue;

            var codeRect = codeBox.Rect!.Value;

            // candidatesRow is already sorted by X, so this takes the leftmost other box on the
            // row that starts more than 8 px past the code box and is at least 90 px wide.
            var descBoxRowStrict = candidatesRow
                .Where(x => x.TextBox != codeBox.TextBox)
                .Where(x => x.Rect!.Value.X > codeRect.Right + 8)
                .FirstOrDefault(x => x.Rect!.Value.Width >= 90);

            if (descBoxRowStrict != null)
                return (codeBox.TextBox, descBoxRowStrict.TextBox);

            // The fallback widens the row tolerance to 28 px and requires a 20 px gap and a width
            // of at least 80 px.
            var relaxedDescBox = textBoxes
                .Where(x => x.TextBox != codeBox.TextBox)
                .Where(x => Math.Abs(x.Rect!.Value.Center.Y - rowY) < 28)
                .Where(x => x.Rect!.Value.X > codeRect.Right + 20)
                .Where(x => x.Rect!.Value.Width >= 80)
                .OrderBy(x => x.Rect!.Value.X)
                .FirstOrDefault();

            // The description box may be null here. Callers then read the code but write nothing.
            return (codeBox.TextBox, relaxedDescBox?.TextBox);
        }

        return (null, null);
    }

    private static bool TextLooksLikeLabel(string? actual, string expected)
    {
        // After normalising and trimming colons, "Forma de Pago:" becomes "FormadePago" and "Cond.
        // Entrega" becomes "CondEntrega", the same as "Cond Entrega".
        var a = Normalize(actual).TrimEnd(':');
        var b = Normalize(expected).TrimEnd(':');
        // The match runs both ways, so "Zona" also matches "Zona Comercial" and a one-letter label
        // would match any label that contains it. An empty normalised text never matches.
        if (a.Length == 0 || b.Length == 0)
            return false;
        return a.Equals(b, StringComparison.OrdinalIgnoreCase)
               || a.Contains(b, StringComparison.OrdinalIgnoreCase)
               || b.Contains(a, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only dots and spaces are removed and only the listed accents are folded. Other characters
    /// such as "/" stay, so "Puerto/Aropu." becomes "Puerto/Aropu".
    /// </summary>
    private static string Normalize(string? text)
    {
        return (text ?? string.Empty)
            .Replace(".", string.Empty)
            .Replace(" ", string.Empty)
            .Replace("á", "a").Replace("Á", "A")
            .Replace("é", "e").Replace("É", "E")
            .Replace("í", "i").Replace("Í", "I")
            .Replace("ó", "o").Replace("Ó", "O")
            .Replace("ú", "u").Replace("Ú", "U")
            .Replace("ü", "u").Replace("Ü", "U");
    }

    private static Rect? GetRect(Window root, Control control)
    {
        try
        {
            // A null translation, or any exception, drops the control from layout matching.
            var p = control.TranslatePoint(new Point(0, 0), root);
            if (p == null) return null;
            return new Rect(p.Value, control.Bounds.Size);
        }
        catch
        {
            return null;
        }
    }

    private static string? GetControlText(Control control)
    {
        // Only plain string content counts. A ContentControl whose Content is not a string falls
        // through to the header arm, then to null.
        return control switch
        {
            TextBlock tb => tb.Text,
            ContentControl cc when cc.Content is string s => s,
            HeaderedContentControl hcc when hcc.Header is string s => s,
            _ => null
        };
    }

    private static IEnumerable<Control> GetAllControls(Control root)
    {
        // The root itself is yielded first, followed by its visual descendants.
        yield return root;

        foreach (var child in root.GetVisualDescendants().OfType<Control>())
            yield return child;
    }

    private static string LookupDescription(LookupBinding binding, string code)
    {
        // Candidates and their description fields are tried in order, and the first non-blank
        // result wins.
        foreach (var candidate in binding.Candidates)
        {
            foreach (var field in candidate.DescriptionFields)
            {
                var data = TryGenericLookup(candidate.Table, candidate.KeyField, code, field);

                if (!string.IsNullOrWhiteSpace(data))
                    return data;
            }
        }

        return string.Empty;
    }

    private static string TryGenericLookup(string table, string keyField, string keyValue, string descriptionField)
    {
        // The key looks like "Monedas|CodMoneda|EUR|Moneda". Both caches compare ignoring case, so
        // "eur" and "EUR" share one entry.
        var key = $"{table}|{keyField}|{keyValue}|{descriptionField}";

        if (_descriptionCache.TryGetValue(key, out var cached))
            return cached;

        // A key that once returned blank or threw is not queried again, because nothing here
        // removes entries from the miss cache.
        if (_negativeCache.Contains(key))
            return string.Empty;

        try
        {
            // Each uncached lookup scans every loaded assembly for the type name, ignoring case,
            // and builds a new repository instance.
            var repoType = AppDomain.CurrentDomain
                .GetAssemblies()
                .Select(a => SafeGetType(a, "SolvaDor.Shared.Repositories.GenericAccessLookupRepository"))
                .FirstOrDefault(t => t != null);

            if (repoType == null)
                return string.Empty;

            var repo = CreateRepository(repoType);
            if (repo == null)
                return string.Empty;

            // The method is the first one, of any visibility, with this name and four parameters.
            // It receives the strings in the order table, key field, key value, description field.
            var method = repoType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(m =>
                    m.Name.Equals("ObtenerDescripcionPorCodigo", StringComparison.OrdinalIgnoreCase) &&
                    m.GetParameters().Length == 4);

            if (method == null)
                return string.Empty;

            var raw = method.Invoke(repo, new object[] { table, keyField, keyValue, descriptionField });
            var result = raw?.ToString()?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(result))
            {
                _descriptionCache[key] = result;
                return result;
            }

            _negativeCache.Add(key);
            return string.Empty;
        }
        catch
        {
            // Exceptions are recorded as misses, just like blank results.
            _negativeCache.Add(key);
            return string.Empty;
        }
    }

    private static Type? SafeGetType(Assembly asm, string name)
    {
        try
        {
            return asm.GetType(name, throwOnError: false, ignoreCase: true);
        }
        catch
        {
            return null;
        }
    }

    private static object? CreateRepository(Type repoType)
    {
        try
        {
            // GetConstructor with Type.EmptyTypes finds only a public parameterless constructor.
            // Otherwise the constructor with the fewest parameters, public or not, is used with
            // default arguments.
            var parameterless = repoType.GetConstructor(Type.EmptyTypes);
            if (parameterless != null)
                return Activator.CreateInstance(repoType);

            var ctor = repoType
                .GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .OrderBy(c => c.GetParameters().Length)
                .FirstOrDefault();

            if (ctor == null)
                return null;

            var args = ctor.GetParameters()
                .Select(p => DefaultValue(p.ParameterType))
                .ToArray();

            return ctor.Invoke(args);
        }
        catch
        {
            return null;
        }
    }

    private static object? DefaultValue(Type type)
    {
        // Value types get their zero value, for example 0 for int or false for bool, and reference
        // types get null.
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    /// <summary>
    /// Per-window state holding the signature from the last pass that ran.
    /// </summary>
    private sealed class WindowStateInfo
    {
        public string LastSignature { get; set; } = string.Empty;
    }

    /// <summary>
    /// Name is used only in the signature. Labels are the on-screen texts to look for, and
    /// Candidates are the tables queried in order.
    /// </summary>
    private sealed record LookupBinding(
        string Name,
        string[] Labels,
        LookupCandidate[] Candidates);

    /// <summary>
    /// One table to query, its key column, and the description columns to try in order.
    /// </summary>
    private sealed record LookupCandidate(
        string Table,
        string KeyField,
        string[] DescriptionFields);

    /// <summary>
    /// One state per window ever seen. Entries are added but never removed here.
    /// </summary>
    private static readonly Dictionary<Window, WindowStateInfo> _states = new();
    private static readonly Dictionary<string, string> _descriptionCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _negativeCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each binding ties the on-screen labels of one field to the table and columns that hold its
    /// description.
    /// </summary>
    private static readonly LookupBinding[] LookupBindings =
    {
        new(
            "Forma Pago",
            new[] { "Forma Pago", "Forma de Pago", "FormaPago" },
            new[]
            {
                new LookupCandidate("ModoPago", "CodPago", new[] { "Descripcion" })
            }),

        new(
            "Tipo Pago",
            new[] { "Tipo Pago", "TipoPago" },
            new[]
            {
                new LookupCandidate("TipoPago", "CodPago", new[] { "Descripcion" })
            }),

        new(
            "Moneda",
            new[] { "Moneda", "Cod Moneda", "CodMoneda" },
            new[]
            {
                new LookupCandidate("Monedas", "CodMoneda", new[] { "Moneda" })
            }),

        new(
            "Representante",
            new[] { "Representante", "Repres." },
            new[]
            {
                new LookupCandidate("Representantes", "CodRepresentante", new[] { "Nombre" })
            }),

        new(
            "Agencia",
            new[] { "Agencia", "Agencia Transporte", "AgenciaTransporte" },
            new[]
            {
                new LookupCandidate("Agencias", "CodAgencia", new[] { "NombreAgencia" })
            }),

        new(
            "Zona",
            new[] { "Zona" },
            new[]
            {
                new LookupCandidate("Zonas", "CodZona", new[] { "Descripcion" })
            }),

        new(
            "Propios 1",
            new[] { "Propios 1", "Propio 1", "Propio1" },
            new[]
            {
                new LookupCandidate("ClientesPropios1", "CodPropio1", new[] { "Descripcion" })
            }),

        new(
            "Propios 2",
            new[] { "Propios 2", "Propio 2", "Propio2" },
            new[]
            {
                new LookupCandidate("ClientesPropios2", "CodPropio2", new[] { "Descripcion" })
            }),

        new(
            "Propios 3",
            new[] { "Propios 3", "Propio 3", "Propio3" },
            new[]
            {
                new LookupCandidate("ClientesPropios3", "CodPropio3", new[] { "Descripcion" })
            }),

        new(
            "Cond. Entrega",
            new[] { "Cond. Entrega", "Cond Entrega", "Condicion Entrega" },
            new[]
            {
                new LookupCandidate("IntrastatCondEntrega", "CodCondEntrega", new[] { "Descripcion" })
            }),

        new(
            "Nat. Transac.",
            new[] { "Nat. Transac.", "Nat Transac", "Naturaleza Transaccion" },
            new[]
            {
                new LookupCandidate("IntNaturalezaTrans", "Codigo", new[] { "Descripcion" })
            }),

        new(
            "Mod. Transp.",
            new[] { "Mod. Transp.", "Mod Transp", "Modo Transporte" },
            new[]
            {
                new LookupCandidate("IntrastatModosTransportes", "CodModoTransporte", new[] { "Descripcion" })
            }),

        new(
            "Puerto/Aropu.",
            new[] { "Puerto/Aropu.", "Puerto", "Aropu" },
            new[]
            {
                new LookupCandidate("IntrastatPuertos", "CodPuerto", new[] { "Descripcion" })
            }),
    };
    /// <summary>
    /// Assigned once on the UI thread in Init and kept for the life of the process.
    /// </summary>
    private static DispatcherTimer? _timer;
}
