/*
 * Drives a serial 2D code reader. The constructor fixes the line settings: 9600 baud, 7 data bits,
 * even parity and one stop bit. Open sets a CR line terminator and opens the port. Read triggers a
 * scan with LON, reads one CR-terminated reply and switches the laser off with LOFF.
 */
using Dalravik.IO;
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.IO.Ports;

namespace Dalravik.BCR
{
    /// <summary>KEYENCE 2D Matrix 바코드리더</summary>
    public class KeyenceReader : SerialComm
    {
        static readonly Logger logger = Logger.GetLogger();

        /* device specific */
        public KeyenceReader()
        {
            BaudRate = 9600;
            Parity = Parity.Even;
            DataBits = 7;
            StopBits = StopBits.One;
        }

        public override void Open()
        {
            /* device specific */
            NewLine = "\r";

            base.Open();
            IsOpen.assertTrue("Open fail:{0}", this);
            logger.Ictx(PortName);
        }
        public string Read()
        {
            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    Clean();
                    WriteLine("LON");
                    string result = ReadLine();
                    logger.Ictx(result);

                    // OK and ERROR are command replies rather than scanned data, so they count as
                    // a failed attempt and the loop tries again.
                    if (result.Equals("OK") || result.Equals("ERROR"))
                        continue;
                    return result;
                }
                catch (TimeoutException e)
                {
                    logger.Wctx($"{this} {e.Message}");
                    continue;
                }
                catch (Exception e)
                {
                    logger.E(e);
                    continue;
                }
                finally
                {
                    // Runs after every attempt, including the one that returns data, so the laser
                    // is switched off whenever the port is still open.
                    if (IsOpen)
                    {
                        WriteLine("LOFF");
                    }
                }
            }
            // Reached only when all RetryCount attempts fail, or at once when RetryCount is 0; the
            // caller then gets an empty string.
            WriteLine("LOFF");

            logger.W("{0} read fail", this);
            return string.Empty;
        }
        public void LaserOff()
        {
            WriteLine("LOFF");
        }
        public override string ToString()
        {
            return $"{nameof(KeyenceReader)} {PortName} Retry:{RetryCount}";
        }
    }
}
