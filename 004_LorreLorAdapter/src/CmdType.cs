namespace LorreLor.Adapter
{
    /* 서비스에서 처리하는 내부 로직을 명시함. */
    public enum CmdType
    {
        /// <summary>
        /// NotDefined is the fallback passed to enumOf; BIN is the only command handled.
        /// </summary>
        NotDefined = 9999
        , BIN = 1000
    }

}
