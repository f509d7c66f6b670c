// Stand-in for the chart control of System.Windows.Forms.DataVisualization.Charting: Mono ships that
// assembly only as a shell (no axes, SaveImage not implemented) and no registry serves a working one.
// It holds only the members CalraRa uses and draws for real with System.Drawing: the plot area and
// axes, the series as lines or stacked areas, and a legend. After drawing, the positions and the X
// axis' Minimum/Maximum hold the values the drawing used; values set with Auto = false are drawn as set.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Line, StackedArea }

    public enum ChartValueType { Auto, Double, DateTime }

    public enum ChartImageFormat { Png }

    public class ElementPosition
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Right { get { return X + Width; } }
        public bool Auto { get; set; } = true;

        internal void Set(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        internal RectangleF Of(RectangleF outer)
        {
            return new RectangleF(outer.X + outer.Width * X / 100, outer.Y + outer.Height * Y / 100,
                                  outer.Width * Width / 100, outer.Height * Height / 100);
        }
    }

    public class LabelStyle
    {
        public string Format { get; set; }
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
    }

    public class Axis
    {
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        /// <summary>
        /// Defaults to false here, so the Y range fits the data unless this is set, while the real
        /// Axis starts from zero by default.
        /// </summary>
        public bool IsStartedFromZero { get; set; }
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
    }

    public class ChartArea
    {
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public ElementPosition Position { get; } = new ElementPosition();
        public ElementPosition InnerPlotPosition { get; } = new ElementPosition();
    }

    public class Legend
    {
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        public ElementPosition Position { get; } = new ElementPosition();
    }

    public class DataPoint
    {
        public double XValue { get; private set; }
        public double[] YValues { get; private set; } = new double[] { 0 };
        public string ToolTip { get; set; }

        public void SetValueXY(object xValue, params object[] yValue)
        {
            XValue = xValue is DateTime ? ((DateTime)xValue).ToOADate() : Convert.ToDouble(xValue);
            YValues = yValue.Select(y => y is DateTime ? ((DateTime)y).ToOADate() : Convert.ToDouble(y)).ToArray();
        }
    }

    public class Series
    {
        public string Name { get; set; } = "";
        public string LegendText { get; set; } = "";
        public SeriesChartType ChartType { get; set; }
        public ChartValueType XValueType { get; set; }
        public ChartValueType YValueType { get; set; }
        public List<DataPoint> Points { get; } = new List<DataPoint>();
    }

    public class Chart : IDisposable
    {
        private static readonly Color[] PALETTE =
        {
            Color.FromArgb(65, 140, 240), Color.FromArgb(252, 180, 65), Color.FromArgb(224, 64, 10),
            Color.FromArgb(5, 100, 146), Color.FromArgb(191, 191, 191), Color.FromArgb(26, 59, 105),
            Color.FromArgb(255, 227, 130), Color.FromArgb(18, 156, 221), Color.FromArgb(202, 107, 75),
            Color.FromArgb(0, 92, 219),
        };

        public int Width { get; set; } = 300;
        public int Height { get; set; } = 300;
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        public string Name { get; set; }
        public List<ChartArea> ChartAreas { get; } = new List<ChartArea>();
        public List<Legend> Legends { get; } = new List<Legend>();
        public List<Series> Series { get; } = new List<Series>();

        public void SaveImage(string imageFileName, ChartImageFormat format)
        {
            using (var stream = new FileStream(imageFileName, FileMode.Create))
                SaveImage(stream, format);
        }

        public void SaveImage(Stream imageStream, ChartImageFormat format)
        {
            using (var bitmap = new Bitmap(Width, Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.Clear(Color.White);
                    var chart = new RectangleF(0, 0, Width, Height);
                    float legendWidth = 0;
                    foreach (Legend legend in Legends)
                        legendWidth = Math.Max(legendWidth, DrawLegend(graphics, chart, legend));
                    foreach (ChartArea area in ChartAreas)
                        DrawArea(graphics, chart, area, legendWidth);
                }
                bitmap.Save(imageStream, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Releases nothing here, whereas the real Chart is a Windows Forms control whose Dispose
        /// frees its handle and resources.
        /// </summary>
        public void Dispose()
        {
        }

        private string LegendLabel(Series series)
        {
            return string.IsNullOrEmpty(series.LegendText) ? series.Name : series.LegendText;
        }

        // Draws the legend at the right; returns its width in percent of the chart.
        private float DrawLegend(Graphics graphics, RectangleF chart, Legend legend)
        {
            float lineHeight = legend.Font.GetHeight(graphics) + 2;
            if (legend.Position.Auto)
            {
                float textWidth = Series.Count == 0 ? 0 : Series.Max(s => graphics.MeasureString(LegendLabel(s), legend.Font).Width);
                float width = Series.Count == 0 ? 0 : Math.Min(chart.Width / 2, textWidth + 28);
                float height = Math.Min(chart.Height, Series.Count * lineHeight + 8);
                legend.Position.Set(100 - 100 * width / chart.Width, 0, 100 * width / chart.Width, 100 * height / chart.Height);
            }
            RectangleF box = legend.Position.Of(chart);
            for (int i = 0; i < Series.Count; i++)
            {
                float y = box.Y + 4 + i * lineHeight;
                if (y + lineHeight > box.Bottom) break;
                using (var brush = new SolidBrush(PALETTE[i % PALETTE.Length]))
                    graphics.FillRectangle(brush, box.X + 4, y + lineHeight / 2 - 4, 12, 8);
                graphics.DrawString(LegendLabel(Series[i]), legend.Font, Brushes.Black, box.X + 20, y);
            }
            return legend.Position.Width;
        }

        // The Y values as drawn: stacked areas add up over the series before them.
        private List<double[]> StackedValues()
        {
            var values = new List<double[]>();
            double[] stack = null;
            foreach (Series series in Series)
            {
                double[] ys = series.Points.Select(p => p.YValues[0]).ToArray();
                if (series.ChartType == SeriesChartType.StackedArea)
                {
                    if (stack != null)
                        for (int i = 0; i < ys.Length && i < stack.Length; i++) ys[i] += stack[i];
                    stack = ys;
                }
                values.Add(ys);
            }
            return values;
        }

        private void DrawArea(Graphics graphics, RectangleF chart, ChartArea area, float legendWidth)
        {
            List<double[]> values = StackedValues();
            var xs = Series.SelectMany(s => s.Points.Select(p => p.XValue)).ToList();
            var ys = values.SelectMany(v => v).ToList();
            bool isDate = Series.Any(s => s.XValueType == ChartValueType.DateTime);

            // axis ranges
            if (double.IsNaN(area.AxisX.Minimum) && xs.Count > 0) area.AxisX.Minimum = xs.Min();
            if (double.IsNaN(area.AxisX.Maximum) && xs.Count > 0) area.AxisX.Maximum = xs.Max();
            double xMin = double.IsNaN(area.AxisX.Minimum) ? 0 : area.AxisX.Minimum;
            double xMax = double.IsNaN(area.AxisX.Maximum) ? 1 : area.AxisX.Maximum;
            if (xMax <= xMin) xMax = xMin + 1;
            double yMin = double.IsNaN(area.AxisY.Minimum) ? (ys.Count > 0 ? ys.Min() : 0) : area.AxisY.Minimum;
            double yMax = double.IsNaN(area.AxisY.Maximum) ? (ys.Count > 0 ? ys.Max() : 1) : area.AxisY.Maximum;
            if (area.AxisY.IsStartedFromZero) { yMin = Math.Min(0, yMin); yMax = Math.Max(0, yMax); }
            double yStep = NiceStep((yMax - yMin) / 4);
            yMin = Math.Floor(yMin / yStep) * yStep;
            yMax = Math.Max(yMin + yStep, Math.Ceiling(yMax / yStep) * yStep);

            Func<double, string> xLabel = x => isDate ? DateTime.FromOADate(x).ToString(area.AxisX.LabelStyle.Format ?? "g")
                                                      : x.ToString(area.AxisX.LabelStyle.Format ?? "G");
            Func<double, string> yLabel = y => y.ToString(area.AxisY.LabelStyle.Format ?? "G");

            // layout: the area beside the legend, the plot inside it leaving room for the labels
            if (area.Position.Auto)
                area.Position.Set(0, 0, 100 - legendWidth, 100);
            RectangleF box = area.Position.Of(chart);
            Font xFont = area.AxisX.LabelStyle.Font, yFont = area.AxisY.LabelStyle.Font;
            if (area.InnerPlotPosition.Auto)
            {
                float left = 6, bottom = xFont.GetHeight(graphics) + 8, top = yFont.GetHeight(graphics) / 2 + 4;
                for (double y = yMin; y <= yMax + yStep / 2; y += yStep)
                    left = Math.Max(left, graphics.MeasureString(yLabel(y), yFont).Width + 6);
                float right = graphics.MeasureString(xLabel(xMax), xFont).Width / 2 + 4;
                area.InnerPlotPosition.Set(100 * left / box.Width, 100 * top / box.Height,
                                           100 * Math.Max(1, box.Width - left - right) / box.Width,
                                           100 * Math.Max(1, box.Height - top - bottom) / box.Height);
            }
            RectangleF plot = area.InnerPlotPosition.Of(box);
            Func<double, float> px = x => (float)(plot.X + (x - xMin) / (xMax - xMin) * plot.Width);
            Func<double, float> py = y => (float)(plot.Bottom - (y - yMin) / (yMax - yMin) * plot.Height);

            // grid, axes and labels
            for (double y = yMin; y <= yMax + yStep / 2; y += yStep)
            {
                graphics.DrawLine(Pens.LightGray, plot.X, py(y), plot.Right, py(y));
                SizeF size = graphics.MeasureString(yLabel(y), yFont);
                graphics.DrawString(yLabel(y), yFont, Brushes.Black, plot.X - size.Width - 2, py(y) - size.Height / 2);
            }
            const int X_TICKS = 6;
            // The X axis always gets seven labels at equal sixths of its range, where the real
            // chart picks its own label interval.
            for (int i = 0; i <= X_TICKS; i++)
            {
                double x = xMin + (xMax - xMin) * i / X_TICKS;
                SizeF size = graphics.MeasureString(xLabel(x), xFont);
                graphics.DrawLine(Pens.Gray, px(x), plot.Bottom, px(x), plot.Bottom + 3);
                graphics.DrawString(xLabel(x), xFont, Brushes.Black, px(x) - size.Width / 2, plot.Bottom + 4);
            }
            graphics.DrawLine(Pens.Black, plot.X, plot.Y, plot.X, plot.Bottom);
            graphics.DrawLine(Pens.Black, plot.X, plot.Bottom, plot.Right, plot.Bottom);

            // series: stacked areas from the bottom up, then lines on top
            GraphicsState state = graphics.Save();
            graphics.SetClip(plot);
            double[] below = null;
            for (int i = 0; i < Series.Count; i++)
            {
                Series series = Series[i];
                if (series.Points.Count == 0) continue;
                Color color = PALETTE[i % PALETTE.Length];
                PointF[] line = series.Points.Select((p, k) => new PointF(px(p.XValue), py(values[i][k]))).ToArray();
                if (series.ChartType == SeriesChartType.StackedArea)
                {
                    var polygon = new List<PointF>(line);
                    for (int k = series.Points.Count - 1; k >= 0; k--)
                        polygon.Add(new PointF(px(series.Points[k].XValue), py(below != null && k < below.Length ? below[k] : Math.Max(yMin, 0))));
                    using (var brush = new SolidBrush(color))
                        graphics.FillPolygon(brush, polygon.ToArray());
                    below = values[i];
                }
                else if (line.Length > 1)
                {
                    using (var pen = new Pen(color, 2))
                        graphics.DrawLines(pen, line);
                }
            }
            graphics.Restore(state);
        }

        // 1, 2 or 5 times a power of ten, at least the given step
        private static double NiceStep(double step)
        {
            if (step <= 0 || double.IsNaN(step)) return 1;
            double power = Math.Pow(10, Math.Floor(Math.Log10(step)));
            foreach (double factor in new[] { 1.0, 2.0, 5.0, 10.0 })
                if (factor * power >= step) return factor * power;
            return 10 * power;
        }
    }
}
