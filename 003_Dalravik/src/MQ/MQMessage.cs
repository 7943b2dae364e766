using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalravik.LINQ;
using Newtonsoft.Json;

namespace Dalravik.MQ
{
    public delegate void DlgMsg(MQMessage m);
    public delegate void DlgCfg(MQConfig cfg);
    public delegate void DlgActive(string name, bool active);
    public delegate void DlgCommState(string name, bool contd);

    /// <summary>
    /// One FMQ message: named fields and one unnamed default field (named DATA). The payload on the
    /// wire is the fields as a JSON object in UTF-8.
    /// </summary>
    public class MQMessage
    {
        const string DATA = "DATA";

        Dictionary<string, object> _fields = new Dictionary<string, object>();

        public string FromName { get; internal set; } = string.Empty;

        public string ToName { get; set; } = string.Empty;

        /// <summary>
        /// Pairs a request with its reply; empty for a plain message.
        /// </summary>
        internal string CorrId { get; set; } = string.Empty;

        /// <summary>
        /// The payload text: what was received, or what is sent.
        /// </summary>
        public string ContentString { get; private set; } = string.Empty;

        /// <summary>
        /// False when a received payload is no JSON object of fields; ContentString still holds it.
        /// </summary>
        public bool CanDeserialize { get; private set; } = true;

        public void AddField(object value) => AddField(DATA, value);

        public void AddField(string name, object value) => _fields[name] = value;

        public object GetField() => GetField(DATA);

        /// <summary>
        /// Null when the message has no such field.
        /// </summary>
        public object GetField(string name) => _fields.TryGetValue(name, out var value) ? value : null;

        public bool HasField(string name) => _fields.ContainsKey(name);

        public void SetValue(object value) => AddField(value);

        public object GetValue() => GetField();

        internal byte[] ToPayload()
        {
            ContentString = JsonConvert.SerializeObject(_fields);
            return Encoding.UTF8.GetBytes(ContentString);
        }

        internal static MQMessage FromPayload(byte[] payload)
        {
            var mm = new MQMessage { ContentString = Encoding.UTF8.GetString(payload) };
            try
            {
                mm._fields = JsonConvert.DeserializeObject<Dictionary<string, object>>(mm.ContentString) ?? new Dictionary<string, object>();
            }
            catch (JsonException)
            {
                mm.CanDeserialize = false;
            }
            return mm;
        }

        public override string ToString()
            => $"{FromName}->{ToName} " + string.Join(" ", _fields.Select(kv => $"{kv.Key}={kv.Value ?? Foco.NULL}"));
    }
}
