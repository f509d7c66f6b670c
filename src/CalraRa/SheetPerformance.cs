/*
 * Builds the performance tab for one target: Preprocessing draws one PNG chart per performance
 * counter into temp files, Mainprocessing writes filled copies of the HTML chart template and a
 * menu entry into the page, and Postprocessing strips the template block and deletes the images.
 * The three calls share _ChartDataList, so Preprocessing must run before Mainprocessing, and
 * Postprocessing must run last because it deletes the files that the list points to. If no chart
 * was drawn, Mainprocessing adds nothing, and the template is left for Postprocessing or Remove to
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms.DataVisualization.Charting;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using RenleZa;
using static RenleZa.ArchiveDb;

namespace CalraRa
{
    /// <summary>
    /// パフォーマンス情報シートクラス
    /// </summary>
    class SheetPerformance : Sheet
    {
        //==========================================================================
        // 定数
        //==========================================================================
        private const int CHART_WIDTH = 790;
        /// <summary>
        /// Pixel size of every saved chart image, used together with CHART_WIDTH (790 by 160).
        /// </summary>
        private const int CHART_HEIGHT = 160;


        //==========================================================================
        // 変数
        //==========================================================================
        /// <summary>ＭＨＴマルチファイルドキュメント管理オブジェクト</summary>
        private MhtmlFile _MhtmlFile;
        /// <summary>グラフデータ作成オブジェクト</summary>
        private ChartDataCreator _ChartDataCreator;
        /// <summary>表示文字列</summary>
        private Dictionary<string, string> _ObjectionMap;
        /// <summary>スタイル一覧</summary>
        private Dictionary<string, string> _StyleMap;
        /// <summary>対象</summary>
        private Target _Target;
        /// <summary>カウンタグループ名一覧（パフォーマンス情報）</summary>
        private List<string> _CounterGroupList;
        /// <summary>間引き間隔（秒）（パフォーマンス情報）</summary>
        private int _SamplingInterval;
        /// <summary>グラフ情報（パフォーマンス情報）</summary>
        private List<ChartData> _ChartDataList;
        /// <summary>グラフデータ抽出範囲</summary>
        private DateTime _beginDateTime, _endDateTime;


        //==========================================================================
        // グラフ情報（パフォーマンス情報）
        //==========================================================================
        private class ChartData
        {
            /// <summary>グラフ名</summary>
            public string ChartName;
            /// <summary>グラフファイルパス</summary>
            public string ChartFilePath;


            //==========================================================================
            /// <summary>コンストラクタ</summary>
            public ChartData(string chartName, string chartFilePath)
            {
                // Pairs a chart's caption with the temp PNG holding its image; Preprocessing
                // creates these and Mainprocessing and Postprocessing read them.
                ChartName = chartName;
                ChartFilePath = chartFilePath;
            }
        }


        //==========================================================================
        /// <summary>コンストラクタ</summary>
        /// <param name="mhtmlFile">ＭＨＴマルチファイル管理オブジェクト</param>
        /// <param name="chartDataCreator">グラフデータ作成オブジェクト</param>
        /// <param name="objectionMap">表示文字列</param>
        /// <param name="styleMap">スタイル一覧</param>
        /// <param name="target">対象</param>
        /// <param name="counterGroupList">カウンタグループ名一覧</param>
        /// <param name="interval">間引き間隔（秒）</param>
        public SheetPerformance(MhtmlFile mhtmlFile, ChartDataCreator chartDataCreator, Dictionary<string, string> objectionMap, Dictionary<string, string> styleMap, Target target, List<string> counterGroupList = null, int interval = -1)
        {
            // 引数を登録
            _MhtmlFile = mhtmlFile;
            _ChartDataCreator = chartDataCreator;
            _ObjectionMap = objectionMap;
            _StyleMap = styleMap;
            _Target = target;
            _CounterGroupList = counterGroupList;
            // A null group list means every counter group is charted; the interval, default -1, is
            // passed unchanged to CreatePerformaceSeries.
            _SamplingInterval = interval;
            _ChartDataList = new List<ChartData>();
            _beginDateTime = DateTime.MinValue;
            // The widest possible range applies until Preprocessing stores the real one.
            _endDateTime = DateTime.MaxValue;

            // タブシート名を登録
            Name = target.DisplayName + " " + (objectionMap.ContainsKey("Performance.Title") ? objectionMap["Performance.Title"] : "");
        }


        /// <summary>前処理</summary>
        public override void Preprocessing(DateTime beginDateTime, DateTime endDateTime)
        {
            _beginDateTime = beginDateTime;
            _endDateTime = endDateTime;

            // カウンタ情報
            var counterInfoList = _ChartDataCreator.Archive.GetPerformanceCounterInfo();
            // Without counter metadata no charts are drawn, so _ChartDataList stays empty and
            // Mainprocessing returns at once.
            if (counterInfoList == null)
            {
                return;
            }

            // パフォーマンス情報取得
            var chartDataMap = _ChartDataCreator.CreatePerformaceSeries(new List<string>() { _Target.Name }, null, null, beginDateTime, endDateTime, _SamplingInterval);
            if (chartDataMap == null)
            {
                return;
            }

            // 抽出対象カウンタグループであるカウンタのみに絞り込む
            var targetKeyList = new List<ChartDataCreator.PerformaceChartKey>();
            foreach (var seriesPair in chartDataMap)
            {
                // The counter metadata is searched by CounterId to find the counter's group name,
                // which must appear in _CounterGroupList for the series to be kept.
                if ((_CounterGroupList == null) || (_CounterGroupList.Contains(counterInfoList.Find((obj) => (seriesPair.Key.CounterId == obj.CounterId)).GroupName)))
                {
                    targetKeyList.Add(seriesPair.Key);
                }
            }

            // 取得したカウンタIDに従ってソートする
            targetKeyList.Sort((obj1, obj2) =>
            {
                // カウンタID順に比較
                var result = (int)(obj1.CounterId - obj2.CounterId);
                // Within one counter, a key with an empty instance (the total) sorts after the
                // named instances, so keys (5,"cpu1"), (5,""), (5,"cpu0") end up as cpu0, cpu1,
                // "", and the total series is added to its chart last.
                if (result == 0)
                {
                    // カウンタIDが同一の際はインスタンスで比較したいが、合計だけは一番手前に表示する
                    if ((obj1.Instance.Length == 0) && (obj2.Instance.Length > 0))
                    {
                        result = 1;
                    }
                    else if ((obj1.Instance.Length > 0) && (obj2.Instance.Length == 0))
                    {
                        result = -1;
                    }
                    else
                    {
                        result = obj1.Instance.CompareTo(obj2.Instance);
                    }
                }
                return result;
            });

            // グラフデータをカウンタごとに１個のグラフとして保存
            var chartMap = new Dictionary<ulong, Chart>();
            foreach (var chartKey in targetKeyList)
            {
                var chartData = chartDataMap[chartKey];

                // グラフオブジェクトが未作成の場合
                Chart chart;
                // All series that share a CounterId go into one chart, which is created the first
                // time that ID is seen.
                if (!chartMap.ContainsKey(chartKey.CounterId))
                {
                    // グラフ領域、Ｘ軸、軸ラベルの設定
                    chart = new Chart();
                    var counterInfo = counterInfoList.Find((obj) => (chartKey.CounterId == obj.CounterId));
                    // For group "CPU", counter "Usage" and units "%", this gives "CPU/Usage (%)",
                    // which Mainprocessing later shows as the image caption and label.
                    chart.Name = counterInfo.GroupName + "/" + counterInfo.CounterName + " (" + counterInfo.UnitsString + ")";
                    chart.Width = CHART_WIDTH;
                    chart.Height = CHART_HEIGHT;
                    var chartArea = new ChartArea();
                    // The cutoff is strictly more than 6 days, so a 7-day range shows only
                    // "MM/dd", while a range of exactly 6 days still shows the time of day.
                    if (((endDateTime - beginDateTime).TotalDays > 6.0))
                    {
                        // 表示期間が１週間より長い場合は日付だけ
                        chartArea.AxisX.LabelStyle.Format = "MM/dd";
                    }
                    else
                    {
                        // 表示期間が１週間以内は時刻を含める
                        chartArea.AxisX.LabelStyle.Format = "MM/dd HH:mm";
                    }
                    // The Y axis is forced to start at zero, so the baseline is the same across
                    // charts.
                    chartArea.AxisY.IsStartedFromZero = true;
                    chart.ChartAreas.Add(chartArea);
                    var legend = new Legend();
                    chart.Legends.Add(legend);
                    chartMap.Add(chartKey.CounterId, chart);
                }
                else
                {
                    // 既存のグラフオブジェクトを使用する場合
                    chart = chartMap[chartKey.CounterId];
                }

                // グラフデータの設定
                if (chartKey.Instance.Length == 0)
                {
                    // インスタンスが無いグラフは線グラフ
                    chartData.ChartSeries.Name = _Target.DisplayName;
                    chartData.ChartSeries.ChartType = SeriesChartType.Line;
                }
                else
                {
                    // インスタンスが有るグラフは積み上げグラフ
                    chartData.ChartSeries.Name = chartKey.Instance;
                    chartData.ChartSeries.ChartType = SeriesChartType.StackedArea;
                }
                // Because of the sort, the stacked-area instance series come before the total's
                // line series in each chart.
                chart.Series.Add(chartData.ChartSeries);
            }

            // グラフを、カウンタＩＤの小さい順に画像として保存
            var keyList = new List<ulong>();
            foreach (var key in chartMap.Keys)
            {
                keyList.Add(key);
            }
            keyList.Sort();
            // Sorting and then reversing gives descending IDs; the loop below walks the list
            // backward, so charts are saved in ascending ID order, for example IDs 3,1,2 become
            // 3,2,1 here and are processed as 1,2,3.
            keyList.Reverse();
            var seriesList = new List<Chart>();
            foreach (var key in keyList)
            {
                seriesList.Add(chartMap[key]);
            }
            // The charts now live only in seriesList, which the loop below empties as it disposes
            // them.
            chartMap.Clear();
            // フォント一覧からフォント名を取得する
            string fontName = null;
            if (_StyleMap.ContainsKey("Font.Generic"))
            {
                fontName = _StyleMap["Font.Generic"];
            }
            // When the style map names a font, only the family is replaced on the chart, axis
            // labels and legends, and each existing size is kept.
            Action<Chart> addChart = (chart) =>
            {
                // フォント一覧に指定されたフォントを設定
                if (fontName != null)
                {
                    // フォントサイズを維持してフォント名だけ変更する
                    chart.Font = new Font(fontName, chart.Font.Size);
                    foreach (ChartArea area in chart.ChartAreas)
                    {
                        // フォントサイズを維持してフォント名だけ変更する
                        area.AxisX.LabelStyle.Font = new Font(fontName, area.AxisX.LabelStyle.Font.Size);
                        area.AxisY.LabelStyle.Font = new Font(fontName, area.AxisY.LabelStyle.Font.Size);
                    }
                    foreach (Legend legend in chart.Legends)
                    {
                        // フォントサイズを維持してフォント名だけ変更する
                        legend.Font = new Font(fontName, legend.Font.Size);
                    }
                }

                // グラフの画像ファイルパスを取得し、グラフを画像ファイルへ保存
                string chartFilePath = Path.GetTempFileName();
                // GetTempFileName creates an empty file with a unique name, and the PNG is written
                // over it; Mainprocessing references the image by this file name.
                chart.SaveImage(chartFilePath, ChartImageFormat.Png);

                // グラフ情報を追加
                _ChartDataList.Add(new ChartData(chart.Name, chartFilePath));
            };
            for (int i = seriesList.Count - 1; i >= 0; i--)
            {
                addChart(seriesList[i]);
                // Each chart is disposed as soon as its image is on disk, so only its caption and
                // file path are kept.
                seriesList[i].Dispose();
                seriesList.RemoveAt(i);
            }
        }


        /// <summary>本処理</summary>
        public override void Mainprocessing(ref string html)
        {
            // With no charts, the template block is left as it is for Postprocessing or Remove.
            if (_ChartDataList.Count == 0)
            {
                return;
            }

            // グラフ表示領域置換
            var performanceChartFormatMatch = Regex.Match(html, @"<!-- PERFORMANCECHART_BEGIN -->(.*)<!-- PERFORMANCECHART_END -->", RegexOptions.Singleline);
            // The Singleline match is greedy, so it runs from the first BEGIN marker to the last
            // END marker across newlines; group 1 is the inner text, used as a working copy.
            if (!performanceChartFormatMatch.Success)
            {
                return;
            }
            string performanceChartFormat = performanceChartFormatMatch.Groups[1].Value;

            // 対象の名前を埋め込む
            performanceChartFormat = performanceChartFormat.Replace("<![CDATA[Performancce.Target]]>", MhtmlFile.ToEscapeString(_Target.DisplayName));

            // HTML装飾ブロック取得
            var performanceChartStyleBegin = @"<!-- Performancce.Chart.Format.Begin";
            var performanceChartStyleEnd = @"Performancce.ChartFormat.End -->";
            // The per-chart snippet is the text inside this comment block within the copy;
            // placeholder names must match the template exactly, including the "Performancce"
            // spelling.
            var performanceChartStyleMatch = Regex.Match(performanceChartFormat, performanceChartStyleBegin + @"(.*)" + performanceChartStyleEnd, RegexOptions.Singleline);
            if (!performanceChartStyleMatch.Success)
            {
                return;
            }
            string performanceChartStyle = performanceChartStyleMatch.Groups[1].Value;

            // HTML装飾ブロックを置換して作成した文字列を作成
            var sb = new StringBuilder();
            // Each image is added to the MHTML as image/png and referenced in the HTML only by its
            // file name.
            foreach (var chartData in _ChartDataList)
            {
                // 画像ファイルを登録
                _MhtmlFile.Add(chartData.ChartFilePath, "image/png");

                // 画像ファイルのHTMLを作成
                string performanceChart = performanceChartStyle
                    .Replace("<![CDATA[Performancce.Chart.Name]]>", MhtmlFile.ToEscapeString(chartData.ChartName))
                    .Replace("<![CDATA[Performancce.Chart.Image.Label]]>", MhtmlFile.ToEscapeString(chartData.ChartName))
                    .Replace("<![CDATA[Performancce.Chart.Image]]>", Path.GetFileName(chartData.ChartFilePath));

                // 置換後の文字列を連結
                sb.Append(performanceChart);
            }
            // The generated snippets go in at the start of the style comment, which stays after
            // them as an HTML comment.
            performanceChartFormat = performanceChartFormat.Insert(performanceChartStyleMatch.Index, sb.ToString());
            // The filled copy goes in before the original template block rather than replacing it,
            // so the block can still be matched later and removed by Postprocessing.
            html = html.Insert(performanceChartFormatMatch.Index, performanceChartFormat);
            // 左側メニュー表示領域置換
            var menuItemBegin = @"<!-- Menu.Item.Begin";
            var menuItemEnd = @"Menu.Item.End -->";
            // The menu entry is filled from its template and inserted in front of it, leaving the
            // template in place.
            var menuItemFormatMatch = Regex.Match(html, menuItemBegin + @"(.*)" + menuItemEnd, RegexOptions.Singleline);
            if (menuItemFormatMatch.Success)
            {
                string menuItemFormat = menuItemFormatMatch.Groups[1].Value;
                menuItemFormat = menuItemFormat.Replace("<![CDATA[Menu.Item]]>", MhtmlFile.ToEscapeString(_Target.DisplayName));
                menuItemFormat = menuItemFormat.Replace("<![CDATA[Menu.Item.Label]]>", MhtmlFile.ToEscapeString(_Target.DisplayName));
                html = html.Insert(menuItemFormatMatch.Index, menuItemFormat);
            }
        }
        

        /// <summary>置換後処理</summary>
        public override void Postprocessing(ref string html)
        {
            // 置換前テキストブロック削除
            var performanceChartFormatMatch = Regex.Match(html, @"<!-- PERFORMANCECHART_BEGIN -->(.*)<!-- PERFORMANCECHART_END -->", RegexOptions.Singleline);
            if (performanceChartFormatMatch.Success)
            {
                // Removes the original template block once the filled copies have been inserted
                // before it; if it is already gone, nothing changes.
                html = html.Remove(performanceChartFormatMatch.Index, performanceChartFormatMatch.Length);
            }

            // 画像ファイルを削除
            foreach (var chartData in _ChartDataList)
            {
                // Deletes the temp PNGs that Preprocessing created.
                File.Delete(chartData.ChartFilePath);
            }
        }


        /// <summary>削除</summary>
        public override void Remove(ref string html)
        {
            // グラフエリアを削除
            var performanceChartFormatMatch = Regex.Match(html, @"<!-- PERFORMANCECHART_BEGIN -->(.*)<!-- PERFORMANCECHART_END -->", RegexOptions.Singleline);
            if (!performanceChartFormatMatch.Success)
            {
                return;
            }
            // Drops the whole chart area without inserting any output.
            html = html.Remove(performanceChartFormatMatch.Index, performanceChartFormatMatch.Length);
        }
    }
}
