using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RALRAREX.Common;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Loads mode files, which exist in three layers: embedded resources of the program, the
    /// "modes" folder next to the program and the "modes" folder of the user's data. A loaded
    /// object is kept for the span given to <see cref="Load{T}"/>.
    /// </summary>
    public class ModeLoader
    {
        const string RESOURCE_PREFIX = "RALRAREX.Editor.Resources.";
        const string MODE_DIRECTORY = "modes";

        readonly Dictionary<string, STuple<DateTime, object>> _loaded = new Dictionary<string, STuple<DateTime, object>>(StringComparer.OrdinalIgnoreCase);

        public ModeLoader()
        {
            AppBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MODE_DIRECTORY);
            UserBasePath = Path.Combine(AppContext.LocalUserDataPath, MODE_DIRECTORY);
        }

        public string AppBasePath { get; }

        public string UserBasePath { get; }

        /// <summary>
        /// The object made from the named file by <paramref name="create"/>, which gets the name, the
        /// user key and the resource, application and user streams (null where the file is absent).
        /// A result younger than <paramref name="span"/> is given again without reading the files.
        /// </summary>
        public T Load<T>(TimeSpan span, string name, object userKey, Func<string, object, Stream, Stream, Stream, T> create)
        {
            string key = typeof(T).FullName + "|" + name + "|" + userKey;
            lock (_loaded)
            {
                if (_loaded.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.Item1 < span)
                    return (T)entry.Item2;
            }
            T result;
            using (Stream res = OpenResourceStream(name), app = OpenAppStream(name), usr = OpenUserStream(name))
            {
                result = create(name, userKey, res, app, usr);
            }
            lock (_loaded)
            {
                _loaded[key] = STuple.New(DateTime.UtcNow, (object)result);
            }
            return result;
        }

        public Stream OpenResourceStream(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(RESOURCE_PREFIX + name);
        }

        public Stream OpenAppStream(string name)
        {
            return OpenFile(AppBasePath, name);
        }

        public Stream OpenUserStream(string name)
        {
            return OpenFile(UserBasePath, name);
        }

        static Stream OpenFile(string basePath, string name)
        {
            string path = Path.Combine(basePath, name);
            return File.Exists(path) ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : null;
        }
    }
}
