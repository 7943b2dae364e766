namespace Dalravik.Utils
{
    public static class NumUtils
    {
        /// <summary>
        /// value / unit rounded up: the count of units that hold value, e.g. Ceiling(9, 8) = 2.
        /// </summary>
        public static int Ceiling(int value, int unit) => (value + unit - 1) / unit;
    }
}
