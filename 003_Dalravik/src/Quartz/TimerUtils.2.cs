/*
 * Schedules fire-and-forget delayed calls, each on its own System.Threading.Timer. Every method
 * packs the delegate, its arguments and the new timer into a state object, which the timer hands
 * to the matching OnTime callback. One-shot callbacks dispose their own timer after invoking the
 * delegate. A repeating State0 timer keeps firing every ms milliseconds, and no handle is returned
 * to stop it.
 */
using System;
using System.Threading;
using Dalravik.Utils;

namespace Dalravik.Quartz
{
    public class TimerUtils
    {
        class State0
        {
            public Action Method { get; set; }

            public Timer TO { get; set; }

            /// <summary>
            /// OnTime0 reads this to decide whether to dispose the timer after the call.
            /// </summary>
            public bool Repeat { get; set; }
        }

        class State1<T>
        {
            public Action<T> Method { get; set; }
            public T Arg { get; set; }
            public Timer TO { get; set; }
        }

        class State2<T1, T2>
        {
            public Action<T1, T2> Method { get; set; }
            public T1 Arg1 { get; set; }
            public T2 Arg2 { get; set; }
            public Timer TO { get; set; }
        }

        public static void Repeat(int ms, Action method)
        {
            State0 state = new State0 { Method = method, Repeat = true };
            // Created disabled, so state.TO is assigned before the first callback can run and read
            // it.
            Timer timer = new Timer(OnTime0, state, Timeout.Infinite, Timeout.Infinite);
            state.TO = timer;
            // Due time and period are both ms, so 250 fires at 250, 500, 750 ms and onward.
            timer.Change(ms, ms);
        }

        public static void Once(int ms, Action method)
        {
            State0 state = new State0 { Method = method };
            Timer timer = new Timer(OnTime0, state, Timeout.Infinite, Timeout.Infinite);
            state.TO = timer;
            // Period Infinite makes the timer fire once, ms milliseconds from now.
            timer.Change(ms, Timeout.Infinite);
        }

        public static void Once<T>(int ms, Action<T> method, T arg)
        {
            State1<T> state = new State1<T> { Arg = arg, Method = method };
            Timer timer = new Timer(OnTime1<T>, state, Timeout.Infinite, Timeout.Infinite);
            state.TO = timer;
            timer.Change(ms, Timeout.Infinite);
        }

        public static void Once<T1, T2>(int ms, Action<T1, T2> method, T1 arg1, T2 arg2)
        {
            State2<T1, T2> state = new State2<T1, T2> { Arg1 = arg1, Arg2 = arg2, Method = method };
            Timer timer = new Timer(OnTime2<T1, T2>, state, Timeout.Infinite, Timeout.Infinite);
            state.TO = timer;
            timer.Change(ms, Timeout.Infinite);
        }

        static void OnTime0(object obj)
        {
            State0 state = obj as State0;
            DlgUtils.Invoke(state.Method);
            if (!state.Repeat) state.TO.Dispose();
        }

        static void OnTime1<T>(object obj)
        {
            State1<T> state = obj as State1<T>;
            DlgUtils.Invoke(state.Method, state.Arg);
            // Disposed after the call, so each one-shot timer is released once it has fired.
            state.TO.Dispose();
        }

        static void OnTime2<T1, T2>(object obj)
        {
            State2<T1, T2> state = obj as State2<T1, T2>;
            DlgUtils.Invoke(state.Method, state.Arg1, state.Arg2);
            state.TO.Dispose();
        }
    }
}
