using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Text.Json.Nodes;

namespace lorneNix;

internal static partial class Docx
{
  /// <summary>A new table with single borders and one grid column for each cell of its widest row.</summary>
  static Table NewTable(Block n)
  {
    // Short rows are padded with empty cells up to the widest row; a table whose rows are all
    // empty, or that has none, still gets one column.
    var cols = Math.Max(1, n.Rows.Select(r => r.Count).DefaultIfEmpty(0).Max());
    var table = new Table(
      new TableProperties(
        new TableWidth { Type = TableWidthUnitValues.Auto, Width = "0" },
        new TableBorders(new TopBorder { Val = BorderValues.Single, Size = 4 }, new LeftBorder { Val = BorderValues.Single, Size = 4 },
          new BottomBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
          new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })),
      new TableGrid(Enumerable.Range(0, cols).Select(_ => new GridColumn { Width = "2400" })));
    foreach (var row in n.Rows)
    {
      var tr = new TableRow();
      for (var c = 0; c < cols; c++)
      {
        var cell = new TableCell(new Paragraph());
        SetCell(cell, c < row.Count ? row[c] : "");
        tr.Append(cell);
      }
      table.Append(tr);
    }
    return table;
  }
}
