/*
 * Renders the hardware health section of the report. Preprocessing reads the hardware readings
 * recorded at the end of the period, groups them by group name and sorts each group by sensor
 * name. Mainprocessing then embeds five status icons as MHTML parts and expands a row template
 * found between comment markers into one block per group, with the groups in PRIORITY_GROUP_LIST
 * first. It also adds a menu entry. Remove deletes the whole section when this sheet is not
 * selected, and Postprocessing does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CalraRa
{
    internal class SheetHardware : Sheet
    {
        // MhtmlFileオブジェクト
        private MhtmlFile _MhtmlFile;

        // ChartDataCreatorオブジェクト
        private RenleZa.ChartDataCreator _ChartDataCreator;

        // プロパティリスト
        private Dictionary<string, string> _ObjectionMap;

        // スタイルリスト
        private Dictionary<string, string> _StyleMap;

        // ハードウェアリスト
        private Dictionary<string, List<Hardware>> _HardwareMap;

        // ファイルをMHTML形式に格納し、HTMLから参照するファイル名
        private string _FilePathNormal;
        /// <summary>
        /// These paths are assigned in Mainprocessing and the rows use only their file names, so
        /// AddHardwareList has to run after they are set.
        /// </summary>
        private string _FilePathWarning;
        private string _FilePathError;
        private string _FilePathUnknown;
        private string _FilePathTransparency;

        // 優先順位の高いグループ一覧
        private List<string> PRIORITY_GROUP_LIST = new List<string>
        {
            "プロセッサ",
            "メモリ",
            "ストレージ",
            "電源",
            "温度",
            "ファン",
            "システム",
            "電圧",
        };

        // ハードウェア情報
        private struct Hardware
        {
            // グループ名
            public string GroupName;

            // 名称
            public string Name;

            // 状態
            public string State;

            // 現在値
            //  : 温度；（摂氏）　１８摂氏
            //  : 電圧；（ボルト）　１２ボルト
            //  : 電流；（アンペア）　最大値まで０アンペア
            //  : ファン；（rpm）　最大値まで０rpm
            //  : 電源装置；電力消費（ワット）　１１３ワット
            public string CurrentReading;

            public Hardware(RenleZa.ArchiveDb.Hardware hardware)
            {
                GroupName = hardware.GroupName;
                Name = hardware.Name;
                State = hardware.State;
                CurrentReading = hardware.CurrentReading;
            }

            public Hardware(string groupName, string name, string displayHealthState, string currentReading)
            {
                GroupName = groupName;
                Name = name;
                State = displayHealthState;
                CurrentReading = currentReading;
            }
        }

        public SheetHardware(MhtmlFile mhtmlFile, RenleZa.ChartDataCreator chartDataCreator, Dictionary<string, string> objectionMap, Dictionary<string, string> styleMap)
        {
            _MhtmlFile = mhtmlFile;
            _ChartDataCreator = chartDataCreator;
            _ObjectionMap = objectionMap;
            _StyleMap = styleMap;
            _HardwareMap = new Dictionary<string, List<Hardware>>();
            _FilePathNormal = null;
            _FilePathWarning = null;
            _FilePathError = null;
            _FilePathUnknown = null;
            _FilePathTransparency = null;
            // The menu label also serves as the sheet Name shown in progress messages; it is empty
            // when the template lacks Menu.Hardware.
            Name = (objectionMap.ContainsKey("Menu.Hardware")) ? objectionMap["Menu.Hardware"] : "";
        }

        public override void Preprocessing(DateTime beginDateTime, DateTime endDateTime)
        {
            // ハードウェアリストを取得
            List<RenleZa.ArchiveDb.Hardware> hardwareList = _ChartDataCreator.Archive.GetHardwareLastTime(endDateTime);
            // A null list leaves the map empty, so Mainprocessing emits no rows but still adds the
            // icons and the menu entry.
            if (hardwareList == null)
            {
                return;
            }

            // ヘルスグループ別に仕分けする
            foreach (RenleZa.ArchiveDb.Hardware hardware in hardwareList)
            {
                // A group's list is created only together with its first record, so no list in the
                // map is ever empty, which AddHardwareList relies on.
                if (!_HardwareMap.ContainsKey(hardware.GroupName))
                {
                    _HardwareMap.Add(hardware.GroupName, new List<Hardware>());
                }
                _HardwareMap[hardware.GroupName].Add(new Hardware(hardware));
            }

            // ハードウェア名でソートする
            foreach (KeyValuePair<string, List<Hardware>> pair in _HardwareMap)
            {
                // Sorting uses string.CompareTo, a culture-sensitive comparison, so the rows
                // within a group follow the current culture's ordering of sensor names.
                pair.Value.Sort(delegate (Hardware obj1, Hardware obj2)
                {
                    return obj1.Name.CompareTo(obj2.Name);
                });
            }
        }

        // コンテンツ編集
        public override void Mainprocessing(ref string html)
        {
            // 画像
            _FilePathNormal = Path.GetTempFileName();
            // GetTempFileName creates an empty unique file. Each file is overwritten with its PNG
            // resource, added as an image/png part and then deleted, which leaves only the names
            // for the rows to reference.
            _FilePathWarning = Path.GetTempFileName();
            _FilePathError = Path.GetTempFileName();
            _FilePathUnknown = Path.GetTempFileName();
            _FilePathTransparency = Path.GetTempFileName();
            Properties.Resources.Image_Normal.Save(_FilePathNormal, ImageFormat.Png);
            Properties.Resources.Image_Warning.Save(_FilePathWarning, ImageFormat.Png);
            Properties.Resources.Image_Error.Save(_FilePathError, ImageFormat.Png);
            Properties.Resources.Image_Unknown.Save(_FilePathUnknown, ImageFormat.Png);
            Properties.Resources.Image_Transparency.Save(_FilePathTransparency, ImageFormat.Png);
            _MhtmlFile.Add(_FilePathNormal, "image/png");
            _MhtmlFile.Add(_FilePathWarning, "image/png");
            _MhtmlFile.Add(_FilePathError, "image/png");
            _MhtmlFile.Add(_FilePathUnknown, "image/png");
            _MhtmlFile.Add(_FilePathTransparency, "image/png");
            File.Delete(_FilePathNormal);
            File.Delete(_FilePathWarning);
            File.Delete(_FilePathError);
            File.Delete(_FilePathUnknown);
            File.Delete(_FilePathTransparency);

            // ハードウェアのヘルス状態一覧
            Match match1 = Regex.Match(html, @"<!-- Hardware.Table.Row.Format.Begin(.*)Hardware.Table.Row.Format.End -->", RegexOptions.Singleline);
            // The pattern is Singleline and greedy, so the capture spans from the first row-format
            // Begin marker to the last End marker. Without a match, both the table and the menu
            // entry are skipped.
            if (!match1.Success)
            {
                return;
            }
            string tableRowFormat = match1.Groups[1].Value;
            StringBuilder hardwareInfo = new StringBuilder();

            // 優先順位の高いグループを先にする
            foreach (string priorityGroupName in PRIORITY_GROUP_LIST)
            {
                // Priority groups come first, in list order and only when present; the remaining
                // groups follow in the dictionary's enumeration order.
                if (_HardwareMap.ContainsKey(priorityGroupName))
                {
                    AddHardwareList(_HardwareMap[priorityGroupName], tableRowFormat, ref hardwareInfo);
                }
            }
            foreach (KeyValuePair<string, List<Hardware>> pair in _HardwareMap)
            {
                if (!PRIORITY_GROUP_LIST.Contains(pair.Key))
                {
                    AddHardwareList(pair.Value, tableRowFormat, ref hardwareInfo);
                }
            }

            // The rows go right after the template block, and the template block itself stays in
            // the page.
            html = html.Insert(match1.Index + match1.Length, hardwareInfo.ToString());

            // 目次
            Match match2 = Regex.Match(html, @"<!-- Menu.Item.Begin(.*)Menu.Item.End -->", RegexOptions.Singleline);
            if (match2.Success)
            {
                string body = match2.Groups[1].Value.Replace("<![CDATA[Menu.Item]]>", MhtmlFile.ToEscapeString("Hardware")).Replace("<![CDATA[Menu.Item.Label]]>", (_ObjectionMap.ContainsKey("Menu.Hardware")) ? _ObjectionMap["Menu.Hardware"] : "");
                // Inserting at the start of the menu template keeps the template in place. Each
                // sheet's entry therefore lands after the entries inserted before it, so the menu
                // follows the order in which the sheets are processed.
                html = html.Insert(match2.Index, body);
            }
        }

        public override void Postprocessing(ref string html)
        {
        }

        // このシートの項目を全て削除する
        public override void Remove(ref string html)
        {
            // ハードウェアのヘルス状態一覧
            Match match1 = Regex.Match(html, @"<!-- HARDWARE_BEGIN -->(.*)<!-- HARDWARE_END -->", RegexOptions.Singleline);
            if (!match1.Success)
            {
                return;
            }
            // Remove uses different markers from Mainprocessing and deletes everything from the
            // HARDWARE_BEGIN comment through the HARDWARE_END comment, both included. Without
            // those markers the page is left unchanged.
            html = html.Remove(match1.Index, match1.Length);
        }

        private void AddHardwareList(List<Hardware> hardwareList, string rowFormat, ref StringBuilder hardwareInfo)
        {
            // The list must not be empty, because hardwareHtml starts as null and is first
            // assigned for the first record.
            string hardwareHtml = null;

            int i = 0;
            foreach (Hardware hardware in hardwareList)
            {
                // Only the first row of a group gets an empty group style value, and later rows
                // get none. Each new row is appended to hardwareHtml and the replacements below
                // run over the whole accumulated string. Earlier rows have no placeholders left,
                // so only the new row changes.
                if (i == 0)
                {
                    hardwareHtml = rowFormat.Replace("<![CDATA[Hardware.Table.Row.Group.Style]]>", MhtmlFile.ToEscapeString(""));
                }
                else
                {
                    hardwareHtml += rowFormat.Replace("<![CDATA[Hardware.Table.Row.Group.Style]]>", MhtmlFile.ToEscapeString("none"));
                }
                string filePath = "";
                // The Japanese labels and Green, Yellow, Red or Unknown, capitalized or
                // lower-case, pick the matching icon; any other state gets the transparent image.
                switch (hardware.State)
                {
                    case "標準":
                    case "Green":
                    case "green":
                        filePath = _FilePathNormal;
                        break;
                    case "警告":
                    case "Yellow":
                    case "yellow":
                        filePath = _FilePathWarning;
                        break;
                    case "アラート":
                    case "Red":
                    case "red":
                        filePath = _FilePathError;
                        break;
                    case "不明":
                    case "Unknown":
                    case "unknown":
                        filePath = _FilePathUnknown;
                        break;
                    default:
                        filePath = _FilePathTransparency;
                        break;
                }

                hardwareHtml = hardwareHtml
                    .Replace("<![CDATA[Hardware.Table.Row.Group]]>", MhtmlFile.ToEscapeString(hardware.GroupName))
                    .Replace("<![CDATA[Hardware.Table.Row.Sensor]]>", MhtmlFile.ToEscapeString(hardware.Name))
                    .Replace("<![CDATA[Hardware.Table.Row.Status.Image.Label]]>", MhtmlFile.ToEscapeString(hardware.State))
                    .Replace("<![CDATA[Hardware.Table.Row.Status.Image]]>", MhtmlFile.ToEscapeString(Path.GetFileName(filePath)))
                    .Replace("<![CDATA[Hardware.Table.Row.Status]]>", MhtmlFile.ToEscapeString(hardware.State))
                    .Replace("<![CDATA[Hardware.Table.Row.ReadValue]]>", MhtmlFile.ToEscapeString(hardware.CurrentReading))
                    ;

                ++i;
            }
            // The row-span placeholder is filled once for the whole group with its record count;
            // for example, a group of three sensors puts 3 into every row's placeholder.
            hardwareHtml = hardwareHtml.Replace("<![CDATA[Hardware.Table.Row.Group.Rowspan]]>", MhtmlFile.ToEscapeString(Convert.ToString(hardwareList.Count)));

            hardwareInfo.Append(hardwareHtml);
        }
    }
}
