/*
 * Serializable pairs that link an alias to its value, one for format values and one for message
 * names. The constructors set both strings to empty, so neither starts out null.
 */
using System;

namespace Zaldalor.SECSFlow.Model
{
    [Serializable]
    public class AliasFormatValueModel
    {
        public string AliasValue { get; set; }
        public string Value { get; set; }

        public AliasFormatValueModel()
        {
            AliasValue = string.Empty;
            Value = string.Empty;
        }
    }

    [Serializable]
    public class AliasMessageNameModel
    {
        public string AliasName { get; set; }
        public string Value { get; set; }

        public AliasMessageNameModel()
        {
            AliasName = string.Empty;
            Value = string.Empty;
        }
    }



}
