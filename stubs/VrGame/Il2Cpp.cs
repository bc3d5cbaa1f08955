// Stand-in for Il2CppInterop's managed arrays and for AudioImportLib, an optional native decoder that this
// stand-in does not provide: it loads nothing, so callers fall back to their own reader.
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
    }
}

namespace AudioImportLib
{
    public static class API
    {
        public static AudioClip LoadAudioClip(string filePath, bool dontDestroyOnLoad) => null;
    }
}
