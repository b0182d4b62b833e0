/*
 * Drives the setup launcher's main window. The constructor reads the XML configuration to fill the
 * title, icons and language list, then asks an InstallLauncher whether the main component fits
 * this OS. From there it either runs a silent install and shuts down, or shows the window.
 * RunningState moves Before, During, After around LaunchInstall, and SetActionMode reads it with
 * the launcher's InstallResult: before a run it picks the main button, after a run it picks the
 * AfterWindow panel and button. Most exits pass InstallResult, or an Error or OK code, to
 * Application.Shutdown as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Reflection;
using Autorun.Configuration;
using Autorun.Tool.Logging;
using Autorun.Tool;
using System.Globalization;
using Microsoft.Win32;
using static Autorun.Tool.Language;
using System.IO;
using System.ComponentModel;

namespace Autorun
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created with the window, so FillLanguages, LearnMore, languages_SelectionChanged and
        /// LanguageLink_Click all work on the same language list; the selected radio button's Tag
        /// carries the culture string used for switching language and for looking up the learn-more
        /// file.
        /// </summary>
        private SelectLanguageWindow selectLanguageWindow = new SelectLanguageWindow();
        /// <summary>
        /// One results window reused for error, success, removal and reboot messages; SetActionMode
        /// or SetErrorMode configures it before it is shown modally, and its ButtonAction decides
        /// between launching apps and shutting down.
        /// </summary>
        private AfterWindow afterWindow = new AfterWindow();

        /// <summary>
        /// Before until LaunchInstall starts, During while the launcher runs, After once it
        /// returns; SetActionMode branches on Before and After only.
        /// </summary>
        public RunningStates RunningState;

        /// <summary>
        /// Assigned in the constructor only after flow direction, title and icons are set, so it
        /// stays null when one of those throws; several members test it for null for that reason.
        /// </summary>
        private InstallLauncher iLauncher;

        /// <summary>
        /// Backs IsLanguagePanelOpen so XAML can bind to it; defaults to false and is set to true
        /// when the language dialog opens.
        /// </summary>
        public static readonly DependencyProperty IsLanguagePanelOpenProperty =
            DependencyProperty.Register("IsLanguagePanelOpen", typeof(Boolean), typeof(MainWindow), new UIPropertyMetadata(false));


        /// <summary>
        /// Filled by FillTitleLabel from /Configuration/General; an empty ProductName leaves the
        /// title label's XAML content in place.
        /// </summary>
        private string ProductName = "";
        private string ProductNameSub = "";

        /// <summary>
        /// languages_SelectionChanged assigns ButtonMode from this field to itself so the setter
        /// runs again and re-applies the visible button after a language switch.
        /// </summary>
        private ButtonModes _ButtonMode = ButtonModes.Install;
        public ButtonModes ButtonMode
        {
            get
            {
                return (_ButtonMode);
            }

            set
            {
                _ButtonMode = value;
                // Any other mode, such as Close, is stored without touching the buttons.
                if (value == ButtonModes.Install)
                {
                    ShowMainButton(buttonInstall);
                }
                else if (value == ButtonModes.RepairRemove)
                {
                    ShowMainButton(buttonChange);
                }         
            }
        }


        /// <summary>
        /// Collapses both main buttons, zeroing their height and disabling them, then shows only
        /// the given one at the InstallButtonHeight resource height; passing null leaves both
        /// hidden.
        /// </summary>
        private void ShowMainButton(Button button)
        {
            List<Button> buttons = new List<Button>();
            buttons.Add(buttonInstall);
            buttons.Add(buttonChange);

            foreach(Button btn in buttons)
            {
                if (btn != null)
                {
                    btn.Visibility = Visibility.Collapsed;
                    btn.Height = 0;
                    btn.IsEnabled = false;
                }
            }

            if (button != null)
            {
                button.Visibility = Visibility.Visible;
                // The resource must hold a double; a missing key yields null and the cast throws.
                button.Height = (double)Resources["InstallButtonHeight"];
                button.IsEnabled = true;
            }
        }

        private ActionModes _ActionMode = ActionModes.Install;
        /// <summary>
        /// Records which action the user started, Install or RepairRemove, so the After branch of
        /// SetActionMode can choose the matching message; SetErrorMode sets Error.
        /// </summary>
        public ActionModes ActionMode
        {
            get
            {
                return (_ActionMode);
            }

            set
            {
                _ActionMode = value;
            }
        }
        
        /// <summary>
        /// Marks the run as failed and selects the given message panel on AfterWindow; callers show
        /// that window and shut down themselves.
        /// </summary>
        public void SetErrorMode(AfterWindow.MessagePanelStates state)
        {
            ActionMode = ActionModes.Error;
            afterWindow.SetErrorMode(state);
            Log.WriteError("App was set to error mode.");
        }
        

        /// <summary>
        /// Unlike SetErrorMode this leaves ActionMode alone and only shows a panel in the main
        /// window, so installing stays possible.
        /// </summary>
        private void SetWarningMode(StackPanel panelToShow)
        {
            InitMessagePanel(panelToShow);
            Log.WriteWarning("App was set to warning mode.");
        }

        /// <summary>
        /// Before a run, all components present gives the Change button and hides the language
        /// link, otherwise Install. After a run, OK or Reboot_Required picks the success or reboot
        /// panel; for a RepairRemove run, components still present count as a repair, otherwise as
        /// a removal. Any other result shows the error panel with Close. The During state changes
        /// nothing.
        /// </summary>
        private void SetActionMode()
        {
            Log.WriteInfo("MainWindow.SetActionMode start.");
            // A null launcher means the constructor failed before creating it, so there is nothing
            // to decide.
            if (iLauncher == null)
            {
                return;
            }
            if (RunningState == RunningStates.Before)
            {
                // Also clears an invalid-XML warning left from an earlier check.
                InitMessagePanel(MessageEmpty);
                if (iLauncher.IsAllComponentsInstalled())
                {
                    ActionMode = ActionModes.RepairRemove;
                    ButtonMode = ButtonModes.RepairRemove;
                    // Language choice is offered only while the product is not fully installed.
                    DisableLanguageSelection();
                }
                else
                {
                    ActionMode = ActionModes.Install;
                    ButtonMode = ButtonModes.Install;                  
                }
            }
            else if (RunningState == RunningStates.After)
            {
                if (iLauncher.InstallResult == AutorunReturnCodes.OK ||
                    iLauncher.InstallResult == AutorunReturnCodes.Reboot_Required)
                {
                    if (ActionMode == ActionModes.Install)
                    {
                        if (iLauncher.InstallResult == AutorunReturnCodes.OK)
                        {
                            afterWindow.InitMessagePanel(AfterWindow.MessagePanelStates.InstallSuccess);
                        }
                        else
                        {
                            afterWindow.InitMessagePanel(AfterWindow.MessagePanelStates.Reboot);
                        }
                        // Launch is offered only when the launcher reports apps to start; zero
                        // launchable apps gives a Close button instead.
                        if (iLauncher.GetLaunchableApps().Count == 0)
                        {
                            afterWindow.ButtonMode = ButtonModes.Close;
                        }
                        else
                        {
                            afterWindow.ButtonMode = ButtonModes.Launch;
                        }
                    }
                    else if (ActionMode == ActionModes.RepairRemove)
                    {
                        // All components still present after a repair/remove run is treated like
                        // an install, with the same success, reboot and launch choices.
                        if (iLauncher.IsAllComponentsInstalled())
                        {
                            if (iLauncher.InstallResult == AutorunReturnCodes.OK)
                            {
                                afterWindow.InitMessagePanel(AfterWindow.MessagePanelStates.InstallSuccess);
                            }
                            else
                            {
                                afterWindow.InitMessagePanel(AfterWindow.MessagePanelStates.Reboot);
                            }
                            if (iLauncher.GetLaunchableApps().Count == 0)
                            {
                                afterWindow.ButtonMode = ButtonModes.Close;
                            }
                            else
                            {
                                afterWindow.ButtonMode = ButtonModes.Launch;
                            }
                        }
                        else
                        {
                            // Some component is gone after the run, so it is reported as a removal
                            // and there is nothing to launch.
                            afterWindow.InitMessagePanel(AfterWindow.MessagePanelStates.RemoveSuccess);
                            afterWindow.ButtonMode = ButtonModes.Close;                            
                        }
                            
                    }
                }
                else
                {
                    // Every other result code, including the Error set by LaunchInstall's catch,
                    // ends with the error panel and Close.
                    afterWindow.InitMessagePanel(AfterWindow.MessagePanelStates.Error);
                    afterWindow.ButtonMode = ButtonModes.Close;
                }   
            }
            Log.WriteInfo("MainWindow.SetActionMode end. ButtonMode='{0}'", ButtonMode.ToString());

        }
       
        /// <summary>
        /// Collapses both main-window message panels, then shows the given one with NaN height so
        /// it sizes to its content; null just hides them all.
        /// </summary>
        private void InitMessagePanel(StackPanel panel)
        {
            MessageEmpty.Visibility = Visibility.Collapsed;
            MessageEmpty.Height = 0;

            MessageInvalidXml.Visibility = Visibility.Collapsed;
            MessageInvalidXml.Height = 0;

            if (panel != null)
            {
                panel.Visibility = Visibility.Visible;
                panel.Height = double.NaN;
            }
        }
                
        /// <summary>
        /// Looks up the LearnMore file name for the selected language's Tag under
        /// /Configuration/Languages and joins it to the executable's folder. Any failure, such as
        /// no selected item, yields an empty string. Each read also pushes the result to
        /// AfterWindow, so reading it has a side effect.
        /// </summary>
        string LearnMore
        {
            get
            {
                string learnmore = "";
                try
                {
                    RadioButton selectedLang = selectLanguageWindow.GetSelectItem();
                    XmlConfigReader config = new XmlConfigReader();
                    string filename = config.GetTextDataCondition("/Configuration/Languages","LearnMore","Tag",(string)selectedLang.Tag);
                    learnmore = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
                }
                catch
                { }
                afterWindow.LearnMore = learnmore;
                return(learnmore);
            }
        }

        /// <summary>
        /// Win32 calls used by SystemCloseEnabled to disable or restore the Close item of the
        /// window's system menu.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_DISABLED = 0x00000002;
        private const uint MF_ENABLED = 0x00000000;

        private const uint SC_CLOSE = 0xF060;

        /// <summary>
        /// Holds the flag last applied; MF_ENABLED and MF_BYCOMMAND are both zero, so the OR in the
        /// setter yields either zero or MF_DISABLED.
        /// </summary>
        private uint _SystemCloseEnabled = MF_ENABLED;
        public Boolean SystemCloseEnabled
        {
            get { return (_SystemCloseEnabled == MF_ENABLED); }
            set
            {
                if (!value)
                {
                    _SystemCloseEnabled = MF_DISABLED;
                }
                else
                {
                    _SystemCloseEnabled = MF_ENABLED;
                }
                // Uses the process's main window handle, looked up on every set, rather than a
                // handle taken from this window.
                EnableMenuItem(GetSystemMenu(Process.GetCurrentProcess().MainWindowHandle, false), SC_CLOSE, MF_BYCOMMAND | _SystemCloseEnabled);
            }
        }

        public System.Windows.Application m_app = Application.Current;
        /// <summary>
        /// Setup order: flow direction first, then the title, then the icons, because SetIcons
        /// reads the title labels. A missing setup file ends the run with its own message; any
        /// other exception during setup ends it with the error message.
        /// </summary>
        public MainWindow()
        {
            Log.WriteInfo("Main initialization start.");
            InitializeComponent();

            try
            {
                SetFlowDirection();
                FillTitleLabel();
                SetIcons();                
                // The launcher reads the setup XML; a FileNotFoundException from here or from the
                // earlier steps is handled as the missing-XML case below.
                iLauncher = new InstallLauncher(this);
                // Unsupported OS: error panel, a dialog unless silent, and exit with the
                // launcher's result code; the main window is not shown.
                if (!iLauncher.IsMainComponentAvailable())
                {
                    Log.WriteInfo("No main component available for this OS version.");
                    SetErrorMode(AfterWindow.MessagePanelStates.NotSupportedOS);
                    if (CommandLine.IsSilentRun == false)
                    {
                        afterWindow.ShowDialog();
                    }
                    // Shutdown returns normally, so the return is needed to skip the rest of
                    // construction.
                    Application.Current.Shutdown(iLauncher.InstallResult);
                    return;
                }             
            }
            catch (Exception ex)
            {
                // Exact type comparison, so subclasses of FileNotFoundException fall through to
                // the general error branch.
                if (ex.GetType() == (typeof(System.IO.FileNotFoundException)))
                {
                    Log.WriteInfo("Main initialization error. Setup information xml file was not found.");
                    SetErrorMode(AfterWindow.MessagePanelStates.MissingXml);
                    if (CommandLine.IsSilentRun == false)
                    {
                        afterWindow.ShowDialog();
                    }
                    // The launcher is null when the file was missing before it could be built.
                    if (iLauncher != null)
                    {
                        Application.Current.Shutdown(iLauncher.InstallResult);
                    }
                    else
                    {
                        Application.Current.Shutdown(AutorunReturnCodes.Error);
                    }
                    return;
                }
                Log.WriteError(ex);
                SetErrorMode(AfterWindow.MessagePanelStates.Error);
                if (CommandLine.IsSilentRun == false)
                {
                    afterWindow.ShowDialog();
                }
                Application.Current.Shutdown(AutorunReturnCodes.Error);
                return;
            }

            // Silent run: no language list, validation or main window; LaunchInstall with
            // silent=true neither hides the window nor shows AfterWindow, and its result becomes
            // the exit code.
            if (CommandLine.IsSilentRun == true)
            {
                Log.WriteInfo("Running in silent mode.");
                LaunchInstall(true, false, false);
                Log.WriteInfo("Finished. Exit.");
                Application.Current.Shutdown(iLauncher.InstallResult);
                return;
            }

            // Order matters: FillLanguages switches to the chosen language, SetActionMode then
            // picks the button and may hide the language link, ConfigXmlValidator skips its
            // warning when ButtonMode is Close, and the learn-more link depends on the language
            // selected here.
            FillLanguages();
            SetActionMode();
            ConfigXmlValidator();
            SetLearnMoreLinkVisibility();

            Log.WriteInfo("Main initialization end.");
        }

        /// <summary>
        /// Right-to-left follows the current UI culture; it is re-applied after each language
        /// switch and copied to AfterWindow.
        /// </summary>
        private void SetFlowDirection()
        {
            FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            afterWindow.FlowDirection = FlowDirection;
        }     

        /// <summary>
        /// Shows the invalid-XML warning only for an interactive run, when SecureXml rejects the
        /// configuration file and the main button is not Close; a failed check does not block
        /// installing.
        /// </summary>
        private void ConfigXmlValidator()
        {
            XmlConfigReader config = new XmlConfigReader();
            SecureXml secureXml = new SecureXml();           
            if ((secureXml.Verify(config.XmlFile) == false) && (CommandLine.IsSilentRun == false) && (ButtonMode != ButtonModes.Close))
            {
                SetWarningMode(MessageInvalidXml);
           }
        }

        /// <summary>
        /// Reads display text and tag pairs from /Configuration/Languages and adds each entry
        /// flagged Supported. With the langbase switch, only entries matching the installed,
        /// command-line or OS language are added. Selection priority: command line, then installed
        /// language, then OS language, then the Default entry, then the first item added.
        /// </summary>
        private void FillLanguages()
        {
            Log.WriteInfo("MainWindow.FillLanguages start");            
            selectLanguageWindow.ClearLanguages();
            XmlConfigReader xmlfile = new XmlConfigReader();
            List<string[]> completeLanguages = xmlfile.GetSubNodesData("/Configuration/Languages", "DisplayText", "Tag");
            SupportedLanguages languageBeforeInstall = GetInstalledLanguage();
            SupportedLanguages languagePassedWithCommandLine = GetCommanLineLanguage();
            RadioButton osLangItem = null;
            RadioButton defaultLangItem = null;
            RadioButton languageBeforeInstallItem = null;
            RadioButton languagePassedWithCommandLineItem = null;
            foreach (string[] language in completeLanguages)
            {
                // language[0] is the display text and language[1] the culture tag; the Supported
                // and Default flags are looked up by display text.
                if (xmlfile.CheckSubNotesData("/Configuration/Languages", "DisplayText", language[0],"Supported","true"))
                {
                    Log.WriteInfo("Add supported language: '{0}' (tag={1})", language[0], language[1]);
                    string displayText = language[0];
                    string langCode = language[1];
                    if ((CommandLine.IsBasicLanguageSupport == false) || 
                        (Tool.Language.Convert.FromSystemCultureString(langCode) == languageBeforeInstall) ||
                        (Tool.Language.Convert.FromSystemCultureString(langCode) == languagePassedWithCommandLine) ||
                        (Tool.Language.Convert.FromSystemCultureString(langCode) == OSLanguage))
                    { 
                        RadioButton newLangItem = selectLanguageWindow.AddLanguage(displayText,langCode);
                        // The UNDEFINED guard matters: without it, an entry whose tag converts to
                        // UNDEFINED would match when no installed language was found.
                        if ((languageBeforeInstall != SupportedLanguages.UNDEFINED) && Tool.Language.Convert.FromSystemCultureString((string)newLangItem.Tag) == languageBeforeInstall)
                        {
                            languageBeforeInstallItem = newLangItem;
                        }
                        if ((languagePassedWithCommandLine != SupportedLanguages.UNDEFINED) && Tool.Language.Convert.FromSystemCultureString((string)newLangItem.Tag) == languagePassedWithCommandLine)
                        {
                            languagePassedWithCommandLineItem = newLangItem;
                        }                        
                        if(Tool.Language.Convert.FromSystemCultureString((string)newLangItem.Tag) == OSLanguage)
                        {
                            osLangItem = newLangItem;
                        }                       
                        // With several Default entries, the last one added wins.
                        if (xmlfile.CheckSubNotesData("/Configuration/Languages", "DisplayText", language[0], "Default", "true"))
                        {
                            defaultLangItem = newLangItem;
                        }
                    }
                }
            }
            // Select the radio button
            if (languagePassedWithCommandLineItem != null)
            {
                selectLanguageWindow.SetSelectItem(languagePassedWithCommandLineItem);
            }            
            else if (languageBeforeInstallItem != null)
            {
                selectLanguageWindow.SetSelectItem(languageBeforeInstallItem);
            }
            else if (osLangItem != null)
            {
                selectLanguageWindow.SetSelectItem(osLangItem);
            }
            else if (defaultLangItem != null)
            {
                selectLanguageWindow.SetSelectItem(defaultLangItem);
            }
            else
            {
                // Nothing matched, so index 0, the first language added, is selected.
                selectLanguageWindow.SetSelectItem(0);
            }

            // A single language leaves nothing to choose, so the link is hidden.
            if (selectLanguageWindow.GetCount() == 1)
            {
                DisableLanguageSelection();
            }
            // Called directly with null arguments to switch the UI to the selected language now;
            // the handler does not read its arguments.
            languages_SelectionChanged(null,null);
            Log.WriteInfo("MainWindow.FillLanguages end");
        }

        /// <summary>
        /// Reads the registry location from InitRegKey and InitRegValue and converts the stored MSI
        /// language code. An empty key, a key whose hive cannot be split, or an empty value all
        /// give UNDEFINED.
        /// </summary>
        private SupportedLanguages GetInstalledLanguage()
        {
            XmlConfigReader config = new XmlConfigReader();
            string key = config.GetTextData("/Configuration/Languages", "InitRegKey");
            string value = config.GetTextData("/Configuration/Languages", "InitRegValue");
            if (key != "")
            {
                RegistryHive regHive = RegistryHive.LocalMachine;
                string regMain = "";
                if (RegistryEx.SplitHiveType(key, ref regHive, ref regMain))
                {
                    // Convert.ToString turns a null value into an empty string, so a missing value
                    // gives UNDEFINED below.
                    string lang = System.Convert.ToString(RegistryEx.GetValue(regHive, regMain, value));
                    if (lang != "")
                    {
                        return(Tool.Language.Convert.FromMsiLanguageCode(lang));
                    }
                }
            }
            return (SupportedLanguages.UNDEFINED);

        }
        /// <summary>
        /// CommandLine.GetLanguage has already checked the code against the supported MSI codes; an
        /// empty string means none was given or it was rejected.
        /// </summary>
        private SupportedLanguages GetCommanLineLanguage()
        {
            string lang = CommandLine.GetLanguage();
            if (lang != "")
            {
                return(Tool.Language.Convert.FromMsiLanguageCode(lang));
            }
            return (SupportedLanguages.UNDEFINED);
        }


        /// <summary>
        /// Only hides the link; the language dialog keeps its items and selection.
        /// </summary>
        private void DisableLanguageSelection()
        {
            LanguageLink.Visibility = Visibility.Collapsed;
        }
      
        /// <summary>
        /// Evaluating LearnMore also updates AfterWindow's path; both windows show the link only
        /// when the file exists for the current language.
        /// </summary>
        private void SetLearnMoreLinkVisibility()
        {
            if (System.IO.File.Exists(LearnMore))
            {
                ReadmeLink.Visibility = Visibility.Visible;
            }
            else
            {
                ReadmeLink.Visibility = Visibility.Collapsed;
            }
            afterWindow.SetLearnMoreLinkVisibility(ReadmeLink.Visibility == Visibility.Visible);

        }

        /// <summary>
        /// Switches the application language to the selected Tag, re-assigns ButtonMode so its
        /// setter runs again, then refreshes flow direction. On any exception it logs and switches
        /// to en-US; flow direction is then left as it was.
        /// </summary>
        private void languages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.WriteInfo("Language changed start.");
            try
            {
                RadioButton selectedLang = selectLanguageWindow.GetSelectItem();
                if (selectedLang != null)
                {
                    App.Instance.SwitchLanguage((string)selectedLang.Tag);
                    ButtonMode = _ButtonMode;
                    Log.WriteInfo("The new language is '{0}'", selectedLang.Tag);
                }
                SetFlowDirection();
            }
            catch (Exception exc)
            {
                Log.WriteError(exc);
                // Fall back to English
                App.Instance.SwitchLanguage("en-US");
            }
            Log.WriteInfo("Language changed end.");
        }


        /// <summary>
        /// An empty product name keeps the XAML title, while the subtitle is set even when empty;
        /// both are passed on to AfterWindow.
        /// </summary>
        private void FillTitleLabel()
        { 
            XmlConfigReader config = new XmlConfigReader();
            ProductName = config.GetTextData("/Configuration/General", "ProductName");
            ProductNameSub = config.GetTextData("/Configuration/General", "ProductNameSub");
            if (ProductName != "")
            {
                labelTitle.Content = ProductName;
            }
            labelTitleSub.Content = ProductNameSub;
            afterWindow.FillTitleLabel(ProductName, ProductNameSub);
        }

        /// <summary>
        /// Swaps in the alternative title image and window icon when either title label contains
        /// the checked word, ignoring case. Any exception, such as null label content or a missing
        /// image, is swallowed and also skips AfterWindow.SetIcons.
        /// </summary>
        private void SetIcons()
        {
            try
            {
                if (labelTitle.Content.ToString().ToLower().Contains("reader") || labelTitleSub.Content.ToString().ToLower().Contains("reader"))
                {
                    imageTitle.Source = new BitmapImage(new Uri("Images/Reader256.ico", UriKind.RelativeOrAbsolute));
                    this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Images/Reader.ico", UriKind.RelativeOrAbsolute)); //Changes the main windows icon
                }
                afterWindow.SetIcons();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Clears the main-window message panels, then runs an interactive install that hides the
        /// EULA only when the hideeula switch was given.
        /// </summary>
        private void buttonInstall_Click(object sender, RoutedEventArgs e)
        {
            Log.WriteInfo("Main button was clicked (Install). Start.");
            InitMessagePanel(null);
            LaunchInstall(false,false,CommandLine.IsHideEula);
            SetActionMode();
            Log.WriteInfo("Main button was clicked. End.");
        }

        /// <summary>
        /// Change runs the launcher in repair mode, never hiding the EULA.
        /// </summary>
        private void buttonChange_Click(object sender, RoutedEventArgs e)
        {
            Log.WriteInfo("Main button was clicked (Change). Start.");
            LaunchInstall(false, true,false);
            SetActionMode();
            Log.WriteInfo("Main button was clicked. End.");
        }
      
        /// <summary>
        /// Hides the window for an interactive run and brackets the launcher call with RunningState
        /// During and After. An exception from the launcher becomes an Error result. For an
        /// interactive run it then prepares and shows AfterWindow modally and acts on its button:
        /// Launch starts the apps and closes, anything else shuts down with the result code.
        /// </summary>
        private void LaunchInstall(Boolean silent, Boolean repair, Boolean hideeula)
        {
            Log.WriteInfo("MainWindow.LaunchInstall start. Silent='{0}'. Repair='{1}'. HideEula='{2}'",silent, repair,hideeula);
            if (silent == false)
            {
                Hide();
                Log.WriteInfo("Hidding main window.");
            }

            RunningState = RunningStates.During;
            Log.WriteInfo("Running state changed to During.");
            try
            {
                if (iLauncher != null)
                {
                    iLauncher.StartInstallation(silent, repair, hideeula);
                }
            }
            catch (Exception e)
            {
                Log.WriteError(e.Message);
                iLauncher.InstallResult = AutorunReturnCodes.Error;
            }

            // Must be After before SetActionMode below, or it would set up the main button instead
            // of the after-run panel.
            RunningState = RunningStates.After;
            Log.WriteInfo("Running state changed to After.");

            if (silent == false)
            {
                
                SetActionMode();
                afterWindow.ShowDialog();
                if (afterWindow.ButtonAction == AfterWindow.ButtonActions.Launch)
                {
                    AfterWindow_Launch_Click();
                }
                else
                {
                    AfterWindow_Close_Click();
                }
                Log.WriteInfo("Reseting main window visibility.");
            }
            Log.WriteInfo("MainWindow.LaunchInstall Result='{0}'",iLauncher.InstallResult);
        }

        /// <summary>
        /// Starts the launchable apps with the window hidden; the following Close raises
        /// Window_Closing, which shuts down with the result code.
        /// </summary>
        private void AfterWindow_Launch_Click()
        {
            Log.WriteInfo("Main button was clicked (Launch). Start.");
            LaunchInstalledApps(true);
            Log.WriteInfo("Main button was clicked finished. Exit.");
            Close();
            Log.WriteInfo("Main button was clicked. End.");
        }
        /// <summary>
        /// Ends the application with InstallResult, or with Error when no launcher was created.
        /// </summary>
        private void AfterWindow_Close_Click()
        {
            Log.WriteInfo("Main button was clicked (Close). Start.");
            if (iLauncher != null)
            {
                Application.Current.Shutdown(iLauncher.InstallResult);
            }
            else
            {
                Application.Current.Shutdown(AutorunReturnCodes.Error);
            }
            
            SetActionMode();
            Log.WriteInfo("Main button was clicked. End.");
        }

        /// <summary>
        /// Starts each launchable component through ProcessEx and the task scheduler, using the
        /// component's app path and display name.
        /// </summary>
        private void LaunchInstalledApps(bool Hide)
        {
            Log.WriteInfo("MainWindow.LaunchInstalledApps start.");
            if (Hide == true)
            {
                this.Hide();
            }
            foreach (Component comp in iLauncher.GetLaunchableApps())
            {
                Log.WriteInfo("MainWindow.LaunchInstalledApps launching '{0}'", comp.DisplayName);
                ProcessEx p = new ProcessEx();
                p.LaunchExeWithTaskScheduler(comp.GetLaunchableAppPath(), comp.DisplayName,"", true);
            }
            Log.WriteInfo("MainWindow.LaunchInstalledApps end.");
        }

        /// <summary>
        /// Runs after layout so the title font can be shrunk to fit before the Install button takes
        /// focus.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FitWidthOfTitleLabel();
            buttonInstall.Focus();
        }

        /// <summary>
        /// Measures the title at falling font sizes, one point per pass, until it fits MaxWidth.
        /// Size drops after each measurement, so a 20-point title that already fits is measured at
        /// 20 and set to 19. A final size of 10 or below, or dropping under 1, leaves the font
        /// unchanged.
        /// </summary>
        private void FitWidthOfTitleLabel()
        {
            Boolean exit = false;
            Double iterations = 0;
            Double size = labelTitle.FontSize;
            FormattedText formattedText;
            do
            {
                formattedText = new FormattedText(
                labelTitle.Content.ToString(),
                CultureInfo.CurrentCulture,
                FlowDirection,
                new Typeface(labelTitle.FontFamily, labelTitle.FontStyle, labelTitle.FontWeight, labelTitle.FontStretch),
                size,
                Brushes.Black,
                new NumberSubstitution());
                size--;
                if ((size < 1) || (iterations > 100))
                {
                    exit = true;
                    break;
                }
            } while (formattedText.Width > labelTitle.MaxWidth);
            if ((size > 10) && (exit == false))
            {
                labelTitle.FontSize = size;
            }
        }

        /// <summary>
        /// Opens the learn-more file with its associated program when it exists; every error is
        /// swallowed.
        /// </summary>
        private void LearnMoreLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {       
                if (System.IO.File.Exists(LearnMore))
                {
                    Process.Start(LearnMore);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Closing the main window ends the application with InstallResult, or with OK when
        /// construction never created a launcher.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (iLauncher == null)
            {
                Application.Current.Shutdown(AutorunReturnCodes.OK);
            }
            else
            {
                Application.Current.Shutdown(iLauncher.InstallResult);
            }
            
        }

        /// <summary>
        /// Escape closes the window, which ends the application through Window_Closing.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        public Boolean IsLanguagePanelOpen
        {
            get { return (Boolean)GetValue(IsLanguagePanelOpenProperty); }
            set { SetValue(IsLanguagePanelOpenProperty, value); }
        }

        /// <summary>
        /// Opens the language dialog modally over this window with the same flow direction, then
        /// applies whatever is selected when it closes. Exceptions are shown in a message box, and
        /// IsLanguagePanelOpen is not reset here.
        /// </summary>
        private void LanguageLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IsLanguagePanelOpen = true;
                selectLanguageWindow.Owner = this;
                selectLanguageWindow.FlowDirection = FlowDirection;
                selectLanguageWindow.ShowDialog();
                languages_SelectionChanged(null, null);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

    }
}
