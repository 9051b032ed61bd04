/*
 * Turns enum members into display text. A DescriptionAttribute on the member wins; otherwise the
 * member name has underscores replaced by spaces, is lowercased, then title-cased in the current
 * culture. The second method pairs every value of an enum type with that text and rejects non-enum
 * types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace FennoNex
{
    public static class EnumHelper
    {
        public static string Description(this Enum value)
        {
            var attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Any())
                return attributes.First().Description;

            TextInfo info = CultureInfo.CurrentCulture.TextInfo;
            // Lowercasing first makes all-caps names title-case too, e.g. NAKED_EDGES becomes
            // "Naked Edges".
            return info.ToTitleCase(info.ToLower(value.ToString().Replace("_", " ")));
        }

        public static IEnumerable<EnumValueDescription> GetAllValuesAndDescriptions(Type t)
        {
            if (!t.IsEnum)
                throw new ArgumentException($"{nameof(t)} must be an enum type");

            return Enum.GetValues(t).Cast<Enum>().Select((e) => new EnumValueDescription() { Value = e, Description = e.Description() }).ToList();
        }
    }
}
