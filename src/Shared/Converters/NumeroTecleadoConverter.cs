using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using SolvaDor.Shared.Data;

namespace SolvaDor.Shared.Converters
{
    /// <summary>
    /// Un número enlazado a un campo de texto, tal como se teclea.
    ///
    /// ConvertBack lee el texto como número: vacío es cero, y un texto que no se puede
    /// leer no toca el valor de origen.
    /// </summary>
    public class NumeroTecleadoConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => NumeroTecleado.ParaPantalla(value, Decimales(parameter));

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            string texto = value as string ?? value?.ToString() ?? "";
            // Blank text writes zero back to the source.
            if (string.IsNullOrWhiteSpace(texto)) return decimal.Zero;

            decimal? numero = NumeroTecleado.Leer(texto);
            // DoNothing leaves the source value unchanged while the text cannot be read.
            return numero.HasValue ? numero.Value : BindingOperations.DoNothing;
        }

        /// <summary>Decimales atendiendo a un entero o a su forma en texto (el ConverterParameter de un binding es un texto).</summary>
        private static int Decimales(object? parameter)
        {
            // Two decimals when the parameter is missing or cannot be read.
            if (parameter is int entero) return entero;
            return parameter is string texto
                && int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out int porTexto)
                    ? porTexto
                    : 2;
        }
    }
}
