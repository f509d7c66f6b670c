/*
 * Parses and validates the command line into report settings. ParseArgument reads the options in a
 * fixed order: connection mode, instance ID, mode-specific options, server and password, template
 * file, period, output directory, sampling interval, lists and summary IDs. It stops at the first
 * missing or invalid option and returns false with the text in LastErrorMessage, while values
 * already read stay set. Only c and i are required in every mode; most others fall back to
 * defaults. Period strings become dates through GetAbsoluteDate, and the password getters convert
 * between forms through ArchiveDb.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace CalraRa
{
  class Property
  {
    /// <summary>
    /// HelperPort keeps this value unless Remote mode supplies p.
    /// </summary>
    private const int INVALID_PORT = -1;
    private const string PARAM_CONNECTION_MODE = "c";
    private const string PARAM_INSTANCE_ID = "i";
    private const string PARAM_SERVER = "h";
    private const string PARAM_PORT = "p";
    private const string PARAM_SOURCE_COMPUTER = "s";
    private const string PARAM_USER = "u";
    private const string PARAM_PASSWORD = "w";
    private const string PARAM_PASSWORD_PLAIN = "wd";
    private const string PARAM_SQL_COMMAND_TIMEOUT = "ct";
    private const string PARAM_TEMPLATE_FILE = "template";
    private const string PARAM_PERIOD_BEGIN = "begin";
    private const string PARAM_PERIOD_END = "end";
    private const string PARAM_OUTPUT_DIRECTORY = "outdir";
    private const string PARAM_SAMPLING_INTERVAL = "sampling";
    private const string PARAM_SHEET = "sheet";
    private const string PARAM_VM_NAME = "vm";
    private const string PARAM_COUNTER_GROUP = "group";
    private const string PARAM_SUMMARY_CPUID = "cpuid";
    private const string PARAM_SUMMARY_MEMORYID = "memoryid";
    private const string PARAM_SUMMARY_DISKID = "diskid";
    private const string PARAM_SUMMARY_NETWORKID = "networkid";
    private const string VALUE_CONNECTION_MODE_LOCAL = "Local";
    private const string VALUE_CONNECTION_MODE_REMOTE = "Remote";
    private const string VALUE_CONNECTION_MODE_ARCHIVE = "Archive";
    private const string VALUE_USER_ADMINISTRATOR = "ExclusiveClass";
    private const string VALUE_USER_LIMITATION = "SharedClass";
    private const string VALUE_USER_SPECIAL = "SpecialClass";
    private const int DEFAULT_VALUE_SQL_COMMAND_TIMEOUT = 0;
    private const string DEFAULT_VALUE_TEMPLATE_FILE = ".\\template_comment.xml";
    /// <summary>
    /// Traced through GetAbsoluteDate, "-0y-1m01" is day 1 of the previous month and "-0y-1mee" is
    /// that month's last day. Run in month 3, the defaults give the 1st and the last day of month
    /// 2.
    /// </summary>
    private const string DEFAULT_VALUE_PERIOD_BEGIN = "-0y-1m01";
    private const string DEFAULT_VALUE_PERIOD_END = "-0y-1mee";
    private const string DEFAULT_VALUE_OUTPUT_DIRECTORY = ".\\";
    /// <summary>
    /// Parsed with int.TryParse like user input.
    /// </summary>
    private const string DEFAULT_VALUE_SAMPLING_INTERVAL = "-1";
    private const ulong DEFAULT_VALUE_SUMMARY_CPUID = 5UL;
    private const ulong DEFAULT_VALUE_SUMMARY_MEMORYID = 65611UL;
    private const ulong DEFAULT_VALUE_SUMMARY_DISKID = 131073UL;
    private const ulong DEFAULT_VALUE_SUMMARY_NETWORKID = 196609UL;

    /// <summary>
    /// Stays CM_NONE until ParseArgument succeeds in reading c.
    /// </summary>
    public enum ConnectionType
    {
      CM_NONE = 0,
      CM_LOCAL_HELPER = 1,
      CM_REMOTE_HELPER = 2,
      CM_ARCHIVE_SERVER = 3,
    }

    /// <summary>
    /// _Password keeps the w value exactly as given, in its encrypted form, and _PasswordPlain
    /// keeps the wd value. ParseArgument sets at most one of them, and w wins when both are
    /// present.
    /// </summary>
    private string _Password;
    private string _PasswordPlain;

    public string LastErrorMessage { get; private set; }
    public ConnectionType ConnectionMode { get; private set; }
    public string BradenoInstanceId { get; private set; }
    public string Server { get; private set; }
    public int HelperPort { get; private set; }
    public string SourceComputer { get; private set; }
    public int SqlCommandTimeout { get; private set; }
    public string User { get; private set; }
    /// <summary>
    /// Maps User to 0, 1 or 2 for the three class names and to -1 otherwise, which covers a null
    /// User in Local mode and any other user name, which Archive mode accepts.
    /// </summary>
    public int UserMode
    {
      get
      {
        switch (User)
        {
          case VALUE_USER_ADMINISTRATOR:
            return 0;
          case VALUE_USER_LIMITATION:
            return 1;
          case VALUE_USER_SPECIAL:
            return 2;
          default:
            return -1;
        }
      }
    }
    /// <summary>
    /// Returns the encrypted form: the stored w value, or else wd encrypted afresh on each read. It
    /// returns null when neither was given or encryption fails.
    /// </summary>
    public string Password
    {
      get
      {
        string encrypted;
        if (this._Password != null)
          return this._Password;
        if (this._PasswordPlain != null &&
            RenleZa.ArchiveDb.EncryptString(this._PasswordPlain, out encrypted))
          return encrypted;
        return null;
      }
    }
    /// <summary>
    /// Returns the plain form: w decrypted on each read, or else the wd value. It returns null when
    /// neither was given or decryption fails.
    /// </summary>
    public string PasswordPlain
    {
      get
      {
        string plain;
        if (this._Password != null)
        {
          if (RenleZa.ArchiveDb.DecryptString(this._Password, out plain))
            return plain;
        }
        else if (this._PasswordPlain != null)
        {
          return this._PasswordPlain;
        }
        return null;
      }
    }
    public string CommentTemplateFile { get; private set; }
    public DateTime PeriodBegin { get; private set; }
    public DateTime PeriodEnd { get; private set; }
    public string OutputDirectory { get; private set; }
    public int SamplingInterval { get; private set; }
    public List<String> SheetList { get; private set; }
    public List<String> VmNameList { get; private set; }
    public List<String> CounterGroupList { get; private set; }
    public ulong SummaryCpuID { get; private set; }
    public ulong SummaryMemoryID { get; private set; }
    public ulong SummaryDiskID { get; private set; }
    public ulong SummaryNetworkID { get; private set; }

    /// <summary>
    /// SqlCommandTimeout and the four summary IDs are not set here and stay 0 until ParseArgument
    /// assigns them.
    /// </summary>
    public Property()
    {
      this.ConnectionMode = ConnectionType.CM_NONE;
      this.BradenoInstanceId = null;
      this.Server = null;
      this.HelperPort = INVALID_PORT;
      this.SourceComputer = null;
      this.User = null;
      this.CommentTemplateFile = null;
      this.PeriodBegin = DateTime.MinValue;
      this.PeriodEnd = DateTime.MinValue;
      this.OutputDirectory = null;
      this.SamplingInterval = 0;
      this.SheetList = null;
      this.VmNameList = null;
      this.CounterGroupList = null;
      this._Password = null;
      this._PasswordPlain = null;
    }

    public bool ParseArgument(string[] args)
    {
      RenleZa.CommandLine commandLine = new RenleZa.CommandLine(args);

      // 接続形態の取得
      string paramName;
      // Required in every mode, and the value must match one of the three mode names exactly,
      // since the switch compares strings case-sensitively.
      paramName = PARAM_CONNECTION_MODE;
      if (!commandLine.HasParam(paramName))
      {
        this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
        return false;
      }
      switch (commandLine.GetValue(paramName))
      {
        case VALUE_CONNECTION_MODE_LOCAL:
          this.ConnectionMode = ConnectionType.CM_LOCAL_HELPER;
          break;
        case VALUE_CONNECTION_MODE_REMOTE:
          this.ConnectionMode = ConnectionType.CM_REMOTE_HELPER;
          break;
        case VALUE_CONNECTION_MODE_ARCHIVE:
          this.ConnectionMode = ConnectionType.CM_ARCHIVE_SERVER;
          break;
        default:
          this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
          return false;
      }

      // インスタンス ID の取得
      paramName = PARAM_INSTANCE_ID;
      // Required in every mode and stored as given, without checks.
      if (!commandLine.HasParam(paramName))
      {
        this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
        return false;
      }
      this.BradenoInstanceId = commandLine.GetValue(paramName);

      // 接続形態固有の情報の取得
      switch (this.ConnectionMode)
      {
        case ConnectionType.CM_REMOTE_HELPER:
          // ヘルパと通信するポートの取得
          paramName = PARAM_PORT;
          if (!commandLine.HasParam(paramName))
          {
            this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
            return false;
          }
          ushort port;
          // Parsing as ushort limits the port to 0..65535, so negative or larger values and
          // non-numbers are rejected before the value is widened into HelperPort.
          if (!ushort.TryParse(commandLine.GetValue(paramName), out port))
          {
            this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
            return false;
          }
          this.HelperPort = port;
          // ユーザ区分の取得
          paramName = PARAM_USER;
          if (!commandLine.HasParam(paramName))
          {
            this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
            return false;
          }
          // In Remote mode the user must be one of the three class names, while Archive mode below
          // stores any value.
          switch (commandLine.GetValue(paramName))
          {
            case VALUE_USER_ADMINISTRATOR:
            case VALUE_USER_LIMITATION:
            case VALUE_USER_SPECIAL:
              this.User = commandLine.GetValue(paramName);
              break;
            default:
              this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
              return false;
          }
          break;
        case ConnectionType.CM_ARCHIVE_SERVER:
          // ソースコンピュータの取得
          paramName = PARAM_SOURCE_COMPUTER;
          if (!commandLine.HasParam(paramName))
          {
            this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
            return false;
          }
          this.SourceComputer = commandLine.GetValue(paramName);
          // アーカイブ DB に接続するために利用するユーザの取得
          paramName = PARAM_USER;
          if (!commandLine.HasParam(paramName))
          {
            this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
            return false;
          }
          this.User = commandLine.GetValue(paramName);
          // SQL実行タイムアウト時間の取得
          paramName = PARAM_SQL_COMMAND_TIMEOUT;
          if (!commandLine.HasParam(paramName))
          {
            this.SqlCommandTimeout = DEFAULT_VALUE_SQL_COMMAND_TIMEOUT;
          }
          else
          {
            int intVal;
            // A negative or non-integer ct is rejected; 0, which is also the default, is accepted.
            if (!int.TryParse(commandLine.GetValue(paramName), out intVal) || intVal < 0)
            {
              this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM,
                  "", paramName, commandLine.GetValue(paramName));
              return false;
            }
            this.SqlCommandTimeout = intVal;
          }
          break;
        default:
          break;
      }

      // Both Remote and Archive modes need a server h and a password.
      switch (this.ConnectionMode)
      {
        case ConnectionType.CM_REMOTE_HELPER:
        case ConnectionType.CM_ARCHIVE_SERVER:
          // ボット上のヘルパ or アーカイブ DB 格納先マシンの取得
          paramName = PARAM_SERVER;
          if (!commandLine.HasParam(paramName))
          {
            this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
            return false;
          }
          this.Server = commandLine.GetValue(paramName);
          // ヘルパに接続するために利用するユーザのパスワード取得
          // アーカイブ DB に接続するために利用するパスワードの取得
          paramName = PARAM_PASSWORD;
          // When w is absent, wd is used instead; when both are missing, the error names w.
          if (!commandLine.HasParam(paramName))
          {
            if (!commandLine.HasParam(PARAM_PASSWORD_PLAIN))
            {
              this.LastErrorMessage = string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", paramName);
              return false;
            }
            else
            {
              this._PasswordPlain = commandLine.GetValue(PARAM_PASSWORD_PLAIN);
            }
          }
          else
          {
            string plain;
            // The w value must decrypt successfully to be accepted, but the encrypted text is
            // stored, not the decrypted result.
            if (!RenleZa.ArchiveDb.DecryptString(commandLine.GetValue(paramName), out plain))
            {
              this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM,
                  "", paramName, commandLine.GetValue(paramName));
              return false;
            }
            this._Password = commandLine.GetValue(paramName);
          }
          break;
        default:
          break;
      }

      // コメント定義ファイルの取得
      paramName = PARAM_TEMPLATE_FILE;
      if (!commandLine.HasParam(paramName))
      {
        this.CommentTemplateFile = DEFAULT_VALUE_TEMPLATE_FILE;
      }
      else
      {
        this.CommentTemplateFile = commandLine.GetValue(paramName);
      }
      // The file must exist, whether it is the default path, which is relative to the current
      // directory, or a path given with template.
      if (!File.Exists(this.CommentTemplateFile))
      {
        this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
        return false;
      }

      // 取得開始日付の取得
      paramName = PARAM_PERIOD_BEGIN;
      string relPeriodBegin;
      if (!commandLine.HasParam(paramName))
      {
        relPeriodBegin = DEFAULT_VALUE_PERIOD_BEGIN;
      }
      else
      {
        relPeriodBegin = commandLine.GetValue(paramName);
      }
      DateTime absPeriodBegin;
      if (!this.GetAbsoluteDate(relPeriodBegin, out absPeriodBegin))
      {
        this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
        return false;
      }
      this.PeriodBegin = absPeriodBegin;
      // 取得終了日付の取得
      paramName = PARAM_PERIOD_END;
      string relPeriodEnd;
      if (!commandLine.HasParam(paramName))
      {
        relPeriodEnd = DEFAULT_VALUE_PERIOD_END;
      }
      else
      {
        relPeriodEnd = commandLine.GetValue(paramName);
      }
      DateTime absPeriodEnd;
      if (!this.GetAbsoluteDate(relPeriodEnd, out absPeriodEnd))
      {
        this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
        return false;
      }
      // absPeriodEnd is midnight of the end day, so adding a day and subtracting 1 ms gives
      // 23:59:59.999 of that day and makes the period include the whole end day.
      this.PeriodEnd = absPeriodEnd.AddDays(1).AddMilliseconds(-1);

      // 作成した帳票の保存先ディレクトリの取得
      paramName = PARAM_OUTPUT_DIRECTORY;
      if (!commandLine.HasParam(paramName))
      {
        this.OutputDirectory = DEFAULT_VALUE_OUTPUT_DIRECTORY;
      }
      else
      {
        this.OutputDirectory = commandLine.GetValue(paramName);
      }
      // The directory is only checked for existence, not created.
      if (!Directory.Exists(this.OutputDirectory))
      {
        this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
        return false;
      }

      // サンプリング間隔の取得
      paramName = PARAM_SAMPLING_INTERVAL;
      string strSamplingInterval;
      if (!commandLine.HasParam(paramName))
      {
        strSamplingInterval = DEFAULT_VALUE_SAMPLING_INTERVAL;
      }
      else
      {
        strSamplingInterval = commandLine.GetValue(paramName);
      }
      int samplingInterval;
      // Any integer is accepted here, negative values included.
      if (!int.TryParse(strSamplingInterval, out samplingInterval))
      {
        this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
        return false;
      }
      this.SamplingInterval = samplingInterval;

      // シート一覧の取得
      paramName = PARAM_SHEET;
      // An absent sheet, vm or group option leaves its list null, as set in the constructor, not
      // empty.
      if (commandLine.HasParam(paramName))
      {
        this.SheetList = commandLine.GetValueList(paramName);
      }

      // 仮想マシン一覧の取得
      paramName = PARAM_VM_NAME;
      if (commandLine.HasParam(paramName))
      {
        this.VmNameList = commandLine.GetValueList(paramName);
      }

      // カウンタグループ一覧の取得
      paramName = PARAM_COUNTER_GROUP;
      if (commandLine.HasParam(paramName))
      {
        this.CounterGroupList = commandLine.GetValueList(paramName);
      }

      // サマリグラフ CPU カウンタの取得
      paramName = PARAM_SUMMARY_CPUID;
      // Each summary ID is an unsigned 64-bit value from its option or the matching default.
      if (commandLine.HasParam(paramName))
      {
        ulong ulongVal;
        if (!ulong.TryParse(commandLine.GetValue(paramName), out ulongVal))
        {
          this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
          return false;
        }
        this.SummaryCpuID = ulongVal;
      }
      else
      {
        this.SummaryCpuID = DEFAULT_VALUE_SUMMARY_CPUID;
      }
      // サマリグラフ メモリ カウンタの取得
      paramName = PARAM_SUMMARY_MEMORYID;
      if (commandLine.HasParam(paramName))
      {
        ulong ulongVal;
        if (!ulong.TryParse(commandLine.GetValue(paramName), out ulongVal))
        {
          this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
          return false;
        }
        this.SummaryMemoryID = ulongVal;
      }
      else
      {
        this.SummaryMemoryID = DEFAULT_VALUE_SUMMARY_MEMORYID;
      }
      // サマリグラフ 物理ディスク カウンタの取得
      paramName = PARAM_SUMMARY_DISKID;
      if (commandLine.HasParam(paramName))
      {
        ulong ulongVal;
        if (!ulong.TryParse(commandLine.GetValue(paramName), out ulongVal))
        {
          this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
          return false;
        }
        this.SummaryDiskID = ulongVal;
      }
      else
      {
        this.SummaryDiskID = DEFAULT_VALUE_SUMMARY_DISKID;
      }
      // サマリグラフ ネットワーク カウンタの取得
      paramName = PARAM_SUMMARY_NETWORKID;
      if (commandLine.HasParam(paramName))
      {
        ulong ulongVal;
        if (!ulong.TryParse(commandLine.GetValue(paramName), out ulongVal))
        {
          this.LastErrorMessage = string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", paramName, commandLine.GetValue(paramName));
          return false;
        }
        this.SummaryNetworkID = ulongVal;
      }
      else
      {
        this.SummaryNetworkID = DEFAULT_VALUE_SUMMARY_NETWORKID;
      }
      // The four summary IDs must all differ. Each one is checked against those before it, in the
      // order CPU, memory, disk, network, and the later ID of a colliding pair is reported:
      // memoryid=5 with the default CPU ID of 5 fails on memoryid. The CPU check cannot fail
      // because the list is still empty.
      List<ulong> summaryIdList = new List<ulong>();
      if (!summaryIdList.Contains(this.SummaryCpuID))
      {
        summaryIdList.Add(this.SummaryCpuID);
      }
      else
      {
        this.LastErrorMessage =
          string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", PARAM_SUMMARY_CPUID, 
              commandLine.GetValue(PARAM_SUMMARY_CPUID));
        return false;
      }
      if (!summaryIdList.Contains(this.SummaryMemoryID))
      {
        summaryIdList.Add(this.SummaryMemoryID);
      }
      else
      {
        this.LastErrorMessage =
          string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", PARAM_SUMMARY_MEMORYID, 
              commandLine.GetValue(PARAM_SUMMARY_MEMORYID));
        return false;
      }
      if (!summaryIdList.Contains(this.SummaryDiskID))
      {
        summaryIdList.Add(this.SummaryDiskID);
      }
      else
      {
        this.LastErrorMessage =
          string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", PARAM_SUMMARY_DISKID, 
              commandLine.GetValue(PARAM_SUMMARY_DISKID));
        return false;
      }
      if (!summaryIdList.Contains(this.SummaryNetworkID))
      {
        summaryIdList.Add(this.SummaryNetworkID);
      }
      else
      {
        this.LastErrorMessage =
          string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", PARAM_SUMMARY_NETWORKID, 
              commandLine.GetValue(PARAM_SUMMARY_NETWORKID));
        return false;
      }

      return true;
    }

    /// <summary>
    /// Turns a year-month-day spec into a date. Each part is either absolute (four-digit year,
    /// two-digit month or day) or relative (+N or -N with y, m or d), and the day may also be "ee"
    /// for the last day of the month. Relative parts start from today's component, and their
    /// offsets are applied after the date is built. Returns false on any mismatch or invalid date.
    /// </summary>
    private bool GetAbsoluteDate(string relativeDate, out DateTime absoluteDate)
    {
      absoluteDate = DateTime.Today;
      // Group 1 takes "2024"-style or "-0y"-style years, group 2 "05" or "+3m", and group 3 "15",
      // "-2d" or "ee"; the anchors reject anything extra.
      Regex regex = new Regex(@"^((?:[0-9]{4})|(?:[+-][0-9]+y))((?:[0-9]{2})|(?:[+-][0-9]+m))((?:[0-9]{2})|(?:[+-][0-9]+d)|(?:ee))$");
      try
      {
        Match match = regex.Match(relativeDate);
        if (!match.Success)
          return false;
        string strAbsoluteYear = match.Groups[1].Value;
        string strAbsoluteMonth = match.Groups[2].Value;
        string strAbsoluteDay = match.Groups[3].Value;

        int year = 0;
        int month = 0;
        int day = 0;
        int relativeYear = 0;
        int relativeMonth = 0;
        int relativeDay = 0;

        // TryParse succeeds only on the four-digit absolute form; the letter suffix makes a
        // relative part fail here and go through the sub-regex, which sets both today's year and
        // the signed offset.
        if (!int.TryParse(strAbsoluteYear, out year))
        {
          Regex reRelative = new Regex(@"^([+-])([0-9]+)y$");
          Match matchRelative = reRelative.Match(strAbsoluteYear);
          if (!matchRelative.Success)
            return false;
          year = DateTime.Today.Year;
          relativeYear = (matchRelative.Groups[1].Value == "-" ? -1 : 1) * int.Parse(matchRelative.Groups[2].Value);
        }
        if (!int.TryParse(strAbsoluteMonth, out month))
        {
          Regex reRelative = new Regex(@"^([+-])([0-9]+)m$");
          Match matchRelative = reRelative.Match(strAbsoluteMonth);
          if (!matchRelative.Success)
            return false;
          month = DateTime.Today.Month;
          relativeMonth = (matchRelative.Groups[1].Value == "-" ? -1 : 1) * int.Parse(matchRelative.Groups[2].Value);
        }
        // A day that is neither digits nor a ±Nd offset can only be "ee" after the outer match,
        // and it is marked with the sentinel -1.
        if (!int.TryParse(strAbsoluteDay, out day))
        {
          Regex reRelative = new Regex(@"^([+-])([0-9]+)d$");
          Match matchRelative = reRelative.Match(strAbsoluteDay);
          if (matchRelative.Success)
          {
            day = DateTime.Today.Day;
            relativeDay = (matchRelative.Groups[1].Value == "-" ? -1 : 1) * int.Parse(matchRelative.Groups[2].Value);
          }
          else
          {
            // 'ee' であるものとする。
            day = -1;
          }
        }

        // Absolute parts and today's components are combined before any offset, so mixing them can
        // fail: today's day 31 with an absolute month 02 throws and gives false.
        if (day != -1)
        {
          absoluteDate = new DateTime(year, month, day);
        }
        else
        {
          // An "ee" day starts from day 1, so construction cannot fail on the day for a valid
          // month.
          absoluteDate = new DateTime(year, month, 1);
        }
        // Offsets apply as years, then months, then days, and each Add clamps to a valid date:
        // from day 31, -1m into a 30-day month lands on the 30th. With the defaults in January,
        // -1m rolls back to December of the previous year.
        absoluteDate = absoluteDate.AddYears(relativeYear);
        absoluteDate = absoluteDate.AddMonths(relativeMonth);
        absoluteDate = absoluteDate.AddDays(relativeDay);
        if (day == -1)
        {
          // Going to the 1st of the next month and back one day gives the last day of the month:
          // 28, 29, 30 or 31 as the calendar requires.
          absoluteDate = absoluteDate.AddMonths(1);
          absoluteDate = absoluteDate.AddDays(-1);
        }
      }
      catch
      {
        // ArgumentOutOfRangeException from the DateTime constructor or the Add calls (month 13,
        // day 30 of month 02, results past year 9999) and OverflowException from int.Parse on
        // offsets too long for int all end here as false.
        return false;
      }
      return true;
    }

  }
}
