/*
 * A word block keeps its value as text in OrgValue and converts between that text and PLC bytes
 * according to Format (A, N, SI or F) and Point (1 or 2 words). Decode picks a decoder by format
 * and point, then records the previous display value and a change flag; Encode picks the matching
 * encoder. Multiple scales numbers: raw values are divided by it on decode and multiplied on
 * encode, and MultipleFormatter shapes the text when UseMultiple is set.
 */
using System;
using System.Text;

using Dalravik.LINQ;
using NM = Dalravik.LINQ.NumberExt;

namespace Dalravik.PLC.Model {
   [Serializable]
   public abstract class WordBlock : Block {

      private const byte SPACE = 32;

      public int PreIntValue { get { return NM.intOf(PreValue, 0); } }

      byte[] bs = new byte[0];

      public bool AsciiSwap { get; set; }

      public static implicit operator int(WordBlock block) {
         return block.IntValue;
      }

      public static implicit operator float(WordBlock block) {
         return block.FloatValue;
      }


      public bool BitType { get; set; }

      public string MultipleFormatter { get; set; }
      public string PreValue { get; private set; } = "0";
      double multiple = 1.0d;
      /// <summary>
      /// Zero is stored as 1.0, so the decoders never divide by zero.
      /// </summary>
      public double Multiple { get { return multiple; } set { multiple = (0 == value) ? 1.0d : value; } }

      public string Format { get; set; } = "N";

      public byte[] OrgArray { get; private set; }

      public bool IsAscii { get { return Format.Equals("A"); } }
      public bool IsFloat { get { return Format.Equals("F"); } }
      /// <summary>
      /// Float counts as signed, so a 1-point F block decodes through Decode1Short.
      /// </summary>
      public bool IsSigned { get { return Format.Equals("SI") || IsFloat; } }
      public bool IsNumeric { get { return !IsAscii; } }
      public override bool IsBit { get { return false; } }
      public float FloatValue { get { return NM.floatOf(OrgValue); } }
      public double DoubleValue { get { return NM.doubleOf(OrgValue); } }

      /// <summary>
      /// The private byte buffer is copied; other references such as Group, Owner, Pre and Next are
      /// shared with the source.
      /// </summary>
      public override T Clone<T>() {
         WordBlock clone = (WordBlock)base.MemberwiseClone();
         clone.bs = bs.copy();
         return (T)(object)clone;
      }

      //XG5000 .. LDF TagName [.. LDP TagName.0 <<< 주소의 비트값조회..
      //얘는 PLC 연결방식이 다른게 맞지않서 그냥 이렇게 받는걸로함..
      public override int BitIndex { get { return 0; } set { } }

      public bool IsWatch { get; set; }
      internal bool UseMultiple { get; set; }
      public int IntValue { get { return NM.intOf(OrgValue, 0); } }
      public string TrimValue { get { return Value.Trim(); } }
      private string OrgTrimValue { get { return OrgValue.Trim(); } }

      public bool NumberHexValue { get; set; }

      public override byte[] Encode {
         get {
            if (IsAscii) {
               return EncodeAscii();
            }

            // Any non-ASCII point count other than 1 goes through the 2-point encoders.
            return Point == 1 ? Encode1Point() : Encode2Point();
         }
      }

      /// <summary>
      /// Static, so every word block shares one code page, which defaults to the system default.
      /// </summary>
      public static int AsciiEncode = System.Text.Encoding.Default.CodePage;
      public static byte AsciiSpace = (byte)' ';

      /// <summary>
      /// OrgValue "12.5" with UseMultiple and formatter "F2" shows "12.50". With NumberHexValue,
      /// IntValue 255 shows "00FF" for 1 point and "000000FF" otherwise. The setter stores the text
      /// with no conversion.
      /// </summary>
      public sealed override string Value { 
         get {
               if (OrgValue.empty()) {
               if (IsAscii) {
                  return string.Empty;
               }
               if (UseMultiple) {
                  return 0.0d.ToString(MultipleFormatter);
               } 
               return "0";
            }
            
            if (IsAscii) {
               return OrgValue;
            }
            if (UseMultiple) {
               return NM.doubleOf(OrgValue).ToString(MultipleFormatter);
            }

            if (this.NumberHexValue) {
               return Point.Equals(1) ? IntValue.ToString("X4") : IntValue.ToString("X8");
            }

            return OrgValue;
         }
         
         set {
            OrgValue = value;
         }
      }

      public override void Decode(byte[] bs) {

         // The incoming bytes are copied into OrgArray before any decoder runs.
         OrgArray = bs.copy();

         string value;

         if (IsNumeric) {
            if (1 == Point) {
               if (IsSigned) {
                  value = Decode1Short(bs);
               } else {
                  value = Decode1Ushort(bs);
               }
            } else {
               if (IsFloat) {
                  value = Decode2Float(bs);
               } else {
                  value = Decode2Int(bs);
               }
            }
         } else {
            value = DecodeAscii(bs);
         }


         CheckWordChgdPropAndSetValue(value);
      }

