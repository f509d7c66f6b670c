-- Sample archive database for the archive server stand-in, made from the helper's sample VM log in the
-- same sqlite3 session (the same host and VMs, last month):
--   cat ../BradenoHelperWrap/sample_vmlog.sql sample_archive.sql | sqlite3 archive.sqlite
-- Machine 'esx01-collector' (-s) holds instance '1' (-i); archive_time is local time, as SQL Server's datetime.
CREATE TABLE bradeno_machine(machine_id INT, machine_unique_name NCHAR(256));
CREATE TABLE bradeno_instance(instance_setup_id INT, machine_id INT, instance_name NVARCHAR(127));
CREATE TABLE bradeno_archive_sysinfo_id(sysinfo_id INT, name_space NVARCHAR(64), class_name NVARCHAR(256), property_name NVARCHAR(256));
CREATE TABLE bradeno_archive_sysinfo(instance_setup_id INT, archive_time DATETIME, sysinfo_id INT, value NVARCHAR(4000));
CREATE TABLE bradeno_archive_performance(instance_setup_id INT, archive_time DATETIME, target NVARCHAR(256), counter_id INT, instance NVARCHAR(256), value DECIMAL(18, 6));
CREATE INDEX ix_sysinfo_time ON bradeno_archive_sysinfo(instance_setup_id, archive_time);
CREATE INDEX ix_performance_time ON bradeno_archive_performance(instance_setup_id, archive_time);
CREATE TABLE bradeno_archive_performance_counterid(instance_setup_id INT, counter_id INT, counter_name NVARCHAR(256), group_string NVARCHAR(256), unit_string NVARCHAR(64), summary NVARCHAR(256));

INSERT INTO bradeno_machine VALUES (1, 'esx01-collector'), (2, 'other-collector');
INSERT INTO bradeno_instance VALUES (7, 1, '1'), (8, 2, '1');

-- the VMs' disks as the guests report them, at each inventory time
INSERT INTO VmInventory SELECT d.Target, d.DateTime, p.name, CASE p.name WHEN 'guest.disc.0.diskPath' THEN d.Name WHEN 'guest.disc.0.capacity' THEN d.Capacity ELSE d.FreeSpace END
  FROM VmDatastore d, (SELECT 'guest.disc.0.diskPath' AS name UNION ALL SELECT 'guest.disc.0.capacity' UNION ALL SELECT 'guest.disc.0.freeSpace') p
  WHERE d.Target <> '' AND d.DateTime IN (SELECT t FROM snapshots);

INSERT INTO bradeno_archive_sysinfo_id
  SELECT ROW_NUMBER() OVER (ORDER BY Target, PropertyName), 'VMInventory', Target, PropertyName
  FROM (SELECT DISTINCT Target, PropertyName FROM VmInventory);
INSERT INTO bradeno_archive_sysinfo
  SELECT 7, datetime(i.DateTime, 'unixepoch', 'localtime'), s.sysinfo_id, i.Value
  FROM VmInventory i JOIN bradeno_archive_sysinfo_id s ON (s.class_name = i.Target AND s.property_name = i.PropertyName);
INSERT INTO bradeno_archive_performance_counterid SELECT 7, CounterID, CounterName, GroupString, UnitsString, Summary FROM VmPerfMaster;
INSERT INTO bradeno_archive_performance
  SELECT 7, datetime(DateTime, 'unixepoch', 'localtime'), Target, CounterID, Instance, Value FROM VmPerfDetail;

DROP TABLE VmInventory;
DROP TABLE VmHardwareMaster;
DROP TABLE VmHardware;
DROP TABLE VmDatastore;
DROP TABLE VmPerfMaster;
DROP TABLE VmPerfDetail;
