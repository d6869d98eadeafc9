using System.Collections.Generic;

namespace Web.Util.Collections
{
    public static class CollectionUtil
    {
        /// <summary>
        /// True when the key is present and holds a value of type T.
        /// </summary>
        public static bool TryGetValue<T>(IDictionary<string, object> dictionary, string key, out T value)
        {
            object item;
            if (dictionary.TryGetValue(key, out item) && item is T)
            {
                value = (T)item;
                return true;
            }

            value = default(T);
            return false;
        }
    }
}
