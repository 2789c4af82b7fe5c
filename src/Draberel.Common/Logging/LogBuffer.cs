/*
 * Keeps the most recent log contexts in a fixed-size ring, with every member locking on the
 * instance. Add writes at the high index and, once the ring is full, moves the low index forward
 * so the oldest entry is overwritten. Pop hands entries back oldest first. Equal indices can mean
 * either an empty ring or a full one, so _full tells the two apart. Count and the BufferSize
 * setter read this state to measure and repack the ring.
 */
using System;
using System.Runtime.CompilerServices;

namespace Draberel.Common.Logging
{
    public class LogBuffer
    {
        /// <summary>
        /// Logical size that every index wraps at through the modulo in Next and Count. It must be
        /// above zero, and it can differ from the backing array's length, which only ever grows.
        /// </summary>
        private int _bufferSize;
        private const int DefaultCapacity = 32;
        private int _loIndex;
        private int _hiIndex;
        /// <summary>
        /// Set when the write index catches up with the read index, because equal indices alone
        /// would also read as empty.
        /// </summary>
        private bool _full;
        private LogContext[] _buffer = new LogContext[DefaultCapacity];

        public int BufferSize
        {
            get { return _bufferSize; }
            set
            {
                lock (this)
                {
                    // Shrinking below the current count discards every held entry rather than
                    // trimming. Otherwise the held entries move to the front in order, so the
                    // indices fit the new size.
                    int count = Count;
                    if (count > value)
                    {
                        _loIndex = 0;
                        _hiIndex = 0;
                        _full = false;
                    }
                    else
                    {
                        var held = new LogContext[_buffer.Length];
                        for (int i = 0; i < count; i++)
                            held[i] = _buffer[(_loIndex + i) % _bufferSize];
                        _buffer = held;
                        _loIndex = 0;
                        // When count equals the new size, the write index wraps to 0 and the ring
                        // is marked full.
                        _hiIndex = count % value;
                        _full = count == value;
                    }

                    _bufferSize = value;
                }
            }
        }

        public int Count
        {
            get
            {
                // The BufferSize setter calls this while already holding the lock, which works
                // because Monitor locks are reentrant.
                lock (this)
                {
                    if (_hiIndex == _loIndex)
                    {
                        return _full ? _bufferSize : 0;
                    }

                    // Wrapped case, for example size 4, lo 3, hi 1: 1 + 4 - 3 = 2 entries.
                    return _hiIndex > _loIndex ? _hiIndex - _loIndex : _hiIndex + _bufferSize - _loIndex;
                }
            }
        }

        public LogBuffer(int bufferSize)
        {
            _bufferSize = bufferSize;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int Next(int index)
        {
            return (index + 1) % _bufferSize;
        }

        public void Add(LogContext context)
        {
            lock (this)
            {
                // The array starts at DefaultCapacity and doubles once the write index reaches its
                // end, so a BufferSize above 32 still fits.
                if (_hiIndex >= _buffer.Length)
                {
                    Array.Resize(ref _buffer, _buffer.Length * 2);
                }

                _buffer[_hiIndex] = context;
                // With size 3 holding a, b, c (lo 0, hi 0, full), adding d overwrites slot 0 and
                // moves lo to 1, so b becomes the oldest entry.
                if (_hiIndex == _loIndex && _full)
                {
                    _loIndex = Next(_loIndex);
                }
                _hiIndex = Next(_hiIndex);

                if (_loIndex == _hiIndex)
                {
                    _full = true;
                }
            }
        }

        public LogContext Pop()
        {
            lock (this)
            {
                if (_loIndex == _hiIndex)
                {
                    // Equal indices with _full set means every slot is held. Clearing the flag
                    // makes the ring read as empty again once it has drained back to equal
                    // indices.
                    if (_full)
                    {
                        _full = false;
                    }
                    else
                    {
                        return null;
                    }
                }

                var result = _buffer[_loIndex];
                _loIndex = Next(_loIndex);
                return result;
            }
        }
    }
}
