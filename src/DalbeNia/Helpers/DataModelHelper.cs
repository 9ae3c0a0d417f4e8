using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace DalbeNia.Helpers
{
    internal static class DataModelHelper
    {
        /// <summary>
        /// Returns the Name of the member's [Display] attribute, or the member's own name when it
        /// has none (also for values that match no single member).
        /// </summary>
        internal static string GetDisplayNameForEnum(Enum value)
        {
            string name = value.ToString();
            return value.GetType().GetField(name)?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? name;
        }
    }
}
