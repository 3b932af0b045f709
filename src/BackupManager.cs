/*
 * Copies an existing file to a sibling named with a ".bak." suffix plus a local-time stamp, and
 * does nothing when the file is absent.
 */
using System;
using System.IO;

namespace OpenClawJsonViewer
{
    public static class BackupManager
    {
        public static void CreateBackup(string filePath)
        {
            if (!File.Exists(filePath)) return;
            string backupPath = filePath + ".bak." + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            File.Copy(filePath, backupPath, true);
        }
    }
}
