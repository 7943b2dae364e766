/*
 * Builds a list of Group objects from an INI file whose section names take the form
 * Device/B-or-W/GroupName, with an optional fourth part. WhatDevice maps the device letter to an
 * XGT device. Each key=value entry in a section then becomes a bit block or a word block,
 * depending on the second part of the section name. Word values take the form
 * address/point/format. Bit values take the form address.bit, with an optional trailing /R that
 * marks the block as auto-off. Malformed entries are rejected through Assert checks. The New*
 * methods fix the concrete XGT group and block types.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.PLC.XGT;
using Dalravik.Utils;
using System;
using System.Collections.Generic;

namespace Zaldalor.RalveTro {
    public class XgtLoader {
        public Dalravik.PLC.Model.Device WhatDevice(string deviceName) {
            // Matching is exact and case-sensitive after trimming, so "d" is rejected. An unknown
            // name reaches Assert.Fail and otherwise returns null.
            switch (deviceName.Trim()) {
                case "D":
                    return XgtDevice.D;
                case "L":
                    return XgtDevice.L;
                case "M":
                    return XgtDevice.M;
                case "R":
                    return XgtDevice.R;
                case "Z":
                    return XgtDevice.Z;
            }
            Assert.Fail("Unknown Device {0}", deviceName);
            return null;
        }

        protected BitBlock NewBitBlock() {
            return new XgtBitBlock();
        }

        protected WordBlock NewWordBlock() {
            return new XgtWordBlock();
        }

        internal Group NewGroup() {
            return new XgtGroup();
        }

        internal List<Group> ReadFile(string path) {
            IniUtils iniu = new IniUtils {
                FileName = path
            };
            List<Group> grpList = new List<Group>();

            foreach (string sn in iniu.GetSectionNames()) {
                string[] snArray = sn.Split('/');
                Assert.IsTrue(snArray.Length >= 3, "Invalid Device --> [Device/B or W/GroupName] ({0})", sn);

                string deviceName = snArray[0].Trim();
                // Only an exact "B" makes a bit group, and any other text, including "b", yields a
                // word group.
                bool isBit = snArray[1].Trim().Equals("B");
                string gName = snArray[2].Trim();

                Group grp = NewGroup();
                grp.Name = gName;
                grp.Device = WhatDevice(deviceName);
                grp.IsBit = isBit;
                // The split gap is read only when there are exactly four parts, and any parts
                // beyond the fourth are ignored.
                if (snArray.Length.Equals(4)) {
                    grp.SplitGapPointSize = snArray[3].intOf();
                }
                foreach (string k in iniu.GetKeyNames(sn)) {
                    string v = iniu.GetString(sn, k, string.Empty);
                    // An empty value fails here, because GetString returns the empty default for a
                    // missing value.
                    Assert.IsTrue(v.Length > 0, "Invalid Map Definition");

                    if (isBit) {
                        AddBitBlock(grp, k, v);
                    } else {
                        AddWordBlock(grp, k, v);
                    }
                }
                grpList.Add(grp);
            }
            return grpList;
        }

        private void AddWordBlock(Group grp, string name, string v) {
            // The value must have at least three slash-separated parts: address, point count and
            // format.
            string strAddress = v.Split('/')[0].Trim();
            string strPoint = v.Split('/')[1].Trim();//Data Count[Word Count]
            string strFormat = v.Split('/')[2].Trim();
            Assert.IsTrue(v.Length > 0, "Invalid Map");

            WordBlock wb = NewWordBlock();
            wb.Name = name;
            wb.Address = strAddress.intOf();
            wb.Device = grp.Device;
            wb.Point = strPoint.intOf();
            wb.Format = strFormat;

            grp.AddWordBlock(wb);
        }

        private void AddBitBlock(Group grp, string name, string v) {
            v = v.Trim();
            // The /R check ignores case. For example, "100.F/r" sets auto-off, is cut to "100.F",
            // and gives address "100" and bit "F".
            bool isAutoOff = v.ToUpper().EndsWith("/R");
            // A single trailing slash is dropped first, so "100.F/" becomes "100.F".
            if (v.EndsWith("/")) v = v.Substring(0, v.Length - 1);
            if (isAutoOff) v = v.Substring(0, v.Length - 2);
            string[] sv = v.Split('.');
            Assert.IsTrue(sv.Length.Equals(2), "Bit map example, name_xxx=100.F");
            string strAddress = sv[0];
            string strBit = sv[1];
            Assert.IsTrue(v.Length > 0, "Invalid Map");

            BitBlock bb = NewBitBlock();
            bb.Name = name;
            bb.Address = strAddress.intOf();
            bb.BitIndex = strBit.intOf(true);
            bb.Device = grp.Device;
            bb.IsAutoOff = isAutoOff;
            grp.AddBitBlock(bb);
        }
    }
}
