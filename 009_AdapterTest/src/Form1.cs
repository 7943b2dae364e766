/*
 * Runs a message-queue test client from a window. On load it configures and starts an MQClient,
 * and the client's connect and disconnect events set the window colour. Each test button sends the
 * SampleData report named by its caption. START runs a background loop that sends one batch per
 * second until STOP clears IsStart, and the Foramt button sends a single two-field BIN command.
 * Every send path checks mqc.Connected first and drops the message without notice when the link is
 * down.
 */
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.MQ;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Adapter.Test
{
    public partial class Form1 : Form
    {
        MQClient mqc = new MQClient();

        /// <summary>
        /// The UI thread sets and clears this flag, and the SendLoop task reads it after each batch
        /// to decide whether to go on.
        /// </summary>
        bool IsStart = false;

        /// <summary>
        /// Id of the task that owns the current SendLoop; an older loop ends when it no longer matches.
        /// </summary>
        int loopTaskId = 0;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            MQConfig recConf = new MQConfig();

            recConf.IpAddress = "127.0.0.1";
            recConf.Port = 7542;
            recConf.MyName = "K5.PRD.BM.ECIM";
            recConf.ToName = "K5.PRD.IW";
            recConf.RcvMode = MQConfig.Mode.Sync;

            // The handlers are attached before Init, so a connect or disconnect raised during Init
            // still reaches them.
            mqc.OnMQContd += _OnMQContd;
            mqc.OnMQDiscontd += _OnMQDiscontd;

            mqc.Config = recConf;
            mqc.Init();

        }


        void _OnMQContd(MQConfig obj)
        {
            this.BackColor = SystemColors.Control;
        }

        void _OnMQDiscontd(MQConfig obj)
        {
            this.BackColor = Color.Red;
        }






        private void bStart_Click(object sender, EventArgs e)
        {
            // A second START while a loop is running returns here, so only one SendLoop task
            // exists at a time.
            if (IsStart) return;

            // tps is read once, so changing numTps while the loop runs has no effect until the
            // next START.
            int tps = (int)numTps.Value;
            if (tps <= 0) return;

            IsStart = true;
            bStart.Enabled = false;
            bStop.Enabled = true;

            // 백그라운드 스레드 시작
            var loopTask = new Task(() => SendLoop(tps));
            loopTaskId = loopTask.Id;
            loopTask.Start();
        }

        private void bStop_Click(object sender, EventArgs e)
        {
            IsStart = false;
            bStart.Enabled = true;
            bStop.Enabled = false;
        }

        

        /// <summary>
        /// Paces the batches to one second. With tps 5 and sends taking 120 ms, wait is 880 ms. If
        /// a batch takes 1000 ms or more, wait is not positive and the next batch starts at once,
        /// so the real rate falls below tps. STOP takes effect only after the current batch and its
        /// wait.
        /// </summary>
        private void SendLoop(int tps)
        {
            do
            {
                var sw = QuickWatch.StartNew();

                // TPS만큼 전송
                for (int i = 0; i < tps; i++)
                {
                    SendMessage(nameof(TEST_MODE.CP1));
                    
                }
                
                var wait = 1000 - sw.Elapsed.TotalMilliseconds.intOf();
                if (wait > 0) wait.wait();
            } while (IsStart && Task.CurrentId == loopTaskId);
        }

        public enum TEST_MODE
        {
            CP1,
            CP2,
            CP3,
            CP4,
            FT1,
            FT2,
            FT3,
            FT4
        }

        void SendMessage(string msgType)
        {
            if (!mqc.Connected) return;

            


            string buffer = string.Empty;
            var mode = EnumExt.enumOf<Form1.TEST_MODE>(TEST_MODE.CP1, msgType);

            // The switch covers every TEST_MODE member, so buffer ends up holding one of the
            // samples whenever enumOf yields a member.
            switch (mode)
            {
                case TEST_MODE.CP1: buffer = SampleData.CP1;
                    break;
                case TEST_MODE.CP2: buffer = SampleData.CP2;
                    break;
                case TEST_MODE.CP3: buffer = SampleData.CP3;
                    break;
                case TEST_MODE.CP4: buffer = SampleData.CP4;
                    break;
                case TEST_MODE.FT1: buffer = SampleData.FT1;
                    break;
                case TEST_MODE.FT2: buffer = SampleData.FT2;
                    break;
                case TEST_MODE.FT3: buffer = SampleData.FT3;
                    break;
                case TEST_MODE.FT4: buffer = SampleData.FT4;
                    break;
            }

            if (!mqc.Connected) return;

            // Send
            MQMessage mts = new MQMessage();

            // The whole sample text goes in as one unnamed field, unlike bFormat_Click, which adds
            // named fields.
            mts.AddField(buffer);


            mqc.Send(mts);
        }

        private void TestCase_Click(object sender, EventArgs e)
        {
            if (sender == null) return;
            var btn = (Button)sender;

            // Captions must match TEST_MODE names such as CP1 or FT4 to select a sample.
            if (btn.Text.empty()) return;

            SendMessage(btn.Text);
        }

        private void bFormat_Click(object sender, EventArgs e)
        {
            if (!mqc.Connected) return;

            // Make Message
            MQMessage mts = new MQMessage();

            mts.AddField("cmd", "BIN");
            // The data value is a single text that starts with WAFERBIN and is followed by
            // comma-separated entries.
            mts.AddField("data", "WAFERBIN,HOSTNAME=tester01.example,LOT=TESTLot,OPER=893,WAFER=ABCDE-01,SEQ=Full-Test,BIN=0/0/1,0/1/1,1/0/1,1/1/2,IT=10.4,TT=5.0");


            mqc.Send(mts);
        }
    }
}
