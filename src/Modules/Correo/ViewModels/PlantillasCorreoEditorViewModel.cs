using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Modules.Correo.Models;
using SolvaDor.Modules.Correo.Repositories;

namespace SolvaDor.Modules.Correo.ViewModels;

/// <summary>
/// Editor del mantenimiento de plantillas de correo predefinidas (Access).
/// </summary>
public partial class PlantillasCorreoEditorViewModel : ObservableObject
{
    private readonly AccessPlantillasCorreoRepository _repositorio = new();

    public ObservableCollection<PlantillaCorreoDisponible> Plantillas { get; } = new();

    /// <summary>Id de la plantilla que se está editando; null si es una nueva.</summary>
    private int? _idActual;

    /// <summary>
    /// Changing the selection copies that template into the form fields; see the handler below for
    /// what happens when the selection is cleared.
    /// </summary>
    [ObservableProperty] private PlantillaCorreoDisponible? plantillaSeleccionada;

    [ObservableProperty] private string nombre = "";
    [ObservableProperty] private string mensaje = "";
    [ObservableProperty] private bool porDefecto;
    [ObservableProperty] private string orden = "";
    [ObservableProperty] private string estado = "";

    public PlantillasCorreoEditorViewModel()
    {
        Cargar();
    }

    private void Cargar()
    {
        try
        {
            Plantillas.Clear();
            foreach (var p in _repositorio.ObtenerPlantillas())
                Plantillas.Add(p);
        }
        catch (Exception ex)
        {
            Estado = "No se pudieron cargar las plantillas: " + ex.Message;
        }
    }

    /// <summary>
    /// A null selection returns without touching the form, so clearing the selection, or reloading
    /// the list, never wipes what the user has typed.
    /// </summary>
    partial void OnPlantillaSeleccionadaChanged(PlantillaCorreoDisponible? value)
    {
        if (value == null) return;
        _idActual = value.Id;
        Nombre = value.Nombre;
        Mensaje = value.Mensaje;
        PorDefecto = value.PorDefecto;
        Orden = value.Orden?.ToString() ?? "";
        Estado = "";
    }

    [RelayCommand]
    private void Nuevo()
    {
        // Limpia el formulario y deja la selección en blanco para que al guardar se cree
        // una plantilla nueva en vez de actualizar la que estuviera seleccionada.
        PlantillaSeleccionada = null;
        _idActual = null;
        Nombre = "";
        Mensaje = "";
        PorDefecto = false;
        Orden = "";
        Estado = "";
    }

    [RelayCommand]
    private void Guardar()
    {
        if (string.IsNullOrWhiteSpace(Nombre))
        {
            Estado = "Escribe un nombre para la plantilla antes de guardar.";
            return;
        }
        // An empty or non-numeric order is stored as null. For example, " 3 " becomes 3 and "abc"
        // becomes null, with no error shown.
        int? orden = int.TryParse(Orden?.Trim(), out int o) ? o : null;
        var p = new PlantillaCorreoDisponible
        {
            Id = _idActual,
            Nombre = Nombre.Trim(),
            Mensaje = Mensaje ?? "",
            PorDefecto = PorDefecto,
            Orden = orden,
        };
        try
        {
            int? nuevoId = _repositorio.GuardarPlantilla(p);
            // Keeping the returned id means the next save updates this template instead of
            // inserting another one.
            _idActual = nuevoId;
            // Cargar rebuilds the list with new objects, so the saved template has to be looked up
            // again by id rather than reused.
            Cargar();
            // Deja seleccionada la plantilla recién guardada para que, si siguen editando,
            // una nueva pulsación del botón actualice esa y no cree un duplicado.
            PlantillaSeleccionada = Plantillas.FirstOrDefault(x => x.Id == nuevoId);
            Estado = "Plantilla guardada.";
        }
        catch (Exception ex)
        {
            Estado = "No se pudo guardar la plantilla: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Eliminar()
    {
        // Nothing has been saved yet, so deleting just clears the form.
        if (_idActual == null)
        {
            Nuevo();
            return;
        }
        try
        {
            _repositorio.EliminarPlantilla(_idActual.Value);
            // Nuevo runs before Cargar so the id is already null while the list reloads. A later
            // save then creates a new template rather than reusing the deleted id.
            Nuevo();
            Cargar();
            Estado = "Plantilla eliminada.";
        }
        catch (Exception ex)
        {
            Estado = "No se pudo eliminar la plantilla: " + ex.Message;
        }
    }

    public void AvisarImagenGrande(long bytes)
    {
        // The size is rounded to whole kilobytes. For example, 2,500,000 bytes becomes 2441 KB.
        double kb = Math.Round(bytes / 1024.0);
        Estado = $"Imagen insertada ({kb:N0} KB). " +
                 "Es una imagen grande — si el correo tarda mucho en enviarse o pesa demasiado, prueba a comprimirla antes de insertarla.";
    }

    /// <summary>
    /// Abre la plantilla tal y como quedará en el correo: se genera un HTML temporal
    /// con los saltos de línea convertidos y se muestra en el navegador.
    /// </summary>
    [RelayCommand]
    private void VistaPrevia()
    {
        try
        {
            // The file name has one-second resolution, so two previews opened within the same
            // second write to the same file.
            string ruta = Path.Combine(Path.GetTempPath(),
                "plantilla_correo_preview_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            // The charset meta matches the UTF-8 encoding used to write the file, so accented text
            // displays correctly.
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head>" +
                          "<body style=\"font-family:'Segoe UI',Arial,sans-serif;font-size:14px;color:#111827;margin:20px;\">" +
                          Services.CorreoHtmlHelper.ConvertirSaltosDeLineaABr(Mensaje) +
                          "</body></html>";
            File.WriteAllText(ruta, html, Encoding.UTF8);
            // UseShellExecute is required for the operating system to open the .html file in the
            // default browser; on .NET it defaults to false.
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Estado = "No se pudo abrir la vista previa: " + ex.Message;
        }
    }
}
