/*
 * Main dialog of the add-in, bound to App.aData.MainVM. It checks that the model and the save
 * options are usable before requesting the purge through the shared event handler. It also exports
 * or imports all settings as XML and points users to related add-ins through checkboxes that
 * uncheck themselves. State is shared through App's static fields. The window placement and the
 * selected tab are saved on closing and restored the next time a MainWindow opens. Closing after a
 * purge request shows a one-time tip about further manual purging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RvDeepClean.DataModels;
using RvUtils.Components;
using RvUtils.Windows;
using RvDeepClean.Components;
using RvDeepClean.Windows;
using RvUtils;

namespace RvDeepClean
{
    public partial class MainWindow : Window
    {
        public string action;

        public MainWindow()
        {
            InitializeComponent();
            // SetContext needs App.aData to be non-null, which ShowForm ensures before it
            // constructs this window.
            SetContext();
        }
        private void aboutImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var frm = new FormAbout(App.rUtils);
            frm.Owner = this;
            frm.ShowDialog();
        }
        private void youtubeImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://www.youtube.com/channel/CHANNEL_ID");
        }
        private void purgeButton_Click(object sender, RoutedEventArgs e)
        {
            // An unsaved model has an empty path, so null, empty and whitespace-only paths are all
            // rejected in the same way.
            var file = App.rUtils.doc.PathName;
            if (file == null || file.Trim().Length == 0)
            {
                // file never saved (possibly a template)
                string msg = "Please save the model first before continue.";
                System.Windows.MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The read-only check applies only when the model is saved over its own file; with
            // Save As the write goes to NewFileName instead.
            if (App.aData.MainVM.SaveFile && !App.aData.MainVM._SaveAs)
            {
                var file_info = new FileInfo(file);
                if (file_info.IsReadOnly)
                {
                    string msg = "This model was saved as a read-only file. Please first unlock it or save it as a modifiable file.";
                    System.Windows.MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }

            // A name that is only spaces, such as "  ", trims to length 0 and is rejected.
            if (App.aData.MainVM._SaveAs)
            {
                string newName = App.aData.MainVM.NewFileName;
                if (newName == null || newName.Trim().Length == 0)
                {
                    string msg = "Invalid file name for saving the model. Please double check.";
                    System.Windows.MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }

            // The purge itself runs through the shared event handler, not in this click handler.
            // Executed is set before Close, so Window_Closed shows the purge tip for this request.
            App.stringEventHandler.Raise("Purge");
            App.aData.Executed = true;
            this.Close();
        }
        /// <summary>
        /// Writes the whole App.aData to the chosen XML file. An existing read-only file is refused
        /// instead of overwritten, and cancelling the dialog does nothing.
        /// </summary>
        private void exportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog();
            dlg.FileName = "settings.xml"; // Default file name
            dlg.Filter = "XML files (*.xml)|*.xml"; // Filter files by extension

            // Show save file dialog box
            bool? result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                var file = dlg.FileName;
                // The read-only check runs only for existing files, because a new file cannot be
                // read-only yet.
                if (File.Exists(file))
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.IsReadOnly)
                    {
                        MessageBox.Show("The selected file is read-only");
                        return;
                    }
                }
                XmlHandler.Save(dlg.FileName, App.aData);
            }
        }
        /// <summary>
        /// A null result from the load means the file was not accepted for this product family, and
        /// the current settings are then kept unchanged.
        /// </summary>
        private void importSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.FileName = "settings.xml"; // Default file name
            dlg.Filter = "XML files (*.xml)|*.xml"; // Filter files by extension

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // The flag brackets the load so that code running meanwhile can tell the values
                // come from a file.
                App.LoadingSettings = true;

                var appData = XmlHandler.Load<AppData>(dlg.FileName, App.rUtils.productFamily);

                if (appData == null)
                {
                    string msg = "Invalid settings file (not exported from RV DeepClean)";
                    MessageBox.Show(msg, "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    App.aData = appData;
                    // The binding has to be renewed because App.aData was replaced; otherwise the
                    // window would still show the old MainVM.
                    SetContext();
                }

                App.LoadingSettings = false;
            }
        }
        /// <summary>
        /// Binds the window to the MainVM of whatever App.aData currently holds; call it again
        /// whenever App.aData is replaced.
        /// </summary>
        private void SetContext()
        {
            this.DataContext = App.aData.MainVM;
        }

        /// <summary>
        /// Returns focus to Revit using the handle cached at startup. The purge tip is shown once
        /// per purge request, then the flag is cleared so a plain close does not show it.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            LibUser32.SetForegroundWindow(App.rUtils.revitWindowHandle);

            if (App.aData.Executed)
            {
                string msg = "For maximum file size reduction, please go to Manage, do Purge Unused 3 times, and then save your model.";
                MessageBox.Show(msg, "", MessageBoxButton.OK, MessageBoxImage.Information);
                App.aData.Executed = false;
            }

            App._mMyForm = null;
        }
        /// <summary>
        /// Closing runs before Closed; the placement and tab saved here are read back by
        /// Window_SourceInitialized and Window_Loaded of the next MainWindow.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            App.rUtils.SaveWindow(this);
            App.uiTabIndex = mainTabControl.SelectedIndex;
        }
        /// <summary>
        /// Applies the placement saved by rUtils before the window is loaded.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            App.rUtils.LoadWindow(this);
        }

        private void TabItem_MouseMove_1(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// The checkbox only prompts: on Yes it opens the related add-in's web page, or shows its
        /// address if no browser can be started. It then unchecks itself, so the option never stays
        /// selected.
        /// </summary>
        private void purgeFamiliesCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            string msg = "This operation is a lot more complex than other model cleaning tasks and is handled by our other Revit add-in" +
                " called RV FamilyPurge. Do you want to check it out.";

            var result = System.Windows.MessageBox.Show(msg, "RV FamilyPurge", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                var url = "https://vendor.example/revit-plugins/rv-family-purge/";
                try
                {
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Please go to " + url);
                }
            }

            var cb = sender as CheckBox;
            // Unchecking raises Unchecked rather than Checked, so this handler does not run again.
            cb.IsChecked = false;
        }

        /// <summary>
        /// Opening a mailto link starts the default mail client; if that fails, the message tells
        /// the user where to send the request.
        /// </summary>
        private void suggestionButton_Click(object sender, RoutedEventArgs e)
        {
            string url = "mailto:support@vendor.example?subject=FeatureSuggestion&body=Hi Vendor Team,";
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Please email your feature request to support@vendor.example");
            }
        }

        /// <summary>
        /// The remembered tab is restored unless this is the first opening in the session (-1). A
        /// progress window still held by RvbUtils is closed once this form has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.uiTabIndex != -1)
            {
                mainTabControl.SelectedIndex = App.uiTabIndex;
            }

            if (RvbUtils.progressWindow != null)
            {
                RvbUtils.progressWindow.CloseFromOutside();
            }

        }

        /// <summary>
        /// Escape goes through Close, so the Closing and Closed handlers still save the state.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }

        /// <summary>
        /// Uses the same prompt-and-uncheck pattern as purgeFamiliesCheckbox_Checked, for a
        /// different related add-in.
        /// </summary>
        private void cadFilesExplorerCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            string msg = "This operation is a lot more complex than other model cleaning tasks and is handled by our other Revit add-in" +
                " called CAD Files Explorer. Do you want to check it out.";

            var result = System.Windows.MessageBox.Show(msg, "CAD Files Explorer", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                var url = "https://vendor.example/revit-plugins/cad-file-explorer-find-imported-cad-in-revit/";
                try
                {
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Please go to " + url);
                }
            }

            var cb = sender as CheckBox;
            cb.IsChecked = false;
        }

        /// <summary>
        /// Uses the same prompt-and-uncheck pattern, for another related add-in.
        /// </summary>
        private void batchTransmitCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            string msg = "This operation is a lot more complex than other model cleaning tasks and is handled by our other Revit add-in" +
                " called RV BatchTransmit. Do you want to check it out.";

            var result = System.Windows.MessageBox.Show(msg, "RV BatchTransmit", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                var url = "https://vendor.example/revit-plugins/rv-batch-transmit/";
                try
                {
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Please go to " + url);
                }
            }

            var cb = sender as CheckBox;
            cb.IsChecked = false;
        }

        /// <summary>
        /// The dialog edits RvtLinksVM directly and restores the list itself when the user cancels.
        /// </summary>
        private void keepRevitLinksButton_Click(object sender, RoutedEventArgs e)
        {
            var frm = new RvtLinksView();
            frm.Owner = this;
            frm.ShowDialog();
        }

        private void RvAppsImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(App.rUtils.rvAppsUrl);
        }
    }
}
