/*
 * Byte-array search that finds the last occurrence of a sequence. It walks candidate end positions
 * from the array's end backward and compares the candidate from its last byte to its first. It
 * returns the start index of the first match found, which is the rightmost one, or -1.
 */
#region Using Directives


#endregion Using Directives

namespace MagicLogFrx.Utils
{
    public static class ByteArrayOps
    {
        /// <summary>
        /// Returns the last index of the desired sequence.
        /// </summary>
        public static int LastIndexOf(this byte[] self, byte[] candidate)
        {
            return ReverseLocate(self, candidate);
        }

        #region LocateHelper
        /// <summary>
        /// True for null or empty inputs or a candidate longer than the array; ReverseLocate then
        /// returns -1 without searching.
        /// </summary>
        private static bool IsEmptyLocate(byte[] array, byte[] candidate)
        {
            bool returnValue = false;
            if (array == null ||
                candidate == null ||
                array.Length == 0 ||
                candidate.Length == 0 ||
                candidate.Length > array.Length)
                returnValue = true;


            return returnValue;
        }

        public static int ReverseLocate(this byte[] self, byte[] candidate)
        {
            int returnValue = -1;
            if (IsEmptyLocate(self, candidate))
                return returnValue;

            for (int outer = self.Length - 1; outer > -1; outer--)
            {
                if (IsMatchReverse(self, outer, candidate))
                {
                    // Converts the matched end position to a start index. Example: self
                    // {1,2,3,2,3}, candidate {2,3}: outer 4 matches (3 at 4, 2 at 3), so the
                    // result is 4 - 1 = 3.
                    returnValue = outer - (candidate.Length - 1);
                    break;
                }
            }

            return returnValue;
        }

        private static bool IsMatchReverse(byte[] array, int position, byte[] candidate)
        {
            // A candidate cannot end before index Length-1, and this check keeps position - index
            // from going negative.
            if (candidate.Length - 1 > position)
                return false;

            for (int index = 0; index < candidate.Length; index++)
            {
                if (array[position - index] != candidate[candidate.Length - 1 - index])
                    return false;
            }

            return true;
        } 
        #endregion LocateHelper
    }
} 
