/*
 * Runs an action after a delay, once or repeatedly, on a System.Threading.Timer the caller never
 * sees. Each method puts the action, its arguments and the timer into a private state object that
 * the timer passes back to its callback. The one-shot callbacks invoke the action through DlgUtils
 * and then dispose their timer. Repeat's timer is left running, and no handle to it is returned.
 */
using Dalravik.Utils;
using System;
using System.Threading;

namespace Dalravik.Quartz
{
    /// <summary>ThreadPool timer helpers</summary>
    public class TimerUtils
    {
        public static void Repeat(int ms, Action method)
        {
            State0 so = new State0 { Method = method, Repeat = true };
            // Created disarmed and armed only after so.TO is set, so the callback never sees a
            // null timer when it fires quickly.
            Timer to = new Timer(OnTime0, so, Timeout.Infinite, Timeout.Infinite);
            so.TO = to;
            // The period equals the due time: ms = 500 fires at 500, 1000, 1500 ms and onward.
            to.Change(ms, ms);
        }

        /// <summary>'once', call once and dispose</summary>
        public static void Once(int ms, Action method)
        {
            State0 so = new State0 { Method = method };
            Timer to = new Timer(OnTime0, so, Timeout.Infinite, Timeout.Infinite);
            so.TO = to;
            to.Change(ms, Timeout.Infinite);
        }

        /// <summary>'once', call once and dispose</summary>
        public static void Once<T>(int ms, Action<T> method, T arg)
        {
            State1<T> so = new State1<T> { Arg = arg, Method = method };
            Timer to = new Timer(OnTime1<T>, so, Timeout.Infinite, Timeout.Infinite);
            so.TO = to;
            to.Change(ms, Timeout.Infinite);
        }

        /// <summary>'once', call once and dispose</summary>
        public static void Once<T1, T2>(int ms, Action<T1, T2> method, T1 arg1, T2 arg2)
        {
            State2<T1, T2> so = new State2<T1, T2> { Arg1 = arg1, Arg2 = arg2, Method = method };
            Timer to = new Timer(OnTime2<T1, T2>, so, Timeout.Infinite, Timeout.Infinite);
            so.TO = to;
            to.Change(ms, Timeout.Infinite);
        }

        private class State0
        {
            public Action Method { get; set; }
            public Timer TO { get; set; }
            public bool Repeat { get; set; }
        }

        private static void OnTime0(object obj)
        {
            State0 state = obj as State0;
            DlgUtils.Invoke(state.Method);
            // The Repeat flag is read after the action runs; a repeating timer is never disposed
            // here.
            if (!state.Repeat)
                state.TO.Dispose();
        }

        private class State1<T>
        {
            public Action<T> Method { get; set; }
            public T Arg { get; set; }
            public Timer TO { get; set; }
        }

        private static void OnTime1<T>(object obj)
        {
            State1<T> state = obj as State1<T>;
            DlgUtils.Invoke(state.Method, state.Arg);
            // Frees the timer after its single call.
            state.TO.Dispose();
        }

        private class State2<T1, T2>
        {
            public Action<T1, T2> Method { get; set; }
            public T1 Arg1 { get; set; }
            public T2 Arg2 { get; set; }
            public Timer TO { get; set; }
        }

        private static void OnTime2<T1, T2>(object obj)
        {
            State2<T1, T2> state = obj as State2<T1, T2>;
            DlgUtils.Invoke(state.Method, state.Arg1, state.Arg2);
            state.TO.Dispose();
        }
    }
}
