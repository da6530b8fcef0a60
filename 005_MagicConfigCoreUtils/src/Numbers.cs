/*
 * Reports whether a string parses as an int, discarding the value.
 */
namespace MagicConfigCore.Utils
{
    public class Numbers
    {
        public static bool IsNumericInt(string number)
        {
            int value = 0;
            return int.TryParse(number, out value);
        }
    }
}
