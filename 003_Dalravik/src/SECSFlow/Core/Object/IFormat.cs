using System;
using System.Collections.Generic;

namespace Dalravik.SECSFlow.Core.Object
{
	/// <summary>
	/// Common view of list, text, binary and numeric items and of their place in a message tree.
	/// </summary>
	public interface IFormat
	{
		// 파싱된 온전한 아이템
		// Ex) L:1, "Comm Ready", A[6] "AGE100"
		int Length { get; set; }
		/// <summary>
		/// When true, text is cut or filled to Length on encode, and longer received text is
		/// rejected.
		/// </summary>
		bool IsFixedLength { get; set; }

		String TreeString();

		String LogFormat();

		SFMessage Message { get; set; }

		IFormatGroup Parent { get; set; }	// L:N  -- Message or Format

		IList<IFormat> Children { get; set; }

		int Level { get; set; }

		String Name { get; set; }

		String OrgName { get; set; }	//보고서정의된 이름

		int Type { get; }

		String LogType { get; }

		/// <summary>
		/// Reads may show the alias text, while OriginValue holds the raw value.
		/// </summary>
		String Value { get; set; }

		void DuplicateChildren(int count);

		/**
	 	 * alias value mapping
		 */
		IDictionary<String, String> AliasValues { get; set; }

		/**
	 	 * @return original value itself.
		 */
		String OriginValue { get; set; }

		/**
		 * Strict receive, cancel when value not matched.
		 */
		bool StrictValue { get; set; }

		String Comment { get; set; }

		bool BoolValue { get; }

		int IntValue { get; set; }

		Enum EnumValue { set; }

		//내부메세지와 외부메세지와 비교하기위해 Format 정보를 비교하는 함수.(Value값 빼고 Length Type 등등 비교)
		bool IsWellKnown(IFormat format);

		bool HasName { get; }

		/// <summary>
		/// Encoded data bytes without the header; empty means they are rebuilt from Value on
		/// encode.
		/// </summary>
		byte[] Arrays { get; set; }

		bool IsListFormat { get; }

		bool IsXFormat { get; }

		bool IsAsciiFormat { get; }

		void RemoveChildren();

		IFormat Add(IFormat item);
		IFormat Add(int type, int length, string name, string value);
		IFormat Insert(int i, IFormat item);

		/// <summary>
		/// The copy belongs to msg and has no Parent.
		/// </summary>
		IFormat Clone(SFMessage msg);

		IFormat Duplicate();

		void Replace(IFormat org, IFormat newF);
		void Replace(IFormat newF);

		int OriginIntValue { get; }

		string TrimV { get; }

		IFormat GetByIndex(params int[] indexes);

		IFormat FirstChild { get; }
		IFormat FirstList { get; }
		IFormat this[params int[] indexes] { get; }
	}
}
