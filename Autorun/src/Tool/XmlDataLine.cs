/*
 * Splits a pipe-delimited line into cells after turning word-named comparison operators into
 * symbols, and returns cells by index.
 */
using System.Collections.Generic;

namespace Autorun.Tool
{
    internal class XmlDataLine
  {
    private List<string> Info = new List<string>();
    private const char cellSplitter = '|';

    public int Count => this.Info.Count;

    public XmlDataLine(string dataLine)
    {
      // Only tokens bounded by pipes on both sides are replaced, so a|less-than|5 gives cells a,
      // <, 5; a token at either end of the line stays as words.
      dataLine = dataLine.Replace("|less-than|", "|<|");
      dataLine = dataLine.Replace("|less-than-or-equal|", "|<=|");
      dataLine = dataLine.Replace("|greater-than|", "|>|");
      dataLine = dataLine.Replace("|greater-than-or-equal|", "|>=|");
      dataLine = dataLine.Replace("|equal|", "|=|");
      dataLine = dataLine.Replace("|not-equal|", "|!=|");
      this.Info.AddRange(dataLine.Split(cellSplitter));
    }

    /// <summary>
    /// An index out of range gives an empty string instead of throwing.
    /// </summary>
    public string GetInfo(int index)
    {
      try
      {
        return this.Info[index];
      }
      catch
      {
        return "";
      }
    }
  }
}
