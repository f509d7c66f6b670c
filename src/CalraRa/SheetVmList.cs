/*
 * Builds the VM list sheet. Preprocessing reads the latest inventory up to the end of the range,
 * turns each VM's properties into a VmInformation record and sorts the records by name.
 * Mainprocessing adds the VM count to the shared replacement map, renders one table row per VM
 * from the row template found in the page, and inserts a menu entry. Remove cuts the VM list block
 * out instead, and Postprocessing does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RenleZa;
using static RenleZa.ArchiveDb;

namespace CalraRa
{
    /// <summary>
    /// シート [VMList] を操作するクラスです。
    /// </summary>
    internal class SheetVmList : Sheet
    {
        //
        // フィールド
        //
        private MhtmlFile _MhtmlFile;                       // MHTML操作オブジェクト
        private ChartDataCreator _ChartDataCreator;         // グラフデータ生成オブジェクト
        /// <summary>
        /// Shared with the template: it supplies the status formats and the menu label, and
        /// receives VMList.VMCount.
        /// </summary>
        private Dictionary<string, string> _ObjectionMap;   // 置換マップ
        private Dictionary<string, string> _StyleMap;       // スタイルマップ
        //
        // プライベート構造体
        //
        private class VmInformation
        {
            /// <summary>
            /// Strings start empty and times start null, so every row placeholder gets a value even
            /// when a property is missing from the inventory.
            /// </summary>
            public string Name;
            public string Status;
            public DateTime? PowerOnTime;
            public DateTime? SuspendedTime;
            public string Os;
            public string Cpu;
            public string Memory;
            public string Storage;
            public string Ip;
            public VmInformation()
            {
                Name = "";
                Status = "";
                PowerOnTime = null;
                SuspendedTime = null;
                Os = "";
                Cpu = "";
                Memory = "";
                Storage = "";
                Ip = "";
            }
        } // class VmInformation
        /// <summary>
        /// Filled and sorted by Preprocessing, then read by Mainprocessing; it stays empty if no
        /// inventory is found.
        /// </summary>
        private List<VmInformation> _VmInformationList;     // 出力VM情報リスト
        //
        // パブリック メソッド
        //
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SheetVmList(MhtmlFile mhtmlFile, ChartDataCreator chartDataCreator, Dictionary<string, string> objectionMap, Dictionary<string, string> styleMap)
            : base()
        {
            this._MhtmlFile = mhtmlFile;
            this._ChartDataCreator = chartDataCreator;
            this._ObjectionMap = objectionMap;
            this._StyleMap = styleMap;
            this._VmInformationList = new List<VmInformation>();
            // The sheet's output name is the Menu.VMList label, or empty when the map lacks that
            // key.
            this.Name = objectionMap.ContainsKey("Menu.VMList") ? objectionMap["Menu.VMList"] : "";
        }
        /// <summary>
        /// 基本データ等の読み込み、変換を事前に行います。
        /// </summary>
        /// <param name="beginDateTime">表示範囲開始日時</param>
        /// <param name="endDateTime">表示範囲終了日時</param>
        public override void Preprocessing(DateTime beginDateTime, DateTime endDateTime)
        {
            Dictionary<string, Dictionary<string, Inventory>> mors;
            
            // 各VM情報を収集
            mors = _ChartDataCreator.Archive.GetInventoryLastTime(null, endDateTime);
            if (mors == null) return;
            foreach (string mor in mors.Keys)
            {
                if (mor == "") continue;	// ホスト情報は除外

                VmInformation vmInformation = new VmInformation();
                foreach (Inventory inventory in mors[mor].Values)
                {
                    // The OS does not depend on the order properties arrive in:
                    // guest.guestFullName always overwrites, while config.guestFullName only fills
                    // an empty value.
                    switch (inventory.PropertyName)
                    {
                        case "config.name": vmInformation.Name = inventory.Value; break;
                        case "runtime.powerState":
                            // The power state is kept as its raw code; Mainprocessing maps codes
                            // 0, 1 and 2 to status formats.
                            vmInformation.Status = inventory.Value;
                            break;
                        case "runtime.bootTime":
                            // Boot and suspend times arrive as unsigned time_t numbers and are
                            // converted through Utils; a non-numeric value makes Parse throw.
                            vmInformation.PowerOnTime = Utils.ToDateTimeFromTime_t(UInt64.Parse(inventory.Value));
                            break;
                        case "runtime.suspendTime":
                            vmInformation.SuspendedTime = Utils.ToDateTimeFromTime_t(UInt64.Parse(inventory.Value));
                            break;
                        case "config.guestFullName":
                            if ((vmInformation.Os == null) || (vmInformation.Os.Length == 0))
                                vmInformation.Os = inventory.Value;
                            break;
                        case "guest.guestFullName":
                            vmInformation.Os = inventory.Value;
                            break;
                        case "config.numCpu": vmInformation.Cpu = inventory.Value; break;
                        case "config.memorySizeMB":
                            // Example: 4096 becomes "4096 MB". Parsing as Int32 rejects any value
                            // that is not an integer.
                            vmInformation.Memory = Convert.ToString(Int32.Parse(inventory.Value)) + " MB";
                            break;
                        case "storage.committed":
                            // The committed byte count is formatted by Utils with an automatic SI
                            // prefix and the pattern "0.00", then gets a B suffix.
                            vmInformation.Storage = String.Concat(Utils.ToStringWithSiPrefix(Double.Parse(inventory.Value), Utils.SiPrefix.SP_AUTO, "0.00"), "B");
                            break;
                        default:
                            // Every property matching guest.net.N.ipAddress.M adds one address.
                            // Addresses are joined with a comma and a space in enumeration order,
                            // so two matches give "first, second".
                            if (Regex.IsMatch(inventory.PropertyName, @"guest\.net\.[0-9]+\.ipAddress\.[0-9]+"))
                            {
                                if ((vmInformation.Ip == null) || (vmInformation.Ip.Length == 0))
                                    vmInformation.Ip = "";
                                else
                                    vmInformation.Ip += ", ";
                                vmInformation.Ip += inventory.Value;
                            }
                            break;
                    } // switch
                } // foreach
                this._VmInformationList.Add(vmInformation);
            } // foreach

            // Sorted by Name with string.CompareTo, which compares using the current culture.
            this._VmInformationList.Sort((obj1, obj2) => obj1.Name.CompareTo(obj2.Name));
        }
        /// <summary>
        /// 事前処理で読み込んだ、基本データ等から必要な情報を抽出し、またデータを追加し、出力文字列を生成します。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public override void Mainprocessing(ref string html)
        {
            // 基本データ等の埋め込み

            // VM数
            this._ObjectionMap.Add("VMList.VMCount", Convert.ToString(this._VmInformationList.Count));

            // 一覧テーブル生成
            Match matchTable = Regex.Match(html, @"<!-- VMList.Table.Row.Format.Begin(.*)VMList.Table.Row.Format.End -->", RegexOptions.Singleline);
            // Without the row template the method stops here: VMList.VMCount has already been
            // added, but no rows and no menu entry are inserted.
            if (!matchTable.Success) return;
            string rowTemplate = matchTable.Groups[1].Value;
            StringBuilder table = new StringBuilder();
            foreach (VmInformation vmInformation in this._VmInformationList)
            {
                string statusObjection = "";
                switch (vmInformation.Status)
                {
                    // Codes 0, 1 and 2 choose a format key. Any other code leaves the key empty,
                    // so the status cell stays blank unless the map holds an empty key.
                    case "0":
                        statusObjection = "VMList.Format.Status.PowerOff";
                        break;
                    case "1":
                        statusObjection = "VMList.Format.Status.PowerOn";
                        break;
                    case "2":
                        statusObjection = "VMList.Format.Status.Suspended";
                        break;
                    default:
                        break;
                }
                string status = "";
                // The format receives the boot time for code 1 and the suspend time for every
                // other code, which means power-off rows get SuspendedTime, possibly null.
                if (this._ObjectionMap.ContainsKey(statusObjection))
                    status = String.Format(this._ObjectionMap[statusObjection], vmInformation.Status == "1" ? vmInformation.PowerOnTime : vmInformation.SuspendedTime);
                
                // Every cell except status passes through MhtmlFile.ToEscapeString; the status
                // text is inserted exactly as formatted from the map.
                string row = rowTemplate
                    .Replace("<![CDATA[VMList.Table.Row.Name]]>", MhtmlFile.ToEscapeString(vmInformation.Name))
                    .Replace("<![CDATA[VMList.Table.Row.Status]]>", status)
                    .Replace("<![CDATA[VMList.Table.Row.OS]]>", MhtmlFile.ToEscapeString(vmInformation.Os))
                    .Replace("<![CDATA[VMList.Table.Row.CPU]]>", MhtmlFile.ToEscapeString(vmInformation.Cpu))
                    .Replace("<![CDATA[VMList.Table.Row.Memory]]>", MhtmlFile.ToEscapeString(vmInformation.Memory))
                    .Replace("<![CDATA[VMList.Table.Row.Storage]]>", MhtmlFile.ToEscapeString(vmInformation.Storage))
                    .Replace("<![CDATA[VMList.Table.Row.IP]]>", MhtmlFile.ToEscapeString(vmInformation.Ip));
                table.Append(row);
            } // foreach
            // Rows are inserted right after the template block, so the template stays in place
            // ahead of them.
            html = html.Insert(matchTable.Index + matchTable.Length, table.ToString());

            // メニューを挿入
            Match matchMenu = Regex.Match(html, @"<!-- Menu.Item.Begin(.*)Menu.Item.End -->", RegexOptions.Singleline);
            if (matchMenu.Success)
            {
                // As in the other sheets, the filled menu item goes in front of the
                // Menu.Item.Begin marker, so the template remains for later sheets.
                string menu = matchMenu.Groups[1].Value
                    .Replace("<![CDATA[Menu.Item]]>", MhtmlFile.ToEscapeString("VMList"))
                    .Replace("<![CDATA[Menu.Item.Label]]>", this._ObjectionMap.ContainsKey("Menu.VMList") ? this._ObjectionMap["Menu.VMList"] : "");
                html = html.Insert(matchMenu.Index, menu);
            }
        }
        /// <summary>
        /// 事後処理を行います。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public override void Postprocessing(ref string html)
        {
            // 特に処理なし
        }
        /// <summary>
        /// 必要のない行の削除を行います。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public override void Remove(ref string html)
        {
            // Removes everything from the first VMLIST_BEGIN to the last VMLIST_END, markers
            // included; if they are missing, the page is left unchanged.
            Match match = Regex.Match(html, @"<!-- VMLIST_BEGIN -->(.*)<!-- VMLIST_END -->", RegexOptions.Singleline);
            if (!match.Success) return;
            html = html.Remove(match.Index, match.Length);
        }
    } // class SheetVmList
}
