namespace Get.Plugin.Front.Tariffing.Extensions
{
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.Reflection;
    internal static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<string, string> DisplayNameCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Get the DescriptionAttribute text of the given enum constant, or its name when there is none, and cache the result.
        /// </summary>
        public static string DisplayName(this Enum value)
        {
            // Qualifying with the type's full name keeps equally named constants of different
            // enums apart.
            var key = $"{value.GetType().FullName}.{value}";

            // Concurrent first calls may each run the factory, but they produce the same text.
            return DisplayNameCache.GetOrAdd(key, x =>
            {
                var field = value.GetType().GetTypeInfo().GetField(value.ToString());

                var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);

                return attributes.Length == 0 ? value.ToString() : attributes[0].Description;
            });
        }
    }
}
