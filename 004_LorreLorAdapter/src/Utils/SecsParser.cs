/*
 * Parses SECS text into a tree of SecsList and SecsItem nodes in one pass. The inner Parser moves
 * a cursor through the string and keeps a stack of open lists whose bottom is an implicit root:
 * "<L" pushes a new list, a bare '>' pops it, and any other tag becomes an item added to the list
 * on top. Whitespace and // comments are skipped between elements. At the end only the root may be
 * open, and a lone top-level node is returned in place of the root.
 */
namespace LorreLor.Adapter.Utils;

using System;
using System.Collections.Generic;

/// <summary>
/// SECS 문자열을 List/Item 구조 트리로 파싱합니다.
/// 공백, 줄바꿈, 라인/블록 주석은 List 사이에 있어도 자연스럽게 무시됩니다.
/// </summary>
public class SecsParser
{
    /// <summary>
    /// A null text fails at once; any other input gets its own Parser, since the parser's cursor
    /// and stack are consumed by one run.
    /// </summary>
    public static SecsNode Parse(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        return new Parser(text).Parse();
    }

    private sealed class Parser
    {
        private readonly string _text;
        private readonly int _length;

        private int _pos;
        private int _depth;
        /// <summary>
        /// Starts with room for 16 open lists; Push doubles it when full, so nesting depth has no
        /// fixed limit.
        /// </summary>
        private SecsList[] _stack = new SecsList[16];

        public Parser(string text)
        {
            _text = text;
            _length = text.Length;
        }

        public SecsNode Parse()
        {
            var root = new SecsList();
            // The root is pushed first so top-level elements always have a list to join; depth 1
            // means only the root is open.
            Push(root);

            while (_pos < _length)
            {
                SkipWhiteSpaceAndComments();
                if (_pos >= _length) break;

                char c = _text[_pos];

                if (c == '>')
                {
                    // Pop runs before the cursor moves, so an unmatched '>' is reported at its own
                    // position.
                    Pop();
                    _pos++;
                }
                else if (c == '<')
                {
                    ParseElement();
                }
                else
                {
                    // Characters outside any tag are skipped one by one, so header text such as
                    // "S6F11 W" before the first '<' is ignored.
                    _pos++;
                }
            }

            // An extra '>' already fails in Pop, so this catches the other case, lists left open
            // at the end of the text.
            if (_depth != 1)
                throw Error("List가 정상적으로 닫히지 않았습니다.");

            // "<L <A x>>" returns the inner list itself, while "<A x><A y>" returns the root
            // holding both items.
            return root.Items.Count == 1 ? root.Items[0] : root;
        }

        private void ParseElement()
        {
            _pos++; // '<'
            SkipWhiteSpace();

            if (_pos >= _length)
                throw Error("'<' 다음에 데이터가 없습니다.");

            // 'L' starts a list only when followed by whitespace, '[', '>' or the end, so "<LX 5>"
            // is read as an item of type LX.
            if (IsListType())
            {
                ParseList();
            }
            else
            {
                ParseItem();
            }
        }

        private bool IsListType()
        {
            if (_pos >= _length || _text[_pos] != 'L')
                return false;

            int next = _pos + 1;
            if (next >= _length) return true;

            char c = _text[next];
            return char.IsWhiteSpace(c) || c == '[' || c == '>';
        }

        /// <summary>
        /// The optional "[n]" count only sizes the new list; the children actually added come from
        /// the tags that follow and are never checked against it.
        /// </summary>
        private void ParseList()
        {
            _pos++; // 'L'
            SkipWhiteSpaceAndComments();

            int capacity = 4;

            if (_pos < _length && _text[_pos] == '[')
            {
                _pos++; // '['
                SkipWhiteSpaceAndComments();

                // A negative count leaves the capacity at 4; "<L [1000000] ..." near the end of
                // the text is capped at the characters left.
                int value = ReadInteger();
                // 각 하위 노드는 최소 1글자 이상이므로 남은 문자 수를 넘는 개수는 미리 확보하지 않음
                if (value >= 0) capacity = Math.Min(value, _length - _pos);

                SkipWhiteSpaceAndComments();

                if (_pos >= _length || _text[_pos] != ']')
                    throw Error("List 개수의 ']'가 없습니다.");

                _pos++; // ']'
            }

            SkipWhiteSpaceAndComments();

            var list = new SecsList(capacity);
            CurrentList.Items.Add(list);

            // The list is added to its parent before being pushed, and its closing '>' is left for
            // the main loop to pop.
            Push(list);
        }

