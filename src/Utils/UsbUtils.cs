/*
 * Finds removable disks through WMI, fills in their serial numbers and free space, watches USB
 * plug and unplug events, and opens Explorer on a path. GetExternalDisks drives the lookup.
 * GetDisks lists Win32_DiskDrive entries whose MediaType is not fixed hard disk media, one entry
 * per logical drive. A scan of USB Win32_PnPEntity devices then builds a lookup list that supplies
 * missing serial numbers by matching PNPDeviceID, and DriveInfo supplies free space when WMI gave
 * none. Loggers are resolved from AppStartup.App on each call, so that container must exist first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

/// <summary>
/// One entry per logical drive of a non-fixed disk or, inside GetExternalDisks, per USB PnP device
/// in its lookup list; several drives of one disk share a PnpDeviceId.
/// </summary>
public class ExternalDiskInfo
{
    public string Name { get; set; }

    public string SerialNumber { get; set; }

    public long TotalFreeSpace { get; set; }
    /// <summary>
    /// 10:USBSTOR:DISK&VEN_SMI_XC&PROD_USB_STORAGE&REV_1100\\8191325901C7162
    /// </summary>
    public string PnpDeviceId { get; set; }
    /// <summary>
    /// Last backslash-separated segment of PnpDeviceId, e.g. "8191325901C7162" for the sample
    /// above.
    /// </summary>
    public string ShortPnpDeviceId { get; set; }
}

public class UsbUtils
{
    // USB监视对象
    private ManagementEventWatcher _insertWatcher, _removeWatcher;

    public static void OpenExplorer(string path)
    {
        try
        {
            // The path is stripped of surrounding quotes and wrapped in exactly one pair, so a
            // path with spaces reaches Explorer as one argument; a null path opens Explorer with
            // no argument. Failures are logged, not thrown.
            var info = new ProcessStartInfo
            {
                FileName  = "explorer.exe",
                Arguments = path == null ? null : "\"" + path.Trim('"') + "\""
            };
            Process.Start(info);
        }
        catch (Exception e)
        {
            var logger = AppStartup.App.GetRequiredService<ILogger<UsbUtils>>();
            logger.LogError("打开目录失败:{ex},path:{path}", e, path);
        }
    }


    // <summary>
    // 添加对usb插拔的事件监控
    // </summary>
    // usbInsertHandler:USB插入事件
    // usbRemoveHandler:USB移除事件：USB移除时传送的是USB设备的盘符，其他的2个无法获得具体对象
    // <param name="withinInterval">查询时间间隔</param>
    // <returns></returns>
    public bool AddUsbEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler,
                                   TimeSpan withinInterval)
    {
        // Either handler may be null to skip that watcher. Both WQL queries poll
        // Win32_USBControllerDevice every withinInterval, so an event can arrive up to that late.
        // If anything throws, any watcher already started is stopped and false is returned.
        try
        {
            var managementScope = new ManagementScope(@"root\CIMV2")
            {
                Options = {EnablePrivileges = true}
            };

            //创建USB插入的监控
            if (usbInsertHandler != null)
            {
                var q = new WqlEventQuery("__InstanceCreationEvent", withinInterval,
                                          "TargetInstance isa 'Win32_USBControllerDevice'");
                _insertWatcher = new ManagementEventWatcher(managementScope, q);
                _insertWatcher.EventArrived += usbInsertHandler;
                _insertWatcher.Start();
            }

            //创建USB移除的监控
            if (usbRemoveHandler != null)
            {
                var q = new WqlEventQuery("__InstanceDeletionEvent", withinInterval,
                                          "TargetInstance isa 'Win32_USBControllerDevice'");
                _removeWatcher = new ManagementEventWatcher(managementScope, q);
                _removeWatcher.EventArrived += usbRemoveHandler;
                _removeWatcher.Start();
            }

            return true;
        }
        catch (Exception ex)
        {
            RemoveUsbEventWatcher();
            return false;
        }
    }

    // <summary>
    // 删除插拔事件监控
    // </summary>
    private void RemoveUsbEventWatcher()
    {
        // Stops each running watcher and drops its reference; the failure path of
        // AddUsbEventWatcher calls this.
        if (_insertWatcher != null)
        {
            _insertWatcher.Stop();
            _insertWatcher = null;
        }

        if (_removeWatcher != null)
        {
            _removeWatcher.Stop();
            _removeWatcher = null;
        }
    }


    private static ExternalDiskInfo[] GetDisks()
    {
        var searcher       = new ManagementClass("Win32_DiskDrive");
        var objReturnCol   = searcher.GetInstances();
        var diskInfoList = new List<ExternalDiskInfo>();
        var logger = AppStartup.App.GetRequiredService<ILogger<UsbUtils>>();
        foreach (var o in objReturnCol.OfType<ManagementObject>())
        {
            var properties    = o.Properties.OfType<PropertyData>().ToArray();
            var pnpDeviceId       = properties.FirstOrDefault(t => t.Name == "PNPDeviceID")?.Value?.ToString();
            var mediaType     = properties.FirstOrDefault(t => t.Name == "MediaType")?.Value?.ToString();
            // A disk with no MediaType is logged and skipped before any other property is used.
            if (string.IsNullOrWhiteSpace(mediaType))
            {
                logger.LogInformation("设备类型为空:{pnpDeviceId}",pnpDeviceId);
                 continue;
            }
            try
            {
                // Lower-casing makes the match case-insensitive; every other media type, e.g.
                // "Removable Media" or "External hard disk media", is expanded through its
                // partitions into logical drives.
                if (mediaType.ToLower() != "fixed hard disk media")
                {
                    foreach (var partition in o.GetRelated("Win32_DiskPartition").OfType<ManagementObject>())
                    foreach (var logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                    {
                        var property = logicalDisk.Properties.OfType<PropertyData>().ToArray();
                        // If no SerialNumber property exists the serial stays null, and
                        // HandleSerialNumber returns null unchanged.
                        var serialNumber =
                            property.FirstOrDefault(t => t.Name == "SerialNumber")
                                   ?.Value.ToString();
                        // Name is the logical drive name such as "E:". FreeSpace is parsed as a
                        // long and left 0 when missing or unparsable, and that 0 makes
                        // GetExternalDisks fall back to DriveInfo.
                        var diskInfo = new ExternalDiskInfo
                        {
                            Name           = logicalDisk.Properties["Name"].Value.ToString(),
                            PnpDeviceId    = pnpDeviceId,
                            SerialNumber   = HandleSerialNumber(serialNumber),
                            ShortPnpDeviceId = GetShortName(pnpDeviceId),
                            TotalFreeSpace =
                                property.FirstOrDefault(t => t.Name == "FreeSpace")
                                       ?.Value?.ToString() is var val
                                && long.TryParse(val, out var x)
                                    ? x
                                    : 0
                        };
                        diskInfoList.Add(diskInfo);
                    }
                }
                else
                {
                    logger.LogInformation("忽略设备 {name},设备类型:{mediaType}",o.Properties["Name"].Value.ToString(),mediaType);
                }
            }
            catch (Exception e)
            {
                // An exception logs the disk and abandons its remaining drives, but the loop
                // continues with the next disk.
                logger.LogError(
                        o.Properties["Name"].Value?.ToString() + "获取失败," + e.Message);
            }
        }

        return diskInfoList.ToArray();
    }

    private static string GetShortName(string pnpDeviceId)
    {
        try
        {
            // Returns the text after the last backslash; the empty string is returned only if
            // GetFileName throws.
            return System.IO.Path.GetFileName(pnpDeviceId);
        }
        catch ( Exception e)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// 当记者站被拔之后会获取不到信息
    /// </summary>
    public static ExternalDiskInfo[] GetExternalDisks(bool log = true)
    {
        // Runs GetDisks first, then the PnP scan, then merges the results. The returned array
        // holds only GetDisks entries; the PnP list is used only for lookup and logging.
        var logger    = AppStartup.App.GetRequiredService<ILogger<UsbUtils>>();
        var physicalDisks = GetDisks();
        if (log)
        {
            logger.LogInformation("可移动磁盘数:{count}",          physicalDisks.Length);
            logger.LogInformation("可移动磁盘列表：{list}", string.Join(Environment.NewLine, physicalDisks.Select(l=> "name:"+l.Name+" --- ("+l.SerialNumber+")--"+l.ShortPnpDeviceId).ToArray()));
        }

        var listDisk = new List<ExternalDiskInfo>();
        var searcher = new ManagementObjectSearcher(null, $"SELECT * FROM Win32_PnPEntity");
        var allPnp   = searcher.Get().OfType<ManagementObject>().ToArray();
        logger.LogInformation("解析到磁盘数:{count}",                physicalDisks.Length);
        var stringBuilder = new System.Text.StringBuilder();
        foreach (var managementObject in allPnp)
        {
            var deviceId = managementObject.Properties["DeviceID"].Value.ToString();
            var upper1 = deviceId.ToUpperInvariant();
            // Only devices whose DeviceID contains "USB" in any case are considered; others are
            // logged at debug level.
            if (!upper1.Contains("USB"))
            {
               logger.LogDebug("deviceId：{deviceId} 不是usb设备",deviceId);
                continue;
            }
            var pnpDeviceId = managementObject.Properties["PNPDeviceID"].Value.ToString();
            var name        = (managementObject.Properties["Name"].Value?.ToString() ?? string.Empty).TrimEnd('\\');
            string serialNumber = null;
            var upper= name.ToUpperInvariant();
            if (upper.Contains("USB"))
            {
                // For a USB-named device whose PNPDeviceID ends with "&0", every "&0" is removed
                // and the last segment is taken as its serial, e.g. "USBSTOR\DISK&VEN_X\ABC123&0"
                // gives "ABC123". Entries already in listDisk whose PnpDeviceId contains that
                // serial and that lack one receive it too.
                if (pnpDeviceId.EndsWith("&0"))
                {
                    var id = pnpDeviceId.Replace("&0", string.Empty);
                    serialNumber = GetShortName(id);
                    if (!string.IsNullOrWhiteSpace(serialNumber))
                    {
                        var systemDisk = listDisk.Where(t => t.PnpDeviceId.Contains(serialNumber)).ToList();
                        foreach (var info in systemDisk.Where(info =>string.IsNullOrWhiteSpace(info.SerialNumber) && !string.IsNullOrWhiteSpace(serialNumber)))
                        {
                            info.SerialNumber = serialNumber;
                        }
                    }
                }
            }

            // Every USB device is added, with a null serial when none was derived.
            listDisk.Add(new ExternalDiskInfo
            {
                Name        = name,
                PnpDeviceId = pnpDeviceId,
                ShortPnpDeviceId = GetShortName(pnpDeviceId),
                SerialNumber = HandleSerialNumber(serialNumber)
            });
        }

        foreach (var l in listDisk)
        {
            var str = "名称:" + l.Name + " 编号: (" + l.SerialNumber + ") 短Id: " + l.ShortPnpDeviceId;
            stringBuilder.AppendLine(str);
        }

        // list holds the same objects as physicalDisks, so the updates in the loop below appear in
        // the returned array.
        var list = new List<ExternalDiskInfo>(physicalDisks);

        var allDisk      = DriveInfo.GetDrives().Where(t => t.DriveType == DriveType.Removable).ToArray();
        foreach (var externalDiskInfo in physicalDisks)
        {
            // An exact PnpDeviceId match links a disk to its PnP entry. A non-blank PnP serial
            // wins; if the result is still blank, a serial is derived from the PnP entry's short
            // ID.
            var systemDisk = listDisk.FirstOrDefault(t=> t.PnpDeviceId == externalDiskInfo.PnpDeviceId);
            if (systemDisk != null)
            {
                externalDiskInfo.SerialNumber = !string.IsNullOrWhiteSpace(systemDisk.SerialNumber)
                    ? systemDisk.SerialNumber
                    : externalDiskInfo.SerialNumber;

                if (string.IsNullOrWhiteSpace(externalDiskInfo.SerialNumber))
                {
                    externalDiskInfo.SerialNumber = HandleSerialNumber(systemDisk.ShortPnpDeviceId);
                }
            }

            if (externalDiskInfo.TotalFreeSpace == 0)
            {
                // DriveInfo names end with a backslash, so "E:\" is trimmed to "E:" to match.
                // AvailableFreeSpace is used, and 0 stays when no drive matches.
                externalDiskInfo.TotalFreeSpace = allDisk
                                                 .FirstOrDefault(t => t.Name.TrimEnd('\\') == externalDiskInfo.Name)
                                                ?.AvailableFreeSpace ?? externalDiskInfo.TotalFreeSpace;
            }
        }

        // The detailed lists are logged only when DriveInfo's count of removable drives differs
        // from the result count.
        if (log && allDisk.Length != list.Count)
        {
            logger.LogInformation("外接设备列表：{list}", stringBuilder.ToString());
            var list2= new List<string>();
            foreach (var l in list)
            {
                var str = "名称:" + l.Name + " 编号: (" + l.SerialNumber + ") 短Id: " + l.ShortPnpDeviceId;
                list2.Add(str);
            }
            logger.LogInformation("补全信息后：{list}", string.Join(Environment.NewLine, list2.ToArray()));
        }

        return list.ToArray();
    }

    /// <summary>
    /// Removes every "&amp;0" and, when an underscore remains, keeps the text after the last one,
    /// e.g. "VEN_X_ABC123&amp;0" gives "ABC123". Null stays null, and whitespace-only input is
    /// returned as is.
    /// </summary>
    private static string HandleSerialNumber(string serialNumber)
    {
        var s = serialNumber?.Replace("&0", string.Empty);
        if (s != null && !string.IsNullOrWhiteSpace(s) && s.Contains('_')) return s.Split('_').Last();
        return s;
    }
}
