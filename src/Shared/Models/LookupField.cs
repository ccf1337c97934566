/*
 * LookupField describes a column by name, caption and type text, while LookupRow holds one row's
 * values keyed by field name, ignoring case, and formats them for display.
 */
using System;
using System.Collections.Generic;

namespace SolvaDor.Shared.Models
{
    public class LookupField
    {
        public string Name { get; set; } = "";
        public string Caption { get; set; } = "";
        public string DataType { get; set; } = "";
    }

    public class LookupRow
    {
        public Dictionary<string, object?> Values { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reading a name that is absent yields null instead of throwing; writing adds or replaces
        /// the value.
        /// </summary>
        public object? this[string fieldName]
        {
            get => Values.TryGetValue(fieldName, out var value) ? value : null;
            set => Values[fieldName] = value;
        }

        public string GetString(string fieldName)
        {
            var value = this[fieldName];

            // A DateTime at exactly midnight is shown as dd/MM/yyyy only, any other time adds
            // HH:mm:ss, and a null value gives an empty string.
            if (value is DateTime dt)
            {
                if (dt.TimeOfDay == TimeSpan.Zero)
                    return dt.ToString("dd/MM/yyyy");

                return dt.ToString("dd/MM/yyyy HH:mm:ss");
            }

            return value?.ToString() ?? "";
        }
    }
}
