/*
 * Orders message tree nodes for sorting. One comparer sorts by stream and then by function, with
 * the message name breaking ties when the SxFy labels are equal; the other sorts by name alone.
 */
using System;
using System.Collections.Generic;
using Zaldalor.SECSFlow.Tree;
using Dalravik.Logging;

namespace Zaldalor.SECSFlow.Sort {
  class SxFyComparer : IComparer<TreeMessage> {

    public int Compare(TreeMessage org, TreeMessage comp) {
      if (org.Message.SxFy.Equals(comp.Message.SxFy))
        return org.Message.Name.CompareTo(comp.Message.Name);

      int orgSx = org.Message.Stream;
      int orgFx = org.Message.Function;
      int compSx = comp.Message.Stream;
      int compFx = comp.Message.Function;

      // Within one stream the function decides, so stream 1 function 13 sorts before stream 2
      // function 1, and stream 6 function 11 before stream 6 function 12.
      if (orgSx.Equals(compSx)) {
        return orgFx.CompareTo(compFx);
      } else
        return orgSx.CompareTo(compSx);
    }
  }

  class NameComparer : IComparer<TreeMessage> {
    public int Compare(TreeMessage org, TreeMessage comp) {
      return org.Message.Name.CompareTo(comp.Message.Name);
    }
  }
}