        /// <summary>
        /// The type is the run of characters up to whitespace or '&gt;': "&lt;U4 1 2&gt;" gives
        /// type U4 and value "1 2", and "&lt;A&gt;" gives type A with an empty value.
        /// </summary>
        private void ParseItem()
        {
            int start = _pos;

            while (_pos < _length &&
                   !char.IsWhiteSpace(_text[_pos]) &&
                   _text[_pos] != '>')
            {
                _pos++;
            }

            if (start == _pos)
                throw Error("SECS Item Type을 찾을 수 없습니다.");

            string type = _text.Substring(start, _pos - start);

            SkipWhiteSpace();

            if (_pos >= _length)
                throw Error("SECS Item의 값이 없습니다.");

            string value;

            if (_text[_pos] == '"')
            {
                value = ReadQuotedValue();
            }
            else
            {
                value = ReadNormalValue();
            }

            // Both value readers consume the item's own '>', so the main loop never pops for an
            // item.
            CurrentList.Items.Add(new SecsItem(type, value));
        }

        /// <summary>
        /// A backslash skips the next character so \" does not end the string, but escapes stay in
        /// the value as written: "a\"b" yields a\"b.
        /// </summary>
        private string ReadQuotedValue()
        {
            _pos++; // 여는 '"'
            int start = _pos;

            while (_pos < _length)
            {
                char c = _text[_pos];

                if (c == '\\' && _pos + 1 < _length)
                {
                    _pos += 2;
                    continue;
                }

                if (c == '"')
                {
                    string value = _text.Substring(start, _pos - start);
                    _pos++;

                    SkipWhiteSpace();

                    if (_pos >= _length || _text[_pos] != '>')
                        throw Error("문자열 뒤에 '>'가 없습니다.");

                    _pos++;
                    return value;
                }

                _pos++;
            }

            throw Error("문자열의 닫는 따옴표가 없습니다.");
        }

        /// <summary>
        /// The value is trimmed; a single '/' is allowed, but "//" before the closing '&gt;' is an
        /// error.
        /// </summary>
        private string ReadNormalValue()
        {
            int start = _pos;

            while (_pos < _length)
            {
                char c = _text[_pos];

                if (c == '>')
                {
                    string value = _text.Substring(start, _pos - start).Trim();
                    _pos++;
                    return value;
                }

                // 일반 값 내부의 //는 값으로 처리하지 않고 주석 오류로 처리
                if (c == '/' && _pos + 1 < _length && _text[_pos + 1] == '/')
                {
                    throw Error("SECS Item 값이 종료되기 전에 주석이 발견되었습니다.");
                }

                _pos++;
            }

            throw Error("SECS Item의 닫는 '>'가 없습니다.");
        }

        /// <summary>
        /// Loops so that several comment lines in a row, with blank lines between them, are all
        /// skipped.
        /// </summary>
        private void SkipWhiteSpaceAndComments()
        {
            while (_pos < _length)
            {
                SkipWhiteSpace();

                if (_pos + 1 < _length &&
                    _text[_pos] == '/' &&
                    _text[_pos + 1] == '/')
                {
                    SkipComment();
                    continue;
                }

                break;
            }
        }

        private void SkipWhiteSpace()
        {
            while (_pos < _length && char.IsWhiteSpace(_text[_pos]))
            {
                _pos++;
            }
        }

        /// <summary>
        /// Stops at the line break without consuming it, leaving it for the next whitespace skip; a
        /// comment at the end of the text runs to the end.
        /// </summary>
        private void SkipComment()
        {
            _pos += 2;

            while (_pos < _length)
            {
                char c = _text[_pos];
                if (c == '\r' || c == '\n') return;
                _pos++;
            }
        }

        /// <summary>
        /// Reads an optional '-' and then digits; "-" alone or no digits fails, and a value too
        /// large for int raises OverflowException from the checked block rather than
        /// FormatException.
        /// </summary>
        private int ReadInteger()
        {
            int sign = 1;

            if (_pos < _length && _text[_pos] == '-')
            {
                sign = -1;
                _pos++;
            }

            int value = 0;
            bool hasDigit = false;

            while (_pos < _length)
            {
                char c = _text[_pos];
                if (c < '0' || c > '9') break;

                hasDigit = true;
                value = checked(value * 10 + (c - '0'));
                _pos++;
            }

            if (!hasDigit)
                throw Error("List 개수가 올바른 숫자가 아닙니다.");

            return value * sign;
        }

