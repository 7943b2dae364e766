/*
 * Declares an attribute that carries no data and can be applied only to properties.
 */
using System;

namespace Dalravik.SQL
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class NssIndex : Attribute
    {
    }
}
