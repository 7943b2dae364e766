/*
 * Command codes matched by name to a message's COMMAND field text.
 */
namespace LorreLor.Adapter
{
    public enum CmdType
    {
        NotDefined = 9999,
        BIN = 1000,
    }
}
