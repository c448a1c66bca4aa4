// Stand-in for UnityEngine.InputSystem.Utilities.ReadOnlyArray<T>: a read-only view of an array.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] array;

        /// <summary>
        /// This stub only views a whole array; Unity's also takes a start index and a length.
        /// </summary>
        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count => array?.Length ?? 0;

        public TValue this[int index] => array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return array[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
