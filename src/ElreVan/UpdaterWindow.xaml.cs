/*
 * Shows a modal progress window that downloads a zip into the temp folder, extracts its single
 * entry to a target path and reports how the download ended. DownloadFromZip sets up the WebClient
 * and its handlers, then blocks in ShowDialog. OnActivated starts the download, the completion
 * handler extracts and closes the window, and OnClosing cancels any transfer and deletes the
 * temporary zip. The result field carries the outcome back to DownloadFromZip after the dialog
 * closes.
 */
using System;


using System.ComponentModel;

using System.IO;

using System.IO.Compression;


using System.Net;



using System.Windows;

using System.Windows.Controls;



using System.Windows.Input;




using Microsoft.Win32;



namespace ElreVan

{
    public enum UpdaterDownladResult
    {
        /// <summary>
        /// NA means no outcome has been decided yet.
        /// </summary>
        NA, Success, Failed, Cancel
    }

    /// <summary>

    /// Interaction logic for UpdaterWindow.xaml

    /// </summary>

    public partial class UpdaterWindow : Window

    {

        WebClient web_client;

        string uri;

        public string FileName { get; set; } = null;

        /// <summary>
        /// Keeps later activations from starting a second download.
        /// </summary>
        bool downloading;

        UpdaterDownladResult result;



        public UpdaterWindow()

        {

            InitializeComponent();

            this.downloading = false;

            this.result = UpdaterDownladResult.NA;

        }



        protected override void OnActivated(EventArgs e)

        {

            // If starting fails, downloading stays false, so the next activation tries again while
            // result reads Failed.
            if (!this.downloading)

            {

                try

                {

                    // The download starts here on the UI thread, so the WebClient raises progress
                    // and completion through that thread's synchronization context. That lets the
                    // handlers touch the window directly.
                    this.web_client.DownloadFileAsync(new Uri(uri), String.Format("{0}\\ElreVan.zip", Path.GetTempPath()));

                    this.downloading = true;

                }

                catch (Exception ex)

                {

                    LogManager.Instance.WriteLogLine(ex.Message, LogLevel.ERROR);

                    this.result = UpdaterDownladResult.Failed;

                }

            }

        }



        public static UpdaterDownladResult DownloadFromZip(Window owner, string uri, string filename)

        {

            UpdaterWindow update_window = new UpdaterWindow();



            update_window.web_client = new WebClient();



            update_window.web_client.DownloadProgressChanged += (s, e) =>

            {

                update_window.UpdateDownloadProgress.Value = e.ProgressPercentage;

            };



            update_window.web_client.DownloadFileCompleted += delegate (Object s, AsyncCompletedEventArgs e)

            {

                // A cancelled download leaves both the result and the closing to the code that
                // cancelled it.
                if (e.Cancelled)

                {

                    return;

                }



                if (e.Error == null)

                {

                    update_window.result = UpdaterDownladResult.Success;

                    try

                    {

                        using (ZipArchive archive = ZipFile.OpenRead(String.Format("{0}\\ElreVan.zip", Path.GetTempPath())))

                        {

                            // Only an archive with exactly one entry is extracted, overwriting
                            // FileName; otherwise nothing is written and result stays Success.
                            if (archive.Entries.Count == 1)

                            {

                                archive.Entries[0].ExtractToFile(update_window.FileName, true);

                            }

                        }

                    }

                    catch (Exception ex)

                    {

                        LogManager.Instance.WriteLogLine(ex.Message, LogLevel.ERROR);

                        update_window.result = UpdaterDownladResult.Failed;

                    }

                }

                else

                {

                    update_window.result = UpdaterDownladResult.Failed;

                }

                // Closing ends ShowDialog in DownloadFromZip, and OnClosing then deletes the zip.
                update_window.Close();

            };



            // These fields must be set before ShowDialog, because activation starts the download
            // with them.
            update_window.uri = uri;

            update_window.FileName = filename;

            update_window.Owner = owner;

            update_window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            update_window.ShowDialog();

            return update_window.result;

        }



        protected override void OnClosing(CancelEventArgs e)

        {

            // The cancel button has already called CancelAsync, so this call is skipped for that
            // result.
            if (this.result != UpdaterDownladResult.Cancel)

            {

                this.web_client.CancelAsync();

            }

            // Removes the temporary zip however the window closes; an IOException while deleting
            // is only logged.
            if (File.Exists(String.Format("{0}\\ElreVan.zip", Path.GetTempPath())))

            {

                try

                {

                    File.Delete(String.Format("{0}\\ElreVan.zip", Path.GetTempPath()));

                }

                catch (IOException ie)

                {

                    LogManager.Instance.WriteLogLine(ie.Message, LogLevel.ERROR);

                }

            }


        }



        private void UpdaterCancelButton_Click(object sender, RoutedEventArgs e)

        {

            this.result = UpdaterDownladResult.Cancel;

            this.web_client.CancelAsync();

            this.Close();

        }



        /// <summary>
        /// Lets the window be dragged by pressing on its grid.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)

        {

            this.DragMove();

        }



    }

}
