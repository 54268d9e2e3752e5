using System;
using System.ComponentModel;
using System.Reflection;

namespace MiteVex.Library
{
    /// <summary>
    /// Maps enum values to and from the text of their [Description] attributes.
    /// </summary>
    public static class EnumDescription
    {
        /// <summary>
        /// The value's [Description] text, or its name when it has none.
        /// </summary>
        public static string ToDescription(this Enum value)
        {
            DescriptionAttribute attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return attribute != null ? attribute.Description : value.ToString();
        }

        /// <summary>
        /// The T value whose description is description; default(T) when none matches.
        /// </summary>
        public static T GetValueFromDescription<T>(this string description) where T : Enum
        {
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                if (value.ToDescription() == description)
                {
                    return value;
                }
            }
            return default(T);
        }
    }
}
