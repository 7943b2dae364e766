namespace Dalravik.Utils
{
    public static class NumUtils
    {
        /// <summary>
        /// value / unit rounded up: the count of units that hold value, e.g. Ceiling(9, 8) = 2.
        /// </summary>
        public static int Ceiling(int value, int unit) => (value + unit - 1) / unit;

        /// <summary>
        /// part of whole in %, e.g. Percent(1, 4) = 25.
        /// </summary>
        public static double Percent(int part, int whole) => part * 100.0 / whole;

        /// <summary>
        /// Whether value is a whole number of units, e.g. IsMultiple(16, 4) is true.
        /// </summary>
        public static bool IsMultiple(int value, int unit) => value % unit == 0;
    }
}
