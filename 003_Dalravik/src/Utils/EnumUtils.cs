using System;

namespace Dalravik.Utils
{
    public static class EnumUtils
    {
        /// <summary>
        /// The member of T named value, ignoring case; an unknown name throws ArgumentException.
        /// </summary>
        public static T Chg<T>(string value) where T : struct => (T)Enum.Parse(typeof(T), value, true);
    }
}
