/*
 * Stand-ins for Il2CppInterop's array wrapper and for the game's Il2CppSLZ.Marrow rig, neither of
 * which can be had here.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A managed array standing where the game passes an IL2CPP one.</summary>
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] items;
        public Il2CppStructArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] => items[index];
    }
}

namespace Il2CppSLZ.Marrow
{
    /// <summary>The player rig; the game's frame loop calls LateUpdate.</summary>
    public class RigManager : MonoBehaviour
    {
        /// <summary>Never inlined, so that a Harmony postfix on it runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}
