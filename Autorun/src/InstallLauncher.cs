/*
 * Reads the setup component list from XML configuration once, at construction, and uses it to
 * decide whether installing is possible or still needed. It also runs each component's setup
 * program in turn. StartInstallation walks the list in order and launches every component that
 * needs install (or repair), optionally waiting for it. It maps the exit code into InstallResult
 * and, on silent runs, reports step progress through a pipe client instead of showing progress
 * windows. Setup programs are resolved relative to the directory of the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Autorun.Configuration;
using Autorun.Tool;
using Autorun.Tool.Logging;

namespace Autorun
{
    class InstallLauncher
    {
        //---------------------------------------------------------------------

        protected MainWindow MainWindow;
        /// <summary>
        /// Filled once in the constructor and only read afterwards; every public method iterates
        /// its Items in configuration order.
        /// </summary>
        private Components components;
        /// <summary>
        /// Result of the last StartInstallation run, which that method also returns; it is reset to
        /// OK at the start of each run.
        /// </summary>
        public int InstallResult = AutorunReturnCodes.OK;
        protected ProgressWindow ProgressWindow = new ProgressWindow();

        //---------------------------------------------------------------------

        public InstallLauncher(MainWindow mainWindow)
        {
            Log.WriteInfo("InstallLauncher initialization start.");

            components = new XmlConfigReader().FillComponents();
            this.MainWindow = mainWindow;

            Log.WriteInfo("InstallLauncher initialization end.");
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// Returns true if the main component exists and is supported by the current OS.
        /// </summary>
        public bool IsMainComponentAvailable()
        {
            Log.WriteInfo("InstallLauncher.IsAvailableMainComponent start");

            bool retValue = false;

            // The first Main component that this OS supports and whose Source file exists next to
            // the executing assembly makes the result true; an empty list or no such component
            // gives false.
            foreach (Component component in components.Items)
            {
                String pathToSetups = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (component.Type == Component.Types.Main && Components.IsSystemSupported(component) 
                    && File.Exists(Path.Combine(pathToSetups, component.Source)))
                {
                    retValue = true;
                    break;
                }
            }

            Log.WriteInfo("InstallLauncher.IsAvailableMainComponent end. Return: '{0}'", retValue);

            return retValue;
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// Returns true if all components installed.
        /// </summary>
        public bool IsAllComponentsInstalled()
        {
            Log.WriteInfo("InstallLauncher.IsAllComponentsInstalled start.");
            
            // Starts true, so an empty list, or one holding only skipped entries, counts as fully
            // installed; the first component that still needs installing ends the loop with false.
            bool retValue = true;

            foreach (Component component in components.Items)
            {
                if (component.Type == Component.Types.Hotfix)
                {
                    Log.WriteInfo("It's a hotfix. No checking needs. {0}", component.ToLog());
                    continue;
                }
                if (component.Type == Component.Types.Main && component.CustomKitExtension)
                {
                    Log.WriteInfo("It's a Customization Kit extension. No checking needs. {0}", component.ToLog());
                    continue;
                }

                if (Components.IsInstallRequired(component))
                {
                    retValue = false;
                    break;
                }
            }

            Log.WriteInfo("InstallLauncher.IsAllComponentsInstalled end. Return: '{0}'", retValue);

            return retValue;
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// Start installation components.
        /// </summary>
        /// <returns></returns>
        public int StartInstallation(bool SilentRun, bool repair, bool hideeula)
        {
            Log.WriteInfo("InstallLauncher.StartInstallation start");
            // Reset so that a previous run's Error or Reboot_Required does not carry over into
            // this one.
            this.InstallResult = AutorunReturnCodes.OK;
            try
            {
                PipeCommunicationClient _pipe_client = null;
                // Only silent runs use a pipe client, which takes the place of progress windows
                // for showing progress; a failure to create it lands in the outer catch and yields
                // Error.
                if (SilentRun == true)
                {
                    _pipe_client = new PipeCommunicationClient(true);
                }

                Progressing _progress = null;

                try
                {
                    if (_pipe_client != null)
                    {
                        // One step per configured component, skipped ones included, matching the
                        // ReportProgress call made on every loop pass below.
                        _pipe_client.SetSteps(this.components.Items.Count);
                    }
                    int _counter = 0;

                    foreach (Component component in this.components.Items)
                    {
                        Log.WriteInfo("StartInstallation. The next component is '{0}'.", component.ToLog());

                        // Repair mode consults only the repair check and normal mode only the
                        // install check, so at most one of these flags is true.
                        bool installrequired = !repair && Components.IsInstallRequired(component);
                        bool repairrequired = repair && Components.IsRepairRequired(component);

                        if (installrequired || repairrequired)
                        {
                            Log.WriteInfo("StartInstallation. We need the component '{0}'.", component.ToLog());

                            String fullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), component.Source);

                            // Will show a progress window after installation start?
                            _progress = null;
                            // A progress window appears only on interactive runs, for components
                            // that ask for it and whose exit is awaited, because only then is
                            // there a WaitForExit point where it is hidden again.
                            if (SilentRun == false) // No progresswindow on silent runs
                            {
                                if (component.ShowProgressWindow)
                                {
                                    if (component.WaitForExit == Component.WaitForExitModes.YesCheckExitCode || component.WaitForExit == Component.WaitForExitModes.YesIgnoreExitCode)
                                    {
                                        _progress = new Progressing();
                                        String _message = component.DisplayName;
                                        try
                                        {
                                            // The localized format string is looked up in the
                                            // application resources; if the lookup or formatting
                                            // fails, the bare DisplayName assigned above is shown.
                                            _message = String.Format((String)this.MainWindow.m_app.FindResource("String_Installing"), component.DisplayName);
                                        }
                                        catch { }
                                        _progress.ShowWindow(_message, this.MainWindow.Title, this.MainWindow.FlowDirection);
                                    }
                                }
                            }

                            //---------------------------------
                            // start installation
                            using var process = new Process();

                            //Start installation
                            process.StartInfo.FileName = fullPath;

                            String _commandline = (SilentRun == true) ? component.CommandLineSilent : component.CommandLine;
                            // Change language token
                            String _msilanguageid = Autorun.Tool.Language.Convert.ToMsiLanguageCodeString(Autorun.Tool.Language.Convert.FromSystemCultureString(Thread.CurrentThread.CurrentUICulture.ToString()));
                            // Replaces every _LANGUAGEID_ placeholder with the MSI language code
                            // derived from the current UI culture, so the setup runs in the
                            // launcher's language.
                            _commandline = _commandline.Replace("_LANGUAGEID_", _msilanguageid);

                            // Only interactive runs of Main components get the SHOWLIC=0 property
                            // when the EULA is to be hidden; silent command lines are left
                            // untouched.
                            if (!SilentRun & hideeula)
                                if (component.Type == Component.Types.Main)
                                    _commandline = AddMsiSwitch(_commandline, "SHOWLIC", "0");

                            process.StartInfo.Arguments = _commandline;

                            Log.WriteInfo("Launching: '{0}' '{1}'", process.StartInfo.FileName, process.StartInfo.Arguments);

                            // Shell execution with the runas verb asks Windows for elevation; if
                            // the elevation is refused, Process.Start throws and the run ends with
                            // Error.
                            if (component.ForceRunAsAdmin)
                            {
                                process.StartInfo.UseShellExecute = true;
                                process.StartInfo.Verb = "runas";
                            }
                            process.Start();

                            Log.WriteInfo("StartInstallation. The component '{0}' launched.", component.ToLog());
                            //---------------------------------
                            // wait for exit
                            if (component.WaitForExit == Component.WaitForExitModes.YesCheckExitCode || component.WaitForExit == Component.WaitForExitModes.YesIgnoreExitCode)
                            {
                                // Blocks the calling thread until the setup ends; the progress
                                // window stays responsive because it runs on its own thread.
                                process.WaitForExit();
                                if (_progress != null)
                                {
                                    _progress.HideWindow();
                                }

                                Log.WriteInfo("Launched: '{0}'. ExitCode: '{1}'", process.StartInfo.FileName, process.ExitCode);

                                // Only YesCheckExitCode maps the exit code; YesIgnoreExitCode
                                // waits but leaves InstallResult unchanged. Each mapped component
                                // overwrites InstallResult, so the returned value reflects the
                                // last checked component: a 3010 (Reboot_Required) followed by a 0
                                // ends as OK.
                                if (component.WaitForExit == Component.WaitForExitModes.YesCheckExitCode)
                                {
                                    if (process.ExitCode == MsiReturnCodes.OK)
                                    {
                                        this.InstallResult = AutorunReturnCodes.OK;
                                    }
                                    else if (process.ExitCode == MsiReturnCodes.User_Canceled1 || process.ExitCode == MsiReturnCodes.User_Canceled2)
                                    {
                                        this.InstallResult = AutorunReturnCodes.User_Canceled;
                                    }
                                    else if (process.ExitCode == MsiReturnCodes.OkReboot)
                                    {
                                        this.InstallResult = AutorunReturnCodes.Reboot_Required;
                                    }
                                    else if (process.ExitCode == unchecked((int)MsiReturnCodes.UnknownWin7Error))
                                    {
                                        // The unchecked cast wraps the long constant into the int
                                        // range so that it can equal ExitCode; this code is then
                                        // treated as success.
                                        Log.WriteInfo("Launch result: UW7E");
                                        InstallResult = AutorunReturnCodes.OK;
                                    }
                                    else
                                    {
                                        // Any other exit code aborts the whole loop: the catch
                                        // below sets Error, and the remaining components are not
                                        // launched.
                                        throw new Exception("Setup error.");
                                    }
                                }
                            }
                        }

                        if (_pipe_client != null)
                        {
                            // Reported for every component, whether installed or skipped, so the
                            // count reaches the step total set before the loop.
                            _pipe_client.ReportProgress(++_counter); // tell the GUI we are done with this component
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached on a setup failure or on any launch error; the progress window is
                    // hidden so that it does not outlive the failed step.
                    Log.WriteError(ex.Message);
                    this.InstallResult = AutorunReturnCodes.Error;
                    if (_progress != null)
                    {
                        _progress.HideWindow();
                    }
                }
                finally
                {
                    // Runs even after an error, so the pipe peer is told the run is finished
                    // before the client disconnects.
                    if (_pipe_client != null)
                    {
                        _pipe_client.ReportFinish();
                        _pipe_client.DisconnectClient();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as creating the pipe client or an
                // exception thrown from the finally block.
                Log.WriteError(ex.Message);
                this.InstallResult = AutorunReturnCodes.Error;
            }

            Log.WriteInfo("InstallLauncher.StartInstallation end '{0}'", this.InstallResult);

            return this.InstallResult;
        }

        /// <summary>
        /// Injects property=value into the property string carried by a /v" switch, or appends a
        /// new switch if there is none. For example, '/s /v"/qn"' becomes '/s /v"SHOWLIC=0 /qn"',
        /// while '/s' becomes '/s /v"SHOWLIC=0"'. Every occurrence of /v" receives the property.
        /// </summary>
        private String AddMsiSwitch(String commandLine, String property, String value)
        {
            if (commandLine.Contains("/v\""))
            {
                commandLine = commandLine.Replace("/v\"", String.Format("/v\"{0}={1} ", property, value));
            }
            else
            {
                commandLine = String.Format("{0} /v\"{1}={2}\"", commandLine, property, value);
            }
            return commandLine;
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// Returns launchable apps.
        /// </summary>
        /// <returns></returns>
        public List<Component> GetLaunchableApps()
        {
            var apps = new List<Component>();

            foreach (Component comp in this.components.Items)
            {
                // A component whose support check or path lookup throws is silently left out
                // rather than failing the whole list; the result holds supported components whose
                // app file exists, in configuration order.
                try
                {
                    if (Components.IsSystemSupported(comp) && File.Exists(comp.GetLaunchableAppPath()))
                    {
                        apps.Add(comp);
                    }
                }
                catch { }
            }

            return apps;
        }

        //---------------------------------------------------------------------
    }
}
