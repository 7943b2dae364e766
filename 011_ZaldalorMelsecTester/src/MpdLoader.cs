using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.PLC.SLMP;
using Dalravik.Utils;
using System.Collections.Generic;

namespace Zaldalor.MelsecTester
{
    /// <summary>
    /// Reads a Melsec PLC definition (*.mpd), an INI file: sections [Device/B or W/GroupName], bit
    /// entries name=address, word entries name=address/points/format. Addresses of devices
    /// numbered in hex (X, Y, B, W...) are hex.
    /// </summary>
    public class MpdLoader
    {
        public List<Group> ReadFile(string path)
        {
            IniUtils iniu = new IniUtils
            {
                FileName = path
            };
            List<Group> grpList = new List<Group>();

            foreach (string sn in iniu.GetSectionNames())
            {
                string[] snArray = sn.Split('/');
                Assert.IsTrue(snArray.Length >= 3, "Invalid Device --> [Device/B or W/GroupName] ({0})", sn);

                SlmpGroup grp = new SlmpGroup();
                grp.Name = snArray[2].Trim();
                grp.Device = SlmpDevice.What(snArray[0].Trim());
                grp.IsBit = snArray[1].Trim().Equals("B");
                foreach (string k in iniu.GetKeyNames(sn))
                {
                    string v = iniu.GetString(sn, k, string.Empty);
                    Assert.IsTrue(v.Length > 0, "Invalid Map Definition");
                    string[] sv = v.Split('/');
                    int address = sv[0].Trim().intOf(grp.Device.HexAddrType);

                    if (grp.IsBit)
                    {
                        grp.AddBitBlock(new SlmpBitBlock { Name = k, Address = address });
                    }
                    else
                    {
                        Assert.IsTrue(sv.Length >= 3, "Word map example, name_xxx=100/1/N ({0})", v);
                        // Watched, so that Monitor mode shows every word's changes.
                        grp.AddWordBlock(k, address, sv[1].Trim().intOf(), sv[2].Trim(), true);
                    }
                }
                grpList.Add(grp);
            }
            return grpList;
        }
    }
}
