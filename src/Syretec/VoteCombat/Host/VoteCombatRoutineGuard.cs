/*
 * Runs a Unity coroutine so that an exception anywhere in its chain of nested enumerators is
 * reported once and ends the routine instead of escaping to the runner. Nested IEnumerators are
 * flattened onto an explicit stack, and each outer step advances only the top one. A yielded
 * IEnumerator is pushed and run inline, while any other yielded value is passed up to the runner.
 * Finished enumerators are popped so their parent resumes, and the optional keepRunning check can
 * stop the whole chain between steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    public static class VoteCombatRoutineGuard
    {
        public static IEnumerator Run(IEnumerator root, Action<Exception> onFault, Func<bool> keepRunning = null)
        {
            if (root == null)
            {
                yield break;
            }
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(root);
            try
            {
                while (stack.Count > 0)
                {
                    // Checked before every step; returning false ends the routine quietly without
                    // reporting a fault, and the finally block disposes what is left.
                    if (keepRunning != null && !keepRunning())
                    {
                        yield break;
                    }
                    IEnumerator top = stack.Peek();
                    object current = null;
                    Exception fault = null;
                    bool finished = false;
                    // Only MoveNext and Current sit inside this try because C# forbids yield
                    // return inside a try that has a catch clause. The fault is captured and acted
                    // on afterwards.
                    try
                    {
                        if (top.MoveNext())
                        {
                            current = top.Current;
                        }
                        else
                        {
                            finished = true;
                        }
                    }
                    catch (Exception e)
                    {
                        fault = e;
                    }
                    if (fault != null)
                    {
                        // The faulting enumerator is popped without being disposed, and the
                        // remaining ones are disposed before the fault handler runs.
                        stack.Pop();
                        DisposeAll(stack);
                        Report(onFault, fault);
                        yield break;
                    }
                    if (finished)
                    {
                        stack.Pop();
                        continue;
                    }
                    // CustomYieldInstruction also implements IEnumerator, but it is passed up to
                    // the runner rather than pushed and stepped here.
                    if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                    {
                        stack.Push(nested);
                    }
                    else
                    {
                        yield return current;
                    }
                }
            }
            finally
            {
                // Runs on normal completion, on every yield break, and when this iterator itself
                // is disposed, so nested routines get their finally blocks run.
                DisposeAll(stack);
            }
        }

        /// <summary>
        /// Disposes from the innermost routine outward; a Dispose that throws is logged as a
        /// warning and does not stop the rest.
        /// </summary>
        private static void DisposeAll(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                if (stack.Pop() is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[VoteCombatRoutineGuard] Disposing a routine threw: " + e);
                    }
                }
            }
        }

        /// <summary>
        /// With no handler the fault is logged as an error. Exceptions from the handler are logged,
        /// not rethrown, so the coroutine still ends normally.
        /// </summary>
        private static void Report(Action<Exception> onFault, Exception fault)
        {
            if (onFault == null)
            {
                Debug.LogError("[VoteCombatRoutineGuard] A guarded routine threw: " + fault);
                return;
            }
            try
            {
                onFault(fault);
            }
            catch (Exception e)
            {
                Debug.LogError("[VoteCombatRoutineGuard] The fault handler threw: " + e);
            }
        }
    }
}
