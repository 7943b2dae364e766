/*
 * Talks to a serial RFID reader over 8N1 framing. Commands go out wrapped as STX, ASCII text, ETX,
 * and replies are read up to the next ETX. Open forces RetryCount to 1, so Read makes a single
 * attempt unless the count is changed after Open. A NOREAD reply or a failed read yields an empty
 * string.
 */
using Dalravik.Common;
using Dalravik.IO;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using System;
using System.IO.Ports;

namespace Dalravik.BCR
{
    /// <summary>SICK RFID</summary>
    public class SickReader : SerialComm
    {
        static readonly Logger logger = Logger.GetLogger();

        /* device specific */
        public SickReader()
        {
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
        }

        public override void Open()
        {
            RetryCount = 1;

            /* device specific */
            NewLine = "\r";

            base.Open();
            IsOpen.assertTrue("Open fail:{0}", this);
            logger.Ictx(PortName);
        }
        public void Ready()
        {
            WriteCommand("11"); //open connection and ready to recv request
            Assert.AreNotEqual(ReadData(), "11", "{0} Ready Fail", this);
        }
        public string Read()
        {
            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    var data = ReadData();
                    logger.Ictx(data);

                    // NOREAD leaves the loop at once, skipping any remaining retries.
                    if (data.Equals("NOREAD")) break;
                    return data;
                }
                catch (Exception e)
                {
                    logger.W("{0} {1}", this, e.Message);
                    continue;
                }
            }
            logger.W("{0} Read Fail", this);
            // Drops bytes still buffered from the failed read so the next command starts on an
            // empty input buffer.
            Clean();
            return string.Empty;
        }

        /// <summary>
        /// Clears pending input first so a later ReadData does not pick up an older reply.
        /// </summary>
        private void WriteCommand(string cmd)
        {
            Clean();
            var bf = new MemoryBuffer(32);
            bf.Append(STX);
            bf.AppendAscii(cmd);
            bf.Append(ETX);
            Write(bf.ToBytes);
        }
        private string ReadData()
        {
            var bf = new MemoryBuffer(128);
            // The first byte of the reply is consumed and not kept; the bytes read up to ETX are
            // then decoded as ASCII.
            Read1Byte();
            bf.Append(ReadUntil(ETX));

            return Charset.ASCII.getString(bf.ToBytes.space());
        }

        public override string ToString()
        {
            return "SickReader {0} Retry:{1}".format(PortName, RetryCount);
        }
    }
}
