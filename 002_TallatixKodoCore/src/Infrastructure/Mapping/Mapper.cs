/*
 * Copies values by property name from a source to a new destination. Values pass through
 * TryConvert, and one that cannot be converted is skipped and keeps the destination's default. A
 * final step splits a drive out of Hl. Source properties are read from the runtime type of the
 * object, and destination setters are searched along the base-type chain.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace Tallatix.Kodo.Core.Infrastructure.Mapping
{
    /// <summary>
    /// Copies the readable public properties of the source into the properties of the same name
    /// of a new destination, through non-public setters too; enums are converted by value. Unless
    /// keepHl is set, an Hl that starts with a drive ("C:\dir\") is split into the destination's
    /// FileSpace ("C") and Hl ("\dir\"), as the storage manager names objects.
    /// </summary>
    public static class Mapper
    {
        /// <summary>
        /// Lets the setter search see private and protected setters.
        /// </summary>
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Group 1 is the drive letter and group 2 is the rest of the path, which may be empty.
        /// </summary>
        private static readonly Regex DrivePath = new Regex(@"^([A-Za-z]):(.*)$");

        public static TDst Map<TSrc, TDst>(this TSrc src)
        {
            return Map<TSrc, TDst>(src, false);
        }

        public static TDst Map<TSrc, TDst>(this TSrc src, bool keepHl)
        {
            if (src == null)
            {
                return default(TDst);
            }

            // The true argument allows a non-public parameterless constructor; a type without any
            // parameterless constructor throws here.
            var dst = (TDst)Activator.CreateInstance(typeof(TDst), true);
            // Indexers are skipped because they cannot be read without arguments.
            foreach (var source in src.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var target = FindWritable(typeof(TDst), source.Name);
                if (target == null)
                {
                    continue;
                }

                object value;
                if (TryConvert(GetValue(source, src), target.PropertyType, out value))
                {
                    target.SetValue(dst, value);
                }
            }

            if (!keepHl)
            {
                SplitFileSpace(dst);
            }

            return dst;
        }

        private static PropertyInfo FindWritable(Type type, string name)
        {
            // Each type is searched with DeclaredOnly, so a setter that is private to a base class
            // is still found.
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetSetMethod(true) != null && property.GetIndexParameters().Length == 0)
                {
                    return property;
                }
            }

            return null;
        }

        private static object GetValue(PropertyInfo property, object src)
        {
            try
            {
                return property.GetValue(src);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the getter's own exception with its stack trace instead of the
                // reflection wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static void SplitFileSpace(object dst)
        {
            var hl = FindWritable(dst.GetType(), "Hl");
            var fileSpace = FindWritable(dst.GetType(), "FileSpace");
            if (hl == null || fileSpace == null || hl.PropertyType != typeof(string) || fileSpace.PropertyType != typeof(string))
            {
                return;
            }

            // For example, "d:\Users\" sets FileSpace "D" and Hl "\Users\", and "d:" alone sets Hl
            // "\". A UNC Hl does not match and is left unchanged.
            var match = DrivePath.Match((string)hl.GetValue(dst) ?? string.Empty);
            if (match.Success)
            {
                fileSpace.SetValue(dst, match.Groups[1].Value.ToUpperInvariant());
                hl.SetValue(dst, match.Groups[2].Value.Length == 0 ? "\\" : match.Groups[2].Value);
            }
        }

        private static bool TryConvert(object value, Type targetType, out object result)
        {
            result = null;
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (value == null)
            {
                // Null is copied into reference and Nullable types. For a non-nullable value type
                // it returns false, so the default value stays.
                return !targetType.IsValueType || type != targetType;
            }

            if (targetType.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }

            try
            {
                if (type.IsEnum)
                {
                    // Numbers and other enums are turned into the enum by their underlying value;
                    // for example, 2 becomes the member whose value is 2.
                    result = Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
                }
                else if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    // An enum source is first reduced to its number, so an enum maps to an int.
                    // Strings convert with the current culture.
                    result = Convert.ChangeType(value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value, type);
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Format, overflow and cast failures skip the property instead of failing the
                // whole map.
                return false;
            }
        }
    }
}
