using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// A program's window run as its Main runs it, on an STA thread of its own, and its private
    /// fields, for the tests of the Windows Forms programs.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// The form make builds on the new thread, once it is shown.
        /// </summary>
        public static T Show<T>(Func<T> make) where T : Form
        {
            T form = null;
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                form = make();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(15000));
            return form;
        }

        /// <summary>
        /// The first open window that match takes, looked for on form's thread, once there is one.
        /// </summary>
        public static Form Window(Form form, Func<Form, bool> match)
        {
            Form found = null;
            Assert.True(SpinWait.SpinUntil(() => (found = (Form)form.Invoke((Func<Form>)(() =>
                Application.OpenForms.Cast<Form>().FirstOrDefault(match)))) != null, 10000));
            return found;
        }

        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
}
