/*
 * Opens the SECS message editor on XML definitions copied to temp files and works it as a user
 * would: through tree selection, context-menu items, the edit dialog and the alias grids. It then
 * checks the result in the tree, in the generated code box and in the saved file, which is either
 * reloaded with HsmsMsgLib or reopened in the form. Form work runs inside Invoke on the form's
 * thread. A click that raises a modal refusal is posted with BeginInvoke so the test thread can
 * find and close the box. The last tests skip the UI and exercise SFMessage directly: encoding
 * each item type to bytes and back, length header sizes, refused bodies, and an XML round trip.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Dalravik.HSMS;
using Dalravik.SECSFlow.Core.Object;
using Xunit;
using static Dalravik.Tests.Ui;
using Zaldalor.SECSFlow;
using Zaldalor.SECSFlow.Tree;

namespace Dalravik.Tests
{
    /// <summary>
    /// 001's MainForm and EditFormat on a definition file, and the SECS-II model they rest on.
    /// </summary>
    public class SecsFlowTests
    {
        /// <summary>
        /// Tests reach into this text by position. Tree node 0 is the S6F11 report list, node 1 the
        /// empty S1F1 with autoreply, and node 2 the S2F41 command, whose third item is the nested
        /// list PARAMS. FLAGS holds two binary values, "1 2". Reordering messages or items changes
        /// what those indexes reach.
        /// </summary>
        const string Defs = @"<?xml version=""1.0"" encoding=""utf-8""?>
<messages>
  <S6F11_Report stream=""6"" function=""11"" wbit=""true"" autoreply=""false"">
    <L name=""REPORT"" fixed=""true"" length=""3"">
      <U4 name=""DATAID"" fixed=""true"" length=""1"">0</U4>
      <U2 name=""CEID"" fixed=""true"" length=""1"">2000</U2>
      <A name=""LOTID"" fixed=""false"" length=""8"">LOT-0001</A>
    </L>
  </S6F11_Report>
  <Z1_AreYouThere stream=""1"" function=""1"" wbit=""true"" autoreply=""true"" />
  <S2F41_Command stream=""2"" function=""41"" wbit=""true"" autoreply=""false"">
    <L name=""CMD"" fixed=""true"" length=""3"">
      <A name=""RCMD"" fixed=""false"" length=""5"">START</A>
      <B name=""FLAGS"" fixed=""true"" length=""2"">1 2</B>
      <L name=""PARAMS"" fixed=""false"" length=""1"">
        <A name=""CPNAME"" fixed=""false"" length=""4"">PPID</A>
      </L>
    </L>
  </S2F41_Command>
</messages>";

        static void OnUi(Form form, Action action) => form.Invoke(action);

        /// <summary>
        /// MainForm on a fresh copy of Defs; act gets the form, its tree and the file.
        /// </summary>
        static void WithEditor(Action<MainForm, TreeView, string> act)
        {
            // A fresh GUID name per call keeps files from separate tests or runs apart; the
            // finally block deletes the file after the form closes.
            var path = Path.Combine(Path.GetTempPath(), "secsflow-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, Defs);
            var form = Show(() => new MainForm(path));
            try { act(form, Field<TreeView>(form, "tree"), path); }
            finally
            {
                form.Invoke((Action)form.Close);
                File.Delete(path);
            }
        }

        /// <summary>
        /// Selects node and clicks the command of the tree's menus named item, as a right-click and a pick do.
        /// </summary>
        static void Command(MainForm form, TreeNode node, string item)
        {
            // Menu handlers act on the tree's selected node, so it is set before the click. The
            // item is looked up by text in both menus, and First throws when neither menu holds
            // it.
            Field<TreeView>(form, "tree").SelectedNode = node;
            new[] { "formatMenu", "messageMenu" }.SelectMany(m => Field<ContextMenuStrip>(form, m).Items.Cast<ToolStripItem>()).First(i => i.Text == item).PerformClick();
        }

        /// <summary>
        /// Clicks the button of window owned by form and closes the message box that refuses it, shown on
        /// form's thread (windows other tests left open in this process run on threads of their own).
        /// </summary>
        static void Refused(Form form, Form window, string button)
        {
            // The click is posted with BeginInvoke because the refusal box is modal and holds the
            // form's thread. Closing the box lets the click handler return with the dialog still
            // open.
            form.BeginInvoke((Action)(() => Field<Button>(window, button).PerformClick()));
            var box = Window(form, f => f != form && f != window && f.Visible && !f.InvokeRequired);
            box.Invoke((Action)box.Close);
        }

        /// <summary>
        /// Flattens the tree's texts depth-first, with each node's children in brackets, so a node
        /// A with leaves B and C gives "A(B()C())". Two trees with the same shape and texts give
        /// the same string.
        /// </summary>
        static string Shown(TreeNodeCollection nodes) => string.Concat(nodes.Cast<TreeNode>().Select(n => n.Text + "(" + Shown(n.Nodes) + ")"));

        /// <summary>
        /// Each node's nodes stand on its item's own items, in order, at every depth.
        /// </summary>
        static void NodesAreItems(TreeFormat node)
        {
            // Compares the item's own children with the items behind the node's children, in
            // order; the recursion ends at leaves, whose node lists are empty.
            Assert.Equal(((IFormatGroup)node.SxFormat).Children, node.Nodes.Cast<TreeFormat>().Select(n => n.SxFormat));
            foreach (TreeFormat child in node.Nodes) NodesAreItems(child);
        }

        [Fact]
        public void EditorOpensEditsRestructuresSortsAndSaves()
        {
            var path = Path.Combine(Path.GetTempPath(), "secsflow-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, Defs);
            var form = Show(() => new MainForm(path));
            try
            {
                var tree = Field<TreeView>(form, "tree");
                TreeMessage Msg(int i) => (TreeMessage)tree.Nodes[i];
                OnUi(form, () =>
                {
                    // A node's text is the name, then SxFy, then W for the wait bit and <R> for
                    // autoreply; nodes appear in file order.
                    Assert.Equal(new[] { "S6F11_Report S6F11 W", "Z1_AreYouThere S1F1 W <R>", "S2F41_Command S2F41 W" },
                        tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                    var report = (TreeFormat)Msg(0).Nodes[0];
                    var dataid = (TreeFormat)report.Nodes[0];
                    // An item's text reads type, [length], name and quoted value.
                    Assert.Equal("U4 [1] DATAID '0'", dataid.Text);

                    // EditFormat: a new value, then a binary value that does not parse stays out.
                    var edit = new EditFormat();
                    edit.ShowWithFormat(form, dataid);
                    Field<TextBox>(edit, "textValue").Text = "7";
                    Field<Button>(edit, "btnOK").PerformClick();
                    Assert.Equal("U4 [1] DATAID '7'", dataid.Text);
                    // The message's generated code now refers to the edited item by name.
                    Assert.Contains("msg[\"DATAID\"].Value", MainForm.Code(Msg(0).Message));

                    // The alias grids write the item's value aliases and the message's alias names.
                    tree.SelectedNode = dataid;
                    // Adding a row while the item is selected writes the alias into its model, so
                    // value "7" shows as "Seven".
                    Field<DataGridView>(form, "valueAliasGrid").Rows.Add("Seven", "7");
                    Assert.Equal("Seven", dataid.SxFormat.AliasValues["7"]);
                    Field<TextBox>(form, "linkText").Text = "DATAID";
                    Field<DataGridView>(form, "nameAliasGrid").Rows.Add("ReportSeven", "7");
                    Assert.Equal("S6F11_Report S6F11 W [*]", Msg(0).Text);

                    // Structure: add a child, insert a copy, duplicate an item, add a list.
                    tree.SelectedNode = report;
                    report.AddChild();
                    Assert.Equal(4, report.SxFormat.Length);
                    tree.SelectedNode = dataid;
                    // Menu items are taken by index, 4 for Copy and 2 for Insert, so reordering
                    // formatMenu breaks this; Insert puts the copied DATAID first in the report.
                    Field<ContextMenuStrip>(form, "formatMenu").Items[4].PerformClick(); // Copy
                    tree.SelectedNode = report;
                    Field<ContextMenuStrip>(form, "formatMenu").Items[2].PerformClick(); // Insert
                    Assert.Equal("DATAID", ((TreeFormat)report.Nodes[0]).SxFormat.Name);
                    ((TreeFormat)report.Nodes[1]).Duplicate();
                    // Three items from the file, plus one added child, one inserted copy and one
                    // duplicate, make 6.
                    Assert.Equal(6, ((IFormatGroup)report.SxFormat).Children.Count);
                    tree.SelectedNode = Msg(1);
                    Field<ContextMenuStrip>(form, "messageMenu").Items[0].PerformClick(); // Add list
                    Assert.Single(Msg(1).Message.Children);

                    // SortMessages is private, and each comparer type is created by name through
                    // reflection. The SxFy sort gives S1F1, S2F41, S6F11; the name sort after it
                    // leaves S2F41_Command first, so Msg(0) further down is the command, not the
                    // report.
                    form.GetType().GetMethod("SortMessages", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { Activator.CreateInstance(typeof(MainForm).Assembly.GetType("Zaldalor.SECSFlow.Sort.SxFyComparer")) });
                    Assert.Equal(new[] { "Z1_AreYouThere", "S2F41_Command", "S6F11_Report" }, tree.Nodes.Cast<TreeMessage>().Select(n => n.Message.Name));
                    form.GetType().GetMethod("SortMessages", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { Activator.CreateInstance(typeof(MainForm).Assembly.GetType("Zaldalor.SECSFlow.Sort.NameComparer")) });
                    form.Save(path);
                });

                // A binary value that does not parse is refused with a message box; the item keeps
                // its name and value and the dialog stays open.
                EditFormat bad = null;
                TreeFormat flags = null;
                OnUi(form, () =>
                {
                    // After the name sort, Msg(0) is S2F41_Command, and its list's second item is
                    // FLAGS.
                    flags = (TreeFormat)Msg(0).Nodes[0].Nodes[1];
                    bad = new EditFormat();
                    bad.ShowWithFormat(form, flags);
                    Field<TextBox>(bad, "textName").Text = "BITS";
                    Field<TextBox>(bad, "textValue").Text = "ZZ";
                });
                // "ZZ" is not a binary value, so OK is refused, and the name typed into the same
                // dialog must not be applied either.
                Refused(form, bad, "btnOK");
                OnUi(form, () =>
                {
                    Assert.False(bad.IsDisposed);
                    Assert.Equal("FLAGS", flags.SxFormat.Name);
                    Assert.Equal("1 2", flags.SxFormat.Value);
                    bad.Close();
                });

                // The saved file is reloaded without the form, and its messages come back in the
                // name order the last sort left.
                var lib = new HsmsMsgLib();
                lib.ReadMsgLib(path);
                Assert.Equal(new[] { "S2F41_Command", "S6F11_Report", "Z1_AreYouThere" }, lib.AllMsgList.Select(m => m.Name));
                var saved = lib.AllMsgList[1];
                // OriginValue keeps the raw 7, while Value gives its alias, Seven.
                Assert.Equal("7", saved["DATAID"].OriginValue);
                Assert.Equal("Seven", saved["DATAID"].Value);
                Assert.Equal(6, ((IFormatGroup)saved.Children[0]).Children.Count);
                // The empty S1F1 gained one list from Add list.
                Assert.Single(lib.AllMsgList[2].Children);

                Assert.Equal("ReportSeven", saved.AliasNames["7"]);
            }
            finally
            {
                form.Invoke((Action)form.Close);
                File.Delete(path);
            }
        }

        [Fact]
        public void CopyInsertAndDuplicateOfAListShowEveryItemTheFileGets()
        {
            WithEditor((form, tree, path) => OnUi(form, () =>
            {
                var report = (TreeFormat)tree.Nodes[0].Nodes[0];
                // CMD holds three items, RCMD, FLAGS and the list PARAMS, so both the inserted
                // copy and its duplicate must show three nodes.
                Command(form, tree.Nodes[2].Nodes[0], "Copy"); // CMD, which holds the list PARAMS
                Command(form, report, "Insert");
                Command(form, report.Nodes[0], "Duplicate");
                Assert.Equal(new[] { 3, 3 }, new[] { report.Nodes[0], report.Nodes[1] }.Select(n => n.Nodes.Count));
                NodesAreItems(report);
                var shown = Shown(tree.Nodes);
                // Saving and reopening must redraw the same tree, so every item the nodes show has
                // reached the file.
                form.Save(path);
                form.Open(path);
                Assert.Equal(shown, Shown(tree.Nodes));
            }));
        }

        [Fact]
        public void RefusedOkThenCancelLeavesTheItem()
        {
            WithEditor((form, tree, path) =>
            {
                EditFormat edit = null;
                TreeFormat parameters = null;
                OnUi(form, () =>
                {
                    parameters = (TreeFormat)tree.Nodes[2].Nodes[0].Nodes[2];
                    Command(form, parameters, "Edit");
                    edit = form.OwnedForms.OfType<EditFormat>().Single();
                    // A list without a name is refused at OK, and Cancel afterwards must leave
                    // both the name and the strict flag as they were.
                    Field<TextBox>(edit, "textName").Text = "";
                    Field<CheckBox>(edit, "chkStrictValue").Checked = true;
                });
                Refused(form, edit, "btnOK"); // "List variable need name"
                OnUi(form, () =>
                {
                    Field<Button>(edit, "btnCancel").PerformClick();
                    Assert.Equal("PARAMS", parameters.SxFormat.Name);
                    Assert.False(parameters.SxFormat.StrictValue);
                });
            });
        }

        [Fact]
        public void ClosedEditorLeavesNodeAndCodeShowingTheItem()
        {
            WithEditor((form, tree, path) => OnUi(form, () =>
            {
                var cmd = (TreeFormat)tree.Nodes[2].Nodes[0];
                Command(form, cmd, "Edit");
                var edit = form.OwnedForms.OfType<EditFormat>().Single();
                // Picking Int4 replaces the list while the dialog is still open, and Cancel does
                // not undo it. The node, its children and the code box must therefore already show
                // the new I4 item.
                Field<RadioButton>(edit, "radioInt4").Checked = true; // replaces the list at once
                Field<Button>(edit, "btnCancel").PerformClick();
                var msg = ((TreeMessage)tree.Nodes[2]).Message;
                // Same checks that the node's item is the very object the message holds.
                Assert.Same(msg.Children[0], cmd.SxFormat);
                Assert.Equal("I4 [1] '0'", cmd.Text);
                Assert.Empty(cmd.Nodes);
                Assert.Equal(MainForm.Code(msg), Field<TextBox>(form, "codeText").Text);
            }));
        }

        [Fact]
        public void AddChildIsOfferedOnListsOnly()
        {
            WithEditor((form, tree, path) => OnUi(form, () =>
            {
                // Items[1] is Add child; it is disabled for the U4 item and enabled for the report
                // list that holds it.
                var addChild = Field<ContextMenuStrip>(form, "formatMenu").Items[1];
                tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0]; // DATAID
                Assert.False(addChild.Enabled);
                tree.SelectedNode = tree.Nodes[0].Nodes[0];
                Assert.True(addChild.Enabled);
            }));
        }

        [Fact]
        public void CodeFollowsEachStructureCommand()
        {
            WithEditor((form, tree, path) => OnUi(form, () =>
            {
                var report = (TreeFormat)tree.Nodes[0].Nodes[0];
                var msg = ((TreeMessage)tree.Nodes[0]).Message;
                var code = Field<TextBox>(form, "codeText");
                foreach (var (node, item) in new[] { (report, "Add child"), (report, "Insert"), (report.Nodes[0], "Duplicate"), (tree.Nodes[0], "Add list") })
                {
                    tree.SelectedNode = node;
                    // Clearing the box first means only the command under test can have refilled
                    // it with the message's code.
                    code.Text = string.Empty; // so only the command can have filled it
                    Command(form, node, item);
                    Assert.Equal(MainForm.Code(msg), code.Text);
                }
            }));
        }

        [Fact]
        public void EachItemTypeEncodesAndDecodesWithItsLengthHeader()
        {
            var msg = new SFMessage(6, 11);
            var list = new ListFormat(3, "ALL", true);
            msg.Add(list);
            // Fifteen item types, each with its own value; the Int8 and Uint8 values lie past the
            // 32-bit range.
            var items = new (IFormat item, string value)[]
            {
                (new AsciiFormat(), "LOT-1"), (new BinaryFormat(), "1 255"), (new BooleanFormat(), "1"),
                (new Int1Format(), "-5"), (new Int2Format(), "-300"), (new Int4Format(), "70000"), (new Int8Format(), "-9000000000"),
                (new Uint1Format(), "200"), (new Uint2Format(), "65000"), (new Uint4Format(), "4000000000"), (new Uint8Format(), "9000000000"),
                (new Float4Format(), "1.5"), (new Float8Format(), "-2.25"), (new JisFormat(), "JIS"), (new WideFormat(), "WIDE"),
            };
            list.Length = items.Length;
            foreach (var (item, value) in items)
            {
                item.Value = value;
                // Length counts space-separated values, so "1 255" gives 2. Items flagged as ASCII
                // take the character count instead, so "LOT-1" gives 5.
                item.Length = value.Split(' ').Length;
                if (item.IsAsciiFormat) item.Length = value.Length;
                list.Add(item);
            }
            msg.Encoding();
            var body = msg.Body;
            Assert.Equal(0x01, body[0]);           // L with a 1-byte length: the item count
            Assert.Equal(items.Length, body[1]);

            var back = Decode(body);
            var decoded = ((IFormatGroup)back.Children[0]).Children;
            Assert.Equal(items.Select(x => x.item.Type), decoded.Select(x => x.Type));
            // Fifteen distinct types after decoding means no two formats came back as the same
            // type.
            Assert.Equal(items.Length, decoded.Select(x => x.Type).Distinct().Count()); // each with its own format code
            // Decoded values are trimmed before they are compared with the values set.
            Assert.Equal(items.Select(x => x.value), decoded.Select(x => x.Value.Trim()));

            // Lengths past 255 and 65535 bytes take a 2- and a 3-byte length field.
            foreach (var (size, header) in new[] { (300, 0x42), (70000, 0x43) })
            {
                var big = new SFMessage(1, 1);
                big.Add(new AsciiFormat { Length = size, Value = new string('x', size) });
                big.Encoding();
                Assert.Equal(header, big.Body[0]);
                var again = Decode(big.Body);
                Assert.Equal(size, again.Children[0].Value.Length);
            }
        }

        [Fact]
        public void DecodeRefusesBadLengthsAndXmlRoundTrips()
        {
            // A length type of 0 and a length past the body are refused.
            Assert.Throws<Dalravik.Utils.AssertException>(() => Decode(new byte[] { 0x40 }));
            // This list header promises nine items but has no bytes after it, so reading runs off
            // the end of the body.
            Assert.Throws<IOException>(() => Decode(new byte[] { 0x01, 0x09 }));

            var doc = new XmlDocument();
            doc.LoadXml(Defs);
            var msg = new SFMessage();
            // FirstChild is S6F11_Report. It is written to a new document and read back, so only
            // what MakeXml keeps survives.
            msg.ReadNode(doc.DocumentElement.FirstChild);
            var written = msg.MakeXml(new XmlDocument());
            var again = new SFMessage();
            again.ReadNode(written);
            // Names lists the items depth-first, each list before its items.
            Assert.Equal(new[] { "REPORT", "DATAID", "CEID", "LOTID" }, Names(again.Children));
            Assert.Equal("LOT-0001", again["LOTID"].Value);
            Assert.True(again.IsWbit);
            Assert.Equal("S6F11", again.SxFy);
        }

        static SFMessage Decode(byte[] body)
        {
            // Decoding rebuilds the children of a fresh message from the given body.
            var msg = new SFMessage { Body = body };
            msg.Decoding();
            return msg;
        }

        static string[] Names(System.Collections.Generic.IEnumerable<IFormat> items)
            => items.SelectMany(i => new[] { i.Name }.Concat(Names(((IFormatGroup)i).Children))).ToArray();
    }
}
