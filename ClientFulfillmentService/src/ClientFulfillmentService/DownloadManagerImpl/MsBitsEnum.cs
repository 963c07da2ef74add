/*
 * Turns a reset/next/count style collection into an IEnumerable: it calls reset, reads the count
 * once, then calls next exactly that many times. Each new enumeration starts with a fresh reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Torritix.ClientFulfillmentService.DownloadManagerImpl
{
    public class MsBitsEnum<T>: IEnumerable<T>
    {
        private readonly Action _reset;
        private readonly Func<T> _next;
        private readonly Func<int> _count;

        public MsBitsEnum(Action reset, Func<T> next, Func<int> count)
        {
            _reset = reset;
            _next = next;
            _count = count;
        }

        public IEnumerator<T> GetEnumerator()
        {
            _reset();
            // The count is read after the reset and stays fixed for the whole loop.
            var count = _count();
            for (var i = 0; i < count; ++i)
                yield return _next();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
