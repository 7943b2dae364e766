namespace Dalravik.SQL
{
    /// <summary>
    /// One SQL parameter: its name with the dialect's marker, e.g. @p0, and its value.
    /// </summary>
    internal class ArgValue
    {
        public ArgValue(string dialect, int no, object value)
        {
            Name = $"{dialect}p{no}";
            Value = value;
        }
        public string Name { get; }
        public object Value { get; }
    }
}
