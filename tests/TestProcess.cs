using System.Threading;

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's marker of a module initializer, which net48 does not define.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Dalravik.Tests
{
    static class TestProcess
    {
        /// <summary>
        /// This one process hosts the parts of many programs at once, and several hold pool threads
        /// for long (a connect's timeout wait, an event stream, a move's watcher). The pool's floor
        /// is raised, as a host configures it, so that the others' pool work does not wait for the
        /// pool to grow.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RaisePoolFloor() => ThreadPool.SetMinThreads(32, 32);
    }
}
