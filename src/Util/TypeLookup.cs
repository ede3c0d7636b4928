/*
 * Searches the loaded assemblies, or only the one whose simple name equals assemblyName, for a
 * type by full name, returning the first match or null. Assemblies that throw one of the listed
 * load errors are skipped, so one broken assembly does not end the search. When two assemblies
 * define the same name, assembly order decides.
 */
using System;
using System.IO;

namespace Stitchwork.Util
{
    internal static class TypeLookup
    {
        internal static Type Find(string fullName, string assemblyName = null)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assemblyName != null && asm.GetName().Name != assemblyName)
                {
                    continue;
                }

                Type type;

                try
                {
                    type = asm.GetType(fullName, false);
                }
                catch (Exception ex) when (ex is TypeLoadException or FileNotFoundException or FileLoadException or BadImageFormatException or NotSupportedException)
                {
                    continue; // unloadable or corrupt assembly
                }

                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }
    }
}
