/*
 * Finds game types, fields, properties and methods by name through reflection so they can be read,
 * written or called without compiling against them. Each lookup is cached by type and member name,
 * misses included, so a repeated lookup skips reflection. Get and Set share FindMember, Static
 * chains FindType into Get, and Call picks the first overload its arguments fit. A target that is
 * itself a Type means static access with a null instance. Failures are logged once per key through
 * WarnOnce and come back as false, null or the caller's fallback rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HideAndSeekMonster
{
    /// <summary>Reflection helpers so the mod survives game patches without a hard reference.</summary>
    internal static class Compat
    {
        /// <summary>
        /// These flags cover public, non-public, instance and static members. Private members
        /// declared on a base class are still not returned by these lookups.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic |
                                           BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Keys are the type's full name plus the member name. An empty array or null result is
        /// stored too, so a missing member is searched only once.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo[]> MethodCache = new Dictionary<string, MethodInfo[]>();
        private static readonly Dictionary<string, MemberInfo> MemberCache = new Dictionary<string, MemberInfo>();
        /// <summary>
        /// Holds the keys already logged. Suffixes such as "#invoke" and "#sig" make separate keys,
        /// so each kind of failure logs once per member.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();

        private static void WarnOnce(string key, string msg)
        {
            if (Warned.Add(key))
            {
                Plugin.Log.LogWarning("[Compat] " + msg);
            }
        }

        public static bool Call(object target, string name, params object[] args)
        {
            return Call(target, name, out _, args);
        }

        public static bool Call(object target, string name, out object result, params object[] args)
        {
            result = null;
            if (target == null) return false;
            var type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            string key = type.FullName + "." + name;

            if (!MethodCache.TryGetValue(key, out var methods))
            {
                // Overloads are tried in order of parameter count, fewest first. OrderBy is
                // stable, so overloads with the same count keep the order GetMethods gave them.
                methods = type.GetMethods(Flags)
                    .Where(m => m.Name == name)
                    .OrderBy(m => m.GetParameters().Length)
                    .ToArray();
                MethodCache[key] = methods;
                if (methods.Length == 0)
                {
                    WarnOnce(key, "method " + key + " not found in this game version");
                }
            }

            foreach (var m in methods)
            {
                var ps = m.GetParameters();
                // An overload with fewer parameters than arguments is skipped. Extra parameters
                // beyond the arguments are filled from declared defaults, or else with zero or
                // null.
                if (ps.Length < args.Length) continue;
                var invokeArgs = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (i < args.Length)
                    {
                        var a = args[i];
                        // A null argument becomes the zero value for a value-type parameter, for
                        // example 0 for int.
                        if (a == null) { invokeArgs[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null; continue; }
                        if (pt.IsInstanceOfType(a)) { invokeArgs[i] = a; continue; }
                        // A value that is not already the parameter type is converted, so an int 3
                        // passed to a float parameter becomes 3f. If the conversion fails, this
                        // overload is rejected and the next one is tried.
                        try { invokeArgs[i] = Convert.ChangeType(a, pt); } catch { ok = false; }
                    }
                    else if (ps[i].HasDefaultValue)
                    {
                        invokeArgs[i] = ps[i].DefaultValue;
                    }
                    else
                    {
                        invokeArgs[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    }
                }
                if (!ok) continue;
                try
                {
                    // When the target was a Type, an instance method gets a null instance. The
                    // exception Invoke throws then ends in the second catch and the call returns
                    // false.
                    result = m.Invoke(m.IsStatic ? null : instance, invokeArgs);
                    return true;
                }
                catch (TargetInvocationException ex)
                {
                    // An exception thrown inside the called method returns false straight away. No
                    // further overload is tried.
                    WarnOnce(key + "#invoke", key + " threw: " + ex.InnerException?.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    WarnOnce(key + "#invoke2", key + " call failed: " + ex.Message);
                    return false;
                }
            }
            if (methods.Length > 0)
            {
                // Reaching this point with methods present means none of the overloads fit. Their
                // signatures are logged once to show what the game offers.
                WarnOnce(key + "#sig", key + ": no overload fits (" + string.Join(" | ", methods.Select(Sig)) + ")");
            }
            return false;
        }

        private static string Sig(MethodInfo m)
        {
            return m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name)) + ")";
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            string key = type.FullName + ":" + name;
            if (MemberCache.TryGetValue(key, out var cached)) return cached;
            // Fields are searched before properties. A null result is cached and warned about only
            // once.
            MemberInfo found = (MemberInfo)type.GetField(name, Flags) ?? type.GetProperty(name, Flags);
            MemberCache[key] = found;
            if (found == null)
            {
                WarnOnce(key, "member " + type.FullName + "." + name + " not found in this game version");
            }
            return found;
        }

        public static T Get<T>(object target, string name, T fallback = default)
        {
            if (target == null) return fallback;
            var type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            var member = FindMember(type, name);
            try
            {
                // A missing member gives null here, which falls through to the fallback.
                object v = member switch
                {
                    FieldInfo f => f.GetValue(instance),
                    PropertyInfo p => p.GetValue(instance),
                    _ => null
                };
                if (v is T t) return t;
                // Only primitive targets are converted; for example, an int field read with
                // Get<float> returns a float. A failed conversion is swallowed and the fallback is
                // returned.
                if (v != null && typeof(T).IsPrimitive) return (T)Convert.ChangeType(v, typeof(T));
            }
            catch { /* ignore */ }
            return fallback;
        }

        public static bool Set(object target, string name, object value)
        {
            if (target == null) return false;
            var type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            var member = FindMember(type, name);
            try
            {
                // A missing member (warned about once by FindMember) or a property without a setter
                // returns false.
                switch (member)
                {
                    case FieldInfo f:
                        f.SetValue(instance, ConvertTo(value, f.FieldType));
                        return true;
                    // A property without a setter matches no case and returns false without a
                    // warning.
                    case PropertyInfo p when p.CanWrite:
                        p.SetValue(instance, ConvertTo(value, p.PropertyType));
                        return true;
                }
            }
            catch (Exception ex)
            {
                WarnOnce(type.FullName + ":" + name + "#set", "set " + name + " failed: " + ex.Message);
            }
            return false;
        }

        // A value that already fits is stored as is, and a number into an enum becomes that enum value.
        private static object ConvertTo(object value, Type type)
        {
            if (type.IsInstanceOfType(value)) return value;
            // Enum.ToObject only accepts integral values or enums, so any other value throws. That
            // exception is caught and logged by Set.
            return type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
        }

        /// <summary>Static member access (e.g. GameDirector.instance).</summary>
        public static object Static(string typeName, string member)
        {
            var type = FindType(typeName);
            return type == null ? null : Get<object>(type, member);
        }

        /// <summary>Locate a game type by name in loaded assemblies.</summary>
        public static Type FindType(string name)
        {
            if (TypeCache.TryGetValue(name, out var cached)) return cached;
            // Only assemblies named Assembly-CSharp are searched, and the name must include any
            // namespace the type has.
            var found = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == "Assembly-CSharp")
                .Select(a => a.GetType(name, false))
                .FirstOrDefault(x => x != null);
            // A null result is cached as well, so a missing type is searched for and warned about
            // only once.
            TypeCache[name] = found;
            if (found == null)
            {
                WarnOnce("type:" + name, "type " + name + " not found in this game version");
            }
            return found;
        }
    }
}
