using System;
using System.IO;
using System.Reflection;

namespace Stitchwork.Util;

/// <summary>
/// Type resolution for optional soft dependencies: <see cref="Type.GetType()"/> with a bare type name
/// only searches the calling assembly and mscorlib, so this scans every loaded assembly instead.
/// </summary>
internal static class TypeLookup {
    /// <summary>The first loaded type with this full name. <paramref name="assemblyName"/> (the assembly's
    /// SIMPLE name): when given, only types declared there — e.g. the game's own
    /// <c>"Assembly-CSharp"</c>. Load failures while reading metadata (corrupt/partially loaded
    /// assemblies) skip that assembly rather than faulting the caller.</summary>
    internal static Type Find(string fullName, string assemblyName = null) {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            // The simple name is compared exactly and case-sensitively.
            if (assemblyName != null && !(assembly.GetName().Name == assemblyName)) continue;
            Type t;
            // With throwOnError false a missing type comes back null. The catch covers only
            // assemblies whose metadata fails to load.
            try { t = assembly.GetType(fullName, throwOnError: false); }
            catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException || ex is FileLoadException || ex is BadImageFormatException || ex is NotSupportedException) {
                continue;
            }
            // The first match in load order wins when two assemblies declare the same full name.
            if (t != null) return t;
        }
        return null;
    }
}
