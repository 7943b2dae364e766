/*
 * Walks SECS item trees: Decoding turns a message body into items, EncodeBody writes a list of
 * items back to bytes, and the other methods apply one step to each item of a list or to paired
 * lists of defined and received items. Decoding reads a type byte, its length bytes and, for
 * non-list items, the payload, adding each item to the current group. When a list item is read, it
 * becomes the group that later items are added to.
 */
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Logging;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Dalravik.SECSFlow.Core.Object {
    internal class Visitor {

        private static readonly Logger logger = Logger.GetLogger();

        public void Decoding(byte[] body, SFMessage msg) {
            IFormatGroup group = msg;
            MemoryBuffer mb = new MemoryBuffer(body);
            // Each pass reads one item header; the loop ends when the buffer position reaches the
            // body end.
            while(mb.Pos < mb.Length) {
                int header = mb.ReadByte();
                Format frt = FormatFactory.NewInstance(header) as Format;
                if(!(frt is XFormat)) {
                    // The low two bits give how many length bytes follow, matching
                    // AppendLengthAndArrays; e.g. header 0x41 is followed by one length byte.
                    int lenType = header & 3;
                    int lenValue = 0;
                    if(lenType == 1) {
                        lenValue = mb.ReadByte();
                    } else if(lenType == 2) {
                        lenValue = mb.ReadBeUshort();
                    } else if(lenType == 3) {
                        lenValue = mb.ReadBeInt3();
                    } else {
                        AssertExt.assertTrue(false, string.Format("LenType={0} illegal data length type", header));
                        continue;
                    }
                    frt.IsFixedLength = true;
                    // Length counts elements: the byte count is divided by LengthMultiple, e.g. 8
                    // bytes of F4 give Length 2.
                    frt.Length = lenValue / frt.LengthMultiple;
                    // An element count larger than the whole body cannot be real data, so decoding
                    // stops with an IOException.
                    if(frt.Length > body.Length) {
                        throw new IOException(string.Format("Invalid packet curr={0} all={1} {2}", frt.Length, body.Length, frt));
                    }
                    //check EXtends ListFormat，then do Action relate to Format.
                    if(!frt.IsListFormat) {
                        frt.Arrays = mb.ReadBytes(lenValue);
                        frt.Decode();
                    }
                    group.Add(frt);
                    if(frt.IsListFormat) {
                        // Later items are added to this list through its Add.
                        group = frt;
                    }
                } else {
                    logger.W("Unk SECS Type '0x{0:X2}'", header);
                    int unkLenType = header & 3;
                    // An unknown type is skipped by reading its length and discarding that many
                    // bytes, so decoding can go on.
                    int unkLen = unkLenType == 1 ? mb.ReadByte() : unkLenType == 2 ? mb.ReadBeUshort() : unkLenType == 3 ? mb.ReadBeInt3() : 0;
                    mb.ReadBytes(unkLen);
                }
            }
        }

        public byte[] EncodeBody(IList<IFormat> formats) {
            MemoryBuffer mb = new MemoryBuffer(1024);
            foreach(Format frt in formats) {
                // Items are encoded in order into one buffer; each Encode writes its own type
                // byte, length and payload.
                frt.Encode(mb);
            }
            return mb.ToBytes;
        }

        public void CopyNames(IList<IFormat> origins, IList<IFormat> requires) {
            // Pairs by index, so requires needs at least as many items as origins.
            for(int i = 0; i < origins.Count; i++) {
                ((Format)origins[i]).CopyName(requires[i]);
            }
        }

        public bool IsWellKnown(SFMessage defined, SFMessage check) {
            // Stops at the first mismatch; check needs at least as many children as defined, and
            // extra received children are not examined.
            for(int i = 0; i < defined.Children.Count; i++) {
                if(!defined.Children[i].IsWellKnown(check.Children[i])) {
                    return false;
                }
            }
            return true;
        }

        public bool IsWellKnown(IFormat origin, IFormat checkIt) {
            for(int i = 0; i < origin.Children.Count; i++) {
                if(!origin.Children[i].IsWellKnown(checkIt.Children[i])) {
                    return false;
                }
            }
            return true;
        }

        public void SetLevel(int level, IList<IFormat> formats) {
            foreach(IFormat f in formats) {
                // Only the given items are set, one level deeper than level; their children are
                // not visited here.
                f.Level = level + 1;
            }
        }

        public void LogFormat(Ztring ztr, IList<IFormat> children) {
            foreach(IFormat f in children) {
                // Appends each item's log line in list order.
                ztr.Add(f.LogFormat());
            }
        }
    }
}
