// Stand-in for Unity (headless .NET build): not the engine. Read-only view of an array.
namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] _array;

        internal ReadOnlyArray(TValue[] array)
        {
            _array = array;
        }

        public int Count => _array == null ? 0 : _array.Length;

        public TValue this[int index] => _array[index];
    }
}
