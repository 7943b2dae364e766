/*
 * Loads a message library from an XML file into a tree, where each top-level node is a message and
 * its descendants are items built recursively, and writes the tree back as one XML document in its
 * current order. Context menus and double-click change the selected item or message. Each of these
 * commands ends in ShowSelected, which refills the code tab and both alias grids from the selected
 * item and the message that owns it. Edits in the grids and the link box flow back into the model
 * through AliasesChanged and the link handler. The filling flag, shared by these paths, stops the
 * change events raised during a refill from writing half-filled grids back.
 */
using Dalravik.HSMS;
using Dalravik.SECSFlow.Core.Object;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Zaldalor.SECSFlow.Codegen;
using Zaldalor.SECSFlow.Model;
using Zaldalor.SECSFlow.Sort;
using Zaldalor.SECSFlow.Tree;

namespace Zaldalor.SECSFlow
{
    /// <summary>
    /// The message-definition editor: the messages of one XML file as a tree, with the item
    /// commands of TreeFormat and TreeMessage, EditFormat for one item, the two sorts, the alias
    /// grids and the generated access code of the selected message.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The root element name that Save wraps all messages in.
        /// </summary>
        const string ROOT = "messages";

        /// <summary>
        /// HideSelection is off, so the selected node stays highlighted while the grids or the code
        /// box have focus.
        /// </summary>
        readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true };
        readonly ContextMenuStrip formatMenu = new ContextMenuStrip();
        readonly ContextMenuStrip messageMenu = new ContextMenuStrip();
        readonly TextBox codeText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9) };
        /// <summary>
        /// The first column's header is the alias model's property name; AliasesChanged reads that
        /// column into the same property.
        /// </summary>
        readonly DataGridView valueAliasGrid = AliasGrid(nameof(AliasFormatValueModel.AliasValue));
        readonly DataGridView nameAliasGrid = AliasGrid(nameof(AliasMessageNameModel.AliasName));
        readonly TextBox linkText = new TextBox { Dock = DockStyle.Top };
        /// <summary>
        /// Kept so ShowSelected can enable it only while a list item is selected.
        /// </summary>
        readonly ToolStripItem addChild;
        /// <summary>
        /// The node chosen with Copy, held by reference, so edits made to it after Copy still show
        /// up in later inserts.
        /// </summary>
        TreeFormat copied;
        /// <summary>
        /// Set while ShowSelected fills the grids and link box, so their change events leave the
        /// model alone.
        /// </summary>
        bool filling;

        /// <summary>
        /// Null until a file is opened or saved; Save then falls back to the Save As dialog.
        /// </summary>
        public string Path { get; private set; }

        public MainForm(string path)
        {
            Text = "SECSFlow " + Program.VERSION;
            Width = 1000;
            Height = 700;

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, (s, e) => OpenDialog());
            file.DropDownItems.Add("&Save", null, (s, e) => Save(Path));
            file.DropDownItems.Add("Save &As...", null, (s, e) => SaveDialog());
            var sort = new ToolStripMenuItem("&Sort");
            sort.DropDownItems.Add("By &SxFy", null, (s, e) => SortMessages(new SxFyComparer()));
            sort.DropDownItems.Add("By &Name", null, (s, e) => SortMessages(new NameComparer()));
            menu.Items.Add(file);
            menu.Items.Add(sort);

            formatMenu.Items.Add("Edit", null, (s, e) => EditSelected());
            addChild = formatMenu.Items.Add("Add child", null, (s, e) => { Selected<TreeFormat>()?.AddChild(); ShowSelected(); });
            formatMenu.Items.Add("Insert", null, (s, e) => { InsertSelected(); ShowSelected(); });
            formatMenu.Items.Add("Duplicate", null, (s, e) => { Selected<TreeFormat>()?.Duplicate(); ShowSelected(); });
            formatMenu.Items.Add("Copy", null, (s, e) => copied = Selected<TreeFormat>());
            messageMenu.Items.Add("Add list", null, (s, e) => { AddList(); ShowSelected(); });

            // WinForms does not select a node on right-click by default; selecting it on any click
            // makes the menu commands act on the clicked node.
            tree.NodeMouseClick += (s, e) => tree.SelectedNode = e.Node;
            tree.NodeMouseDoubleClick += (s, e) => EditSelected();
            tree.AfterSelect += (s, e) => ShowSelected();

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(new TabPage("Code") { Controls = { codeText } });
            tabs.TabPages.Add(new TabPage("Value aliases") { Controls = { valueAliasGrid } });
            var namePage = new TabPage("Message aliases");
            namePage.Controls.Add(nameAliasGrid);
            namePage.Controls.Add(linkText);
            namePage.Controls.Add(new Label { Text = "Link item (its value picks the alias name)", Dock = DockStyle.Top });
            tabs.TabPages.Add(namePage);
            // Writes the typed name into the owning message; skipped while filling, so
            // ShowSelected setting the text does not echo back.
            linkText.TextChanged += (s, e) => { var m = SelectedMessage(); if (m != null && !filling) m.Message.LinkFormatName = linkText.Text; };
            foreach (var grid in new[] { valueAliasGrid, nameAliasGrid })
            {
                // Any edit, added row or removed row rebuilds both alias sets from the grids.
                grid.CellValueChanged += (s, e) => AliasesChanged();
                grid.RowsAdded += (s, e) => AliasesChanged();
                grid.RowsRemoved += (s, e) => AliasesChanged();
            }

            var split = new SplitContainer { Dock = DockStyle.Fill };
            Load += (s, e) => split.SplitterDistance = ClientSize.Width / 2;
            split.Panel1.Controls.Add(tree);
            split.Panel2.Controls.Add(tabs);
            Controls.Add(split);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // A null path starts with an empty tree and no Path.
            if (path != null) Open(path);
        }

        /// <summary>
        /// Null when nothing is selected or the selected node is of another type.
        /// </summary>
        T Selected<T>() where T : TreeNode => tree.SelectedNode as T;

        TreeMessage SelectedMessage()
        {
            // Walks up to the top-level message, so an item at any depth gives its own message;
            // null when nothing is selected.
            var node = tree.SelectedNode;
            while (node != null && !(node is TreeMessage)) node = node.Parent;
            return (TreeMessage)node;
        }

        #region Open and save
        void OpenDialog()
        {
            using (var dlg = new OpenFileDialog { Filter = "Message definitions (*.xml)|*.xml|All files|*.*" })
                if (dlg.ShowDialog(this) == DialogResult.OK) Open(dlg.FileName);
        }

        public void Open(string path)
        {
            // The tree is cleared only after reading, so if reading throws, the current tree and
            // Path stay as they were.
            var lib = new HsmsMsgLib();
            lib.ReadMsgLib(path);
            // Suppresses redraws while the whole tree is rebuilt.
            tree.BeginUpdate();
            tree.Nodes.Clear();
            foreach (var msg in lib.AllMsgList)
            {
                var node = new TreeMessage(msg) { ContextMenuStrip = messageMenu };
                foreach (IFormat child in msg.Children) node.Nodes.Add(NewTree(child));
                tree.Nodes.Add(node);
            }
            tree.EndUpdate();
            // Path and caption change only once the tree is fully built.
            Path = path;
            Text = "SECSFlow " + Program.VERSION + " - " + path;
        }

        TreeFormat NewTree(IFormat format)
        {
            // Items get formatMenu and messages get messageMenu, so the menu shown depends on the
            // kind of node; the recursion follows Children to any depth.
            var node = new TreeFormat(format) { ContextMenuStrip = formatMenu };
            foreach (IFormat child in format.Children) node.Nodes.Add(NewTree(child));
            return node;
        }

        void SaveDialog()
        {
            // Preselects the current file; cancel saves nothing.
            using (var dlg = new SaveFileDialog { Filter = "Message definitions (*.xml)|*.xml|All files|*.*", FileName = Path })
                if (dlg.ShowDialog(this) == DialogResult.OK) Save(dlg.FileName);
        }

        /// <summary>
        /// The messages in tree order, each written by SFMessage.MakeXml, under one root element.
        /// </summary>
        public void Save(string path)
        {
            // With no file yet, Save As asks for a name and calls back into Save with it.
            if (path == null) { SaveDialog(); return; }
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            var root = doc.AppendChild(doc.CreateElement(ROOT));
            // Writes the messages in the tree's current order, so a sort changes the saved file.
            foreach (TreeMessage node in tree.Nodes) root.AppendChild(node.Message.MakeXml(doc));
            doc.Save(path);
            // Set after the write, so a failed save keeps the old Path.
            Path = path;
        }
        #endregion

        #region Commands
        void EditSelected()
        {
            var node = Selected<TreeFormat>();
            if (node == null) return;
            var edit = new EditFormat();
            // Captured before the dialog so the Disposed handler can tell, by reference, whether
            // the item was replaced.
            var format = node.SxFormat;
            // Closed by OK or Cancel, the node and the code show the item as it now is. A type radio
            // replaces the item at once, with an item that holds no items yet.
            edit.Disposed += (s, e) =>
            {
                // The old child nodes belong to the replaced item; without clearing they would
                // stay under an item that holds none.
                if (node.SxFormat != format) node.Nodes.Clear();
                node.Refresh();
                ShowSelected();
            };
            edit.ShowWithFormat(this, node);
        }

        /// <summary>
        /// Inserts, as the first item of the selected list, a copy of the item last copied, or a
        /// new ASCII item when none was.
        /// </summary>
        void InsertSelected()
        {
            var node = Selected<TreeFormat>();
            // copied is copied again at each insert rather than inserted itself.
            node?.Insert(0, copied?.Copy() ?? new TreeFormat(new AsciiFormat()));
        }

        void AddList()
        {
            var node = SelectedMessage();
            if (node == null) return;
            // AddChild returns the new item node, which needs formatMenu like the nodes NewTree
            // builds.
            node.AddChild().ContextMenuStrip = formatMenu;
            node.Refresh();
        }

        void SortMessages(IComparer<TreeMessage> comparer)
        {
            // The top-level nodes are taken out and re-added in sorted order; Save writes that
            // order.
            var nodes = tree.Nodes.Cast<TreeMessage>().ToList();
            nodes.Sort(comparer);
            tree.BeginUpdate();
            tree.Nodes.Clear();
            tree.Nodes.AddRange(nodes.ToArray());
            tree.EndUpdate();
        }
        #endregion

        #region Selected message: code and aliases
        /// <summary>
        /// Two text columns: the alias, then the value it stands for.
        /// </summary>
        static DataGridView AliasGrid(string aliasColumn)
        {
            var grid = new DataGridView { Dock = DockStyle.Fill };
            grid.Columns.Add(aliasColumn, aliasColumn);
            grid.Columns.Add("Value", "Value");
            return grid;
        }

        /// <summary>
        /// Skips the grid's blank new row; an empty cell casts to null.
        /// </summary>
        static IEnumerable<(string alias, string value)> Rows(DataGridView grid)
            => grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => ((string)r.Cells[0].Value, (string)r.Cells[1].Value));

        void ShowSelected()
        {
            // Only a list takes items, as TreeFormat.Insert holds too.
            addChild.Enabled = Selected<TreeFormat>()?.SxFormat.IsListFormat == true;
            var msgNode = SelectedMessage();
            // With nothing selected, the code tab and grids keep their last content.
            if (msgNode == null) return;
            codeText.Text = Code(msgNode.Message);

            filling = true;
            var format = Selected<TreeFormat>()?.SxFormat;
            // The model maps value to alias, so each row shows the alias first; for example {"1":
            // "ON"} shows the row ON, 1.
            valueAliasGrid.Rows.Clear();
            if (format != null) foreach (var kv in format.AliasValues) valueAliasGrid.Rows.Add(kv.Value, kv.Key);
            // A message node has no item to hold value aliases, so its grid is disabled.
            valueAliasGrid.Enabled = format != null;
            nameAliasGrid.Rows.Clear();
            foreach (var kv in msgNode.Message.AliasNames) nameAliasGrid.Rows.Add(kv.Value, kv.Key);
            linkText.Text = msgNode.Message.LinkFormatName;
            filling = false;
        }

        /// <summary>
        /// The grids' rows, through the alias models, into the selected item's value aliases and
        /// its message's alias names.
        /// </summary>
        void AliasesChanged()
        {
            var msgNode = SelectedMessage();
            if (filling || msgNode == null) return;
            // With a message node selected, only the alias names are rebuilt.
            var format = Selected<TreeFormat>()?.SxFormat;
            if (format != null)
            {
                var models = Rows(valueAliasGrid).Select(r => new AliasFormatValueModel { AliasValue = r.alias, Value = r.value });
                // Pairs are given as (value, alias), so ToDictionary keys by value.
                format.AliasValues = ToDictionary(models.Select(x => (x.Value, x.AliasValue)));
                Selected<TreeFormat>().Refresh();
            }
            var names = Rows(nameAliasGrid).Select(r => new AliasMessageNameModel { AliasName = r.alias, Value = r.value });
            // The existing dictionary is cleared and refilled in place instead of being replaced.
            msgNode.Message.AliasNames.Clear();
            foreach (var kv in ToDictionary(names.Select(x => (x.Value, x.AliasName)))) msgNode.Message.AliasNames.Add(kv);
            msgNode.Refresh();
        }

        /// <summary>
        /// Rows with a blank value are left out; a repeated value keeps its last alias.
        /// </summary>
        static IDictionary<string, string> ToDictionary(IEnumerable<(string value, string alias)> rows)
        {
            var dict = new SortedDictionary<string, string>();
            // For example, rows (" 1 ", "ON") and ("1", "RUN") give {"1": "RUN"}, and a null alias
            // becomes an empty string. Keys are ordered by the default string comparer, so "10"
            // comes before "2".
            foreach (var (value, alias) in rows.Where(r => !string.IsNullOrWhiteSpace(r.value))) dict[value.Trim()] = alias ?? string.Empty;
            return dict;
        }

        /// <summary>
        /// The access lines and the outline of MessageCode, each from a fresh read of the message,
        /// because writing one changes the variable lists the other reads.
        /// </summary>
        public static string Code(SFMessage msg)
        {
            MessageCode Read()
            {
                var code = new MessageCode();
                // Serializes the message into a throwaway document and parses that element.
                code.ReadNode(msg.MakeXml(new XmlDocument()));
                return code;
            }
            // The second read is concatenated through its ToString, after the LogFormat lines and
            // a newline.
            return Read().LogFormat() + Environment.NewLine + Read();
        }
        #endregion
    }
}
