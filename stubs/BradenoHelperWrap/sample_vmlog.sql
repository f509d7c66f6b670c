-- Sample VM log for the helper stand-in: `sqlite3 <dir>/<instanceId>.sqlite < sample_vmlog.sql`.
-- One host (Target '') and three VMs, dated in the month before the day it runs; DateTime holds time_t seconds.
CREATE TABLE VmInventory(Target TEXT, DateTime INTEGER, PropertyName TEXT, Value TEXT);
CREATE TABLE VmHardwareMaster(HardwareID INTEGER PRIMARY KEY, GroupString TEXT, Sensor TEXT);
CREATE TABLE VmHardware(DateTime INTEGER, HardwareID INTEGER, Status TEXT, CurrentReading TEXT);
CREATE TABLE VmDatastore(DateTime INTEGER, Target TEXT, Name TEXT, Type TEXT, Capacity INTEGER, FreeSpace INTEGER);
CREATE TABLE VmPerfMaster(CounterID INTEGER PRIMARY KEY, CounterName TEXT, GroupString TEXT, UnitsString TEXT, Summary TEXT);
CREATE TABLE VmPerfDetail(Target TEXT, CounterID INTEGER, Instance TEXT, DateTime INTEGER, Value REAL);

CREATE TEMP TABLE period AS SELECT
  CAST(strftime('%s', 'now', 'start of month', '-1 month') AS INTEGER) AS b,
  CAST(strftime('%s', 'now', 'start of month') AS INTEGER) AS e;
CREATE TEMP TABLE snapshots AS WITH RECURSIVE s(n, d, t) AS (
  SELECT 0, 0, b FROM period UNION ALL SELECT n + 1, (n + 1) / 6, t + 14400 FROM s, period WHERE t + 14400 < e) SELECT * FROM s;
CREATE TEMP TABLE hours AS WITH RECURSIVE h(n, t) AS (
  SELECT 0, b FROM period UNION ALL SELECT n + 1, t + 3600 FROM h, period WHERE t + 3600 < e) SELECT * FROM h;

