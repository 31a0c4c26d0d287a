/*
 * Resolves an instance field, or failing that an instance property, by name, public or not, and
 * reads or writes it through one MemberInfo handle. Member resolves once; GetValue and SetValue
 * then branch on field versus property and do nothing when member or target is null.
 */
using System;
using System.Reflection;

namespace REPOConomyMod.Menu
{
    internal static class ReflBridge
    {
        public static MemberInfo Member(Type type, string name)
        {
            // A field shadows a property of the same name; static members are never matched, so
            // they yield null.
            FieldInfo fieldInfo = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                return fieldInfo;
            }
            return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static object GetValue(MemberInfo member, object target)
        {
            if (member != null && target != null)
            {
                if (member is FieldInfo fieldInfo)
                {
                    return fieldInfo.GetValue(target);
                }
                if (member is PropertyInfo propertyInfo)
                {
                    return propertyInfo.GetValue(target, null);
                }
            }
            // Null here cannot be told apart from a member whose stored value is null.
            return null;
        }

        public static void SetValue(MemberInfo member, object target, object value)
        {
            if (member == null || target == null)
            {
                return;
            }
            if (!(member is FieldInfo fieldInfo))
            {
                if (!(member is PropertyInfo propertyInfo))
                {
                    return;
                }
                // nonPublic: true lets private setters be used; a get-only property falls through
                // to PropertyInfo.SetValue, which throws ArgumentException.
                MethodInfo setMethod = propertyInfo.GetSetMethod(nonPublic: true);
                if (setMethod != null)
                {
                    setMethod.Invoke(target, new object[1] { value });
                }
                else
                {
                    propertyInfo.SetValue(target, value, null);
                }
            }
            else
            {
                fieldInfo.SetValue(target, value);
            }
        }

        /// <summary>
        /// Alias for SetValue; it accepts fields too despite the parameter name.
        /// </summary>
        public static void Set(MemberInfo property, object target, object value)
        {
            SetValue(property, target, value);
        }
    }
}
