/*
 * Keeps a process-wide count of checked rows and a flag that is true while that count is above
 * zero. It raises a change callback only when the flag flips. Update changes the count under a
 * lock and derives the flag from it, while Reset sets both back to zero and false. The event keeps
 * at most one subscriber, because adding a handler first removes every handler already attached.
 */
using System;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class CheckingCounter
    {
        private static readonly object _locker = new object();
        /// <summary>
        /// Never goes below zero, because Update ignores an uncheck when the count is already 0.
        /// </summary>
        private static int _checkedcount = 0;
        private static bool _isAnyChecked = false;


        public static int GetCurrentCount()
        {
            return _checkedcount;
        }

        public static void Reset()
        {
            _checkedcount = 0;
            IsAnyChecked = false;
        }

        /// <summary>
        /// Walks the invocation list and removes each delegate, which leaves _checkedChange null.
        /// The add accessor relies on this to keep a single subscriber.
        /// </summary>
        public static void ResetEvent()
        {
            if (_checkedChange != null)
            {
                foreach (Action<bool> a in _checkedChange.GetInvocationList())
                {
                    _checkedChange -= a;
                }
            }
        }

        public static void Update(bool isChecked)
        {
            lock (_locker)
            {
                if (isChecked)
                {
                    _checkedcount++;
                }
                else
                {
                    if (_checkedcount > 0)
                    {
                        _checkedcount--;
                    }
                }

                // Example: with count 1, Update(false) gives 0, so the flag becomes false and the
                // subscriber gets false if the flag was true. A second Update(false) leaves the
                // count at 0 and raises nothing.
                if (_checkedcount == 0)
                {
                    IsAnyChecked = false;
                }
                else
                {
                    IsAnyChecked = true;
                }
            }
        }


        private static Action<bool> _checkedChange;

        /// <summary>
        /// IsAnyChecked is true if any of registred rows is checked.
        /// </summary>
        public static bool IsAnyChecked
        {
            get
            {
                return _isAnyChecked;
            }

            private set
            {
                // The handler runs before the field is stored. It gets the new value as its
                // argument, while reading IsAnyChecked inside the handler still returns the old
                // one.
                if (value != _isAnyChecked)
                {
                    _checkedChange?.Invoke(value);
                }

                _isAnyChecked = value;
            }
        }

        public static event Action<bool> CheckedChange

        {
            add
            {
                if (_checkedChange != null)
                {
                    ResetEvent();
                }

                _checkedChange += value;
            }
            remove
            {
                _checkedChange -= value;
            }
        }
    }
}
