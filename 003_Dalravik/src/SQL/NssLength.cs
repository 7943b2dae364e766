/*
 * Declares a property-only attribute that carries one integer, Length, set as a named argument.
 */
using System;

namespace Dalravik.SQL
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class NssLength : Attribute
    {
        public int Length { get; set; }
    }
}
