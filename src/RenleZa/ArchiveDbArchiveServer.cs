/*
 * Reads archived inventory, hardware status, storage and performance data for one monitored
 * instance from a SQL Server archive database, and shapes the rows into the inventory, hardware,
 * storage and counter types that the overridden methods return. Each public query builds its SQL
 * text and takes _lock. It then lets ReconnectDb open or reopen the single shared connection,
 * prepares the command once and caches it in _SqlCommandPrepareMap under that exact text.
 * GetInstanceSetupId resolves and caches the instance setup id that every query binds as its first
 * parameter, and it must run under the lock after ReconnectDb. Connection or query failures return
 * null and set LastErrorMessage, while single rows that fail to convert are skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Diagnostics;

namespace RenleZa
{
#region ArchiveDb の派生クラスで直接ログを取得できるクラス
    /// <summary>
    /// Serves queries over one SqlConnection that it owns. The connection, the prepared-command
    /// cache and the cached setup id are shared by all queries and are used only inside lock
    /// (_lock), except in Dispose. Constructing an instance does not connect, so the first query
    /// pays the connect cost.
    /// </summary>
    public class ArchiveDbArchiveServer : ArchiveDb, IDisposable
    {
        /// <summary>
        /// Null until the first ReconnectDb. It is replaced by a new SqlConnection whenever it is
        /// not Open, and the commands built on the old connection are dropped from the cache at the
        /// same time.
        /// </summary>
        private SqlConnection _Connection;
        /// <summary>
        /// Prepared commands keyed by their full SQL text, plus the fixed key "GetInstanceSetupId".
        /// The commands are bound to _Connection, which is why ReconnectDb clears the map whenever
        /// it replaces the connection. Dispose disposes whatever is still in the map.
        /// </summary>
        private Dictionary<string, SqlCommand> _SqlCommandPrepareMap = new Dictionary<string, SqlCommand>();
        /// <summary>
        /// Looked up once by GetInstanceSetupId and then reused for the object's lifetime,
        /// including across reconnects. It stays null while the lookup finds no row or fails, so
        /// the lookup is retried on the next query.
        /// </summary>
        private int? _InstanceSetupId;
        /// <summary>
        /// _ComputerName and _InstanceId are the lookup keys bound in GetInstanceSetupId. The
        /// server, database, user and password fields feed the connection string built in
        /// ReconnectDb.
        /// </summary>
        private string _ComputerName;
        private string _ServerName;
        private string _DbName;
        private string _UserId;
        private string _Password;
        /// <summary>
        /// Seconds, written into the connection string as Connection Timeout.
        /// </summary>
        private int _ConnectTimeout;
        /// <summary>
        /// Set on every prepared command. For SqlCommand a value of 0 means no time limit, and 0 is
        /// the constructor default.
        /// </summary>
        private int _CommandTimeout;


#region 関数
        /// <summary>
        /// Only stores the settings and opens no connection. ReconnectDb opens the connection
        /// lazily under the lock on the first query. A wrong server name or wrong credentials
        /// therefore show up as a null result and a LastErrorMessage from that query, not as an
        /// exception from the constructor.
        /// </summary>
        public ArchiveDbArchiveServer(string computerName, string instanceId, string serverName, string dbName = "bradeno6_archive", string userId = "bradeno6archivemgruser", string password = "YOUR_PASSWORD", int connectTimeout = 5, int commandTimeout = 0)
        {
            _ComputerName = computerName;
            _InstanceId = instanceId;
            _ServerName = serverName;
            _DbName = dbName;
            _UserId = userId;
            _Password = password;
            _ConnectTimeout = connectTimeout;
            _CommandTimeout = commandTimeout;
            _Connection = null;
        }


        /// <summary>
        /// Disposes the cached commands, then closes and disposes the connection, and swallows any
        /// exception. It does not take _lock, so call it only once no query is running on another
        /// thread.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach (KeyValuePair<string, SqlCommand> item in _SqlCommandPrepareMap)
                {
                    // The commands are disposed before the connection they are tied to.
                    item.Value.Dispose();
                }

                if (_Connection != null)
                {
                    _Connection.Close();
                    _Connection.Dispose();
                }
            }
            catch
            {
            }
        }

        ~ArchiveDbArchiveServer()
        {
        }

        // 対象一覧データを取得。
        public override List<Target> GetTargets()
        {
            // 戻り値を生成。
            List<Target> target = new List<Target>();

            // 最大データ保存時間を算出。
            StringBuilder sql = new StringBuilder();
            // Lists the monitored targets. For each class_name it returns the value of the
            // config.name property in the VMInventory namespace, taken only from the most recent
            // archive_time of this instance.
            sql.Append("SELECT ");
            sql.Append("[class_name] ");
            sql.Append(",[value] ");
            sql.Append("FROM ");
            sql.Append("[bradeno_archive_sysinfo] t1 ");
            sql.Append("LEFT OUTER JOIN ");
            sql.Append("[bradeno_archive_sysinfo_id] t2 ");
            sql.Append("ON (t1.[sysinfo_id] = t2.[sysinfo_id]) ");
            sql.Append("WHERE ");
            sql.Append("[instance_setup_id] = @instance_setup_id ");
            sql.Append("AND [name_space] = 'VMInventory' ");
            sql.Append("AND [property_name] = 'config.name' ");
            // The subquery takes the newest archive_time over all rows of this instance, not per
            // target, so a target that was not archived in the latest run is missing from the
            // result. Example: if A and B are archived at 10:00 and only B at 10:05, the time
            // 10:05 is chosen and only B is returned.
            sql.Append("AND [archive_time] = (SELECT MAX([archive_time]) FROM [bradeno_archive_sysinfo] WHERE [instance_setup_id] = @instance_setup_id) ");

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                // The SQL text doubles as the cache key. The command is created and prepared only
                // on the first call after a connect or reconnect, and later calls reuse it with
                // fresh parameter values.
                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    // Parameters are later set by index, so the order in which they are added here
                    // must match the index assignments below.
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                // GetInstanceSetupId runs here, after ReconnectDb, because it may need to prepare
                // its own lookup command on the newly opened connection. When no setup id can be
                // found, -1 is bound instead and the query still runs with that value.
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                // The SQL text and each parameter value are written through Debug.WriteLine, which
                // only produces output in builds that define DEBUG.
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    // The using block closes the reader before the lock is released.
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns are read by position in SELECT order: 0 is class_name and 1
                            // is the config.name value. ToString turns a database NULL into an
                            // empty string instead of throwing.
                            target.Add(new Target(reader[0].ToString(), reader[1].ToString()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while executing or reading discards the partial list. The caller
                    // gets null and the message is kept in LastErrorMessage.
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // 対象名でソートして返す。
            target.Sort(delegate(Target obj1, Target obj2)
            {
                // The sort runs after the lock is released and orders by Name using
                // string.CompareTo, which compares by the current culture rather than ordinally.
                return obj1.Name.CompareTo(obj2.Name);
            });

            // An empty list, not null, means the query ran but found no rows.
            return target;
        }

        // 最終インベントリ取得時刻を取得。
        public override DateTime? GetInventoryUpdatedDateTime()
        {
            // 最新データ保存時間を算出。
            StringBuilder sql = new StringBuilder();
            // Asks only for the newest archive_time of this instance. MAX over no rows still
            // yields a single row, holding NULL.
            sql.Append("SELECT ");
            sql.Append("MAX([archive_time]) ");
            sql.Append("FROM [bradeno_archive_sysinfo] ");
            sql.Append("WHERE ");
            sql.Append("[instance_setup_id] = @instance_setup_id");

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                // Uses the same cache-then-bind steps as GetTargets, with only the setup id bound.
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A NULL maximum means the instance has no archived rows. This case
                            // also returns null, so a null result does not by itself mean that an
                            // error occurred.
                            if (reader.IsDBNull(0))
                            {
                                return null;
                            }
                            else
                            {
                                return reader.GetDateTime(0);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // Reached only if the reader returns no row at all.
            return null;
        }

        // 最終インベントリデータを取得。
        // @param targetNameList 保存対象リスト。
        // @param endDateTime 終了時刻。
        // @return 最終インベントリデータのディクショナリを返す。
        //         ディクショナリのキーは対象名（保存対象は、targetNameList で指定）で、
        //         値はプロパティのディクショナリをを返す。
        //         プロパティのディクショナリのキーは、プロパティ名。
        public override Dictionary<string, Dictionary<string, Inventory>> GetInventoryLastTime(List<string> targetNameList = null, DateTime? endDateTime = null)
        {
            // 戻り値を生成。
            Dictionary<string, Dictionary<string, Inventory>> inventorys = new Dictionary<string, Dictionary<string, Inventory>>();

            // インベントリを取得。
            StringBuilder sql = new StringBuilder(
                "SELECT [class_name] ,[archive_time] ,[property_name] ,[value] " +
                "FROM [bradeno_archive_sysinfo] t1 " +
                "LEFT OUTER JOIN [bradeno_archive_sysinfo_id] t2 ON (t1.[sysinfo_id] = t2.[sysinfo_id]) " +
                "WHERE [instance_setup_id] = @instance_setup_id " +
                "AND [name_space] = 'VMInventory' " +
                "AND [archive_time] = " +
                "(SELECT MAX([archive_time]) FROM [bradeno_archive_sysinfo] WHERE [instance_setup_id] = t1.[instance_setup_id] AND [archive_time] <= @archive_time) ");

            // Returns target → property name → Inventory for the newest archive at or before
            // endDateTime. The subquery correlates on t1.instance_setup_id and ignores the target
            // filter, so it picks the newest time for the whole instance, and targets absent from
            // that run are left out. The filter appended here narrows only the outer rows.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                // Whatever text ToExpression returns becomes part of the SQL and therefore of the
                // cache key. Lists that produce different text each get their own prepared
                // command, which is kept until the next reconnect or Dispose.
                sql.Append(ToExpression("[class_name]", targetNameList));
                sql.Append(" ");
            }
            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;
                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@archive_time", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                // When endDateTime is missing, DateTime.MaxValue is bound, so the newest archive
                // overall is chosen.
                sqlCommand.Parameters[1].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row is converted inside its own try. A row whose column cannot
                            // be read as the expected type, such as a NULL passed to GetString, is
                            // silently skipped, and the remaining rows are still read.
                            try
                            {
                                // 対象名、インベントリ時刻、プロパティ名を取得。
                                Inventory inventory =
                                   new Inventory(reader.GetString(0),         // 対象名
                                                 reader.GetDateTime(1),       // 保存時刻
                                                 reader.GetString(2),         // プロパティ名
                                                 reader.GetString(3));        // 値

                                // 対象が無ければ追加。
                                if (!inventorys.ContainsKey(
                                    inventory.Target)
                                   )
                                {
                                    // One inner dictionary per target, created on that target's
                                    // first row.
                                    inventorys.Add(inventory.Target,
                                      new Dictionary<string, Inventory>());
                                }

                                // プロパティが無ければ追加。
                                if (!inventorys[inventory.Target].ContainsKey(
                                    inventory.PropertyName)
                                   )
                                {
                                    // If a property name occurs twice for the same target, the
                                    // first row read is kept and later ones are ignored. The
                                    // SELECT has no ORDER BY, so which row comes first is up to
                                    // the server.
                                    inventorys[inventory.Target].Add(inventory.PropertyName, inventory);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }
            // Null only on a connection or query failure; an empty dictionary means no matching
            // rows.
            return inventorys;
        }

        // インベントリデータを取得。
        // @param targetNameList 保存対象リスト。
        // @param beginDateTime 開始時刻。
        // @param endDateTime 終了時刻。
        // @return インベントリデータのディクショナリを返す。
        //         ディクショナリのキーは時刻、バリューはディクショナリ（対象名／プロパティ名のディクショナリ）。
        public override Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>> GetInventoryTimelines(List<string> targetNameList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            // 戻り値を生成。
            Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>> inventorys = new Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>>();

            // インベントリを取得。
            StringBuilder sql = new StringBuilder(
                "SELECT [class_name] ,[archive_time] ,[property_name] ,[value] " +
                "FROM [bradeno_archive_sysinfo] t1 " +
                "LEFT OUTER JOIN [bradeno_archive_sysinfo_id] t2 ON (t1.[sysinfo_id] = t2.[sysinfo_id]) " +
                "WHERE [instance_setup_id] = @instance_setup_id " +
                "AND [name_space] = 'VMInventory' " +
                "AND [archive_time] BETWEEN @beginDateTime AND @endDateTime ");

            // Handles the filter as GetInventoryLastTime does, but reads rows from every
            // archive_time between the two bounds inclusive (BETWEEN). The result is time → target
            // → property name → Inventory.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                sql.Append(ToExpression("[class_name]", targetNameList));
                sql.Append(" ");
            }

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@beginDateTime", System.Data.SqlDbType.DateTime));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                // Without a begin time, the lower bound is 1753-01-01, the earliest value the SQL
                // Server datetime type can hold. The upper bound falls back to DateTime.MaxValue,
                // so omitting both bounds reads the whole history.
                sqlCommand.Parameters[1].Value = beginDateTime ?? new DateTime(1753, 1, 1);
                sqlCommand.Parameters[2].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // 対象名、インベントリ時刻、プロパティ名を取得。
                                Inventory inventory =
                                   new Inventory(reader.GetString(0),         // 対象名
                                                 reader.GetDateTime(1),       // 保存時刻
                                                 reader.GetString(2),         // プロパティ名
                                                 reader.GetString(3));        // 値


                                // 時刻が無ければ追加。
                                if (!inventorys.ContainsKey(inventory.Time))
                                {
                                    // The outer level is keyed by Inventory.Time, which comes from
                                    // archive_time, so rows from one archive run share the same
                                    // key.
                                    inventorys.Add(inventory.Time, new Dictionary<string, Dictionary<string, Inventory>>());
                                }


                                // 対象が無ければ追加。
                                if (!inventorys[inventory.Time].ContainsKey(inventory.Target))
                                {
                                    inventorys[inventory.Time].Add(inventory.Target, new Dictionary<string, Inventory>());
                                }


                                // プロパティが無ければ追加。
                                if (!inventorys[inventory.Time][inventory.Target].ContainsKey(
                                    inventory.PropertyName)
                                   )
                                {
                                    // A property name repeated within one time and target keeps
                                    // the first row read.
                                    inventorys[inventory.Time][inventory.Target].Add(inventory.PropertyName, inventory);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // Entries come back in dictionary order; the times are not sorted here.
            return inventorys;
        }

        // ハードウェアステータスデータを取得。
        // @param beginDateTime 開始時刻。
        // @param endDateTime 終了時刻。
        // @return ハードウェアステータスデータのディクショナリを返す。
        //         ディクショナリのキーは保存時刻、バリューはハードウェアステータスデータのリスト。
        public override Dictionary<DateTime, List<Hardware>> GetHardwareTimelines(DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            // First collects time → target → property, as GetInventoryTimelines does, but only for
            // rows with an empty class_name and a property starting with one of the four status
            // prefixes. It then turns the numbered status properties into Hardware entries per
            // time.
            Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>> inventorys = new Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>>();

            // インベントリを取得。
            StringBuilder sql = new StringBuilder(
                "SELECT [class_name] ,[archive_time] ,[property_name] ,[value] " +
                "FROM [bradeno_archive_sysinfo] t1 " +
                "LEFT OUTER JOIN [bradeno_archive_sysinfo_id] t2 ON (t1.[sysinfo_id] = t2.[sysinfo_id]) " +
                "WHERE [instance_setup_id] = @instance_setup_id " +
                "AND [name_space] = 'VMInventory' " +
                "AND [class_name] = '' " +
                "AND [archive_time] BETWEEN @beginDateTime AND @endDateTime " +
                "AND (" +
                "   [property_name] LIKE 'cpuStatusInfo.%' " +
                "OR [property_name] LIKE 'memoryStatusInfo.%' " +
                "OR [property_name] LIKE 'storageStatusInfo.%' " +
                "OR [property_name] LIKE 'numericSensorInfo.%' " +
                ") ");

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                // Same prepare-once cache as the other queries; the three parameters are later set
                // by index 0, 1 and 2.
                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@beginDateTime", System.Data.SqlDbType.DateTime));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                sqlCommand.Parameters[1].Value = beginDateTime ?? new DateTime(1753, 1, 1);
                sqlCommand.Parameters[2].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // 対象名、インベントリ時刻、プロパティ名を取得。
                                Inventory inventory =
                                   new Inventory(reader.GetString(0),         // 対象名
                                                 reader.GetDateTime(1),       // 保存時刻
                                                 reader.GetString(2),         // プロパティ名
                                                 reader.GetString(3));        // 値

                                // 時間が無ければ設定
                                if (!inventorys.ContainsKey(inventory.Time))
                                {
                                    // A time key is added on the first row of that archive run.
                                    inventorys.Add(
                                        inventory.Time,
                                        new Dictionary<string,
                                            Dictionary<string, Inventory>>()
                                       );
                                }


                                // 対象(empty)が無ければ設定
                                if (!inventorys[inventory.Time].ContainsKey(inventory.Target))
                                {
                                    inventorys[inventory.Time].Add(
                                        inventory.Target,
                                        new Dictionary<string, Inventory>()
                                       );
                                }


                                // プロパティが無ければ設定
                                if (!inventorys[inventory.Time][inventory.Target].ContainsKey(
                                    inventory.PropertyName)
                                   )
                                {
                                    // For a repeated property within the same time and target, the
                                    // first row is kept.
                                    inventorys[inventory.Time][inventory.Target].Add(
                                        inventory.PropertyName,
                                        inventory
                                       );
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // The conversion runs outside the lock because it only touches local data.
            Dictionary<DateTime, List<Hardware>> results =
                new Dictionary<DateTime, List<Hardware>>();


            // 取得データに対する処理
            foreach (KeyValuePair<DateTime,Dictionary<string,Dictionary<string, Inventory>>> itemTime in inventorys)
            {
                DateTime time = itemTime.Key;
                // Each time gets a list even when no complete entry is found, so a time with only
                // incomplete properties maps to an empty list.
                results.Add(time, new List<Hardware>());

                foreach (KeyValuePair<string, Dictionary<string, Inventory>> itemTarget in itemTime.Value)
                {
                    string target = itemTarget.Key;
                    Dictionary<string, Inventory> inventory = itemTarget.Value;

                    // The four prefixes are scanned in this order, so for each target the list
                    // holds the entries of one prefix before those of the next.
                    foreach (string hardwareKey in new string[]{
                        "cpuStatusInfo", "memoryStatusInfo",
                        "storageStatusInfo", "numericSensorInfo"})
                    {
                        // Entries are numbered from 0 and read until the first gap. Example: if
                        // cpuStatusInfo.0.* and cpuStatusInfo.1.* are complete but
                        // cpuStatusInfo.2.name is absent, two CPU entries are produced, and an
                        // entry numbered 3 is never reached.
                        int index = 0;
                        while (true)
                        {
                            // The prefix is concatenated first and string.Format then fills {0}
                            // with the index, giving keys such as cpuStatusInfo.0.sensorType.
                            string keySensorType = string.Format(hardwareKey + ".{0}.sensorType", index);
                            string keyName = string.Format(hardwareKey + ".{0}.name", index);
                            string keyStatus = string.Format(hardwareKey + ".{0}.status", index);
                            string keyCurrentReading = string.Format(hardwareKey + ".{0}.currentReading", index);

                            // sensorType, name and status are all required; if any one is missing,
                            // the scan for this prefix ends.
                            if (   !inventory.ContainsKey(keySensorType)
                                || !inventory.ContainsKey(keyName)
                                || !inventory.ContainsKey(keyStatus))
                            {
                                break;
                            }

                            string sensorType = inventory[keySensorType].Value;
                            string name = inventory[keyName].Value;
                            string status = inventory[keyStatus].Value;
                            // currentReading is optional and becomes an empty string when it is
                            // absent.
                            string currentReading =
                                inventory.ContainsKey(keyCurrentReading) ?
                                inventory[keyCurrentReading].Value : "";

                            Hardware result = new Hardware(
                                time, sensorType, name, status, currentReading);
                            // List.Contains relies on Hardware's equality, so entries that compare
                            // equal are kept only once per time.
                            if (!results[time].Contains(result))
                            {
                                results[time].Add(result);
                            }

                            // The index advances only after a complete entry, which is what makes
                            // the loop stop at the first gap.
                            ++index;
                        }
                    }
                }
            }

            // Null from this method means a connection or query failure; otherwise there is one
            // list per archive time found.
            return results;
        }

        // ホストのストレージ情報取得(最終情報)。
        // @param endDateTime 終了時刻。
        // @return ストレージ情報リストを返す。
        public override List<Storage> GetHostStorageLastTime(DateTime? endDateTime = null)
        {
            // インベントリを取得。
            Dictionary<DateTime, Dictionary<string, Inventory>> inventorys = new Dictionary<DateTime, Dictionary<string, Inventory>>();

            // Reads the host datastore summary for the newest archive at or before endDateTime. It
            // takes rows with an empty class_name whose property starts with datastore., groups
            // them as time → property name → Inventory, and converts them with ToStorageListHost.
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ");
            sql.Append("[class_name] ");
            sql.Append(",[archive_time] ");
            sql.Append(",[property_name] ");
            sql.Append(",[value] ");
            sql.Append("FROM ");
            sql.Append("[bradeno_archive_sysinfo] t1 ");
            sql.Append("LEFT OUTER JOIN ");
            sql.Append("[bradeno_archive_sysinfo_id] t2 ");
            sql.Append("ON (t1.[sysinfo_id] = t2.[sysinfo_id]) ");
            sql.Append("WHERE ");
            sql.Append("t1.[instance_setup_id] = @instance_setup_id ");
            sql.Append("AND t2.[name_space] = 'VMInventory' ");
            sql.Append("AND t2.[class_name] = '' ");
            // In LIKE, % matches any run of characters, so every datastore.<n>.<...> property is
            // fetched, including ones that ToStorageListHost does not read.
            sql.Append("AND t2.[property_name] LIKE 'datastore.%' ");
            sql.Append("AND t1.[archive_time] = ( ");
            sql.Append("SELECT MAX([archive_time]) "); 
            sql.Append("FROM [bradeno_archive_sysinfo] ");
            sql.Append("WHERE [instance_setup_id] = @instance_setup_id ");
            // The newest time is taken over all archived rows of the instance, not only datastore
            // rows. If the newest run stored no datastore properties, the result is empty.
            sql.Append("AND [archive_time] <= @endDateTime) ");

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                // Only the setup id and the upper bound are bound; this latest-value query has no
                // lower bound.
                sqlCommand.Parameters[1].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // 対象名、インベントリ時刻、プロパティ名を取得。
                                Inventory inventory =
                                   new Inventory(reader.GetString(0),         // 対象名
                                                 reader.GetDateTime(1),       // 保存時刻
                                                 reader.GetString(2),         // プロパティ名
                                                 reader.GetString(3));        // 値

                                // 時刻が無ければ追加。
                                if (!inventorys.ContainsKey(inventory.Time))
                                {
                                    inventorys.Add(inventory.Time, new Dictionary<string, Inventory>());
                                }

                                // プロパティが無ければ追加。
                                if (!inventorys[inventory.Time].ContainsKey(
                                    inventory.PropertyName)
                                   )
                                {
                                    // The map has no target level because only rows with an empty
                                    // class_name are read. A property name repeated within one
                                    // time keeps the first row.
                                    inventorys[inventory.Time].Add(inventory.PropertyName, inventory);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // Not sorted, since every row comes from the single archive time chosen by the
            // subquery.
            return ToStorageListHost(inventorys);
        }

        // ホストのストレージ情報取得(時系列)。
        // @param beginDateTime 開始時刻。
        // @param endDateTime 終了時刻。
        // @return ストレージ情報リストを返す。
        public override List<Storage> GetHostStorageTimelines(DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            // インベントリを取得。
            Dictionary<DateTime, Dictionary<string, Inventory>> inventorys = new Dictionary<DateTime, Dictionary<string, Inventory>>();

            // Uses the same datastore selection as GetHostStorageLastTime, but over every archive
            // time in the inclusive range.
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ");
            sql.Append("[class_name] ");
            sql.Append(",[archive_time] ");
            sql.Append(",[property_name] ");
            sql.Append(",[value] ");
            sql.Append("FROM ");
            sql.Append("[bradeno_archive_sysinfo] t1 ");
            sql.Append("LEFT OUTER JOIN ");
            sql.Append("[bradeno_archive_sysinfo_id] t2 ");
            sql.Append("ON (t1.[sysinfo_id] = t2.[sysinfo_id]) ");
            sql.Append("WHERE ");
            sql.Append("t1.[instance_setup_id] = @instance_setup_id ");
            sql.Append("AND t2.[name_space] = 'VMInventory' ");
            sql.Append("AND t2.[class_name] = '' ");
            sql.Append("AND t2.[property_name] LIKE 'datastore.%' ");
            sql.Append("AND t1.[archive_time] BETWEEN @beginDateTime AND @endDateTime ");

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@beginDateTime", System.Data.SqlDbType.DateTime));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }
                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                // The bounds default to 1753-01-01 and DateTime.MaxValue, as in the other timeline
                // queries.
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                sqlCommand.Parameters[1].Value = beginDateTime ?? new DateTime(1753, 1, 1);
                sqlCommand.Parameters[2].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // 対象名、インベントリ時刻、プロパティ名を取得。
                                Inventory inventory =
                                   new Inventory(reader.GetString(0),         // 対象名
                                                 reader.GetDateTime(1),       // 保存時刻
                                                 reader.GetString(2),         // プロパティ名
                                                 reader.GetString(3));        // 値

                                // 時刻が無ければ追加。
                                if (!inventorys.ContainsKey(inventory.Time))
                                {
                                    inventorys.Add(inventory.Time, new Dictionary<string, Inventory>());
                                }

                                // プロパティが無ければ追加。
                                if (!inventorys[inventory.Time].ContainsKey(
                                    inventory.PropertyName)
                                   )
                                {
                                    inventorys[inventory.Time].Add(inventory.PropertyName, inventory);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // DateTime の小さい順にソートして、ストレージを返す。
            List<Storage> storages = ToStorageListHost(inventorys);
            // Sorts the Storage entries by Time. List.Sort is not stable, so entries with the same
            // Time may not stay in datastore index order.
            storages.Sort(delegate(Storage obj1, Storage obj2)
            {
                return obj1.Time.CompareTo(obj2.Time);
            });
            // Null only on a connection or query failure.
            return storages;
        }

        // ゲストのストレージ情報取得(最終情報)。
        // @param targetNameList 対象リスト。
        // @param endDateTime 終了時刻。
        // @return ストレージ情報リストを返す。
        public override List<Storage> GetGuestStorageLastTime(List<string> targetNameList = null, DateTime? endDateTime = null)
        {
            // インベントリを取得。
            Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>> inventorys = new Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>>();

            // Reads guest disk properties (guest.disc.*) for the newest archive at or before
            // endDateTime, groups them as time → target → property, and converts them with
            // ToStorageListGuest. Unlike the host version, class_name is not restricted, so each
            // target contributes its own disks.
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ");
            sql.Append("[class_name] ");
            sql.Append(",[archive_time] ");
            sql.Append(",[property_name] ");
            sql.Append(",[value] ");
            sql.Append("FROM ");
            sql.Append("[bradeno_archive_sysinfo] t1 ");
            sql.Append("LEFT OUTER JOIN ");
            sql.Append("[bradeno_archive_sysinfo_id] t2 ");
            sql.Append("ON (t1.[sysinfo_id] = t2.[sysinfo_id]) ");
            sql.Append("WHERE ");
            sql.Append("[instance_setup_id] = @instance_setup_id ");
            sql.Append("AND [name_space] = 'VMInventory' ");
            sql.Append("AND [property_name] LIKE 'guest.disc.%' ");
            sql.Append("AND [archive_time] = ( ");
            sql.Append("SELECT MAX([archive_time]) FROM [bradeno_archive_sysinfo] ");
            sql.Append("WHERE [instance_setup_id] = @instance_setup_id ");
            // The newest time is chosen for the whole instance before any target filter applies.
            sql.Append("AND [archive_time] <= @endDateTime) ");

            // Appended after the subquery's closing parenthesis, so it filters only the outer
            // rows.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                sql.Append(ToExpression("[class_name]", targetNameList));
                sql.Append(" ");
            }

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                sqlCommand.Parameters[1].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // 対象名、インベントリ時刻、プロパティ名を取得。
                                Inventory inventory =
                                   new Inventory(reader.GetString(0),         // 対象名
                                                 reader.GetDateTime(1),       // 保存時刻
                                                 reader.GetString(2),         // プロパティ名
                                                 reader.GetString(3));        // 値

                                // 時刻が無ければ追加。
                                if (!inventorys.ContainsKey(inventory.Time))
                                {
                                    inventorys.Add(inventory.Time, new Dictionary<string, Dictionary<string, Inventory>>());
                                }

                                // 対象が無ければ追加。
                                if (!inventorys[inventory.Time].ContainsKey(inventory.Target))
                                {
                                    inventorys[inventory.Time].Add(inventory.Target, new Dictionary<string, Inventory>());
                                }

                                // Unlike the other inventory methods, this adds without a
                                // ContainsKey check. A repeated property name throws
                                // ArgumentException, the per-row catch swallows it, and so the
                                // first row is still kept.
                                inventorys[inventory.Time][inventory.Target].Add(inventory.PropertyName, inventory);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // Not sorted; every entry comes from one archive time.
            return ToStorageListGuest(inventorys);
        }

        // ゲストのストレージ情報取得(時系列)。
        // @param targetNameList 対象リスト。
        // @param beginDateTime 開始時刻。
        // @param endDateTime 終了時刻。
        // @return ストレージ情報リストを返す。
        public override List<Storage> GetGuestStorageTimelines(List<string> targetNameList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            // インベントリを取得。
            Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>> inventorys = new Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>>();

            // Reads guest disks across the inclusive time range, grouped as in
            // GetGuestStorageLastTime and sorted by time after conversion.
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ");
            sql.Append("[class_name] ");
            sql.Append(",[archive_time] ");
            sql.Append(",[property_name] ");
            sql.Append(",[value] ");
            sql.Append("FROM ");
            sql.Append("[bradeno_archive_sysinfo] t1 ");
            sql.Append("LEFT OUTER JOIN ");
            sql.Append("[bradeno_archive_sysinfo_id] t2 ");
            sql.Append("ON (t1.[sysinfo_id] = t2.[sysinfo_id]) ");
            sql.Append("WHERE ");
            sql.Append("[instance_setup_id] = @instance_setup_id ");
            sql.Append("AND [name_space] = 'VMInventory' ");
            sql.Append("AND [property_name] LIKE 'guest.disc.%' ");
            sql.Append("AND [archive_time] BETWEEN @beginDateTime AND @endDateTime ");

            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                sql.Append(ToExpression("[class_name]", targetNameList));
                sql.Append(" ");
            }
 
            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@beginDateTime", System.Data.SqlDbType.DateTime));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                sqlCommand.Parameters[1].Value = beginDateTime ?? new DateTime(1753, 1, 1);
                sqlCommand.Parameters[2].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // 対象名、インベントリ時刻、プロパティ名を取得。
                                Inventory inventory =
                                   new Inventory(reader.GetString(0),         // 対象名
                                                 reader.GetDateTime(1),       // 保存時刻
                                                 reader.GetString(2),         // プロパティ名
                                                 reader.GetString(3));        // 値

                                // 時刻が無ければ追加。
                                if (!inventorys.ContainsKey(inventory.Time))
                                {
                                    inventorys.Add(inventory.Time, new Dictionary<string, Dictionary<string, Inventory>>());
                                }

                                // 対象が無ければ追加。
                                if (!inventorys[inventory.Time].ContainsKey(inventory.Target))
                                {
                                    inventorys[inventory.Time].Add(inventory.Target, new Dictionary<string, Inventory>());
                                }

                                // A duplicate property throws here and the catch below skips it,
                                // keeping the first row.
                                inventorys[inventory.Time][inventory.Target].Add(inventory.PropertyName, inventory);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // DateTime の小さい順にソートして、ストレージを返す。
            List<Storage> storages = ToStorageListGuest(inventorys);
            // Same sort by Time as the host timeline, and equally unstable, so entries sharing a
            // time may change relative order.
            storages.Sort(delegate(Storage obj1, Storage obj2)
            {
                return obj1.Time.CompareTo(obj2.Time);
            });
            return storages;
        }

        // カウンタ情報を取得。
        // @return カウンタ情報のリストを返す。
        public override List<CounterData> GetPerformanceCounterInfo()
        {
            // 戻り値を生成。
            List<CounterData> values = new List<CounterData>();

            // カウンタ情報取得用SQLを生成。
            StringBuilder sql = new StringBuilder(
                "SELECT DISTINCT [counter_id] " +
                ",[counter_name] " +
                ",[group_string] " +
                ",[unit_string] " +
                ",[summary] " +
                "FROM [bradeno_archive_performance_counterid] " +
                "WHERE [instance_setup_id] = @instance_setup_id " +
                "ORDER BY [counter_id] ");

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                // Fetches the counter definitions for this instance, ordered by counter_id.
                // DISTINCT removes only rows that repeat in all five columns, so one id whose
                // names or units differ can still appear more than once.
                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // カウンタ情報を取得。
                                CounterData data = new CounterData(
                                    "",                        // ダミーの対象名
                                    (ulong)reader.GetInt32(0),                // カウンタID
                                    reader.GetString(1),                   // カウンタ名
                                    reader.GetString(2),                   // グループ名
                                    reader.GetString(3),                   // 単位名
                                    reader.GetString(4)                    // 摘要
                                    );

                                // counter_id is read as a 32-bit integer and cast to ulong. A row
                                // whose first column is not an int, or that has NULL in any string
                                // column, is skipped by the catch. Every entry carries an empty
                                // target name.
                                values.Add(data);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // Null only on a connection or query failure.
            return values;
        }

        // 最終パフォーマンスデータを取得。
        // @param targetNameList 対象リスト。
        // @param counterIdList カウンタIDリスト。
        // @param instanceIdList インスタンスIDリスト。
        // @param endDateTime 検索終了時刻。
        // @return 最終パフォーマンスデータのディクショナリを返す。
        //         ディクショナリのキーはカウンタ情報、バリューは最終パフォーマンス値。
        public override Dictionary<CounterData, CounterValue> GetPerformanceLastTime(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? endDateTime = null)
        {
            // 戻り値を生成。
            Dictionary<CounterData, CounterValue> values = new Dictionary<CounterData, CounterValue>();

            // 最終パフォーマンスデータを取得。
            StringBuilder sql = new StringBuilder();
            // Gets the latest value of each counter. Each performance row is joined to its
            // definition on setup id and counter id, and only rows at the newest archive_time at
            // or before endDateTime are kept. Reader indices below follow the SELECT order: 0
            // counter_id, 1–4 definition text, 5 target, 6 time, 7 instance, 8 value.
            sql.Append("SELECT ");
            sql.Append("t1.[counter_id] ");
            sql.Append(",[counter_name] ");
            sql.Append(",[group_string] ");
            sql.Append(",[unit_string] ");
            sql.Append(",[summary] ");
            sql.Append(",[target] ");
            sql.Append(",t1.[archive_time] ");
            sql.Append(",[instance] ");
            sql.Append(",[value] ");
            sql.Append("FROM ");
            sql.Append("[bradeno_archive_performance] t1 ");
            sql.Append("LEFT OUTER JOIN ");
            sql.Append("[bradeno_archive_performance_counterid] t2 ");
            sql.Append("ON (t1.[instance_setup_id] = t2.[instance_setup_id] AND t1.[counter_id] = t2.[counter_id]) ");
            sql.Append("WHERE ");
            sql.Append("t1.[instance_setup_id] = @instance_setup_id ");
            // The subquery has no target, counter or instance filter, so the chosen time is the
            // newest for the whole instance. Example: if the requested targets were last sampled
            // at 10:00 but another target at 10:05, then 10:05 is chosen and the requested targets
            // return nothing.
            sql.Append("AND t1.[archive_time] = ( SELECT MAX([archive_time]) FROM [bradeno_archive_performance] WHERE [instance_setup_id] = @instance_setup_id AND [archive_time] <= @archive_time) ");

            // Each filter is appended as text, becomes part of the cache key, and narrows only the
            // outer rows.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                sql.Append(ToExpression("t1.[target]", targetNameList));
                sql.Append(" ");
            }

            if (counterIdList != null && counterIdList.Count > 0)
            {
                // 保存カウンタID指定時
                sql.Append("AND ");
                sql.Append(ToExpression("t1.[counter_id]", counterIdList));
                sql.Append(" ");
            }

            if (instanceIdList != null && instanceIdList.Count > 0)
            {
                // 保存インスタンスID指定時
                sql.Append("AND ");
                sql.Append(ToExpression("t1.[instance]", instanceIdList));
                sql.Append(" ");
            }

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@archive_time", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                // This query names its upper bound @archive_time, bound as parameter index 1.
                sqlCommand.Parameters[1].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // カウンタ情報を取得。
                                CounterData data = new CounterData(
                                    reader.GetString(5),                    // 対象名
                                    (ulong)reader.GetInt32(0),              // カウンタID
                                    reader.GetString(1),                    // カウンタ名
                                    reader.GetString(2),                    // グループ名
                                    reader.GetString(3),                    // 単位名
                                    reader.GetString(4),                    // 摘要
                                    reader.GetString(7)                     // インスタンスID
                                    );

                                // 値を取得。
                                CounterValue value = new CounterValue(
                                    reader.GetDateTime(6),                  // 時刻
                                    reader.GetDecimal(8)                    // 値
                                    );

                                // Dictionary.Add throws on a key that is already present, and the
                                // catch skips that row. The first row read for an equal
                                // CounterData is therefore kept, with equality as CounterData
                                // defines it.
                                values.Add(data, value);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // Null only on a connection or query failure.
            return values;
        }

        //最新日時にて仮想マシンが持っているカウンタのみのパフォーマンスデータを取得
        //複合SQLを使用しているメソッドと同じ動作だが、処理時間を短縮
        public override Dictionary<CounterData, CounterValue> GetPerformanceLastTimeEachVm(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? endDateTime = null)
        {
            // 戻り値を生成。
            Dictionary<CounterData, CounterValue> values = new Dictionary<CounterData, CounterValue>();

            // 最終パフォーマンスデータを取得。
            StringBuilder sql = new StringBuilder();
            // Returns the same columns and result shape as GetPerformanceLastTime, but computes
            // the newest archive_time only over the requested targets.
            sql.Append("SELECT ");
            sql.Append("t1.[counter_id] ");
            sql.Append(",[counter_name] ");
            sql.Append(",[group_string] ");
            sql.Append(",[unit_string] ");
            sql.Append(",[summary] ");
            sql.Append(",[target] ");
            sql.Append(",t1.[archive_time] ");
            sql.Append(",[instance] ");
            sql.Append(",[value] ");
            sql.Append("FROM ");
            sql.Append("[bradeno_archive_performance] t1 ");
            sql.Append("LEFT OUTER JOIN ");
            sql.Append("[bradeno_archive_performance_counterid] t2 ");
            sql.Append("ON (t1.[instance_setup_id] = t2.[instance_setup_id] AND t1.[counter_id] = t2.[counter_id]) ");
            sql.Append("WHERE ");
            sql.Append("t1.[instance_setup_id] = @instance_setup_id ");
            // The target filter goes both inside this subquery, on its own [target] column, and
            // into the outer query on t1.[target]. Example: with A at 10:00, B at 10:05 and
            // another target at 10:10, asking for A and B picks 10:05 and returns B's rows, while
            // GetPerformanceLastTime would pick 10:10 and return none.
            sql.Append("AND t1.[archive_time] = ( ");
            sql.Append("    SELECT ");
            sql.Append("        MAX([archive_time]) ");
            sql.Append("    FROM ");
            sql.Append("        [bradeno_archive_performance] ");
            sql.Append("    WHERE ");
            sql.Append("        [instance_setup_id] = @instance_setup_id ");
            sql.Append("        AND [archive_time] <= @endDateTime ");
            // Appended before the subquery's closing parenthesis, which is added next, so this
            // copy restricts which rows MAX looks at.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                sql.Append(ToExpression("[target]", targetNameList));
                sql.Append(" ");
            }
            sql.Append("    ) ");
            // This second copy filters the returned rows. The counter and instance filters apply
            // only here, not to the MAX.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                sql.Append(ToExpression("t1.[target]", targetNameList));
                sql.Append(" ");
            }

            if (counterIdList != null && counterIdList.Count > 0)
            {
                // 保存カウンタID指定時
                sql.Append("AND ");
                sql.Append(ToExpression("t1.[counter_id]", counterIdList));
                sql.Append(" ");
            }

            if (instanceIdList != null && instanceIdList.Count > 0)
            {
                // 保存インスタンスID指定時
                sql.Append("AND ");
                sql.Append(ToExpression("t1.[instance]", instanceIdList));
                sql.Append(" ");
            }

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                sqlCommand.Parameters[1].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // カウンタ情報を取得。
                                CounterData data = new CounterData(
                                    reader.GetString(5),                    // 対象名
                                    (ulong)reader.GetInt32(0),              // カウンタID
                                    reader.GetString(1),                    // カウンタ名
                                    reader.GetString(2),                    // グループ名
                                    reader.GetString(3),                    // 単位名
                                    reader.GetString(4),                    // 摘要
                                    reader.GetString(7)                     // インスタンスID
                                    );

                                // 値を取得。
                                CounterValue value = new CounterValue(
                                    reader.GetDateTime(6),                  // 時刻
                                    reader.GetDecimal(8)                    // 値
                                    );

                                // Duplicate keys are skipped by the catch, so the first row is
                                // kept.
                                values.Add(data, value);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // Null only on a connection or query failure.
            return values;
        }

        // パフォーマンスデータを取得(詳細用)。
        // @param targetNameList 対象リスト。
        // @param counterIdList カウンタIDリスト。
        // @param instanceIdList インスタンスIDリスト。
        // @param beginDateTime 開始時刻。
        // @param endDateTime 終了時刻。
        // @return パフォーマンスデータのディクショナリを返す。
        //         ディクショナリのキーはカウンタ情報、バリューはパフォーマンス値のリスト（リストは、開始時刻～終了時刻に対する）。
        public override Dictionary<CounterData, List<CounterValue>> GetPerformanceDetailsTimelines(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            // 戻り値を生成。
            Dictionary<CounterData, List<CounterValue>> values = new Dictionary<CounterData, List<CounterValue>>();

            // パフォーマンスデータを取得。
            StringBuilder sql = new StringBuilder(
                "SELECT t1.[counter_id] " +
                ",[counter_name] " +
                ",[group_string] " +
                ",[unit_string] " +
                ",[summary] " +
                ",[target] " +
                ",t1.[archive_time] " +
                ",[instance] " +
                ",[value] " +
                "FROM [bradeno_archive_performance] t1 " +
                "LEFT OUTER JOIN [bradeno_archive_performance_counterid] t2 " +
                "ON (t1.[instance_setup_id] = t2.[instance_setup_id] AND t1.[counter_id] = t2.[counter_id]) " +
                "WHERE t1.[instance_setup_id] = @instance_setup_id " +
                "AND t1.[archive_time] BETWEEN @beginDateTime AND @endDateTime ");

            // Returns every sample in the inclusive range, grouped per CounterData with each
            // sample's time and value. The target filter here uses the unqualified [target]
            // column.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                // 保存対象指定時
                sql.Append("AND ");
                sql.Append(ToExpression("[target]", targetNameList));
                sql.Append(" ");
            }

            if (counterIdList != null && counterIdList.Count > 0)
            {
                // 保存カウンタID指定時
                sql.Append("AND ");
                sql.Append(ToExpression("t1.[counter_id]", counterIdList));
                sql.Append(" ");
            }

            if (instanceIdList != null && instanceIdList.Count > 0)
            {
                // 保存インスタンスID指定時
                sql.Append("AND ");
                sql.Append(ToExpression("[instance]", instanceIdList));
                sql.Append(" ");
            }

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@beginDateTime", System.Data.SqlDbType.DateTime));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                // The defaults open the range to the full datetime span, as in the inventory
                // timelines.
                sqlCommand.Parameters[1].Value = beginDateTime ?? new DateTime(1753, 1, 1);
                sqlCommand.Parameters[2].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // カウンタ情報を取得。
                                CounterData data = new CounterData(
                                    reader.GetString(5),                    // 対象名
                                    (ulong)reader.GetInt32(0),              // カウンタID
                                    reader.GetString(1),                    // カウンタ名
                                    reader.GetString(2),                    // グループ名
                                    reader.GetString(3),                    // 単位名
                                    reader.GetString(4),                    // 摘要
                                    reader.GetString(7)                     // インスタンスID
                                    );

                                // 値を取得。
                                CounterValue value = new CounterValue(
                                    reader.GetDateTime(6),                  // 時刻
                                    reader.GetDecimal(8)                    // 値
                                    );

                                // 対象が無ければ追加。
                                if (!values.ContainsKey(data))
                                {
                                    // A list is started on a key's first row, and later rows with
                                    // an equal CounterData append to it.
                                    values.Add(data, new List<CounterValue>());
                                }

                                // 値を追加。
                                values[data].Add(value);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // パフォーマンスの値を DateTime でソート。
            foreach (KeyValuePair<CounterData, List<CounterValue>> value in values)
            {
                // The SQL has no ORDER BY, so each list is sorted by time after the lock is
                // released. List.Sort is not stable, so samples with equal times may swap.
                value.Value.Sort(delegate(CounterValue data1, CounterValue data2)
                {
                    return data1.Time.CompareTo(data2.Time);
                });
            }

            // Null only on a connection or query failure.
            return values;
        }

        // パフォーマンスデータを取得(概観用)。
        // @param targetNameList 対象リスト。
        // @param counterIdList カウンタIDリスト。
        // @param instanceIdList インスタンスIDリスト。
        // @param beginDateTime 開始時刻。
        // @param endDateTime 終了時刻。
        // @param samplingInterval 集約する間隔（秒）。0 以下の場合は集約しない。
        // @return パフォーマンスデータのディクショナリを返す。
        //         ディクショナリのキーはカウンタ情報、バリューはパフォーマンス値のリスト（リストは、開始時刻～終了時刻に対する）。
        public override Dictionary<CounterKey, List<CounterValue>> GetPerformanceTimelines(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null, int samplingInterval = -1)
        {
            // 戻り値を生成。
            Dictionary<CounterKey, List<CounterValue>> values = new Dictionary<CounterKey, List<CounterValue>>();

            // パフォーマンスデータを取得(概観用)。
            StringBuilder sql = new StringBuilder();
            // Builds one of two SQL shapes. A non-positive samplingInterval returns raw samples,
            // while a positive one averages the samples into fixed buckets of that many seconds.
            // Both shapes return the same five columns in the same order (target, counter_id,
            // instance, time, value), which the reader below reads by position.
            if (samplingInterval <= 0)
            {
                sql.Append("SELECT ");
                sql.Append("[target] ");
                sql.Append(",[counter_id] ");
                sql.Append(",[instance] ");
                sql.Append(",[archive_time] ");
                sql.Append(",[value] ");
                sql.Append("FROM ");
                sql.Append("[bradeno_archive_performance] ");
                sql.Append("WHERE ");
                sql.Append("[instance_setup_id] = @instance_setup_id ");
                sql.Append("AND [archive_time] BETWEEN @beginDateTime AND @endDateTime ");

                if (targetNameList != null && targetNameList.Count > 0)
                {
                    //保存対象指定時
                    sql.Append("AND ");
                    sql.Append(ToExpression("[target]", targetNameList));
                    sql.Append(" ");
                }

                if (counterIdList != null && counterIdList.Count > 0)
                {
                    // 保存カウンタID指定時
                    sql.Append("AND ");
                    sql.Append(ToExpression("[counter_id]", counterIdList));
                    sql.Append(" ");
                }

                if (instanceIdList != null && instanceIdList.Count > 0)
                {
                    // 保存インスタンスID指定時
                    sql.Append("AND ");
                    sql.Append(ToExpression("[instance]", instanceIdList));
                    sql.Append(" ");
                }
            }
            else
            {
                // DATEDIFF で SAMPLING_INTERVAL で割れる時刻に切り下げ。
                // SAMPLING_INTERVAL で集約。
                sql.Append("SELECT ");
                sql.Append("[target] ");
                sql.Append(",[counter_id] ");
                sql.Append(",[instance] ");
                // Computes the bucket start: the seconds since 1970-01-01 are divided by
                // samplingInterval with integer division, multiplied back and added to 1970-01-01.
                // Example: samplingInterval 300 and archive_time 1970-01-01 00:12:34 give 754
                // seconds; 754 / 300 = 2, 2 * 300 = 600, so the bucket time is 00:10:00.
                sql.Append(",DATEADD(s, CAST(CAST(DATEDIFF(s, 25567, [archive_time]) / ");            // 切り下げ時刻を計算。
                // samplingInterval is an int written directly into the SQL text, so each distinct
                // interval gets its own cached prepared command.
                sql.Append(samplingInterval);
                sql.Append(" AS INTEGER) * ");                                                        // 切り下げ時刻を求める
                sql.Append(samplingInterval);
                sql.Append(" AS INTEGER), '1970-01-01 00:00:00')");
                // In SQL Server, a CAST to DECIMAL without precision or scale gives decimal(18,0),
                // so each averaged value comes back rounded to a whole number.
                sql.Append(",CAST(AVG([value]) AS DECIMAL) ");
                sql.Append("FROM ");
                sql.Append("[bradeno_archive_performance] ");
                sql.Append("WHERE ");
                sql.Append("[instance_setup_id] = @instance_setup_id ");
                sql.Append("AND [archive_time] BETWEEN @beginDateTime AND @endDateTime ");

                if (targetNameList != null && targetNameList.Count > 0)
                {
                    // 保存対象指定時
                    sql.Append("AND ");
                    sql.Append(ToExpression("[target]", targetNameList));
                    sql.Append(" ");
                }

                if (counterIdList != null && counterIdList.Count > 0)
                {
                    // 保存カウンタID指定時
                    sql.Append("AND ");
                    sql.Append(ToExpression("[counter_id]", counterIdList));
                    sql.Append(" ");
                }

                if (instanceIdList != null && instanceIdList.Count > 0)
                {
                    // 保存インスタンスID指定時
                    sql.Append("AND ");
                    sql.Append(ToExpression("[instance]", instanceIdList));
                    sql.Append(" ");
                }

                // Produces one output row per target, counter, instance and bucket.
                sql.Append("GROUP BY ");
                sql.Append("[target] ");
                sql.Append(",[counter_id] ");
                sql.Append(",[instance] ");
                // This grouping expression must stay identical to the inner part of the DATEADD
                // expression in the SELECT list. If the two differ, SQL Server rejects the time
                // column as not grouped.
                sql.Append(",CAST(DATEDIFF(s, 25567/*1970-01-01 00:00:00*/, [archive_time]) / ");    // 切り下げ時刻を求める。
                sql.Append(samplingInterval);
                sql.Append(" AS INTEGER) ");
            }

            // ロックを獲得。
            lock (_lock)
            {
                // 必要に応じて、再接続を行う。
                if (!ReconnectDb()) return null;

                // Both SQL shapes use the same parameter set, so only the text distinguishes them
                // in the cache.
                if (!_SqlCommandPrepareMap.ContainsKey(sql.ToString()))
                {
                    SqlCommand command = new SqlCommand(sql.ToString(), _Connection);
                    command.CommandTimeout = _CommandTimeout;
                    command.Parameters.Add(new SqlParameter("@instance_setup_id", System.Data.SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter("@beginDateTime", System.Data.SqlDbType.DateTime));
                    command.Parameters.Add(new SqlParameter("@endDateTime", System.Data.SqlDbType.DateTime));
                    command.Prepare();
                    _SqlCommandPrepareMap.Add(sql.ToString(), command);
                }

                SqlCommand sqlCommand = _SqlCommandPrepareMap[sql.ToString()];
                sqlCommand.Parameters[0].Value = GetInstanceSetupId() ?? -1;
                sqlCommand.Parameters[1].Value = beginDateTime ?? new DateTime(1753, 1, 1);
                sqlCommand.Parameters[2].Value = endDateTime ?? DateTime.MaxValue;

                //SQLのログ
                Debug.WriteLine("-----------------------------------------------------------------");
                Debug.WriteLine(sqlCommand.CommandText);
                foreach (SqlParameter parameter in sqlCommand.Parameters)
                {
                    Debug.WriteLine(parameter.Value.ToString());
                }
                Debug.WriteLine("-----------------------------------------------------------------");
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // カウンタ情報を取得。
                                CounterKey key = new CounterKey(
                                    reader.GetString(0),                    // 対象名
                                    (ulong)reader.GetInt32(1),              // カウンタID
                                    reader.GetString(2)                     // インスタンスID
                                    );

                                // 値を取得。
                                CounterValue value = new CounterValue(
                                    reader.GetDateTime(3),                  // 時刻
                                    reader.GetDecimal(4)                    // 値
                                    );

                                // 対象が無ければ追加。
                                if (!values.ContainsKey(key))
                                {
                                    // Values are grouped by CounterKey (target, counter id,
                                    // instance). In the averaged form, each list holds one value
                                    // per bucket.
                                    values.Add(key, new List<CounterValue>());
                                }

                                // 値を追加。
                                values[key].Add(value);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                    return null;
                }
            }

            // パフォーマンスの値を DateTime でソート。
            foreach (KeyValuePair<CounterKey, List<CounterValue>> value in values)
            {
                // Sorted by time because neither SQL shape has an ORDER BY.
                value.Value.Sort(delegate(CounterValue data1, CounterValue data2)
                {
                    return data1.Time.CompareTo(data2.Time);
                });
            }

            // Null only on a connection or query failure. Every key in the result has at least one
            // value, because a key is added only just before its first value.
            return values;
        }
