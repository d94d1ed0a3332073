// Stand-in for Il2CppInterop: registering a managed type with the IL2CPP runtime, which the
// engine stand-in requires before AddComponent creates an injected MonoBehaviour.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}
