/*
 * Generates one MHTML report from archive data. Create opens an archive connection chosen by the
 * connection mode, reads the targets and the comment template, then builds sheet objects that
 * share one MhtmlFile, one ChartDataCreator and the template maps. Selected sheets run three
 * passes over a single HTML string: all preprocessing, then all main processing, then all
 * postprocessing. Unselected sheets strip their sections from that string. Template placeholders
 * are then filled, the stylesheet and page are added as MHTML parts, and the archive is saved
 * under a name that does not collide with an existing file. Create holds a lock for its whole run,
 * WaitForFinished uses that lock to block, and Abort is checked between steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace CalraRa
{
    internal class ReportCreater
    {
        // 要求されたら中断するフラグ
        public bool Abort;

        // プロパティ
        private Property _Property;

        // ArchiveDbオブジェクト
        private RenleZa.ArchiveDb _ArchiveDb;

        // MhtmlFileオブジェクト
        private MhtmlFile _MhtmlFile;

        // CommentTemplateオブジェクト
        private CommentTemplate _CommentTemplate;

        // ChartDataCreatorオブジェクト
        private RenleZa.ChartDataCreator _ChartDataCreator;

        /// <summary>
        /// Create holds this lock for its whole run, so a second Create call blocks until the first
        /// returns, and WaitForFinished acquires it only to wait for that moment.
        /// </summary>
        private object _lock;

        public ReportCreater(Property property)
        {
            Abort = false;

            _Property = property;

            _ArchiveDb = null;

            _MhtmlFile = new MhtmlFile();

            _CommentTemplate = new CommentTemplate();

            _ChartDataCreator = null;

            _lock = new object();
        }

        // 作成を開始する
        // RETURN: 処理を完了したらtrue, 中断したらfalse
        public bool Create()
        {
            // 二重呼び出し防止(確認せずにロックしてしまう)
            lock (_lock)
            {
                // アーカイブDBへの接続情報生成
                Console.WriteLine(Properties.Resources.MSG_TASK_CONNECT_DB);

                // The connection mode picks the archive backend. The helper modes pass the
                // instance id, and the remote one also passes server, port and credentials. The
                // archive-server mode connects with SQL credentials and the configured command
                // timeout.
                switch (_Property.ConnectionMode)
                {
                    case Property.ConnectionType.CM_LOCAL_HELPER:
                        _ArchiveDb = new RenleZa.ArchiveDbHelper(_Property.BradenoInstanceId);
                        break;
                    case Property.ConnectionType.CM_REMOTE_HELPER:
                        _ArchiveDb = new RenleZa.ArchiveDbHelper(_Property.BradenoInstanceId, _Property.Server, _Property.HelperPort, _Property.UserMode, _Property.Password);
                        break;
                    case Property.ConnectionType.CM_ARCHIVE_SERVER:
                        _ArchiveDb = new RenleZa.ArchiveDbArchiveServer(_Property.SourceComputer, _Property.BradenoInstanceId, _Property.Server, "bradeno6_archive", _Property.User, _Property.PasswordPlain, 5, _Property.SqlCommandTimeout);
                        break;
                }
                _ChartDataCreator = new RenleZa.ChartDataCreator(_ArchiveDb);

                // ターゲット情報の取得
                List<RenleZa.ArchiveDb.Target> targetList = _ArchiveDb.GetTargets();
                // A null or empty target list is treated as failure and thrown with the backend's
                // last error text appended, so no later step runs without targets.
                if (targetList == null || targetList.Count == 0)
                {
                    // 取得失敗
                    throw new Exception(Properties.Resources.ERROR_NO_DATA + _ArchiveDb.LastErrorMessage);
                }

                // ジョブ取り消し
                if (Abort) return false;

                // タスク数算出
                int totalTaskCount = GetNumberOfTask(_Property.SheetList, targetList, _Property.VmNameList);

                // 進捗表示
                int taskCount = 0;
                // This first progress tick counts the template load. Later ticks follow each sheet
                // pass and the save, matching the total from GetNumberOfTask.
                Console.Write("({0}/{1})\r", ++taskCount, totalTaskCount);

                // コメントテンプレートファイル読込
                Console.WriteLine(Properties.Resources.MSG_TASK_LOAD_FILE, _Property.CommentTemplateFile);
                _CommentTemplate.Load(_Property.CommentTemplateFile);

                // プロパティ、スタイルとフォントの取得
                Dictionary<string, string> objectionMap = _CommentTemplate.ObjectionMap;
                Dictionary<string, string> styleMap = _CommentTemplate.StyleMap;
                System.Drawing.Font baseFont = null;
                // Font.Generic supplies only a font family and the size 1.0 is fixed. Only
                // SheetSummary receives this font, and it gets null when the key is absent.
                if (styleMap.ContainsKey("Font.Generic"))
                {
                    baseFont = new System.Drawing.Font(styleMap["Font.Generic"], 1.0f);
                }

                // 出力間隔
                int sampling = _Property.SamplingInterval;
                // A zero or negative configured interval means automatic, so the interval is
                // derived from the length of the report period.
                if (sampling <= 0)
                {
                    sampling = CalculateSamplingInterval(_Property.PeriodBegin, _Property.PeriodEnd);
                }

                // ジョブ取り消し
                if (Abort) return false;

                // シートクラスを生成
                List<Sheet> taskSheets = new List<Sheet>();
                List<Sheet> notTaskSheets = new List<Sheet>();

                // A null sheet list selects every sheet. Each sheet type goes either into
                // taskSheets or into notTaskSheets, whose members only run Remove so that their
                // template sections disappear from the output.
                if (_Property.SheetList == null || _Property.SheetList.Contains("Summary"))
                {
                    taskSheets.Add(
                        new SheetSummary(_MhtmlFile, _ChartDataCreator, _Property, objectionMap, styleMap, targetList, sampling, baseFont)
                    );
                }
                else
                {
                    notTaskSheets.Add(
                        new SheetSummary(_MhtmlFile, _ChartDataCreator, _Property, objectionMap, styleMap, targetList, sampling, baseFont)
                    );
                }
                if (_Property.SheetList == null || _Property.SheetList.Contains("VmList"))
                {
                    taskSheets.Add(
                        new SheetVmList(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap)
                    );
                }
                else
                {
                    notTaskSheets.Add(
                        new SheetVmList(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap)
                    );
                }
                if (_Property.SheetList == null || _Property.SheetList.Contains("System"))
                {
                    taskSheets.Add(
                        new SheetSystem(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap)
                    );
                }
                else
                {
                    notTaskSheets.Add(
                        new SheetSystem(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap)
                    );
                }
                if (_Property.SheetList == null || _Property.SheetList.Contains("Hardware"))
                {
                    taskSheets.Add(
                        new SheetHardware(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap)
                    );
                }
                else
                {
                    notTaskSheets.Add(
                        new SheetHardware(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap)
                    );
                }
                bool isAddedSheetPerformance = false;
                if (_Property.SheetList == null || _Property.SheetList.Contains("Performance"))
                {
                    foreach (RenleZa.ArchiveDb.Target target in targetList)
                    {
                        // An empty target Name marks the host target, which gets a Performance
                        // sheet whatever the VM filter says. A null VM list selects every target,
                        // and each matching target gets its own sheet.
                        if (target.Name.Length == 0 || _Property.VmNameList == null || _Property.VmNameList.Contains(target.Name))
                        {
                            taskSheets.Add(
                                new SheetPerformance(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap, target, _Property.CounterGroupList, sampling)
                            );
                            isAddedSheetPerformance = true;
                        }
                    }
                }
                // When no target qualified, a placeholder with an empty Target goes to
                // notTaskSheets so that the Performance section is still removed from the
                // template.
                if (isAddedSheetPerformance == false)
                {
                    notTaskSheets.Add(
                        new SheetPerformance(_MhtmlFile, _ChartDataCreator, objectionMap, styleMap, new RenleZa.ArchiveDb.Target(), _Property.CounterGroupList, sampling)
                    );
                }

                string html = Properties.Resources.template_main;

                string style = Properties.Resources.template_style;

                // ジョブ取り消し
                if (Abort) return false;

                // 前処理
                foreach (Sheet sheet in taskSheets)
                {
                    Console.Write("({0}/{1})\r", ++taskCount, totalTaskCount);
                    Console.WriteLine(Properties.Resources.MSG_TASK_SHEET_PREPROCESSING, sheet.Name);

                    // Every sheet preprocesses before any sheet edits the HTML, and each pass
                    // finishes for all sheets before the next begins. Mainprocessing and
                    // Postprocessing edit the shared html in taskSheets order, so that list order
                    // decides the order of inserted content.
                    sheet.Preprocessing(_Property.PeriodBegin, _Property.PeriodEnd);

                    // ジョブ取り消し
                    if (Abort) return false;
                }

                // コンテンツ編集
                foreach (Sheet sheet in taskSheets)
                {
                    Console.Write("({0}/{1})\r", ++taskCount, totalTaskCount);
                    Console.WriteLine(Properties.Resources.MSG_TASK_SHEET_MAINPROCESSING, sheet.Name);

                    sheet.Mainprocessing(ref html);

                    // ジョブ取り消し
                    if (Abort) return false;
                }

                // 後処理
                foreach (Sheet sheet in taskSheets)
                {
                    Console.Write("({0}/{1})\r", ++taskCount, totalTaskCount);
                    Console.WriteLine(Properties.Resources.MSG_TASK_SHEET_POSTPROCESSING, sheet.Name);

                    sheet.Postprocessing(ref html);

                    // ジョブ取り消し
                    if (Abort) return false;
                }
                // Removal runs on the same html string, after every postprocessing pass has
                // finished.
                foreach (Sheet sheet in notTaskSheets)
                {
                    sheet.Remove(ref html);

                    // ジョブ取り消し
                    if (Abort) return false;
                }

                // プロパティ置換
                foreach (KeyValuePair<string, string> objection in objectionMap)
                {
                    style = style.Replace("/*[" + objection.Key + "]*/", objection.Value);
                }
                foreach (KeyValuePair<string, string> style2 in styleMap)
                {
                    style = style.Replace("/*[" + style2.Key + "]*/", style2.Value);
                }

                // スタイルシート
                {
                    // GetRandomFileName yields only a file name, so the CSS is written to the
                    // working directory, registered as a text/css part, then deleted from disk.
                    // That name is then published as the StyleSheet placeholder for the page.
                    string filePath = Path.GetRandomFileName();
                    StreamWriter htmlFile = new StreamWriter(filePath, false, Encoding.UTF8);
                    htmlFile.Write(style);
                    htmlFile.Close();
                    _MhtmlFile.Add(filePath, "text/css");
                    File.Delete(filePath);
                    // Dictionary.Add throws if the template already defines StyleSheet, and the
                    // same holds for the two header keys added below.
                    objectionMap.Add("StyleSheet", filePath);
                }

                // ホストの日本語ディスプレイ名取得
                string hostname = "";
                {
                    DateTime start = _Property.PeriodBegin;
                    DateTime end = _Property.PeriodEnd;

                    {
                        // Targets are read from the archive again. The display name of the last
                        // target with an empty Name becomes the host name; it stays empty when
                        // there is no such target or the call returns null.
                        List<RenleZa.ArchiveDb.Target> targets = _ChartDataCreator.Archive.GetTargets();

                        if (targets != null)
                        {
                            foreach (var target in targets)
                            {
                                if (target.Name.Length == 0)
                                {
                                    hostname = target.DisplayName;
                                }
                            }
                        }
                    }
                    objectionMap.Add("Header.HostName", hostname);
                    // Both dates use the yyyy/MM/dd pattern and are joined by a full-width tilde.
                    objectionMap.Add("Header.Period", string.Format("{0:yyyy/MM/dd}～{1:yyyy/MM/dd}", start, end));
                }

                // プロパティ置換
                foreach (KeyValuePair<string, string> objection in objectionMap)
                {
                    // Page placeholders have the form <![CDATA[key]]>. Objection values are
                    // inserted as given, while style values first pass through
                    // MhtmlFile.ToEscapeString.
                    html = html.Replace("<![CDATA[" + objection.Key + "]]>", objection.Value);
                }
                foreach (KeyValuePair<string, string> style2 in styleMap)
                {
                    html = html.Replace("<![CDATA[" + style2.Key + "]]>", MhtmlFile.ToEscapeString(style2.Value));
                }

                // ジョブ取り消し
                if (Abort) return false;

                // レポートファイルを保存する
                {
                    // The finished page is written, added as the text/html part and deleted in the
                    // same way as the stylesheet, after the CSS and the sheet images were
                    // registered.
                    string filePath = Path.GetRandomFileName();
                    StreamWriter htmlFile = new StreamWriter(filePath, false, Encoding.UTF8);
                    htmlFile.Write(html);
                    htmlFile.Close();
                    _MhtmlFile.Add(filePath, "text/html");
                    File.Delete(filePath);

                    // ファイルが重複しないファイル名を生成する
                    string htmlFilePath = null;
                    // The loop tries VmReport_ followed by the begin date as yyyyMMdd and .mhtml
                    // first, then adds (2), (3) and so on. It stops at the first name not present
                    // in the output directory, so with the plain name and (2) already taken, the
                    // report is saved with (3).
                    for (int i = 1; ; ++i)
                    {
                        htmlFilePath = Path.Combine(_Property.OutputDirectory, string.Format("VmReport_{0:yyyyMMdd}{1}.mhtml", _Property.PeriodBegin, (i == 1) ? "" : "(" + i + ")"));
                        if (!File.Exists(htmlFilePath)) break;
                    }
                    Console.Write("({0}/{1})\r", ++taskCount, totalTaskCount);
                    Console.WriteLine(Properties.Resources.MSG_TASK_SAVE_REPORT, htmlFilePath);

                    _MhtmlFile.Save(htmlFilePath);
                }

                return true;
            }
        }

        // 待機
        public void WaitForFinished()
        {
            // The empty lock body only waits: it returns once no Create call holds _lock.
            lock (_lock)
            {
            }
        }

        // ジョブ数を算出する
        // RETURN: ジョブ数
        private int GetNumberOfTask(List<string> sheetNameList, List<RenleZa.ArchiveDb.Target> targetList, List<string> vmNameList)
        {
            // The count is one for the template load, three per selected sheet (preprocess, main,
            // post), three per Performance target passing the same filter as Create, and one for
            // the save. Removed sheets add nothing. Example: all sheets selected with two
            // qualifying targets gives 1 + 4×3 + 2×3 + 1 = 20.
            int number = 0;

            // コメントテンプレートファイル読込
            number += 1;

            // シート処理
            if (sheetNameList == null || sheetNameList.Contains("Summary"))
            {
                number += 3;
            }
            if (sheetNameList == null || sheetNameList.Contains("VmList"))
            {
                number += 3;
            }
            if (sheetNameList == null || sheetNameList.Contains("System"))
            {
                number += 3;
            }
            if (sheetNameList == null || sheetNameList.Contains("Hardware"))
            {
                number += 3;
            }
            if (sheetNameList == null || sheetNameList.Contains("Performance"))
            {
                foreach (RenleZa.ArchiveDb.Target target in targetList)
                {
                    if (target.Name.Length == 0 || _Property.VmNameList == null || _Property.VmNameList.Contains(target.Name))
                    {
                        number += 3;
                    }
                }
            }

            // レポートファイル保存
            number += 1;

            return number;
        }

        // サンプリング間隔を算出する
        // PARAM: beginDateTime 開始時刻
        // PARAM: endDateTime 終了時刻
        // RETURN: サンプリング間隔(秒)
        private int CalculateSamplingInterval(DateTime beginDateTime, DateTime endDateTime)
        {
            // Picks the first candidate interval, in minutes, that gives fewer than 200 samples
            // over the period, and returns it in seconds. Example: a 7-day period is 10080
            // minutes; an interval of 30 gives 336 samples, 60 gives 168, so 3600 is returned. A
            // zero or negative period already passes at 1 and returns 60.
            TimeSpan term = endDateTime - beginDateTime;

            int[] intervals = new int[] {
                1, 2, 5, 10, 15, 30, 60, 120, 240, 360, 720, 1440, 2880,
            };
            foreach (int interval in intervals)
            {
                if (term.TotalMinutes / interval < 200)
                {
                    return interval * 60;
                }
            }

            // When even 2880 minutes per sample gives 200 or more samples, the interval falls back
            // to 10080 minutes, returned as 604800 seconds.
            return 10080 * 60;
        }
    }
}
