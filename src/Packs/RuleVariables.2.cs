using System;
using System.Collections.Generic;
using System.Reflection;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Packs;

// The readable register behind 'Type.member.member' paths: the first member is a static one of the
// named type, each further one an instance member of the value before it, public or not.
internal static class RuleVariables
{
    private sealed class Chain
    {
        public MemberInfo[] Steps;
        public RuleFinding Why;
    }

    // A path is resolved once and cached, also when it does not resolve.
    private static readonly Dictionary<string, Chain> _chains = new(StringComparer.Ordinal);

    private static Chain ChainOf(string path)
    {
        if (_chains.TryGetValue(path, out var chain)) return chain;

        chain = new Chain { Steps = Resolve(path, out var why), Why = why };
        _chains[path] = chain;
        if (chain.Steps == null)
            Plugin.Logger.LogWarning($"[RuleSets] variable '{path}' does not resolve ({why.Text}); it reads as false");
        return chain;
    }

    // Null where the path does not resolve or a step yields null or a destroyed object.
    public static object Read(string path)
    {
        // An empty path returns null without being cached.
        if (string.IsNullOrEmpty(path)) return null;
        var chain = ChainOf(path);
        if (chain.Steps == null) return null;

        object value = null;
        for (int i = 0; i < chain.Steps.Length; i++)
        {
            // The first step is static, so it is read with a null target.
            value = Get(chain.Steps[i], i == 0 ? null : value);
            // Unity's overloaded == makes a destroyed object compare equal to null.
            if (value == null || value is UnityEngine.Object u && u == null) return null;
        }
        return value;
    }

    // False, with the reason, where the path does not resolve.
    public static bool Check(string path, out RuleFinding why)
    {
        // A null path is checked as "", which fails with the needs Type.member finding.
        var chain = ChainOf(path ?? "");
        why = chain.Why;
        return chain.Steps != null;
    }

    private static object Get(MemberInfo m, object target) => m switch
    {
        FieldInfo f => f.GetValue(target),
        PropertyInfo p => p.GetValue(target),
        _ => null,
    };

    private static MemberInfo[] Resolve(string path, out RuleFinding why)
    {
        why = default;
        // Example: 'Foo.bar.baz' gives three parts and two steps, static bar of Foo, then baz of
        // bar's declared type.
        var parts = path.Split('.');
        if (parts.Length < 2)
        {
            why = new RuleFinding(RuleSeverity.Error, path, Loc.Key("needs Type.member", null));
            return null;
        }
        var type = FindType(parts[0]);
        if (type == null)
        {
            why = new RuleFinding(RuleSeverity.Error, path, Loc.Key("no type named {0}", null), parts[0]);
            return null;
        }

        var steps = new MemberInfo[parts.Length - 1];
        for (int i = 1; i < parts.Length; i++)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | (i == 1
                ? BindingFlags.Static
                : BindingFlags.Instance);
            // A field wins over a property of the same name.
            MemberInfo member = type.GetField(parts[i], flags) ?? (MemberInfo)type.GetProperty(parts[i], flags);
            // Write-only properties and indexers cannot be read along a path.
            if (member is PropertyInfo p && (!p.CanRead || p.GetIndexParameters().Length != 0)) member = null;
            if (member == null)
            {
                why = i == 1
                    ? new RuleFinding(RuleSeverity.Error, path, Loc.Key("{0} has no static member {1}", null), type.Name, parts[i])
                    : new RuleFinding(RuleSeverity.Error, path, Loc.Key("{0} has no member {1}", null), type.Name, parts[i]);
                return null;
            }
            steps[i - 1] = member;
            // The next step is looked up on the declared type, so members only a subclass has are
            // not found.
            type = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
        }
        return steps;
    }

    private static Type FindType(string name)
    {
        // Matched by short name; the game assembly is searched first so its type wins, then the
        // first match elsewhere.
        var game = typeof(HeroController).Assembly;
        foreach (var t in SafeTypes(game))
            if (t.Name == name) return t;

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm == game) continue;
            foreach (var t in SafeTypes(asm))
                if (t.Name == name) return t;
        }
        return null;
    }

    // An assembly that fails to load some of its types still offers the rest.
    private static Type[] SafeTypes(Assembly asm)
    {
        try { return asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
    }
}
