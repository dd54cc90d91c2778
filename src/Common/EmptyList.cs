using System;
using System.Collections;
using System.Collections.Generic;

namespace RALRAREX.Common
{
    /// <summary>
    /// A read-only list without items.
    /// </summary>
    public class EmptyList<T> : IReadOnlyList<T>
    {
        public T this[int index] => throw new ArgumentOutOfRangeException(nameof(index));

        public int Count => 0;

        public IEnumerator<T> GetEnumerator()
        {
            yield break;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
