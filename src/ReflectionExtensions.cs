/*
 * Finds methods on a component, or on every MonoBehaviour of a GameObject, by exact return type
 * and exact ordered parameter types, using reflection with binding flags the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class ReflectionExtensions
{
    public static List<MethodInfo> GetMethods(this MonoBehaviour mb, Type returnType, Type[] paramTypes, BindingFlags flags)
    {
        // A null paramTypes selects only parameterless methods; otherwise the types must match
        // position by position, with no conversion or inheritance allowed.
        return mb.GetType().GetMethods(flags)
            .Where(m => m.ReturnType == returnType)
            .Select(m => new { m, Params = m.GetParameters() })
            .Where(x =>
                paramTypes != null
                    ? (x.Params.Length == paramTypes.Length &&
                       x.Params.Select(p => p.ParameterType).ToArray().IsEqualTo(paramTypes))
                    : x.Params.Length == 0)
            .Select(x => x.m)
            .ToList();
    }

    public static List<MethodInfo> GetMethods(this GameObject go, Type returnType, Type[] paramTypes, BindingFlags flags)
    {
        MonoBehaviour[] mbs = go.GetComponents<MonoBehaviour>();
        var results = new List<MethodInfo>();

        foreach (var mb in mbs)
        {
            // A component type present twice contributes its methods twice.
            results.AddRange(mb.GetMethods(returnType, paramTypes, flags));
        }

        return results;
    }

    public static bool IsEqualTo<T>(this IList<T> list, IList<T> other)
    {
        if (list.Count != other.Count) 
            return false;

        for (int i = 0, count = list.Count; i < count; i++)
        {
            // Compares elements with Equals in order, so the same types in another order do not
            // match.
            if (!list[i].Equals(other[i]))
                return false;
        }
        return true;
    }
}
