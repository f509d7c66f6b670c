/*
 * Reads archived VM inventory, hardware sensor, datastore and performance-counter records. Each
 * public method builds SQL text and passes it to ExecuteSql. ExecuteSql calls the native
 * EnumVmLogRecord with the connection settings held in fields, retries with a larger unmanaged
 * buffer while it reports ERROR_NOT_ENOUGH_MEMORY, and parses the UTF-16 CSV result into rows of
 * strings. The public methods then map columns by position into Target, Inventory, Hardware,
 * Storage, CounterData, CounterKey or CounterValue objects and group them into lists or
 * dictionaries. "Last time" queries join a table to its own MAX(DateTime) subquery so only the
 * newest snapshot comes back; timeline queries filter with an inclusive DateTime BETWEEN on time_t
 * values. A null result means the native call or CSV parsing failed, with the reason left in
 * LastErrorMessage, while rows that fail to convert are dropped silently.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace RenleZa
{
    /// <summary>
    /// Implements the ArchiveDb queries on top of the native record enumerator. One instance owns
    /// one output buffer and one error buffer, which every query reuses, so ExecuteSql guards them
    /// with _lock. Both buffers live from construction until Dispose.
    /// </summary>
    public class ArchiveDbHelper : ArchiveDb, IDisposable
    {
        /// <summary>
        /// Connection settings passed unchanged to every EnumVmLogRecord call; the one-argument
        /// constructor leaves them as empty strings and zeros.
        /// </summary>
        private string _ComputerName;
        private int _HelperPort;
        private int _LoginUserMode;
        private string _CryptedPassword;

        /// <summary>
        /// Starting byte size of _Buffer; ExecuteSql copies it into a local before each native
        /// call, and the call can change that local through ref.
        /// </summary>
        private UInt32 _BufferSize;
        private IntPtr _Buffer;

        /// <summary>
        /// Size in bytes of the native error buffer. On a failed call, ExecuteSql reads the text
        /// from this buffer as a null-terminated UTF-16 string.
        /// </summary>
        private int _ErrorBufferSize;
        private IntPtr _ErrorBuffer;

        /// <summary>
        /// Allocates both unmanaged buffers at once, so each instance holds about 128 MiB plus 4
        /// KiB of native memory until Dispose runs. The connection fields start empty here, and the
        /// five-argument overload fills them in afterwards.
        /// </summary>
        public ArchiveDbHelper(string instanceId)
        {
            _InstanceId = instanceId;
            _ComputerName = "";
            _HelperPort = 0;
            _LoginUserMode = 0;
            _CryptedPassword = "";

            // 128 * 1024 * 1024 = 134,217,728 bytes, which fits in an int for the AllocHGlobal
            // cast.
            _BufferSize = 128 * 1024 * 1024;
            _Buffer = Marshal.AllocHGlobal((int)_BufferSize);

            _ErrorBufferSize = 1024 * 4;
            _ErrorBuffer = Marshal.AllocHGlobal(_ErrorBufferSize);
        }

        /// <summary>
        /// Chains to the single-argument constructor first, so the instance id and both buffers are
        /// set up before the connection fields are overwritten.
        /// </summary>
        public ArchiveDbHelper(string instanceId, string serverName, int helperPort, int userMode, string cryptedPassword) : this(instanceId)
        {
            _ComputerName = serverName;
            _HelperPort = helperPort;
            _LoginUserMode = userMode;
            _CryptedPassword = cryptedPassword;
        }

        ~ArchiveDbHelper()
        {
        }

        /// <summary>
        /// Frees both native buffers and zeroes their pointers. After this, ExecuteSql would hand
        /// IntPtr.Zero to the native call, so no query may run once Dispose has been called.
        /// </summary>
        public void Dispose()
        {
            Marshal.FreeHGlobal(_Buffer);
            Marshal.FreeHGlobal(_ErrorBuffer);

            _Buffer = IntPtr.Zero;
            _ErrorBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Returns one Target per distinct target from the newest inventory snapshot, pairing the
        /// target with the Value of its config.name property, ordered by Target. Returns null when
        /// the query fails and an empty list when the snapshot has no matching rows.
        /// </summary>
        public override List<RenleZa.ArchiveDb.Target> GetTargets()
        {
            var retVal = new List<Target>();
            DateTime? endDateTime = null;

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("DISTINCT ");
            query.Append("t2.Target, ");
            query.Append("Value ");
            query.Append("FROM ");
            // The t1 subquery yields a single row holding the latest DateTime. Joining back on it
            // limits t2 to the rows of that one snapshot, so older snapshots never appear in the
            // result.
            query.Append("( ");
            query.Append("SELECT ");
            query.Append("MAX(DateTime) AS DateTime ");
            query.Append("FROM ");
            query.Append("VmInventory ");
            if (endDateTime != null)
            {
                query.Append("WHERE ");
                query.Append("DateTime <= ");
                query.Append(Utils.ToTime_t((DateTime)endDateTime));
                query.Append(" ");
            }
            query.Append(") t1 ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmInventory t2 ");
            query.Append("ON (t1.DateTime = t2.DateTime) ");
            query.Append("WHERE ");
            // Keeps only the config.name property rows, so row[1] in the loop is the value of that
            // property for each target.
            query.Append("PropertyName = 'config.name' ");
            query.Append("ORDER BY ");
            query.Append("Target ");

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                retVal.Add(new Target(row[0], row[1]));
            }

            return retVal;
        }

        /// <summary>
        /// Gives the time of the newest inventory row, converted from time_t to DateTime. Returns
        /// null when the query fails, when no row comes back, or when the aggregate cell is empty.
        /// </summary>
        public override DateTime? GetInventoryUpdatedDateTime()
        {
            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("MAX(DateTime) AS DateTime ");
            query.Append("FROM ");
            query.Append("VmInventory ");

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            // The aggregate query returns at most one row, so only the first row is examined and
            // the method returns from inside the loop.
            foreach (var row in data)
            {
                // MAX over rows with no DateTime arrives as an empty cell; treating it as no data
                // keeps UInt64.Parse from seeing empty text.
                if (row[0] == "") return null;
                // No catch surrounds this line, so a non-numeric cell makes UInt64.Parse throw to
                // the caller instead of returning null.
                return Utils.ToDateTimeFromTime_t(UInt64.Parse(row[0]));
            }

            return null;
        }

        /// <summary>
        /// Returns the newest snapshot at or before endDateTime as target → property name →
        /// Inventory. The selected columns Target, DateTime, PropertyName and Value are passed to
        /// Inventory in that order. A null or empty target list means all targets.
        /// </summary>
        public override Dictionary<string, Dictionary<string, Inventory>> GetInventoryLastTime(List<string> targetNameList = null, DateTime? endDateTime = null)
        {
            var retVal = new Dictionary<string, Dictionary<string, Inventory>>();

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("t2.Target, ");
            query.Append("t2.DateTime, ");
            query.Append("PropertyName, ");
            query.Append("Value ");
            query.Append("FROM ");
            query.Append("( ");
            query.Append("SELECT ");
            query.Append("MAX(DateTime) AS DateTime ");
            query.Append("FROM ");
            query.Append("VmInventory ");
            // With an end time, the subquery picks the latest snapshot not after it. For example,
            // with snapshots at 1000 and 2000 and an end of 1500, the snapshot at 1000 is
            // returned.
            if (endDateTime != null)
            {
                query.Append("WHERE ");
                query.Append("DateTime <= ");
                query.Append(Utils.ToTime_t((DateTime)endDateTime));
                query.Append(" ");
            }
            query.Append(") t1 ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmInventory t2 ");
            query.Append("ON (t1.DateTime = t2.DateTime) ");
            // The target filter is appended only for a non-empty list, so null and an empty list
            // both return every target in the snapshot.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("WHERE ");
                query.Append(ToExpression("t2.Target", targetNameList));
                query.Append(" ");
            }

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                // When a target repeats a property name, the first row is kept and later ones are
                // skipped. A row that throws while building Inventory is dropped by the empty
                // catch, and the loop continues.
                try
                {
                    var inventory = new Inventory(row[0], row[1], row[2], row[3]);

                    if (!retVal.ContainsKey(inventory.Target))
                    {
                        retVal.Add(inventory.Target, new Dictionary<string, Inventory>());
                    }

                    if (!retVal[inventory.Target].ContainsKey(inventory.PropertyName))
                    {
                        retVal[inventory.Target].Add(inventory.PropertyName, inventory);
                    }
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns every inventory row between the bounds, grouped as time → target → property name
        /// → Inventory. Both bounds are inclusive because BETWEEN includes its ends.
        /// </summary>
        public override Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>> GetInventoryTimelines(List<string> targetNameList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            var retVal = new Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>>();
            // An omitted bound becomes 0 or UInt64.MaxValue, so leaving out both bounds covers the
            // whole table.
            var beginTime = (UInt64)0;
            var endTime = UInt64.MaxValue;

            if (beginDateTime != null) beginTime = Utils.ToTime_t((DateTime)beginDateTime);
            if (endDateTime != null) endTime = Utils.ToTime_t((DateTime)endDateTime);

            var query = new StringBuilder($"SELECT Target, DateTime, PropertyName, Value FROM VmInventory WHERE DateTime BETWEEN {beginTime} AND {endTime} ");
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("Target", targetNameList));
                query.Append(" ");
            }

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                try
                {
                    var inventory = new Inventory(row[0], row[1], row[2], row[3]);

                    if (!retVal.ContainsKey(inventory.Time))
                    {
                        retVal.Add(inventory.Time, new Dictionary<string, Dictionary<string, Inventory>>());
                    }

                    if (!retVal[inventory.Time].ContainsKey(inventory.Target))
                    {
                        retVal[inventory.Time].Add(inventory.Target, new Dictionary<string, Inventory>());
                    }

                    // Dictionary.Add throws on a repeated property name for the same time and
                    // target. The catch then drops that row, so the first value read wins.
                    retVal[inventory.Time][inventory.Target].Add(inventory.PropertyName, inventory);
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns sensor readings between the bounds grouped by time. Readings are joined to
        /// VmHardwareMaster through HardwareID to supply the group and sensor names, and the
        /// columns DateTime, GroupString, Sensor, Status and CurrentReading go to Hardware in that
        /// order.
        /// </summary>
        public override Dictionary<DateTime, List<Hardware>> GetHardwareTimelines(DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            var retVal = new Dictionary<DateTime, List<Hardware>>();
            var beginTime = (UInt64)0;
            var endTime = UInt64.MaxValue;

            if (beginDateTime != null) beginTime = Utils.ToTime_t((DateTime)beginDateTime);
            if (endDateTime != null) endTime = Utils.ToTime_t((DateTime)endDateTime);

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("DateTime, ");
            query.Append("GroupString, ");
            query.Append("Sensor, ");
            query.Append("Status, ");
            query.Append("CurrentReading ");
            query.Append("FROM ");
            query.Append("VmHardware t1 ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmHardwareMaster t2 ");
            query.Append("ON (t1.HardwareID = t2.HardwareID) ");
            query.Append("WHERE ");
            query.Append("DateTime BETWEEN ");
            query.Append(beginTime);
            query.Append(" AND ");
            query.Append(endTime);
            query.Append(" ");

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;
            foreach (var row in data)
            {
                try
                {
                    var hardware = new Hardware(row[0], row[1], row[2], row[3], row[4]);

                    if (!retVal.ContainsKey(hardware.Time))
                    {
                        retVal.Add(hardware.Time, new List<Hardware>());
                    }

                    // Contains uses Hardware's equality, so a reading equal to one already stored
                    // for the same time is not added twice.
                    if (!retVal[hardware.Time].Contains(hardware))
                    {
                        retVal[hardware.Time].Add(hardware);
                    }
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns host datastore rows from the newest VmDatastore snapshot at or before
        /// endDateTime. Host rows are the ones whose Target is empty. Duplicates under Storage
        /// equality are removed.
        /// </summary>
        public override List<Storage> GetHostStorageLastTime(DateTime? endDateTime = null)
        {
            var retVal = new List<Storage>();

            UInt64 endTime;
            if (endDateTime != null)
            {
                endTime = Utils.ToTime_t((DateTime)endDateTime);
            }
            else
            {
                endTime = UInt64.MaxValue;
            }

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("t2.DateTime, ");
            query.Append("Target, ");
            query.Append("Name, ");
            query.Append("Type, ");
            query.Append("Capacity, ");
            query.Append("FreeSpace ");
            query.Append("FROM ");
            query.Append("( ");
            query.Append("SELECT ");
            query.Append("MAX(DateTime) AS DateTime ");
            query.Append("FROM ");
            query.Append("VmDatastore ");
            if (endDateTime != null)
            {
                query.Append("WHERE ");
                query.Append("DateTime <= ");
                query.Append(Utils.ToTime_t((DateTime)endDateTime));
                query.Append(" ");
            }
            query.Append(") t1 ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmDatastore t2 ");
            query.Append("ON (t1.DateTime = t2.DateTime) ");
            // Only rows with an empty Target are returned, which separates host datastores from
            // per-target rows.
            query.Append("WHERE ");
            query.Append("Target = '' ");

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;
            foreach (var row in data)
            {
                try
                {
                    // The Storage arguments are reordered from the SELECT order: Target, DateTime,
                    // Name, FreeSpace, Capacity, Type. A change to either order must keep the two
                    // consistent.
                    var storage = new Storage(row[1], row[0], row[2], row[5], row[4], row[3]);

                    // Contains is a linear scan under Storage equality, so removing duplicates
                    // costs time proportional to the square of the row count.
                    if (!retVal.Contains(storage))
                    {
                        retVal.Add(storage);
                    }
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns host datastore rows, those with an empty Target, between the bounds, sorted by
        /// time. Duplicates are kept here, unlike in GetHostStorageLastTime.
        /// </summary>
        public override List<Storage> GetHostStorageTimelines(DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            var retVal = new List<Storage>();
            var beginTime = (UInt64)0;
            var endTime = UInt64.MaxValue;

            if (beginDateTime != null) beginTime = Utils.ToTime_t((DateTime)beginDateTime);
            if (endDateTime != null) endTime = Utils.ToTime_t((DateTime)endDateTime);

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("DateTime, ");
            query.Append("Target, ");
            query.Append("Name, ");
            query.Append("Type, ");
            query.Append("Capacity, ");
            query.Append("FreeSpace ");
            query.Append("FROM ");
            query.Append("VmDatastore ");
            query.Append("WHERE ");
            query.Append("Target = '' ");
            query.Append("AND ");
            query.Append("DateTime BETWEEN ");
            query.Append(beginTime);
            query.Append(" AND ");
            query.Append(endTime);
            query.Append(" ");

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                try
                {
                    var storage = new Storage(row[1], row[0], row[2], row[5], row[4], row[3]);

                    retVal.Add(storage);
                }
                catch { }
            }

            // The query has no ORDER BY, so the list is sorted by Time after loading. List.Sort is
            // not stable, so rows with equal times may come out in any order.
            retVal.Sort(delegate(Storage obj1, Storage obj2) { return obj1.Time.CompareTo(obj2.Time); });

            return retVal;
        }

        /// <summary>
        /// Same shape as GetHostStorageLastTime, but without the empty-Target condition. With a
        /// null or empty target list, every row of the newest snapshot is returned, including host
        /// rows.
        /// </summary>
        public override List<Storage> GetGuestStorageLastTime(List<string> targetNameList = null, DateTime? endDateTime = null)
        {
            var retVal = new List<Storage>();

            UInt64 endTime;
            if (endDateTime != null)
            {
                endTime = Utils.ToTime_t((DateTime)endDateTime);
            }
            else
            {
                endTime = UInt64.MaxValue;
            }

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("t2.DateTime, ");
            query.Append("Target, ");
            query.Append("Name, ");
            query.Append("Type, ");
            query.Append("Capacity, ");
            query.Append("FreeSpace ");
            query.Append("FROM ");
            query.Append("( ");
            query.Append("SELECT ");
            query.Append("MAX(DateTime) AS DateTime ");
            query.Append("FROM ");
            query.Append("VmDatastore ");
            if (endDateTime != null)
            {
                query.Append("WHERE ");
                query.Append("DateTime <= ");
                query.Append(Utils.ToTime_t((DateTime)endDateTime));
                query.Append(" ");
            }
            query.Append(") t1 ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmDatastore t2 ");
            query.Append("ON (t1.DateTime = t2.DateTime) ");
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("WHERE ");
                query.Append(ToExpression("Target", targetNameList));
                query.Append(" ");
            }
            // Duplicates under Storage equality are removed below, and rows whose conversion
            // throws are dropped.
            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                try
                {
                    var storage = new Storage(row[1], row[0], row[2], row[5], row[4], row[3]);

                    if (!retVal.Contains(storage))
                    {
                        retVal.Add(storage);
                    }
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns datastore rows between the bounds, optionally limited to the given targets,
        /// sorted by time. A null or empty list applies no target filter, so host rows are included
        /// as well.
        /// </summary>
        public override List<Storage> GetGuestStorageTimelines(List<string> targetNameList, DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            var retVal = new List<Storage>();
            var beginTime = (UInt64)0;
            var endTime = UInt64.MaxValue;

            if (beginDateTime != null) beginTime = Utils.ToTime_t((DateTime)beginDateTime);
            if (endDateTime != null) endTime = Utils.ToTime_t((DateTime)endDateTime);

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("DateTime, ");
            query.Append("Target, ");
            query.Append("Name, ");
            query.Append("Type, ");
            query.Append("Capacity, ");
            query.Append("FreeSpace ");
            query.Append("FROM ");
            query.Append("VmDatastore ");
            query.Append("WHERE ");
            query.Append("DateTime BETWEEN ");
            query.Append(beginTime);
            query.Append(" AND ");
            query.Append(endTime);
            query.Append(" ");
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("Target", targetNameList));
                query.Append(" ");
            }
            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                try
                {
                    var storage = new Storage(row[1], row[0], row[2], row[5], row[4], row[3]);

                    retVal.Add(storage);
                }
                catch { }
            }

            // The list is sorted by Time after loading because the query has no ORDER BY; rows
            // with equal times keep no guaranteed order.
            retVal.Sort(delegate (Storage obj1, Storage obj2) { return obj1.Time.CompareTo(obj2.Time); });

            return retVal;
        }

        /// <summary>
        /// Lists every counter definition from VmPerfMaster in CounterID order. Each CounterData
        /// gets an empty target and a null instance, because the master table describes counters,
        /// not samples.
        /// </summary>
        public override List<CounterData> GetPerformanceCounterInfo()
        {
            var retVal = new List<CounterData>();

            var query = "SELECT CounterID, CounterName, GroupString, UnitsString, Summary FROM VmPerfMaster ORDER BY CounterID ";

            var data = ExecuteSql(query);
            if (data == null) return null;

            foreach (var row in data)
            {
                try
                {
                    var counterData = new CounterData("", row[0], row[1], row[2], row[3], row[4], null);
                    retVal.Add(counterData);
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the samples at the single newest DateTime of the whole VmPerfDetail table, at or
        /// before endDateTime, keyed by CounterData with its CounterValue. Filters are applied
        /// after the join, so a target with no sample at exactly that time is absent from the
        /// result.
        /// </summary>
        public override Dictionary<CounterData, CounterValue> GetPerformanceLastTime(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? endDateTime = null)
        {
            var retVal = new Dictionary<CounterData, CounterValue>();

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("t2.CounterID, ");
            query.Append("CounterName, ");
            query.Append("GroupString, ");
            query.Append("UnitsString, ");
            query.Append("Summary, ");
            query.Append("t2.Target, ");
            query.Append("t2.DateTime, ");
            query.Append("Instance, ");
            query.Append("Value ");
            query.Append("FROM ");
            query.Append("( ");
            query.Append("SELECT ");
            query.Append("MAX(DateTime) AS DateTime ");
            query.Append("FROM ");
            query.Append("VmPerfDetail ");
            if (endDateTime != null)
            {
                query.Append("WHERE ");
                query.Append("DateTime <= ");
                query.Append(Utils.ToTime_t((DateTime)endDateTime));
                query.Append(" ");
            }
            query.Append(") t1 ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmPerfDetail t2 ");
            query.Append("ON (t1.DateTime = t2.DateTime) ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmPerfMaster t3 ");
            query.Append("ON (t2.CounterID = t3.CounterID) ");
            query.Append("WHERE ");
            // "WHERE 1" is always true, which lets every optional filter below begin with AND
            // whether or not an earlier filter was added.
            query.Append("1 ");
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("t2.Target", targetNameList));
                query.Append(" ");
            }
            if (counterIdList != null && counterIdList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("t2.CounterID", counterIdList));
                query.Append(" ");
            }
            if (instanceIdList != null && instanceIdList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("t2.Instance", instanceIdList));
                query.Append(" ");
            }
            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                try
                {
                    // CounterData takes Target, CounterID, CounterName, GroupString, UnitsString,
                    // Summary and Instance. CounterValue takes DateTime and Value.
                    var counterData = new CounterData(row[5], row[0], row[1], row[2], row[3], row[4], row[7]);
                    var counterValue = new CounterValue(row[6], row[8]);

                    // Add throws when an equal CounterData key already exists; the catch drops
                    // that row, so the first one read is kept.
                    retVal.Add(counterData, counterValue);
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Like GetPerformanceLastTime, but the latest time is found separately for each target and
        /// counter pair. For example, if counter 5 was last sampled at 900 for target A and at 1200
        /// for target B, both samples are returned.
        /// </summary>
        public override Dictionary<CounterData, CounterValue> GetPerformanceLastTimeEachVm(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? endDateTime = null)
        {
            var retVal = new Dictionary<CounterData, CounterValue>();

            var query = new StringBuilder();
            query.Append("SELECT ");
            query.Append("t2.CounterID, ");
            query.Append("CounterName, ");
            query.Append("GroupString, ");
            query.Append("UnitsString, ");
            query.Append("Summary, ");
            query.Append("t2.Target, ");
            query.Append("t2.DateTime, ");
            query.Append("Instance, ");
            query.Append("Value ");
            query.Append("FROM ");
            query.Append("( ");
            query.Append("SELECT ");
            query.Append("Target, ");
            query.Append("CounterID, ");
            query.Append("MAX(DateTime) AS DateTime ");
            query.Append("FROM ");
            query.Append("VmPerfDetail ");
            query.Append("WHERE ");
            query.Append("1 ");
            if (endDateTime != null)
            {
                query.Append("AND ");
                query.Append("DateTime <= ");
                query.Append(Utils.ToTime_t((DateTime)endDateTime));
                query.Append(" ");
            }
            // The target and counter filters are also applied inside the subquery to narrow the
            // grouping. The instance filter is applied only outside it, so a pair whose latest
            // time has no row for a requested instance returns nothing for that pair.
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("Target", targetNameList));
                query.Append(" ");
            }
            if (counterIdList != null && counterIdList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("CounterID", counterIdList));
                query.Append(" ");
            }
            query.Append("GROUP BY ");
            query.Append("Target ");
            query.Append(",CounterID ");
            query.Append(") t1 ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmPerfDetail t2 ");
            // Joining on all three columns matches each detail row to its own pair's latest time
            // rather than a time shared by all pairs.
            query.Append("ON (t1.Target = t2.Target AND t1.CounterID = t2.CounterID AND t1.DateTime = t2.DateTime) ");
            query.Append("LEFT OUTER JOIN ");
            query.Append("VmPerfMaster t3 ");
            query.Append("ON (t2.CounterID = t3.CounterID) ");
            query.Append("WHERE ");
            query.Append("1 ");
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("t2.Target", targetNameList));
                query.Append(" ");
            }
            if (counterIdList != null && counterIdList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("t2.CounterID", counterIdList));
                query.Append(" ");
            }
            if (instanceIdList != null && instanceIdList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("t2.Instance", instanceIdList));
                query.Append(" ");
            }
            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            foreach (var row in data)
            {
                try
                {
                    // Column positions match the outer SELECT: 0 CounterID, 1–4 master text, 5
                    // Target, 6 DateTime, 7 Instance, 8 Value.
                    var counterData = new CounterData(row[5], row[0], row[1], row[2], row[3], row[4], row[7]);
                    var counterValue = new CounterValue(row[6], row[8]);

                    retVal.Add(counterData, counterValue);
                }
                catch { }
            }

            return retVal;
        }

        /// <summary>
        /// Returns all samples between the bounds grouped by CounterData, which includes target and
        /// instance. Each list is sorted by time. Names and units come from a left join to
        /// VmPerfMaster.
        /// </summary>
        public override Dictionary<CounterData, List<CounterValue>> GetPerformanceDetailsTimelines(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null)
        {
            var retVal = new Dictionary<CounterData, List<CounterValue>>();
            var beginTime = (UInt64)0;
            var endTime = UInt64.MaxValue;

            if (beginDateTime != null) beginTime = Utils.ToTime_t((DateTime)beginDateTime);
            if (endDateTime != null) endTime = Utils.ToTime_t((DateTime)endDateTime);

            var query = new StringBuilder($"SELECT VmPerfMaster.CounterID, CounterName, GroupString, UnitsString, Summary, Target, DateTime, Instance, Value FROM VmPerfDetail LEFT OUTER JOIN VmPerfMaster ON (VmPerfDetail.CounterID = VmPerfMaster.CounterID) WHERE DateTime BETWEEN {beginTime} AND {endTime} ");
            if (targetNameList != null && targetNameList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("Target", targetNameList));
                query.Append(" ");
            }
            if (counterIdList != null && counterIdList.Count > 0)
            {
                query.Append("AND ");
                // CounterID exists in both joined tables, so the filter names VmPerfMaster
                // explicitly to keep the column reference unambiguous.
                query.Append(ToExpression("VmPerfMaster.CounterID", counterIdList));
                query.Append(" ");
            }
            if (instanceIdList != null && instanceIdList.Count > 0)
            {
                query.Append("AND ");
                query.Append(ToExpression("Instance", instanceIdList));
                query.Append(" ");
            }

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;
            foreach (var row in data)
            {
                try
                {
                    var counterData = new CounterData(row[5], row[0], row[1], row[2], row[3], row[4], row[7]);
                    var counterValue = new CounterValue(row[6], row[8]);

                    // Rows with an equal CounterData share one list, so each distinct counter,
                    // target and instance combination becomes one time series.
                    if (!retVal.ContainsKey(counterData))
                    {
                        retVal.Add(counterData, new List<CounterValue>());
                    }

                    retVal[counterData].Add(counterValue);
                }
                catch
                {
                }
            }

            // Sorting happens after grouping because the query has no ORDER BY.
            foreach (var counterDetail in retVal)
            {
                counterDetail.Value.Sort(delegate (CounterValue data1, CounterValue data2) { return data1.Time.CompareTo(data2.Time); });
            }

            return retVal;
        }

        /// <summary>
        /// Returns time series keyed by target, counter and instance. A zero or negative
        /// samplingInterval returns raw samples. A positive interval averages Value within buckets
        /// of that many time units, using one UNION ALL query part per counter when two or more
        /// counters are given, and a single grouped query otherwise.
        /// </summary>
        public override Dictionary<CounterKey, List<CounterValue>> GetPerformanceTimelines(List<string> targetNameList = null, List<ulong> counterIdList = null, List<string> instanceIdList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null, int samplingInterval = -1)
        {
            var retVal = new Dictionary<CounterKey, List<CounterValue>>();
            var beginTime = (UInt64)0;
            var endTime = UInt64.MaxValue;

            if (beginDateTime != null) beginTime = Utils.ToTime_t((DateTime)beginDateTime);
            if (endDateTime != null) endTime = Utils.ToTime_t((DateTime)endDateTime);

            var query = new StringBuilder();
            // Raw mode: selects every sample in the inclusive range with the optional filters and
            // no grouping.
            if (samplingInterval <= 0)
            {
                query.Append("SELECT ");
                query.Append("Target, ");
                query.Append("CounterID, ");
                query.Append("Instance, ");
                query.Append("DateTime, ");
                query.Append("Value ");
                query.Append("FROM ");
                query.Append("VmPerfDetail ");
                query.Append("WHERE ");
                query.Append("DateTime BETWEEN ");
                query.Append(beginTime);
                query.Append(" AND ");
                query.Append(endTime);
                query.Append(" ");
                if (targetNameList != null && targetNameList.Count > 0)
                {
                    query.Append("AND ");
                    query.Append(ToExpression("Target", targetNameList));
                    query.Append(" ");
                }
                if (counterIdList != null && counterIdList.Count > 0)
                {
                    query.Append("AND ");
                    query.Append(ToExpression("CounterID", counterIdList));
                    query.Append(" ");
                }
                if (instanceIdList != null && instanceIdList.Count > 0)
                {
                    query.Append("AND ");
                    query.Append(ToExpression("Instance", instanceIdList));
                    query.Append(" ");
                }
            }
            else if (counterIdList != null && counterIdList.Count >= 2)
            {
                // With two or more counters, one grouped SELECT is built per counter with
                // CounterID = id and joined by UNION ALL. The result columns are the same as in
                // the single-query branch.
                for (int i = 0; i < counterIdList.Count; i++)
                {
                    // The builder is empty only on the first pass, so UNION ALL is placed between
                    // parts and never before the first.
                    if (query.Length > 0) query.Append("UNION ALL ");
                    query.Append("SELECT ");
                    query.Append("Target, ");
                    query.Append("CounterID, ");
                    query.Append("Instance, ");
                    // The bucket start is DateTime divided by the interval, truncated, then
                    // multiplied back. For example, with an interval of 60, a DateTime of 125
                    // gives 2 * 60 = 120.
                    query.Append("CAST( CAST(DateTime / ");
                    query.Append(samplingInterval);
                    query.Append(" AS INTEGER) * ");
                    query.Append(samplingInterval);
                    query.Append(" AS INTEGER ),");
                    query.Append("AVG(Value) ");
                    query.Append("FROM ");
                    query.Append("VmPerfDetail ");
                    query.Append("WHERE ");
                    query.Append("DateTime BETWEEN ");
                    query.Append(beginTime);
                    query.Append(" AND ");
                    // The open end stays UInt64.MaxValue, because the rounding below would
                    // overflow ulong for that value.
                    if (endTime == UInt64.MaxValue) // エラー対策
                    {
                        query.Append(endTime);
                    }
                    else
                    {
                        // Widens the end to just before the next bucket starts, so the whole
                        // bucket holding endTime is averaged. For example, with an endTime of 125
                        // and an interval of 60, (2 + 1) * 60 − 0.5 = 179.5, which covers 120–179.
                        query.Append((endTime / (UInt64)samplingInterval + 1) * (UInt64)samplingInterval - 0.5);
                    }
                    
                    query.Append(" ");
                    query.Append("AND ");
                    query.Append("CounterID = ");
                    query.Append(counterIdList[i]);
                    query.Append(" ");
                    if (targetNameList != null && targetNameList.Count > 0)
                    {
                        query.Append("AND ");
                        query.Append(ToExpression("Target", targetNameList));
                        query.Append(" ");
                    }
                    if (instanceIdList != null && instanceIdList.Count > 0)
                    {
                        query.Append("AND ");
                        query.Append(ToExpression("Instance", instanceIdList));
                        query.Append(" ");
                    }
                    // The grouping uses the same truncated quotient as the select, so each target,
                    // counter, instance and bucket yields one AVG row.
                    query.Append("GROUP BY ");
                    query.Append("Target, ");
                    query.Append("CounterID, ");
                    query.Append("Instance, ");
                    query.Append("CAST(DateTime / ");
                    query.Append(samplingInterval);
                    query.Append(" AS INTEGER) ");
                }
            }
            else
            {
                // Single grouped query for a positive interval when the counter list is null or
                // holds fewer than two ids. Counters are filtered with ToExpression instead of one
                // SELECT per id.
                query.Append("SELECT ");
                query.Append("Target, ");
                query.Append("CounterID, ");
                query.Append("Instance, ");
                query.Append("CAST( CAST(DateTime / ");
                query.Append(samplingInterval);
                query.Append(" AS INTEGER) * ");
                query.Append(samplingInterval);
                query.Append(" AS INTEGER ),");
                query.Append("AVG(Value) ");
                query.Append("FROM ");
                query.Append("VmPerfDetail ");
                query.Append("WHERE ");
                query.Append("DateTime BETWEEN ");
                query.Append(beginTime);
                query.Append(" AND ");
                if (endTime == UInt64.MaxValue) // エラー対策
                {
                    query.Append(endTime);
                }
                else
                {
                    // Same end rounding as the UNION branch; for example, an endTime of 60 with an
                    // interval of 60 becomes 119.5.
                    query.Append((endTime / (UInt64)samplingInterval + 1) * (UInt64)samplingInterval - 0.5);
                }
                query.Append(" ");
                if (targetNameList != null && targetNameList.Count > 0)
                {
                    query.Append("AND ");
                    query.Append(ToExpression("Target", targetNameList));
                    query.Append(" ");
                }
                if (counterIdList != null && counterIdList.Count > 0)
                {
                    query.Append("AND ");
                    query.Append(ToExpression("CounterID", counterIdList));
                    query.Append(" ");
                }
                if (instanceIdList != null && instanceIdList.Count > 0)
                {
                    query.Append("AND ");
                    query.Append(ToExpression("Instance", instanceIdList));
                    query.Append(" ");
                }
                query.Append("GROUP BY ");
                query.Append("Target, ");
                query.Append("CounterID, ");
                query.Append("Instance, ");
                query.Append("CAST(DateTime / ");
                query.Append(samplingInterval);
                query.Append(" AS INTEGER) ");
            }

            var data = ExecuteSql(query.ToString());
            if (data == null) return null;

            // Converts one row into a CounterKey (Target, CounterID, Instance) and a CounterValue
            // (time or bucket start, Value), appending to the list for that key under a lock on
            // retVal. A row that throws is skipped.
            Action<List<string>> createAction = delegate (List<string> row)
            {
                try
                {
                    var counterKey = new CounterKey(row[0], row[1], row[2]);
                    var counterValue = new CounterValue(row[3], row[4]);

                    lock (retVal)
                    {
                        if (!retVal.ContainsKey(counterKey))
                        {
                            retVal.Add(counterKey, new List<CounterValue>());
                        }

                        retVal[counterKey].Add(counterValue);
                    }
                }
                catch
                {
                }
            };
            foreach (var row in data)
            {
                createAction(row);
            }
            // Each series is sorted by Time because neither raw nor bucketed queries order their
            // rows.
            foreach (var counterDetail in retVal)
            {
                counterDetail.Value.Sort(delegate (CounterValue data1, CounterValue data2) { return data1.Time.CompareTo(data2.Time); });
            }

            return retVal;
        }

        /// <summary>
        /// Runs one SQL string through the native enumerator and returns its CSV output as rows of
        /// string cells. Returns null and sets LastErrorMessage when the call or parsing fails, and
        /// sets LastErrorMessage to empty on success.
        /// </summary>
        private List<List<string>> ExecuteSql(string sql)
        {
            // _lock serializes all queries because they share _Buffer and _ErrorBuffer.
            lock (_lock)
            {
                var bufferSize = _BufferSize;
                int result;

                // Each ERROR_NOT_ENOUGH_MEMORY reply frees the buffer and retries with double the
                // size, for example 128 MiB, then 256 MiB. The call receives the size through ref
                // and can change it.
                while ((result = EnumVmLogRecord(_ComputerName, _HelperPort, _LoginUserMode, _CryptedPassword, _InstanceId, sql, ref bufferSize, _Buffer, _ErrorBuffer, _ErrorBufferSize)) == ERROR_NOT_ENOUGH_MEMORY)
                {
                    // 出力バッファを再確保する。
                    Marshal.FreeHGlobal(_Buffer);
                    bufferSize = bufferSize * 2;
                    _Buffer = Marshal.AllocHGlobal((int)bufferSize);
                }

                // 失敗
                if (result != ERROR_SUCCESS)
                {
                    // The native side left its error text in _ErrorBuffer, which is read as a
                    // null-terminated UTF-16 string.
                    LastErrorMessage = Marshal.PtrToStringUni(_ErrorBuffer);
                    return null;
                }
                else
                {
                    LastErrorMessage = "";
                }

                // 成功
                var parser = new CsvParser(',');
                // bufferSize holds the value the call left through ref. When it is zero, nothing
                // is parsed, and the TableData of an unused parser is returned.
                if (bufferSize > 0)
                {
                    // The result is read from _Buffer as a null-terminated UTF-16 string.
                    var csvString = Marshal.PtrToStringUni(_Buffer);

                    result = parser.Parse(csvString);
                    // A nonzero parse result means the text was not valid CSV. A fixed message is
                    // stored and null is returned, as with a failed native call.
                    if (result != 0)
                    {
                        LastErrorMessage = "CSVフォーマットを解析できません。";
                        return null;
                    }
                }
                // Each inner list is one CSV record. Callers index its cells by their position in
                // the SELECT list they built.
                return parser.TableData;
            }
        }
    }
}
