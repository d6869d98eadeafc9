using System;
using System.Linq;

namespace Web.Util
{
    public static class TypeExtensions
    {
        /// <summary>
        /// The type name with its generic arguments spelled out, e.g. "Dictionary&lt;String, Int32&gt;".
        /// </summary>
        public static string GetFriendlyName(this Type type)
        {
            if (!type.IsGenericType)
                return type.Name;

            string name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(t => t.GetFriendlyName())) + ">";
        }
    }
}
