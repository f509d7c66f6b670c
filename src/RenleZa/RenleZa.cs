/*
 * Parses and rebuilds "-name:value" argument lists, reads and writes delimiter-separated tables,
 * and converts between numbers and strings using 1024-based size prefixes, Unix seconds and chart
 * sampling steps. CommandLine keeps every value given for a name in one list per name, so repeated
 * switches and the bare arguments after them accumulate in argument order. CsvParser holds a list
 * of string rows: Parse replaces it wholesale, SetValue grows it on demand, and GetText serialises
 * it with quoting. Utils keeps no state. PerfDataToSiPrefixString chains ToValueWithoutSiPrefix
 * and ToStringWithSiPrefix, so a prefix letter at the start of the unit is folded into the number
 * before a new prefix is chosen.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RenleZa
{
    public class CommandLine
    {
        /// <summary>
        /// Maps each case-sensitive parameter name to its values in the order they were added. The
        /// empty-string key collects arguments that appear before any "-name" argument.
        /// </summary>
        Dictionary<string, List<string> > _ParamMap;

        public CommandLine()
        {
            _ParamMap = new Dictionary<string, List<string>>();
        }

        public CommandLine(string[] args)
            : this()
        {
            ParseCommandLine(args);
        }

        /// <summary>
        /// Creates the name's list on first use, so HasParam becomes true even when the added value
        /// is null or empty.
        /// </summary>
        public void AddParam(string paramName, string value)
        {
            if (!this._ParamMap.ContainsKey(paramName))
            {
                this._ParamMap.Add(paramName, new List<string>());
            }
            this._ParamMap[paramName].Add(value);
        }

        /// <summary>
        /// int.ToString formats with the current culture.
        /// </summary>
        public void AddParam(string paramName, int value)
        {
            this.AddParam(paramName, value.ToString());
        }

        public bool HasParam(string paramName)
        {
            return this._ParamMap.ContainsKey(paramName);
        }

        /// <summary>
        /// Returns the stored list itself, so a caller that modifies it changes the parameter.
        /// Returns null for an unknown name.
        /// </summary>
        public List<string> GetValueList(string paramName)
        {
            if (this.HasParam(paramName))
            {
                return this._ParamMap[paramName];
            }
            return null;
        }

        /// <summary>
        /// Joins the values with single spaces, so values "a" and "b c" give "a b c". An unknown
        /// name gives an empty string, the same result as a name whose only value is empty.
        /// </summary>
        public string GetValue(string paramName)
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<string> valueList = this.GetValueList(paramName);
            if (valueList == null)
            {
                return stringBuilder.ToString();
            }
            foreach (string value in valueList)
            {
                stringBuilder.Append(value);
                stringBuilder.Append(" ");
            }
            // The loop leaves a space after the last value. It is trimmed only when at least one
            // value was written.
            if (valueList.Count > 0)
            {
                stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes one token per stored value, in dictionary enumeration order, with tokens
        /// separated by single spaces.
        /// </summary>
        public string CreateCommandLine()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> param in this._ParamMap)
            {
                string key = param.Key;
                foreach (string value in param.Value)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(" ");
                    }
                    if (value != null)
                    {
                        // A value containing a space or quote makes the whole token quoted: name
                        // out with value a b becomes "-out:a b" inside double quotes, and embedded
                        // quotes are escaped with a backslash.
                        if (value.Contains(" ") || value.Contains("\""))
                        {
                            stringBuilder.Append("\"-");
                            stringBuilder.Append(key);
                            stringBuilder.Append(":");
                            stringBuilder.Append(value.Replace("\"", "\\\""));
                            stringBuilder.Append("\"");
                        }
                        else
                        {
                            stringBuilder.Append("-");
                            stringBuilder.Append(key);
                            stringBuilder.Append(":");
                            stringBuilder.Append(value);
                        }
                    }
                    else
                    {
                        // A null value (only possible through AddParam) writes the bare switch
                        // with no colon, whereas an empty string writes "-name:".
                        stringBuilder.Append("-");
                        stringBuilder.Append(key);
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Each argument matching the regex starts a new current name and stores its value, which
        /// is empty when absent. Any other argument is stored as one more value of the current
        /// name.
        /// </summary>
        private void ParseCommandLine(string[] args)
        {
            // The name runs up to the first space or colon, and the colon is optional. So
            // "-out:a.txt" gives out and a.txt, "-v" gives v with an empty value, and "-outfile"
            // gives outfile.
            Regex regex = new Regex("^-([^ :]+)(?::)?(.*)");
            // Starts as the empty name, so arguments before the first switch land under the ""
            // key.
            string paramName = "";
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string value = "";
                Match match = regex.Match(arg);
                if (match.Success)
                {
                    paramName = match.Groups[1].Value;
                    value = match.Groups[2].Value;
                }
                else
                {
                    // Example: the arguments -in a b give in → "", "a", "b", because the switch
                    // itself also stores its empty value; GetValue("in") is then " a b".
                    value = arg;
                }
                if (!this._ParamMap.ContainsKey(paramName))
                {
                    this._ParamMap.Add(paramName, new List<string>());
                }
                this._ParamMap[paramName].Add(value);
            }
        }
    }

    class CsvParser
    {
        /// <summary>
        /// Separates cells in both Parse and GetText. It is a comma unless the constructor is given
        /// another character.
        /// </summary>
        char _Delimiter;

        /// <summary>
        /// CSV データ
        /// このデータにより Text に対応づける
        /// </summary>
        public List<List<string> > TableData { get; private set; }

        /// <summary>
        /// コンストラクタ。区切り文字を指定することも可能。
        /// </summary>
        public CsvParser( char delimiter = ',')
        {
            // Rows are independent lists and may differ in length.
            TableData = new List<List<string>>();
            this._Delimiter = delimiter;
        }

        /// <summary>
        /// クリア
        /// </summary>
        public void Clear()
        {
            TableData.Clear();
        }

        /// <summary>
        /// CSV の行数
        /// </summary>
        public int GetRowSize()
        {
            return TableData.Count;
        }

        /// <summary>
        /// CSV の列数
        /// </summary>
        public int GetColSize( int row = 0 )
        {
            // Returns 0 for a row index at or past the end, so callers can probe rows without
            // checking GetRowSize first.
            if (GetRowSize() <= row)
            {
                return 0;
            }
            return TableData[row].Count;
        }

        public string GetValue( int row, int column )
        {
            // The List indexer throws ArgumentOutOfRangeException for an index outside the table.
            return TableData[row][column];
        }

        public void SetValue(int row, int column, string value)
        {
            // Pads as needed: empty rows are appended up to row, then empty cells up to column. On
            // an empty table, SetValue(2, 3, "x") yields three rows, with only the third holding
            // the four cells "", "", "", "x".
            for (int i = TableData.Count; i <= row; ++i)
            {
                TableData.Insert(i, new List<string>());
            }
            for (int i = TableData[row].Count; i <= column; ++i)
            {
                TableData[row].Insert(i, "");
            }
            TableData[row][column] = value;
        }

        /// <summary>
        /// Text から CSV を作成し、TableData に反映させる
        /// </summary>
        /// <param name="text">CSV 文字列</param>
        /// <returns>0: Success, 1: Quoted Error</returns>
        public int Parse(string text)
        {
            // Single pass over the text: quoting flips on each '"', head is true while the current
            // cell has seen no character, cell collects the current cell and csvRow the current
            // row.
            StringBuilder cell = new StringBuilder();
            List<string> csvRow = new List<string>();
            bool quoting = false;
            bool head = true;

            /* 保存初期化 */
            TableData.Clear();

            /* テキストの冒頭から解析する */
            for (int i = 0; i < text.Length; ++i)
            {
                /* " は true, false の切り替え */
                if (text[i] == '\"')
                {
                    // Inside a quoted cell a doubled quote flips quoting off and then on. The
                    // first quote is dropped by the unquoted branch and the second is kept because
                    // head is already false, so "a""b" yields a"b.
                    quoting = !quoting;
                }

                if (quoting)
                {
                    /* クォートの途中 */
                    if (text[i] != '\"' || (head == false))
                    {
                        // The cell's opening quote is dropped because head is still true.
                        // Delimiters, '\n' and '\r' inside quotes are kept literally.
                        cell.Append(text[i]);
                    }
                    head = false;
                }
                else if (text[i] == this._Delimiter)
                {
                    /* 区切り記号の場合 */

                    csvRow.Add(cell.ToString());
                    // A fresh builder and a reset head let the next cell's opening quote be
                    // recognised and dropped.
                    cell = new StringBuilder();
                    head = true;
                }
                else if (text[i] == '\n')
                {
                    /* 改行文字（区切りになるのは '\n' のみ） */
                    csvRow.Add(cell.ToString());

                    // Only '\n' commits a row. A '\r' outside quotes is discarded in the last
                    // branch, so CRLF and LF input parse the same way.
                    TableData.Add(csvRow);

                    csvRow = new List<string>();
                    cell = new StringBuilder();
                    head = true;
                }
                else
                {
                    /* クォート以外の文字 */
                    if ((text[i] != '\"') && (text[i] != '\r'))
                    {
                        // A quote reaching this branch is a closing quote or the first of a
                        // doubled pair, so it is not part of the value.
                        cell.Append(text[i]);
                    }
                    head = false;
                }
            }

            /* 途中終了したならエラーとして帰る */
            if (quoting)
            {
                /* Error: Cell values are quoted by '\"'. */
                return (1);
            }

            // An unterminated quote returns 1 above, leaving the rows finished before it in
            // TableData. Here, text ending in '\n' adds no empty last row because cell and csvRow
            // are both empty, and empty text yields zero rows and returns 0.
            if (cell.Length > 0 || csvRow.Count > 0)
            {
                csvRow.Add(cell.ToString());
                TableData.Add(csvRow);
            }

            /* Success */
            return (0);
        }

        /// <summary>
        /// Ends every row with "\r\n". A cell containing the delimiter, a quote, CR or LF is quoted
        /// with its quotes doubled, so a"b is written as "a""b", which Parse reads back as a"b.
        /// </summary>
        public string GetText()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (List<string> row in this.TableData)
            {
                bool isFirst = true;
                foreach (string cell in row)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                    }
                    else
                    {
                        stringBuilder.Append(this._Delimiter.ToString());
                    }
                    if (cell.IndexOfAny(new[] { this._Delimiter, '\"', '\r', '\n' }) >= 0)
                    {
                        stringBuilder.Append("\"");
                        stringBuilder.Append(cell.Replace("\"", "\"\""));
                        stringBuilder.Append("\"");
                    }
                    else
                    {
                        stringBuilder.Append(cell);
                    }
                }
                stringBuilder.Append("\r\n");
            }
            return stringBuilder.ToString();
        }
    }


    static class Utils
    {
        /// <summary>
        /// Each member's value is the power of 1024 it stands for (SP_K is 1024^1, up to SP_Y at
        /// 1024^8), and ToStringWithSiPrefix uses that value directly as the exponent. SP_AUTO asks
        /// that method to choose.
        /// </summary>
        public enum SiPrefix : int
        {
            SP_AUTO = -1,
            SP_NONE = 0,
            SP_K = 1,
            SP_M = 2,
            SP_G = 3,
            SP_T = 4,
            SP_P = 5,
            SP_E = 6,
            SP_Z = 7,
            SP_Y = 8,
            SP_MAX = 9,
        };
        /// <summary>
        /// Formats value and unit, then reparses that text so a leading prefix letter in the unit
        /// is applied. 1048576 with unit "B" gives "1024 KB". With 5 and "KB", the K makes 5120,
        /// which does not exceed the automatic K threshold of 10240, so the result is "5120 B".
        /// </summary>
        public static string PerfDataToSiPrefixString(double value, string unit, SiPrefix systemUnits = SiPrefix.SP_AUTO, string format = "0")
        {
            string valueString = string.Format("{0:" + format + "} {1}", value, unit);
            string valueUnits = null;
            value = ToValueWithoutSiPrefix(valueString, out valueUnits);
            // An empty unit keeps the first formatted string, e.g. "2048 " with its trailing
            // space.
            if ("" != valueUnits)
            {
                valueString = ToStringWithSiPrefix(value, systemUnits, format);
                valueString = valueString + valueUnits;
            }
            return valueString;
        }

        /// <summary>
        /// Only an uppercase letter directly after the number (spaces allowed between) counts as a
        /// prefix. With no number or no such letter, the result is SP_NONE.
        /// </summary>
        public static SiPrefix GetSiPrefix(string valueString)
        {
            Regex regex = new Regex(@"([+-])?([0-9,.]+) *([KMGTPEZY])?(.*)");
            Match match = regex.Match(valueString);
            if (!match.Success)
            {
                return SiPrefix.SP_NONE;
            }

            SiPrefix systemUnits = SiPrefix.SP_NONE;
            switch (match.Groups[3].Value)
            {
                case "K":
                    systemUnits = SiPrefix.SP_K;
                    break;
                case "M":
                    systemUnits = SiPrefix.SP_M;
                    break;
                case "G":
                    systemUnits = SiPrefix.SP_G;
                    break;
                case "T":
                    systemUnits = SiPrefix.SP_T;
                    break;
                case "P":
                    systemUnits = SiPrefix.SP_P;
                    break;
                case "E":
                    systemUnits = SiPrefix.SP_E;
                    break;
                case "Z":
                    systemUnits = SiPrefix.SP_Z;
                    break;
                case "Y":
                    systemUnits = SiPrefix.SP_Y;
                    break;
                default:
                    break;
            }
            return systemUnits;
        }

        /// <summary>
        /// Splits text such as "-1,536 KB" into a signed number, scaled by 1024 per prefix step,
        /// and the rest as units; here -1572864 and "B". The regex is unanchored, so any text
        /// before the number is skipped.
        /// </summary>
        public static double ToValueWithoutSiPrefix( string valueString, out string units )
        {
            Regex regex = new Regex(@"([+-])?([0-9,.]+) *([KMGTPEZY])?(.*)");
            Match match = regex.Match(valueString);
            if (!match.Success)
            {
                // double.MinValue with null units signals that no number was found.
                units = null;
                return (double.MinValue);
            }

            // Commas are dropped as group separators before parsing, and Double.Parse reads the
            // rest with the current culture.
            double value = System.Double.Parse(match.Groups[2].Value.Replace(",", ""));
            value *= (match.Groups[1].Value == "-") ? -1 : 1;
            switch (match.Groups[3].Value)
            {
                case "K":
                    value *= 1024;
                    break;
                case "M":
                    value *= 1048576;
                    break;
                case "G":
                    value *= 1073741824;
                    break;
                case "T":
                    value *= 1099511627776;
                    break;
                case "P":
                    value *= 1125899906842624;
                    break;
                case "E":
                    value *= 1152921504606847000.0;
                    break;
                case "Z":
                    value *= 1180591620717411303424.0;
                    break;
                case "Y":
                    value *= 1208925819614629174706176.0;
                    break;
                default:
                    break;
            }
            units = match.Groups[4].Value;
            return value;
        }

        public static string ToStringWithSiPrefix( double value, SiPrefix systemUnits = SiPrefix.SP_AUTO, string format = "0" )
        {
            // SP_AUTO chooses the largest prefix whose value exceeds ten of that unit: 20480
            // becomes "20 K", but 10240 stays "10240 " with no prefix. Negative values also get no
            // prefix.
            if (systemUnits == SiPrefix.SP_AUTO)
            {
                systemUnits = SiPrefix.SP_NONE;
                for (SiPrefix i = SiPrefix.SP_Y; i > SiPrefix.SP_NONE; --i)
                {
                    if (value > 10 * Math.Pow(1024, (int)i))
                    {
                        systemUnits = i;
                        break;
                    }
                }
            }

            // An explicit prefix is used as the exponent without any range check on the value.
            double divider = Math.Pow(1024, (int)systemUnits);

            string valueUnits = "";
            switch (systemUnits)
            {
                case SiPrefix.SP_K:
                    valueUnits = "K";
                    break;
                case SiPrefix.SP_M:
                    valueUnits = "M";
                    break;
                case SiPrefix.SP_G:
                    valueUnits = "G";
                    break;
                case SiPrefix.SP_T:
                    valueUnits = "T";
                    break;
                case SiPrefix.SP_P:
                    valueUnits = "P";
                    break;
                case SiPrefix.SP_E:
                    valueUnits = "E";
                    break;
                case SiPrefix.SP_Z:
                    valueUnits = "Z";
                    break;
                case SiPrefix.SP_Y:
                    valueUnits = "Y";
                    break;
                default:
                    break;
            }
            // Yields number, space and prefix letter with no unit, which the caller appends.
            return string.Format("{0:" + format + "} {1}", value / divider, valueUnits);
        }

        public static DateTime ToDateTimeFromTime_t(UInt64 time)
        {
            // ToLocalTime treats this unspecified-kind epoch as UTC, so time is read as UTC
            // seconds since the Unix epoch and the result is local time.
            DateTime result = new DateTime(1970, 1, 1);
            result = result.AddSeconds(time);
            return result.ToLocalTime();
        }

        public static UInt64 ToTime_t(DateTime time)
        {
            DateTime baseTime = new DateTime(1970, 1, 1);
            // ToUniversalTime treats an unspecified-kind input as local. Convert.ToUInt64 rounds
            // fractional seconds to the nearest whole and throws OverflowException for times more
            // than half a second before the epoch.
            return Convert.ToUInt64((time.ToUniversalTime() - baseTime).TotalSeconds);
        }

        public static bool CheckSamplingInterval( int scaleSec, int intervalSec, int maxPointCount, out int maxIntervalSec )
        {
            // Integer division: with scaleSec 3600, intervalSec 1 and maxPointCount 200, 3600
            // points exceed 200. The method returns false with the rounded-up interval (3600 +
            // 199) / 200 = 18. Both divisors must be nonzero on the path that uses them.
            if (maxPointCount < (scaleSec / intervalSec))
            {
                maxIntervalSec = (scaleSec + maxPointCount - 1) / maxPointCount;
                return false;
            }
            maxIntervalSec = intervalSec;
            return true;
        }

        public static int CalculateSamplingInterval( DateTime beginDateTime, DateTime endDateTime, int maxPoint = 200 )
        {
            // An end before begin gives a negative span, which the first step accepts, returning
            // 60.
            TimeSpan span = endDateTime - beginDateTime;
            return CalculateSamplingInterval( span, maxPoint );
        }

        /// <summary>
        /// Returns, in seconds, the first step in minutes that gives strictly fewer than maxPoint
        /// points. A one-day span with 200 points rejects 1, 2 and 5 minutes (1440, 720 and 288
        /// points) and returns 600. Spans needing more than two days per point fall back to one
        /// week, 604800 seconds.
        /// </summary>
        public static int CalculateSamplingInterval( TimeSpan span, int maxPoint )
        {
            int[] samplingList = {
                1, 2, 5, 10, 15, 30, 60, 120, 240, 360, 720, 1440, 1440*2
            };
            foreach (int sampling in samplingList)
            {
                if (((span.TotalMinutes / sampling) < maxPoint))
                {
                    return sampling * 60;
                }
            }
            return 1440*7*60;
        }

        public static double HardwareValueFromCurrentReading( string stringValue, out string unit )
        {
            // The lazy prefix skips leading non-numeric text up to the first number, which may
            // carry a minus sign. The rest, trimmed, is the unit, so "Temp: -12.5 C" gives -12.5
            // and "C".
            Regex regex = new Regex(@"[^0-9,.]*?(-?[0-9,.]+) *(.*)");
            Match match = regex.Match(stringValue);
            if (!match.Success)
            {
                // Reached when the text has no digit, comma or dot at all.
                unit = null;
                return 0;
            }

            double value = System.Double.Parse(match.Groups[1].Value.Replace(",", ""));
            unit = match.Groups[2].Value.Trim();
            return value;
        }
    }
}
