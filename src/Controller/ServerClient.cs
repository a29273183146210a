/*
 * Checks a remote release feed for newer versions of a product tied to an Office application, then
 * offers, downloads and installs them. ServerClient keeps a state field and a DispatcherTimer; a
 * timer tick or a manual call runs CheckUpdates, which has FeedListener fetch the feed and then
 * picks a popup or dialog from the free and paid releases it holds. The Closed handlers of those
 * views chain on to SetupDownloader, whose completion leads to SetupInstaller, which waits for the
 * Windows Installer mutex if needed and runs the package on a BackgroundWorker. Counters, the feed
 * address and the skipped version are stored as encrypted, compressed registry values under one
 * key through GetRegistryValue and SetRegistryValue. In silent mode each Show method returns at
 * once and download, waiting and install chain directly.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;

namespace DranoNia.AutoUpdate.Controller
{
    /// <summary>
    /// Holds all update state for one product. The nested helpers get this instance as their parent
    /// and call back into it for logging, registry access, product data and the popups, so they
    /// cannot be used without it.
    /// </summary>
    public class ServerClient
    {
        #region Declarations

        /// <summary>
        /// Only Access, Excel, Outlook, PowerPoint and Word map to a process name in WindowHandle;
        /// Office and None yield no window handle.
        /// </summary>
        public enum OfficeApplicationNames { Access = 0, Excel = 1, Outlook = 2, PowerPoint = 3, Word = 4, Office = 5, None = 6 }
        /// <summary>
        /// CheckUpdates runs only from Waiting. Each Show method sets Showing before it opens its
        /// window, and the Closed handlers move back to Waiting when the user finishes a flow.
        /// </summary>
        public enum ClientStates { Checking = 0, Downloading = 1, Installing = 2, Showing = 3, Waiting = 4 }

        /// <summary>
        /// Compared with a strict greater-than: counts 0 through 3 still get the short UpdatePopUp,
        /// and from a count of 4 on CheckUpdates opens the full FreeUpdateDialog instead, whose
        /// closing resets the count to 0.
        /// </summary>
        const int REMINDMELATERLIMIT = 3;

        /// <summary>
        /// Ticks every five seconds on the dispatcher of the thread that built this object; each
        /// tick only compares the clock with m_nextRequest, so the real check frequency comes from
        /// CalculateNextRequest.
        /// </summary>
        private DispatcherTimer m_automaticChecker;
        private FeedListener m_feedListener;
        private Logging.Logger m_logger;
        /// <summary>
        /// A UTC-based moment set by CalculateNextRequest; CheckUpdatesAutomatically starts a check
        /// once DateTime.UtcNow reaches it.
        /// </summary>
        private DateTime m_nextRequest;
        private ProductInformations m_productInformations;
        private string m_registryKeyPath;
        private SetupDownloader m_setupDownloader;
        private SetupInstaller m_setupInstaller;
        /// <summary>
        /// Splits releases into free and paid by the year and month of their creation time.
        /// DateTime.MaxValue makes every newer release free and sends CheckUpdates straight to the
        /// full dialog.
        /// </summary>
        private DateTime m_maintenanceEnd;
        /// <summary>
        /// In-memory copy of the RemindMeLaterCount registry value; Increment and Reset update both
        /// together.
        /// </summary>
        private int m_remindMeLaterCount;
        /// <summary>
        /// When true, every Show method returns without opening a window and the download and
        /// install steps run without user choice.
        /// </summary>
        private bool m_silentExecution;
        private Version m_skippedVersion;
        private ClientStates m_state;
        private SystemInformations m_systemInformations;
        private string m_workDirectory;
        /// <summary>
        /// The popup fields keep the most recent instance of each view, so the progress and
        /// finished callbacks reach the window that is currently open.
        /// </summary>
        private View.DownloadPopUp m_downloadPopUp;
        private View.ErrorPopUp m_errorPopUp;
        private View.InfoPopUp m_infoPopUp;
        private View.InstallPopUp m_installPopUp;
        private View.UpdatePopUp m_updatePopUp;
        private View.WaitingPopUp m_waitingPopUp;
        private View.SuccessPopUp m_successPopUp;
        private View.FreeUpdateDialog m_freeUpdateDialog;
        private View.PaidUpdateDialog m_paidUpdateDialog;

        #endregion

        #region Properties

        /// <summary>
        /// Text from the last loaded feed response, or an empty string when no response has been
        /// loaded or reading it fails.
        /// </summary>
        public string Advertisement
        {
            get
            {
                try
                {
                    if (m_feedListener.LastResponse != null)
                        return m_feedListener.LastResponse.Advertisement;
                    else
                        return string.Empty;
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Read from the registry on every access, so it reflects a permanent redirect stored by
        /// DownloadUpdateFeed; SetupDownloader sends it as the Referer header.
        /// </summary>
        public string FeedURL
        {
            get
            {
                return m_feedListener.URL;
            }
        }

        /// <summary>
        /// Newer releases whose creation month lies on or before the maintenance end, newest first;
        /// null only if the call itself throws, since GetFreeUpdates already returns an empty array
        /// on its own errors.
        /// </summary>
        public Model.Release[] FreeUpdates
        {
            get
            {
                try
                {
                    return m_feedListener.GetFreeUpdates();
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Newest free release by creation time, or null when there is none; CheckUpdates, the
        /// downloader and the installer all derive the setup file name from this release.
        /// </summary>
        public Model.Release LatestFreeUpdate
        {
            get
            {
                try
                {
                    return m_feedListener.GetLatestFreeUpdate();
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Newest paid release by creation time, or null when there is none.
        /// </summary>
        public Model.Release LatestPaidUpdate
        {
            get
            {
                try
                {
                    return m_feedListener.GetLatestPaidUpdate();
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                    return null;
                }
            }
        }

        public Logging.Logger Logger
        {
            get
            {
                return m_logger;
            }
        }

        public DateTime MaintenanceEnd
        {
            get
            {
                return m_maintenanceEnd;
            }
        }

        /// <summary>
        /// Passes on the downloader's byte limit of 500,000,000 for callers outside this class.
        /// </summary>
        public long MaximumFileSize
        {
            get
            {
                return SetupDownloader.MAXIMUMFILESIZE;
            }
        }

        public Model.Release[] PaidUpdates
        {
            get
            {
                try
                {
                    return m_feedListener.GetPaidUpdates();
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                    return null;
                }
            }
        }

        public string ProductName
        {
            get
            {
                return m_productInformations.Name;
            }
        }

        public string ProductCode
        {
            get
            {
                return m_productInformations.Code;
            }
        }

        public OfficeApplicationNames ProductOfficeApplication
        {
            get
            {
                return m_productInformations.OfficeApplication;
            }
        }

        public Version ProductVersion
        {
            get
            {
                return m_productInformations.Version;
            }
        }

        public ClientStates State
        {
            get
            {
                return m_state;
            }
        }

        public string UserAgent
        {
            get
            {
                try
                {
                    // The Office and Windows parts are probed from the registry on every read, so
                    // building this string touches several registry keys each time.
                    return "AutoUpdate/" + Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + " (" + m_productInformations.Code + " " + m_productInformations.Version.ToString() + "; " + m_systemInformations.OfficeVersion + "; " + m_systemInformations.WindowsVersion + ")";
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Finds the main window of the product's Office host by process name, so the popups can be
        /// tied to it; IntPtr.Zero when no such process runs or lookup fails.
        /// </summary>
        public IntPtr WindowHandle
        {
            get
            {
                Process[] processes = null;

                try
                {
                    // Office and None have no case, so processes stays null and the result is
                    // IntPtr.Zero.
                    switch (m_productInformations.OfficeApplication)
                    {
                        case OfficeApplicationNames.Access:
                            processes = Process.GetProcessesByName("msaccess");
                            break;

                        case OfficeApplicationNames.Excel:
                            processes = Process.GetProcessesByName("excel");
                            break;

                        case OfficeApplicationNames.Outlook:
                            processes = Process.GetProcessesByName("outlook");
                            break;

                        case OfficeApplicationNames.PowerPoint:
                            processes = Process.GetProcessesByName("powerpnt");
                            break;

                        case OfficeApplicationNames.Word:
                            processes = Process.GetProcessesByName("winword");
                            break;
                    }

                    // With several instances running, only the first process in the returned array
                    // is used.
                    if (processes != null && processes.Length > 0)
                        return processes[0].MainWindowHandle;
                    else
                        return IntPtr.Zero;
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                    return IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Changing this after construction affects later feed and setup file paths, but the logger
        /// keeps writing to the file it was created with.
        /// </summary>
        public string WorkDirectory
        {
            get
            {
                return m_workDirectory;
            }
            set
            {
                m_workDirectory = value;
            }
        }

        #endregion

        #region ServerClient

        /// <summary>
        /// Sets up the logger, product data, registry path and helpers in a fixed order, then reads
        /// the skipped version and remind count. The timer is created but not started;
        /// StartAutomatic does that.
        /// </summary>
        public ServerClient(OfficeApplicationNames ProductOfficeApplication, string ProductName, string ProductFullPath, string ProductCode, Version ProductVersion, string RegistryKeyPath, DateTime MaintenanceEnd, string WorkDirectory, bool SilentExecution = false, Logging.Logger.LoggingLevel LoggingLevel = Logging.Logger.LoggingLevel.Error)
        {
            // The work directory must exist before the logger file, the feed file and downloaded
            // setups are written into it.
            if (!Directory.Exists(WorkDirectory))
                Directory.CreateDirectory(WorkDirectory);

            m_workDirectory = WorkDirectory;
            m_state = ClientStates.Waiting;
            // Created first because every later step, including registry reads, reports failures
            // through it.
            m_logger = new Logging.Logger(Path.Combine(WorkDirectory, "AutoUpdate.txt"), LoggingLevel);
            m_systemInformations = new SystemInformations(this);
            // Must precede the registry path and FeedListener: GetRegistryValue uses the product
            // code as the key for decrypting stored values.
            m_productInformations = new ProductInformations(this, ProductName, ProductFullPath, ProductOfficeApplication, ProductCode, ProductVersion);
            // Assigned before FeedListener is built, since its constructor reads FeedFileName and
            // FeedStatus through GetRegistryValue.
            m_registryKeyPath = RegistryKeyPath;
            m_maintenanceEnd = MaintenanceEnd;
            // The FeedListener constructor loads the feed saved on disk, so release lists are
            // available before any network request.
            m_feedListener = new FeedListener(this);
            m_setupDownloader = new SetupDownloader(this);
            m_setupInstaller = new SetupInstaller(this);
            m_automaticChecker = new DispatcherTimer();
            // Five seconds; the tick handler only compares times, so this sets how late after
            // m_nextRequest a check can start.
            m_automaticChecker.Interval = new TimeSpan(0, 0, 0, 5, 0);
            m_automaticChecker.Tick += CheckUpdatesAutomatically;
            // GetRegistryValue returns the default text when the value is missing or unreadable,
            // so a first run reads 0.0.0.0.
            m_skippedVersion = Version.Parse(GetRegistryValue("SkippedVersion", "0.0.0.0"));
            // Same pattern: a missing value reads as zero reminders.
            m_remindMeLaterCount = Int32.Parse(GetRegistryValue("RemindMeLaterCount", "0"));
            m_silentExecution = SilentExecution;
        }

        /// <summary>
        /// Timer tick handler: runs an automatic check once the scheduled time has passed, then
        /// restarts the timer only while the feed status allows more requests.
        /// </summary>
        private void CheckUpdatesAutomatically(object sender, EventArgs e)
        {
            try
            {
                if (DateTime.UtcNow >= m_nextRequest)
                {
                    // Stopped before checking because the free and paid dialogs are modal and keep
                    // pumping messages; without this, further ticks could start a second check
                    // while the first is still open.
                    m_automaticChecker.Stop();
                    CheckUpdates(true);

                    // A feed status of Gone, from the feed content, leaves the timer stopped so no
                    // more automatic checks happen until StartAutomatic is called again.
                    if (m_feedListener.Status == "OK" || String.IsNullOrEmpty(m_feedListener.Status))
                        m_automaticChecker.Start();
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Starts periodic checking unless the stored feed status is something other than OK or
        /// empty.
        /// </summary>
        public void StartAutomatic()
        {
            try
            {
                if (m_feedListener.Status == "OK" || String.IsNullOrEmpty(m_feedListener.Status))
                {
                    // Computes the next time first, so the first tick compares against a fresh
                    // schedule rather than the default DateTime value, which would fire at once.
                    CalculateNextRequest();
                    m_automaticChecker.Start();
                    m_logger.Info("Timer für automatische Abfrage startet.");
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Only stops the timer; a check already in progress runs to the end.
        /// </summary>
        public void StopAutomatic()
        {
            try
            {
                m_automaticChecker.Stop();
                m_logger.Info("Timer für automatische Abfrage gestoppt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }


        #endregion

        #region UI - Show windows

        /// <summary>
        /// Opens the non-modal download progress window and returns at once, so SetupDownloader can
        /// start the transfer while it is visible.
        /// </summary>
        public void ShowDownloadPopUp()
        {
            try
            {
                if (m_silentExecution)
                    return;

                // A new window is built each call, with its Closed handler, so a result always
                // refers to the window just shown.
                m_downloadPopUp = new View.DownloadPopUp(this);
                m_downloadPopUp.Closed += DownloadPopUp_Closed;
                m_state = ClientStates.Showing;
                m_downloadPopUp.Show();
                m_logger.Info("Downloadmeldung angezeigt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Non-modal error window; closing it with Ok returns the client to Waiting.
        /// </summary>
        public void ShowErrorPopUp(string message, string title)
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_errorPopUp = new View.ErrorPopUp(this, message, title);
                m_errorPopUp.Closed += ErrorPopUp_Closed;
                m_state = ClientStates.Showing;
                m_errorPopUp.Show();
                m_logger.Info("Fehlermeldung angezeigt: " + message);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Non-modal info window used for aborts and for the no-updates message of a manual check.
        /// </summary>
        public void ShowInfoPopUp(string message, string title)
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_infoPopUp = new View.InfoPopUp(this, message, title);
                m_infoPopUp.Closed += InfoPopUp_Closed;
                m_state = ClientStates.Showing;
                m_infoPopUp.Show();
                m_logger.Info("Infomeldung angezeigt: " + message);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Non-modal install progress window; SetupInstaller opens it right before starting the
        /// install worker, so UpdateInstallProgress has a target.
        /// </summary>
        public void ShowInstallPopUp()
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_installPopUp = new View.InstallPopUp(this);
                m_installPopUp.Closed += InstallPopUp_Closed;
                m_state = ClientStates.Showing;
                m_installPopUp.Show();
                m_logger.Info("Installationsmeldung angezeigt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Shown from InstallPopUp_Closed after a successful installation.
        /// </summary>
        public void ShowSuccessPopUp()
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_successPopUp = new View.SuccessPopUp(this);
                m_successPopUp.Closed += SuccessPopUp_Closed;
                m_state = ClientStates.Showing;
                m_successPopUp.Show();
                m_logger.Info("Erfolgsmeldung angezeigt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// The short free-update notice, shown while the remind count is still within
        /// REMINDMELATERLIMIT and the maintenance end is not DateTime.MaxValue.
        /// </summary>
        public void ShowUpdatePopUp()
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_updatePopUp = new View.UpdatePopUp(this);
                m_updatePopUp.Closed += UpdatePopUp_Closed;
                m_state = ClientStates.Showing;
                m_updatePopUp.Show();
                m_logger.Info("Gratis-Update-Meldung angezeigt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Shown while another Windows Installer session holds the installer mutex; WaitingFinished
        /// forwards the waiter's result to it.
        /// </summary>
        public void ShowWaitingPopUp()
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_waitingPopUp = new View.WaitingPopUp(this);
                m_waitingPopUp.Closed += WaitingPopUp_Closed;
                m_state = ClientStates.Showing;
                m_waitingPopUp.Show();
                m_logger.Info("Vorbereitungsmeldung angezeigt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Modal full dialog for free updates. ShowDialog blocks, so FreeUpdateDialog_Closed, which
        /// may start a download, runs before the log line below is written.
        /// </summary>
        public void ShowFreeUpdateDialog()
        {
            try
            {
                if (m_silentExecution)
                    return;

                // The flag tells the dialog whether the maintenance end is unlimited.
                m_freeUpdateDialog = new View.FreeUpdateDialog(this, m_maintenanceEnd == DateTime.MaxValue);
                m_freeUpdateDialog.Closed += FreeUpdateDialog_Closed;
                m_state = ClientStates.Showing;
                m_freeUpdateDialog.ShowDialog();
                m_logger.Info("Gratis-Update-Dialog angezeigt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Modal dialog for releases created after the maintenance end; its Closed handler runs
        /// before ShowDialog returns.
        /// </summary>
        public void ShowPaidUpdateDialog()
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_paidUpdateDialog = new View.PaidUpdateDialog(this);
                m_paidUpdateDialog.Closed += PaidUpdateDialog_Closed;
                m_state = ClientStates.Showing;
                m_paidUpdateDialog.ShowDialog();
                m_logger.Info("Update-Dialog angezeigt.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        #endregion

        #region UI - Closed Events

        /// <summary>
        /// Routes the outcome of the download window: an abort or error opens a message, and a
        /// finished download goes straight to the installer.
        /// </summary>
        private void DownloadPopUp_Closed(object sender, EventArgs e)
        {
            try
            {
                m_logger.Info("Downloadmeldung geschlossen: " + ((View.DownloadPopUp)sender).Result.ToString());

                // Result is cast to the view's result enum; a value outside the listed cases
                // changes nothing and leaves the state at Showing.
                switch ((View.DownloadPopUp.DownloadPopUpResult)((View.DownloadPopUp)sender).Result)
                {
                    case View.DownloadPopUp.DownloadPopUpResult.Abort:
                        ShowInfoPopUp(Resources.Global.txtAbortDownload, Resources.Global.txtAbortDownloadTitle);
                        break;

                    case View.DownloadPopUp.DownloadPopUpResult.Error:
                        ShowErrorPopUp(Resources.Global.txtErrorDownload, Resources.Global.txtErrorOccurred);
                        break;

                    case View.DownloadPopUp.DownloadPopUpResult.Success:
                        // Calls the installer directly, so the state becomes Showing through the
                        // install or waiting popup rather than Installing.
                        m_setupInstaller.InstallLatestFreeRelease();
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Only the Ok result returns the client to Waiting; any other result leaves Showing, and
        /// CheckUpdates does nothing until a later flow resets the state.
        /// </summary>
        private void ErrorPopUp_Closed(object sender, EventArgs e)
        {
            try
            {
                m_logger.Info("Fehlermeldung geschlossen: " + ((View.ErrorPopUp)sender).Result.ToString());

                switch ((View.ErrorPopUp.ErrorPopUpResult)((View.ErrorPopUp)sender).Result)
                {
                    case View.ErrorPopUp.ErrorPopUpResult.Ok:
                        m_state = ClientStates.Waiting;
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Ends an abort or no-updates message; Ok returns the client to Waiting.
        /// </summary>
        private void InfoPopUp_Closed(object sender, EventArgs e)
        {
            try
            {
                m_logger.Info("Infomeldung geschlossen: " + ((View.InfoPopUp)sender).Result.ToString());

                switch ((View.InfoPopUp.InfoPopUpResult)((View.InfoPopUp)sender).Result)
                {
                    case View.InfoPopUp.InfoPopUpResult.Ok:
                        m_state = ClientStates.Waiting;
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Continues the install flow: success leads to the success window, abort and error lead to
        /// messages, and each of those ends the flow on close.
        /// </summary>
        private void InstallPopUp_Closed(object sender, EventArgs e)
        {
            try
            {
                m_logger.Info("Installationsmeldung geschlossen: " + ((View.InstallPopUp)sender).Result.ToString());

                switch ((View.InstallPopUp.InstallPopUpResult)((View.InstallPopUp)sender).Result)
                {
                    case View.InstallPopUp.InstallPopUpResult.Abort:
                        ShowInfoPopUp(Resources.Global.txtAbortInstallation, Resources.Global.txtAbortInstallationTitle);
                        break;

                    case View.InstallPopUp.InstallPopUpResult.Error:
                        ShowErrorPopUp(Resources.Global.txtErrorInstallation, Resources.Global.txtErrorOccurred);
                        break;

                    case View.InstallPopUp.InstallPopUpResult.Success:
                        ShowSuccessPopUp();
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Last step of a successful update; Close returns the client to Waiting.
        /// </summary>
        private void SuccessPopUp_Closed(object sender, EventArgs e)
        {
            try
            {
                m_logger.Info("Erfolgsmeldung geschlossen: " + ((View.SuccessPopUp)sender).Result.ToString());

                switch ((View.SuccessPopUp.SuccessPopUpResult)((View.SuccessPopUp)sender).Result)
                {
                    case View.SuccessPopUp.SuccessPopUpResult.Close:
                        m_state = ClientStates.Waiting;
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Download starts the download flow, ShowMore opens the full modal dialog, and
        /// RemindMeLater raises the persisted count that later decides when the full dialog
        /// replaces this popup.
        /// </summary>
        private void UpdatePopUp_Closed(object sender, EventArgs e)
        {
            try
            {
                m_logger.Info("Updatemeldung geschlossen: " + ((View.UpdatePopUp)sender).Result.ToString());

                switch ((View.UpdatePopUp.UpdatePopUpResult)((View.UpdatePopUp)sender).Result)
                {
                    case View.UpdatePopUp.UpdatePopUpResult.DownloadAndInstall:
                        DownloadLatestFreeRelease();
                        break;

                    case View.UpdatePopUp.UpdatePopUpResult.RemindMeLater:
                        IncrementRemindMeLaterCount();
                        m_state = ClientStates.Waiting;
                        break;

                    case View.UpdatePopUp.UpdatePopUpResult.ShowMore:
                        ShowFreeUpdateDialog();
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Close means the waiter got past the other installer session, so installation is tried
        /// again; InstallLatestFreeRelease rechecks the mutex and may show the waiting window once
        /// more.
        /// </summary>
        private void WaitingPopUp_Closed(object sender, EventArgs e)
        {
            try
            {
                m_logger.Info("Vorbereitungsmeldung geschlossen: " + ((View.WaitingPopUp)sender).Result.ToString());

                switch ((View.WaitingPopUp.WaitingPopUpResult)((View.WaitingPopUp)sender).Result)
                {
                    case View.WaitingPopUp.WaitingPopUpResult.Abort:
                        ShowInfoPopUp(Resources.Global.txtAbortInstallation, Resources.Global.txtAbortInstallationTitle);
                        break;

                    case View.WaitingPopUp.WaitingPopUpResult.Error:
                        ShowErrorPopUp(Resources.Global.txtErrorInstallation, Resources.Global.txtErrorOccurred);
                        break;

                    case View.WaitingPopUp.WaitingPopUpResult.Close:
                        m_setupInstaller.InstallLatestFreeRelease();
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Resets the remind count before reading the result, so closing the full dialog always
        /// restarts the count. Choosing RemindMeLater here then leaves it at 1, not at the old
        /// value plus one.
        /// </summary>
        private void FreeUpdateDialog_Closed(object sender, EventArgs e)
        {
            try
            {
                ResetRemindMeLaterCount();
                m_logger.Info("Gratis-Update-Dialog geschlossen: " + ((View.FreeUpdateDialog)sender).Result.ToString());

                // -1 means the dialog was closed without a choice; only the reset above happens
                // then.
                if (((View.FreeUpdateDialog)sender).Result != -1)
                {
                    switch ((View.FreeUpdateDialog.FreeUpdateDialogResult)((View.FreeUpdateDialog)sender).Result)
                    {
                        case View.FreeUpdateDialog.FreeUpdateDialogResult.SkipThisVersion:
                            // The skipped version is written to the registry and to the
                            // in-memory copy, so later automatic checks skip it at once.
                            SetRegistryValue("SkippedVersion", LatestFreeUpdate.VersionNumber);
                            m_skippedVersion = Version.Parse(LatestFreeUpdate.VersionNumber);
                            m_state = ClientStates.Waiting;
                            break;

                        case View.FreeUpdateDialog.FreeUpdateDialogResult.DownloadAndInstall:
                            DownloadLatestFreeRelease();
                            break;

                        case View.FreeUpdateDialog.FreeUpdateDialogResult.RemindMeLater:
                            IncrementRemindMeLaterCount();
                            m_state = ClientStates.Waiting;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Same flow as the free dialog, with BuyNow in place of DownloadAndInstall; the remind
        /// count is reset first in the same way.
        /// </summary>
        private void PaidUpdateDialog_Closed(object sender, EventArgs e)
        {
            try
            {
                ResetRemindMeLaterCount();
                m_logger.Info("Update-Dialog geschlossen: " + ((View.PaidUpdateDialog)sender).Result.ToString());

                if (((View.PaidUpdateDialog)sender).Result != -1)
                {
                    switch ((View.PaidUpdateDialog.PaidUpdateDialogResult)((View.PaidUpdateDialog)sender).Result)
                    {
                        case View.PaidUpdateDialog.PaidUpdateDialogResult.SkipThisVersion:
                            // Storing the paid version also hides free releases up to that version
                            // in automatic checks, since both compare against the one skipped
                            // version.
                            SetRegistryValue("SkippedVersion", LatestPaidUpdate.VersionNumber);
                            m_skippedVersion = Version.Parse(LatestPaidUpdate.VersionNumber);
                            m_state = ClientStates.Waiting;
                            break;

                        case View.PaidUpdateDialog.PaidUpdateDialogResult.BuyNow:
                            // Opens a web address built from the product code through the shell,
                            // which hands it to the registered default handler.
                            Process.Start("http://www.shop.example/katalog/" + m_productInformations.Code);
                            m_state = ClientStates.Waiting;
                            break;

                        case View.PaidUpdateDialog.PaidUpdateDialogResult.RemindMeLater:
                            IncrementRemindMeLaterCount();
                            m_state = ClientStates.Waiting;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        #endregion

        #region Update - Silent Mode

        /// <summary>
        /// Called from the downloader's completion handler. In silent mode a download without error
        /// goes straight to installation; otherwise the download window gets the result.
        /// </summary>
        public void DownloadFinished(AsyncCompletedEventArgs e)
        {
            try
            {
                if (m_silentExecution)
                {
                    // e.Error is null both on success and on a cancelled download, so only the
                    // Error property decides here.
                    if (e.Error == null)
                        m_setupInstaller.InstallLatestFreeRelease();

                    return;
                }

                m_downloadPopUp.DownloadFinished(e);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Forwards the installer result to the install window; silent mode has no window, so
        /// nothing more happens.
        /// </summary>
        public void InstallationFinished(RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (m_silentExecution)
                    return;

                m_installPopUp.InstallationFinished(e);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Progress events from the web client are passed to the download window; any exception,
        /// including one from a missing window, is logged.
        /// </summary>
        public void UpdateDownloadProgress(DownloadProgressChangedEventArgs e)
        {
            try
            {
                m_downloadPopUp.UpdateDownloadProgress(e);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Progress from the install worker, delivered on the thread that started it, is passed to
        /// the install window.
        /// </summary>
        public void UpdateInstallProgress(ProgressChangedEventArgs e)
        {
            try
            {
                m_installPopUp.UpdateInstallProgress(e);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        /// <summary>
        /// Called when the mutex waiter ends. Silent mode installs at once when the waiter reported
        /// no error; otherwise the waiting window decides through its Closed handler.
        /// </summary>
        public void WaitingFinished(RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (m_silentExecution)
                {
                    if (e.Error == null)
                        m_setupInstaller.InstallLatestFreeRelease();

                    return;
                }

                m_waitingPopUp.WaitingFinished(e);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
        }

        #endregion

        #region Update - Actions

        /// <summary>
        /// Schedules the next automatic check: the day of the last request plus the feed's interval
        /// in days, or 7 without a feed, plus 0 to 6 random days at a random time between 08:00 and
        /// 17:58. Example: last request on day D, interval 7, random values 3, 10 and 25 give day
        /// D+10 at 10:25.
        /// </summary>
        public void CalculateNextRequest()
        {
            Random rand = null;

            try
            {
                rand = new Random();

                // On a first run no request time is stored, so now counts as the last request and
                // the first check lands at least a full interval later.
                if (m_feedListener.LastRequest == DateTime.MinValue)
                    m_feedListener.LastRequest = DateTime.UtcNow;

                // The interval comes from the last parsed feed; the feed on disk counts too, since
                // the FeedListener constructor loaded it.
                if (m_feedListener.LastResponse != null)
                    m_nextRequest = m_feedListener.LastRequest.Date.AddDays(m_feedListener.LastResponse.Interval);
                else
                    m_nextRequest = m_feedListener.LastRequest.Date.AddDays(7);

                // Random.Next uses an exclusive upper bound, so days range 0 to 6, hours 8 to 17
                // and minutes 0 to 58.
                m_nextRequest = m_nextRequest.Date.AddDays(rand.Next(0, 7));
                m_nextRequest = m_nextRequest.AddHours(rand.Next(8, 18));
                m_nextRequest = m_nextRequest.AddMinutes(rand.Next(0, 59));

                m_logger.Info("Nächster automatischer Abfragezeitpunkt: " + m_nextRequest.ToString());
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Only sets the abort flag; MSIEvent returns Abort on the next message it receives from
        /// Windows Installer.
        /// </summary>
        public void CancelInstallation()
        {
            try
            {
                m_setupInstaller.CancelInstallation();
                m_logger.Info("Installation abgebrochen.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Sets the same flag; the waiter sees it within about one second, its polling interval.
        /// </summary>
        public void CancelWaiting()
        {
            try
            {
                m_setupInstaller.CancelWaiting();
                m_logger.Info("Vorbereitung abgebrochen.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// CancelAsync ends the transfer through the web client's completion event, which reaches
        /// DownloadFinished like a normal end.
        /// </summary>
        public void CancelDownloading()
        {
            try
            {
                m_setupDownloader.CancelDownloading();
                m_logger.Info("Download abgebrochen.");
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// A manual check ignores the skipped version and reports when no update exists.
        /// </summary>
        public void CheckUpdatesManually()
        {
            try
            {
                m_logger.Info("Manueller Abruf von Updates abgerufen.");
                CheckUpdates(false);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Runs one check when the client is Waiting. Free releases take priority over paid ones,
        /// and automatic checks ignore releases up to the skipped version. A popup or download
        /// moves the state on, and the finally block schedules the next automatic request.
        /// </summary>
        private void CheckUpdates(bool automaticCheck)
        {
            try
            {
                // Prevents a second check while a popup, dialog, download or install is in
                // progress.
                if (State != ClientStates.Waiting)
                    return;

                m_state = ClientStates.Checking;
                // Its boolean result is not used; the decisions below read whatever response is
                // held, which after a 304 or a failed request is the one loaded earlier.
                m_feedListener.DownloadUpdateFeed(automaticCheck);

                if (m_feedListener.GetLatestFreeUpdate() != null && ((automaticCheck && Version.Parse(m_feedListener.GetLatestFreeUpdate().VersionNumber) > m_skippedVersion) || !automaticCheck))
                {
                    // The full dialog, or a silent download, comes after more than
                    // REMINDMELATERLIMIT reminders or when the maintenance end is unlimited.
                    if (m_remindMeLaterCount > REMINDMELATERLIMIT || m_maintenanceEnd == DateTime.MaxValue)
                    {
                        if (m_silentExecution)
                            DownloadLatestFreeRelease();
                        else
                            ShowFreeUpdateDialog();
                    }
                    else
                        ShowUpdatePopUp();
                }
                else if (m_feedListener.GetLatestPaidUpdate() != null && ((automaticCheck && Version.Parse(m_feedListener.GetLatestPaidUpdate().VersionNumber) > m_skippedVersion) || !automaticCheck))
                    ShowPaidUpdateDialog();
                else if (!automaticCheck)
                    ShowInfoPopUp(String.Format(Resources.Global.txtNoUpdatesAvailable, m_productInformations.Name), Resources.Global.txtNoUpdatesAvailableTitle);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);
            }
            finally
            {
                // A check that showed nothing, or threw, leaves the client Waiting again.
                if (m_state == ClientStates.Checking)
                    m_state = ClientStates.Waiting;

                // Runs even after an exception, so a failed check still moves the schedule forward
                // instead of retrying on every tick.
                CalculateNextRequest();
            }
        }

        /// <summary>
        /// Sets Downloading and hands over to SetupDownloader, which shows the download window
        /// itself.
        /// </summary>
        public void DownloadLatestFreeRelease()
        {
            try
            {
                m_state = ClientStates.Downloading;
                m_setupDownloader.DownloadLatestFreeRelease();
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Raises the count and stores it, so the limit check in CheckUpdates survives restarts.
        /// </summary>
        private void IncrementRemindMeLaterCount()
        {
            try
            {
                m_remindMeLaterCount++;
                SetRegistryValue("RemindMeLaterCount", m_remindMeLaterCount.ToString());
                m_logger.Info("RemindMeLaterCount erhöht - Neuer Wert: " + m_remindMeLaterCount.ToString());
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Sets Installing before starting; the installer then moves the state to Showing through
        /// its popups, or the error popup on failure.
        /// </summary>
        public void InstallLatestFreeRelease()
        {
            try
            {
                m_state = ClientStates.Installing;
                m_setupInstaller.InstallLatestFreeRelease();
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Sets the count to zero in memory and in the registry.
        /// </summary>
        private void ResetRemindMeLaterCount()
        {
            try
            {
                m_remindMeLaterCount = 0;
                SetRegistryValue("RemindMeLaterCount", m_remindMeLaterCount.ToString());
                m_logger.Info("RemindMeLaterCount zurückgesetzt - Neuer Wert: " + m_remindMeLaterCount.ToString());
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        #endregion

        #region Registry

        /// <summary>
        /// Reads a binary registry value, decrypts it with the product code, decompresses it and
        /// decodes ASCII text. A missing value gives the default; any failure logs, overwrites the
        /// stored value with the default and returns it.
        /// </summary>
        public string GetRegistryValue(string name, string defaultValue)
        {
            byte[] bytes = null;

            try
            {
                // Registry.GetValue returns null when the value is missing; a value of another
                // kind fails the byte[] cast and falls into the catch block.
                bytes = (byte[])Registry.GetValue(m_registryKeyPath, name, null);

                if (bytes != null)
                    return Encoding.ASCII.GetString(Compression.DecompressBytes(Cryption.DecryptBytes(bytes, m_productInformations.Code)));
                else
                    return defaultValue;
            }
            catch (Exception ex)
            {
                m_logger.Error(ex);

                try
                {
                    // Rewriting the default means an unreadable value fails only once and then
                    // reads cleanly.
                    SetRegistryValue(name, defaultValue);
                }
                catch (Exception ex2)
                {
                    m_logger.Error(ex2);
                }

                return defaultValue;
            }
        }

        /// <summary>
        /// Inverse of GetRegistryValue: ASCII bytes, compressed, encrypted with the product code
        /// and stored as a binary value; Registry.SetValue creates the key if it is missing.
        /// Characters outside ASCII are stored as question marks.
        /// </summary>
        public void SetRegistryValue(string name, string value)
        {
            try
            {
                Registry.SetValue(m_registryKeyPath, name, Cryption.EncryptBytes(Compression.CompressBytes(Encoding.ASCII.GetBytes(value)), m_productInformations.Code), RegistryValueKind.Binary);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        #endregion

        /// <summary>
        /// Fetches and keeps the release feed. Its counters, URL, file name and timestamps are
        /// registry values, so each property read or write goes through the registry, while the
        /// parsed response lives only in memory.
        /// </summary>
        private class FeedListener
        {
            /// <summary>
            /// Once ErrorCount reaches this, DownloadUpdateFeed makes no more requests.
            /// </summary>
            const int MAXIMUMERRORS = 10;
            /// <summary>
            /// Bounds the redirects followed; the guard resets the counter after refusing once.
            /// </summary>
            const int MAXIMUMREDIRECTIONS = 5;
            /// <summary>
            /// Once this many 410 answers have been counted, no more requests are made.
            /// </summary>
            const int MAXIMUMGONES = 3;

            private Model.ServerResponse m_lastResponse;
            private ServerClient m_parent;

            /// <summary>
            /// An expression like ErrorCount++ reads, decrypts, parses, increments and writes back
            /// the registry value.
            /// </summary>
            public int ErrorCount
            {
                get
                {
                    return int.Parse(m_parent.GetRegistryValue("FeedErrorCount", "0"));
                }
                set
                {
                    m_parent.SetRegistryValue("FeedErrorCount", value.ToString());
                }
            }

            /// <summary>
            /// Random file name of the current feed file in the work directory; empty until a feed
            /// has been saved.
            /// </summary>
            public string FileName
            {
                get
                {
                    return m_parent.GetRegistryValue("FeedFileName", string.Empty);
                }
                set
                {
                    m_parent.SetRegistryValue("FeedFileName", value);
                }
            }

            public int GoneCount
            {
                get
                {
                    return int.Parse(m_parent.GetRegistryValue("GoneCount", "0"));
                }
                set
                {
                    m_parent.SetRegistryValue("GoneCount", value.ToString());
                }
            }

            /// <summary>
            /// Stored as text with one-second precision and read back with DateTime.Parse;
            /// DateTime.MinValue when nothing is stored.
            /// </summary>
            public DateTime LastRequest
            {
                get
                {
                    return DateTime.Parse(m_parent.GetRegistryValue("FeedLastRequest", DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss")));
                }
                set
                {
                    m_parent.SetRegistryValue("FeedLastRequest", value.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }

            /// <summary>
            /// Last-Modified of the last accepted feed, sent as If-Modified-Since so the server can
            /// answer 304.
            /// </summary>
            public DateTime LastModified
            {
                get
                {
                    return DateTime.Parse(m_parent.GetRegistryValue("FeedLastModified", DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss")));
                }
                set
                {
                    m_parent.SetRegistryValue("FeedLastModified", value.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }

            /// <summary>
            /// The parsed feed; held only in memory and rebuilt from the feed file by
            /// LoadLastResponse.
            /// </summary>
            public Model.ServerResponse LastResponse
            {
                get
                {
                    return m_lastResponse;
                }
                set
                {
                    m_lastResponse = value;
                }
            }

            public int RedirectionCount
            {
                get
                {
                    return int.Parse(m_parent.GetRegistryValue("FeedRedirectionCount", "0"));
                }
                set
                {
                    m_parent.SetRegistryValue("FeedRedirectionCount", value.ToString());
                }
            }

            /// <summary>
            /// Defaults to OK; LoadLastResponse copies the status field of the feed into it, and
            /// Gone stops all further requests.
            /// </summary>
            public string Status
            {
                get
                {
                    return m_parent.GetRegistryValue("FeedStatus", "OK");
                }
                set
                {
                    m_parent.SetRegistryValue("FeedStatus", value);
                }
            }

            /// <summary>
            /// Defaults to a fixed feed base address followed by the product code; a permanent
            /// redirect replaces it in the registry.
            /// </summary>
            public string URL
            {
                get
                {
                    return m_parent.GetRegistryValue("FeedURL", "https://downloads.shop.example/feeds/" + m_parent.ProductCode);
                }
                set
                {
                    m_parent.SetRegistryValue("FeedURL", value);
                }
            }

            /// <summary>
            /// Loading the saved feed here makes release lists and the advertisement available
            /// right after construction.
            /// </summary>
            public FeedListener(ServerClient parent)
            {
                m_parent = parent;
                LoadLastResponse();
            }

            /// <summary>
            /// Reads the feed file named by FileName, decrypts it with the product code,
            /// decompresses and parses it as JSON. Returns true when a response was set, false when
            /// no file exists or any step throws.
            /// </summary>
            private bool LoadLastResponse()
            {
                try
                {
                    // With FileName empty the combined path is the work directory itself, which
                    // File.Exists reports as missing, so a first run takes the not-found branch.
                    if (File.Exists(Path.Combine(m_parent.WorkDirectory, FileName)))
                    {
                        using (MemoryStream stream = new MemoryStream(Compression.DecompressBytes(Cryption.DecryptBytes(File.ReadAllBytes(Path.Combine(m_parent.WorkDirectory, FileName)), m_parent.ProductCode))))
                        {
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Model.ServerResponse));
                            // m_lastResponse is replaced only when parsing succeeds; on an
                            // exception the previous response stays.
                            m_lastResponse = (Model.ServerResponse)serializer.ReadObject(stream);
                            // Copying the feed's own status into the registry lets the server stop
                            // further requests by publishing Gone in the content.
                            Status = m_lastResponse.Status;
                            m_parent.Logger.Info("Letzter Feed erfolgreich geladen.");

                            return true;
                        }
                    }
                    else
                    {
                        m_parent.Logger.Info("Keinen Feed auf der Festplatte gefunden.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                    return false;
                }
            }

            /// <summary>
            /// One feed request. Returns true after a 200 with a readable feed, a 304, or a
            /// redirect that ends in either. Counters for errors, 410 answers and redirects are
            /// persisted, mostly only on automatic checks.
            /// </summary>
            public bool DownloadUpdateFeed(bool automaticCheck)
            {
                HttpWebRequest request = null;
                string backupURL = string.Empty;
                DateTime backupLastModified = DateTime.MinValue;
                string backupFileName = string.Empty;

                try
                {
                    // Each followed redirect on an automatic check raises the count, so a long
                    // chain stops here; the reset lets the next check try again from the start.
                    if (RedirectionCount >= MAXIMUMREDIRECTIONS)
                    {
                        m_parent.Logger.Info("RedirectionCount (" + RedirectionCount.ToString() + ") >= MAXIMUMREDIRECTIONS - Keine weitere Feed-Abfrage.");
                        RedirectionCount = 0;
                        return false;
                    }

                    // Once reached, these conditions block every later request, since only a 200
                    // or 304 response resets the counters.
                    if (Status == "Gone" || ErrorCount >= MAXIMUMERRORS || GoneCount >= MAXIMUMGONES)
                    {
                        m_parent.Logger.Info("Status (" + Status + ") == Gone oder ErrorCount (" + ErrorCount.ToString() + ") >= MAXIMUMERRORS oder GoneCount (" + GoneCount.ToString() + ") >= MAXIMUMGONES - Keine weitere Feed-Abfrage.");
                        return false;
                    }

                    request = (HttpWebRequest)WebRequest.Create(URL);
                    // Redirects are handled below by hand so they can be counted and a permanent
                    // target can be stored.
                    request.AllowAutoRedirect = false;
                    request.KeepAlive = false;
                    request.UserAgent = m_parent.UserAgent;

                    // A stored time later than the current UTC time is discarded, so the request
                    // is not conditioned on a moment that has not come yet.
                    if (LastModified > DateTime.UtcNow)
                        LastModified = DateTime.MinValue;

                    request.IfModifiedSince = LastModified;

                    m_parent.Logger.Debug("Feed-URL: " + URL);
                    m_parent.Logger.Debug("UserAgent: " + request.UserAgent);
                    m_parent.Logger.Info("LastModified: " + request.IfModifiedSince.ToString());

                    // GetHttpResponse also returns error responses, so 4xx and 5xx answers arrive
                    // here with their status code instead of as exceptions.
                    using (HttpWebResponse response = GetHttpResponse(request))
                    {
                        m_parent.Logger.Info("Status-Code von Server: " + response.StatusCode.ToString());

                        // Client errors raise GoneCount for 410 and ErrorCount for the rest, but
                        // only on automatic checks, so manual checks never move toward the limits.
                        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500 && automaticCheck)
                        {
                            if (response.StatusCode == HttpStatusCode.Gone)
                            {
                                m_parent.Logger.Info("StatusCode " + response.StatusCode.ToString() + " - GoneCount erhöht, neuer Wert " + GoneCount.ToString());
                                GoneCount++;
                            }
                            else
                            {
                                m_parent.Logger.Info("StatusCode " + response.StatusCode.ToString() + " - ErrorCount erhöht, neuer Wert " + ErrorCount.ToString());
                                ErrorCount++;
                            }
                        }

                        // Covers 301, 302, 303, 307 and 308; on an automatic check each followed
                        // hop counts toward MAXIMUMREDIRECTIONS.
                        if ((response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Redirect || response.StatusCode == HttpStatusCode.SeeOther || response.StatusCode == HttpStatusCode.TemporaryRedirect || response.StatusCode == (HttpStatusCode)308) && automaticCheck)
                        {
                            m_parent.Logger.Info("StatusCode " + response.StatusCode.ToString() + " - RedirectionCount erhöht, neuer Wert " + RedirectionCount.ToString());
                            RedirectionCount++;
                        }

                        switch ((int)response.StatusCode)
                        {
                            // A full feed resets the redirect and 410 counters at once; ErrorCount
                            // is reset only once the new file has been parsed.
                            case 200:
                                RedirectionCount = 0;
                                GoneCount = 0;
                                // Kept so the previous feed file can be deleted on success or made
                                // current again on failure.
                                backupFileName = FileName;

                                using (MemoryStream currentFeed = new MemoryStream())
                                {
                                    // A fresh random file name gives each downloaded feed its own
                                    // file in the work directory. The name is stored in the
                                    // registry before the file is written, because
                                    // LoadLastResponse reads the file through FileName.
                                    FileName = Path.GetRandomFileName();
                                    response.GetResponseStream().CopyTo(currentFeed);
                                    // The body is saved unchanged and LoadLastResponse then
                                    // decrypts and decompresses it, so the server must deliver the
                                    // feed in that encrypted, compressed form.
                                    File.WriteAllBytes(Path.Combine(m_parent.WorkDirectory, FileName), currentFeed.ToArray());

                                    if (LoadLastResponse())
                                    {
                                        // Saved only after a successful parse, so a broken feed
                                        // does not suppress the next full download through
                                        // If-Modified-Since.
                                        LastModified = response.LastModified;

                                        // The previous feed file is removed only now that its
                                        // replacement has been parsed.
                                        if (File.Exists(Path.Combine(m_parent.WorkDirectory, backupFileName)))
                                            File.Delete(Path.Combine(m_parent.WorkDirectory, backupFileName));

                                        ErrorCount = 0;
                                        m_parent.Logger.Info("StatusCode " + response.StatusCode.ToString() + " - LastModified = " + LastModified.ToString() + ", Feed erfolgreich geladen.");
                                        return true;
                                    }
                                    else
                                    {
                                        // The unreadable new file is removed and the old name
                                        // restored, so the feed loaded earlier stays current.
                                        if (File.Exists(Path.Combine(m_parent.WorkDirectory, FileName)))
                                            File.Delete(Path.Combine(m_parent.WorkDirectory, FileName));

                                        FileName = backupFileName;

                                        if (automaticCheck)
                                            ErrorCount++;

                                        m_parent.Logger.Info("StatusCode " + response.StatusCode.ToString() + " - Feed nicht erfolgreich geladen.");
                                        return false;
                                    }
                                }

                            // Not modified: the held response stays, all counters reset and the
                            // check counts as a success.
                            case 304:
                                ErrorCount = 0;
                                GoneCount = 0;
                                RedirectionCount = 0;
                                m_parent.Logger.Info("StatusCode " + response.StatusCode.ToString() + " - Kein Feed-Update vorhanden.");
                                return true;

                            // Permanent redirect: the new Location is stored as URL before the
                            // recursive request, with LastModified cleared because the old
                            // timestamp belongs to the old address.
                            case 301:
                            case 308:
                                backupLastModified = LastModified;
                                backupURL = URL;
                                LastModified = DateTime.MinValue;
                                URL = response.Headers[HttpResponseHeader.Location];
                                // The response is closed before recursing, so its connection is
                                // released before the next request.
                                response.Close();
                                m_parent.Logger.Debug("StatusCode " + response.StatusCode.ToString() + " - Dauerhafte Umleitung auf " + URL);

                                // The recursive call applies all the guards again, including the
                                // redirect limit.
                                if (DownloadUpdateFeed(automaticCheck))
                                {
                                    m_parent.Logger.Debug("StatusCode " + response.StatusCode.ToString() + " - Dauerhafte Umleitung bestätigt.");
                                    return true;
                                }
                                else
                                {
                                    // A failed target restores the old address and timestamp, so
                                    // an unreachable redirect does not replace the stored URL.
                                    URL = backupURL;
                                    LastModified = backupLastModified;
                                    m_parent.Logger.Debug("StatusCode " + response.StatusCode.ToString() + " - Dauerhafte Umleitung rückgängig gemacht.");
                                    return false;
                                }

                            // Temporary redirect: the target is fetched once while the stored URL
                            // stays the original afterwards.
                            case 302:
                            case 303:
                            case 307:
                                backupLastModified = LastModified;
                                backupURL = URL;
                                URL = response.Headers[HttpResponseHeader.Location];
                                LastModified = DateTime.MinValue;
                                response.Close();
                                m_parent.Logger.Debug("StatusCode " + response.StatusCode.ToString() + " - Temporäre Umleitung auf " + URL);

                                if (DownloadUpdateFeed(automaticCheck))
                                {
                                    // After success the original URL is restored, and LastModified
                                    // is cleared because the saved timestamp came from the other
                                    // address.
                                    URL = backupURL;
                                    LastModified = DateTime.MinValue;
                                    m_parent.Logger.Debug("StatusCode " + response.StatusCode.ToString() + " - Temporäre Umleitung hat funktioniert.");
                                    return true;
                                }
                                else
                                {
                                    URL = backupURL;
                                    LastModified = backupLastModified;
                                    m_parent.Logger.Debug("StatusCode " + response.StatusCode.ToString() + " - Temporäre Umleitung hat nicht funktioniert.");
                                    return false;
                                }

                            // Any other status, including the client errors counted above and
                            // server errors, ends the request without changing the held feed.
                            default:
                                return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                    return false;
                }
                finally
                {
                    // Recorded after every attempt, failed or not, so CalculateNextRequest always
                    // schedules from the latest try.
                    LastRequest = DateTime.UtcNow;
                }
            }

            /// <summary>
            /// Returns the response for any WebException that carries one as a protocol error;
            /// other failures, such as no connection, are thrown on to DownloadUpdateFeed's catch.
            /// </summary>
            private HttpWebResponse GetHttpResponse(HttpWebRequest request)
            {
                try
                {
                    return (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e)
                {
                    if (e.Response != null && e.Status == WebExceptionStatus.ProtocolError)
                        return (HttpWebResponse)e.Response;
                    else
                        throw e;
                }
            }

            /// <summary>
            /// Releases newer than the installed product whose creation month is on or before the
            /// maintenance end month. Example: with maintenance ending in March of some year, a
            /// release created in March of that year is free and one created in April is not.
            /// </summary>
            public Model.Release[] GetFreeUpdates()
            {
                Model.Release[] freeUpdates = new Model.Release[0];

                try
                {
                    if (m_lastResponse == null)
                        return freeUpdates;

                    // Year and month are compared separately, so the day of the maintenance end
                    // plays no part. A release that fails Version.Parse or DateTime.Parse throws,
                    // and the catch then returns the empty array for the whole feed.
                    freeUpdates = Array.FindAll(m_lastResponse.Releases, release => Version.Parse(release.VersionNumber) > m_parent.ProductVersion && (DateTime.Parse(release.CreationTime).Year < m_parent.MaintenanceEnd.Year || (DateTime.Parse(release.CreationTime).Year == m_parent.MaintenanceEnd.Year && (DateTime.Parse(release.CreationTime).Month <= m_parent.MaintenanceEnd.Month))));

                    if (freeUpdates.Length > 0)
                    {
                        m_parent.Logger.Info(freeUpdates.Length.ToString() + " verfügbare Gratis-Updates gefunden.");
                        // Newest creation time first, so First() in GetLatestFreeUpdate returns
                        // the most recently created release, not necessarily the highest version
                        // number.
                        return freeUpdates.OrderByDescending(release => DateTime.Parse(release.CreationTime)).ToArray();
                    }
                    else
                        return freeUpdates;
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                    return freeUpdates;
                }
            }

            /// <summary>
            /// The first entry of the sorted free list, or null when the list is empty or an
            /// exception occurs.
            /// </summary>
            public Model.Release GetLatestFreeUpdate()
            {
                Model.Release[] releases = null;

                try
                {
                    releases = GetFreeUpdates();

                    if (releases.Length > 0)
                        return releases.First();
                    else
                        return null;
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                    return null;
                }
            }

            /// <summary>
            /// The first entry of the sorted paid list, or null when empty.
            /// </summary>
            public Model.Release GetLatestPaidUpdate()
            {
                Model.Release[] releases = null;

                try
                {
                    releases = GetPaidUpdates();

                    if (releases.Length > 0)
                        return releases.First();
                    else
                        return null;
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                    return null;
                }
            }

            /// <summary>
            /// Same filter as GetFreeUpdates with the month test reversed: newer releases created
            /// in a later month than the maintenance end. Together the two lists split the newer
            /// releases without overlap.
            /// </summary>
            public Model.Release[] GetPaidUpdates()
            {
                Model.Release[] paidUpdates = new Model.Release[0];

                try
                {
                    if (m_lastResponse == null)
                        return paidUpdates;

                    paidUpdates = Array.FindAll(m_lastResponse.Releases, release => Version.Parse(release.VersionNumber) > m_parent.ProductVersion && (DateTime.Parse(release.CreationTime).Year > m_parent.MaintenanceEnd.Year || (DateTime.Parse(release.CreationTime).Year == m_parent.MaintenanceEnd.Year && DateTime.Parse(release.CreationTime).Month > m_parent.MaintenanceEnd.Month)));

                    if (paidUpdates.Length > 0)
                    {
                        m_parent.Logger.Info(paidUpdates.Length.ToString() + " verfügbare Updates gefunden.");
                        return paidUpdates.OrderByDescending(release => DateTime.Parse(release.CreationTime)).ToArray();
                    }
                    else
                        return paidUpdates;
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                    return paidUpdates;
                }
            }
        }

        /// <summary>
        /// Plain holder for the product data passed to the ServerClient constructor; the code
        /// doubles as the key for registry and feed decryption.
        /// </summary>
        private class ProductInformations
        {
            private string m_code;
            private string m_fullPath;
            private string m_name;
            private OfficeApplicationNames m_officeApplication;
            private ServerClient m_parent;
            private Version m_version;

            public string Code
            {
                get
                {
                    return m_code;
                }
                set
                {
                    m_code = value;
                }
            }

            public string FullPath
            {
                get
                {
                    return m_fullPath;
                }
                set
                {
                    m_fullPath = value;
                }
            }

            public string Name
            {
                get
                {
                    return m_name;
                }
                set
                {
                    m_name = value;
                }
            }

            public OfficeApplicationNames OfficeApplication
            {
                get
                {
                    return m_officeApplication;
                }
                set
                {
                    m_officeApplication = value;
                }
            }

            public Version Version
            {
                get
                {
                    return m_version;
                }
                set
                {
                    m_version = value;
                }
            }

            public ProductInformations(ServerClient parent, string name, string fullPath, OfficeApplicationNames officeApplication, string code, Version version)
            {
                m_name = name;
                m_fullPath = fullPath;
                m_officeApplication = officeApplication;
                m_parent = parent;
                m_code = code;
                m_version = version;
            }
        }

        /// <summary>
        /// Downloads the setup of the newest free release into the work directory with an
        /// asynchronous web client and reports progress and completion back to ServerClient.
        /// </summary>
        private class SetupDownloader
        {
            /// <summary>
            /// Limit in bytes, exposed to callers through ServerClient.MaximumFileSize.
            /// </summary>
            public const long MAXIMUMFILESIZE = 500000000;

            /// <summary>
            /// Created for each download and disposed in the completion handler.
            /// </summary>
            private OptimizedWebClient m_client;
            private ServerClient m_parent;

            public SetupDownloader(ServerClient parent)
            {
                m_parent = parent;
                m_client = null;
            }

            private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
            {
                try
                {
                    m_parent.UpdateDownloadProgress(e);
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                }
            }

            /// <summary>
            /// Forwards the completion; if that throws, DownloadFinished is called again with the
            /// exception as the error, so the window still sees a failure.
            /// </summary>
            private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
            {
                try
                {
                    m_parent.DownloadFinished(e);
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                    m_parent.DownloadFinished(new AsyncCompletedEventArgs(ex, false, null));
                }
                finally
                {
                    // The client is disposed in any case; a later download creates a new one.
                    m_client.Dispose();
                }
            }

            /// <summary>
            /// Shows the download window, then starts the asynchronous transfer of the latest free
            /// release's setup file.
            /// </summary>
            public void DownloadLatestFreeRelease()
            {
                try
                {
                    // The window is opened first so progress events have a target from the first
                    // callback.
                    m_parent.ShowDownloadPopUp();
                    m_client = new OptimizedWebClient();
                    m_client.Headers.Add(HttpRequestHeader.UserAgent, m_parent.UserAgent);
                    m_client.Headers.Add(HttpRequestHeader.Referer, m_parent.FeedURL);
                    m_client.DownloadProgressChanged += Client_DownloadProgressChanged;
                    m_client.DownloadFileCompleted += Client_DownloadFileCompleted;
                    // The target is the last segment of the download address inside the work
                    // directory; SetupInstaller builds the same path, which is how it finds the
                    // file.
                    m_client.DownloadFileAsync(new Uri(m_parent.LatestFreeUpdate.DownloadURL), Path.Combine(m_parent.WorkDirectory, Path.GetFileName(m_parent.LatestFreeUpdate.DownloadURL)));
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                }
            }

            /// <summary>
            /// Throws inside the try and is logged when no download was started, since m_client is
            /// null then.
            /// </summary>
            public void CancelDownloading()
            {
                try
                {
                    m_client.CancelAsync();
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Installs the downloaded setup with Windows Installer on a BackgroundWorker, first
        /// waiting on a second worker while another installer session holds the global installer
        /// mutex.
        /// </summary>
        private class SetupInstaller
        {
            /// <summary>
            /// Shared between the UI thread, which sets it through the cancel methods, and the
            /// worker threads, which read it in MSIEvent and the wait loop.
            /// </summary>
            private bool m_abortRequested;
            /// <summary>
            /// Total and elapsed progress ticks from Windows Installer progress messages; MSIEvent
            /// turns them into a percentage.
            /// </summary>
            private long m_completeTicks;
            private long m_currentTick;
            private ExternalUIHandler m_externalUIHandler;
            private Exception m_installError;
            private BackgroundWorker m_installer;
            private ServerClient m_parent;
            private BackgroundWorker m_waiter;

            public SetupInstaller(ServerClient parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Runs on the install worker: resets the abort flag and error, sets up silent internal
            /// UI plus MSIEvent as the external UI handler, and runs the package.
            /// </summary>
            private void Installer_DoWork(object sender, DoWorkEventArgs e)
            {
                string downloadPath = string.Empty;

                try
                {
                    m_abortRequested = false;
                    m_installError = null;
                    downloadPath = Path.Combine(m_parent.WorkDirectory, Path.GetFileName(m_parent.LatestFreeUpdate.DownloadURL));
                    // Suppresses Windows Installer's own dialogs except source resolution, so
                    // progress and errors come only through MSIEvent.
                    Installer.SetInternalUI(InstallUIOptions.Silent | InstallUIOptions.SourceResolutionOnly);
                    // Only progress, action start and error messages are routed to MSIEvent.
                    m_externalUIHandler = Installer.SetExternalUI(MSIEvent, InstallLogModes.Progress | InstallLogModes.ActionStart | InstallLogModes.Error);
                    // The install runs on the worker thread and blocks until Windows Installer
                    // returns. A failure is logged and kept, so the completion handler reports it
                    // as an error and still receives the download path as its result.
                    Installer.InstallProduct(downloadPath, "STP_SHOWREGISTRATION=0");
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                    m_installError = ex;
                }
                finally
                {
                    // Set even after a failure, so the completion handler can still delete the
                    // setup file.
                    e.Result = downloadPath;
                }
            }

            private void Installer_ProgressChanged(object sender, ProgressChangedEventArgs e)
            {
                try
                {
                    m_parent.UpdateInstallProgress(e);
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                }
            }

            /// <summary>
            /// Builds new completion arguments that carry m_installError, because DoWork caught the
            /// exception and the worker itself therefore reports no error.
            /// </summary>
            private void Installer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                try
                {
                    m_parent.InstallationFinished(new RunWorkerCompletedEventArgs(e.Result, m_installError, e.Cancelled));

                    // The setup file is deleted after the result has been passed on, whether or
                    // not installation succeeded; an empty result from an early failure skips the
                    // delete.
                    if (!string.IsNullOrEmpty(e.Result.ToString()) && File.Exists(e.Result.ToString()))
                        File.Delete(e.Result.ToString());
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                }
            }

            /// <summary>
            /// External UI handler for Windows Installer, called on the install worker. It turns
            /// progress messages into percentages, action starts into status text and errors into
            /// an error result, and returns Abort once cancellation was requested.
            /// </summary>
            public MessageResult MSIEvent(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton)
            {
                const int Progress_GoingBackwards = 1;
                const int Progress_GoingForwards = 2;
                const int Progress_Reset = 0;

                Regex progressMessage = null;
                MatchCollection progressValues = null;
                int progressPercentage = -1;

                try
                {
                    switch (messageType)
                    {
                        case InstallMessage.Progress:
                            // Picks the number after each "digit: " pair. Example: "1: 0 2: 5000
                            // 3: 0 4: 1" gives the matches 0, 5000, 0 and 1, of which only the
                            // first two are used.
                            progressMessage = new Regex(@"(?<=\d\: )\d*");
                            progressValues = progressMessage.Matches(message);

                            if (progressValues.Count >= 2)
                            {
                                // Field 1 of 0 is a reset: a total of 0 reports 100 percent, any
                                // other total starts a new count from zero.
                                if (progressValues[0].Value == Progress_Reset.ToString())
                                {
                                    if (progressValues[1].Value == Progress_Reset.ToString())
                                    {
                                        m_installer.ReportProgress(100);
                                    }
                                    else
                                    {
                                        m_completeTicks = int.Parse(progressValues[1].Value);
                                        m_currentTick = 0;
                                        m_installer.ReportProgress(0);
                                    }
                                }
                                else if (progressValues[0].Value == Progress_GoingForwards.ToString() || progressValues[0].Value == Progress_GoingBackwards.ToString())
                                {
                                    // Increments before any total has been set are ignored, which
                                    // also keeps the division below from running with zero.
                                    if (m_completeTicks != -1L && m_completeTicks != 0L)
                                    {
                                        m_currentTick += int.Parse(progressValues[1].Value);
                                        // Example: total 5000 and increments adding up to 1250
                                        // give 100.0 / 5000 * 1250 = 25 percent; the clamp keeps
                                        // overshooting counts within 0 to 100.
                                        progressPercentage = (int)(100.0 / m_completeTicks * m_currentTick);

                                        if (progressPercentage > 100)
                                            progressPercentage = 100;
                                        else if (progressPercentage < 0)
                                            progressPercentage = 0;

                                        m_installer.ReportProgress(progressPercentage);
                                    }
                                }
                            }

                            break;

                        case InstallMessage.ActionStart:
                            // Reported with percentage -1 and the text after the last period of
                            // the message as user state.
                            m_installer.ReportProgress(-1, message.Substring(message.LastIndexOf(".") + 1));
                            break;

                        case InstallMessage.Error:
                            // Thrown so the catch block below logs the message and returns Error
                            // to Windows Installer.
                            throw new Exception(message);
                    }

                    // Returning Abort is how a cancel request reaches the running installation.
                    if (m_abortRequested)
                        return MessageResult.Abort;

                    return MessageResult.None;
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                    return MessageResult.Error;
                }
            }

            /// <summary>
            /// Runs on the waiter worker: if the global installer mutex exists, waits for it in
            /// one-second slices, checking the abort flag between them, and releases it at once
            /// when acquired.
            /// </summary>
            private void Waiter_DoWork(object sender, DoWorkEventArgs e)
            {
                const string MS_INSTALLER_MUTEX = @"Global\_MSIExecute";

                Mutex mutex = null;

                try
                {
                    m_abortRequested = false;

                    // When the mutex does not exist no installer session is running, so the worker
                    // ends at once and installation goes ahead.
                    if (Mutex.TryOpenExisting(MS_INSTALLER_MUTEX, out mutex))
                    {
                        // Each timed-out wait checks for a cancel request; e.Cancel marks the
                        // worker result as cancelled.
                        while (!mutex.WaitOne(1000))
                        {
                            if (m_abortRequested)
                            {
                                e.Cancel = true;
                                return;
                            }
                        }

                        // Only a free mutex is needed, not ownership; it is released so the real
                        // installation can take it.
                        mutex.ReleaseMutex();
                    }
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                    // Rethrown so the worker completes with e.Error set, which WaitingFinished
                    // passes on.
                    throw ex;
                }
                finally
                {
                    if (mutex != null)
                        mutex.Dispose();
                }
            }

            /// <summary>
            /// Forwards the waiter result to ServerClient, which installs in silent mode or lets
            /// the waiting window decide.
            /// </summary>
            private void Waiter_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                try
                {
                    m_parent.WaitingFinished(e);
                }
                catch (Exception ex)
                {
                    m_parent.Logger.Error(ex);
                }
            }

            /// <summary>
            /// Both cancel methods set the same flag, since only one of the two workers is running
            /// at a time.
            /// </summary>
            public void CancelInstallation()
            {
                try
                {
                    m_abortRequested = true;
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                }
            }

            public void CancelWaiting()
            {
                try
                {
                    m_abortRequested = true;
                }
                catch (Exception e)
                {
                    m_parent.Logger.Error(e);
                }
            }

            /// <summary>
            /// Finds the downloaded setup, checks its signature, and either starts the installation
            /// or, if the installer mutex is busy, shows the waiting window and starts the waiter.
            /// Every failure ends in the error popup.
            /// </summary>
            public void InstallLatestFreeRelease()
            {
                string downloadPath = string.Empty;
                Mutex mutex = null;

                const string MS_INSTALLER_MUTEX = @"Global\_MSIExecute";

                try
                {
                    // Same path SetupDownloader wrote to, derived from the current latest free
                    // release; if the feed changed in between, the path points to a different
                    // file.
                    downloadPath = Path.Combine(m_parent.WorkDirectory, Path.GetFileName(m_parent.LatestFreeUpdate.DownloadURL));

                    if (File.Exists(downloadPath))
                    {
                        // The signature of the downloaded installer is checked before any
                        // installation starts. A rejected file is not installed, and the user is
                        // told so through the error popup.
                        if (!Cryption.CheckCertificate(downloadPath))
                            throw new Exception(Resources.Global.txtSignatureNotAccepted);

                        // TryOpenExisting fails when no installer session exists, which leads
                        // straight to installation.
                        if (Mutex.TryOpenExisting(MS_INSTALLER_MUTEX, out mutex))
                        {
                            // A one-millisecond wait tests whether the mutex is free without
                            // blocking the UI thread.
                            if (!mutex.WaitOne(1))
                            {
                                m_parent.ShowWaitingPopUp();

                                m_waiter = new BackgroundWorker();
                                m_waiter.RunWorkerCompleted += Waiter_RunWorkerCompleted;
                                m_waiter.DoWork += Waiter_DoWork;
                                m_waiter.RunWorkerAsync();

                                // Installation resumes after the waiter through WaitingFinished
                                // and the waiting window's Closed handler, or directly in silent
                                // mode.
                                return;
                            }
                            else
                                mutex.ReleaseMutex();
                        }

                        // The install window opens before the worker starts, so it can receive the
                        // first progress report.
                        m_parent.ShowInstallPopUp();
                        m_installer = new BackgroundWorker();
                        m_installer.WorkerReportsProgress = true;
                        m_installer.RunWorkerCompleted += Installer_RunWorkerCompleted;
                        m_installer.ProgressChanged += Installer_ProgressChanged;
                        m_installer.DoWork += Installer_DoWork;
                        m_installer.RunWorkerAsync();
                    }
                    else
                        throw new Exception(Resources.Global.txtSetupNotFound);
                }
                catch (Exception e)
                {
                    // Reached for a missing setup file, a rejected signature or a failure to start
                    // a worker; the user sees the generic installation error.
                    m_parent.Logger.Error(e);
                    m_parent.ShowErrorPopUp(Resources.Global.txtErrorInstallation, Resources.Global.txtErrorOccurred);
                }
                finally
                {
                    // Disposing only closes this handle; any wait or release happened above.
                    if (mutex != null)
                        mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Probes Windows and Office versions from the registry for the user agent string; nothing
        /// is cached, so each property read repeats the probes.
        /// </summary>
        private class SystemInformations
        {
            private ServerClient m_parent;

            public string OfficeVersion
            {
                get
                {
                    return GetOfficeVersion();
                }
            }

            public string WindowsVersion
            {
                get
                {
                    return GetWindowsVersion();
                }
            }

            public SystemInformations(ServerClient parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Reads the Windows product name from the native and then the 32-bit registry view and
            /// reduces it to a short label; an empty name gives its own label, distinct from the
            /// label for unknown names.
            /// </summary>
            private string GetWindowsVersion()
            {
                string productName = string.Empty;

                try
                {
                    try
                    {
                        using (RegistryKey windowsVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        {
                            // OpenSubKey returns null for a missing key, so the call throws and
                            // the empty name is kept.
                            productName = windowsVersionKey.GetValue("ProductName").ToString();
                        }
                    }
                    catch (Exception)
                    {
                        // Keine Zugriffsrechte/Werte nicht auslesbar. -> ProductName=String.Empty.
                    }

                    if (productName == string.Empty)
                    {
                        try
                        {
                            using (RegistryKey windowsVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion"))
                            {
                                productName = windowsVersionKey.GetValue("ProductName").ToString();
                            }
                        }
                        catch (Exception)
                        {
                            // Keine Zugriffsrechte/Werte nicht auslesbar. -> ProductName=String.Empty.
                        }
                    }

                    if (productName == string.Empty)
                        return "Unbekannte Windows-Version";

                    // Checked in this order with Contains, so "Windows 8.1" matches "Windows 8"; a
                    // name matching none of the four gives "Unbekannt".
                    if (productName.Contains("Windows XP"))
                        return "Windows XP";

                    if (productName.Contains("Windows 7"))
                        return "Windows 7";

                    if (productName.Contains("Windows 8"))
                        return "Windows 8";

                    // The release identifier is read from the 32-bit registry view; if that value
                    // is missing the label is plain "Windows 10".
                    if (productName.Contains("Windows 10"))
                    {
                        try
                        {
                            using (RegistryKey windowsVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion"))
                            {
                                return "Windows 10 (" + windowsVersionKey.GetValue("ReleaseId").ToString() + ")";
                            }
                        }
                        catch (Exception)
                        {
                            return "Windows 10";
                        }
                    }

                    return "Unbekannt";
                }
                catch (Exception)
                {
                    return "Unbekannt";
                }
            }

            /// <summary>
            /// Tries a chain of registry probes and stops at the first that yields a label:
            /// current-user licensing values, then the virtual and regular install roots and file
            /// paths for versions 16 down to 14 or 11, each in the native and 32-bit views. Office
            /// 365 is refined by build number.
            /// </summary>
            private string GetOfficeVersion()
            {
                string officeVersion = string.Empty;

                try
                {
                    try
                    {
                        // Every value under the key is scanned; a later value containing 365 or
                        // 2019 overwrites an earlier match, so the last matching value decides.
                        using (RegistryKey officeVersionKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\16.0\Common\Licensing\LastKnownC2RProductReleaseId"))
                        {
                            foreach (string valueName in officeVersionKey.GetValueNames())
                            {
                                if (officeVersionKey.GetValue(valueName).ToString().Contains("365"))
                                    officeVersion = "Office 365";
                                else if (officeVersionKey.GetValue(valueName).ToString().Contains("2019"))
                                    officeVersion = "Office 2019";
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                    }

                    if (officeVersion == string.Empty)
                    {
                        try
                        {
                            using (RegistryKey officeVersionKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\16.0\Common\Licensing\LicensingNext"))
                            {
                                foreach (string valueName in officeVersionKey.GetValueNames())
                                {
                                    if (officeVersionKey.GetValue(valueName).ToString().Contains("365"))
                                        officeVersion = "Office 365";
                                    else if (officeVersionKey.GetValue(valueName).ToString().Contains("2019"))
                                        officeVersion = "Office 2019";
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                        }
                    }

                    // Looks for a VirtualOutlook entry under each versioned install root, newest
                    // first.
                    if (officeVersion == string.Empty)
                    {
                        for (int i = 16; i >= 14; i--)
                        {
                            try
                            {
                                // Once a label is set, the next pass through the loop ends it; a
                                // missing key throws inside the try and the loop moves on to the
                                // next version.
                                if (officeVersion != string.Empty)
                                    break;

                                using (RegistryKey officeVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + i.ToString() + ".0" + @"\Common\InstallRoot\Virtual"))
                                {
                                    if (officeVersionKey.GetValue("VirtualOutlook").ToString() != string.Empty)
                                    {
                                        if (i == 16)
                                            officeVersion = "Office 2016";
                                        else if (i == 15)
                                            officeVersion = "Office 2013";
                                        else if (i == 14)
                                            officeVersion = "Office 2010";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                            }
                        }
                    }

                    if (officeVersion == string.Empty)
                    {
                        for (int i = 16; i >= 14; i--)
                        {
                            try
                            {
                                if (officeVersion != string.Empty)
                                    break;

                                using (RegistryKey officeVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\" + i.ToString() + ".0" + @"\Common\InstallRoot\Virtual"))
                                {
                                    if (officeVersionKey.GetValue("VirtualOutlook").ToString() != string.Empty)
                                    {
                                        if (i == 16)
                                            officeVersion = "Office 2016";
                                        else if (i == 15)
                                            officeVersion = "Office 2013";
                                        else if (i == 14)
                                            officeVersion = "Office 2010";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                            }
                        }
                    }

                    // Also covers 12 and 11; version 13 has no label, so a match there leaves the
                    // label empty and the loop continues.
                    if (officeVersion == string.Empty)
                    {
                        for (int i = 16; i >= 11; i--)
                        {
                            try
                            {
                                if (officeVersion != string.Empty)
                                    break;

                                using (RegistryKey officeVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + i.ToString() + ".0" + @"\Common\InstallRoot"))
                                {
                                    if (officeVersionKey.GetValue("Path").ToString() != string.Empty)
                                    {
                                        if (i == 16)
                                            officeVersion = "Office 2016";
                                        else if (i == 15)
                                            officeVersion = "Office 2013";
                                        else if (i == 14)
                                            officeVersion = "Office 2010";
                                        else if (i == 12)
                                            officeVersion = "Office 2007";
                                        else if (i == 11)
                                            officeVersion = "Office 2003";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                            }
                        }
                    }

                    if (officeVersion == string.Empty)
                    {
                        for (int i = 16; i >= 11; i--)
                        {
                            try
                            {
                                if (officeVersion != string.Empty)
                                    break;

                                using (RegistryKey officeVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\" + i.ToString() + ".0" + @"\Common\InstallRoot"))
                                {
                                    if (officeVersionKey.GetValue("Path").ToString() != string.Empty)
                                    {
                                        if (i == 16)
                                            officeVersion = "Office 2016";
                                        else if (i == 15)
                                            officeVersion = "Office 2013";
                                        else if (i == 14)
                                            officeVersion = "Office 2010";
                                        else if (i == 12)
                                            officeVersion = "Office 2007";
                                        else if (i == 11)
                                            officeVersion = "Office 2003";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                            }
                        }
                    }

                    // Same scan using the office.odf entry under FilePaths.
                    if (officeVersion == string.Empty)
                    {
                        for (int i = 16; i >= 11; i--)
                        {
                            try
                            {
                                if (officeVersion != string.Empty)
                                    break;

                                using (RegistryKey officeVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + i.ToString() + ".0" + @"\Common\FilePaths"))
                                {
                                    if (officeVersionKey.GetValue("office.odf").ToString() != string.Empty)
                                    {
                                        if (i == 16)
                                            officeVersion = "Office 2016";
                                        else if (i == 15)
                                            officeVersion = "Office 2013";
                                        else if (i == 14)
                                            officeVersion = "Office 2010";
                                        else if (i == 12)
                                            officeVersion = "Office 2007";
                                        else if (i == 11)
                                            officeVersion = "Office 2003";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                            }
                        }
                    }

                    if (officeVersion == string.Empty)
                    {
                        for (int i = 16; i >= 11; i--)
                        {
                            try
                            {
                                if (officeVersion != string.Empty)
                                    break;

                                using (RegistryKey officeVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\" + i.ToString() + ".0" + @"\Common\FilePaths"))
                                {
                                    if (officeVersionKey.GetValue("office.odf").ToString() != string.Empty)
                                    {
                                        if (i == 16)
                                            officeVersion = "Office 2016";
                                        else if (i == 15)
                                            officeVersion = "Office 2013";
                                        else if (i == 14)
                                            officeVersion = "Office 2010";
                                        else if (i == 12)
                                            officeVersion = "Office 2007";
                                        else if (i == 11)
                                            officeVersion = "Office 2003";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Keine Zugriffsrechte/Werte nicht auslesbar. -> Version=String.Empty.
                            }
                        }

                        // Only reached when all probes failed.
                        if (officeVersion == string.Empty)
                            return "Unbekannt";
                    }

                    // Only Office 365 uses the build number; a build missing from the table, or -1
                    // when no executable was found, gives the plain label.
                    if (officeVersion == "Office 365")
                    {
                        int officeBuild = GetOfficeBuildNumber();

                        if (officeBuild == 10730)
                            return "Office 365 (1808)";
                        else if (officeBuild == 10827)
                            return "Office 365 (1809)";
                        else if (officeBuild == 11001)
                            return "Office 365 (1810)";
                        else if (officeBuild == 11029)
                            return "Office 365 (1811)";
                        else if (officeBuild == 11126)
                            return "Office 365 (1812)";
                        else if (officeBuild == 11231)
                            return "Office 365 (1901)";
                        else if (officeBuild == 11328)
                            return "Office 365 (1902)";
                        else if (officeBuild == 11425)
                            return "Office 365 (1903)";
                        else if (officeBuild == 11601)
                            return "Office 365 (1904)";
                        else if (officeBuild == 11629)
                            return "Office 365 (1905)";
                        else if (officeBuild == 11727)
                            return "Office 365 (1906)";
                        else if (officeBuild == 11901)
                            return "Office 365 (1907)";
                        else if (officeBuild == 11929)
                            return "Office 365 (1908)";
                        else if (officeBuild == 12026)
                            return "Office 365 (1909)";
                        else if (officeBuild == 12130)
                            return "Office 365 (1910)";
                        else if (officeBuild == 12228)
                            return "Office 365 (1911)";
                        else if (officeBuild == 12325)
                            return "Office 365 (1912)";
                        else if (officeBuild == 12430)
                            return "Office 365 (2001)";
                        else if (officeBuild == 12527)
                            return "Office 365 (2002)";
                        else
                            return "Office 365";
                    }
                    else
                        return officeVersion;
                }
                catch (Exception)
                {
                    return "Unbekannt";
                }
            }

            /// <summary>
            /// Reads the first 500 bytes of the first Office executable found and returns 32 or 64
            /// depending on which of the two header strings appears, or -1.
            /// </summary>
            private int GetOfficeBitness()
            {
                string[] officeApplications = { "msaccess.exe", "excel.exe", "outlook.exe", "winword.exe" };
                string applicationPath = string.Empty;

                string pe_header32 = new string(new char[] { 'P', 'E', (char)0x00, (char)0x00, (char)0x4c });
                string pe_header64 = new string(new char[] { 'P', 'E', (char)0x00, (char)0x00, (char)0x64 });

                byte[] relevantCode = new byte[500];

                try
                {
                    foreach (string officeApplication in officeApplications)
                    {
                        applicationPath = GetOfficeApplicationPath(officeApplication);

                        if (applicationPath != string.Empty && File.Exists(applicationPath))
                        {
                            // Array.Copy throws for a file shorter than 500 bytes, and the catch
                            // returns -1.
                            Array.Copy(File.ReadAllBytes(applicationPath), relevantCode, 500);

                            // The bytes are decoded as UTF-8 and searched as text; the 32-bit
                            // pattern is tested first.
                            if (Encoding.UTF8.GetString(relevantCode, 0, relevantCode.Length).Contains(pe_header32))
                                return 32;
                            else if (Encoding.UTF8.GetString(relevantCode, 0, relevantCode.Length).Contains(pe_header64))
                                return 64;
                        }
                    }

                    return -1;
                }
                catch (Exception)
                {
                    return -1;
                }
            }

            /// <summary>
            /// Returns the build part of the file version of the first Office executable found, in
            /// the order Access, Excel, Outlook, Word, or -1. Example: file version
            /// 16.0.11328.20158 gives 11328.
            /// </summary>
            private int GetOfficeBuildNumber()
            {
                string[] officeApplications = { "msaccess.exe", "excel.exe", "outlook.exe", "winword.exe" };
                string applicationPath = string.Empty;

                try
                {
                    foreach (string officeApplication in officeApplications)
                    {
                        applicationPath = GetOfficeApplicationPath(officeApplication);

                        if (applicationPath != string.Empty && File.Exists(applicationPath))
                            return FileVersionInfo.GetVersionInfo(applicationPath).FileBuildPart;
                    }

                    return -1;
                }
                catch (Exception)
                {
                    return -1;
                }
            }

            /// <summary>
            /// Looks up the default value of the executable's App Paths key, first in the native
            /// registry view and then in the 32-bit view; empty when neither has it.
            /// </summary>
            private string GetOfficeApplicationPath(string executable)
            {
                try
                {
                    try
                    {
                        using (RegistryKey applicationPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executable))
                        {
                            // A missing key or value throws here and leads on to the 32-bit
                            // lookup.
                            return applicationPath.GetValue(string.Empty).ToString();
                        }
                    }
                    catch (Exception)
                    {
                        // Kein Wert in HKLM gefunden -> In HKLM\Wow6432Node suchen...
                    }

                    try
                    {
                        using (RegistryKey applicationPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\" + executable))
                        {
                            return applicationPath.GetValue(string.Empty).ToString();
                        }
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }
    }
}
