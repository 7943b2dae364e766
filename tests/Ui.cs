using System;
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

        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
}
