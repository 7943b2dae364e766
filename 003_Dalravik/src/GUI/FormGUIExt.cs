/*
 * Extension helpers for WinForms controls. The callUiThread, callUiAction and invoke methods send
 * work to a control's UI thread. They post with BeginInvoke when called from another thread, run
 * inline when already on it, and skip controls that are disposed, disposing or without a handle.
 * The invoke overloads wrap their arguments in a closure and all funnel into the Action-based
 * callUiThread, which logs why a call was dropped. Exceptions from running a delegate inline are
 * caught and logged rather than thrown. The remaining members set double buffering by reflection,
 * walk control trees and set grid styles.
 */
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Dalravik.GUI {
    public static class FormGUIExt {
        /// <summary>
        /// Off the UI thread the action is posted and this returns before it runs; on the UI thread
        /// it runs synchronously. An exception from a posted action surfaces later on the UI
        /// thread, outside this try.
        /// </summary>
        public static void callUiThread<T>(this T source, Action action) where T : Control {
            try {
                if (source != null && source.IsHandleCreated && !source.Disposing && !source.IsDisposed) {
                    if (source.InvokeRequired) {
                        source.BeginInvoke(action);
                    } else {
                        action();
                    }
                    return;
                }

                // Reached only when the control is unusable: the first matching reason, in the
                // order null, disposing, disposed, no handle, is logged and the action is dropped.
                string n = source?.Name ?? "[null]";
                string method = action.Method.Name;

                if (source is null) {
                    logger.Wctx("Control is null " + method);
                } else if (source.Disposing) {
                    logger.Wctx("Disposing " + n + "," + method);
                } else if (source.IsDisposed) {
                    logger.Wctx("IsDisposed " + n + "," + method);
                } else if (!source.IsHandleCreated) {
                    logger.Wctx("IsHandleCreated=false " + n + "," + method);
                }
            } catch (Exception e) { logger.E(e); }
        }

        private static bool CanInvoke(Control ctrl)
            => ctrl.IsHandleCreated && !ctrl.IsDisposed && !ctrl.Disposing;

        /// <summary>
        /// Each subscriber of a multicast delegate is handled on its own. Handlers whose target is
        /// an unusable Control are skipped, Control targets off their thread are posted, and static
        /// or non-Control targets run inline through DynamicInvoke, so args must fit the delegate's
        /// parameters. A failing handler is logged and the rest still run.
        /// </summary>
        public static void callUiThread(this Delegate action, params object[] args) {
            if (action == null) return;

            foreach (Delegate d in action.GetInvocationList()) {
                try {
                    if (d.Target is Control ctrl) {
                        if (!CanInvoke(ctrl)) continue;

                        if (ctrl.InvokeRequired) {
                            ctrl.BeginInvoke(d, args);
                            continue;
                        }
                    }

                    d.DynamicInvoke(args);
                } catch (Exception e) { logger.E(e); }
            }
        }
        internal static void callUiAction<T>(this Action<T> action, T arg) {
            if (action == null) return;

            foreach (Action<T> a in action.GetInvocationList()) {
                try {
                    if (a.Target is Control ctrl) {
                        if (!CanInvoke(ctrl)) continue;

                        if (ctrl.InvokeRequired) {
                            ctrl.BeginInvoke(a, arg);
                            continue;
                        }
                    }

                    a(arg);
                } catch (Exception e) { logger.E(e); }
            }
        }
        public static void invoke(this Control source, Action action) {
            source.callUiThread(action);
        }
        public static void invoke<T>(this Control source, Action<T> action, T arg) {
            // The closure captures arg now, so a posted call sees this value even if the caller's
            // variable changes later.
            source.callUiThread(() => action(arg));
        }
        public static void invoke<T1, T2>(this Control source, Action<T1, T2> action, T1 arg1, T2 arg2) {
            source.callUiThread(() => action(arg1, arg2));
        }
        public static void invoke<T1, T2, T3>(this Control source, Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3) {
            source.callUiThread(() => action(arg1, arg2, arg3));
        }

        /// <summary>
        /// Climbs to the top-most parent and sends that whole window to the back, not the control
        /// itself.
        /// </summary>
        public static void appBack(this Control source) {
            Control parent = source;
            while (parent.Parent is not null) parent = parent.Parent;
            parent.SendToBack();
        }

        /// <summary>
        /// Gives the control and the form's TransparencyKey the same color, magenta when clickable
        /// and blue otherwise, so the control's area is drawn transparent.
        /// </summary>
        public static void hole(this Control source, Form form, bool clickable = false) {
            form.TransparencyKey = source.BackColor = clickable ? Color.Magenta : Color.Blue;
        }

        private const string DBL_BUFD = "DoubleBuffered";

        /// <summary>
        /// DoubleBuffered is not public on DataGridView, so it is set through reflection with
        /// binding flags built from BindOpts.Private.
        /// </summary>
        public static void doubleBuffer(this DataGridView source) {
            source.GetType().GetProperty(DBL_BUFD, DalravikExt.toBinding(BindOpts.Private))
                  .SetValue(source, true);
        }

        public static void backColor(this DataGridViewRow source, Color color) {
            source.DefaultCellStyle.BackColor = color;
        }

        public static void format(this DataGridViewColumn source, string format) {
            source.DefaultCellStyle.Format = format;
        }

        public static void doubleBuffer(this TreeView source) {
            source.GetType().GetProperty(DBL_BUFD, DalravikExt.toBinding(BindOpts.Private))
                  .SetValue(source, true);
        }


        /// <summary>
        /// Descendants below the direct children are kept only when their Name is not empty, then
        /// every direct child is appended unfiltered. Recursion does not enter children that are
        /// Forms, though such a Form still appears among the direct children.
        /// </summary>
        public static IEnumerable<Control> children(this Control source) {
            var controls = source.Controls.Cast<Control>();
            return controls
                .Where(x => x is not Form)
                .SelectMany(ctrl => children(ctrl))
                .Where(x => !x.Name.empty())
                .Concat(controls);
        }

        /// <summary>
        /// The cast truncates toward zero, so 3.7 gives 3; a value outside the int range throws
        /// OverflowException.
        /// </summary>
        [Obsolete]
        //Max 2147483647 => 21億4748万3647
        public static int intOf(this NumericUpDown source) => (int)source.Value;


        static readonly Logger logger = Logger.GetLogger();
    }
}
