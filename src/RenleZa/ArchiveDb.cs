/*
 * Declares an abstract base for readers of an archive database. Nested structs turn raw string
 * columns into typed records: they trim trailing whitespace and turn numeric time_t text into
 * DateTime. Subclasses implement the abstract queries; the base supplies native encrypt and
 * decrypt wrappers and a native record-enumeration import. It also derives hardware health lists
 * from inventory properties and builds quoted list and OR filters from value lists. Subclasses
 * share the lock, the instance id and LastErrorMessage.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace RenleZa
{
	public abstract class ArchiveDb
	{
		/// <summary>
		/// These are the standard Win32 values for success and for not enough memory, kept as
		/// integers to compare with native return codes.
		/// </summary>
		protected const int ERROR_SUCCESS = 0;
		protected const int ERROR_NOT_ENOUGH_MEMORY = 8;

		/// <summary>
		/// Shared by subclasses for synchronization; the base class itself never locks it.
		/// </summary>
		protected object _lock = new object();
		protected string _InstanceId = null;

		public string LastErrorMessage { get; protected set; }

		public struct Target
		{
			public string Name;
			public string DisplayName;

			/// <summary>
			/// TrimEnd removes trailing whitespace from both values; a null argument throws
			/// NullReferenceException.
			/// </summary>
			public Target(string name, string displayName)
			{
				this.Name = name.TrimEnd();
				this.DisplayName = displayName.TrimEnd();
			}
		}

		public struct Inventory
		{
			public string Target;
			public DateTime Time;
			public string PropertyName;
			public string Value;

			/// <summary>
			/// The time text must be an unsigned integer count of seconds, which
			/// Utils.ToDateTimeFromTime_t converts; non-numeric text throws FormatException, and
			/// negative text or a value too large for UInt64 throws OverflowException.
			/// </summary>
			public Inventory(string target, string time, string propertyName, string value)
			{
				this.Target = target.TrimEnd();
				this.Time = RenleZa.Utils.ToDateTimeFromTime_t(UInt64.Parse(time));
				this.PropertyName = propertyName.TrimEnd();
				this.Value = value.TrimEnd();
			}
			public Inventory(string target, DateTime time, string propertyName, string value)
			{
				this.Target = target.TrimEnd();
				this.Time = time;
				this.PropertyName = propertyName.TrimEnd();
				this.Value = value.TrimEnd();
			}
		}
		public struct Storage
		{
			public string Target;
			public DateTime Time;
			public string Name;
			public UInt64 FreeSpace;
			public UInt64 Capacity;
			public string Type;

			/// <summary>
			/// Free space and capacity are parsed as UInt64, so empty or negative text throws
			/// rather than defaulting to zero.
			/// </summary>
			public Storage(string target, string time, string name, string freeSpace, string capacity, string type)
			{
				this.Target = target.TrimEnd();
				this.Time = RenleZa.Utils.ToDateTimeFromTime_t(UInt64.Parse(time));
				this.Name = name.TrimEnd();
				this.FreeSpace = UInt64.Parse(freeSpace);
				this.Capacity = UInt64.Parse(capacity);
				this.Type = type.TrimEnd();
			}
			public Storage(string target, DateTime time, string name, string freeSpace, string capacity, string type)
			{
				this.Target = target.TrimEnd();
				this.Time = time;
				this.Name = name.TrimEnd();
				this.FreeSpace = UInt64.Parse(freeSpace);
				this.Capacity = UInt64.Parse(capacity);
				this.Type = type.TrimEnd();
			}
		}
		public struct Hardware
		{
			public DateTime Time;
			public string GroupName;
			public string Name;
			public string State;
			public string CurrentReading;

			/// <summary>
			/// The display health state argument is stored in State; the time text follows the same
			/// time_t parsing as Inventory.
			/// </summary>
			public Hardware(string time, string groupName, string name, string displayHealthState, string currentReading)
			{
				this.Time = Utils.ToDateTimeFromTime_t(UInt64.Parse(time));
				this.GroupName = groupName.TrimEnd();
				this.Name = name.TrimEnd();
				this.State = displayHealthState.TrimEnd();
				this.CurrentReading = currentReading.TrimEnd();
			}
			public Hardware(DateTime time, string groupName, string name, string displayHealthState, string currentReading)
			{
				this.Time = time;
				this.GroupName = groupName.TrimEnd();
				this.Name = name.TrimEnd();
				this.State = displayHealthState.TrimEnd();
				this.CurrentReading = currentReading.TrimEnd();
			}
		}
		/// <summary>
		/// Used as a dictionary key by the performance queries, so two values match only when all
		/// seven fields, Instance included, compare equal under default struct equality.
		/// </summary>
		public struct CounterData
		{
			public string Target;
			public UInt64 CounterId;
			public string CounterName;
			public string GroupName;
			public string UnitsString;
			public string Summary;
			public string Instance;

			public CounterData(string target,
								string counterID,
								string counterName,
								string groupName,
								string unitsString,
								string summary,
								string instance)
			{
				this.Target = target.TrimEnd();
				this.CounterId = UInt64.Parse(counterID);
				this.CounterName = counterName.TrimEnd();
				this.GroupName = groupName.TrimEnd();
				this.UnitsString = unitsString.TrimEnd();
				this.Summary = summary.TrimEnd();
				// Instance may be null and stays null, unlike the other strings, which must be
				// non-null.
				this.Instance = (instance != null) ? instance.TrimEnd() : null;
			}
			public CounterData(string target,
								UInt64 counterID,
								string counterName,
								string groupName,
								string unitsString,
								string summary,
								string instance = null)
			{
				this.Target = target.TrimEnd();
				this.CounterId = counterID;
				this.CounterName = counterName.TrimEnd();
				this.GroupName = groupName.TrimEnd();
				this.UnitsString = unitsString.TrimEnd();
				this.Summary = summary.TrimEnd();
				this.Instance = (instance != null) ? instance.TrimEnd() : null;
			}
		}
		/// <summary>
		/// Unlike CounterData, Instance is required here: a null instance throws when TrimEnd is
		/// called.
		/// </summary>
		public struct CounterKey
		{
			public string Target;
			public UInt64 CounterId;
			public string Instance;

			public CounterKey(string target,
								string counterID,
								string instance)
			{
				this.Target = target.TrimEnd();
				this.CounterId = UInt64.Parse(counterID);
				this.Instance = instance.TrimEnd();
			}
			public CounterKey(string target,
								UInt64 counterID,
								string instance)
			{
				this.Target = target.TrimEnd();
				this.CounterId = counterID;
				this.Instance = instance.TrimEnd();
			}
		}
		public struct CounterValue
		{
			public DateTime Time;
			public double Value;

			public CounterValue(string time, string value)
			{
				this.Time = Utils.ToDateTimeFromTime_t(UInt64.Parse(time));
				this.Value = Double.Parse(value);
			}
			/// <summary>
			/// Counts seconds from 1970-01-01 directly instead of using Utils, giving a DateTime of
			/// unspecified kind; for example 86400 gives 1970-01-02 00:00.
			/// </summary>
			public CounterValue(long time, decimal value)
			{
				this.Time = new DateTime(1970, 1, 1).AddSeconds(time);
				this.Value = Convert.ToDouble(value);
			}
			public CounterValue(DateTime time, decimal value)
			{
				this.Time = time;
				this.Value = Convert.ToDouble(value);
			}
			public CounterValue(DateTime time, double value)
			{
				this.Time = time;
				this.Value = value;
			}
		}

		/// <summary>
		/// Unicode marshalling passes the connection, credential and SQL strings as UTF-16;
		/// szResult is passed by ref so the native side can read and update it, and the result and
		/// error buffers are allocated by the caller.
		/// </summary>
		[DllImport("BradenoHelperWrap.dll", EntryPoint = "fnEnumVmLogRecord",
			   CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		protected static extern int EnumVmLogRecord(
			string sComputer,
			int nPortNo,
			int nLoginUserMode,
			string sCryptedPW,
			string sInstanceID,
			string sql_context,
			ref UInt32 szResult,
			IntPtr sResult,
			IntPtr sErrMsg,
			int nLengthMsg);

		/// <summary>
		/// Filter lists and date bounds default to null; how null is read is left to each
		/// implementation.
		/// </summary>
		abstract public List<Target> GetTargets();
		abstract public System.DateTime? GetInventoryUpdatedDateTime();

		abstract public Dictionary<string, Dictionary<string, Inventory>>	// <target, <propertyName, inventory>>
			GetInventoryLastTime(List<string> targetNameList = null, DateTime? endDateTime = null);

		abstract public Dictionary<DateTime, Dictionary<string, Dictionary<string, Inventory>>>	// <time, <target, <propertyName, inventory>>>
			GetInventoryTimelines(List<string> targetNameList = null, DateTime? beginDateTime = null, DateTime? endDateTime = null);

		abstract public List<Storage> GetHostStorageLastTime(DateTime? endDateTime = null);
		abstract public List<Storage> GetHostStorageTimelines(DateTime? beginDateTime = null, DateTime? endDateTime = null);
		abstract public List<Storage> GetGuestStorageLastTime(List<string> targetNameList = null, DateTime? endDateTime = null);
		abstract public List<Storage> GetGuestStorageTimelines(List<string> targetNameList = null,
															   DateTime? beginDateTime = null,
															   DateTime? endDateTime = null);

		abstract public List<CounterData> GetPerformanceCounterInfo();
		abstract public Dictionary<CounterData, CounterValue> GetPerformanceLastTime(List<string> targetNameList = null,
																					 List<UInt64> counterIdList = null,
																					 List<string> instanceIdList = null,
																					 DateTime? endDateTime = null);
		abstract public Dictionary<CounterData, CounterValue> GetPerformanceLastTimeEachVm(List<string> targetNameList = null,
																						   List<UInt64> counterIdList = null,
																						   List<string> instanceIdList = null,
																						   DateTime? endDateTime = null);
		abstract public Dictionary<CounterData, List<CounterValue>> GetPerformanceDetailsTimelines(List<string> targetNameList = null,
																								   List<UInt64> counterIdList = null,
																								   List<string> instanceIdList = null,
																								   DateTime? beginDateTime = null,
																								   DateTime? endDateTime = null);
		abstract public Dictionary<CounterKey, List<CounterValue>> GetPerformanceTimelines(List<string> targetNames = null,
																							List<UInt64> counterIdList = null,
																							List<string> instanceIdList = null,
																							DateTime? beginDateTime = null,
																							DateTime? endDateTime = null,
																							int samplingInterval = -1);

		/// <summary>
		/// Allocates eight bytes of unmanaged memory per cryptogram character, lets the native
		/// routine write UTF-16 text there and reads it back up to the first null; for example a
		/// 10-character cryptogram gets 80 bytes, room for 40 characters. The buffer is freed
		/// before returning, and plaintext is set even when the call reports failure.
		/// </summary>
		public static bool DecryptString(string cryptogram, out string plaintext)
		{
			int nSize = cryptogram.Length * 8;
			IntPtr buf = Marshal.AllocHGlobal(nSize);
			bool isSuccess = Decrypt(cryptogram, buf, nSize);
			plaintext = Marshal.PtrToStringUni(buf);
			Marshal.FreeHGlobal(buf);

			return isSuccess;
		}
		public static bool EncryptString(string plaintext, out string cryptogram)
		{
			// Twelve bytes per plaintext character are reserved for the output, so 5 characters
			// get 60 bytes, room for 30 UTF-16 characters.
			int nSize = plaintext.Length * 12;
			IntPtr buf = Marshal.AllocHGlobal(nSize);
			bool isSuccess = Encrypt(plaintext, buf, nSize);
			cryptogram = Marshal.PtrToStringUni(buf);
			Marshal.FreeHGlobal(buf);

			return isSuccess;
		}
		[DllImport("BradenoHelperWrap.dll", EntryPoint = "fnDecrypt",
				   CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		protected static extern bool Decrypt(string pwdEncode, IntPtr pwdDecode, int nLength);
		[DllImport("BradenoHelperWrap.dll", EntryPoint = "fnEncrypt",
				   CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		protected static extern bool Encrypt(string pwdDecode, IntPtr pwdEncode, int nLength);

		public ArchiveDb()
		{
		}
		/// <summary>
		/// Asks GetInventoryLastTime with a list holding one empty string, then reads numbered
		/// property groups from each target's properties. For each of the four prefixes, indexes
		/// run from 0 upward until sensorType, name or status is missing. A null inventory result
		/// is passed on as null.
		/// </summary>
		public virtual List<Hardware> GetHardwareLastTime(DateTime? endDateTime = null)
		{
			List<Hardware> currentHardware = new List<Hardware>();

			var currentVmHardware = GetInventoryLastTime(new List<string> { "" }, endDateTime);
			if (currentVmHardware == null)
			{
				return null;
			}

			foreach (var ii in currentVmHardware)
			{
				var target = ii.Key;
				var hardware = ii.Value;

				foreach (var prefix in new string[] { "cpuStatusInfo", "memoryStatusInfo", "storageStatusInfo", "numericSensorInfo" })
				{
					int index = 0;

					while (true)
					{
						// Builds keys such as cpuStatusInfo.0.sensorType, cpuStatusInfo.0.name and
						// cpuStatusInfo.0.status.
						string pnSensorType = string.Format(prefix + ".{0}.sensorType", index);
						string pnName = string.Format(prefix + ".{0}.name", index);
						string pnStatus = string.Format(prefix + ".{0}.status", index);
						string pnCurrentReading = string.Format(prefix + ".{0}.currentReading", index);
						// A gap ends the scan for this prefix, so an entry at index 3 is never
						// read if index 2 lacks any of the three required properties.
						if (!hardware.ContainsKey(pnSensorType) || !hardware.ContainsKey(pnName) || !hardware.ContainsKey(pnStatus))
						{
							break;
						}

						// The record takes its time from the sensorType property, not from the
						// name or status entries.
						DateTime time = hardware[pnSensorType].Time;
						string groupName = hardware[pnSensorType].Value;
						string name = hardware[pnName].Value;
						string displayHealthState = hardware[pnStatus].Value;
						// currentReading is optional and becomes an empty string when absent.
						string currentReading = hardware.ContainsKey(pnCurrentReading) ? hardware[pnCurrentReading].Value : "";

						Hardware hw = new Hardware(time, groupName, name, displayHealthState, currentReading);
						// List.Contains uses default struct equality, so a reading is dropped only
						// when time, group, name, state and reading all match one already
						// collected.
						if (!currentHardware.Contains(hw))
						{
							currentHardware.Add(hw);
						}

						index++;
					}
				}
			}

			return currentHardware;
		}
		/// <summary>
		/// Same property scan as GetHardwareLastTime, applied to every timestamp returned by
		/// GetInventoryTimelines; each hardware record takes the outer timestamp rather than the
		/// property's own time.
		/// </summary>
		public virtual Dictionary<DateTime, List<Hardware>> GetHardwareTimelines(DateTime? beginDateTime = null,
																				 DateTime? endDateTime = null)
		{
			Dictionary<DateTime, List<Hardware>> timelines = new Dictionary<DateTime, List<Hardware>>();

			var vmInventoryTimelines = GetInventoryTimelines(new List<string> { "" }, beginDateTime, endDateTime);
			if (vmInventoryTimelines == null)
			{
				return null;
			}

			foreach (var jj in vmInventoryTimelines)
			{
				var time = jj.Key;
				// Every timestamp gets a list, even one that ends up empty because no target had
				// complete hardware properties.
				timelines.Add(time, new List<Hardware>());

				foreach (var ii in jj.Value)
				{
					var target = ii.Key;
					var hardware = ii.Value;

					foreach (var prefix in new string[] { "cpuStatusInfo", "memoryStatusInfo", "storageStatusInfo", "numericSensorInfo" })
					{
						int index = 0;

						while (true)
						{
							string pnSensorType = string.Format(prefix + ".{0}.sensorType", index);
							string pnName = string.Format(prefix + ".{0}.name", index);
							string pnStatus = string.Format(prefix + ".{0}.status", index);
							string pnCurrentReading = string.Format(prefix + ".{0}.currentReading", index);
							if (!hardware.ContainsKey(pnSensorType) || !hardware.ContainsKey(pnName) || !hardware.ContainsKey(pnStatus))
							{
								break;
							}

							string groupName = hardware[pnSensorType].Value;
							string name = hardware[pnName].Value;
							string displayHealthState = hardware[pnStatus].Value;
							string currentReading = hardware.ContainsKey(pnCurrentReading) ? hardware[pnCurrentReading].Value : "";

							Hardware hw = new Hardware(time, groupName, name, displayHealthState, currentReading);
							// Duplicates are removed only within the same timestamp, not across
							// timestamps.
							if (!timelines[time].Contains(hw))
							{
								timelines[time].Add(hw);
							}

							index++;
						}
					}
				}
			}

			return timelines;
		}

		/// <summary>
		/// Produces a comma-separated list of single-quoted values, doubling embedded quotes; for
		/// example a and o'b give 'a','o''b'. An empty list yields an empty string.
		/// </summary>
		protected string ToExpression(List<string> lists)
		{
			StringBuilder expression = new StringBuilder();

			foreach (string item in lists)
			{
				if (expression.Length > 0)
				{
					expression.Append(',');
				}
				expression.Append('\'');
				expression.Append(item.Replace("'", "''"));
				expression.Append('\'');
			}

			return expression.ToString();
		}
		/// <summary>
		/// Numbers are written unquoted, so 1, 2 and 3 give 1,2,3.
		/// </summary>
		protected string ToExpression(List<UInt64> lists)
		{
			StringBuilder expression = new StringBuilder();

			foreach (UInt64 item in lists)
			{
				if (expression.Length > 0)
				{
					expression.Append(',');
				}
				expression.Append(item);
			}

			return expression.ToString();
		}

		/// <summary>
		/// Produces a parenthesized OR chain, so column Name with a and b gives (Name='a' OR
		/// Name='b'). The column text is inserted as given and only the values are quoted. An empty
		/// list returns only a closing parenthesis, so callers pass at least one value.
		/// </summary>
		protected string ToExpression(string column, List<string> lists)
		{
			StringBuilder expression = new StringBuilder();

			foreach (string item in lists)
			{
				// The first item opens the parenthesis and every later one is joined with OR; the
				// closing parenthesis is added once after the loop.
				if (expression.Length == 0)
					expression.Append('(');
				else
					expression.Append(" OR ");
				expression.Append(column);
				expression.Append('=');
				expression.Append('\'');
				expression.Append(item.Replace("'", "''"));
				expression.Append('\'');
			}
			expression.Append(')');

			return expression.ToString();
		}
		/// <summary>
		/// Numeric form of the OR chain with unquoted values, so Id with 5 and 7 gives (Id=5 OR
		/// Id=7).
		/// </summary>
		protected string ToExpression(string column, List<UInt64> lists)
		{
			StringBuilder expression = new StringBuilder();

			foreach (UInt64 item in lists)
			{
				if (expression.Length == 0)
					expression.Append('(');
				else
					expression.Append(" OR ");
				expression.Append(column);
				expression.Append('=');
				expression.Append(item);
			}
			expression.Append(')');

			return expression.ToString();
		}
	}
}
