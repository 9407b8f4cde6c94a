/*
 * Dialog for editing the Orkestr settings held in Variables.OrkestrSetting under the "Main"
 * section: server, login, password, a validity-period flag and a date. On load, each stored string
 * is converted by FromBase64, Decrypt, ToBoolean or ToDateTime into its control. On OK, the
 * controls are converted the opposite way, written back, and persisted with
 * Variables.SaveOrkestrSetting. Cancel only sets DialogResult to false and writes nothing.
 */
using System.Windows;
using static DiagramDesigner.Models.Globals;
using MVVM_Framework;
using System;
using Xceed.Wpf.Toolkit;
using FontWeights = System.Windows.FontWeights;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Rendering;

namespace DiagramDesigner.Windows
{
    public partial class OrkestrSettingWindow : Window
    {
        public OrkestrSettingWindow()
        {
            InitializeComponent();
        }

        

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any exception while reading stops the remaining assignments and is ignored, so later
            // controls keep their markup values and the window still opens.
            try
            {
                text_OrkestServer.Text   = Variables.OrkestrSetting["Main"]["OrkestServer"].FromBase64();
                text_OrkestLogin.Text    = Variables.OrkestrSetting["Main"]["OrkestLogin"].FromBase64();
                text_OrkestPassword.Password = Variables.OrkestrSetting["Main"]["OrkestPassword"].Decrypt();

                check_OrkestrValidityPeriodEnable.IsChecked = Variables.OrkestrSetting["Main"]["OrkestrValidityPeriodEnable"].ToBoolean();
                date_OrkestrValidityPeriod.SelectedDate = Variables.OrkestrSetting["Main"]["OrkestrValidityPeriod"].ToDateTime(true);

            }
            catch
            {

            }
        }

        private void but_ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveSetting();
            }
            catch (Exception ex)
            {
                // The error text is shown with this window as owner, and the method returns before
                // DialogResult is set.
                System.Windows.MessageBox.Show(this, ex.Message);
                return;
            }
            DialogResult = true;
        }

        private void but_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void SaveSetting()
        {
            try
            {
               
                // These values are written into Variables.OrkestrSetting before SaveOrkestrSetting
                // runs, so they stay changed in memory even if persisting fails.
                Variables.OrkestrSetting["Main"]["OrkestServer"]                     = text_OrkestServer.Text.ToBase64();
                Variables.OrkestrSetting["Main"]["OrkestLogin"]                      = text_OrkestLogin.Text.ToBase64();
                Variables.OrkestrSetting["Main"]["OrkestPassword"]                   = text_OrkestPassword.Password.Crypt();
                // Stored as the bool's ToString text, "True" or "False", and an unset check box is
                // saved as False.
                Variables.OrkestrSetting["Main"]["OrkestrValidityPeriodEnable"]      = check_OrkestrValidityPeriodEnable.IsChecked.GetValueOrDefault().ToString();
                // With no date selected, GetValueOrDefault yields the default DateTime, and that
                // value is what gets stored.
                Variables.OrkestrSetting["Main"]["OrkestrValidityPeriod"]            = ClassSystem.ToString(date_OrkestrValidityPeriod.SelectedDate.GetValueOrDefault());
                
            

                
                // A failure while saving is passed on to the caller, so OK does not close the
                // dialog.
                Variables.SaveOrkestrSetting();
            }
            catch
            {
                throw;
            }
        }
    }
}