#endregion

#region プライベート関数
        /// <summary>
        /// Makes sure _Connection is open before a query runs; callers hold _lock. If the
        /// connection is Open, it does nothing. Otherwise it discards the old connection and the
        /// cached commands and opens a new connection, returning false with LastErrorMessage set if
        /// Open fails.
        /// </summary>
        private bool ReconnectDb()
        {
            // 再接続が必要かをチェック。
            if ((_Connection == null) || (_Connection.State != ConnectionState.Open))
            {
                // どうやら、切断されているようだ。。。

                // データベースから切断。
                if (_Connection != null)
                {
                    // Errors from Close are ignored. If Close throws, _Connection is not set to
                    // null here, but it is overwritten a few steps later anyway.
                    try
                    {
                        // 切断処理が失敗しても気にしない（異常な状態からの復帰処理なので）。
                        _Connection.Close();
                        _Connection = null;
                    }
                    catch
                    {
                    }
                }
                // Cleared on every reconnect attempt because the cached commands are bound to the
                // connection being replaced. The commands are removed from the map, not disposed.
                _SqlCommandPrepareMap.Clear();

                // データベースに接続。
                string connectionStr = string.Format(
                    "Integrated Security=false;" +
                    "Data Source={0};" +
                    "Initial Catalog={1};" +
                    "Persist Security Info=true;" +
                    "MultipleActiveResultSets=true;" +
                    "Connection Timeout={4};" +
                    "User={2};" +
                    "Password={3};", _ServerName, _DbName, _UserId, _Password, _ConnectTimeout);

                // The connection string uses SQL Server authentication with the stored user and
                // password, enables MultipleActiveResultSets, and gives the connect timeout in
                // seconds. The new object is stored before Open, so a failed Open leaves a
                // non-open connection that the next call replaces.
                _Connection = new SqlConnection(connectionStr);
                try
                {
                    _Connection.Open();
                }
                catch (Exception ex)
                {
                    // On failure this returns false, and the calling query returns null.
                    LastErrorMessage = ex.Message;
                    return false;
                }
            }
            // True means the connection was already open or has just been opened.
            return true;
        }

        // ロックがかかっている状態で呼ぶ事。
        private int? GetInstanceSetupId()
        {
            // インスタンスIDが同じであれば、インスタンスセットアップIDは変わらない。
            if (_InstanceSetupId != null)
            {
                // Once a setup id has been found, the cached value is returned without touching
                // the database.
                return _InstanceSetupId;
            }

            SqlCommand command;
            // The lookup command lives in the same cache under a fixed key, so a reconnect clears
            // it and it is prepared again like the query commands. It uses _Connection directly,
            // which is why callers call this method after ReconnectDb.
            if (!_SqlCommandPrepareMap.ContainsKey("GetInstanceSetupId"))
            {
                command = new SqlCommand();
                command.CommandTimeout = _CommandTimeout;
                command.Connection = _Connection;
                command.CommandText =
                    "SELECT [instance_setup_id] " +
                    "FROM [bradeno_instance] " +
                    "LEFT OUTER JOIN [bradeno_machine] ON ([bradeno_machine].[machine_id] = [bradeno_instance].[machine_id]) " +
                    "WHERE [machine_unique_name] = @machine_unique_name " +
                    "AND [instance_name] = @instance_name ";
                // The parameter types and sizes (NChar 256, NVarChar 127) are given explicitly
                // before Prepare is called.
                command.Parameters.Add(new SqlParameter("@machine_unique_name", System.Data.SqlDbType.NChar, 256));
                command.Parameters.Add(new SqlParameter("@instance_name", System.Data.SqlDbType.NVarChar, 127));
                command.Prepare();
                _SqlCommandPrepareMap.Add("GetInstanceSetupId", command);
            }

            // Binds computerName and instanceId from the constructor as the machine name and the
            // instance name.
            command = _SqlCommandPrepareMap["GetInstanceSetupId"];
            command.Parameters[0].Value = _ComputerName;
            command.Parameters[1].Value = _InstanceId;

            //SQLのログ
            Debug.WriteLine("-----------------------------------------------------------------");
            Debug.WriteLine(command.CommandText);
            foreach (SqlParameter parameter in command.Parameters)
            {
                Debug.WriteLine(parameter.Value.ToString());
            }
            Debug.WriteLine("-----------------------------------------------------------------");
            try
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Only the first row is used. When the lookup finds no row, the field
                        // stays null and the next query tries again.
                        _InstanceSetupId = reader.GetInt32(0);
                    }
                }

                // Returns the field, so callers get null when nothing matched and then bind -1.
                return _InstanceSetupId;
            }
            catch (Exception ex)
            {
                // A failed lookup sets LastErrorMessage, but the calling query still runs with -1
                // bound.
                LastErrorMessage = ex.Message;
                return null;
            }
        }

        // ホストのインベントリを、ストレージの型に変換。
        private List<Storage> ToStorageListHost(Dictionary<DateTime, Dictionary<string, Inventory>> inventorys)
        {
            // 戻り値を生成。
            List<Storage> results = new List<Storage>();

            // Builds one Storage per complete datastore entry per time. For index 0, 1, 2 … it
            // needs name, capacity, freeSpace and type under datastore.<index>.summary, and it
            // stops at the first index missing any of these. Example: if entries 0 and 1 are
            // complete and datastore.2.summary.type is absent, that time yields two Storage items.
            foreach (KeyValuePair<DateTime, Dictionary<string, Inventory>> item in inventorys)
            {
                DateTime datetime = item.Key;
                Dictionary<string, Inventory> datastores = item.Value;

                int index = 0;
                while (true)
                {
                    string keyName = string.Format("datastore.{0}.summary.name", index);
                    string keyCapacity = string.Format("datastore.{0}.summary.capacity", index);
                    string keyFreeSpace = string.Format("datastore.{0}.summary.freeSpace", index);
                    string keyType = string.Format("datastore.{0}.summary.type", index);

                    // All four properties are required; a single missing one ends the scan for
                    // this time, even if higher indices exist.
                    if ((!datastores.ContainsKey(keyName)) ||
                        (!datastores.ContainsKey(keyCapacity)) ||
                        (!datastores.ContainsKey(keyFreeSpace)) ||
                        (!datastores.ContainsKey(keyType)))
                    {
                        break;
                    }

                    Inventory name = datastores[keyName];
                    Inventory capacity = datastores[keyCapacity];
                    Inventory freeSpace = datastores[keyFreeSpace];
                    Inventory type = datastores[keyType];

                    // インベントリをストレージに追加。
                    Storage result = new Storage(name.Target, name.Time, name.Value, freeSpace.Value, capacity.Value, type.Value);
                    // Target and time are taken from the name property. The arguments follow the
                    // order name value, freeSpace, capacity, type.
                    results.Add(result);

                    ++index;
                }
            }

            return results;
        }

        // ゲストのインベントリを、ストレージの型に変換。
        private List<Storage> ToStorageListGuest(Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>> inventorys)
        {
            // 戻り値を生成。
            List<Storage> results = new List<Storage>();

            // Walks the same way as ToStorageListHost, per time and per target, over
            // guest.disc.<index>.diskPath, capacity and freeSpace. All three are required, and the
            // first index missing any of them ends that target's scan.
            foreach (KeyValuePair<DateTime, Dictionary<string, Dictionary<string, Inventory>>> item in inventorys)
            {
                DateTime datetime = item.Key;
                Dictionary<string, Dictionary<string, Inventory>> vms = item.Value;

                foreach (KeyValuePair<string, Dictionary<string, Inventory>> item2 in vms)
                {
                    string name = item2.Key;
                    Dictionary<string, Inventory> inventorys2 = item2.Value;

                    int index = 0;
                    while (true)
                    {
                        string keyDiskPath = string.Format("guest.disc.{0}.diskPath", index);
                        string keyCapacity = string.Format("guest.disc.{0}.capacity", index);
                        string keyFreeSpace = string.Format("guest.disc.{0}.freeSpace", index);

                        if ((!inventorys2.ContainsKey(keyDiskPath)) ||
                            (!inventorys2.ContainsKey(keyCapacity)) ||
                            (!inventorys2.ContainsKey(keyFreeSpace)))
                        {
                            break;
                        }

                        Inventory diskPath = inventorys2[keyDiskPath];
                        Inventory capacity = inventorys2[keyCapacity];
                        Inventory freeSpace = inventorys2[keyFreeSpace];

                        // インベントリをストレージに追加。
                        Storage result = new Storage(diskPath.Target, diskPath.Time, diskPath.Value, freeSpace.Value, capacity.Value, "");
                        // Target and time come from the diskPath property, the disk path becomes
                        // the Storage name, and the type is passed as an empty string.
                        results.Add(result);

                        ++index;
                    }
                }
            }

            // The order follows dictionary enumeration; the timeline caller sorts by time
            // afterwards.
            return results;
        }
#endregion
    }
#endregion
}