        /// <summary>
        /// During Parse the depth never drops below 1, since the root is pushed first and Pop
        /// refuses to remove it.
        /// </summary>
        private SecsList CurrentList
        {
            get
            {
                if (_depth == 0)
                    throw Error("현재 List가 없습니다.");

                return _stack[_depth - 1];
            }
        }

        private void Push(SecsList list)
        {
            if (_depth == _stack.Length)
            {
                var bigger = new SecsList[_stack.Length * 2];
                Array.Copy(_stack, bigger, _stack.Length);
                _stack = bigger;
            }

            _stack[_depth++] = list;
        }

        /// <summary>
        /// Clears the popped slot; closing the root is refused.
        /// </summary>
        private void Pop()
        {
            if (_depth <= 1)
                throw Error("최상위 List를 닫을 수 없습니다.");

            _stack[--_depth] = null;
        }

        /// <summary>
        /// Returns the exception for the caller to throw, with the cursor position appended to the
        /// message.
        /// </summary>
        private FormatException Error(string message)
        {
            return new FormatException(message + " 위치: " + _pos);
        }
    }
}

/// <summary>
/// SECS 파싱 결과 트리의 공통 부모 노드입니다.
/// </summary>
public abstract class SecsNode
{
    /// <summary>
    /// List인 경우 index 위치의 하위 노드를 반환합니다.
    /// Item인 경우 사용할 수 없습니다.
    /// </summary>
    public virtual SecsNode this[int index]
    {
        // Only SecsList overrides this; an item throws.
        get
        {
            throw new InvalidOperationException(
                "이 노드는 List가 아니므로 인덱스로 접근할 수 없습니다."
            );
        }
    }

    /// <summary>
    /// Item인 경우 파싱된 실제 값을 반환합니다.
    /// List 노드인 경우 사용할 수 없습니다.
    /// </summary>
    public virtual string Value
    {
        get
        {
            throw new InvalidOperationException(
                "이 노드는 List이므로 단일 값을 가지지 않습니다."
            );
        }
    }

    /// <summary>
    /// 노드의 Type을 반환합니다.
    /// List인 경우 "L", Item인 경우 Item Type, 예: "A", "U4"
    /// </summary>
    public virtual string Type
    {
        // Lists report "L"; SecsItem overrides this with its own type.
        get { return "L"; }
    }

    /// <summary>
    /// List인 경우 포함된 하위 노드 개수를 반환합니다.
    /// Item인 경우 사용할 수 없습니다.
    /// </summary>
    public virtual int Count
    {
        get
        {
            throw new InvalidOperationException(
                "이 노드는 List가 아니므로 Count를 사용할 수 없습니다."
            );
        }
    }

    /// <summary>
    /// 현재 노드가 List 노드인지 확인합니다.
    /// </summary>
    public bool IsList
    {
        get { return this is SecsList; }
    }

    /// <summary>
    /// 현재 노드가 Item 노드인지 확인합니다.
    /// </summary>
    public bool IsItem
    {
        get { return this is SecsItem; }
    }
}

/// <summary>
/// Items is the live child list, so callers can add or remove nodes after parsing.
/// </summary>
public sealed class SecsList : SecsNode
{
    private readonly List<SecsNode> _items;

    public SecsList()
        : this(4)
    {
    }

    public SecsList(int capacity)
    {
        // A negative capacity is clamped to 0 for direct callers.
        if (capacity < 0) capacity = 0;
        _items = new List<SecsNode>(capacity);
    }

    public List<SecsNode> Items
    {
        get { return _items; }
    }

    public override SecsNode this[int index]
    {
        get { return _items[index]; }
    }

    public override int Count
    {
        get { return _items.Count; }
    }

    public override string Type
    {
        get { return "L"; }
    }
}

public sealed class SecsItem : SecsNode
{
    private readonly string _type;
    private readonly string _value;

    public SecsItem(string type, string value)
    {
        _type = type;
        _value = value;
    }

    public override string Type
    {
        get { return _type; }
    }

    public override string Value
    {
        get { return _value; }
    }

    /// <summary>
    /// Renders "&lt;U4 10&gt;"; quoted values lose their quotes, so a parsed &lt;A "x y"&gt; prints
    /// as &lt;A x y&gt;.
    /// </summary>
    public override string ToString()
    {
        return "<" + Type + " " + Value + ">";
    }
}
