using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Adapter.Test;
using Dalravik.MQ;
using Xunit;
using static Dalravik.Tests.Ui;

namespace Dalravik.Tests
{
    /// <summary>
    /// 009_AdapterTest's Form1, created and run as its Program does, against the broker stand-in on
    /// 7542 (the port Form1 sets), with an FMQ client in the adapter's place (K5.PRD.IW).
    /// </summary>
    [Collection("fmq")]
    public class AdapterTestFormTests
    {
        static void Click(Form form, string button) => form.Invoke((Action)(() => Field<Button>(form, button).PerformClick()));

        static Color BackColor(Form form) => (Color)form.Invoke((Func<Color>)(() => form.BackColor));

        [Fact]
        public void ButtonsSendSamplesLoadAndBinCommandAndColourFollowsTheBroker()
        {
            // A monitor of the adapter's name gets a copy of each message, whether or not the
            // adapter itself (004) is also connected.
            var adapter = new MQClient();
            adapter.Config.MyName = "K5.PRD.IW";
            adapter.Config.RcvMode = MQConfig.Mode.Monitor;
            var got = new BlockingCollection<MQMessage>();
            adapter.OnMQRecd += got.Add;
            Broker broker = null;
            var form = Show(() => (Form)Activator.CreateInstance(typeof(SampleData).Assembly.GetType("Adapter.Test.Form1")));
            try
            {
                // Started with no broker, the window turns red.
                Assert.True(SpinWait.SpinUntil(() => BackColor(form) == Color.Red, 10000));
                broker = new Broker(7542);
                adapter.Init();
                Assert.True(SpinWait.SpinUntil(() => adapter.Connected && Field<MQClient>(form, "mqc").Connected, 15000));

                // A sample button sends its sample as the unnamed field.
                Click(form, "button3");
                Assert.True(got.TryTake(out var sample, 10000));
                Assert.Equal("K5.PRD.BM.ECIM", sample.FromName);
                Assert.Equal(SampleData.CP3, sample.GetField());

                // The format button sends the BIN command.
                Click(form, "bFormat");
                Assert.True(got.TryTake(out var bin, 10000));
                Assert.Equal("BIN", bin.GetField("cmd"));
                Assert.StartsWith("WAFERBIN,HOSTNAME=", (string)bin.GetField("data"));

                // START sends CP1 at the set rate until STOP.
                form.Invoke((Action)(() => Field<NumericUpDown>(form, "numTps").Value = 20));
                Click(form, "bStart");
                Thread.Sleep(2500);
                Click(form, "bStop");
                Thread.Sleep(1500);
                var count = got.Count;
                Assert.InRange(count, 40, 80);
                Assert.True(got.TryTake(out var load));
                Assert.Equal(SampleData.CP1, load.GetField());
                Thread.Sleep(1500);
                Assert.Equal(count - 1, got.Count);

                // The window is red while the broker is down, and back when it is up.
                broker.Dispose();
                Assert.True(SpinWait.SpinUntil(() => BackColor(form) == Color.Red, 10000));
                broker = new Broker(7542);
                Assert.True(SpinWait.SpinUntil(() => BackColor(form) == SystemColors.Control, 15000));
            }
            finally
            {
                form.Invoke((Action)form.Close);
                broker?.Dispose();
            }
        }
    }
}
