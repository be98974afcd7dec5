/*
 * Stand-in for MonoMod.RuntimeDetour.Hook, doing the real detouring through Lib.Harmony. The target
 * method gets one Harmony prefix that runs the method's chain of hooks in place of its body, the
 * newest first. A hook method is static; its first parameter is a delegate (its type is that
 * parameter's type) that calls the next hook or, after the last, the original body; then come the
 * instance, for an instance method, and the arguments. Exceptions pass through unwrapped. Dispose
 * takes one hook out of the chain, and the last one out removes the prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private const BindingFlags Unwrapped = BindingFlags.DoNotWrapExceptions;
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.Hook");
        private static readonly Dictionary<IntPtr, List<Hook>> chains = new Dictionary<IntPtr, List<Hook>>();
        /// <summary>The method whose next call runs its original body: set just before that call.</summary>
        [ThreadStatic] private static IntPtr bypass;

        private readonly MethodBase from;
        private readonly MethodInfo to;
        /// <summary>What this hook gets as its first argument: runs the rest of the chain.</summary>
        private readonly Delegate next;

        public Hook(MethodBase from, MethodInfo to)
        {
            this.from = from;
            this.to = to;
            next = Forward(to.GetParameters()[0].ParameterType, args => Call(from, chains[Key(from)].IndexOf(this) - 1, args));
            if (!chains.TryGetValue(Key(from), out var chain))
            {
                chains[Key(from)] = chain = new List<Hook>();
                string prefix = from is MethodInfo m && m.ReturnType != typeof(void) ? nameof(Prefix) : nameof(VoidPrefix);
                harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(this);
        }

        public void Dispose()
        {
            if (!chains.TryGetValue(Key(from), out var chain) || !chain.Remove(this)) return;
            if (chain.Count > 0) return;
            chains.Remove(Key(from));
            harmony.Unpatch(from, HarmonyPatchType.Prefix, harmony.Id);
        }

        private static IntPtr Key(MethodBase method) => method.MethodHandle.Value;

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (bypass == Key(__originalMethod))
            {
                bypass = IntPtr.Zero;
                return true;
            }
            var args = __originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray();
            __result = Call(__originalMethod, chains[Key(__originalMethod)].Count - 1, args);
            return false;
        }

        private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object ignored = null;
            return Prefix(__originalMethod, __instance, __args, ref ignored);
        }

        /// <summary>Runs hook number <paramref name="index"/> of the chain, or the original body below
        /// index 0. <paramref name="args"/> starts with the instance for an instance method.</summary>
        private static object Call(MethodBase method, int index, object[] args)
        {
            if (index >= 0)
            {
                var hook = chains[Key(method)][index];
                return hook.to.Invoke(null, Unwrapped, null, new object[] { hook.next }.Concat(args).ToArray(), null);
            }
            bypass = Key(method);
            return method.IsStatic
                ? method.Invoke(null, Unwrapped, null, args, null)
                : method.Invoke(args[0], Unwrapped, null, args.Skip(1).ToArray(), null);
        }

        /// <summary>A delegate of the given type that hands its arguments to <paramref name="call"/>.</summary>
        private static Delegate Forward(Type delegateType, Func<object[], object> call)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression body = Expression.Invoke(Expression.Constant(call),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void))
                body = Expression.Convert(body, invoke.ReturnType);
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }
    }
}
