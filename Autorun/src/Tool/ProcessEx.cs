/*
 * Finds, starts and maximises processes. FindProcess looks processes up by name and can narrow
 * them by a product name read from the executable's version information; IsProcessRunning and
 * FullScreenMainWindow build on it. A program can be started directly with LaunchExe, or through a
 * Task Scheduler task that is registered, run at once and optionally deleted after a pause.
 * FullScreenMainWindow waits for each matching main window to become visible and then maximises it
 * through user32. GetDefaultProcessName supplies the extension-less file name that lookup by name
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Autorun.Tool.Logging;
using Microsoft.Win32.TaskScheduler;

namespace Autorun.Tool
{
    class ProcessEx
    {
        private const int SW_SHOWMAXIMIZED = 3;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        public bool IsProcessRunning(string processName, string productName)
        {
            return this.FindProcess(processName, productName).Count > 0;
        }

        /// <summary>
        /// processName takes the form GetProcessesByName expects, with no path or extension, which
        /// is what GetDefaultProcessName returns. productName is searched for inside the
        /// lower-cased product name, so it only matches when passed in lower case. A null
        /// productName keeps every process of that name. An exception outside the inner try ends
        /// the search; it is logged and the processes found so far are returned.
        /// </summary>
        public List<Process> FindProcess(string processName, string productName)
        {
            Log.WriteInfo("ProcessEx.FindProcess start. name='{0}'", new object[] { processName });
            List<Process> procs = new List<Process>();
            try
            {
                Process[] proc = Process.GetProcesses();
                foreach (Process p in Process.GetProcessesByName(processName))
                {
                    // connect each process to find the one we are running
                    Log.WriteInfo("Process was found ...");
                    if (productName != null)
                    {
                        // Reading MainModule can throw for processes of another bitness or higher
                        // privilege; such a process, like one without a product name, does not match.
                        string product = null;
                        try { product = p.MainModule.FileVersionInfo.ProductName; } catch (Exception ex) { Log.WriteError(ex); }
                        if (product != null && product.ToLower().IndexOf(productName) != -1)
                        {
                            procs.Add(p);
                            Log.WriteInfo("... and added to the list.");
                        }
                        else
                        {
                            Log.WriteInfo("... but the productname does not matches.");
                        }
                    }
                    else
                    {
                        procs.Add(p);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
            Log.WriteInfo("ProcessEx.FindProcess end.");
            return procs;
        }

        /// <summary>
        /// The using declaration disposes only this Process object when the method returns, not the
        /// started program. Start returns false when no new process was started. Errors such as a
        /// missing file are not caught here and reach the caller.
        /// </summary>
        public bool LaunchExe(string processName, bool maximized)
        {
            using Process process = new Process();
            process.StartInfo.FileName = processName;
            process.StartInfo.Arguments = "";
            process.StartInfo.WindowStyle = maximized ? ProcessWindowStyle.Maximized : ProcessWindowStyle.Normal;
            return process.Start();
        }

        /// <summary>
        /// Starts fileName through a task registered under taskName in the Task Scheduler root
        /// folder, with normal priority, a limited run level and no battery restrictions. FindTask
        /// then searches for that task and runs it at once. The method returns true even when the
        /// task is not found and so never runs. It returns false only when an exception is thrown;
        /// a task registered before such a failure is then not deleted.
        /// </summary>
        public bool LaunchExeWithTaskScheduler(string fileName, string taskName, string taskDescription, bool bRemoveTask)
        {
            Log.WriteInfo("ProcessEx.LaunchExeWithTaskScheduler start.");
            bool bSuccess = true;
            try
            {
                using (TaskService ts = new TaskService())
                {
                    Log.WriteInfo("TaskService created.");
                    // Create a new task definition and assign properties
                    TaskDefinition td = ts.NewTask();

                    td.RegistrationInfo.Description = taskDescription;

                    // Add an action that launches the given file
                    td.Actions.Add(new ExecAction(fileName, "", null));

                    td.Settings.Priority = ProcessPriorityClass.Normal;
                    // LUA runs the program with a standard, non-elevated token even when the
                    // calling process is elevated.
                    td.Principal.RunLevel = Microsoft.Win32.TaskScheduler.TaskRunLevel.LUA;
                    td.Settings.AllowDemandStart = true;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    // Register the task in the root folder
                    ts.RootFolder.RegisterTaskDefinition(taskName, td);

                    Microsoft.Win32.TaskScheduler.Task newTask = ts.FindTask(taskName, true);
                    if (newTask != null)
                    {
                        Log.WriteInfo("FindTask ok.");
                        newTask.Run();
                    }
                    else
                    {
                        Log.WriteInfo("Task not found.");
                    }

                    // When bRemoveTask is true, this thread is blocked for four seconds between
                    // starting the task and deleting it, giving the started run time to begin
                    // before its registration is removed.
                    if (bRemoveTask == true)
                    {
                        // Remove the task we just created
                        Thread.Sleep(TimeSpan.FromSeconds(4));
                        ts.RootFolder.DeleteTask(taskName, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
                bSuccess = false;
            }

            Log.WriteInfo("ProcessEx.LaunchExeWithTaskScheduler end.");
            return bSuccess;
        }

        /// <summary>
        /// Each process of that name is handled in turn, polling once per second, up to 20 times,
        /// until its main window is visible. ShowWindow then maximises it whether or not it became
        /// visible. The sleep comes before each check, so every process costs at least one second
        /// and at most 20. A process with no main window has a zero handle, is never visible and
        /// uses all 20 tries.
        /// </summary>
        public void FullScreenMainWindow(string processName)
        {
            Log.WriteInfo("ProcessEx.FullScreenMainWindow start.");
            List<Process> processes = this.FindProcess(processName, null);
            foreach (Process p in processes)
            {
                Log.WriteInfo("Maximize the process '{0}'", new object[] { p.ProcessName });
                int nRetryCount = 20;

                do
                {
                    nRetryCount--;
                    Thread.Sleep(new TimeSpan(0, 0, 1));
                } while ((IsWindowVisible(p.MainWindowHandle) == false) && (nRetryCount > 0));

                ShowWindow(p.MainWindowHandle, SW_SHOWMAXIMIZED);
            }
            Log.WriteInfo("ProcessEx.FullScreenMainWindow end.");
        }

        /// <summary>
        /// Example: "tools\app.exe" gives "app". The file need not exist, but a path FileInfo
        /// rejects, such as an empty string, makes this return an empty string.
        /// </summary>
        public string GetDefaultProcessName(string filename)
        {
            string processName = "";
            try
            {
                FileInfo fi = new FileInfo(filename);
                processName = Path.GetFileNameWithoutExtension(fi.FullName);
            }
            catch
            {
                processName = "";
            }
            return processName;
        }
    }
}
