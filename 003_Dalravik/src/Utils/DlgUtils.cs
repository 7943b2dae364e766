using System;
using Dalravik.GUI;

namespace Dalravik.Utils
{
    /// <summary>
    /// Null-safe delegate call. Handlers whose target is a Control run on its UI thread, the
    /// others on the calling thread; one handler that throws is logged and the rest still run
    /// (FormGUIExt.callUiThread).
    /// </summary>
    public class DlgUtils
    {
        public static void Invoke(Action method) => method.callUiThread();

        public static void Invoke<T>(Action<T> method, T arg) => method.callUiThread(arg);

        public static void Invoke<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => method.callUiThread(arg1, arg2);

        public static void Invoke(Delegate method, params object[] args) => method.callUiThread(args);
    }
}