-- inventory: the same properties every four hours, datastore free space shrinking, readings changing daily
CREATE TEMP TABLE props(Target TEXT, PropertyName TEXT, Value TEXT);
INSERT INTO props VALUES
  ('', 'config.name', 'esx01.example.local'),
  ('', 'config.product.name', 'VMware ESXi'),
  ('', 'config.product.version', '6.7.0'),
  ('', 'hardware.vendor', 'Dell Inc.'),
  ('', 'hardware.model', 'PowerEdge R640'),
  ('', 'hardware.cpuModel', 'Intel(R) Xeon(R) Silver 4114 CPU @ 2.20GHz'),
  ('', 'hardware.numCpuPkgs', '2'),
  ('', 'hardware.numCpuCores', '20'),
  ('', 'hardware.numCpuThreads', '40'),
  ('', 'hardware.memorySize', '137438953472'),
  ('', 'network.pnic.0.device', 'vmnic0'),
  ('', 'network.pnic.0.linkSpeed.speedMb', '1000'),
  ('', 'network.pnic.0.linkSpeed.duplex', '1'),
  ('', 'network.pnic.0.mac', '24:6e:96:00:00:10'),
  ('', 'network.pnic.1.device', 'vmnic1'),
  ('', 'network.pnic.1.linkSpeed.speedMb', '100'),
  ('', 'network.pnic.1.linkSpeed.duplex', '0'),
  ('', 'network.pnic.1.mac', '24:6e:96:00:00:11'),
  ('', 'network.consoleVnic.0.device', 'vswif0'),
  ('', 'network.consoleVnic.0.spec.mac', '00:50:56:40:00:01'),
  ('', 'network.consoleVnic.0.spec.ip.ipAddress', '192.0.2.10'),
  ('', 'network.consoleVnic.0.spec.ip.subnetMask', '255.255.255.0'),
  ('', 'network.vnic.0.device', 'vmk0'),
  ('', 'network.vnic.0.spec.mac', '00:50:56:60:00:01'),
  ('', 'network.vnic.0.spec.ip.ipAddress', '192.0.2.20'),
  ('', 'network.vnic.0.spec.ip.subnetMask', '255.255.255.0'),
  ('', 'network.vnic.0.spec.ip.ipV6Config.ipV6Address.0.ipAddress', '2001:db8::20'),
  ('', 'network.vnic.0.spec.ip.ipV6Config.ipV6Address.0.prefixLength', '64'),
  ('', 'datastore.0.summary.name', 'datastore1'),
  ('', 'datastore.0.summary.capacity', '1099511627776'),
  ('', 'datastore.0.summary.type', 'VMFS'),
  ('', 'datastore.1.summary.name', 'nfs-backup'),
  ('', 'datastore.1.summary.capacity', '2199023255552'),
  ('', 'datastore.1.summary.type', 'NFS'),
  ('', 'cpuStatusInfo.0.sensorType', 'プロセッサ'),
  ('', 'cpuStatusInfo.0.name', 'CPU1'),
  ('', 'cpuStatusInfo.0.status', 'Green'),
  ('', 'cpuStatusInfo.1.sensorType', 'プロセッサ'),
  ('', 'cpuStatusInfo.1.name', 'CPU2'),
  ('', 'cpuStatusInfo.1.status', '標準'),
  ('', 'memoryStatusInfo.0.sensorType', 'メモリ'),
  ('', 'memoryStatusInfo.0.name', 'DIMM A1'),
  ('', 'memoryStatusInfo.0.status', 'Yellow'),
  ('', 'storageStatusInfo.0.sensorType', 'ストレージ'),
  ('', 'storageStatusInfo.0.name', 'PERC H730P Mini'),
  ('', 'storageStatusInfo.0.status', 'Red'),
  ('', 'numericSensorInfo.0.sensorType', '温度'),
  ('', 'numericSensorInfo.0.name', 'System Board Inlet Temp'),
  ('', 'numericSensorInfo.0.status', 'Green'),
  ('', 'numericSensorInfo.1.sensorType', 'ファン'),
  ('', 'numericSensorInfo.1.name', 'Fan1'),
  ('', 'numericSensorInfo.1.status', 'Unknown'),
  ('', 'numericSensorInfo.2.sensorType', '電源'),
  ('', 'numericSensorInfo.2.name', 'PS1 Status'),
  ('', 'numericSensorInfo.2.status', 'アラート'),
  ('', 'numericSensorInfo.3.sensorType', 'その他'),
  ('', 'numericSensorInfo.3.name', 'Chassis Intrusion'),
  ('', 'numericSensorInfo.3.status', 'None'),
  ('vm-101', 'config.name', 'web01'),
  ('vm-101', 'runtime.powerState', '1'),
  ('vm-101', 'guest.guestFullName', 'Ubuntu Linux (64-bit)'),
  ('vm-101', 'config.numCpu', '2'),
  ('vm-101', 'config.memorySizeMB', '4096'),
  ('vm-101', 'storage.committed', '42949672960'),
  ('vm-101', 'guest.net.0.ipAddress.0', '192.0.2.101'),
  ('vm-101', 'guest.net.0.ipAddress.1', '2001:db8::101'),
  ('vm-102', 'config.name', 'db01'),
  ('vm-102', 'runtime.powerState', '2'),
  ('vm-102', 'config.guestFullName', 'Microsoft Windows Server 2016 (64-bit)'),
  ('vm-102', 'config.numCpu', '4'),
  ('vm-102', 'config.memorySizeMB', '16384'),
  ('vm-102', 'storage.committed', '214748364800'),
  ('vm-102', 'guest.net.0.ipAddress.0', '192.0.2.102'),
  ('vm-103', 'config.name', 'test01'),
  ('vm-103', 'runtime.powerState', '0'),
  ('vm-103', 'guest.guestFullName', 'CentOS 7 (64-bit)'),
  ('vm-103', 'config.numCpu', '1'),
  ('vm-103', 'config.memorySizeMB', '2048'),
  ('vm-103', 'storage.committed', '10737418240');
INSERT INTO props SELECT 'vm-102', 'runtime.bootTime', b - 20 * 86400 FROM period;
INSERT INTO props SELECT 'vm-101', 'runtime.bootTime', b - 3 * 86400 FROM period;
INSERT INTO props SELECT 'vm-101', 'runtime.suspendTime', b - 10 * 86400 FROM period;
INSERT INTO props SELECT 'vm-102', 'runtime.suspendTime', b + 2 * 86400 + 9 * 3600 FROM period;
INSERT INTO VmInventory SELECT p.Target, s.t, p.PropertyName, p.Value FROM snapshots s, props p;
INSERT INTO VmInventory SELECT '', t, 'datastore.0.summary.freeSpace', 659706976665 - n * 1431655765 FROM snapshots;
INSERT INTO VmInventory SELECT '', t, 'datastore.1.summary.freeSpace', 1649267441664 - n * 2863311530 FROM snapshots;
INSERT INTO VmInventory SELECT '', t, 'numericSensorInfo.0.currentReading', (20 + d % 7) || ' 摂氏' FROM snapshots;
INSERT INTO VmInventory SELECT '', t, 'numericSensorInfo.1.currentReading', (5400 + d % 5 * 120) || ' rpm' FROM snapshots;
INSERT INTO VmInventory SELECT '', t, 'numericSensorInfo.2.currentReading', (110 + d % 9) || ' ワット' FROM snapshots;

