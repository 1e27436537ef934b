/*
 * Runs a multi-step Windows installer on a background thread while this form shows its progress.
 * Form1_Load starts the worker at setup. setup checks the extraction folder, picks an install
 * sequence from the OS string that SetupClass returns, and calls helpers for SQL Server, the
 * Crystal Reports MSIs, a database restore and the main MSI. The worker reports through the shared
 * strMsg field: it writes the text first, then calls SetProgressBar, which moves to the UI thread
 * and shows the bar value and the text together. Every exit path of setup ends with progress 100
 * and SetBtnClose(true), because the designer turns off the control box and the close button stays
 * disabled until then.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.ServiceProcess;
using System.Threading;


namespace SetupEXE
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Worker thread that runs setup; it is created and started once, in Form1_Load.
        /// </summary>
        Thread threadUpdate;
        /// <summary>
        /// Status text shared between threads. setup assigns it and SetProgressBar copies it into
        /// lblMSG on the UI thread, so a new value only appears at the next SetProgressBar call.
        /// </summary>
        string strMsg = string.Empty;
       /// <summary>
       /// Final outcome text. If it is still empty at the end of setup, no branch recorded a
       /// failure or refusal, and it is replaced by the success message.
       /// </summary>
       string result = "";
       string path = "";
        /// <summary>
        /// Delegate signatures that match SetProgressBar and SetBtnClose, so each of those methods
        /// can re-enter itself through Control.Invoke when it is called from the worker thread.
        /// </summary>
        private delegate void SetPos(int ipos);
        private delegate void SetMsgBox(string msg);
        private delegate void SetBtnEnable(bool flag);
       /// <summary>
       /// One helper instance is shared by every step of setup and is used only from the worker
       /// thread.
       /// </summary>
       SetupClass setupclass = new SetupClass();
        public Form1()
        {
            InitializeComponent();
        }


        private void Form1_Load(object sender, EventArgs e)
        {
            path = AppDomain.CurrentDomain.BaseDirectory;
            //新建线程
            threadUpdate = new Thread(new ThreadStart(setup));
            // A background thread does not keep the process alive, so a running install does not
            // block the application from exiting.
            threadUpdate.IsBackground = true;
            // Disabled before the thread starts so the user cannot leave in the middle of the
            // install; setup enables it again on every exit path.
            btnClose.Enabled = false;

            //启动线程
            threadUpdate.Start(); 
        }

        #region 设置按钮状态
        private void SetBtnClose(bool flag)
        {
            // Invoke runs this same method again on the UI thread and blocks the worker until it
            // returns, so the button state is set before setup continues.
            if (this.InvokeRequired)
            {
                SetBtnEnable d = new SetBtnEnable(SetBtnClose);
                this.Invoke(d, new object[] { flag });
            }
            else
            {
                btnClose.Enabled = flag;
            }
        }
        #endregion
        #region 安装程序主函数
        private void setup()
        {
            // This local shadows the path field; the worker reads the base directory again here.
            string path = System.AppDomain.CurrentDomain.BaseDirectory;//获取程序根目录(解压目录)
            // A case-sensitive substring test on the whole path. On a match the user is told to
            // extract the package first, and setup stops before anything is installed.
            if (path.Contains("Temp"))
            {
                MessageBox.Show("安装包未被解压缩，请解压缩后再次点击“SetupEXE.exe”进行安装！");
                strMsg = "安装失败！";
                SetProgressBar(100);
                SetBtnClose(true);
                return;
            }
            // A non-empty string from getSoftWare is only shown as a warning; installation
            // continues after the user dismisses it.
            string msg = setupclass.getSoftWare();
            if (!string.IsNullOrEmpty(msg))
            {
                MessageBox.Show(msg, "警告", MessageBoxButtons.OK);
            }
            string original;
            try
            {
                // This call is inside the try, so an exception from it or from any later helper
                // call lands in the catch below and is reported as a failure.
                setupclass.deleteTableBBH();
                // Installer files are resolved against the base directory checked above (the
                // extraction folder), not against the current working directory.
                original = path.TrimEnd(Path.DirectorySeparatorChar);
                string strSystem = setupclass.getSystem();
                // Branches on the exact string from getSystem. The XP path has no administrator
                // check and installs .NET Framework 3.5 first. The Windows 7 and Windows
                // 8-and-later branches check for administrator rights first. Any other string runs
                // no branch and goes straight to the final report.
                if (strSystem == "Windows XP")
                {
                    strMsg = "正在安装 .net framework 3.5...";
                    // Progress values are fixed checkpoints, not measured amounts: XP uses 10, 15,
                    // 52, 64, 76, 88, then 100, and the other branches use 2, 40, 55, 70, 85, then
                    // 100. All of them stay within the bar's default range of 0 to 100, which the
                    // designer leaves unchanged.
                    SetProgressBar(10);
                    // original has no trailing separator, so appending a path that starts with a
                    // backslash yields exactly one separator. For example, D:\Setup plus
                    // \DotNetFX35\dotNetFx35setup.exe becomes
                    // D:\Setup\DotNetFX35\dotNetFx35setup.exe.
                    string strExe1 = original + "\\DotNetFX35\\dotNetFx35setup.exe";
                    if (File.Exists(strExe1))
                    {
                        // A missing installer file is skipped without any message; the same
                        // File.Exists guard wraps each MSI step below.
                        setupclass.InstallEXE(strExe1, null);
                    }
                    strMsg = "正在安装“SQL Server 2005”，安装时间较长，请耐心等待...";
                    SetProgressBar(15);
                    // The free-space check and the SQL Server install run only when
                    // ExistSqlServerService reports no existing service, so a machine that already
                    // has one goes straight to the reports.
                    if (!setupclass.ExistSqlServerService())
                    {
                        float size = setupclass.GetHardDiskFreeSpace("C");
                        // The returned float is compared with 2.0, the limit the warning message
                        // states. Below that limit, setup shows the warning and stops at progress
                        // 100.
                        if (size < 2.0)
                        {
                            MessageBox.Show("当前电脑C:剩余空间小于2G，无法安装！", "警告", MessageBoxButtons.OK);
                            strMsg = "安装失败：当前电脑C:剩余空间小于2G，无法安装！";
                            SetProgressBar(100);
                            SetBtnClose(true);
                            return;
                        }
                        string exePath = original + @"\SqlExpress\sqlexpr32.exe";

                        // XP installs SQL Server from a fixed executable in the package folder,
                        // while the later branches call InstallSQL instead.
                        setupclass.InstallEXE(exePath, null);
                    }
                    strMsg = "正在安装 水晶报表...";
                    SetProgressBar(52);
                    string strExe = original + @"\CrystalReports10_5\CRRedist2008_x86.msi";
                    if (File.Exists(strExe))
                    {
                        setupclass.InstallMSI("msiexec /i " + strExe);
                    }
                    strMsg = "正在安装 水晶报表...";
                    SetProgressBar(64);
                    strExe = original + @"\CrystalReports10_5\CRRedist2008_x86_chs.msi";
                    if (File.Exists(strExe))
                    {
                        setupclass.InstallMSI("msiexec /i " + strExe);
                    }
                    strMsg = "正在安装还原数据库...";
                    SetProgressBar(76);
                    // setBat is the only step whose result is checked. If it returns false, setup
                    // stops with the restore-failure text in both result and strMsg, and the main
                    // MSI is not installed.
                    if (!setupclass.setBat(original))
                    {
                        result = "安装失败：还原数据库失败！";
                        strMsg = result;
                        SetProgressBar(100);
                        SetBtnClose(true);
                        return;
                    }
                    strMsg = "正在安装 “十三五”环境统计业务系统...";
                    SetProgressBar(88);
                    strExe = original + @"\HJTJ\SetupHJ.msi";
                    if (File.Exists(strExe))
                    {
                        setupclass.InstallMSI("msiexec /i " + strExe);
                    }
                }
                else if (strSystem == "Windows 7")
                {
                    // Without administrator rights nothing is installed. Only result is set, and
                    // the shared final block below displays it.
                    if (setupclass.IsAdministrator())
                    {
                        // The two halves differ only in the Crystal Reports packages: x64 here and
                        // x86 in the else part. The SQL, restore and main MSI steps are the same
                        // in both.
                        if (setupclass.Is64BitWindows())
                        {
                            //安装sql server express速度较慢,如果服务器已经存在则不再安装
                            strMsg = "正在安装“SQLEXPR_CHS_2008R2”，安装时间较长，请耐心等待...";
                            SetProgressBar(2);
                            if (!setupclass.ExistSqlServerService())
                            {
                                float size = setupclass.GetHardDiskFreeSpace("C");
                                if (size < 2.0)
                                {
                                    MessageBox.Show("当前电脑C:剩余空间小于2G，无法安装！", "警告", MessageBoxButtons.OK);
                                    strMsg = "安装失败：当前电脑C:剩余空间小于2G，无法安装！";
                                    SetProgressBar(100);
                                    SetBtnClose(true);
                                    return;
                                }
                                setupclass.InstallSQL();
                            }

                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(40);
                            // The runtime package is installed first and its chs package second,
                            // each only if its file is present.
                            string strExe = original + @"\CrystalReports10_5\CRRedist2008_x64.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(55);
                            strExe = original + @"\CrystalReports10_5\CRRedist2008_x64_chs.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在还原数据库...";
                            SetProgressBar(70);
                            if (!setupclass.setBat(original))
                            {
                                result = "安装失败：还原数据库失败！";
                                strMsg = result;
                                SetProgressBar(100);
                                SetBtnClose(true);
                                return;
                            }

                            strMsg = "正在安装 “十三五”环境统计业务系统...";
                            SetProgressBar(85);
                            strExe = original + @"\HJTJ\SetupHJ.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                        }
                        else
                        {

                            strMsg = "正在安装“SQLEXPR_CHS_2008R2”，安装时间较长，请耐心等待...";
                            SetProgressBar(2);
                            if (!setupclass.ExistSqlServerService())
                            {
                                float size = setupclass.GetHardDiskFreeSpace("C");
                                if (size < 2.0)
                                {
                                    MessageBox.Show("当前电脑C:剩余空间小于2G，无法安装！", "警告", MessageBoxButtons.OK);
                                    strMsg = "安装失败：当前电脑C:剩余空间小于2G，无法安装！";
                                    SetProgressBar(100);
                                    SetBtnClose(true);
                                    return;
                                }
                                setupclass.InstallSQL();
                            }
                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(40);
                            string strExe = original + @"\CrystalReports10_5\CRRedist2008_x86.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(55);
                            strExe = original + @"\CrystalReports10_5\CRRedist2008_x86_chs.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在还原数据库...";
                            SetProgressBar(70);
                            if (!setupclass.setBat(original))
                            {
                                result = "安装失败：还原数据库失败！";
                                strMsg = result;
                                SetProgressBar(100);
                                SetBtnClose(true);
                                return;
                            }

                            strMsg = "正在安装 “十三五”环境统计业务系统...";
                            SetProgressBar(85);
                            strExe = original + @"\HJTJ\SetupHJ.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                        }
                    }
                    else
                    {
                        // The bar is still at 0 here, because this branch never calls
                        // SetProgressBar; the final block sets it to 100 and shows this text.
                        result = "您当前登陆Windows的账号无管理员权限，无法安装！";

                    }
                }
                else if (strSystem == "Windows 8及以上版本")
                {
                    // Same sequence and progress checkpoints as the Windows 7 branch. Only the
                    // non-administrator message differs, adding instructions for running as
                    // administrator.
                    if (setupclass.IsAdministrator())
                    {

                        if (setupclass.Is64BitWindows())
                        {
                            //安装sql server express速度较慢,如果服务器已经存在则不再安装
                            strMsg = "正在安装“SQLEXPR_CHS_2008R2”，安装时间较长，请耐心等待...";
                            SetProgressBar(2);
                            if (!setupclass.ExistSqlServerService())
                            {
                                float size = setupclass.GetHardDiskFreeSpace("C");
                                if (size < 2.0)
                                {
                                    MessageBox.Show("当前电脑C:剩余空间小于2G，无法安装！", "警告", MessageBoxButtons.OK);
                                    strMsg = "安装失败：当前电脑C:剩余空间小于2G，无法安装！";
                                    SetProgressBar(100);
                                    SetBtnClose(true);
                                    return;
                                }
                                setupclass.InstallSQL();
                            }
                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(40);
                            string strExe = original + @"\CrystalReports10_5\CRRedist2008_x64.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(55);
                            strExe = original + @"\CrystalReports10_5\CRRedist2008_x64_chs.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在还原数据库...";
                            SetProgressBar(70);
                            if (!setupclass.setBat(original))
                            {
                                result = "安装失败：还原数据库失败！";
                                strMsg = result;
                                SetProgressBar(100);
                                SetBtnClose(true);
                                return;
                            }
                            strMsg = "正在安装 “十三五”环境统计业务系统...";
                            SetProgressBar(85);
                            strExe = original + @"\HJTJ\SetupHJ.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                        }
                        else
                        {
                            //安装sql server express速度较慢,如果服务器已经存在则不再安装
                            strMsg = "正在安装“SQLEXPR_CHS_2008R2”，安装时间较长，请耐心等待...";
                            SetProgressBar(2);
                            if (!setupclass.ExistSqlServerService())
                            {
                                float size = setupclass.GetHardDiskFreeSpace("C");
                                if (size < 2.0)
                                {
                                    MessageBox.Show("当前电脑C:剩余空间小于2G，无法安装！", "警告", MessageBoxButtons.OK);
                                    strMsg = "安装失败：当前电脑C:剩余空间小于2G，无法安装！";
                                    SetProgressBar(100);
                                    SetBtnClose(true);
                                    return;
                                }
                                setupclass.InstallSQL();
                            }

                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(40);
                            string strExe = original + @"\CrystalReports10_5\CRRedist2008_x86.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在安装水晶报表...";
                            SetProgressBar(55);
                            strExe = original + @"\CrystalReports10_5\CRRedist2008_x86_chs.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                            strMsg = "正在还原数据库...";
                            SetProgressBar(70);
                            if (!setupclass.setBat(original))
                            {
                                result = "安装失败：还原数据库失败！";
                                strMsg = result;
                                SetProgressBar(100);
                                SetBtnClose(true);
                                return;
                            }
                            strMsg = "正在安装 “十三五”环境统计业务系统...";
                            SetProgressBar(85);
                            strExe = original + @"\HJTJ\SetupHJ.msi";
                            if (File.Exists(strExe))
                            {
                                setupclass.InstallMSI("msiexec /i " + strExe);
                            }
                        }
                    }
                    else
                    {
                        result = "您当前登陆Windows的账号无管理员权限，无法安装！请切换一个有管理员权限的账号或选中“SetupEXE.exe”后单击点击鼠标右键在弹出的菜单中选择“以管理员身份运行”！";
                    }
                }
                // Reached after any branch finishes without returning, or when no branch matched;
                // an empty result means success.
                if (result == "")
                {
                    result = "安装成功！";
                }
                // Assigned before SetProgressBar, because that call is what copies strMsg into the
                // label.
                strMsg = result;
                SetProgressBar(100);
                SetBtnClose(true);
            }
            catch (Exception ex)
            {

                // The exception text is appended to the failure prefix. The catch repeats the
                // final UI steps of the normal path, so the close button becomes available here
                // too.
                result = "安装失败：" + ex.Message;
                strMsg = result;
                SetProgressBar(100);
                SetBtnClose(true);
            }
        }
        #endregion

        /// <summary>
        /// 设置进度条
        /// </summary>
        /// <param name="ipos"></param>
        private void SetProgressBar(int ipos)
        {
            //检查是否更改了UI线程,在非该线程修改则抛出异常
            if (this.InvokeRequired)
            {
                // When called from the worker, Invoke re-enters this method on the UI thread and
                // waits for it, so progress and text appear in the order setup issues them.
                SetPos d = new SetPos(SetProgressBar);
                this.Invoke(d, new object[] { ipos });
            }
            else
            {
                progressBar1.Value = ipos;
                // The label takes whatever strMsg holds at this moment, which is why setup assigns
                // strMsg before each call.
                lblMSG.Text = strMsg;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // ExitThread ends this thread's message loop, and Application.Exit tells all message
            // loops to end and closes the windows. The worker is a background thread, so it does
            // not hold the process open.
            Application.ExitThread();
            Application.Exit();
            this.Close();
        }

    }
}
