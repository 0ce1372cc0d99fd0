/*
 * COM-visible handler for the shell's IQueryCancelAutoPlay callback. It registers itself through a
 * RunningObjectTableEntry when built, ignores any registration failure, and releases that entry on
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Evmevik.Application.UploadBadgeOffline.Utils
{
    [ComVisible(true), Guid("331F1768-05A9-4ddd-B86E-DAE34DDC998A"), ClassInterface(ClassInterfaceType.None)]
    public class MyQueryCancelAutoPlay : IQueryCancelAutoPlay, IDisposable
    {
        private RunningObjectTableEntry rotEntry;

        public MyQueryCancelAutoPlay()
        {
            try
            {
                rotEntry = new RunningObjectTableEntry(this);
            }
            catch { }
        }

        public int DisableAutoPlay(string pszPath, AutorunContent dwContentType, string pszLabel, int dwSerialNumber)
        { 
              
              // 查询当前的可移动磁盘，如果插入的设备是可移动磁盘，那么将其禁止AutoRun
              var results = DriveInfo.GetDrives().Where(t=> t.DriveType == DriveType.Removable).Select(t=> t.Name);
              // pszPath must exactly equal a removable drive's root name such as "E:\"; returning
              // 1 (S_FALSE) cancels AutoPlay and 0 (S_OK) lets it run.
              var cancel = results.Contains(pszPath);
              return cancel ? 1 : 0;
        }

        public void Dispose()
        {
             rotEntry?.Dispose();
        }
    }
}
