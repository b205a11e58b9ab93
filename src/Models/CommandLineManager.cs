/*
 * Turns arguments of the form --Name=Value into a new T by matching each name, ignoring case,
 * against T's public instance properties and converting the value to that property's type.
 * DisplayHelp prints the same properties as a usage list, using each one's Description attribute.
 * Parsing stops with InvalidOptionValueException when an argument lacks the -- prefix, names no
 * property, or gives no value for a property that is not a bool.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GarbeNia.Models
{
    /// <summary>
    /// Liest Argumente der Form --Name=Wert in die öffentlichen Eigenschaften eines Objekts
    /// </summary>
    public static class CommandLineManager
    {
        public static T Parse<T>(string[] args) where T : new()
        {
            T result = new T();
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (string arg in args)
            {
                if (!arg.StartsWith("--"))
                {
                    throw new InvalidOptionValueException($"Ungültiges Argument: {arg}", true);
                }

                // The split keeps at most two parts, so any further = stays in the value:
                // --ApiKey=a=b sets ApiKey to "a=b". An argument without = gives a one-element
                // array.
                string[] parts = arg.Substring(2).Split(new[] { '=' }, 2);
                PropertyInfo property = properties.FirstOrDefault(p => p.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new InvalidOptionValueException($"Unbekannte Option: {arg}", true);
                }

                if (parts.Length == 2)
                {
                    // Convert.ChangeType parses the text into the property type using the
                    // invariant culture, and a string property takes the text unchanged. Text that
                    // cannot be converted throws from ChangeType rather than as
                    // InvalidOptionValueException. Giving the same option twice overwrites the
                    // earlier value.
                    property.SetValue(result, Convert.ChangeType(parts[1], property.PropertyType, CultureInfo.InvariantCulture));
                }
                else if (property.PropertyType == typeof(bool))
                {
                    //bool-Schalter ohne Wert, z.B. --help
                    property.SetValue(result, true);
                }
                else
                {
                    throw new InvalidOptionValueException($"Option ohne Wert: {arg}", true);
                }
            }
            return result;
        }

        public static void DisplayHelp<T>()
        {
            Console.WriteLine("Optionen:");
            foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Bool properties are listed without =<Wert> because Parse accepts them as bare
                // switches. Names are padded to 28 characters so the descriptions line up, and a
                // property without a Description attribute prints an empty description.
                string name = property.PropertyType == typeof(bool) ? $"--{property.Name}" : $"--{property.Name}=<Wert>";
                string description = property.GetCustomAttribute<DescriptionAttribute>()?.Description;
                Console.WriteLine($"  {name,-28} {description}");
            }
        }
    }
}
