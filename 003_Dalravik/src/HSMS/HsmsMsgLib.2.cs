/*
 * Keeps a library of SFMessage definitions loaded from XML and indexes them for lookup when
 * messages arrive. ReadMsgLib reads a file into ReadMsgContent, which builds one SFMessage per
 * child of the root element. ClassifyMsgs then rebuilds four indexes: by name, by stream, by SxFy
 * group and by auto-reply SxFy. AddNew updates the same indexes for a single message. Lookups
 * return clones so stored definitions stay unchanged, and FindMatch sets UnkCode on a received
 * message to show where matching stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using Dalravik.Logging;
using Dalravik.SECSFlow.Core.Object;
using Dalravik.Settings;
using Dalravik.LINQ;
using Dalravik.Drawing;
using Dalravik.ComponentModel;
using System.Runtime.CompilerServices;



namespace Dalravik.HSMS
{
    public class HsmsMsgLib
    {
        internal HashSet<int> streams = new HashSet<int>();
        internal Dictionary<string, SFMessage> kvMsgName = new Dictionary<string, SFMessage>();
        internal Dictionary<string, SFMessage> kvAutoRep = new Dictionary<string, SFMessage>();

        /// <summary>
        /// All definitions that share an SxFy key; FindMatch walks these lists as its candidates.
        /// </summary>
        Dictionary<string, List<SFMessage>> grpSxFy = new Dictionary<string, List<SFMessage>>();


        public List<SFMessage> AllMsgList { get; private set; }

        /// <summary>
        /// AllMsgList is left as it is.
        /// </summary>
        internal void Clear()
        {
            streams.Clear();
            kvMsgName.Clear();

            kvAutoRep.Clear();
            grpSxFy.Clear();
        }

        
        static readonly Logger logger = Logger.GetLogger();


        /// <summary>
        /// Synchronized locks on the instance, so two loads do not interleave; AllMsgList is
        /// replaced before parsing starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ReadMsgContent(string content)
        {
            AllMsgList = new List<SFMessage>(100);

            XmlDocument xd = new XmlDocument().fromXmlString(content);
            XmlNode doc = xd.DocumentElement;

            foreach (XmlNode node in doc.ChildNodes)
            {
                SFMessage msg = new SFMessage();
                msg.ReadNode(node);
                AllMsgList.Add(msg);
            }

            ClassifyMsgs();            
        }

        public void ReadMsgLib(string path)
        {
            File.Exists(path).assertTrue("{0} not exist", path);

            logger.Ictx(path);
            ReadMsgContent(File.ReadAllText(path));
        }


        /// <summary>
        /// Updates the indexes only; AllMsgList is not touched, so a later ReadMsgContent drops
        /// messages added here.
        /// </summary>
        public void AddNew(SFMessage msg)
        {
            HasMsg(msg.Name).assertFalse("{0} duplicate name", msg.Name);

            kvMsgName.Add(msg.Name, msg);
            streams.Add(msg.Stream);

            if (!grpSxFy.ContainsKey(msg.SxFy))
                grpSxFy.Add(msg.SxFy, new List<SFMessage>());
            grpSxFy[msg.SxFy].Add(msg);

            // Only the first non-primary auto-reply seen for each SxFy is kept.
            if (msg.IsAutoReply && !msg.IsPrimary && !kvAutoRep.ContainsKey(msg.SxFy))
                kvAutoRep.Add(msg.SxFy, msg);            
        }

        void ClassifyMsgs()
        {
            // The name index is built in a local dictionary and assigned only after every name has
            // passed the duplicate check.
            Dictionary<string, SFMessage> dict = new Dictionary<string, SFMessage>(256);
            foreach (SFMessage msg in AllMsgList)
            {
                dict.ContainsKey(msg.Name).assertFalse("{0} duplicate name", msg.Name);
                dict.Add(msg.Name, msg);
            }
            kvMsgName = dict;

            streams = new HashSet<int>(AllMsgList.groupKey(x => x.Stream));
            grpSxFy = AllMsgList.groupList(x => x.SxFy);

            // For each SxFy, the first non-primary auto-reply message in its group becomes the
            // reply template.
            kvAutoRep = AllMsgList.
                        Where(x => x.IsAutoReply).
                        Where(x => !x.IsPrimary).
                        groupList(x => x.SxFy).
                        ToDictionary(x => x.Key, y => y.Value.First());            
        }

        public bool HasMsg(string name)
        {
            return kvMsgName.ContainsKey(name);
        }

        internal bool HasStream(int stream)
        {
            return streams.Contains(stream);
        }

        internal bool HasSxFy(string sxfy)
        {
            return grpSxFy.ContainsKey(sxfy);
        }

        internal bool HasAutoRep(string sxfy)
        {
            return kvAutoRep.ContainsKey(sxfy);
        }

        /// <summary>
        /// An unknown key throws KeyNotFoundException, so callers check HasAutoRep first.
        /// </summary>
        internal SFMessage GetAutoRep(string sxfy)
        {
            return (SFMessage)kvAutoRep[sxfy].Clone();
        }

        public SFMessage this[string name]
        {
            get
            {
                (kvMsgName.Count > 0).assertTrue("SFM not loaded");
                HasMsg(name).assertTrue("{0} not exist in loaded messages", name);

                var msg = kvMsgName[name];
                return (SFMessage)msg.Clone();
            }
        }

        internal List<SFMessage> FindMatch(SFMessage recd)
        {
            var sendList = new List<SFMessage>(8);

            // UnkCode 3 marks an unknown stream and 5 an unknown SxFy; both paths return an empty
            // list.
            if (!HasStream(recd.Stream))
            {
                recd.UnkCode = 3;
                return sendList;
            }

            string sxfy = recd.SxFy;
            if (!grpSxFy.ContainsKey(sxfy))
            {
                recd.UnkCode = 5;
                return sendList;
            }

            foreach (var sendmsg in grpSxFy[sxfy])
            {
                //match, well-known replies
                var msg = sendmsg.Clone() as SFMessage;
                
                // On a well-known match, CopyNames runs between the clone and recd, UnkCode is
                // cleared and LogLevel is taken from the definition. The returned list then holds
                // only the non-matching candidates seen before it.
                if (msg.IsWellKnown(recd))
                {
                    msg.CopyNames(recd);
                    recd.UnkCode = 0;
                    recd.LogLevel = sendmsg.LogLevel;
                    return sendList;
                }
                
                else
                {
                    sendList.Add(msg);
                }
            }

            // A code still at 0 means no candidate matched, so 7 is set; a nonzero code already on
            // recd is kept.
            if (recd.UnkCode == 0) 
                recd.UnkCode = 7;

            return sendList;
        }        
    }

    
}
