/*
 * Gathers facts about the host for the setup window and starts the installers it needs. Host facts
 * come from the registry (uninstall entries, the Windows version, the SQLEXPRESS service key), the
 * drive list and the current Windows token. Installers start directly through InstallEXE or
 * through RunCmd, which feeds one command line to a hidden cmd.exe and waits for it. Database
 * steps call sqlcmd on the local .\SQLEXPRESS instance with Windows logins (-E), which matches the
 * Administrators sysadmin account that InstallSQL sets up. The class keeps no fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace SetupEXE
{
    /// <summary>
    /// 安装步骤：读取本机信息（注册表、磁盘、权限），启动各安装程序
    /// </summary>
    public class SetupClass
    {
        #region 检测已安装的业务系统
        /// <summary>
        /// 在“卸载程序”列表中查找已安装的环境统计业务系统，找到时返回警告信息，否则返回空串
        /// </summary>
        public string getSoftWare()
        {
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // The key can be absent or unreadable, and then the check reports nothing found.
                if (uninstall == null)
                {
                    return "";
                }
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey key = uninstall.OpenSubKey(name))
                    {
                        // A subkey that cannot be opened, or has no string DisplayName, is
                        // skipped. The first name containing the text wins, so later matches are
                        // never reported.
                        string displayName = key == null ? null : key.GetValue("DisplayName") as string;
                        if (displayName != null && displayName.Contains("环境统计业务系统"))
                        {
                            return "检测到本机已安装“" + displayName + "”，继续安装将覆盖原有程序！";
                        }
                    }
                }
            }
            return "";
        }
        #endregion

        #region 删除版本表
        /// <summary>
        /// 删除已有数据库的版本表BBH，重新安装的系统会重建它；没有数据库服务时什么也不做
        /// </summary>
        public void deleteTableBBH()
        {
            // Without the service key there is no instance for sqlcmd to reach. Its exit code is
            // not looked at here.
            if (ExistSqlServerService())
            {
                RunCmd("sqlcmd -E -S .\\SQLEXPRESS -d HJTJ -Q \"IF OBJECT_ID('BBH') IS NOT NULL DROP TABLE BBH\"");
            }
        }
        #endregion

        #region 获取操作系统版本
        /// <summary>
        /// 按注册表中的CurrentVersion返回“Windows XP”、“Windows 7”或“Windows 8及以上版本”，其他版本号原样返回
        /// </summary>
        public string getSystem()
        {
            // GetValue gives null when the key is missing and the "" default when the value is
            // missing; the ?? also turns a non-string value into "".
            string version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", "") as string ?? "";
            switch (version)
            {
                case "5.1":
                    return "Windows XP";
                case "6.1":
                    return "Windows 7";
                case "6.2":
                case "6.3":
                    return "Windows 8及以上版本";
                // For example "6.0" comes back as "6.0", and a missing value as "".
                default:
                    return version;
            }
        }
        #endregion

        #region 运行安装程序
        /// <summary>
        /// 启动安装程序（args为null时不带参数）并等待其结束
        /// </summary>
        public void InstallEXE(string exePath, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(exePath);
            if (args != null)
            {
                info.Arguments = args;
            }
            // With shell execute off, exePath is started as a program rather than opened through a
            // file association.
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                // Blocks the caller until the installer ends; its exit code is ignored.
                process.WaitForExit();
            }
        }

        /// <summary>
        /// 通过命令行执行msiexec等命令并等待其结束
        /// </summary>
        public void InstallMSI(string strCmd)
        {
            RunCmd(strCmd);
        }

        /// <summary>
        /// 从安装包（程序根目录）无人值守安装SQL Server 2008 R2 Express，实例名SQLEXPRESS
        /// </summary>
        public void InstallSQL()
        {
            // The path is based on the AppDomain base folder, not the current folder, so the
            // package must sit beside the program.
            InstallEXE(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SqlExpress\SQLEXPR_CHS_2008R2.exe"), "/QS /ACTION=Install /FEATURES=SQL /INSTANCENAME=SQLEXPRESS /SQLSYSADMINACCOUNTS=\"BUILTIN\\ADMINISTRATORS\" /IACCEPTSQLSERVERLICENSETERMS");
        }

        /// <summary>
        /// 启动cmd.exe，写入命令行和exit，等待结束并返回退出码
        /// </summary>
        private int RunCmd(string strCmd)
        {
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // Only stdin is redirected, so cmd's output is not captured here.
            info.RedirectStandardInput = true;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.WriteLine(strCmd);
                // The open stdin keeps cmd waiting for more lines; without this "exit",
                // WaitForExit would not return.
                process.StandardInput.WriteLine("exit");
                process.WaitForExit();
                // A batch that ends in "exit %errorlevel%" ends cmd itself, so its code comes back
                // here. setBat depends on this.
                return process.ExitCode;
            }
        }
        #endregion

        #region 检测本机环境
        /// <summary>
        /// SQL Server Express实例SQLEXPRESS的服务是否已注册
        /// </summary>
        public bool ExistSqlServerService()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$SQLEXPRESS"))
            {
                // Only the key's presence is checked, not whether the service runs.
                return key != null;
            }
        }

        /// <summary>
        /// 磁盘剩余空间（GB），没有该磁盘时返回0
        /// </summary>
        public float GetHardDiskFreeSpace(string str_HardDiskName)
        {
            // Only a letter with a colon fits this pattern, e.g. "C" gives "C:\", which must equal
            // DriveInfo.Name exactly.
            string name = str_HardDiskName + ":\\";
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.Name == name)
                {
                    // Bytes over 1024³, e.g. 5368709120 free bytes give 5.0.
                    return drive.TotalFreeSpace / 1024f / 1024f / 1024f;
                }
            }
            // Callers cannot tell a missing drive from a full one.
            return 0;
        }

        /// <summary>
        /// 当前账号是否有管理员权限
        /// </summary>
        public bool IsAdministrator()
        {
            // Under UAC a token that is not elevated does not count as Administrator.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// 是否64位操作系统
        /// </summary>
        public bool Is64BitWindows()
        {
            // True on 64-bit Windows even when this process runs as 32-bit.
            return Environment.Is64BitOperatingSystem;
        }
        #endregion

        #region 还原数据库
        /// <summary>
        /// 用安装包DataBase目录下的HJTJ.bak还原数据库HJTJ（已有数据库时保留），成功返回true
        /// </summary>
        public bool setBat(string path)
        {
            string bak = path + @"\DataBase\HJTJ.bak";
            // Nothing is written or run when the backup is absent.
            if (!File.Exists(bak))
            {
                return false;
            }
            string bat = path + @"\DataBase\restore.bat";
            // 备份文件路径作为sqlcmd变量BAK传入，不拼接进SQL
            File.WriteAllText(bat, "sqlcmd -E -S .\\SQLEXPRESS -b -v BAK=\"" + bak + "\" -Q \"IF DB_ID('HJTJ') IS NULL RESTORE DATABASE HJTJ FROM DISK='$(BAK)'\"\r\nexit %errorlevel%\r\n", Encoding.Default);
            // The batch path is quoted so spaces in the package path survive. -b makes sqlcmd end
            // with a nonzero errorlevel on an SQL error, and the batch passes it on, so any
            // failure yields false.
            return RunCmd("\"" + bat + "\"") == 0;
        }
        #endregion
    }
}