      protected void CheckWordChgdPropAndSetValue(string v) {
         // PreValue takes the formatted Value, while the change test compares raw texts, e.g.
         // OrgValue "5" and new text "5" give ValueChgd false.
         PreValue = Value;
         ValueChgd = !v.Equals(OrgValue);
         OrgValue = v;
      }

      /// <summary>
      /// A float is multiplied before encoding, e.g. "1.5" with Multiple 10 gives 15.0f; the
      /// UseMultiple integer path gives 15. Plain text is parsed as an integer with 0 as fallback.
      /// </summary>
      protected virtual byte[] Encode2Point() {

         if (IsFloat) {
            return ((float)(NM.floatOf(OrgValue) * Multiple)).bsOf();
         }

         if (UseMultiple) {
            int v;
            v = NM.intOf(NM.floatOf(OrgValue) * Multiple, Name);
            return v.bsOf();
         }

         return NM.intOf(OrgValue, 0).bsOf();
      }

      /// <summary>
      /// After optional scaling, the integer is narrowed to short for SI and F formats and to
      /// ushort otherwise.
      /// </summary>
      protected virtual byte[] Encode1Point() {
         int v;
         if (UseMultiple) {
            v = NM.intOf(NM.floatOf(OrgValue) * Multiple, Name);
         } else {
            v = NM.intOf(OrgValue, 0);
         }
         
         if (IsSigned) {
            return v.shortOf().bsOf();
         }

         return v.ushortOf().bsOf();
      }

      /// <summary>
      /// The buffer is Point × 2 bytes, e.g. Point 3 gives 6 bytes. Short text is space-filled and
      /// longer text is cut to fit. OrgValue itself is left padded with spaces, so Value shows the
      /// trailing spaces afterwards.
      /// </summary>
      protected virtual byte[] EncodeAscii() {
         var len = this.Point << 1;
         OrgValue = OrgValue.PadRight(len);
         var newBs = new byte[len];

         for (int i = 0; i < newBs.Length; i++) {
            newBs[i] = AsciiSpace;
         }

         var asciiBs = OrgValue.bytesOf(AsciiEncode);
         Array.Copy(asciiBs, 0, newBs, 0, asciiBs.Length.min(len));
         if (AsciiSwap) {
            newBs.middle();
         }
         return newBs;
      }

      protected virtual string DecodeAscii(byte[] bs) {

         if (AsciiSwap) {
            bs.middle();
         }

         return bs.asciiOf(AsciiEncode);
      }

      /// <summary>
      /// The raw float is divided by Multiple, e.g. 123.0 with Multiple 10 gives 12.3.
      /// </summary>
      protected virtual string Decode2Float(byte[] bs) {
         var v = bs.floatOf() / Multiple;
         if (!UseMultiple) {
            return v.ToString();
         }
         return v.ToString(MultipleFormatter);
      }

      /// <summary>
      /// Raw 1234 with Multiple 100 gives "12.34" by default double formatting. With Multiple 1,
      /// the integer text is returned.
      /// </summary>
      protected virtual string Decode2Int(byte[] bs) {
         var v = bs.intOf();
         if (1 != Multiple) {
            var x = v / Multiple;
            if (!UseMultiple) {
               return x.ToString();
            }
            return x.ToString(MultipleFormatter);
         }

         if (!UseMultiple) {
            return v.ToString();
         }

         return v.ToString(MultipleFormatter);
      }

      /// <summary>
      /// Same scaling as Decode2Int on one unsigned word, e.g. raw 500 with Multiple 10 gives "50".
      /// </summary>
      protected virtual string Decode1Ushort(byte[] bs) {
         var v = bs.ushortOf();
         if (1 != Multiple) {
            var x = v / Multiple;
            if (!UseMultiple) {
               return x.ToString();
            }
            return x.ToString(MultipleFormatter);
         }

         if (!UseMultiple) {
            return v.ToString();
         }

         return v.ToString(MultipleFormatter);
      }

      /// <summary>
      /// Same scaling on one signed word, e.g. raw -50 with Multiple 10 gives "-5".
      /// </summary>
      protected virtual string Decode1Short(byte[] bs) {
         var v = bs.shortOf();
         if (1 != Multiple) {
            var x = v / Multiple;
            if (!UseMultiple) {
               return x.ToString();
            }
            return x.ToString(MultipleFormatter);
         }

         if (!UseMultiple) {
            return v.ToString();
         }

         return v.ToString(MultipleFormatter);
      }


      public override string ToString() {
         return string.Format("[{0}] [{1:d2}] {2,-20} [{3}] {4}", DspAddr, Point, Name, Value, LogKind());
      }
      /// <summary>
      /// The address is padded to four digits after the device text, e.g. 42 gives "0042".
      /// </summary>
      public override string DspAddr { get { return string.Format("{0}{1:d4}", Device, Address); } }
   }
}
