/*
 * Loads SECS message definitions from XML into lookup tables: by name, by stream, by SxFy group,
 * and one auto-reply per SxFy. It then matches received messages against them. ReadMsgContent
 * parses the XML and rebuilds every table at once, while AddNew extends the tables one message at
 * a time. The indexer, GetAutoRep and FindMatch return results of Clone() rather than the stored
 * instances. FindMatch records the check that failed in the received message's UnkCode.
 */
using Dalravik.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Object;
using System.Runtime.CompilerServices;

namespace Dalravik.HSMS;

public class HsmsMsgLib {
    static readonly Logger logger = Logger.GetLogger();

    /// <summary>
    /// Distinct stream numbers; FindMatch rejects an unknown stream with code 3.
    /// </summary>
    internal HashSet<int> streams = new HashSet<int>();
    internal Dictionary<string, SFMessage> kvMsgName = new Dictionary<string, SFMessage>();

    internal Dictionary<string, SFMessage> kvAutoRep = new Dictionary<string, SFMessage>();

    /// <summary>
    /// SxFy to every definition sharing it; FindMatch only tries candidates from the received
    /// message's group.
    /// </summary>
    private Dictionary<string, List<SFMessage>> grpSxFy = new Dictionary<string, List<SFMessage>>();

    public List<SFMessage> AllMsgList { get; private set; }

    internal void Clear() {
        streams.Clear();
        kvMsgName.Clear();
        kvAutoRep.Clear();
        grpSxFy.Clear();
    }

    /// <summary>
    /// Locks the instance for the whole parse, so two reloads cannot interleave; AddNew and the
    /// lookups take no such lock.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void ReadMsgContent(string content) {
        // A fresh list replaces any earlier load, and ClassifyMsgs then reassigns every table, so
        // a reload replaces the old data rather than adding to it.
        AllMsgList = new List<SFMessage>(100);

        var doc = new XmlDocument().fromXmlString(content);
        // Each child element of the root becomes one SFMessage, in document order.
        foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
            var msg = new SFMessage();
            msg.ReadNode(node);
            AllMsgList.Add(msg);
        }
        ClassifyMsgs();
    }
    public void ReadMsgLib(string path) {
        System.IO.File.Exists(path).assertTrue("{0} not exist", path);
        logger.Ictx(path);

        ReadMsgContent(System.IO.File.ReadAllText(path));
    }
    /// <summary>
    /// Updates the lookup tables only; AllMsgList is left unchanged, so a later ReadMsgContent
    /// drops messages added here.
    /// </summary>
    public void AddNew(SFMessage msg) {
        HasMsg(msg.Name).assertFalse("{0} duplicate name", msg.Name);
        kvMsgName.Add(msg.Name, msg);

        streams.Add(msg.Stream);

        if (!grpSxFy.ContainsKey(msg.SxFy)) {
            grpSxFy.Add(msg.SxFy, new List<SFMessage>());
        }
        grpSxFy[msg.SxFy].Add(msg);

        // Keeps only the first non-primary auto-reply for each SxFy, the same rule ClassifyMsgs
        // applies with First().
        if (msg.IsAutoReply && !msg.IsPrimary && !kvAutoRep.ContainsKey(msg.SxFy)) {
            kvAutoRep.Add(msg.SxFy, msg);
        }
    }

    private void ClassifyMsgs() {
        Dictionary<string, SFMessage> kv = new Dictionary<string, SFMessage>(256);
        foreach (var msg in AllMsgList) {
            kv.ContainsKey(msg.Name).assertFalse("{0} duplicate name", msg.Name);
            kv.Add(msg.Name, msg);
        }
        kvMsgName = kv;

        streams = new HashSet<int>(AllMsgList.groupKey(x => x.Stream));
        grpSxFy = AllMsgList.groupList(x => x.SxFy);
        // Auto-replies are non-primary messages flagged IsAutoReply; when several share an SxFy,
        // the first in that group wins.
        kvAutoRep = AllMsgList.Where(x => x.IsAutoReply).Where(x => !x.IsPrimary).groupList(x => x.SxFy).ToDictionary(x => x.Key, y => y.Value.First());
    }

    public bool HasMsg(string name) {
        return kvMsgName.ContainsKey(name);
    }
    internal bool HasStream(int stream) {
        return streams.Contains(stream);
    }
    internal bool HasSxFy(string sxfy) {
        return grpSxFy.ContainsKey(sxfy);
    }

    internal bool HasAutoRep(string sxfy) {
        return kvAutoRep.ContainsKey(sxfy);
    }

    internal SFMessage GetAutoRep(string sxfy) {
        return (SFMessage)kvAutoRep[sxfy].Clone();
    }
    /// <summary>
    /// Asserts that a library is loaded and the name exists before returning a clone of the
    /// definition.
    /// </summary>
    public SFMessage this[string name] {
        get {
            (kvMsgName.Count > 0).assertTrue("SFM not loaded");
            HasMsg(name).assertTrue("{0} not exist in loaded messages", name);
            return (SFMessage)kvMsgName[name].Clone();
        }
    }

    /// <summary>
    /// Codes set on recd: 1 for a device ID mismatch, 3 for an unknown stream, 5 for an unknown
    /// SxFy, 7 when no candidate matched, and 0 on a match. The returned list holds the clones that
    /// failed to match before the loop stopped.
    /// </summary>
    internal List<SFMessage> FindMatch(SFMessage recd, int configDeviceId) {
        var result = new List<SFMessage>(8);

        // With no library loaded, the list comes back empty and UnkCode is not touched.
        if (grpSxFy.empty()) {
            return result;
        }
        if (recd.DeviceId != configDeviceId) {
            recd.UnkCode = 1;
            return result;
        }

        if (!HasStream(recd.Stream)) {
            recd.UnkCode = 3;
            return result;
        }

        var sxfy = recd.SxFy;
        if (!grpSxFy.ContainsKey(sxfy)) {
            recd.UnkCode = 5;
            return result;
        }

        foreach (var aMsg in grpSxFy[sxfy]) {
            var cln = aMsg.Clone() as SFMessage;

            // The first candidate that IsWellKnown accepts ends the search; CopyNames is given
            // recd, and the definition's LogLevel is applied to it.
            bool match = cln.IsWellKnown(recd);
            if (match) {
                cln.CopyNames(recd);
                recd.UnkCode = 0;
                recd.LogLevel = aMsg.LogLevel;
                return result;
            } else {
                result.Add(cln);
            }
        }
        // Code 7 is set only while UnkCode is still 0, so an earlier nonzero code survives. For
        // example, recd arriving with 0 and meeting two non-matching definitions returns two
        // clones with code 7.
        if (recd.UnkCode == 0) {
            recd.UnkCode = 7;
        }
        return result;
    }
}
