/*
 * Folder locations that getPath in EnvironmentExt maps to directory paths.
 */
namespace Dalravik.LINQ {

    public enum SpecialPath {
        AppExecute,
        MyDocuments,
        Startup,
        Desktop,
        System,
        Windows,
        TempPath
    }
}
