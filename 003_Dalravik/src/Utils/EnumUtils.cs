using System;

namespace Dalravik.Utils
{
    public static class EnumUtils
    {
        /// <summary>
        /// The member of T named (or numbered) value, ignoring case; an empty value gives T's default,
        /// an unknown name throws ArgumentException.
        /// </summary>
        public static T Chg<T>(this string value) where T : struct => string.IsNullOrEmpty(value) ? default(T) : (T)Enum.Parse(typeof(T), value, true);
    }
}
