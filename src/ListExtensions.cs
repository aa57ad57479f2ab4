/*
 * Shuffles a list in place with the Fisher–Yates method and leaves null or one-item lists
 * untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ListExtensions 
{
    public static void Shuffle<T>(this List<T> list)
    {
        if (list == null || list.Count < 2)
            return;

        for (int i = list.Count - 1; i > 0; i--)
        {
            // Integer Range excludes its max, so j lies in 0..i.
            int j = UnityEngine.Random.Range(0, i + 1);
            T temp = list[i];
            list[i] = list[j];
            list[j] = temp;
        }
    }
}
