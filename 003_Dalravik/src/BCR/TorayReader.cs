using Dalravik.Common;
using Dalravik.IO;
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.IO.Ports;

namespace Dalravik.BCR
{
    /// <summary>Toray 2D Matrix 바코드리더</summary>
    public class TorayReader : SerialComm
    {
        static readonly Logger logger = Logger.GetLogger();

        /* device specific */
        public TorayReader()
        {
            // Fixed line settings: 9600 baud, 8 data bits, no parity, 1 stop bit, no handshake.
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }
        public override void Open()
        {
            /* device specific */
            NewLine = "\r";

            base.Open();
            IsOpen.assertTrue("{0} open fail", this);
            logger.Ictx(PortName);
        }
        /// <summary>
        /// Makes RetryCount attempts and returns an empty string when none succeeds.
        /// </summary>
        public string Read()
        {
            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    var watch = QuickWatch.StartNew();

                    var startEscape = new byte[] { 0x1b, 0x50, 0x00, 0xff, CR }; //0x1B 'P' 0x00 0xFF CR
                    Clean(); //리더가 스캔중에 예전 데이터 정리 (close->open/flush 등으로 부족함)
                    Write(startEscape);
                    var data = ReadUntil(CR);
                    logger.Ictx($"{watch} {this} curr_retry={i} data:{data.hex(1)}");
                    var dataString = Charset.ASCII.getString(data.space());

                    /* "R,XX,CRLF" neg ack */
                    if (dataString.Substring(0, 1).Equals("R"))
                    {
                        logger.W("Nak received:{0}", dataString);
                        // The second byte of an "R" reply carries the NAK code; 0x11 is logged as
                        // a decode error.
                        if (data[1] == 0x11) logger.W("2D decode error");
                        continue;
                    }

                    //보고서 상태의 ACK/NAK 패킷
                    //R,XX 형태 (NAK, XX Hex 값 1바이트는 아래 표 참조)
                    //보고서 상태의 Read 패킷 응답
                    //1bPXXXXCRLF 형태 (P: ACK, XXXX : Read Data)
                    var len = dataString.Length - 2; //ESC 'P' before the data; ReadUntil drops the CR, Clean the LF
                    var result = dataString.Substring(2, len);
                    logger.Ictx(result);
                    return result;
                }
                catch (TimeoutException e)
                {
                    logger.W("{0} {1}", this, e.Message);
                    continue;
                }
                catch (Exception e)
                {
                    logger.E(e);
                    continue;
                }
            }
            logger.W("{0} Read Fail", this);
            return string.Empty;
        }

        public override string ToString()
        {
            return $"{nameof(TorayReader)} {PortName} Retry:{RetryCount}";
        }
    }
}
