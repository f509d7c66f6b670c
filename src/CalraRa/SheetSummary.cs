/*
 * Builds the Summary sheet of the report. Preprocessing draws five charts (CPU, memory, network,
 * disk and datastore) from archive data through ChartDataCreator, lines up their plot areas,
 * legends and time axes so they stack evenly, and saves each one as a PNG temp file.
 * Mainprocessing adds those files to the MHTML output, puts the host name, period and image file
 * names into the shared replacement map, and inserts a menu entry. Postprocessing deletes the temp
 * files, so it has to run after Mainprocessing has handed their paths to the MhtmlFile. Remove
 * cuts the whole Summary block out of the page instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms.DataVisualization.Charting;
using RenleZa;
using static RenleZa.ArchiveDb;

namespace CalraRa
{
    /// <summary>
    /// シート [Summary] を操作するクラスです。
    /// </summary>
    internal class SheetSummary : Sheet
    {
        //
        // フィールド
        //
        public const int MAX_NUMBER_OF_CHART_ITEM = 10;     // 1ホストあたりの最大グラフ数
        /// <summary>
        /// Pixel size shared by all five charts. The layout alignment below works in percentages of
        /// the chart, so equal sizes are what make equal percentages land on the same pixels in
        /// every image.
        /// </summary>
        private const int CHART_WIDTH = 790;    // グラフ領域の幅 (ピクセル)
        private const int CHART_HEIGHT = 160;   // グラフ領域の高さ (ピクセル)
        private MhtmlFile _MhtmlFile;                               // MHTML操作オブジェクト
        private ChartDataCreator _ChartDataCreator;                 // グラフデータ生成オブジェクト
        private Property _Property;                                 // プロパティマップ
        /// <summary>
        /// Shared with the page template: the constructor and the menu step read Menu.Summary from
        /// it, and Mainprocessing adds the Summary.* entries to it.
        /// </summary>
        private Dictionary<string, string> _ObjectionMap;           // 置換マップ
        private Dictionary<string, string> _StyleMap;               // スタイルマップ
        private List<Target> _TargetList;                           // サンプリング対象リスト
        /// <summary>
        /// Passed through unchanged to ChartDataCreator for both the performance and storage
        /// series; it is zero when the constructor's default is used.
        /// </summary>
        private Int32 _SamplingInterval;                            // サンプリング間隔
        /// <summary>
        /// Font face for chart text, axis labels and legends; when null, the chart control keeps
        /// its own fonts.
        /// </summary>
        private Font _Font;                                         // グラフ上の文字フォント
        // 生成した各サマリグラフの一時ファイル
        private string _chartFileCpu;
        /// <summary>
        /// Each path stays empty until Preprocessing saves its chart, then names a temp file that
        /// Mainprocessing embeds and Postprocessing deletes.
        /// </summary>
        private string _chartFileMemory;
        private string _chartFileNetwork;
        private string _chartFileDisk;
        private string _chartFileDataStore;
        // 基本情報
        private string _HostName;                                   // ホスト名
        /// <summary>
        /// Stays at MinValue to MaxValue until Preprocessing stores the caller's range, which the
        /// axis format and the Summary.Period text then use.
        /// </summary>
        private DateTime _beginDateTime;
        private DateTime _endDateTime;
        //
        // パブリック メソッド
        //
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SheetSummary(MhtmlFile mhtmlFile, ChartDataCreator chartDataCreator, Property property, Dictionary<string, string> objectionMap, Dictionary<string, string> styleMap, List<Target> targetList, Int32 interval = 0, Font font = null)
            : base()
        {
            // Only stores references and defaults here; no archive data is read until
            // Preprocessing.
            _MhtmlFile = mhtmlFile;
            _ChartDataCreator = chartDataCreator;
            _Property = property;
            _ObjectionMap = objectionMap;
            _StyleMap = styleMap;
            _TargetList = targetList;
            _SamplingInterval = interval;
            _Font = font;
            _chartFileCpu = "";
            _chartFileMemory = "";
            _chartFileNetwork = "";
            _chartFileDisk = "";
            _chartFileDataStore = "";
            _HostName = "";
            _beginDateTime = DateTime.MinValue;
            _endDateTime = DateTime.MaxValue;
            // The sheet's output name is the Menu.Summary label, or empty when the map lacks that
            // key.
            Name = objectionMap.ContainsKey("Menu.Summary") ? objectionMap["Menu.Summary"] : "";
        }
        /// <summary>
        /// 基本データ等の読み込み、変換を事前に行います。
        /// </summary>
        /// <param name="beginDateTime">表示範囲開始日時</param>
        /// <param name="endDateTime">表示範囲終了日時</param>
        public override void Preprocessing(DateTime beginDateTime, DateTime endDateTime)
        {
            // サマリグラフの作成
            Chart chartCpu = new Chart();
            Chart chartMemory = new Chart();
            Chart chartNetwork = new Chart();
            Chart chartDisk = new Chart();
            Chart chartDataStore = new Chart();
            // Multiplies every font size below. At 1 the sizes stay at the control's defaults, so
            // only the face changes to _Font.
            float magnification = 1f;
            foreach (Chart chart in new Chart [] { chartCpu, chartMemory, chartNetwork, chartDisk, chartDataStore })
            {
                // プロパティ設定
                chart.Width = CHART_WIDTH;
                chart.Height = CHART_HEIGHT;
                chart.Font = (_Font == null ? chart.Font : new Font(_Font.Name, chart.Font.Size * magnification));
                // チャート領域追加
                ChartArea chartArea = new ChartArea();
                chartArea.AxisX.LabelStyle.Font = (_Font == null ? chartArea.AxisX.LabelStyle.Font : new Font(_Font.Name, chartArea.AxisX.LabelStyle.Font.Size * magnification));
                // Full date and time labels by default; xAxisNormalization shortens them to MM/dd
                // when the range is longer than six days.
                chartArea.AxisX.LabelStyle.Format = "MM/dd HH:mm";
                chartArea.AxisY.LabelStyle.Font = (_Font == null ? chartArea.AxisY.LabelStyle.Font : new Font(_Font.Name, chartArea.AxisY.LabelStyle.Font.Size * magnification));
                // The Y axis always includes zero, whatever the smallest value in the data.
                chartArea.AxisY.IsStartedFromZero = true;
                chart.ChartAreas.Add(chartArea);
                // 凡例領域追加
                Legend legend = new Legend();
                legend.Font = (_Font == null ? legend.Font : new Font(_Font.Name, legend.Font.Size * magnification));
                chart.Legends.Add(legend);
            } // foreach

            // ホスト名の決定
            List<Target> hostTargetList = this._ChartDataCreator.Archive.GetTargets();
            if (hostTargetList != null)
            {
                foreach (var host in hostTargetList)
                {
                    if (host.Name.Length == 0)
                    {
                        this._HostName = host.DisplayName;
                    }
                }
            }
            // 表示範囲
            this._beginDateTime = beginDateTime;
            this._endDateTime = endDateTime;
            // 性能情報の複数ホストグラフ作成
            Dictionary<ChartDataCreator.PerformaceChartKey, ChartDataCreator.ChartData> performaceCharts = _ChartDataCreator.CreatePerformaceSeries(null, new List<UInt64> { _Property.SummaryCpuID, _Property.SummaryMemoryID, _Property.SummaryDiskID, _Property.SummaryNetworkID }, new List<string> { "" }, beginDateTime, endDateTime, _SamplingInterval);
            if (performaceCharts != null)
            {
                // 件数の多い順にソート
                List<KeyValuePair<ChartDataCreator.PerformaceChartKey, double>> sortedList = new List<KeyValuePair<ChartDataCreator.PerformaceChartKey, double>>();
                foreach (var performaceChart in performaceCharts)
                {
                    var chartKey = performaceChart.Key;
                    double num = 0;
                    foreach (DataPoint record in performaceChart.Value.ChartSeries.Points)
                    {
                        foreach (double y in record.YValues)
                        {
                            num += y;
                        }
                    }
                    sortedList.Add(new KeyValuePair<ChartDataCreator.PerformaceChartKey, double>(chartKey, num));
                }
                sortedList.Sort((obj1, obj2) => obj2.Value.CompareTo(obj1.Value));
                // グラフに入れこむ、格納上限を超えた Series は捨てる
                foreach (var sortedChart in sortedList)
                {
                    var chartData = performaceCharts[sortedChart.Key];
                    Chart targetChart = null;
                    // The key's counter ID picks the chart, matched against the same four Property
                    // IDs that were requested above.
                    if (_Property.SummaryCpuID == sortedChart.Key.CounterId)
                    {
                        targetChart = chartCpu;
                    }
                    else if (_Property.SummaryMemoryID == sortedChart.Key.CounterId)
                    {
                        targetChart = chartMemory;
                    }
                    else if (_Property.SummaryDiskID == sortedChart.Key.CounterId)
                    {
                        targetChart = chartDisk;
                    }
                    else if (_Property.SummaryNetworkID == sortedChart.Key.CounterId)
                    {
                        targetChart = chartNetwork;
                    }
                    // An empty target stands for the host: its series is drawn as a line labeled
                    // with _HostName. Other targets become stacked areas labeled through
                    // ToDisplayName, which yields an empty legend for a name missing from
                    // _TargetList.
                    if (sortedChart.Key.Target.Length == 0)         // host の場合は streched にして凡例だけモディファイ
                    {
                        chartData.ChartSeries.Name = sortedChart.Key.Target;
                        chartData.ChartSeries.LegendText = this._HostName;
                        chartData.ChartSeries.ChartType = SeriesChartType.Line;
                    }
                    else                                            // host 以外の場合は stacked のままで Target を凡例にする
                    {
                        chartData.ChartSeries.Name = sortedChart.Key.Target;
                        chartData.ChartSeries.LegendText = this.ToDisplayName(this._TargetList, sortedChart.Key.Target);
                        chartData.ChartSeries.ChartType = SeriesChartType.StackedArea;
                    }
                    // A series is kept only while its chart still holds fewer than ten, so each
                    // chart keeps the ten largest totals, host line included. Because each one is
                    // inserted at index 0, the kept series end up ordered from smallest to largest
                    // total.
                    if (targetChart.Series.Count < MAX_NUMBER_OF_CHART_ITEM)
                        targetChart.Series.Insert(0, chartData.ChartSeries);
                }
            }

            // ストレージ情報の複数ホストグラフ作成
            Dictionary<ChartDataCreator.StorageChartKey, ChartDataCreator.ChartData> storageCharts = null;
            // Every datastore series is added as a line named by its storage key, with no count
            // limit.
            storageCharts = _ChartDataCreator.CreateHostStorageSeries(null, beginDateTime, endDateTime, _SamplingInterval);
            if (storageCharts != null)
            {
                foreach (KeyValuePair<ChartDataCreator.StorageChartKey, ChartDataCreator.ChartData> storageChart in storageCharts)
                {
                    ChartDataCreator.StorageChartKey chartKey = storageChart.Key;
                    ChartDataCreator.ChartData chartData = storageChart.Value;
                    chartData.ChartSeries.Name = chartKey.Name;
                    chartData.ChartSeries.ChartType = SeriesChartType.Line;
                    chartDataStore.Series.Add(chartData.ChartSeries);
                } // foreach
            }

            // X軸情報の調整
            Action<Chart> xAxisNormalization = new Action<Chart>(chart =>
            {
                // 範囲が広い場合、X軸フォーマットを短尺形式にする
                if ((_endDateTime - _beginDateTime).TotalDays > 6)
                {
                    foreach (ChartArea chartArea in chart.ChartAreas)
                    {
                        chartArea.AxisX.LabelStyle.Format = "MM/dd";
                    }
                }
                // 配置を自動調整させるために一度 MemoryStream に保存する
                using (Stream stream = new MemoryStream())
                {
                    chart.SaveImage(stream, ChartImageFormat.Png);
                    stream.Close();
                }
                return;
            });
            foreach (Chart chart in new Chart[] { chartCpu, chartMemory, chartNetwork, chartDisk, chartDataStore })
            {
                xAxisNormalization(chart);
            }

            // グラフ小領域、凡例小領域の位置を整合
            float maxAreaInnerPlotPositionX = 0;
            float minAreaInnerPlotPositionRight = 100;
            float maxAreaPositionX = 0;
            float minAreaPositionRight = 100;
            float maxLegendPositionWidth = 0;
            foreach (Chart chart in new Chart[] { chartCpu, chartMemory, chartNetwork, chartDisk, chartDataStore })
            {
                // 位置の最大/最小値を求める
                foreach (Legend legend in chart.Legends)
                {
                    if (maxLegendPositionWidth < legend.Position.Width)
                        maxLegendPositionWidth = legend.Position.Width;
                }
                foreach (ChartArea area in chart.ChartAreas)
                {
                    if (maxAreaInnerPlotPositionX < area.InnerPlotPosition.X)
                        maxAreaInnerPlotPositionX = area.InnerPlotPosition.X;
                    if (minAreaInnerPlotPositionRight > area.InnerPlotPosition.Right)
                        minAreaInnerPlotPositionRight = area.InnerPlotPosition.Right;
                    if (maxAreaPositionX < area.Position.X)
                        maxAreaPositionX = area.Position.X;
                    if (minAreaPositionRight > area.Position.Right)
                        minAreaPositionRight = area.Position.Right;
                }
            } // foreach
              // Position位置情報を補正する
            foreach (Chart chart in new Chart[] { chartCpu, chartMemory, chartNetwork, chartDisk, chartDataStore })
            {
                foreach (ChartArea area in chart.ChartAreas)
                {
                    // 実際の表示範囲は小さめにとる
                    area.InnerPlotPosition.Auto = false;
                    // Example: inner plots spanning 8 to 92 and 11 to 95 both become X 11 with
                    // width 81, so the plot edges line up vertically from one image to the next.
                    area.InnerPlotPosition.X = maxAreaInnerPlotPositionX;
                    area.InnerPlotPosition.Width = minAreaInnerPlotPositionRight - maxAreaInnerPlotPositionX ;
                    // 凡例位置は左端だけを大きめに揃える
                    area.Position.Auto = false;
                    // Each area starts at the largest left offset and ends where the shared legend
                    // column begins. For example, X 3 with legends up to 18 wide gives width 79.
                    area.Position.X = maxAreaPositionX;
                    area.Position.Width = 100 - maxAreaPositionX - maxLegendPositionWidth;
                }
                foreach (Legend legend in chart.Legends)
                {
                    // Every legend gets the same right-hand column, as wide as the widest legend
                    // measured above.
                    legend.Position.Auto = false;
                    legend.Position.X = 100 - maxLegendPositionWidth;
                    legend.Position.Width = maxLegendPositionWidth;
                }
            } // foreach

            // 表示期間アライメント調整
            double minAxisXMinimum = double.MaxValue;
            double maxAxisXMaximum = double.MinValue;
            foreach (Chart chart in new Chart[] { chartCpu, chartMemory, chartNetwork, chartDisk, chartDataStore })
            {
                foreach (ChartArea area in chart.ChartAreas)
                {
                    minAxisXMinimum = (minAxisXMinimum < area.AxisX.Minimum) ? minAxisXMinimum : area.AxisX.Minimum;
                    maxAxisXMaximum = (maxAxisXMaximum > area.AxisX.Maximum) ? maxAxisXMaximum : area.AxisX.Maximum;
                }
            }
            foreach (Chart chart in new Chart[] { chartCpu, chartMemory, chartNetwork, chartDisk, chartDataStore })
            {
                foreach (ChartArea area in chart.ChartAreas)
                {
                    area.AxisX.Minimum = minAxisXMinimum;
                    area.AxisX.Maximum = maxAxisXMaximum;
                }
            }

            // チャートデータの作成
            Action<Chart> chartAction = new Action<Chart>(chart =>
            {
                // GetTempFileName creates a unique empty file, and SaveImage fills it. The chart
                // reference decides which field keeps the path for Mainprocessing and
                // Postprocessing.
                string file = Path.GetTempFileName();
                chart.SaveImage(file, ChartImageFormat.Png);
                if (chart == chartCpu)
                {
                    _chartFileCpu = file;
                }
                else if (chart == chartMemory)
                {
                    _chartFileMemory = file;
                }
                else if (chart == chartNetwork)
                {
                    _chartFileNetwork = file;
                }
                else if (chart == chartDisk)
                {
                    _chartFileDisk = file;
                }
                else if (chart == chartDataStore)
                {
                    _chartFileDataStore = file;
                }
                return;
            });
            foreach (Chart chart in new Chart[] { chartCpu, chartMemory, chartNetwork, chartDisk, chartDataStore })
            {
                chartAction(chart);
                // Each chart is disposed once its image is on disk; only the file paths are used
                // after this point.
                chart.Dispose();
            }
        }
        /// <summary>
        /// 事前処理で読み込んだ、基本データ等から必要な情報を抽出し、またデータを追加し、出力文字列を生成します。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public override void Mainprocessing(ref string html)
        {
            // 基本データ等の埋め込み
            
            // ホスト名
            this._ObjectionMap.Add("Summary.HostName", this._HostName);
            // 表示期間
            this._ObjectionMap.Add("Summary.Period", string.Format("{0:yyyy/MM/dd}～{1:yyyy/MM/dd}", this._beginDateTime, this._endDateTime));

            // 生成したグラフのファイルを MHTML に取り込む
            foreach (string chartFile in new string [] { _chartFileCpu, _chartFileMemory, _chartFileNetwork, _chartFileDisk, _chartFileDataStore })
            {
                // Each PNG is added to the MHTML package, and its bare file name is stored under a
                // Summary.ChartArea key for the template to use. Like the HostName and Period
                // entries, these keys go in with Add, so running again over the same map throws on
                // the duplicate keys.
                this._MhtmlFile.Add(chartFile, "image/png");
                if (chartFile == _chartFileCpu)
                {
                    this._ObjectionMap.Add("Summary.ChartArea.Cpu", Path.GetFileName(chartFile));
                }
                else if (chartFile == _chartFileMemory)
                {
                    this._ObjectionMap.Add("Summary.ChartArea.Memory", Path.GetFileName(chartFile));
                }
                else if (chartFile == _chartFileNetwork)
                {
                    this._ObjectionMap.Add("Summary.ChartArea.Network", Path.GetFileName(chartFile));
                }
                else if (chartFile == _chartFileDisk)
                {
                    this._ObjectionMap.Add("Summary.ChartArea.Disk", Path.GetFileName(chartFile));
                }
                else if (chartFile == _chartFileDataStore)
                {
                    this._ObjectionMap.Add("Summary.ChartArea.DataStore", Path.GetFileName(chartFile));
                }
            } // foreach
            
            // メニューを挿入
            Match match = Regex.Match(html, @"<!-- Menu.Item.Begin(.*)Menu.Item.End -->", RegexOptions.Singleline);
            if (match.Success)
            {
                // The greedy Singleline pattern spans from the first Menu.Item.Begin to the last
                // Menu.Item.End. The captured item template is filled in and inserted in front of
                // the marker, so the template stays for the sheets that follow and menu entries
                // appear in call order.
                string sheet = match.Groups[1].Value
                    .Replace("<![CDATA[Menu.Item]]>", MhtmlFile.ToEscapeString("Summary"))
                    .Replace("<![CDATA[Menu.Item.Label]]>", this._ObjectionMap.ContainsKey("Menu.Summary") ? this._ObjectionMap["Menu.Summary"] : "");
                html = html.Insert(match.Index, sheet);
            }
        }
        /// <summary>
        /// 事後処理を行います。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public override void Postprocessing(ref string html)
        {
            // 一時ファイルを削除
            File.Delete(_chartFileCpu);
            // The five temp PNGs are deleted only here, after Mainprocessing has added their paths
            // to the MhtmlFile.
            File.Delete(_chartFileMemory);
            File.Delete(_chartFileNetwork);
            File.Delete(_chartFileDisk);
            File.Delete(_chartFileDataStore);
        }
        /// <summary>
        /// 必要のない行の削除を行います。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public override void Remove(ref string html)
        {
            // Removes everything from the first SUMMARY_BEGIN to the last SUMMARY_END, markers
            // included; if the pattern does not match, the page is left unchanged.
            Match match = Regex.Match(html, @"<!-- SUMMARY_BEGIN -->(.*)<!-- SUMMARY_END -->", RegexOptions.Singleline);
            if (!match.Success) return;
            html = html.Remove(match.Index, match.Length);
        }
    } // class SheetSummary
}
