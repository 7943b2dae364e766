/*
 * Wraps a message as the top-level tree node. Format items are attached beneath it, and its label
 * is built from the message's name, SxFy and flags.
 */
using System.Windows.Forms;
using Dalravik.SECSFlow.Core.Object;


namespace Zaldalor.SECSFlow.Tree {
  public class TreeMessage : TreeNode {

    public SFMessage Message { get; private set; }

    public TreeMessage(SFMessage msg) {
      Message = msg;
      Refresh();
    }
    public TreeFormat AddChild() {
      return AddChild(new TreeFormat(new ListFormat()));
    }

    public TreeFormat AddChild(TreeFormat child) {
      Message.Add(child.SxFormat);
      this.Nodes.Add(child);
      return child;
    }

    public void Refresh() {
      string txt = Message.Name;
      string sxfx = Message.SxFy;
      // The name is shown alone when it equals SxFy; otherwise SxFy follows it. Flag markers come
      // after that: " W" for the W-bit, " <R>" for auto-reply and " [*]" when aliases exist.
      if (!txt.Equals(sxfx)) txt = txt + " " + sxfx;
      if (Message.IsWbit) txt += " W";
      if (Message.IsAutoReply) txt += " <R>";
      if (Message.AliasNames.Count > 0) txt += " [*]";
      this.Text = txt;
    }
  }
}
