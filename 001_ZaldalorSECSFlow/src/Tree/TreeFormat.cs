/*
 * Keeps tree view nodes in step with message-format items, with each node wrapping one item.
 * Adding, inserting or duplicating a child changes both the items and the child nodes. Each of
 * these edits marks the parent item as fixed length and raises its length by one, and most then
 * refresh the parent's label. New nodes take the parent's context menu, so the same actions work
 * on them.
 */
using System.Windows.Forms;
using Dalravik.SECSFlow.Core.Object;


namespace Zaldalor.SECSFlow.Tree {
  public class TreeFormat : TreeNode {

    #region Properties -------------------------------------------------

    public IFormat SxFormat { get; set; }

    #endregion

    #region Constructor ------------------------------------------------

    public TreeFormat(IFormat format) {
      SxFormat = format;
      Refresh();
    }

    #endregion

    #region Methods ----------------------------------------------------

    public void Refresh() {
      Text = SxFormat.TreeString().Trim();
      ToolTipText = (SxFormat.HasName) ? SxFormat.Name : "-";
    }

    public TreeFormat AddChild() {
      return AddChild(new TreeFormat(new AsciiFormat()));
    }

    public TreeFormat AddChild(TreeFormat child) {
      // Length is raised once per added item, so a list item of length 2 becomes 3 when a child is
      // attached.
      SxFormat.IsFixedLength = true;
      SxFormat.Length++;
      SxFormat.Add(child.SxFormat);
      child.ContextMenuStrip = ContextMenuStrip;
      Nodes.Add(child);
      Refresh();
      return child;
    }

    /// <summary>
    /// A node on a clone of this item, or on format when given, with a node for each of its items at every depth.
    /// </summary>
    public TreeFormat Copy(IFormat format = null) {
      TreeFormat treeFormat = new TreeFormat(format ?? SxFormat.Clone(SxFormat.Message));
      treeFormat.ContextMenuStrip = ContextMenuStrip;
      // The recursive call passes each existing child item of the new clone as format. Those
      // children are wrapped in new nodes rather than cloned again, because the clone at the top
      // already made the copies.
      foreach (IFormat child in treeFormat.SxFormat.Children) treeFormat.Nodes.Add(Copy(child));
      return treeFormat;
    }

    public void Insert(int idx, TreeFormat child) {
      // Only list items accept inserted children; for any other item the call returns with nothing
      // changed.
      if (!SxFormat.IsListFormat) return;
      SxFormat.Length++;
      SxFormat.IsFixedLength = true;
      SxFormat.Insert(idx, child.SxFormat);
      child.ContextMenuStrip = ContextMenuStrip;
      this.Nodes.Insert(idx, child);
      Refresh();
    }

    public void Duplicate() {
      // The copy goes right after this node; for the third sibling (index 2), idx is 3.
      int idx = Parent.Nodes.IndexOf(this) + 1;
      TreeFormat treeFormat = this.Copy();
      treeFormat.ContextMenuStrip = ContextMenuStrip;
      IFormat parentSx = SxFormat.Parent as IFormat;
      // A format whose parent is no item (a message's top-level item) is not duplicated.
      if (parentSx == null) return;
      parentSx.IsFixedLength = true;
      if (parentSx != null) parentSx.Length++;
      // When this node is the last sibling, idx equals the child count, so the copy is appended
      // rather than inserted.
      if (idx == parentSx.Children.Count) {
        Parent.Nodes.Add(treeFormat);
        parentSx.Children.Add(treeFormat.SxFormat);
        treeFormat.SxFormat.Parent = parentSx;
      } else {
        Parent.Nodes.Insert(idx, treeFormat);
        parentSx.Insert(idx, treeFormat.SxFormat);
      }
      treeFormat.SxFormat.Parent = SxFormat.Parent;
      (Parent as TreeFormat).Refresh();
    }
    #endregion
  }
}
