/*
 * Shows the result window that follows a run: one message panel for the outcome and one main
 * button (Launch or Close). A caller picks the panel through InitMessagePanel or SetErrorMode,
 * sets ButtonMode, and calls FillTitleLabel before SetIcons, because SetIcons reads the label text
 * that FillTitleLabel writes. On load the title font shrinks to fit its width, and focus goes to
 * whichever main button ButtonMode selects. After the window closes, the caller reads ButtonAction
 * to learn how it was dismissed. An optional learn-more link opens a local file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Autorun
{
    public partial class AfterWindow : System.Windows.Window
    {
        /// <summary>
        /// Only the two button click handlers change ButtonAction, so closing by Escape or the
        /// system close box leaves it at Cancel.
        /// </summary>
        public enum ButtonActions { Launch, Close, Cancel };
        /// <summary>
        /// InitMessagePanel maps each state to exactly one StackPanel.
        /// </summary>
        public enum MessagePanelStates { InstallSuccess, RemoveSuccess, Reboot, Error, NotSupportedOS, MissingXml };

        public ButtonActions ButtonAction = ButtonActions.Cancel;

        public AfterWindow()
        {
            InitializeComponent();
        }

        #region SystemCloseEnabled

        /// <summary>
        /// These are Win32 system-menu constants. MF_ENABLED and MF_BYCOMMAND are both zero, so
        /// enabling passes a flag of 0, while SC_CLOSE is the command ID of the Close item.
        /// </summary>
        private const UInt32 MF_BYCOMMAND = 0x00000000;
        private const UInt32 MF_DISABLED = 0x00000002;
        private const UInt32 MF_ENABLED = 0x00000000;
        private const UInt32 SC_CLOSE = 0xF060;

        [DllImport("user32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32")]
        private static extern bool EnableMenuItem(IntPtr hMenu, UInt32 uIDEnableItem, UInt32 uEnable);

        /// <summary>
        /// Keeps the raw Win32 flag rather than a bool, so the setter can OR it straight into
        /// EnableMenuItem's uEnable argument.
        /// </summary>
        private uint _SystemCloseEnabled = MF_ENABLED;
        public bool SystemCloseEnabled {
            // Reports the cached flag only; the real menu state is not queried.
            get { return _SystemCloseEnabled == MF_ENABLED; }
            set {
                if (value == false) {
                    _SystemCloseEnabled = MF_DISABLED;
                } else {
                    _SystemCloseEnabled = MF_ENABLED;
                }
                // MF_BYCOMMAND makes SC_CLOSE a command ID rather than a position. Passing bRevert
                // false fetches the current system menu of the process main window instead of
                // resetting it.
                EnableMenuItem(GetSystemMenu(Process.GetCurrentProcess().MainWindowHandle, false), SC_CLOSE, MF_BYCOMMAND | _SystemCloseEnabled);
            }
        }

        #endregion

        #region Buttons

        private ButtonModes _ButtonMode = ButtonModes.Launch;
        public ButtonModes ButtonMode
        {
            get { return _ButtonMode; }
            set
            {
                // The value is stored first; any value other than Launch or Close leaves the
                // buttons as they were.
                _ButtonMode = value;
                switch (value)
                {
                    case ButtonModes.Launch:
                        ShowMainButton(buttonLaunch);
                        break;
                    case ButtonModes.Close:
                        ShowMainButton(buttonClose);
                        break;
                    default:
                        break;
                }
            }
        }

        // Show one main button and hide the others
        private void ShowMainButton(Button button)
        {
            // Every main button is collapsed, given zero height and disabled, so a hidden button
            // takes no layout space and cannot get focus.
            List<Button> buttons = new List<Button>();
            buttons.Add(buttonLaunch);
            buttons.Add(buttonClose);
            foreach (Button btn in buttons)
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
                // The InstallButtonHeight resource must hold a boxed double for this cast to
                // succeed.
                button.Height = (double)(Resources["InstallButtonHeight"]);
                button.IsEnabled = true;
            }
        }

        public void SetErrorMode(MessagePanelStates state)
        {
            // The button is switched to Close before the panel is shown, so an error result never
            // offers Launch.
            ButtonMode = ButtonModes.Close;
            InitMessagePanel(state);
        }

        // Show the desired messsage panel only
        public void InitMessagePanel(MessagePanelStates state)
        {
            // MessageEmpty is collapsed too, and no state selects it, so a state outside the
            // switch leaves every panel hidden.
            MessageEmpty.Visibility = Visibility.Collapsed; MessageEmpty.Height = 0;
            MessageInstallSuccess.Visibility = Visibility.Collapsed; MessageInstallSuccess.Height = 0;
            MessageInstallReboot.Visibility = Visibility.Collapsed; MessageInstallReboot.Height = 0;
            MessageRemoveSuccess.Visibility = Visibility.Collapsed; MessageRemoveSuccess.Height = 0;
            MessageInstallError.Visibility = Visibility.Collapsed; MessageInstallError.Height = 0;
            MessageNotSupportedOS.Visibility = Visibility.Collapsed; MessageNotSupportedOS.Height = 0;
            MessageMissingXml.Visibility = Visibility.Collapsed; MessageMissingXml.Height = 0;
            StackPanel panel = null;
            switch (state)
            {
                case MessagePanelStates.InstallSuccess:
                    panel = MessageInstallSuccess;
                    break;
                case MessagePanelStates.RemoveSuccess:
                    panel = MessageRemoveSuccess;
                    break;
                case MessagePanelStates.Reboot:
                    panel = MessageInstallReboot;
                    break;
                case MessagePanelStates.Error:
                    panel = MessageInstallError;
                    break;
                case MessagePanelStates.NotSupportedOS:
                    panel = MessageNotSupportedOS;
                    break;
                case MessagePanelStates.MissingXml:
                    panel = MessageMissingXml;
                    break;
                default:
                    break;
            }
            if (panel != null)
            {
                panel.Visibility = Visibility.Visible;
                // The panel was set to height 0 above; NaN lets it size to its content again.
                panel.Height = Double.NaN; // autosize
            }
        }

        public void FillTitleLabel(string ProductName, string ProductNameSub)
        {
            // An empty ProductName keeps the title from the XAML, but ProductNameSub is always
            // written, even when empty.
            if (ProductName != "")
            {
                labelTitle.Content = ProductName;
            }
            labelTitleSub.Content = ProductNameSub;
        }

        public void SetIcons()
        {
            try
            {
                // Matches "reader" case-insensitively in either label, so it must run after
                // FillTitleLabel. Any exception, such as a null Content making ToString throw, is
                // swallowed and the default icons stay.
                if (labelTitle.Content.ToString().ToLower().Contains("reader") || labelTitleSub.Content.ToString().ToLower().Contains("reader"))
                {
                    // The title image uses a relative URI, while the window icon uses a pack URI
                    // into the application's resources.
                    imageTitle.Source = new BitmapImage(new Uri("Images/Reader256.ico", UriKind.RelativeOrAbsolute));
                    this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Images/Reader.ico", UriKind.RelativeOrAbsolute));
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region events

        private void buttonLaunch_Click(object sender, RoutedEventArgs e)
        {
            // The action is recorded before Close so it is already set when the caller regains
            // control.
            ButtonAction = ButtonActions.Launch;
            Close();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            ButtonAction = ButtonActions.Close;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus follows ButtonMode at load time, so ButtonMode has to be set before the window
            // is shown.
            FitWidthOfTitleLabel();
            if (ButtonMode == ButtonModes.Launch)
            {
                buttonLaunch.Focus();
            }
            else
            {
                buttonClose.Focus();
            }
        }

        // Automatically adjusts the font size for the label to fit
        void FitWidthOfTitleLabel()
        {
            // Shrinks the font one point per pass until the measured title fits MaxWidth. For
            // example, at a start size of 28 and a fit found at 20, the label is set to 20.
            bool abort = false;
            double itterations = 0;
            double fontSize = labelTitle.FontSize;
            FormattedText ft;
            do
            {
                ft = new FormattedText(labelTitle.Content.ToString(),
                                       System.Globalization.CultureInfo.CurrentCulture,
                                       FlowDirection.LeftToRight,
                                       new Typeface(labelTitle.FontFamily,
                                           labelTitle.FontStyle,
                                           labelTitle.FontWeight,
                                           labelTitle.FontStretch),
                                       fontSize,
                                       Brushes.Black,
                                       new NumberSubstitution());
                // Runs before the width check, so the loop ends one point below the size
                // measured to fit; that point is added back after it.
                fontSize--;
                // If the title still overflows when measured at 1 point, fontSize drops to 0 here
                // and the loop aborts, leaving the XAML size.
                if (fontSize<1 || itterations>100)
                {
                    abort = true;
                    break;
                }
            } while (ft.Width > labelTitle.MaxWidth);
            fontSize++;
            // Stays at the XAML size when the loop aborted or the fitted size would be 10 or
            // smaller.
            if (fontSize>10 && abort==false)
            {
                labelTitle.FontSize = fontSize;
            }
        }

        public string LearnMore { get; set; }

        private void LearnMoreLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a path that exists as a file is started, and any exception from starting it
                // is ignored, so a bad path does nothing.
                if (System.IO.File.Exists(LearnMore))
                {
                    Process.Start(LearnMore);
                }
            }
            catch
            { }
        }

        public void SetLearnMoreLinkVisibility(bool visible)
        {
            if (visible)
            {
                // Collapsed, rather than Hidden, also gives up the link's layout space.
                ReadmeLink.Visibility = Visibility.Visible;
            }
            else
            {
                ReadmeLink.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        // Shortcut Escape closes the window
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes without touching ButtonAction, so the caller sees Cancel.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
        #endregion
    }
}
