/*
 * Runs Form1 end to end on Mono against scratch copies, then checks the status text and the
 * commands it ran. Each case copies the package and sets PATH and registry keys in its constructor
 * and SetHost. Start then copies the program and loads FormRun in a fresh AppDomain. Run drives
 * the form to its end, and Dispose unloads the domain and restores the folder and PATH. The
 * commands the program runs append their lines to setup.log in the package folder, which Log reads
 * back in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SetupEXE.Tests
{
    /// <summary>
    /// Shows Form1 as the program does, closes each message box as a user would, and returns
    /// lblMSG once Close is enabled. It is a MarshalByRefObject so that each case can run it in an
    /// AppDomain based at the program's folder.
    /// </summary>
    public class FormRun : MarshalByRefObject
    {
        /// <summary>
        /// The captions of the message boxes that were closed, each followed by ";".
        /// </summary>
        public string Boxes = "";

        /// <summary>
        /// Returns lblMSG even when the 60 seconds run out, so a hang shows up as a wrong message
        /// rather than a stuck test.
        /// </summary>
        public string Run()
        {
            Form1 form = new Form1();
            form.Show();
            Control btnClose = form.Controls["btnClose"];
            DateTime end = DateTime.Now.AddSeconds(60);
            Form closed = null;
            // DoEvents pumps this thread's messages, so the form's work and any message boxes it
            // raises can proceed while the loop polls.
            while (!btnClose.Enabled && DateTime.Now < end)
            {
                Application.DoEvents();
                for (int i = 0; i < Application.OpenForms.Count; i++)
                {
                    Form box = Application.OpenForms[i];
                    // Any other open form with a handle is taken as a message box. The box closed
                    // last is skipped, because it can stay in OpenForms until its close has been
                    // processed.
                    if (box != form && box != closed && box.IsHandleCreated)
                    {
                        closed = box;
                        Boxes += box.Text + ";";
                        // Boxes is appended before the close, so it records boxes in the order
                        // they appeared.
                        box.Invoke(new MethodInvoker(box.Close));
                    }
                }
                Thread.Sleep(20);
            }
            string msg = form.Controls["lblMSG"].Text;
            form.Close();
            return msg;
        }
    }

    /// <summary>
    /// Each case runs the program from a scratch copy of stubs/package, which is also the current
    /// folder, with stubs/ first on PATH and the registry keys it needs. The cases share these, so
    /// they run one by one.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        static readonly string OldPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// A fresh random folder for each case, removed in Dispose.
        /// </summary>
        readonly string scratch = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string package;
        readonly string oldDir = Directory.GetCurrentDirectory();
        AppDomain domain;
        /// <summary>
        /// The exact line deleteTableBBH sends, expected first in the log whenever the service key
        /// exists.
        /// </summary>
        const string Dropped = "sqlcmd -E -S .\\SQLEXPRESS -d HJTJ -Q \"IF OBJECT_ID('BBH') IS NOT NULL DROP TABLE BBH\"";

        static Form1Tests()
        {
            // Mono reads MONO_REGISTRY_PATH at its first registry use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        /// <summary>
        /// Runs before each case, so each one starts from a fresh package copy, with the current
        /// folder inside it and no machine keys.
        /// </summary>
        public Form1Tests()
        {
            package = Path.Combine(scratch, "package");
            Copy(Path.Combine(Stubs, "package"), package);
            Directory.SetCurrentDirectory(package);
            // ":" separates PATH entries on Unix. Putting stubs first makes its cmd.exe and other
            // commands the ones that get found.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + OldPath);
            // With false, a missing tree is not an error, so the first case starts clean too.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
        }

        public void Dispose()
        {
            if (domain != null)
            {
                // Only the domain made by Start is unloaded; cases that never call Start leave it
                // null.
                AppDomain.Unload(domain);
            }
            Directory.SetCurrentDirectory(oldDir);
            Environment.SetEnvironmentVariable("PATH", OldPath);
            Directory.Delete(scratch, true);
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Copies the program into folder and starts a FormRun in an AppDomain based there, as
        /// SetupEXE.exe is started from its folder.
        /// </summary>
        FormRun Start(string folder)
        {
            // Brings the program and this test assembly along, so FormRun can load in the new
            // domain.
            Copy(AppDomain.CurrentDomain.BaseDirectory, folder);
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = folder;
            // Stored so Dispose can unload it and InstallSQLRunsUnattended can call into it; one
            // domain per case.
            domain = AppDomain.CreateDomain("SetupEXE", null, setup);
            return (FormRun)domain.CreateInstanceAndUnwrap(typeof(FormRun).Assembly.FullName, typeof(FormRun).FullName);
        }

        /// <summary>
        /// Sets the version getSystem reads. With sqlService, it also creates the key that
        /// ExistSqlServerService looks for.
        /// </summary>
        static void SetHost(string version, bool sqlService)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("CurrentVersion", version);
                key.Flush();
            }
            if (sqlService)
            {
                Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$SQLEXPRESS").Close();
            }
        }

        string[] Log()
        {
            string log = Path.Combine(package, "setup.log");
            // Trailing spaces and \r are trimmed, and a missing log reads as no lines, so
            // Assert.Empty works when nothing ran.
            return File.Exists(log) ? File.ReadAllLines(log).Select(l => l.TrimEnd()).ToArray() : new string[0];
        }


        [Theory]
        [InlineData("6.3")]
        [InlineData("6.1")]
        public void Windows7AndLaterInstallsX64PackagesAndRestores(string version)
        {
            SetHost(version, true);
            Assert.Equal("安装成功！", Start(package).Run());
            // The restore batch must come before the application's own msi.
            Assert.Equal(new[]
            {
                Dropped,
                "msiexec /i " + package + @"\CrystalReports10_5\CRRedist2008_x64.msi",
                "msiexec /i " + package + @"\CrystalReports10_5\CRRedist2008_x64_chs.msi",
                "\"" + package + @"\DataBase\restore.bat" + "\"",
                "msiexec /i " + package + @"\HJTJ\SetupHJ.msi",
            }, Log());
            // The backup path must reach sqlcmd as the BAK variable, not inside the SQL text.
            Assert.Contains("-v BAK=\"" + package + @"\DataBase\HJTJ.bak" + "\"", File.ReadAllText(Path.Combine(package, "DataBase/restore.bat")));
        }

        [Fact]
        public void WindowsXPInstallsDotNetAndX86Packages()
        {
            SetHost("5.1", true);
            Assert.Equal("安装成功！", Start(package).Run());
            // On "5.1" the .NET 3.5 setup is expected before the x86 Crystal Reports packages.
            Assert.Equal(new[]
            {
                Dropped,
                "dotNetFx35setup.exe",
                "msiexec /i " + package + @"\CrystalReports10_5\CRRedist2008_x86.msi",
                "msiexec /i " + package + @"\CrystalReports10_5\CRRedist2008_x86_chs.msi",
                "\"" + package + @"\DataBase\restore.bat" + "\"",
                "msiexec /i " + package + @"\HJTJ\SetupHJ.msi",
            }, Log());
        }

        [Fact]
        public void MissingBackupFailsBeforeTheApplication()
        {
            SetHost("6.3", true);
            // With the backup gone, setBat returns false without running cmd, so SetupHJ.msi must
            // never be logged.
            File.Delete(Path.Combine(package, "DataBase/HJTJ.bak"));
            Assert.Equal("安装失败：还原数据库失败！", Start(package).Run());
            Assert.DoesNotContain(Log(), l => l.Contains("SetupHJ.msi"));
        }

        [Fact]
        public void FailedRestoreFailsBeforeTheApplication()
        {
            SetHost("6.3", true);
            string bin = Path.Combine(scratch, "bin");
            Directory.CreateDirectory(bin);
            // This cmd.exe reads the command line and then RunCmd's "exit" line. It ends with code
            // 1 for the restore batch and logs any other command to setup.log in the current
            // folder.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\nread -r line\nread -r exit\ncase \"$line\" in *restore.bat*) exit 1;; esac\nprintf '%s\\n' \"$line\" >> setup.log\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "cmd.exe")).WaitForExit();
            // Only bin is put before the old PATH, so the stubs folder is left out.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + OldPath);
            Assert.Equal("安装失败：还原数据库失败！", Start(package).Run());
            Assert.DoesNotContain(Log(), l => l.Contains("SetupHJ.msi"));
        }

        [Fact]
        public void NoSqlServiceAndNoDriveCStopsWithWarning()
        {
            // No service key, and no drive named C:\ exists here, so the free space reads 0.
            SetHost("6.3", false);
            FormRun run = Start(package);
            Assert.Equal("安装失败：当前电脑C:剩余空间小于2G，无法安装！", run.Run());
            // Exactly one box with the caption "警告" is expected, and the empty log shows nothing
            // was run.
            Assert.Equal("警告;", run.Boxes);
            Assert.Empty(Log());
        }

        [Fact]
        public void InstalledSystemWarnsAndInstallGoesOn()
        {
            SetHost("6.3", true);
            // The DisplayName contains the text getSoftWare searches for, so a warning box is
            // expected and the install still completes.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{HJTJ}"))
            {
                key.SetValue("DisplayName", "“十三五”环境统计业务系统");
                key.Flush();
            }
            FormRun run = Start(package);
            Assert.Equal("安装成功！", run.Run());
            Assert.Equal("警告;", run.Boxes);
        }

        [Fact]
        public void RunFromTempFolderStops()
        {
            // The program is copied under a folder named Temp with no host keys set. It is
            // expected to stop with the plain failure message and run nothing.
            Assert.Equal("安装失败！", Start(Path.Combine(scratch, "Temp", "bin")).Run());
            Assert.Empty(Log());
        }

        [Fact]
        public void MissingCommandProcessorFails()
        {
            SetHost("6.3", true);
            // With the stubs gone from PATH no cmd.exe is found. The case expects the failure in
            // lblMSG rather than an unhandled exception.
            Environment.SetEnvironmentVariable("PATH", OldPath);
            Assert.StartsWith("安装失败：", Start(package).Run());
        }

        [Fact]
        public void InstallSQLRunsUnattended()
        {
            Start(package);
            // DoCallBack runs in the child domain, whose base folder is the package, so InstallSQL
            // finds the installer there.
            domain.DoCallBack(() => new SetupClass().InstallSQL());
            Assert.Equal(new[] { @"SQLEXPR_CHS_2008R2.exe /QS /ACTION=Install /FEATURES=SQL /INSTANCENAME=SQLEXPRESS /SQLSYSADMINACCOUNTS=BUILTIN\ADMINISTRATORS /IACCEPTSQLSERVERLICENSETERMS" }, Log());
        }
    }
}
