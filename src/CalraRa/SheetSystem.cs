/*
 * Renders the system tab: Preprocessing loads the latest inventory key/value map up to the end
 * time, and Mainprocessing turns the fixed ITEMS table into HTML rows from a row template plus a
 * menu entry. Each Item maps a label key in the display-string map and one or more inventory keys,
 * which may hold an index placeholder, to display text through a converter. Items marked as
 * multiple are repeated with index 0, 1, 2… until a lookup yields nothing, and items with children
 * become row groups whose label cell spans all child rows. Nothing is rendered unless
 * Preprocessing found inventory data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using RenleZa;
using static RenleZa.ArchiveDb;

namespace CalraRa
{
    /// <summary>
    /// システム情報シートクラス
    /// </summary>
    class SheetSystem : Sheet
    {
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
        /// <summary>インベントリ情報</summary>
        private Dictionary<string, Inventory> _InventoryMap;


        //==========================================================================
        // インベントリ情報
        //==========================================================================
        private List<Item> ITEMS = new List<Item>()
        {
            new Item("System.Table.Row.HostName.Label", 
                "config.name"),
            // バージョン情報
            new Item("System.Table.Row.Version.Label",
                new List<string>(){
                    "config.product.name",
                    "config.product.version",
                },
                "{0} {1}"),
            new Item("System.Table.Row.Vendor.Label",
                "hardware.vendor"),
            new Item("System.Table.Row.Model.Label",
                "hardware.model"),
            new Item("System.Table.Row.CPU.Label",
                new List<string>(){
                "hardware.cpuModel",
                "hardware.numCpuPkgs",
                "hardware.numCpuCores",
                "hardware.numCpuThreads"
                },
                "{0}<br/>({1}/{2}/{3})"),
            new Item("System.Table.Row.Memory.Label",
                new List<string>(){
                    "hardware.memorySize",
                },
                (values, inventoryMap, index) =>
                {
                    // Memory size: an empty or non-numeric value gives an empty cell; otherwise
                    // the number is formatted with an automatic SI prefix and suffixed with "B".
                    double memsize;
                    if ((values.Count <= 0) || (!Double.TryParse(values[0], out memsize)))
                    {
                        return "";
                    }
                    return Utils.ToStringWithSiPrefix(memsize, Utils.SiPrefix.SP_AUTO, "0") + "B";
                }),
            new Item("System.Table.Row.Network.PNIC.Label", 
                null,
                new List<Item>()
                {
                    new Item("System.Table.Row.Network.Name.Label", 
                        new List<string>(){
                            "network.pnic.{0}.device"
                        },
                        (values, inventoryMap, index) =>
                        {
                            // Returning null for a missing device name is the stop signal:
                            // GetValue fills absent keys with "", this returns null, and
                            // Mainprocessing then ends the physical NIC list at the first index
                            // without a device.
                            if (values[0].Length == 0)
                            {
                                return null;
                            }
                            return values[0];
                        }),
                    new Item("System.Table.Row.Network.Speed.Label",
                        new List<string>(){
                            "network.pnic.{0}.linkSpeed.speedMb",
                            "network.pnic.{0}.linkSpeed.duplex"
                        },
                        (values, inventoryMap, index) =>
                        {
                            if (values[0].Length == 0)
                            {
                                return "";
                            }
                            // Duplex "0" shows as half and any other value shows as full, so
                            // ["1000","1"] gives "1000 MB full duplex"; an empty speed gives an
                            // empty cell.
                            return String.Format("{0} MB {1} duplex", values[0], (values[1] == "0") ? "half" : "full");
                        }),
                    new Item("System.Table.Row.Network.MAC.Label",
                        "network.pnic.{0}.mac"),
                },
                true),
            new Item("System.Table.Row.Network.ConsoleNIC.Label", 
                null,
                new List<Item>()
                {
                    new Item("System.Table.Row.Network.Name.Label", 
                        new List<string>(){
                            "network.consoleVnic.{0}.device",
                        },
                        (values, inventoryMap, index) =>
                        {
                            // Same stop signal as the physical NIC name, so the console NIC list
                            // ends at the first index without a device.
                            if (values[0].Length == 0)
                            {
                                return null;
                            }
                            return values[0];
                        }),
                    new Item("System.Table.Row.Network.MAC.Label",
                        "network.consoleVnic.{0}.spec.mac"),
                    new Item("System.Table.Row.Network.IP.Label",
                        "network.consoleVnic.{0}.spec.ip.ipAddress"),
                    new Item("System.Table.Row.Network.Subnet.Label",
                        "network.consoleVnic.{0}.spec.ip.subnetMask"),
                },
                true),
            new Item("System.Table.Row.Network.VNIC.Label", 
                null,
                new List<Item>()
                {
                    new Item("System.Table.Row.Network.Name.Label", 
                        new List<string>(){
                            "network.vnic.{0}.device",
                        },
                        (values, inventoryMap, index) =>
                        {
                            // Same stop signal for virtual NICs.
                            if (values[0].Length == 0)
                            {
                                return null;
                            }
                            return values[0];
                        }),
                    new Item("System.Table.Row.Network.MAC.Label",
                        "network.vnic.{0}.spec.mac"),
                    new Item("System.Table.Row.Network.IP.Label",new List<string>(){"network.vnic.{0}.spec.ip.ipAddress"},
                    (values, inventoryMap, index) =>
                        {
                        // The IPv6 addresses of this NIC are appended after its IPv4 value for
                        // ipV6Address.0, .1, … until the first missing index.
                        for (int i = 0; ; i++)
                        {
                            string key = String.Format("network.vnic.{0}.spec.ip.ipV6Config.ipV6Address.{1}.ipAddress", index, i);
                            if (!inventoryMap.ContainsKey(key))
                            {
                                break;
                            }
                            // Values are escaped here just as GetValue escapes the IPv4 entry, so
                            // the joined text is already HTML-safe to insert.
                            values.Add(MhtmlFile.ToEscapeString(inventoryMap[key].Value));
                        }
                        // Empty entries are dropped before joining, so an empty IPv4 with IPv6
                        // addresses a and b gives "a, b", and nothing at all gives "".
                        return String.Join(", ", values.Where(x => !String.IsNullOrEmpty(x)).Select(i => i.ToString()).ToArray());
                        }
                        ),
                    new Item("System.Table.Row.Network.Subnet.Label",new List<string>(){"network.vnic.{0}.spec.ip.subnetMask"},
                        (values, inventoryMap, index) =>
                            {
                            // Same as the IP row, but collects IPv6 prefix lengths after the IPv4
                            // subnet mask.
                            for (int i = 0; ; i++)
                            {
                                string key = String.Format("network.vnic.{0}.spec.ip.ipV6Config.ipV6Address.{1}.prefixLength", index, i);
                                if (!inventoryMap.ContainsKey(key))
                                {
                                    break;
                                }
                                values.Add(MhtmlFile.ToEscapeString(inventoryMap[key].Value));
                            }
                            return String.Join(", ", values.Where(x => !String.IsNullOrEmpty(x)).Select(i => i.ToString()).ToArray());
                        }
                        ),
                },
                true),
            new Item("System.Table.Row.Datastore.Label", 
                null,
                new List<Item>()
                {
                    new Item("System.Table.Row.Datastore.Name.Label", 
                        new List<string>(){
                            "datastore.{0}.summary.name",
                        },
                        (values, inventoryMap, index) =>
                        {
                            // Same stop signal for datastores, keyed on the datastore name.
                            if (values[0].Length == 0)
                            {
                                return null;
                            }
                            return values[0];
                        }),
                    new Item("System.Table.Row.Datastore.Capacity.Label",
                        new List<string>(){
                        "datastore.{0}.summary.capacity"
                        },
                        (values, inventoryMap, index) =>
                        {
                            double memsize;
                            if ((values.Count <= 0) || (!Double.TryParse(values[0], out memsize)))
                            {
                                return "";
                            }
                            // Datastore capacity uses the same SI-prefix byte formatting as
                            // memory, and unparsable input again gives "".
                            return Utils.ToStringWithSiPrefix(memsize, Utils.SiPrefix.SP_AUTO, "0") + "B";
                        }),
                    new Item("System.Table.Row.Datastore.Type.Label",
                        "datastore.{0}.summary.type"),
                },
                true),
        };


        //==========================================================================
        /// <summary>コンストラクタ</summary>
        /// <param name="mhtmlFile">ＭＨＴマルチファイル管理オブジェクト</param>
        /// <param name="chartDataCreator">グラフデータ作成オブジェクト</param>
        /// <param name="objectionMap">表示文字列</param>
        /// <param name="styleMap">スタイル一覧</param>
        public SheetSystem(MhtmlFile mhtmlFile, ChartDataCreator chartDataCreator, Dictionary<string, string> objectionMap, Dictionary<string, string> styleMap)
        {
            // 引数を登録
            _MhtmlFile = mhtmlFile;
            _ChartDataCreator = chartDataCreator;
            _ObjectionMap = objectionMap;
            _StyleMap = styleMap;
            // The inventory stays null until Preprocessing finds an entry, and Mainprocessing
            // treats null as nothing to render; the tab name comes from "Menu.System".
            _InventoryMap = null;

            // タブシート名を登録
            Name = (objectionMap.ContainsKey("Menu.System") ? objectionMap["Menu.System"] : "");
        }


        /// <summary>前処理</summary>
        public override void Preprocessing(DateTime beginDateTime, DateTime endDateTime)
        {
            // 直近のインベントリ情報取得
            var inventoryMap = _ChartDataCreator.Archive.GetInventoryLastTime(new List<string> { "" }, endDateTime);

            // インベントリ情報を保存
            if (inventoryMap.ContainsKey(""))
            {
                // The request and the result are both keyed by the empty string; if no entry comes
                // back, _InventoryMap stays null.
                _InventoryMap = inventoryMap[""];
            }
        }


        /// <summary>本処理</summary>
        public override void Mainprocessing(ref string html)
        {
            // Without inventory the row template and menu are left untouched.
            if (_InventoryMap == null)
            {
                return;
            }

            // テーブル置換
            var inventoryTableFormatMatch = Regex.Match(html, @"<!-- System.Table.Row.Format.Begin(.*)System.Table.Row.Format.End -->", RegexOptions.Singleline);
            if (!inventoryTableFormatMatch.Success)
            {
                return;
            }
            // Group 1 is one row of template markup, copied once per generated row.
            string inventoryTableFormat = inventoryTableFormatMatch.Groups[1].Value;
            var sb = new StringBuilder();
            foreach (var item in ITEMS)
            {
                // i is the 0-based inventory index for key lookup, while the label gets i + 1, so
                // pnic.0 is shown with number 1.
                for (int i = 0; ; i++)
                {
                    // 行名取得
                    string itemName = item.GetName(_ObjectionMap, i + 1);

                    // 行値取得
                    string itemValue = item.GetValue(_InventoryMap, _ObjectionMap, i);

                    // 子要素取得
                    var itemChildren = item.GetChildren();

                    // 値が取得できなかった場合は、後に続く番号のアイテムも取得できないのでループを抜ける
                    if ((itemValue == null) && (itemChildren == null))
                    {
                        // Only a leaf item whose value is null ends here; single-key items never
                        // return null because missing keys become "".
                        break;
                    }

                    string inventoryItem = null;
                    if (itemChildren == null)
                    {
                        // A leaf row spans both label columns, has rowspan 1 and hides the
                        // child-label cell with style "none"; the value is inserted without
                        // further escaping because GetValue already escaped it.
                        inventoryItem = inventoryTableFormat
                            .Replace("<![CDATA[System.Table.Row.Item.Style]]>", MhtmlFile.ToEscapeString(""))
                            .Replace("<![CDATA[System.Table.Row.Item.Colspan]]>", MhtmlFile.ToEscapeString("2"))
                            .Replace("<![CDATA[System.Table.Row.Item.Rowspan]]>", MhtmlFile.ToEscapeString("1"))
                            .Replace("<![CDATA[System.Table.Row.Item]]>", itemName)
                            .Replace("<![CDATA[System.Table.Row.Item.Child.Style]]>", MhtmlFile.ToEscapeString("none"))
                            .Replace("<![CDATA[System.Table.Row.Item.Child]]>", MhtmlFile.ToEscapeString(""))
                            .Replace("<![CDATA[System.Table.Row.Value]]>", itemValue);
                    }
                    else
                    {
                        int j = 0;
                        // j counts the child rows written; isValue records whether at least one
                        // row was started for this index.
                        bool isValue = false;
                        foreach (var itemChild in itemChildren)
                        {
                            // 行名取得
                            string itemName2 = itemChild.GetName(_ObjectionMap, 0);

                            // 行値取得
                            string itemValue2 = itemChild.GetValue(_InventoryMap, _ObjectionMap, i);

                            // 文字列取得
                            if (j == 0)
                            {
                                // The first child row shows the group label cell; if its value is
                                // null (for example, no device at this index), the group stops
                                // before any row is kept.
                                inventoryItem = inventoryTableFormat
                                    .Replace("<![CDATA[System.Table.Row.Item.Style]]>", MhtmlFile.ToEscapeString(""))
                                    .Replace("<![CDATA[System.Table.Row.Item.Colspan]]>", MhtmlFile.ToEscapeString("1"));
                                if (itemValue2 == null)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // Later child rows hide the group label cell, which the first row
                                // covers through its rowspan.
                                inventoryItem += inventoryTableFormat
                                    .Replace("<![CDATA[System.Table.Row.Item.Style]]>", MhtmlFile.ToEscapeString("none"))
                                    .Replace("<![CDATA[System.Table.Row.Item.Colspan]]>", MhtmlFile.ToEscapeString("1"));
                            }
                            isValue = true;
                            // The replacement runs over the accumulated text, but earlier rows no
                            // longer contain placeholders, so only the newly appended row is
                            // filled.
                            inventoryItem = inventoryItem
                                .Replace("<![CDATA[System.Table.Row.Item]]>", itemName)
                                .Replace("<![CDATA[System.Table.Row.Item.Child.Style]]>", MhtmlFile.ToEscapeString(""))
                                .Replace("<![CDATA[System.Table.Row.Item.Child]]>", itemName2)
                                .Replace("<![CDATA[System.Table.Row.Value]]>", itemValue2);
                            j++;
                        }
                        // Every row's rowspan placeholder gets the child count, so a NIC with
                        // three children gives a label cell spanning three rows.
                        inventoryItem = inventoryItem.Replace("<![CDATA[System.Table.Row.Item.Rowspan]]>", MhtmlFile.ToEscapeString(Convert.ToString(itemChildren.Count)));

                        // ひとつの属性も取得できていなければループを抜ける
                        if (!isValue)
                        {
                            // The index whose first child is null ends the group loop, and its
                            // partly built row is not appended.
                            break;
                        }
                    }

                    // 置換後の文字列を連結
                    sb.Append(inventoryItem);

                    // 複数アイテムが存在しない場合はループを終了する
                    if (!item.MultiItems)
                    {
                        // Items that are not marked as multiple produce only index 0.
                        break;
                    }
                }
            }
            // The rows go in right after the template block, which stays in the page as an HTML
            // comment.
            html = html.Insert(inventoryTableFormatMatch.Index + inventoryTableFormatMatch.Length, sb.ToString());

            // 左側メニュー表示領域置換
            var menuItemFormatMatch = Regex.Match(html, @"<!-- Menu.Item.Begin(.*)Menu.Item.End -->", RegexOptions.Singleline);
            if (menuItemFormatMatch.Success)
            {
                string menuItemFormat = menuItemFormatMatch.Groups[1].Value;
                // The menu uses the fixed identifier "System" for Menu.Item and the localized text
                // for Menu.Item.Label.
                menuItemFormat = menuItemFormat.Replace("<![CDATA[Menu.Item]]>", MhtmlFile.ToEscapeString("System"));
                menuItemFormat = menuItemFormat.Replace("<![CDATA[Menu.Item.Label]]>", (_ObjectionMap.ContainsKey("Menu.System") ? _ObjectionMap["Menu.System"] : ""));
                html = html.Insert(menuItemFormatMatch.Index, menuItemFormat);
            }
        }


        /// <summary>置換後処理</summary>
        public override void Postprocessing(ref string html)
        {
        }


        /// <summary>削除</summary>
        public override void Remove(ref string html)
        {
            // システムエリア削除
            var systemFormatMatch = Regex.Match(html, @"<!-- SYSTEM_BEGIN -->(.*)<!-- SYSTEM_END -->", RegexOptions.Singleline);
            if (!systemFormatMatch.Success)
            {
                return;
            }
            // Drops the whole system area; this is the only change it makes to the page.
            html = html.Remove(systemFormatMatch.Index, systemFormatMatch.Length);
        }


        //==========================================================================
        // インベントリ情報項目クラス
        //==========================================================================
        private class Item
        {
            /// <summary>
            /// A converter receives the escaped values in _ValueKeys order ("" for missing keys),
            /// the full inventory map for extra lookups, and the current index; returning null
            /// marks the index as absent.
            /// </summary>
            public delegate string ValueConverter(List<string> values, Dictionary<string, Inventory> inventoryMap, int index = 0);

            // プロパティ
            public bool MultiItems
            {
                // When true, Mainprocessing repeats the item for index 0, 1, … until a lookup
                // yields nothing.
                get { return _MultiItems; }
                private set { _MultiItems = value; }
            }

            // 内部変数
            private string _NameKey;
            /// <summary>
            /// Inventory keys may contain {0}, which GetValue replaces with the index; null means
            /// the item has no value of its own, as in a group with children.
            /// </summary>
            private List<string> _ValueKeys;
            private ValueConverter _ValueConverter;
            private List<Item> _Children;
            private bool _MultiItems;


            // コンストラクタ
            public Item(string nameKey, string valueKey, List<Item> children = null, bool multiItem = false)
            {
                _NameKey = nameKey;
                _ValueKeys = (valueKey != null) ? new List<string>() { valueKey } : null;
                // The converter returns the first value as is, and only a null key list makes
                // GetValue return null.
                _ValueConverter = (values, inventoryMap, index) =>
                {
                    // ToArray gives a string[], which is passed as the params object[] of
                    // String.Format, so {0} is the first value.
                    return String.Format("{0}", values.ToArray());
                };
                _Children = children;
                _MultiItems = multiItem;
            }


            // コンストラクタ
            public Item(string nameKey, List<string> valueKeys, string valueFormat, List<Item> children = null, bool multiItem = false)
            {
                _NameKey = nameKey;
                _ValueKeys = valueKeys;
                _ValueConverter = (values, inventoryMap, index) =>
                {
                    // The format uses the values in key order, for example "{0} {1}" with product
                    // name and version.
                    return String.Format(valueFormat, values.ToArray());
                };
                _Children = children;
                _MultiItems = multiItem;
            }


            // コンストラクタ
            public Item(string nameKey, List<string> valueKeys, ValueConverter valueConverter, List<Item> children = null, bool multiItem = false)
            {
                _NameKey = nameKey;
                _ValueKeys = valueKeys;
                _ValueConverter = valueConverter;
                _Children = children;
                _MultiItems = multiItem;
            }


            // 名前を取得する
            //  index: 次のテンプレートと同じものを取得したい場合は同じ値にする
            public string GetName(Dictionary<string, string> objectionMap, int index)
            {
                // objectionMapに登録された文字列に置換
                if (objectionMap.ContainsKey(_NameKey))
                {
                    // The label template is formatted with the index, so a template such as "NIC
                    // {0}" with index 1 gives "NIC 1"; a missing label key gives "".
                    return String.Format(objectionMap[_NameKey], index);
                }
                return "";
            }


            // 値を取得する
            //  index: 次のテンプレートと同じものを取得したい場合は同じ値にする
            public string GetValue(Dictionary<string, Inventory> inventoryMap, Dictionary<string, string> objectionMap, int index)
            {
                // 取得対象が存在しない場合はnullを返す
                if ((_ValueKeys == null) || (_ValueKeys.Count == 0))
                {
                    // A null result tells Mainprocessing that this item has no value of its own or
                    // no entry at this index.
                    return null;
                }

                // 取得対象に登録されたkeyに従ってデータを取得する
                var values = new List<string>();
                foreach (var valueKey in _ValueKeys)
                {
                    // For example, "network.pnic.{0}.mac" with index 2 becomes
                    // "network.pnic.2.mac".
                    var key = String.Format(valueKey, index);
                    if (inventoryMap.ContainsKey(key))
                    {
                        values.Add(MhtmlFile.ToEscapeString(inventoryMap[key].Value));
                    }
                    else
                    {
                        // A missing key still adds "" so positions stay aligned with _ValueKeys
                        // for format strings and converters.
                        values.Add("");
                    }
                }

                // 取得したデータを変換して表示する文字列に変える
                return _ValueConverter(values, inventoryMap, index);
            }


            // 子要素情報を取得する
            public List<Item> GetChildren()
            {
                // Returns the child list itself, and null means a leaf item.
                return _Children;
            }
        }
    }
}
