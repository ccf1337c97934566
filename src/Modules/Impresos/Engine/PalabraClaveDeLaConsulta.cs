/*
 * Finds a SQL keyword or phrase at the top level of a query. Returns the index of the first
 * case-insensitive whole-word match outside parentheses and single quotes, or -1.
 */
using System.Text.RegularExpressions;

namespace SolvaDor.Modules.Impresos.Engine;

public static class PalabraClaveDeLaConsulta
{
    public static int Posicion(string sql, string palabra)
    {
        if (string.IsNullOrEmpty(sql) || string.IsNullOrWhiteSpace(palabra)) return -1;

        string frase = Regex.Escape(palabra.Trim());
        // Escaped spaces become \s+, so "ORDER BY" also matches across several spaces or a line
        // break.
        string patron = @"\b" + Regex.Replace(frase, @"(\\\s)+", @"\s+") + @"\b";

        foreach (Match coincidencia in Regex.Matches(sql, patron, RegexOptions.IgnoreCase))
        {
            if (FueraDeParentesis(sql, coincidencia.Index)) return coincidencia.Index;
        }
        return -1;
    }

    private static bool FueraDeParentesis(string sql, int hasta)
    {
        int profundidad = 0;
        bool dentroDeCadena = false;

        for (int i = 0; i < hasta; i++)
        {
            char c = sql[i];
            // Each quote toggles the string state, so a doubled '' inside a literal cancels out,
            // and parentheses inside quotes are not counted.
            if (c == '\'') { dentroDeCadena = !dentroDeCadena; continue; }
            if (dentroDeCadena) continue;

            if (c == '(') profundidad++;
            else if (c == ')') profundidad--;
        }
        return profundidad == 0 && !dentroDeCadena;
    }
}
