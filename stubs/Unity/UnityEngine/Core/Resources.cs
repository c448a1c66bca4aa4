// Stand-in for UnityEngine.Resources: built-in resources are new objects of the asked type, one per name.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> builtins = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (!builtins.TryGetValue(key, out Object found) || !found)
            {
                // Any path yields a new empty object; Unity returns null for unknown built-in
                // paths.
                found = (Object)Activator.CreateInstance(typeof(T), true);
                found.name = Path.GetFileNameWithoutExtension(path);
                builtins[key] = found;
            }
            return (T)found;
        }

        internal static void Reset() => builtins.Clear();
    }
}
