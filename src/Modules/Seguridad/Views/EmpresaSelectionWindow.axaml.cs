/*
 * Shows a modal list of companies and closes with the chosen EmpresaInfo as the dialog result, or
 * null when the user exits. The choice comes from the grid's selected row, or from
 * EmpresaSeleccionada when no row is selected. The constructor preselects the first company. An
 * admin panel, shown only to administrators, applies the structure updates in Actualiza.dbq to one
 * or all companies on a background thread and shows a per-company summary. It can also open the
 * database administration window and reload the list when that window reports changes, keeping the
 * previous selection by Codigo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Seguridad.Views;

public partial class EmpresaSelectionWindow : Window
{
    /// <summary>
    /// Fallback selection, used whenever the grid has no selected item; the constructor and
    /// RecargarEmpresasAsync keep it in step with the grid.
    /// </summary>
    public EmpresaInfo? EmpresaSeleccionada { get; set; }

    public ObservableCollection<EmpresaInfo> Empresas { get; } = new();

    public EmpresaSelectionWindow()
    {
        InitializeComponent();
        // Makes the window itself the binding source, so the view binds directly to Empresas and
        // EmpresaSeleccionada.
        DataContext = this;
    }

    public EmpresaSelectionWindow(IEnumerable<EmpresaInfo> empresas) : this(empresas, false)
    {
    }

    public EmpresaSelectionWindow(IEnumerable<EmpresaInfo> empresas, bool esCambioDeEmpresa)
    {
        InitializeComponent();
        DataContext = this;

        foreach (EmpresaInfo emp in empresas)
            Empresas.Add(emp);

        // With an empty input nothing is preselected, so choosing without a selection closes with
        // null, the same result as Salir.
        if (Empresas.Count > 0)
        {
            EmpresaSeleccionada = Empresas[0];
            EmpresasGrid.SelectedItem = EmpresaSeleccionada;
        }

        // A missing session user counts as a non-administrator, so the panel stays hidden.
        AdminPanel.IsVisible = AppSession.CurrentUser?.Administrador ?? false;

        if (esCambioDeEmpresa)
            Title = LanguageService.T("Seguridad.EmpresaSel.TituloCambio", "Cambiar de empresa (se cerrarán las ventanas abiertas)");
    }

    private void ElegirButton_Click(object? sender, RoutedEventArgs e)
    {
        ElegirEmpresa();
    }

    private void SalirButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void EmpresasGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        ElegirEmpresa();
    }

    private void ElegirEmpresa()
    {
        // Close passes this value back to whoever awaited ShowDialog; null means no company was
        // chosen.
        EmpresaInfo? seleccionada = EmpresasGrid.SelectedItem as EmpresaInfo ?? EmpresaSeleccionada;
        Close(seleccionada);
    }

    private async void ActualizaButton_Click(object? sender, RoutedEventArgs e)
    {
        EmpresaInfo? empresa = EmpresasGrid.SelectedItem as EmpresaInfo ?? EmpresaSeleccionada;
        if (empresa == null)
        {
            await DialogService.MostrarErrorAsync(this,
                LanguageService.T("Seguridad.EmpresaSel.ActualizarTitulo"),
                LanguageService.T("Seguridad.EmpresaSel.SeleccionaEmpresa"));
            return;
        }

        // Wraps the single company in a list so single and full updates share one code path and
        // one summary format.
        await EjecutarActualizacionAsync(new List<EmpresaInfo> { empresa });
    }

    private async void ActualizaTodoButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Empresas.Count == 0)
        {
            await DialogService.MostrarErrorAsync(this,
                LanguageService.T("Seguridad.EmpresaSel.ActualizarTitulo"),
                LanguageService.T("Seguridad.EmpresaSel.SinEmpresas"));
            return;
        }

        // The confirmation message template receives the company count as its first format
        // argument.
        bool confirma = await DialogService.PreguntarSiNoAsync(this,
            LanguageService.T("Seguridad.EmpresaSel.ActualizarTodoTitulo"),
            string.Format(LanguageService.T("Seguridad.EmpresaSel.ActualizarTodoMensaje"), Empresas.Count),
            LanguageService.T("Seguridad.EmpresaSel.ActualizaTodo"),
            LanguageService.T("Common.Cancel"));
        if (!confirma) return;

        await EjecutarActualizacionAsync(Empresas.ToList());
    }

    /// <summary>
    /// Aplica las actualizaciones del Actualiza.dbq sobre una o varias empresas y
    /// muestra un resumen. Cada empresa se procesa de forma independiente: un
    /// fallo en una no impide actualizar las demás.
    /// </summary>
    private async Task EjecutarActualizacionAsync(List<EmpresaInfo> empresas)
    {
        string ruta = Path.Combine(AppContext.BaseDirectory, "Actualiza.dbq");
        // The panel is disabled for the whole run, so a second update or admin action cannot start
        // mid-run; the finally block re-enables it even after an early return.
        AdminPanel.IsEnabled = false;
        try
        {
            List<DbEstructuraUpdateService.Instruccion> instrucciones;
            var servicio = new DbEstructuraUpdateService();

            try
            {
                // The file is read once for all companies; a read error is shown and aborts before
                // any company is touched.
                instrucciones = servicio.LeerInstrucciones(ruta);
            }
            catch (Exception ex)
            {
                await DialogService.MostrarErrorAsync(this, LanguageService.T("Seguridad.EmpresaSel.ActualizarTitulo"), ex.Message);
                return;
            }

            var resultados = new List<DbEstructuraUpdateService.ResultadoActualizacion>();
            foreach (EmpresaInfo empresa in empresas)
            {
                try
                {
                    DbEstructuraUpdateService.ResultadoActualizacion res =
                        await Task.Run(() => servicio.ActualizarEmpresa(empresa, instrucciones));
                    resultados.Add(res);
                }
                catch (Exception ex)
                {
                    // An exception becomes a result flagged ConError with the error text, so the
                    // summary still lists this company and the loop carries on with the next one.
                    var fallo = new DbEstructuraUpdateService.ResultadoActualizacion
                    {
                        Empresa = empresa.NombreEmpresa,
                        ConError = true
                    };
                    fallo.Errores.Add(DbEngineHelper.ExtraerDetalleError(ex) +
                                      DetalleAdicionalSiParecePostgresMalConfigurada(ex, empresa));
                    resultados.Add(fallo);
                }
            }

            await DialogService.MostrarErrorAsync(this,
                LanguageService.T("Seguridad.EmpresaSel.ResultadoTitulo"),
                FormatearResultados(resultados, instrucciones));
        }
        finally
        {
            AdminPanel.IsEnabled = true;
        }
    }

    private static string DetalleAdicionalSiParecePostgresMalConfigurada(Exception ex, EmpresaInfo empresa)
    {
        // Adds a hint only when all three conditions hold: the exception is a
        // FileNotFoundException, its message mentions an Access database, and the company has a
        // non-blank PostgreSQL database name. Otherwise it returns an empty string, so the error
        // text is unchanged.
        if (ex is not FileNotFoundException fnf
            || !fnf.Message.Contains("base de datos Access", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(empresa.BaseDatosPostgres))
        {
            return string.Empty;
        }

        return " -- AVISO: esta empresa tiene configurado un nombre de base de datos PostgreSQL (\""
            + empresa.BaseDatosPostgres + "\"), así que probablemente debería tratarse como Postgres en vez de "
            + "Access. Comprueba, en Permisos.accdb/WELBEVIO_permisos, que la tabla \"Empresas\" tiene el campo \"Motor\" "
            + "(si no existe, hay que añadirlo A MANO -- nunca con \"Actualizar\") y que vale 2 en la fila de esta "
            + "empresa.";
    }

    private static string FormatearResultados(
        List<DbEstructuraUpdateService.ResultadoActualizacion> resultados,
        List<DbEstructuraUpdateService.Instruccion> instrucciones)
    {
        var sb = new System.Text.StringBuilder();
        // These counts come from the instruction list, not from any result, and are used only for
        // the notes appended after all the companies.
        int guardadasAccess = instrucciones.Count(i => i.Comando == "CONSULTA");
        int renombrarBorrar = instrucciones.Count(i => i.Comando is "DelCAMPO" or "CAMPO");

        foreach (DbEstructuraUpdateService.ResultadoActualizacion res in resultados)
        {
            sb.AppendLine($"— {res.Empresa} —");
            // The up-to-date line appears only when there were no changes and no error; any list
            // that still has entries, such as NoAplicaron, is printed after it.
            if (!res.HuboCambios && !res.ConError)
            {
                sb.AppendLine("  Ya estaba al día. No se ha añadido nada nuevo.");
            }
            if (res.TablasCreadas.Count > 0)
                sb.AppendLine($"  Tablas creadas: {string.Join(", ", res.TablasCreadas)}");
            if (res.CamposAnadidos.Count > 0)
                sb.AppendLine($"  Campos añadidos ({res.CamposAnadidos.Count}): {string.Join(", ", res.CamposAnadidos)}");
            if (res.IndicesCreados.Count > 0)
                sb.AppendLine($"  Índices creados: {string.Join(", ", res.IndicesCreados)}");
            // Lists that can grow long go through Resumir, which caps them at six names; the
            // others print every name.
            if (res.LongitudCeroPermitida.Count > 0)
                sb.AppendLine($"  \"Permitir longitud cero\" aplicado ({res.LongitudCeroPermitida.Count}): {Resumir(res.LongitudCeroPermitida)}");
            if (res.TamanoAmpliado.Count > 0)
                sb.AppendLine($"  Tamaño ampliado ({res.TamanoAmpliado.Count}): {string.Join(", ", res.TamanoAmpliado)}");
            if (res.ConvertidosATextoLargo.Count > 0)
                sb.AppendLine($"  Convertido a Texto Largo ({res.ConvertidosATextoLargo.Count}): {string.Join(", ", res.ConvertidosATextoLargo)}");
            foreach (string aviso in res.Avisos)
            {
                sb.AppendLine($"  {aviso}");
            }
            if (res.NoAplicaron.Count > 0)
                sb.AppendLine($"  Sin cambios, ya estaba puesto o no aplica aquí ({res.NoAplicaron.Count}): {Resumir(res.NoAplicaron)}");
            if (res.Errores.Count > 0)
            {
                sb.AppendLine("  ERRORES:");
                foreach (string error in res.Errores)
                    sb.AppendLine($"    - {error}");
            }
            // A blank line separates each company's block from the next.
            sb.AppendLine();
        }

        if (guardadasAccess > 0)
        {
            sb.AppendLine($"Nota: Actualiza.dbq trae {guardadasAccess} consulta(s) guardada(s) de Access -- no se tocan "
                + "(no todas se pueden traducir a Postgres y el programa ya no depende de ninguna consulta guardada).");
        }
        if (renombrarBorrar > 0)
        {
            sb.AppendLine($"Nota: Actualiza.dbq trae {renombrarBorrar} instrucción(es) de renombrar/borrar un campo -- "
                + "tampoco se ejecutan nunca automáticamente, para no arriesgarse a borrar datos.");
        }

        return sb.ToString();
    }

    private async void AdministrarButton_Click(object? sender, RoutedEventArgs e)
    {
        EmpresaInfo? empresa = EmpresasGrid.SelectedItem as EmpresaInfo ?? EmpresaSeleccionada;
        // The check only applies when companies exist; with an empty list the administration
        // window opens without a company, so the first company can still be set up.
        if (empresa == null && Empresas.Count > 0)
        {
            await DialogService.MostrarErrorAsync(this,
                LanguageService.T("Seguridad.AdminBD.Titulo"),
                LanguageService.T("Seguridad.EmpresaSel.SeleccionaEmpresa"));
            return;
        }

        // Opens the administration window for the selected company when there is one, or the
        // parameterless version when the list is empty.
        var ventana = empresa != null
            ? new AdministracionBaseDatosWindow(empresa)
            : new AdministracionBaseDatosWindow();

        await ventana.ShowDialog(this);

        // The list is reloaded only when the administration window reports a change in companies,
        // which avoids an extra repository read after a dialog that changed nothing.
        if (ventana.HuboCambiosEnEmpresas)
        {
            await RecargarEmpresasAsync();
        }
    }

    private async Task RecargarEmpresasAsync()
    {
        // The code is captured before Clear, because clearing the collection drops the grid's
        // selection.
        string? codigoSeleccionado = (EmpresasGrid.SelectedItem as EmpresaInfo ?? EmpresaSeleccionada)?.Codigo;

        // The repository is read on a worker thread. After the await, the collection is changed
        // back on the calling UI context.
        List<EmpresaInfo> empresas = await Task.Run(() =>
            new PermisosRepository().ObtenerEmpresas());

        Empresas.Clear();
        foreach (EmpresaInfo emp in empresas)
            Empresas.Add(emp);

        // Matches by Codigo, because the reloaded items are new objects and reference equality
        // with the old selection would fail.
        EmpresaInfo? seleccionada = codigoSeleccionado != null
            ? Empresas.FirstOrDefault(emp => emp.Codigo == codigoSeleccionado)
            : null;
        // If the old company is gone, this falls back to the first one; with an empty list the
        // selection ends up null.
        seleccionada ??= Empresas.FirstOrDefault();

        EmpresaSeleccionada = seleccionada;
        EmpresasGrid.SelectedItem = EmpresaSeleccionada;
    }

    private async void UsuariosButton_Click(object? sender, RoutedEventArgs e)
    {
        var ventana = new UsuariosWindow();
        await ventana.ShowDialog(this);
    }

    /// <summary>
    /// Joins at most maximo values and then adds the remainder count. For example, 8 values with
    /// maximo 6 give the first six names followed by ", y 2 más".
    /// </summary>
    private static string Resumir(IReadOnlyList<string> valores, int maximo = 6)
    {
        if (valores.Count <= maximo)
            return string.Join(", ", valores);
        return string.Join(", ", valores.Take(maximo)) + $", y {valores.Count - maximo} más";
    }
}
