/*
 * Lists PlayerData's readable public bool, int, float and string members and reads any public
 * instance member by name. The list is built lazily on first use of All or Search. GetValue builds
 * one accessor per name on first request and caches it for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Stitchwork.Util {
    /// <summary>
    /// Catalog of the player's save fields: every public instance field and readable property of
    /// PlayerData of type bool, int, float or string, sorted by name, with cached value readers.
    /// </summary>
    public static class PlayerDataCatalog {
        public readonly struct Entry {
            public readonly string Name;
            public readonly Type FieldType;
            public Entry(string name, Type type) { Name = name; FieldType = type; }
        }

        /// <summary>
        /// Null until EnsureBuilt runs; after that, All and Search share this list.
        /// </summary>
        private static List<Entry> _catalog;

        public static IReadOnlyList<Entry> All { get { EnsureBuilt(); return _catalog; } }

        public static IEnumerable<Entry> Search(string query) {
            EnsureBuilt();
            // A null or empty query returns the whole catalog. Otherwise, matching is a
            // case-insensitive substring test that runs lazily as the result is enumerated.
            if (string.IsNullOrEmpty(query)) return _catalog;
            return SearchFiltered(query);
        }
        private static IEnumerable<Entry> SearchFiltered(string query) {
            foreach (var e in _catalog)
                if (e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    yield return e;
        }

        /// <summary>Reads a named field from the player's save via a cached expression accessor.</summary>
        public static object GetValue(PlayerData pd, string name) {
            if (pd == null || string.IsNullOrEmpty(name)) return null;
            // A null accessor is cached as well, so an unknown name costs one reflection lookup
            // and then returns null on every later call.
            if (!_accessorCache.TryGetValue(name, out var accessor)) {
                accessor = BuildAccessor(name);
                _accessorCache[name] = accessor;
            }
            return accessor?.Invoke(pd);
        }

        /// <summary>
        /// Builds a compiled accessor for one name, or null when the name isn't a public instance
        /// field/property on PlayerData. Falls back to reflection if compilation fails.
        /// </summary>
        private static Func<PlayerData, object> BuildAccessor(string name) {
            Type src = typeof(PlayerData);
            // A public field takes precedence over a property with the same name.
            var member = (MemberInfo)src.GetField(name, BindingFlags.Public | BindingFlags.Instance)
                      ?? src.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (member == null) return null;
            try {
                var pd = Expression.Parameter(typeof(PlayerData), "pd");
                var access = member is FieldInfo f
                    ? (Expression)Expression.Field(pd, f)
                    : Expression.Property(pd, (PropertyInfo)member);
                // Boxing to object lets one delegate type serve members of any type.
                var boxed = Expression.Convert((Expression)access, typeof(object));
                return Expression.Lambda<Func<PlayerData, object>>(boxed, pd).Compile();
            } catch (Exception e) {
                Plugin.Logger.LogWarning($"[PlayerDataCatalog] Expression compile failed for '{name}': {e.Message}; falling back to reflection.");
                // The reflection fallback reads the same member, just more slowly per call.
                return member is FieldInfo fi
                    ? (pd) => fi.GetValue(pd)
                    : (pd) => ((PropertyInfo)member).GetValue(pd);
            }
        }

        private static readonly Dictionary<string, Func<PlayerData, object>> _accessorCache
            = new(StringComparer.Ordinal);

        private static void EnsureBuilt() {
            if (_catalog != null) return;
            _catalog = Build();
        }

        private static List<Entry> Build() {
            var result = new List<Entry>(512);
            // Fields are added before properties, and seen drops any property whose name matches a
            // field already added.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var src = typeof(PlayerData);
            var staticTimeOnlyAllowlist = new HashSet<Type> { typeof(bool), typeof(int), typeof(float), typeof(string) };
            foreach (var f in src.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
                if (!staticTimeOnlyAllowlist.Contains(f.FieldType)) continue;
                if (seen.Add(f.Name)) result.Add(new Entry(f.Name, f.FieldType));
            }
            foreach (var p in src.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                if (!p.CanRead) continue;
                if (!staticTimeOnlyAllowlist.Contains(p.PropertyType)) continue;
                if (seen.Add(p.Name)) result.Add(new Entry(p.Name, p.PropertyType));
            }
            // The sort ignores case, so 'alpha' comes before 'Beta'.
            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return result;
        }
    }
}
