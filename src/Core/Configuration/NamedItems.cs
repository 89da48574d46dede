namespace BrariVan.Core.Configuration
{
    using System;
    using System.Collections.Generic;

    internal static class NamedItems
    {
        /// <summary>
        /// Replaces the item that has the same name in its place, or adds it at the end.
        /// </summary>
        public static void Set<T>(List<T> items, T item, Predicate<T> sameName)
        {
            int index = items.FindIndex(sameName);
            if (index < 0)
            {
                items.Add(item);
            }
            else
            {
                items[index] = item;
            }
        }
    }
}
