/*
 * Turns archived, time-stamped samples from Archive into line-chart series laid on a fixed time
 * grid, one series per performance counter, storage or sensor key. Each Create method follows the
 * same path. It may snap the requested begin back onto a grid aligned to midnight, then fetches
 * records and fills any null filter list from the data. It builds a sorted timeline of distinct
 * timestamps and picks an interval with CalculateSamplingInterval when none is given. It then
 * walks the grid slot by slot, averaging the samples that fall in [t, t + interval) and emitting 0
 * for empty slots. A null from the archive yields null, and an empty timeline yields an empty
 * dictionary. Performance series are built concurrently through an asynchronous delegate and
 * collected under a lock on the result, while the other series are built one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Threading;

namespace RenleZa
{
    /// <summary>
    /// グラフ表示に必要なデータを生成するクラスです。
    /// </summary>
    /// <remarks>
    /// パフォーマンス情報、ストレージ情報など、様々なデータから、
    /// グラフ表示に必要なサンプリングやX軸の目盛り間隔など、
    /// 生成方法の決定を経て、平均化処理などの処理を行い、最終的なデータを生成する実施するクラスです。
    /// </remarks>
    public class ChartDataCreator
    {
        /// <summary>
        /// 元となるデータベースを取得します。
        /// </summary>
        public ArchiveDb Archive { get; private set; }
        /// <summary>
        /// チャートデータのツールヒント文字列のフォーマットを取得または設定します。
        /// </summary>
        public string SeriesToolTipsFormat { get; set; }
        /// <summary>
        /// ChartDataCreatorクラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="archive"></param>
        public ChartDataCreator(ArchiveDb archive)
        {
            this.Archive = archive;
            // {0} receives the slot start time and {1:f3} the averaged value rounded to three
            // decimals; every Create method checks this property for null and then leaves tooltips
            // off.
            this.SeriesToolTipsFormat = "時刻：{0}\n値\u3000：{1:f3}";
        }

        /// <summary>
        /// パフォーマンスデータのグラフ表示データを生成します。
        /// </summary>
        /// <param name="targetList">対象を示す文字列の一覧。null値を指定すると、全ての対象を指定したとみなす。</param>
        /// <param name="counterIdList">カウンターIDの一覧。null値を指定すると、カウンターを指定しないことを意味する。</param>
        /// <param name="instanceList">インスタンスを示す文字列の一覧。null値を指定すると、全てのインスタンスを指定したとみなす。</param>
        /// <param name="beginDateTime">取得開始日時。null値を指定すると、最も古い時刻から開始する。</param>
        /// <param name="endDateTime">取得終了日時。null値を指定すると、最も新しい時刻で終了する。</param>
        /// <param name="samplingInterval">データを間引く間隔(単位：秒)。0以下を指定すると、自動的に算出する。</param>
        /// <returns>パフォーマンスデータ状態を表すキー、グラフデータ状態を表す値からなるディクショナリ</returns>
        /// <remarks>
        /// サンプリング間隔を手動で指定する場合、動作中にデータの追加を行うと、
        /// 自動検出した時よりも、かなり細かい間隔が入る場合がある。
        /// そうすると、描画時にかなりの処理が発生してしまうため、
        /// サンプリング間隔を予測していして、落ち着いた値を指定する等の対応が必要。
        /// </remarks>
        public Dictionary<PerformaceChartKey, ChartData> CreatePerformaceSeries(
            List<string> targetList = null, List<ulong> counterIdList = null, List<string> instanceList = null,
            DateTime? beginDateTime = null, DateTime? endDateTime = null, int samplingInterval = -1)
        {
            // Shared with the worker callbacks below, which add to it under lock, so it is also
            // the object the waiting loop counts.
            var retVal = new Dictionary<PerformaceChartKey, ChartData>();
            DateTime? tempBegin = beginDateTime;
            // Snaps the fetch start back to the last grid point at or before beginDateTime, with
            // the grid counted from midnight of that day, so the first slot can average its full
            // span. For example, begin 10:07:30 with interval 300 first passes 10:10, so tempBegin
            // becomes 10:05. When the interval is computed automatically, the fetch starts at
            // beginDateTime itself.
            if (beginDateTime.HasValue && samplingInterval > 0)
            {
                for (DateTime timePoint = beginDateTime.Value.Date; ; timePoint += new TimeSpan(0, 0, samplingInterval))
                {
                    if (beginDateTime.Value < timePoint)
                    {
                        tempBegin = timePoint.AddSeconds(-samplingInterval);
                        break;
                    }
                }
            }
            // The original filter lists are passed through, so null still means "all" to the
            // archive here.
            var counterItems = this.Archive.GetPerformanceTimelines(targetList, counterIdList, instanceList, tempBegin, endDateTime, samplingInterval);

            // A null result is passed on as null, which callers can tell apart from the empty
            // dictionary returned when there is simply no data.
            if (counterItems == null)
            {
                return null;
            }
            // Null filters are replaced by the distinct values in first-seen order, so the loops
            // below have concrete lists to combine.
            if (targetList == null)
            {
                targetList = new List<string>();
                foreach (var counterItem in counterItems)
                {
                    if (!targetList.Contains(counterItem.Key.Target))
                    {
                        targetList.Add(counterItem.Key.Target);
                    }
                }
            }

            if (counterIdList == null)
            {
                counterIdList = new List<ulong>();
                foreach (var counterItem in counterItems)
                {
                    if (!counterIdList.Contains(counterItem.Key.CounterId))
                    {
                        counterIdList.Add(counterItem.Key.CounterId);
                    }
                }
            }

            // Maps each counter id to the instances to chart for it. With no instanceList it holds
            // only instances actually seen with that counter, under any target. With an
            // instanceList, every counter id gets the whole list, and an empty list leaves the
            // table empty so no series is built.
            var instanceTable = new Dictionary<ulong, List<string>>();
            if (instanceList == null)
            {
                foreach (var counterItem in counterItems)
                {
                    if (!instanceTable.ContainsKey(counterItem.Key.CounterId))
                    {
                        instanceTable.Add(counterItem.Key.CounterId, new List<string>());
                    }
                    if (!instanceTable[counterItem.Key.CounterId].Contains(counterItem.Key.Instance))
                    {
                        instanceTable[counterItem.Key.CounterId].Add(counterItem.Key.Instance);
                    }
                }
            }
            else
            {
                foreach (var counterId in counterIdList)
                {
                    foreach (var instance in instanceList)
                    {
                        if (!instanceTable.ContainsKey(counterId))
                        {
                            instanceTable.Add(counterId, new List<string>());
                        }
                        instanceTable[counterId].Add(instance);
                    }
                }
            }

            // Union of all sample times across every returned series; it only sets the overall
            // start and end and feeds the automatic interval, while per-series values come from
            // each series' own list.
            List<DateTime> timeline = new List<DateTime>();
            foreach (var counterItem in counterItems)
            {
                foreach (var data in counterItem.Value)
                {
                    if (!timeline.Contains(data.Time))
                    {
                        timeline.Add(data.Time);
                    }
                }
            }
            timeline.Sort();
            if (timeline.Count == 0)
            {
                return retVal;
            }
            // CalculateSamplingInterval yields a positive value for a sorted timeline, so the
            // check below is a guard that returns the empty dictionary.
            if (samplingInterval <= 0)
            {
                samplingInterval = CalculateSamplingInterval(timeline);
                if (samplingInterval <= 0)
                {
                    return retVal;
                }
            }

            // Builds one series for a key. It reads the captured counterItems, timeline,
            // samplingInterval, begin, end and tooltip format, and writes only to its own
            // ChartData, so several can run at once.
            var createChartData = new CreateChartData((PerformaceChartKey performaceChartKey) =>
            {
                var retVal1 = new ChartData();
                //  初期化(XValueType なしで、最後まで実データが無いときは折線グラフが表示されないといった障害を解消する。
                retVal1.ChartSeries = new Series();
                retVal1.ChartSeries.XValueType = ChartValueType.DateTime;
                retVal1.ChartSeries.YValueType = ChartValueType.Double;
                retVal1.SamplingInterval = samplingInterval;
                // Begin is set to MaxValue and End to MinValue so the first emitted slot narrows
                // both; if no slot is emitted, for example when the end is before the begin, they
                // stay at these extremes.
                retVal1.BeginTime = DateTime.MaxValue;
                retVal1.EndTime = DateTime.MinValue;


                List<ArchiveDb.CounterValue> counterValueList = null;
                // Keys are compared field by field. A key made from the target × counter ×
                // instance combination below may have no data, and it then gets an empty list and
                // an all-zero series.
                foreach (var se in counterItems.Keys)
                {
                    if (se.Target == performaceChartKey.Target && se.CounterId == performaceChartKey.CounterId && se.Instance == performaceChartKey.Instance)
                    {
                        counterValueList = counterItems[se];
                        break;
                    }
                }
                //  念の為 counterValueList が null でないことを保証しておく
                counterValueList = (counterValueList == null) ? new List<ArchiveDb.CounterValue>() : counterValueList;

                // Without beginDateTime, the start is the grid slot containing the earliest
                // timestamp. For example, a first sample at 10:07:30 with interval 300 gives t =
                // 10:05, because 10:05 + 300 s is past 10:07:30.
                DateTime tempBeginTime = timeline[0].Date;
                DateTime tempEndTime = timeline[timeline.Count - 1];
                if (!beginDateTime.HasValue)
                {
                    for (DateTime t = timeline[0].Date; t <= timeline[timeline.Count - 1]; t = t.AddSeconds(samplingInterval))
                    {
                        if (timeline[0] < t.AddSeconds(samplingInterval))
                        {
                            tempBeginTime = t;
                            break;
                        }
                    }
                }
                else
                {
                    // A given begin is used as is, unaligned; the skip test in the loop below
                    // moves the output back onto the grid.
                    tempBeginTime = beginDateTime.Value;
                }
                if (endDateTime.HasValue)
                {
                    tempEndTime = endDateTime.Value;
                }

                int index = 0;
                // Steps from midnight of the start day so every series shares one grid, and emits
                // one point per slot up to and including tempEndTime.
                for (DateTime t = tempBeginTime.Date; t <= tempEndTime; t = t.AddSeconds(samplingInterval))
                {
                    // Skips grid points whose whole slot ends at or before tempBeginTime, so the
                    // first point is the slot containing it. For example, begin 10:07:30 and
                    // interval 300 skip 10:00, since it is at or before 10:02:30, and emit 10:05
                    // first.
                    if (t <= tempBeginTime.AddSeconds(-samplingInterval))
                    {
                        continue;
                    }
                    DateTime nextTime = t.AddSeconds(samplingInterval);
                    if (retVal1.BeginTime > t)
                    {
                        retVal1.BeginTime = t;
                    }
                    if (retVal1.EndTime < t)
                    {
                        retVal1.EndTime = t;
                    }
                    double dValue = 0;
                    int counter = 0;
                    // index persists across slots, so the list is walked once; this relies on
                    // counterValueList being in ascending time order.
                    for (; index < counterValueList.Count; index++)
                    {
                        // Samples inside [t, nextTime) are summed. Samples before t are passed
                        // over by advancing index. The first sample at or after nextTime stops the
                        // walk and stays at index for the next slot.
                        if (t <= counterValueList[index].Time && counterValueList[index].Time < nextTime)
                        {
                            dValue += counterValueList[index].Value;
                            counter++;
                        }
                        else if (t <= counterValueList[index].Time)
                        {
                            break;
                        }
                    }
                    double lValue = 0;
                    // Empty slots are plotted as 0 rather than left out, so every series has one
                    // point per grid slot.
                    if (counter > 0)
                    {
                        lValue = dValue / counter;
                    }
                    var dp = new DataPoint();
                    dp.SetValueXY(t, lValue);
                    if (this.SeriesToolTipsFormat != null)
                    {
                        dp.ToolTip = string.Format(this.SeriesToolTipsFormat, t, lValue);
                    }
                    retVal1.ChartSeries.Points.Add(dp);
                }
                return retVal1;
            });
            // Counts the dispatched jobs; the wait loop below compares this with the number of
            // results added.
            int runningCount = 0;
            foreach (var targetItem in targetList)
            {
                foreach (var counterIdItem in counterIdList)
                {
                    if (!instanceTable.ContainsKey(counterIdItem))
                    {
                        continue;
                    }
                    foreach (var instanceItem in instanceTable[counterIdItem])
                    {
                        var chartKey = new PerformaceChartKey(targetItem, counterIdItem, instanceItem);
                        // BeginInvoke runs the builder on a thread-pool thread. The callback
                        // collects the result with EndInvoke, which also rethrows any exception
                        // from the builder, and then adds it under the shared lock.
                        createChartData.BeginInvoke(chartKey, ar =>
                        {
                            var chartData = createChartData.EndInvoke(ar);
                            lock (retVal)
                            {
                                retVal.Add(chartKey, chartData);
                            }
                        }, null);
                        runningCount++;
                    }
                }
            }
            //  すべての実行が終わるまで待つ
            while (true)
            {
                int count;
                // Polls the result count under the same lock the callbacks use, sleeping 100 ms
                // between checks, until every dispatched key has been added.
                lock (retVal)
                {
                    count = retVal.Count;
                }
                if (count == runningCount)
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
            return retVal;
        }

        /// <summary>
        /// ホストのストレージ情報のグラフ表示データを生成します。
        /// </summary>
        /// <param name="storageList">ストレージを示す文字列の一覧</param>
        /// <param name="beginDateTime">取得開始日時。null値を指定すると、最も古い時刻から開始する。</param>
        /// <param name="endDateTime">取得終了日時。null値を指定すると、最も新しい時刻で終了する。</param>
        /// <param name="samplingInterval">データを間引く間隔(単位：秒)。0以下を指定すると、自動的に算出する。</param>
        /// <returns>ストレージ状態を表すキー、グラフデータ状態を表す値からなるディクショナリ</returns>
        public Dictionary<StorageChartKey, ChartData> CreateHostStorageSeries(
            List<string> storageList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null, int samplingInterval = 0)
        {
            // Same grid and averaging as CreatePerformaceSeries, but built sequentially, and each
            // value is the used-space percentage of a storage.
            var retVal = new Dictionary<StorageChartKey, ChartData>();

            DateTime? tempBegin = beginDateTime;
            // Aligns the fetch start to the midnight-based grid, with the same example as
            // CreatePerformaceSeries.
            if (beginDateTime.HasValue && samplingInterval > 0)
            {
                for (DateTime timePoint = beginDateTime.Value.Date; ; timePoint += new TimeSpan(0, 0, samplingInterval))
                {
                    if (beginDateTime.Value < timePoint)
                    {
                        tempBegin = timePoint.AddSeconds(-samplingInterval);
                        break;
                    }
                }
            }
            // Only the time range is passed; storage filtering happens below by name.
            var hostStorageItems = this.Archive.GetHostStorageTimelines(tempBegin, endDateTime);
            if (hostStorageItems == null)
            {
                return null;
            }
            // With no storageList, every distinct storage name in the fetched records is charted,
            // in first-seen order.
            if (storageList == null)
            {
                storageList = new List<string>();
                foreach (var hostStorageItem in hostStorageItems)
                {
                    if (!storageList.Contains(hostStorageItem.Name))
                    {
                        storageList.Add(hostStorageItem.Name);
                    }
                }
            }

            // Distinct record times across all storages, sorted; they set the start and end of the
            // grid and feed the automatic interval.
            List<DateTime> timeline = new List<DateTime>();
            foreach (var hostStorageItem in hostStorageItems)
            {
                if (!timeline.Contains(hostStorageItem.Time))
                {
                    timeline.Add(hostStorageItem.Time);
                }
            }
            timeline.Sort();
            if (timeline.Count == 0)
            {
                return retVal;
            }
            // A positive interval comes back for a sorted timeline; the check below is a guard.
            if (samplingInterval <= 0)
            {
                samplingInterval = CalculateSamplingInterval(timeline);
                if (samplingInterval <= 0)
                {
                    return retVal;
                }
            }

            foreach (var storage in storageList)
            {
                // Host storage keys carry an empty target, so they differ only by storage name.
                var chartKey = new StorageChartKey("", storage);

                var chartData = new ChartData();
                //  初期化(XValueType なしで、最後まで実データが無いときは折線グラフが表示されないといった障害を解消する。
                chartData.ChartSeries = new Series();
                chartData.ChartSeries.XValueType = ChartValueType.DateTime;
                chartData.ChartSeries.YValueType = ChartValueType.Double;
                chartData.SamplingInterval = samplingInterval;
                chartData.BeginTime = DateTime.MaxValue;
                chartData.EndTime = DateTime.MinValue;
                // Selects this storage's records and sorts them by time, which the single forward
                // walk below needs.
                List<ArchiveDb.Storage> storages = hostStorageItems.FindAll(delegate(ArchiveDb.Storage obj) { return obj.Name == storage; });
                storages.Sort(delegate(ArchiveDb.Storage obj1, ArchiveDb.Storage obj2) { return obj1.Time.CompareTo(obj2.Time); });


                // Start and end are chosen as in CreatePerformaceSeries: the slot of the earliest
                // record, or the given begin and end.
                DateTime tempBeginTime = timeline[0].Date;
                DateTime tempEndTime = timeline[timeline.Count - 1];
                if (!beginDateTime.HasValue)
                {
                    for (DateTime t = timeline[0].Date; t <= timeline[timeline.Count - 1]; t = t.AddSeconds(samplingInterval))
                    {
                        if (timeline[0] < t.AddSeconds(samplingInterval))
                        {
                            tempBeginTime = t;
                            break;
                        }
                    }
                }
                else
                {
                    tempBeginTime = beginDateTime.Value;
                }
                if (endDateTime.HasValue)
                {
                    tempEndTime = endDateTime.Value;
                }

                int index = 0;
                // Emits one point per grid slot from the slot containing tempBeginTime, as in
                // CreatePerformaceSeries.
                for (DateTime t = tempBeginTime.Date; t <= tempEndTime; t = t.AddSeconds(samplingInterval))
                {
                    if (t <= tempBeginTime.AddSeconds(-samplingInterval))
                    {
                        continue;
                    }
                    DateTime nextTime = t.AddSeconds(samplingInterval);
                    if (chartData.BeginTime > t)
                    {
                        chartData.BeginTime = t;
                    }
                    if (chartData.EndTime < t)
                    {
                        chartData.EndTime = t;
                    }
                    double dValue = 0;
                    int counter = 0;
                    for (; index < storages.Count; index++)
                    {
                        if (t <= storages[index].Time && storages[index].Time < nextTime)
                        {
                            // Converts each record to percent used. For example, capacity 200 with
                            // free space 50 gives 100 − 100 × 0.25 = 75.
                            dValue += 100 - 100 * ((double)storages[index].FreeSpace / storages[index].Capacity);
                            counter++;
                        }
                        else if (t <= storages[index].Time)
                        {
                            break;
                        }
                    }
                    double lValue = 0;
                    if (counter > 0)
                    {
                        lValue = dValue / counter;
                    }
                    var dp = new DataPoint();
                    dp.SetValueXY(t, lValue);
                    if (this.SeriesToolTipsFormat != null)
                    {
                        dp.ToolTip = string.Format(this.SeriesToolTipsFormat, t, lValue);
                    }
                    chartData.ChartSeries.Points.Add(dp);
                }
                // A name repeated in storageList would reach Add twice with the same key.
                retVal.Add(chartKey, chartData);
            }
            return retVal;
        }

        /// <summary>
        /// ゲストOSのストレージ情報のグラフ表示データを生成します。
        /// </summary>
        /// <param name="targetList">ホスト名の一覧</param>
        /// <param name="storageList">ストレージを示す文字列の一覧</param>
        /// <param name="beginDateTime">取得開始日時。null値を指定すると、最も古い時刻から開始する。</param>
        /// <param name="endDateTime">取得終了日時。null値を指定すると、最も新しい時刻で終了する。</param>
        /// <param name="samplingInterval">データを間引く間隔(単位：秒)。0以下を指定すると、自動的に算出する。</param>
        /// <returns>ストレージ状態を表すキー、グラフデータ状態を表す値からなるディクショナリ</returns>
        public Dictionary<StorageChartKey, ChartData> CreateGuestStrageSeries(
            List<string> targetList = null, List<string> storageList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null, int samplingInterval = 0)
        {
            // Same flow as CreateHostStorageSeries, but keyed by target and storage name and
            // filtered per target.
            var retVal = new Dictionary<StorageChartKey, ChartData>();

            DateTime? tempBegin = beginDateTime;
            // Aligns the fetch start to the midnight-based grid, with the same example as
            // CreatePerformaceSeries.
            if (beginDateTime.HasValue && samplingInterval > 0)
            {
                for (DateTime timePoint = beginDateTime.Value.Date; ; timePoint += new TimeSpan(0, 0, samplingInterval))
                {
                    if (beginDateTime.Value < timePoint)
                    {
                        tempBegin = timePoint.AddSeconds(-samplingInterval);
                        break;
                    }
                }
            }
            // targetList is passed before it is filled, so a null here asks the archive for every
            // target.
            var guestStorageItems = this.Archive.GetGuestStorageTimelines(targetList, tempBegin, endDateTime);
            if (guestStorageItems == null)
            {
                return null;
            }
            // Null lists become the distinct targets and storage names seen, in first-seen order.
            if (targetList == null)
            {
                targetList = new List<string>();
                foreach (var guestStorageItem in guestStorageItems)
                {
                    if (!targetList.Contains(guestStorageItem.Target))
                    {
                        targetList.Add(guestStorageItem.Target);
                    }
                }
            }
            if (storageList == null)
            {
                storageList = new List<string>();
                foreach (var guestStorageItem in guestStorageItems)
                {
                    if (!storageList.Contains(guestStorageItem.Name))
                    {
                        storageList.Add(guestStorageItem.Name);
                    }
                }
            }

            List<DateTime> timeline = new List<DateTime>();
            foreach (var guestStorageItem in guestStorageItems)
            {
                if (!timeline.Contains(guestStorageItem.Time))
                {
                    timeline.Add(guestStorageItem.Time);
                }
            }
            timeline.Sort();
            if (timeline.Count == 0)
            {
                return retVal;
            }
            if (samplingInterval <= 0)
            {
                samplingInterval = CalculateSamplingInterval(timeline);
                if (samplingInterval <= 0)
                {
                    return retVal;
                }
            }

            // Every target is crossed with every storage name; a pair with no records still gets a
            // series of zeros.
            foreach (var target in targetList)
            {
                foreach (var storage in storageList)
                {
                    var chartKey = new StorageChartKey(target, storage);

                    var chartData = new ChartData();
                    //  初期化(XValueType なしで、最後まで実データが無いときは折線グラフが表示されないといった障害を解消する。
                    chartData.ChartSeries = new Series();
                    chartData.ChartSeries.XValueType = ChartValueType.DateTime;
                    chartData.ChartSeries.YValueType = ChartValueType.Double;
                    chartData.SamplingInterval = samplingInterval;
                    chartData.BeginTime = DateTime.MaxValue;
                    chartData.EndTime = DateTime.MinValue;
                    // Records must match both target and name; sorting by time keeps the forward
                    // walk below valid.
                    List<ArchiveDb.Storage> storages = guestStorageItems.FindAll(delegate(ArchiveDb.Storage obj) { return obj.Target == target && obj.Name == storage; });
                    storages.Sort(delegate(ArchiveDb.Storage obj1, ArchiveDb.Storage obj2) { return obj1.Time.CompareTo(obj2.Time); });


                    DateTime tempBeginTime = timeline[0].Date;
                    DateTime tempEndTime = timeline[timeline.Count - 1];
                    if (!beginDateTime.HasValue)
                    {
                        for (DateTime t = timeline[0].Date; t <= timeline[timeline.Count - 1]; t = t.AddSeconds(samplingInterval))
                        {
                            if (timeline[0] < t.AddSeconds(samplingInterval))
                            {
                                tempBeginTime = t;
                                break;
                            }
                        }
                    }
                    else
                    {
                        tempBeginTime = beginDateTime.Value;
                    }
                    if (endDateTime.HasValue)
                    {
                        tempEndTime = endDateTime.Value;
                    }

                    int index = 0;
                    // Same slot walk as CreatePerformaceSeries, with values taken as percent used
                    // from each record.
                    for (DateTime t = tempBeginTime.Date; t <= tempEndTime; t = t.AddSeconds(samplingInterval))
                    {
                        if (t <= tempBeginTime.AddSeconds(-samplingInterval))
                        {
                            continue;
                        }
                        DateTime nextTime = t.AddSeconds(samplingInterval);
                        if (chartData.BeginTime > t)
                        {
                            chartData.BeginTime = t;
                        }
                        if (chartData.EndTime < t)
                        {
                            chartData.EndTime = t;
                        }
                        double dValue = 0;
                        int counter = 0;
                        for (; index < storages.Count; index++)
                        {
                            if (t <= storages[index].Time && storages[index].Time < nextTime)
                            {
                                // Percent used as in the host method; for example, capacity 500
                                // with free space 400 gives 20.
                                dValue += 100 - 100 * ((double)storages[index].FreeSpace / storages[index].Capacity);
                                counter++;
                            }
                            else if (t <= storages[index].Time)
                            {
                                break;
                            }
                        }
                        double lValue = 0;
                        if (counter > 0)
                        {
                            lValue = dValue / counter;
                        }
                        var dp = new DataPoint();
                        dp.SetValueXY(t, lValue);
                        if (this.SeriesToolTipsFormat != null)
                        {
                            dp.ToolTip = string.Format(this.SeriesToolTipsFormat, t, lValue);
                        }
                        chartData.ChartSeries.Points.Add(dp);
                    }
                    retVal.Add(chartKey, chartData);
                }
            }
            return retVal;
        }

        /// <summary>
        /// ハードウェア状態情報のグラフ表示データを生成します。
        /// </summary>
        /// <param name="beginDateTime">取得開始日時。null値を指定すると、最も古い時刻から開始する。</param>
        /// <param name="endDateTime">取得終了日時。null値を指定すると、最も新しい時刻で終了する。</param>
        /// <param name="samplingInterval">データを間引く間隔(単位：秒)。0以下を指定すると、自動的に算出する。</param>
        /// <returns>ハードウェア状態を表すキー、グラフデータ状態を表す値からなるディクショナリ</returns>
        public Dictionary<SensorChartKey, ChartData> CreateHardwareStatusSeries(
            DateTime? beginDateTime = null, DateTime? endDateTime = null, int samplingInterval = 0)
        {
            // Builds one series per sensor group and name from hardware records grouped by
            // timestamp, using the same grid and averaging as the other methods.
            var retVal = new Dictionary<SensorChartKey, ChartData>();

            DateTime? tempBegin = beginDateTime;
            // Aligns the fetch start to the midnight-based grid, with the same example as
            // CreatePerformaceSeries.
            if (beginDateTime.HasValue && samplingInterval > 0)
            {
                for (DateTime timePoint = beginDateTime.Value.Date; ; timePoint += new TimeSpan(0, 0, samplingInterval))
                {
                    if (beginDateTime.Value < timePoint)
                    {
                        tempBegin = timePoint.AddSeconds(-samplingInterval);
                        break;
                    }
                }
            }
            // The result is read as a map from timestamp to the hardware records taken at that
            // time.
            var hardwareStatusItems = this.Archive.GetHardwareTimelines(tempBegin, endDateTime);
            if (hardwareStatusItems == null)
            {
                return null;
            }

            // Maps each group name to its sensor names. Only records with a non-empty reading
            // register a sensor, so a sensor whose readings are all empty gets no series.
            var sensorTable = new Dictionary<string, List<string>>();
            foreach (var hardwareStatusItem in hardwareStatusItems)
            {
                foreach (var item in hardwareStatusItem.Value)
                {
                    if (item.CurrentReading.Length == 0)
                    {
                        continue;
                    }
                    if (!sensorTable.ContainsKey(item.GroupName))
                    {
                        sensorTable.Add(item.GroupName, new List<string>());
                    }
                    if (!sensorTable[item.GroupName].Contains(item.Name))
                    {
                        sensorTable[item.GroupName].Add(item.Name);
                    }
                }
            }

            // The map's timestamps are collected and sorted, so the lookups below go in time
            // order.
            List<DateTime> timeline = new List<DateTime>();
            foreach (var hardwareStatusItem in hardwareStatusItems)
            {
                if (!timeline.Contains(hardwareStatusItem.Key))
                {
                    timeline.Add(hardwareStatusItem.Key);
                }
            }
            timeline.Sort();
            if (timeline.Count == 0)
            {
                return retVal;
            }
            // A positive interval comes back for a sorted timeline; the check below is a guard.
            if (samplingInterval <= 0)
            {
                samplingInterval = CalculateSamplingInterval(timeline);
                if (samplingInterval <= 0)
                {
                    return retVal;
                }
            }

            // Outer loop over groups, inner over each group's sensor names, giving one key per
            // pair.
            foreach (var sensorList in sensorTable)
            {
                foreach (var sensor in sensorList.Value)
                {
                    var chartKey = new SensorChartKey(sensorList.Key, sensor);

                    var chartData = new ChartData();
                    //  初期化(XValueType なしで、最後まで実データが無いときは折線グラフが表示されないといった障害を解消する。
                    chartData.ChartSeries = new Series();
                    chartData.ChartSeries.XValueType = ChartValueType.DateTime;
                    chartData.ChartSeries.YValueType = ChartValueType.Double;
                    chartData.SamplingInterval = samplingInterval;
                    chartData.BeginTime = DateTime.MaxValue;
                    chartData.EndTime = DateTime.MinValue;
                    // Gathers this sensor's records from every timestamp, then sorts them by each
                    // record's own Time, which is what the slot walk below compares.
                    var hardwares = new List<ArchiveDb.Hardware>();
                    foreach (var time in timeline)
                    {
                        List<ArchiveDb.Hardware> tempItem = hardwareStatusItems[time].FindAll(
                            delegate(ArchiveDb.Hardware obj)
                            {
                                return obj.GroupName == sensorList.Key && obj.Name == sensor;
                            });
                        hardwares.AddRange(tempItem);
                    }
                    hardwares.Sort(delegate(ArchiveDb.Hardware obj1, ArchiveDb.Hardware obj2) { return obj1.Time.CompareTo(obj2.Time); });


                    // Start and end are chosen as in CreatePerformaceSeries.
                    DateTime tempBeginTime = timeline[0].Date;
                    DateTime tempEndTime = timeline[timeline.Count - 1];
                    if (!beginDateTime.HasValue)
                    {
                        for (DateTime t = timeline[0].Date; t <= timeline[timeline.Count - 1]; t = t.AddSeconds(samplingInterval))
                        {
                            if (timeline[0] < t.AddSeconds(samplingInterval))
                            {
                                tempBeginTime = t;
                                break;
                            }
                        }
                    }
                    else
                    {
                        tempBeginTime = beginDateTime.Value;
                    }
                    if (endDateTime.HasValue)
                    {
                        tempEndTime = endDateTime.Value;
                    }

                    int index = 0;
                    // Emits one point per grid slot from the slot containing tempBeginTime, as in
                    // CreatePerformaceSeries.
                    for (DateTime t = tempBeginTime.Date; t <= tempEndTime; t = t.AddSeconds(samplingInterval))
                    {
                        if (t <= tempBeginTime.AddSeconds(-samplingInterval))
                        {
                            continue;
                        }
                        DateTime nextTime = t.AddSeconds(samplingInterval);
                        if (chartData.BeginTime > t)
                        {
                            chartData.BeginTime = t;
                        }
                        if (chartData.EndTime < t)
                        {
                            chartData.EndTime = t;
                        }
                        double dValue = 0;
                        int counter = 0;
                        string unit;
                        // Same single forward walk as the other methods; the unit from the reading
                        // is discarded and only the numeric value is averaged.
                        for (; index < hardwares.Count; index++)
                        {
                            if (t <= hardwares[index].Time && hardwares[index].Time < nextTime)
                            {
                                dValue += RenleZa.Utils.HardwareValueFromCurrentReading(hardwares[index].CurrentReading, out unit);
                                counter++;
                            }
                            else if (t <= hardwares[index].Time)
                            {
                                break;
                            }
                        }
                        double lValue = 0;
                        if (counter > 0)
                        {
                            lValue = dValue / counter;
                        }
                        var dp = new DataPoint();
                        dp.SetValueXY(t, lValue);
                        if (this.SeriesToolTipsFormat != null)
                        {
                            dp.ToolTip = string.Format(this.SeriesToolTipsFormat, t, lValue);
                        }
                        chartData.ChartSeries.Points.Add(dp);
                    }
                    retVal.Add(chartKey, chartData);
                }
            }
            return retVal;
        }

        /// <summary>
        /// 時刻リストに基づいて、サンプリング間隔(秒単位)を自動的に算出します。
        /// </summary>
        /// <param name="timeList">時刻リスト</param>
        /// <returns>サンプリング間隔(秒単位)</returns>
        private int CalculateSamplingInterval(List<DateTime> timeList)
        {
            // Fewer than two timestamps give no gap to measure, so 60 seconds is returned.
            if (timeList.Count >= 2)
            {
                var tempTable = new Dictionary<int, int>();
                DateTime prevTime = timeList[0];
                foreach (var t in timeList)
                {
                    // Gaps are whole seconds, truncated. The first pass compares the first time
                    // with itself, so gap 0 always gets at least one count.
                    int interval = (int)(t - prevTime).TotalSeconds;
                    if (tempTable.ContainsKey(interval))
                    {
                        tempTable[interval]++;
                    }
                    else
                    {
                        tempTable.Add(interval, 1);
                    }
                    prevTime = t;
                }
                // Sorts the counts only to find the largest one.
                var counterList = new List<int>();
                foreach (var item in tempTable.Values)
                {
                    counterList.Add(item);
                }
                counterList.Sort();
                foreach (var item in tempTable)
                {
                    // Returns the first non-zero gap that reaches the top count in enumeration
                    // order. For example, 10:00, 10:01, 10:02 and 10:04 give counts {0:1, 60:2,
                    // 120:1}, so the result is 60. For 10:00 and 10:05 the counts are {0:1,
                    // 300:1}, and the zero key is passed over, so 300 is returned.
                    if (item.Value == counterList[counterList.Count - 1] && item.Key != 0)
                    {
                        return item.Key;
                    }
                }
            }
            // Also reached when gap 0 alone holds the top count, for example when every gap
            // truncates to zero seconds.
            return 60;
        }

        /// <summary>
        /// パフォーマンスデータ状態情報のキーを表す構造体です。
        /// </summary>
        public struct PerformaceChartKey
        {
            /// <summary>
            /// 対象名を取得または設定します。
            /// </summary>
            public string Target;
            /// <summary>
            /// カウンターIDを取得または設定します。
            /// </summary>
            public ulong CounterId;
            /// <summary>
            /// インスタンス文字列を取得または設定します。
            /// </summary>
            public string Instance;

            /// <summary>
            /// PerformaceChartKeyクラスのインスタンスを初期化します。
            /// </summary>
            /// <param name="target">対象名</param>
            /// <param name="counterId">カウンターID</param>
            /// <param name="instance">インスタンス文字列</param>
            public PerformaceChartKey(string target, ulong counterId, string instance)
            {
                // Used as a dictionary key; as a struct without its own Equals, two keys are equal
                // when all three fields are equal.
                this.Target = target;
                this.CounterId = counterId;
                this.Instance = instance;
            }
        }
        /// <summary>
        /// ストレージ状態情報のキーを表す構造体です。
        /// </summary>
        public struct StorageChartKey
        {
            /// <summary>
            /// ホスト名を取得または設定します。
            /// </summary>
            public string Target;
            /// <summary>
            /// ストレージ名を取得または設定します。
            /// </summary>
            public string Name;

            /// <summary>
            /// StorageChartKeyクラスのインスタンスを初期化します。
            /// </summary>
            /// <param name="target">ホスト名</param>
            /// <param name="name">ストレージ名</param>
            public StorageChartKey(string target, string name)
            {
                // Equality is by Target and Name, so host keys with an empty Target differ only by
                // storage name.
                this.Target = target;
                this.Name = name;
            }
        }
        /// <summary>
        /// ハードウェア状態情報のキーを表す構造体です。
        /// </summary>
        public struct SensorChartKey
        {
            /// <summary>
            /// グループ名を取得または設定します。
            /// </summary>
            public string GroupName;
            /// <summary>
            /// センサー名を取得または設定します。
            /// </summary>
            public string SensorName;

            /// <summary>
            /// SensorChartKeyクラスのインスタンスを初期化します。
            /// </summary>
            /// <param name="groupName">グループ名</param>
            /// <param name="sensorName">センサー名</param>
            public SensorChartKey(string groupName, string sensorName)
            {
                // Equality is by group and sensor name, which matches how the hardware method
                // builds one key per pair.
                this.GroupName = groupName;
                this.SensorName = sensorName;
            }
        }
        /// <summary>
        /// グラフの表示に必要なデータを格納するクラスです。
        /// </summary>
        public class ChartData
        {
            /// <summary>
            /// 折れ線グラフに必要なデータを取得または設定します。
            /// </summary>
            public Series ChartSeries;
            /// <summary>
            /// サンプリング間隔を取得または設定します。
            /// </summary>
            public int SamplingInterval;
            /// <summary>
            /// 開始時間を取得または設定します。
            /// </summary>
            public DateTime BeginTime;
            /// <summary>
            /// 終了時間を取得または設定します。
            /// </summary>
            public DateTime EndTime;

            /// <summary>
            /// ChartDataクラスのインスタンスを初期化します。
            /// </summary>
            public ChartData()
            {
                // With Begin at MinValue and End at MaxValue this constructor marks an unbounded
                // range; the Create methods overwrite these fields and the series before filling
                // points.
                this.ChartSeries = new Series();
                this.SamplingInterval = 0;
                this.BeginTime = DateTime.MinValue;
                this.EndTime = DateTime.MaxValue;
            }

            /// <summary>
            /// ChartDataクラスのインスタンスを初期化します。
            /// </summary>
            /// <param name="series">折れ線グラフに必要なデータ</param>
            /// <param name="samplingInterval">サンプリング間隔</param>
            /// <param name="beginTime">開始時間</param>
            /// <param name="endTime">終了時間</param>
            public ChartData(Series series, int samplingInterval, DateTime beginTime, DateTime endTime)
            {
                // Stores the given series as passed, so the caller and this object refer to the
                // same Series.
                this.ChartSeries = series;
                this.SamplingInterval = samplingInterval;
                this.BeginTime = beginTime;
                this.EndTime = endTime;
            }
        }

        /// <summary>
        /// パフォーマンスデータをチャート描画すためのデータを生成するスレッドの
        /// 追加処理ように使用するデリゲートです。
        /// </summary>
        /// <param name="performaceChartKey"></param>
        /// <returns></returns>
        private delegate ChartData CreateChartData(PerformaceChartKey performaceChartKey);
    }
}
