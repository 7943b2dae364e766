namespace Dalravik.Archive
{
    /// <summary>
    /// 7-Zip archive formats; _7zUtils passes the name in lower case without '_' as 7za's -t switch.
    /// </summary>
    public enum ArchiveType
    {
        _7Z,
        ZIP,
        TAR,
        GZIP,
        BZIP2
    }
}
