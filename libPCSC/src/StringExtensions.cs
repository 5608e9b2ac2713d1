/*
 * Centres a string in length by padding both sides. An odd space goes right: "ab" to 7 gives two
 * left, three right.
 */
namespace libPCSC
{
    public static class StringExtensions
    {
        public static string PadBoth(this string str, int length)
        {
            int spaces = length - str.Length;
            int padLeft = (spaces / 2) + str.Length;
            return str.PadLeft(padLeft).PadRight(length);
        }
    }
}
