/*
 * Finds a character's position by occurrence, counted from zero: one first search, then one more
 * per count.
 */
using System;

namespace Galdabex.Uranus.Framework.Extension
{
    public static class StringExtension
    {
        public static int IndexOfOccurence(this string text, char value, int occCount)
        {
            int indexValue;
            indexValue = text.IndexOf(value);
            if (indexValue != -1)
            {
                int index = indexValue + 1;
                if (index <= text.Length)
                {
                    // Each pass searches just after the previous match; e.g. "a,b,c" with ',' and
                    // occCount 1 finds 1, then 3, and returns 3.
                    for (int i = 0; i < occCount; i++)
                    {
                        indexValue = text.IndexOf(value, index);
                        if (indexValue != -1)
                        {
                            index = indexValue + 1;
                            if (index <= text.Length)
                            {
                                continue;
                            }
                        }
                        // Running out of matches before the count is reached gives -1.
                        indexValue = -1;
                        break;
                    }
                }
                else
                    indexValue = -1;
            }
            return indexValue;
        }
    }
}
