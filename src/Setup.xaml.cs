/*
 * Lets the user view and change options kept in Properties.Settings.Default, some of which are
 * mirrored in public fields of the MainWindow passed to the constructor. The constructor copies
 * saved settings and MainWindow values onto the controls. The folder and file buttons write both
 * the MainWindow fields and the settings as soon as a choice is accepted, so Cancel discards only
 * checkbox and graph-duration edits. OK copies the checkbox states into the settings and the label
 * and text values back into MainWindow. Picking a promo video may re-encode it through
 * MainWindow.ffMpeg2, and picking a reference lap reads its header through MainWindow to check for
 * required channels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace VideoSplit
{
    /// <summary>
    /// Interaction logic for Setup.xaml
    /// </summary>
    public partial class Setup : Window
    {
        /// <summary>
        /// Owning main window; its public fields hold the working values this dialog reads at start
        /// and writes back.
        /// </summary>
        private MainWindow window;
        /// <summary>
        /// Wait message shown while a promo video is re-encoded; a new one is created for each
        /// conversion.
        /// </summary>
        msgWindow msgWindowForm;

        public Setup(MainWindow mainwindow)
        {
            InitializeComponent();
            window = mainwindow;

            // Set setup values on screen

            if (Properties.Settings.Default.backupCheckBox)
            {
                backupCheckBox.IsChecked = true;
            }
            else
            {
                backupCheckBox.IsChecked = false;
            }

            backupFolderLabel.Content = window.backupFolder;

            // The destination-to-source and process-all options are enabled only with auto-load
            // on, and the overwrite warning is shown alongside them.
            if (Properties.Settings.Default.autoLoad)
            {
                autoLoadCheckBox.IsChecked = true;
                setDestinationToSourceCheckBox.IsEnabled = true;
                overwriteWarningLabel.Visibility = Visibility.Visible;
                processAllCheckBox.IsEnabled = true;
            }
            else
            {
                autoLoadCheckBox.IsChecked = false;
                setDestinationToSourceCheckBox.IsEnabled = false;
                processAllCheckBox.IsChecked = false;
                processAllCheckBox.IsEnabled = false;
                overwriteWarningLabel.Visibility = Visibility.Hidden;
            }

            // "Source" in the destination label is a marker that okButton_Click tests for, not a
            // folder path.
            if (Properties.Settings.Default.setDestinationToSource)
            {
                setDestinationToSourceCheckBox.IsChecked = true;
                destinationFolderLabel.Content = "Source";
            }
            else
            {
                setDestinationToSourceCheckBox.IsChecked = false;
                destinationFolderLabel.Content = window.destinationFolder;
            }

            // WPF label content treats an underscore as an access-key marker, so each one is
            // doubled to show it literally; for example, content "lap__vb.mp4" displays as
            // "lap_vb.mp4".
            string text = Properties.Settings.Default.promoVideo;
            if (text.Contains("_"))
            {
                text = text.Replace("_", "__");
            }
            promoVideoLabel.Content = text;

            if (Properties.Settings.Default.promoVideoCheckBox)
            {
                promoVideoCheckBox.IsChecked = true;
            }
            else
            {
                promoVideoCheckBox.IsChecked = false;
            }

            if (Properties.Settings.Default.referenceLapCheckBox)
            {
                referenceLapCheckbox.IsChecked = true;
            }
            else
            {
                referenceLapCheckbox.IsChecked = false;
            }

            if (Properties.Settings.Default.processAll)
            {
                processAllCheckBox.IsChecked = true;
            }
            else
            {
                processAllCheckBox.IsChecked = false;
            }

            referenceLapLabel.Content = Properties.Settings.Default.referenceLap;
            // Shown with one decimal place; for example, 12 becomes "12.0" and 7.26 becomes "7.3".
            graphDurationTextBox.Text = window.graphDuration.ToString("#0.0");
        }

        private void backupCheckBox_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The dialog opens at the current destination. On OK the chosen path goes straight into
        /// MainWindow and the settings, and nothing changes if the dialog is cancelled.
        /// </summary>
        private void destinationFolderButton_Click(object sender, RoutedEventArgs e)
        {
            WinForms.FolderBrowserDialog folderDialog = new WinForms.FolderBrowserDialog();
            folderDialog.SelectedPath = window.destinationFolder;

            if (folderDialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                window.destinationFolder = folderDialog.SelectedPath;
                destinationFolderLabel.Content = window.destinationFolder;
                Properties.Settings.Default.destinationFolder = window.destinationFolder;
            }
        }

        /// <summary>
        /// Same pattern as the destination button, applied to the backup folder.
        /// </summary>
        private void backupFolderButton_Click(object sender, RoutedEventArgs e)
        {
            WinForms.FolderBrowserDialog folderDialog = new WinForms.FolderBrowserDialog();
            folderDialog.SelectedPath = window.backupFolder;

            if (folderDialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                window.backupFolder = folderDialog.SelectedPath;
                backupFolderLabel.Content = window.backupFolder;
                Properties.Settings.Default.backupFolder = window.backupFolder;
            }

        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {

            // When the label holds the "Source" marker, the stored destination folder is left
            // unchanged, so unchecking destination-to-source later can show it again.
            if (destinationFolderLabel.Content.ToString() != "Source")
            { 
               window.destinationFolder = destinationFolderLabel.Content.ToString();
            }

            window.backupFolder = backupFolderLabel.Content.ToString();

            // These casts assume each checkbox holds true or false rather than null.
            Properties.Settings.Default.autoLoad = (bool) autoLoadCheckBox.IsChecked;

            if (backupCheckBox.IsChecked == true)
            {
                Properties.Settings.Default.backupCheckBox = true;
            }
            else
            {
                Properties.Settings.Default.backupCheckBox = false;
            }

            Properties.Settings.Default.setDestinationToSource = (bool) setDestinationToSourceCheckBox.IsChecked;
            Properties.Settings.Default.promoVideoCheckBox = (bool) promoVideoCheckBox.IsChecked;
            Properties.Settings.Default.referenceLapCheckBox = (bool) referenceLapCheckbox.IsChecked;
            Properties.Settings.Default.processAll = (bool) processAllCheckBox.IsChecked;

            // Read from the settings because the file buttons store an accepted file there.
            window.promoVideoFile = Properties.Settings.Default.promoVideo;
            window.referenceLapFile = Properties.Settings.Default.referenceLap;

            // Parsing uses the current culture's decimal separator. If the text does not parse,
            // the message is shown, but the previous graphDuration is still saved and the window
            // still closes.
            try
            {
                window.graphDuration = Convert.ToDouble(graphDurationTextBox.Text);
            }
            catch
            {
                MessageBox.Show("Error: Graph duration is not a valid number");
            }

            Properties.Settings.Default.graphDuration = window.graphDuration;
            this.Close();
        }

        private void autoLoadCheckBox_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Closes without writing checkbox or graph-duration changes; folder and file choices made
        /// with the buttons have already been applied.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void promoVideoButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "video files (*.mp4)|*.mp4|All files (*.*)|*.*";
            dlg.FileName = window.promoVideoFile;
            dlg.DefaultExt = ".mp4";
            // Stays empty unless a file is accepted in the dialog; on cancel nothing is stored.
            string tempPromoVideoFile = "";

            if (dlg.ShowDialog() == true)
            {
                tempPromoVideoFile = dlg.FileName;

                // Files whose name ends in "_vb" are taken as converted and used as they are; any
                // other choice is re-encoded to "<name>_vb.mp4" beside the original.
                if (!Path.GetFileNameWithoutExtension(tempPromoVideoFile).EndsWith("_vb"))
                {
                    // For example, "C:\v\lap.mp4" first becomes "C:\v\lap" and then
                    // "C:\v\lap_vb.mp4".
                    tempPromoVideoFile = Path.ChangeExtension(tempPromoVideoFile, null);
                    tempPromoVideoFile = tempPromoVideoFile + "_vb.mp4";

                    // Delete and existing intermediate file if it already exists
                    // We never want to use an intermediate file which is already out-of-date

                    if (File.Exists(tempPromoVideoFile))
                    {
                        File.Delete(tempPromoVideoFile);
                    }

                    // Both paths are wrapped in quotes so that spaces in folder or file names stay
                    // within one argument.
                    string outArg = "\"" + tempPromoVideoFile + "\"";
                    string inArg = "\"" + dlg.FileName + "\"";

                    string arg = "-i " + inArg;
                    arg = arg + " -async 1 -ar 48000 -video_track_timescale 12000 " + outArg;

                    // Display wait message
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    window.statusLabel.Text = window.statusLabel.Text + "Converting promo file to same format as VBOX\r\n";

                    // Additional message warning
                    msgWindowForm = new msgWindow();
                    msgWindowForm.msgText.Content = "Converting video format, please wait...";
                    msgWindowForm.Show();
                    // Running an empty action at ContextIdle priority lets WPF render the wait
                    // cursor and the message window before the long call below.
                    this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);

                    string splitStartTime = "00:00:00.00";
                    string splitDuration = "00:00:00.00";

                    window.ffMpeg2(arg, splitStartTime, splitDuration);

                    // Remove wait message
                    this.Cursor = null;
                    msgWindowForm.Close();
                    // Flushes rendering again so the message window disappears before the result
                    // box opens.
                    this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);

                    MessageBox.Show("Re-encoded video to " + tempPromoVideoFile);
                }

                // Underscores are doubled for display as in the constructor, while the stored path
                // keeps single ones.
                string text = tempPromoVideoFile;
                if (text.Contains("_"))
                {
                    text = text.Replace("_", "__");
                }
                promoVideoLabel.Content = text;

                window.promoVideoFile = tempPromoVideoFile;
                Properties.Settings.Default.promoVideo = window.promoVideoFile;
            }
        }

        private void referenceLapButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "vbo files (*.vbo)|*.vbo|All files (*.*)|*.*";
            dlg.FileName = window.referenceLapFile;
            dlg.DefaultExt = ".vbo";

            if (dlg.ShowDialog() == true)
            {
                // The reader is closed on every path after the header has been read.
                StreamReader sr = null;

                // Attempt to open the VBOX data file
                try
                {
                    sr = new StreamReader(dlg.FileName);
                }
                catch
                {
                    // Error opening file
                    MessageBox.Show("Error opening file");
                    // Returning here leaves the previous reference lap in place and the checkbox
                    // unchanged.
                    return;
                }

                // Fills window.channelNames from the file header; numChan is checked next to catch
                // a file with no columns.
                window.readCompFileHeader(sr, window.channelNames);

                // If there are no columns then the data must be corrupt
                if (window.numChan == 0)
                {
                    sr.Close();
                    return;
                }

                // The SQ6-prefixed channel names are tried first, then generic names; rpm also
                // falls back to "revs". A channel this file lacks gets -1.
                window.locateCanParams();
                sr.Close();

                // Rpm, throttle and gear are all required. The first missing channel is reported,
                // the checkbox is cleared, and the previous reference lap file is kept.
                if (window.rpmPos < 0)
                {
                    MessageBox.Show("Error - No Rpm information in vbo file which is required for graph");
                    referenceLapCheckbox.IsChecked = false;
                    return;
                }
                if (window.throttlePos < 0)
                {
                    MessageBox.Show("Error - No Throttle information in vbo file which is required for graph");
                    referenceLapCheckbox.IsChecked = false;
                    return;
                }
                if (window.gearPos < 0)
                {
                    MessageBox.Show("Error - No Gear information in vbo file which is required for graph");
                    referenceLapCheckbox.IsChecked = false;
                    return;
                }

                // A file is stored only once all three channels are found, and then it goes into
                // MainWindow, the settings and the label.
                window.referenceLapFile = dlg.FileName;
                Properties.Settings.Default.referenceLap = window.referenceLapFile;
                referenceLapLabel.Content = window.referenceLapFile;
            }
        }

        /// <summary>
        /// The null checks cover this handler running before these controls are assigned, such as
        /// while InitializeComponent is still building the window.
        /// </summary>
        private void autoLoadCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (setDestinationToSourceCheckBox != null)
            {
                setDestinationToSourceCheckBox.IsEnabled = true;
            }
            if (overwriteWarningLabel != null)
            {
                overwriteWarningLabel.Visibility = Visibility.Visible;
            }
            if (processAllCheckBox != null)
            {
                processAllCheckBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turning auto-load off also unchecks and disables the two options that depend on it and
        /// hides the overwrite warning.
        /// </summary>
        private void autoLoadCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (overwriteWarningLabel != null)
            {
                overwriteWarningLabel.Visibility = Visibility.Hidden;
            }

            if (setDestinationToSourceCheckBox != null)
            { 
               setDestinationToSourceCheckBox.IsChecked = false;
               setDestinationToSourceCheckBox.IsEnabled = false;
            }

            if (processAllCheckBox != null)
            {
                processAllCheckBox.IsChecked = false;
                processAllCheckBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Puts the stored folder path back in place of the "Source" marker.
        /// </summary>
        private void setDestinationToSourceCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (destinationFolderLabel != null)
            { 
               destinationFolderLabel.Content = window.destinationFolder;
            }
        }

        /// <summary>
        /// Shows the marker that okButton_Click uses to leave the stored destination folder
        /// untouched.
        /// </summary>
        private void setDestinationToSourceCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (destinationFolderLabel != null)
            { 
               destinationFolderLabel.Content = "Source";
            }
        }

        private void referenceLapCheckbox_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Refuses to leave the promo option checked while the settings hold no promo video; the
        /// user must pick one with the promo button first.
        /// </summary>
        private void promoVideoCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (promoVideoCheckBox.IsChecked == true)
            {
                if (Properties.Settings.Default.promoVideo == "")
                {
                    MessageBox.Show("Error - No promo video selected, please use button on right hand side");
                    promoVideoCheckBox.IsChecked = false;
                }
            }
        }
    }
}
