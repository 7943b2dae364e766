/*
 * Plain data holder for aggregate figures (min, max, average, sum, count) at a time; Group and
 * Groups start empty rather than null.
 */
using Dalravik;
using System;
using System.Collections.Generic;

namespace Dalravik.NoSQL;
public class MongoStats : Foco, ICopy {
  public DateTime Time { get; set; }
  public double Min { get; set; }
  public double Max { get; set; }
  public double Avg { get; set; }
  public double Sum { get; set; }
  public int Count { get; set; }
  public string Group { get; set; } = String.Empty;
  public List<string> Groups { get; set; } = new List<string>();
}
