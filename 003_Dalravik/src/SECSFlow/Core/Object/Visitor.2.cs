/*
 * Walks SECS-II message bodies. Decoding parses a byte stream into Format items under an
 * SFMessage, and EncodeBody writes a list of items back into one buffer. The remaining helpers
 * pair items by index for name copying, structure checks, log levels and log text.
 */
using System;
using System.Collections.Generic;
using Dalravik.Logging;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
	class Visitor
	{
		static readonly Logger logger = Logger.GetLogger();

		public void Decoding(byte[] bs_all, SFMessage msg) {
			IFormatGroup cur = msg;
			MemoryBuffer mb = new MemoryBuffer(bs_all);
			while(mb.Pos < mb.Length) {
				int type = mb.ReadByte();	//DataType구함
				Format formatF = FormatFactory.NewInstance(type) as Format;	//SECS2 Format 생성
				// Unknown type codes are logged and dropped, so parsing resumes at the next item.
				if(formatF is XFormat) {
					logger.W("Unk SECS Type '0x{0:X2}'", type);
					int n = type & 0x3;		// its length bytes and data are skipped
					mb.ReadBytes(n == 1 ? mb.ReadByte() : n == 2 ? mb.ReadBeUshort() : n == 3 ? mb.ReadBeInt3() : 0);
					continue;
				}
				int lenByte = type & 0x3;		//Length바이트수 구함
				int length = 0;
				switch(lenByte) {
					case 1:		length = mb.ReadByte();		break;
					case 2:		length = mb.ReadBeUshort();	break;
					case 3:		length = mb.ReadBeInt3();	break;
					// A format byte whose low two bits are 0 carries no length and is passed over
					// with nothing more read.
					default:	logger.W("Length 0 illegal data format eror"); continue;
				}
				formatF.IsFixedLength = true;
				// Length becomes an item count: the byte count divided by the type's Multiple.
				formatF.Length = length / formatF.Multiple;
				if(!formatF.IsListFormat) {
					formatF.Arrays = mb.ReadBytes(length);	// 배열부에 데이타
					formatF.Decode();
				}
				cur.Add(formatF);
				// After a list is added, cur moves to it, so the following items are handed to the
				// list's Add instead of the message's.
				if(formatF.IsListFormat) cur = formatF as IFormatGroup;
			}
		}

		public byte[] EncodeBody(IList<IFormat> formats) {
			MemoryBuffer mb = new MemoryBuffer(1024);
			foreach(Format f in formats) f.Encode(mb);
			return mb.ToBytes;
		}

		public void CopyNames(IList<IFormat> origins, IList<IFormat> requires) {
			// Pairs by index, so requires must hold at least as many items as origins.
			for(int i=0; i<origins.Count; ++i) (origins[i] as Format).CopyName(requires[i]);
		}

		public bool IsWellKnown(SFMessage defined, SFMessage check) {
			// check must have at least as many children as defined; the first mismatch stops the
			// walk.
			for(int i=0; i<defined.Children.Count; ++i) {
				if(!defined.Children[i].IsWellKnown(check.Children[i])) return false;
			}
			return true;
		}

		public bool IsWellKnown(IFormat origin, IFormat checkIt) {
			for(int i=0; i<origin.Children.Count; ++i) {
				if(!origin.Children[i].IsWellKnown(checkIt.Children[i])) return false;
			}
			return true;
		}

		public void SetLevel(int level, IList<IFormat> formats) {
			foreach(IFormat ft in formats) ft.Level = level + 1;
		}

		public void LogFormat(Ztring ztr, IList<IFormat> children) {
			foreach(IFormat ft in children) ztr.Add(ft.LogFormat());
		}
	}
}