-- hardware status, every four hours, as the host's inventory reports it
INSERT INTO VmHardwareMaster VALUES
  (1, 'プロセッサ', 'CPU1'), (2, 'プロセッサ', 'CPU2'), (3, 'メモリ', 'DIMM A1'), (4, 'ストレージ', 'PERC H730P Mini'),
  (5, '温度', 'System Board Inlet Temp'), (6, 'ファン', 'Fan1'), (7, '電源', 'PS1 Status'), (8, 'その他', 'Chassis Intrusion');
INSERT INTO VmHardware SELECT t, 1, 'Green', '' FROM snapshots;
INSERT INTO VmHardware SELECT t, 2, '標準', '' FROM snapshots;
INSERT INTO VmHardware SELECT t, 3, 'Yellow', '' FROM snapshots;
INSERT INTO VmHardware SELECT t, 4, 'Red', '' FROM snapshots;
INSERT INTO VmHardware SELECT t, 5, 'Green', (20 + d % 7) || ' 摂氏' FROM snapshots;
INSERT INTO VmHardware SELECT t, 6, 'Unknown', (5400 + d % 5 * 120) || ' rpm' FROM snapshots;
INSERT INTO VmHardware SELECT t, 7, 'アラート', (110 + d % 9) || ' ワット' FROM snapshots;
INSERT INTO VmHardware SELECT t, 8, 'None', '' FROM snapshots;

-- datastores of the host and the VMs' disks, every hour
INSERT INTO VmDatastore SELECT t, '', 'datastore1', 'VMFS', 1099511627776, 659706976665 - n * 357913941 FROM hours;
INSERT INTO VmDatastore SELECT t, '', 'nfs-backup', 'NFS', 2199023255552, 1649267441664 - n * 715827882 FROM hours;
INSERT INTO VmDatastore SELECT t, 'vm-101', '/', '', 42949672960, 21474836480 - n * 4194304 FROM hours;
INSERT INTO VmDatastore SELECT t, 'vm-102', 'C:\', '', 107374182400, 53687091200 - n * 8388608 FROM hours;

-- performance counters, sampled every hour: the four summary counters and one of another group
INSERT INTO VmPerfMaster VALUES
  (5, 'usage', 'CPU', '%', 'CPU 使用率'),
  (65611, 'consumed', 'メモリ', 'KB', '消費メモリ'),
  (131073, 'usage', 'ディスク', 'KBps', 'ディスク使用量'),
  (196609, 'usage', 'ネットワーク', 'KBps', 'ネットワーク使用量'),
  (262144, 'uptime', 'システム', 's', '稼働時間');
CREATE TEMP TABLE series(Target TEXT, CounterID INTEGER, Instance TEXT, Base REAL, Amplitude REAL, Seed INTEGER);
INSERT INTO series VALUES
  ('', 5, '', 20, 40, 1), ('', 5, '0', 10, 20, 2), ('', 5, '1', 10, 20, 3),
  ('', 65611, '', 67108864, 16777216, 4),
  ('', 131073, '', 2000, 6000, 5), ('', 131073, 'naa.6000c29100000001', 2000, 6000, 6),
  ('', 196609, '', 500, 3000, 7), ('', 196609, 'vmnic0', 400, 2000, 8), ('', 196609, 'vmnic1', 100, 1000, 9),
  ('', 262144, '', 864000, 0, 10),
  ('vm-101', 5, '', 10, 60, 11), ('vm-101', 5, '0', 5, 30, 12), ('vm-101', 5, '1', 5, 30, 13),
  ('vm-101', 65611, '', 2097152, 1048576, 14), ('vm-101', 131073, '', 500, 2000, 15),
  ('vm-101', 196609, '', 100, 1500, 16), ('vm-101', 196609, '4000', 100, 1500, 17),
  ('vm-102', 5, '', 5, 30, 18), ('vm-102', 65611, '', 8388608, 4194304, 19),
  ('vm-102', 131073, '', 1000, 4000, 20), ('vm-102', 196609, '', 50, 500, 21),
  ('vm-103', 5, '', 1, 5, 22), ('vm-103', 65611, '', 524288, 262144, 23);
INSERT INTO VmPerfDetail
  SELECT s.Target, s.CounterID, s.Instance, h.t,
         ROUND(s.Base + s.Amplitude * (((h.n % 24) * (h.n % 24) + s.Seed * 37 + h.n * 7) % 100) / 100.0, 2)
  FROM series s, hours h;
UPDATE VmPerfDetail SET Value = Value + (DateTime - (SELECT b FROM period)) WHERE CounterID = 262144;
