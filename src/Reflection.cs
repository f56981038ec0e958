/*
 * Reads and writes private instance fields, and calls private instance methods, by name. Any
 * missing member raises an exception with its name.
 */
using System;
using System.Reflection;

namespace HideoutPlus
{
    public static class Reflection
    {
        public static T GetField<T>(object obj, string fieldName)
        {
            // Only non-public instance fields of the object's runtime type are searched. Public
            // and static fields are never found.
            var field = obj.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                return (T)field.GetValue(obj);
            }
            throw new Exception(fieldName + " not found!");
        }
        public static void SetField(object obj, string fieldName, object value)
        {
            var field = obj.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                // The value's type must equal the field type exactly. A derived type, or an int
                // given for a long field, is rejected.
                if (field.FieldType == value.GetType())
                {
                    field.SetValue(obj, value);
                    return;
                }
                throw new Exception("wrong value type!");
            }
            throw new Exception(fieldName + " not found!");
        }
        public static T Method<T>(object obj, string methodName, object[] args)
        {
            // Only non-public instance methods are matched. The args array must fit the method's
            // parameters.
            var method = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (method != null)
            {
                // A void method still runs, but the caller gets default(T). For example, this is
                // false for T = bool.
                if (method.ReturnType == typeof(void))
                {
                    method.Invoke(obj, args);
                    return default;
                }
                else
                {
                    // The cast throws if the returned value is not a T.
                    return (T)method.Invoke(obj, args);
                }
            }
            throw new Exception(methodName + " not found!");
        }
    }
}
