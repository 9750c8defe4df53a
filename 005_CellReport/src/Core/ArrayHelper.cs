/*
 * Resizes one-dimensional and jagged arrays through ref parameters, keeping existing elements and
 * filling new slots. The jagged overload reuses the one-dimensional one, first on the outer array
 * of rows and then on each row.
 */
using System;

namespace CellReport.Core
{
    static class ArrayHelper
    {
        /// <summary>
        /// A null array counts as length 0, so callers can pass a field that was never allocated.
        /// </summary>
        public static int GetLength<T>(T[] value)
        {
            if (value != null)
                return value.Length;
            return 0;
        }

        public static void SetNewLength<T>(ref T[] value, int newLength, T defaultValue)
        {
            if (newLength <= 0)
                throw new ArgumentException();

            int currentLength = GetLength(value);

            // Equal length returns without allocating, so the caller keeps the same array
            // instance.
            if (currentLength == newLength)
                return;

            T[] newValue = new T[newLength];

            if (currentLength == 0)
            {
                for (int i = 0; i < newValue.Length; i++)
                {
                    newValue[i] = defaultValue;
                }
            }
            else if (currentLength > newLength)
            {
                Array.Copy(value, newValue, newLength);
            }
            else if (currentLength < newLength)
            {
                Array.Copy(value, newValue, currentLength);
                // Growing copies the old prefix and fills the rest, e.g. [1,2] grown to 4 with
                // default 0 gives [1,2,0,0].
                for (int i = currentLength; i < newValue.Length; i++)
                {
                    newValue[i] = defaultValue;
                }
            }

            value = newValue;
        }

        public static void SetNewLength<T>(ref T[][] value, int newLength1, int newLength2)
        {
            int currentLength1 = GetLength(value);
            if (currentLength1 == 0)
            {
                value = new T[newLength1][];
                for (int i = 0; i < value.Length; i++)
                {
                    value[i] = new T[newLength2];
                }
                return;
            }

            if (currentLength1 != newLength1)
            {
                SetNewLength<T[]>(ref value, newLength1, null);
                for (int i = currentLength1; i < newLength1; i++)
                {
                    value[i] = new T[newLength2];
                }
            }

            // Only row 0 is checked, so all rows are expected to share one length; rows already at
            // newLength2 come back unchanged from the inner call.
            if (GetLength(value[0]) != newLength2)
            {
                for (int i = 0; i < newLength1; i++)
                {
                    SetNewLength<T>(ref value[i], newLength2, default(T));
                }
            }
        }
    }
}
