/*
 * Lays children out in a grid whose column count follows the available width. Measure picks the
 * column count, the column widths and each row's height, and arrange reuses them, so arrange
 * relies on a prior measure. Children fill the grid row by row, and every cell in a row gets the
 * height of that row's tallest child.
 */
using System.Net.Http;
using System.Text.Json;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WELVITIA.Core;

namespace WELVITIA.App;

public sealed partial class MainWindow
{
  private sealed class ResponsivePanel : Panel
  {
    private readonly double minimumColumnWidth;
    private readonly int maximumColumns;
    private readonly double firstWeight;
    private const double Gap = 16;
    private int columns = 1;
    private double[] heights = [];
    private double[] widths = [];
    /// <summary>
    /// firstWeight matters only when two columns are in play; the first column is then firstWeight
    /// times as wide as the second.
    /// </summary>
    public ResponsivePanel(double minimumColumnWidth, int maximumColumns = 2, double firstWeight = 1)
    {
      this.minimumColumnWidth = minimumColumnWidth;
      this.maximumColumns = maximumColumns;
      this.firstWeight = firstWeight;
    }

    private int ColumnCount(double width)
    {
      var maximum = Math.Min(maximumColumns, Children.Count);
      if (firstWeight != 1 && maximum == 2)
      {
        // In the weighted case two columns need room for both minimums scaled, e.g. minimum 340
        // and weight 2 need 340*3+16 = 1036.
        return width >= minimumColumnWidth * (firstWeight + 1) + Gap ? 2 : 1;
      }

      // Example: minimum 320, width 1000 gives (1000+16)/(320+16) = 3 columns, capped by
      // maximumColumns and the child count and never below 1.
      return Math.Max(1, Math.Min(maximum, (int)((width + Gap) / (minimumColumnWidth + Gap))));
    }

    private double[] ColumnWidths(double width, int count)
    {
      var content = Math.Max(0, width - Gap * (count - 1));
      if (count == 2 && firstWeight != 1)
      {
        return [content * firstWeight / (firstWeight + 1), content / (firstWeight + 1)];
      }

      return Enumerable.Repeat(content / count, count).ToArray();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      // An unbounded width is measured as the minimum column width, which gives one column unless
      // maximumColumns is 0 or there are no children.
      var width = double.IsInfinity(availableSize.Width) ? minimumColumnWidth : Math.Max(0, availableSize.Width);
      columns = ColumnCount(width);
      widths = ColumnWidths(width, columns);
      // Ceiling division, e.g. 5 children in 2 columns gives 3 rows.
      heights = new double[(Children.Count + columns - 1) / columns];
      for (var index = 0; index < Children.Count; index++)
      {
        Children[index].Measure(new Size(widths[index % columns], double.PositiveInfinity));
        heights[index / columns] = Math.Max(heights[index / columns], Children[index].DesiredSize.Height);
      }
      return new Size(width, heights.Sum() + Gap * Math.Max(0, heights.Length - 1));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      // Widths are recomputed for the final width, but the column count from measure is kept so
      // the row heights still match.
      widths = ColumnWidths(finalSize.Width, columns);
      var y = 0.0;
      for (var row = 0; row < heights.Length; row++)
      {
        var x = 0.0;
        for (var column = 0; column < columns; column++)
        {
          var index = row * columns + column;
          if (index >= Children.Count) { break; }
          Children[index].Arrange(new Rect(x, y, widths[column], heights[row]));
          x += widths[column] + Gap;
        }
        y += heights[row] + Gap;
      }
      return finalSize;
    }
  }
}
