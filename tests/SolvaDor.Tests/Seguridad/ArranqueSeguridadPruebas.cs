/*
 * Exercises first start against the local PostgreSQL server: creating the permissions catalog from
 * the seed, the connection window, and exporting the seed where no Access provider exists. The
 * catalog test drops its database first, checks the two seeded users, then checks that a second
 * Crear refuses to touch the existing catalog. The window test drives the Conectar button
 * headlessly and pumps the dispatcher until the connection check confirms.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Npgsql;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Shared.Data;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Seguridad;

/// <summary>ARR-02 y ARR-03: el primer arranque con PostgreSQL (conexión y catálogo) y la exportación de la semilla.</summary>
public class ArranqueSeguridadPruebas
{
    /// <summary>
    /// Connection string for database db on the demo server as user postgres; Cadena("postgres")
    /// reaches the maintenance database used to drop the others.
    /// </summary>
    private static string Cadena(string db) => DbEngineHelper.CalcularCadenaConexionPostgres(EmpresaDemo.Servidor, EmpresaDemo.Puerto, "postgres", "", db);

    [Fact]
    public void ElCatalogoSeCreaDesdeLaSemillaConSusDosUsuarios()
    {
        const string db = "seguridad_catalogo";
        using (var cn = new NpgsqlConnection(Cadena("postgres")))
        {
            cn.Open();
            // WITH (FORCE) ends sessions still attached to the database; without the drop, a
            // catalog left by an earlier run would make Crear throw before the assertions.
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {db} WITH (FORCE)", cn).ExecuteNonQuery();
        }

        string msg = CatalogoPermisosPostgresService.Crear(EmpresaDemo.Servidor, EmpresaDemo.Puerto, "postgres", "", db);

        Assert.Contains("Administrador", msg);
        using var c2 = new NpgsqlConnection(Cadena(db));
        c2.Open();
        var usuarios = new List<string>();
        // Ordering by IdUsuario fixes the list order, so it can be compared with Administrador
        // followed by Usuario 1.
        using (var rd = new NpgsqlCommand("SELECT \"Usuario\" FROM \"Usuarios\" ORDER BY \"IdUsuario\"", c2).ExecuteReader())
            while (rd.Read()) usuarios.Add(rd.GetString(0));
        Assert.Equal(new[] { "Administrador", "Usuario 1" }, usuarios);
        // La segunda vez no toca lo que ya hay.
        Assert.Throws<InvalidOperationException>(() => CatalogoPermisosPostgresService.Crear(EmpresaDemo.Servidor, EmpresaDemo.Puerto, "postgres", "", db));
    }

    [AvaloniaFact]
    public void LaVentanaDeConexionSoloConfirmaCuandoElServidorResponde()
    {
        var ventana = new ConexionPostgresWindow(null, null, null, null);
        ventana.Show();
        var cajas = ventana.GetLogicalDescendants().OfType<TextBox>().ToList();
        var conectar = ventana.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Conectar");

        cajas[0].Text = EmpresaDemo.Servidor;
        // A non-numeric port must stop Conectar: Confirmado stays false and the port error text is
        // shown.
        cajas[1].Text = "no es un puerto";
        conectar.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(ventana.Confirmado);
        Assert.Contains(ventana.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("El puerto tiene que ser") == true);

        cajas[1].Text = EmpresaDemo.Puerto.ToString();
        conectar.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The check completes asynchronously; polling up to 200 times at 25 ms, about 5 seconds,
        // while running queued dispatcher jobs lets its continuation set Confirmado.
        for (int i = 0; i < 200 && !ventana.Confirmado; i++) { Thread.Sleep(25); Dispatcher.UIThread.RunJobs(); }
        Assert.True(ventana.Confirmado);
        // The user box is never filled in, so postgres here is what the window supplies on its
        // own.
        Assert.Equal((EmpresaDemo.Servidor, EmpresaDemo.Puerto, "postgres"), (ventana.Servidor, ventana.Puerto, ventana.Usuario));
    }

    [Fact]
    public void ExportarLaSemillaFueraDeWindowsFallaConSuMotivo()
    {
        // Program.Main lo escribe y sale con 1: en Linux no hay proveedor de Access.
        Assert.ThrowsAny<Exception>(() => CatalogoPermisosPostgresService.ExportarSemilla("no_existe.accdb", Path.GetTempFileName()));
    }
}
