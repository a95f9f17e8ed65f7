/*
 * Resizes an array through its ref parameter: null becomes a new array, an equal length keeps the
 * same instance, and otherwise the first min(old, new) elements are copied. So resizing 5 to 3
 * keeps three elements, and growing leaves default(T) in the new slots.
 */
using System;

namespace fi.zenleren.EMVLumoUtil
{
    public static class ArrayEx
    {
        public static void Resize<T>(ref T[] array, int newSize)
        {
            if (newSize < 0)
            {
                throw new ArgumentOutOfRangeException("newSize");
            }
            T[] localArray = array;
            if (localArray == null)
            {
                array = new T[newSize];
            }
            else if (localArray.Length != newSize)
            {
                T[] newArray = new T[newSize];
                Array.Copy(localArray, 0, newArray, 0, localArray.Length > newSize ? newSize : localArray.Length);
                array = newArray;
            }
        }
    }
}
