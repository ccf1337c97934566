using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SolvaDor.Shared.Fiscal.Oficial;

namespace SolvaDor.Modules.Tablas.Configuracion.Services;

/// <summary>
/// Dónde se guarda el certificado que se usa para firmar lo que se manda a la AEAT,
/// y con qué contraseña. Una entrada por empresa.
///
/// <para>Se guarda fuera de la base de datos, en un fichero aparte, con la contraseña
/// protegida.</para>
/// </summary>
public static class CertificadoAeatService
{
    /// <summary>
    /// Fichero al lado del ejecutable con las entradas de todas las empresas.
    /// </summary>
    public const string NombreFichero = "certificados_aeat.json";

    public static string RutaArchivo => Path.Combine(AppContext.BaseDirectory, NombreFichero);

    /// <summary>
    /// La contraseña se protege con el nombre de la máquina y la empresa. No es un secreto
    /// serio; sirve para que la contraseña no quede escrita tal cual en el fichero.
    /// </summary>
    private static string Semilla(string codigoEmpresa)
    {
        string maquina;
        try
        {
            maquina = Environment.MachineName;
        }
        catch (Exception)
        {
            // If the machine name cannot be read, the seed falls back to only the company part.
            maquina = "";
        }

        // The seed is machine name plus the trimmed company code in upper case, e.g. "PC01|EMP1";
        // the same file copied to another machine gives a different seed.
        return maquina + "|" + (codigoEmpresa ?? "").Trim().ToUpperInvariant();
    }

    private static Dictionary<string, CertificadoGuardado> LeerTodo()
    {
        try
        {
            if (!File.Exists(RutaArchivo))
            {
                return new Dictionary<string, CertificadoGuardado>(StringComparer.OrdinalIgnoreCase);
            }

            Dictionary<string, CertificadoGuardado>? datos =
                JsonSerializer.Deserialize<Dictionary<string, CertificadoGuardado>>(File.ReadAllText(RutaArchivo));

            // The dictionary is rebuilt with a case-insensitive comparer because the deserialised
            // one compares keys by exact case.
            return datos == null
                ? new Dictionary<string, CertificadoGuardado>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, CertificadoGuardado>(datos, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // An unreadable file is reported so that a later save does not replace it with only
            // what is in memory.
            throw new InvalidOperationException("No se ha podido leer " + RutaArchivo + ": " + ex.Message, ex);
        }
    }

    /// <summary>Ruta del .p12/.pfx y su contraseña, las que se guardaron para esa empresa.</summary>
    public static (string Ruta, string Contrasena) Leer(string codigoEmpresa)
    {
        string codigo = (codigoEmpresa ?? "").Trim();
        if (codigo.Length == 0)
        {
            return ("", "");
        }

        Dictionary<string, CertificadoGuardado> todo;
        try
        {
            todo = LeerTodo();
        }
        catch (InvalidOperationException)
        {
            // When only reading, an unreadable file is treated as having no entries.
            return ("", "");
        }

        CertificadoGuardado? guardado;
        // A null entry in the file is treated the same as having no entry.
        if (!todo.TryGetValue(codigo, out guardado) || guardado == null)
        {
            return ("", "");
        }

        // Unprotected with the trimmed code as stored; a code that differs only in case gives a
        // different seed.
        return (guardado.Ruta ?? "", ProteccionContrasena.Desproteger(guardado.Contrasena ?? "", Semilla(codigo)));
    }

    public static void Guardar(string codigoEmpresa, string ruta, string contrasena)
    {
        string codigo = (codigoEmpresa ?? "").Trim();
        if (codigo.Length == 0)
        {
            // Sin empresa abierta no se sabe de quién es el certificado.
            throw new InvalidOperationException("No hay ninguna empresa abierta: no se sabe de quién es este certificado.");
        }

        // The whole file is read and rewritten, so the entries for other companies are kept.
        Dictionary<string, CertificadoGuardado> todo = LeerTodo();

        string r = (ruta ?? "").Trim();
        string c = contrasena ?? "";

        // A path with no password, or a password with no path, is still saved.
        if (r.Length == 0 && c.Length == 0)
        {
            // Todo en blanco quita la entrada de la empresa en vez de guardar una vacía.
            todo.Remove(codigo);
        }
        else
        {
            todo[codigo] = new CertificadoGuardado
            {
                Ruta = r,
                Contrasena = ProteccionContrasena.Proteger(c, Semilla(codigo))
            };
        }

        Escribir(todo);
    }

    public static void Borrar(string codigoEmpresa)
    {
        string codigo = (codigoEmpresa ?? "").Trim();
        if (codigo.Length == 0)
        {
            return;
        }

        Dictionary<string, CertificadoGuardado> todo = LeerTodo();
        // When nothing was removed the file is left untouched.
        if (!todo.Remove(codigo))
        {
            return;
        }

        Escribir(todo);
    }

    private static void Escribir(Dictionary<string, CertificadoGuardado> todo)
    {
        try
        {
            File.WriteAllText(RutaArchivo, JsonSerializer.Serialize(todo, Opciones));
        }
        catch (Exception ex)
        {
            // Write failures are wrapped with the file path so the caller can show where saving
            // failed.
            throw new InvalidOperationException("No se ha podido guardar el certificado en " + RutaArchivo + ": " + ex.Message, ex);
        }
    }

    private static readonly JsonSerializerOptions Opciones = new() { WriteIndented = true };
}

/// <summary>Lo que queda guardado de un certificado, con la contraseña ya protegida.</summary>
public sealed class CertificadoGuardado
{
    public string Ruta { get; set; } = "";
    public string Contrasena { get; set; } = "";
}
