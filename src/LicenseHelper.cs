/*
 * Decides whether this machine is licensed by matching a machine identifier and a future expiry in
 * a small key=value text. CheckAuthorization first tries the copy cached in the current user's
 * registry. It then lists an FTP directory and downloads each file whose name carries the
 * identifier until one validates, and caches that one through SaveAuthorization.
 * UploadLicenseToFtp writes the same format to that directory under a name built from the email
 * and the identifier, creating the directory first and retrying up to three times. GetSavedEmail
 * reads the email back from the cached text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace OpenClawJsonViewer
{
    public static class LicenseHelper
    {
        // ================= 固定 FTP 信息 =================
        private static readonly string FtpHost = System.Configuration.ConfigurationManager.AppSettings["FtpHost"] ?? "203.0.113.10";
        private static readonly string FtpUser = "YOUR_FTP_USER";
        private static readonly string FtpPass = "YOUR_FTP_PASSWORD";
        /// <summary>
        /// Begins and ends with '/', so it is placed directly between host and file name in URIs,
        /// and EnsureRemoteDirectory splits it into segments.
        /// </summary>
        private static readonly string RemoteDir = "/OpenClaw/OC_LicenceUser/";

        // ================= 本地注册表路径 =================
        private const string RegistryPath = @"Software\OpenClaw";
        /// <summary>
        /// Value under HKCU\Software\OpenClaw that holds the license text produced by
        /// BuildLicenseContent.
        /// </summary>
        private const string RegistryValueName = "LicenseData";

        /// <summary>
        /// 获取电脑唯一标识（基于磁盘序列号）
        /// </summary>
        private static string GetSerialNumber()
        {
            try
            {
                // Reads the C: volume serial through WMI and falls back to the baseboard serial
                // when that is empty. Any exception yields the literal UNKNOWN, which is then used
                // like any other serial.
                var disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
                string serial = disk["VolumeSerialNumber"]?.ToString();
                if (string.IsNullOrEmpty(serial))
                {
                    var mic = new ManagementObject("Win32_BaseBoard");
                    serial = mic["SerialNumber"]?.ToString();
                }
                return serial ?? "UNKNOWN";
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        private static string SanitizeEmail(string email)
        {
            return email.Replace("@", "_at_")
                        .Replace(".", "_dot_")
                        .Replace("+", "_plus_")
                        .Replace(" ", "_");
        }

        /// <summary>
        /// 检查是否已经授权（优先检查本地，再检查 FTP）
        /// </summary>
        public static bool CheckAuthorization()
        {
            string serial = GetSerialNumber();

            // A valid cached license returns here without any network call, and exceptions from
            // the FTP check are turned into false.
            if (CheckLocalAuthorization(serial)) return true;

            try
            {
                return CheckFtpAuthorization(serial);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 读取本地授权中保存的邮箱（用于预填默认邮箱）
        /// </summary>
        public static string GetSavedEmail()
        {
            try
            {
                // Returns null when there is no cached text, no email line, or reading fails.
                string content = GetLocalLicenseContent();
                if (!string.IsNullOrWhiteSpace(content))
                    return ExtractField(content, "email");
            }
            catch { }

            return null;
        }

        /// <summary>
        /// 保存授权信息到本地注册表
        /// </summary>
        public static void SaveAuthorization(string email, DateTime expireDate)
        {
            try
            {
                // The cached text carries the serial read from this machine, not one taken from a
                // downloaded file. Errors are swallowed, so a failed save gives no signal.
                string content = BuildLicenseContent(GetSerialNumber(), email, expireDate);
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue(RegistryValueName, content, RegistryValueKind.String);
            }
            catch { }
        }

        /// <summary>
        /// 上传授权文件到 FTP（带重试）
        /// </summary>
        public static (bool success, string error) UploadLicenseToFtp(string email, DateTime expireDate)
        {
            string serial = GetSerialNumber();
            string fileName = SanitizeEmail(email) + "No_" + serial + ".txt";
            string content = BuildLicenseContent(serial, email, expireDate);
            string ftpUri = $"ftp://{FtpHost}{RemoteDir}{fileName}";

            Exception lastEx = null;

            // 最多重试 3 次
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // Runs on every attempt and ignores its own errors, so a directory problem
                    // shows up only as a failure of the upload below.
                    EnsureRemoteDirectory();

                    byte[] fileData = Encoding.UTF8.GetBytes(content);
                    var request = (FtpWebRequest)WebRequest.Create(ftpUri);
                    request.Method = WebRequestMethods.Ftp.UploadFile;
                    request.Credentials = new NetworkCredential(FtpUser, FtpPass);
                    // Binary mode sends the UTF-8 bytes unchanged.
                    request.UseBinary = true;
                    request.UsePassive = true;
                    request.Timeout = 30_000;
                    request.ContentLength = fileData.Length;

                    using (Stream reqStream = request.GetRequestStream())
                        reqStream.Write(fileData, 0, fileData.Length);

                    using (var response = (FtpWebResponse)request.GetResponse())
                    {
                        // Only ClosingData and CommandOK count as success. Any other status is
                        // recorded, and the loop moves to the next attempt without the delay used
                        // after exceptions.
                        if (response.StatusCode == FtpStatusCode.ClosingData ||
                            response.StatusCode == FtpStatusCode.CommandOK)
                            return (true, null);

                        lastEx = new Exception($"FTP 状态异常: {response.StatusDescription}");
                    }
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    // The wait grows with each attempt: 1 s after the first failure, 2 s after the
                    // second, and none after the third.
                    if (attempt < 3) System.Threading.Thread.Sleep(1000 * attempt);
                }
            }

            // Reports the message from the last failed attempt.
            return (false, lastEx?.Message ?? "未知错误");
        }

        // ================= 私有方法 =================

        private static string GetLocalLicenseContent()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                // Returns null when the key or value is absent or is not a string.
                return key?.GetValue(RegistryValueName) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The format shared by save, upload and the parsers is three '\n'-separated lines, with
        /// expire written as yyyy-MM-dd HH:mm:ss and no time zone.
        /// </summary>
        private static string BuildLicenseContent(string serial, string email, DateTime expire)
            => $"serial={serial}\nemail={email}\nexpire={expire:yyyy-MM-dd HH:mm:ss}";

        /// <summary>
        /// Returns the text after the first line that starts with key=. Lines are trimmed first, so
        /// a trailing '\r' from CRLF text is dropped.
        /// </summary>
        private static string ExtractField(string content, string key)
        {
            foreach (var line in content.Split('\n'))
            {
                string t = line.Trim();
                if (t.StartsWith(key + "="))
                    return t.Substring(key.Length + 1);
            }
            return null;
        }

        private static bool CheckLocalAuthorization(string serial)
        {
            try
            {
                string content = GetLocalLicenseContent();
                if (!string.IsNullOrWhiteSpace(content))
                    return ParseAndValidateLicense(content, serial);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Lists file names only, then downloads and validates the matching ones one by one,
        /// stopping at the first valid file. Any network or read error ends the whole search with
        /// false.
        /// </summary>
        private static bool CheckFtpAuthorization(string serial)
        {
            try
            {
                var listRequest = (FtpWebRequest)WebRequest.Create($"ftp://{FtpHost}{RemoteDir}");
                listRequest.Method = WebRequestMethods.Ftp.ListDirectory;
                listRequest.Credentials = new NetworkCredential(FtpUser, FtpPass);
                listRequest.UsePassive = true;
                listRequest.Timeout = 15000;

                var files = new System.Collections.Generic.List<string>();
                using (var resp = (FtpWebResponse)listRequest.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        files.Add(line.Trim());
                }

                foreach (var file in files)
                {
                    // Both conditions must hold; no other file in the directory is downloaded.
                    if (!file.Contains("No_" + serial) || !file.EndsWith(".txt"))
                        continue;

                    var dlRequest = (FtpWebRequest)WebRequest.Create($"ftp://{FtpHost}{RemoteDir}{file}");
                    dlRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                    dlRequest.Credentials = new NetworkCredential(FtpUser, FtpPass);
                    dlRequest.UsePassive = true;
                    dlRequest.Timeout = 15000;

                    using var dlResp = (FtpWebResponse)dlRequest.GetResponse();
                    using var reader = new StreamReader(dlResp.GetResponseStream(), Encoding.UTF8);
                    string content = reader.ReadToEnd();

                    if (ParseAndValidateLicense(content, serial))
                    {
                        // 写入本地缓存（同时保存邮箱）
                        SaveAuthorization(
                            ExtractField(content, "email") ?? "",
                            GetExpireDateFromContent(content));
                        return true;
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>自动创建远程目录</summary>
        private static void EnsureRemoteDirectory()
        {
            // For example, "/OpenClaw/OC_LicenceUser/" issues MakeDirectory for /OpenClaw and then
            // /OpenClaw/OC_LicenceUser, so each parent is created before its child.
            string[] parts = RemoteDir.Trim('/').Split('/');
            string current = "";
            foreach (var part in parts)
            {
                current += "/" + part;
                try
                {
                    var mk = (FtpWebRequest)WebRequest.Create($"ftp://{FtpHost}{current}");
                    mk.Method = WebRequestMethods.Ftp.MakeDirectory;
                    mk.Credentials = new NetworkCredential(FtpUser, FtpPass);
                    mk.UsePassive = true;
                    mk.Timeout = 10000;
                    // The response is disposed at once; only the side effect of creating the
                    // directory is needed.
                    using (var _ = (FtpWebResponse)mk.GetResponse()) { }
                }
                catch { } // 目录已存在时会抛异常，忽略即可
            }
        }

        /// <summary>
        /// A later serial= or expire= line overrides an earlier one. An expire value that fails to
        /// parse sets expire to MinValue, and a missing serial leaves null, so either makes the
        /// check fail.
        /// </summary>
        private static bool ParseAndValidateLicense(string content, string expectedSerial)
        {
            try
            {
                string serial = null;
                DateTime expire = DateTime.MinValue;

                foreach (var line in content.Split('\n'))
                {
                    string t = line.Trim();
                    if (t.StartsWith("serial=")) serial = t.Substring(7);
                    else if (t.StartsWith("expire=")) DateTime.TryParse(t.Substring(7), out expire);
                }

                // Valid only when the serial matches exactly and the expiry is strictly later than
                // the current local time.
                return serial == expectedSerial && expire > DateTime.Now;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first expire= value that parses, or one year from now when none does.
        /// </summary>
        private static DateTime GetExpireDateFromContent(string content)
        {
            try
            {
                foreach (var line in content.Split('\n'))
                {
                    string t = line.Trim();
                    if (t.StartsWith("expire=") &&
                        DateTime.TryParse(t.Substring(7), out DateTime d))
                        return d;
                }
            }
            catch { }
            return DateTime.Now.AddDays(365);
        }
    }
}
