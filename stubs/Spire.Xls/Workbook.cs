// Stand-in for Spire.Xls: a worksheet of numbers and scatter charts over its ranges, drawn with System.Drawing.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace Spire.Xls
{
    public enum ExcelChartType
    {
        ScatterMarkers
    }

    public class Workbook
    {
        public List<Worksheet> Worksheets { get; } = new List<Worksheet> { new Worksheet() };

        /// <summary>
        /// 每个图表一张图：各点一个标记，坐标轴按数据缩放，并写上系列名
        /// </summary>
        public Image[] SaveChartAsImage(Worksheet worksheet)
        {
            // Draws a plain scatter plot for each chart using its own scaling, whereas Spire.Xls
            // renders each chart with its chart type, axes and formatting.
            return worksheet.Charts.Select(Draw).ToArray();
        }

        private static Image Draw(Chart chart)
        {
            const int Left = 70, Top = 40, Width = 500, Height = 320;
            var bitmap = new Bitmap(Left + Width + 30, Top + Height + 40);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 9))
            {
                graphics.Clear(Color.White);
                if (chart.Series.Count == 0)
                {
                    return bitmap;
                }
                var points = chart.Series.SelectMany(s => s.CategoryLabels.Numbers.Zip(s.Values.Numbers, (x, y) => new PointF((float)x, (float)y))).ToList();
                float minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
                float spanX = maxX > minX ? maxX - minX : 1, spanY = maxY > minY ? maxY - minY : 1;
                graphics.DrawRectangle(Pens.Black, Left, Top, Width, Height);
                graphics.DrawString(minX.ToString(), font, Brushes.Black, Left, Top + Height + 5);
                graphics.DrawString(maxX.ToString(), font, Brushes.Black, Left + Width - 60, Top + Height + 5);
                graphics.DrawString(minY.ToString(), font, Brushes.Black, 2, Top + Height - 12);
                graphics.DrawString(maxY.ToString(), font, Brushes.Black, 2, Top);
                graphics.DrawString(chart.Series[0].Name, font, Brushes.Black, Left, 10);
                foreach (var point in points)
                {
                    float x = Left + (point.X - minX) / spanX * Width, y = Top + Height - (point.Y - minY) / spanY * Height;
                    graphics.FillEllipse(Brushes.Blue, x - 4, y - 4, 8, 8);
                }
            }
            return bitmap;
        }
    }

    public class Worksheet
    {
        internal readonly Dictionary<string, double> Cells = new Dictionary<string, double>();

        /// <summary>
        /// 按地址取区域，如Range["A1"]、Range["B1:B5"]
        /// </summary>
        public Worksheet Range
        {
            get { return this; }
        }

        public CellRange this[string address]
        {
            get { return new CellRange(this, address); }
        }

        public ChartsCollection Charts { get; } = new ChartsCollection();
    }

    /// <summary>
    /// 一个单元格或同一列中的一段单元格
    /// </summary>
    public class CellRange
    {
        private readonly Worksheet worksheet;
        private readonly string address;

        public CellRange(Worksheet worksheet, string address)
        {
            this.worksheet = worksheet;
            this.address = address;
        }

        public double NumberValue
        {
            get { return Numbers.First(); }
            set { worksheet.Cells[address] = value; }
        }

        internal IEnumerable<double> Numbers
        {
            get
            {
                // Reads a single cell or a range within one column, taking the column letters from
                // the start address only; Spire.Xls ranges can span several columns.
                var match = Regex.Match(address, @"^([A-Z]+)(\d+)(?::[A-Z]+(\d+))?$");
                int first = int.Parse(match.Groups[2].Value), last = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : first;
                for (int row = first; row <= last; row++)
                {
                    double value;
                    if (worksheet.Cells.TryGetValue(match.Groups[1].Value + row, out value))
                    {
                        yield return value;
                    }
                }
            }
        }
    }

    public class ChartsCollection : List<Chart>
    {
        public Chart Add()
        {
            var chart = new Chart();
            Add(chart);
            return chart;
        }
    }

    public class Chart
    {
        public ExcelChartType ChartType { get; set; }
        /// <summary>
        /// Stored but never read in this stub; in Spire.Xls it decides whether the rows or the
        /// columns of DataRange become series.
        /// </summary>
        public bool SeriesDataFromRange { get; set; }
        public List<ChartSerie> Series { get; } = new List<ChartSerie>();

        /// <summary>
        /// 设定数据区域即生成一个系列
        /// </summary>
        public CellRange DataRange
        {
            set { Series.Add(new ChartSerie { Values = value, CategoryLabels = value }); }
        }
    }

    public class ChartSerie
    {
        public string Name { get; set; }
        public CellRange CategoryLabels { get; set; }
        public CellRange Values { get; set; }
    }
}
