/*
 * Reads, writes and fills members of live objects by reflection, and parses console text into
 * values of the needed type. A member is looked up as a field first, searching the runtime type
 * and then each base class, and otherwise as a public property. SetText and Call both parse text
 * through Convert, which picks a parser by the target type and ends in Number for primitives. Show
 * and Format turn an object's fields into readable rows, expanding nested objects only to a fixed
 * depth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zenject;

// What the editor's inspector and Zenject do by reflection: read and write any field, fill [Inject] members, call methods.
public static class Inspector
{
    /// <summary>
    /// DeclaredOnly gives each class only its own fields, so private fields of base classes are
    /// reached by walking Hierarchy and querying every class in turn.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public static object Get(object target, string member)
    {
        return Field(target, member)?.GetValue(target) ?? Property(target, member).GetValue(target);
    }

    public static void Set(object target, string member, object value)
    {
        // A field of that name is preferred over a property; SetValue does no conversion, so value
        // must already fit the member's type or reflection throws ArgumentException.
        var field = Field(target, member);
        if (field != null)
        {
            field.SetValue(target, value);
        }
        else
        {
            Property(target, member).SetValue(target, value);
        }
    }

    public static void SetText(object target, string member, string text)
    {
        var type = Field(target, member)?.FieldType ?? Property(target, member).PropertyType;
        Set(target, member, Convert(text, type));
    }

    public static void Inject(object target, IEnumerable<object> bindings)
    {
        // The first binding assignable to the requested type wins, so the order of bindings
        // decides between several matches; if none matches, First throws
        // InvalidOperationException.
        object Resolve(Type type) => bindings.First(type.IsInstanceOfType);
        foreach (var field in Hierarchy(target.GetType()).SelectMany(t => t.GetFields(Members)).Where(f => f.IsDefined(typeof(InjectAttribute))))
        {
            field.SetValue(target, Resolve(field.FieldType));
        }

        // Fields are filled before any [Inject] method runs, so those methods can already use
        // injected fields; only public methods are searched here, inherited ones included.
        foreach (var method in target.GetType().GetMethods().Where(m => m.IsDefined(typeof(InjectAttribute))))
        {
            method.Invoke(target, method.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }

    public static object Call(object target, string method, string[] args)
    {
        FormatException mismatch = null;
        // Overloads are chosen by name and argument count only, and the first whose arguments all
        // convert is invoked: with Foo(bool) and Foo(int) and args ["3"], the bool attempt throws
        // FormatException and Foo(int) is called.
        foreach (var candidate in target.GetType().GetMethods().Where(m => m.Name == method && m.GetParameters().Length == args.Length))
        {
            object[] values;
            try
            {
                values = candidate.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
            }
            catch (FormatException e)
            {
                // Only FormatException moves on to the next overload; any other exception from
                // Convert, such as OverflowException from Number, leaves Call at once.
                mismatch = e;
                continue;
            }

            return candidate.Invoke(target, values);
        }

        throw (Exception)mismatch ?? new ArgumentException($"{target.GetType().Name} has no method {method} taking {args.Length} argument(s)");
    }

    public static IEnumerable<string> Show(object target)
    {
        foreach (var field in Hierarchy(target.GetType()).SelectMany(t => t.GetFields(Members)))
        {
            yield return $"{Name(field)} = {Format(field.GetValue(target), 1)}";
        }
    }

    private static FieldInfo Field(object target, string member)
    {
        return Hierarchy(target.GetType()).Select(t => t.GetField(member, Members)).FirstOrDefault(f => f != null);
    }

    private static PropertyInfo Property(object target, string member)
    {
        return target.GetType().GetProperty(member) ?? throw new ArgumentException($"{target.GetType().Name} has no member {member}");
    }

    // The type and its bases, up to the engine's own base classes.
    private static IEnumerable<Type> Hierarchy(Type type)
    {
        for (; type != null && type != typeof(MonoBehaviour) && type != typeof(Component) && type != typeof(object); type = type.BaseType)
        {
            yield return type;
        }
    }

    private static string Name(FieldInfo field)
    {
        // Auto-property backing fields are shown under the property's name: in
        // "<Speed>k__BackingField" the '>' is at index 6, so Substring(1, 5) gives "Speed".
        return field.Name.StartsWith('<') ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;
    }

    private static string Format(object value, int depth)
    {
        // Case order matters: float and double are caught before ValueType, string before
        // IEnumerable so text is not listed character by character, and IDictionary before
        // IEnumerable so pairs keep their keys.
        switch (value)
        {
            case null:
                return "null";
            case float or double:
                // At most four decimals with trailing zeros dropped: 0.123456 gives "0.1235" and
                // 2.0 gives "2".
                return System.Convert.ToDouble(value).ToString("0.####", CultureInfo.InvariantCulture);
            case Type type:
                return type.Name;
            case string or Enum or ValueType or agx.RangeReal:
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            case Delegate handlers:
                return $"{handlers.GetInvocationList().Length} handler(s)";
            case Component component:
                return $"{component.name} ({component.GetType().Name})";
            case GameObject gameObject:
                return gameObject.name;
            case IDictionary dictionary:
                return "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(k => $"{Format(k, depth)}: {Format(dictionary[k], depth)}")) + "}";
            case IEnumerable items:
                return "[" + string.Join(", ", items.Cast<object>().Select(i => Format(i, depth))) + "]";
        }

        // Collections pass depth on unchanged and each nested object adds one; Show starts at 1,
        // so an object in one of the target's fields expands, an object inside that one expands
        // too, and the level below prints only its type name.
        if (depth > 2)
        {
            return value.GetType().Name;
        }

        var fields = Hierarchy(value.GetType()).SelectMany(t => t.GetFields(Members));
        return value.GetType().Name + " {" + string.Join(", ", fields.Select(f => $"{Name(f)}={Format(f.GetValue(value), depth + 1)}")) + "}";
    }

    public static object Convert(string text, Type type)
    {
        if (type == typeof(string))
        {
            return text;
        }

        if (type == typeof(bool))
        {
            return bool.TryParse(text, out var flag) ? flag : throw new FormatException($"'{text}' is not true or false");
        }

        if (type.IsEnum)
        {
            // Takes a member name in matching case, or a number, which is accepted even when no
            // member has that value.
            return Enum.TryParse(type, text, out var item) ? item : throw new FormatException($"'{text}' is not a {type.Name}");
        }

        if (type == typeof(Vector3))
        {
            var xyz = text.Split(',').Select(n => (float)Number(n, typeof(float))).ToArray();
            return xyz.Length == 3 ? new Vector3(xyz[0], xyz[1], xyz[2]) : throw new FormatException($"'{text}' is not x,y,z");
        }

        if (type.IsInterface || type.IsAbstract)
        {
            // Finds a class by its simple name in the assembly that declares the interface or
            // base, e.g. "SnowModifier" for IModifierEnvironment, and builds it with its
            // parameterless constructor.
            var implementation = type.Assembly.GetTypes().FirstOrDefault(t => t.Name == text && type.IsAssignableFrom(t));
            return implementation != null ? Activator.CreateInstance(implementation) : throw new FormatException($"'{text}' is no {type.Name}");
        }

        return Number(text, type);
    }

    private static object Number(string text, Type type)
    {
        // Every number is parsed as an invariant-culture double first, so "1e3" and "-2.5" work
        // but "2,5" does not; a non-primitive type that reaches here, such as decimal or a class,
        // fails.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !type.IsPrimitive)
        {
            throw new FormatException($"'{text}' is not a {type.Name}");
        }

        // Integral types round to nearest with halves to even: "2.5" gives 2 and "3.7" gives 4 for
        // an int; a value out of range throws OverflowException.
        return System.Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
    }
}
