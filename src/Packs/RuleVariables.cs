/*
 * Turns a dotted name into a cached chain of reflected fields and properties, then walks that
 * chain to read a live value. Read and Check both go through ChainOf, which resolves a name once
 * through Resolve and FindType and stores the result in _chains, failures included, so an
 * unresolved name is logged only the first time it is asked for. Read then calls Get for each step
 * and hands each result on as the target of the next. A null or destroyed Unity object anywhere
 * along the chain ends the walk with null. A getter that throws also yields null, with one warning
 * per name kept in _warnedThrew.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Packs
{
    // Reads game values by name for rule sets.
    //
    // A name is Type.member, optionally followed by further members, for instance
    // PlayerData.instance.hasBrolly. The first member is static, the rest are instance
    // members of whatever the previous step returned.
    //
    // A name that does not resolve reads as false (warning once), so a rule set still loads
    // if what it names is missing from this build.
    internal static class RuleVariables
    {
        /// <summary>
        /// Callers treat null as false. Null comes back for an empty name, an unresolved name, a
        /// null or destroyed object along the chain, or a getter that throws. Example:
        /// PlayerData.instance.hasBrolly reads the static instance first, then reads hasBrolly on
        /// that object and returns the boxed bool.
        /// </summary>
        public static object Read(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            Chain c = ChainOf(path);
            if (c.Steps == null)
            {
                return null;
            }

            object v = null;
            try
            {
                for (int i = 0; i < c.Steps.Length; i++)
                {
                    // The first member is static, so it is read with a null target; each later
                    // member is read off the value the previous step returned.
                    v = Get(c.Steps[i], i == 0 ? null : v);
                    // Unity overloads == so that a destroyed object compares equal to null even
                    // though the reference is not null. The cast makes that comparison, so no
                    // member is read off a dead object.
                    if (v == null || (v is UnityEngine.Object && (UnityEngine.Object)v == null))
                    {
                        return null;
                    }
                }
            }
            catch (Exception e) when (e is TargetInvocationException || e is TypeInitializationException || e is TargetException || e is NotSupportedException || e is InvalidOperationException)
            {
                // The game's own getter threw. That must not break the checker, so the read
                // reads as nothing and warns once per name.
                Exception inner = e.InnerException ?? e;
                // Add returns false for a name that was already warned about, so a getter that
                // keeps throwing is logged only once.
                if (_warnedThrew.Add(path))
                {
                    Plugin.Logger.LogWarning("[RuleSets] variable '" + path + "' threw " + inner.GetType().Name + ": " + inner.Message + "; it reads as false while it throws");
                }
                return null;
            }
            return v;
        }

        /// <summary>
        /// Validates a name without reading it. why names the broken step, or stays default when
        /// the name resolves. A null path is checked as the empty string, which splits into a
        /// single step and fails with "needs Type.member".
        /// </summary>
        public static bool Check(string path, out RuleFinding why)
        {
            Chain c = ChainOf(path ?? "");
            why = c.Why;
            return c.Steps != null;
        }

        private sealed class Chain
        {
            public MemberInfo[] Steps;
            public RuleFinding Why;
        }

        /// <summary>
        /// Keyed by the exact name. Unresolved chains are stored too, so the same failure is
        /// neither resolved again nor logged again.
        /// </summary>
        private static readonly Dictionary<string, Chain> _chains = new Dictionary<string, Chain>(StringComparer.Ordinal);
        private static readonly HashSet<string> _warnedThrew = new HashSet<string>(StringComparer.Ordinal);

        private static Chain ChainOf(string path)
        {
            Chain hit;
            if (_chains.TryGetValue(path, out hit))
            {
                return hit;
            }

            MemberInfo[] steps;
            RuleFinding why;
            try
            {
                steps = Resolve(path, out why);
            }
            catch (Exception e) when (e is AmbiguousMatchException || e is TypeLoadException || e is System.IO.FileNotFoundException || e is NotSupportedException)
            {
                // Reflection can trip over a type or assembly that will not load. That is a
                // rule naming something this build lacks, not a crash, so it resolves to nothing
                // and warns once like any other unresolved variable.
                steps = null;
                // The finding records only the exception's type name, which is enough to tell a
                // load failure from an ambiguous match.
                why = new RuleFinding(RuleSeverity.Error, path, Loc.Key("reflection cannot read it ({0})"), e.GetType().Name);
            }

            Chain c = new Chain { Steps = steps, Why = why };
            // The chain is cached before the warning is logged, so every later lookup of the name
            // returns at once and stays silent.
            _chains[path] = c;
            if (c.Steps == null)
            {
                Plugin.Logger.LogWarning("[RuleSets] variable '" + path + "' does not resolve (" + c.Why.Text + "); it reads as false");
            }
            return c;
        }

        /// <summary>
        /// A member that is neither a field nor a property yields null. Resolve only ever stores
        /// fields and readable, unindexed properties.
        /// </summary>
        private static object Get(MemberInfo m, object target)
        {
            FieldInfo f = m as FieldInfo;
            if (f != null)
            {
                return f.GetValue(target);
            }

            PropertyInfo p = m as PropertyInfo;
            if (p != null)
            {
                return p.GetValue(target);
            }

            return null;
        }

        // The members along the path, or null with `why` naming the step that broke.
        private static MemberInfo[] Resolve(string path, out RuleFinding why)
        {
            why = new RuleFinding();
            // Example: "PlayerData.instance.hasBrolly" splits into three parts: the type, then two
            // members. A doubled or trailing dot produces an empty part, which no member matches.
            string[] steps = path.Split('.');
            if (steps.Length < 2)
            {
                why = new RuleFinding(RuleSeverity.Error, path, Loc.Key("needs Type.member"));
                return null;
            }

            Type type = FindType(steps[0]);
            if (type == null)
            {
                why = new RuleFinding(RuleSeverity.Error, path, Loc.Key("no type named {0}"), steps[0]);
                return null;
            }

            MemberInfo[] m = new MemberInfo[steps.Length - 1];
            for (int i = 1; i < steps.Length; i++)
            {
                // Only the first member is looked up as static. Each later member must be a public
                // instance member of the type the previous step declared.
                BindingFlags flags = i == 1 ? BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
                // Fields are tried before properties, so a field wins when a field and a property
                // share a name.
                MemberInfo found = (MemberInfo)type.GetField(steps[i], flags) ?? type.GetProperty(steps[i], flags);
                PropertyInfo pi = found as PropertyInfo;
                // A write-only or indexed property cannot be read with GetValue(target), so it
                // counts as missing.
                if (pi != null && (!pi.CanRead || pi.GetIndexParameters().Length != 0))
                {
                    found = null;
                }
                if (found == null)
                {
                    why = i == 1
                        ? new RuleFinding(RuleSeverity.Error, path, Loc.Key("{0} has no static member {1}"), type.Name, steps[i])
                        : new RuleFinding(RuleSeverity.Error, path, Loc.Key("{0} has no member {1}"), type.Name, steps[i]);
                    return null;
                }

                m[i - 1] = found;
                FieldInfo fi = found as FieldInfo;
                // The next lookup uses the declared field or property type, not the runtime type.
                // A member that exists only on a subclass of that declared type therefore does not
                // resolve.
                type = fi != null ? fi.FieldType : ((PropertyInfo)found).PropertyType;
            }
            return m;
        }

        // Searched on the game assembly first, since most rule names belong there.
        private static Type FindType(string name)
        {
            // Types are matched by simple name, not full name, so the first type found with that
            // name wins. After the game assembly, the other assemblies are searched in the order
            // GetAssemblies returns them.
            Assembly game = typeof(HeroController).Assembly;
            foreach (Type t in SafeTypes(game))
            {
                if (t.Name == name)
                {
                    return t;
                }
            }

            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a == game)
                {
                    continue;
                }
                foreach (Type t in SafeTypes(a))
                {
                    if (t.Name == name)
                    {
                        return t;
                    }
                }
            }

            return null;
        }

        // GetTypes() throws if any type in the assembly cannot load; keep the ones that can.
        private static Type[] SafeTypes(Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // e.Types holds null in place of each type that failed to load.
                return Array.FindAll(e.Types, delegate (Type t) { return t != null; });
            }
        }
    }
}
