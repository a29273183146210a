/*
 * Shows the progress of the setup download and turns its end into a DownloadPopUpResult. Progress
 * events either fill the bar or cancel the download when the reported total exceeds
 * Controller.MaximumFileSize. The completion event maps cancel, error or success to Result and
 * then closes the window. The abort button and the size check both cancel through the controller,
 * so the window closes only when DownloadFinished is called.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.ComponentModel;
    using System.Net;
    using System.Windows;

    /// <summary>
    /// Interaction logic for DownloadPopUp.xaml
    /// </summary>
    public partial class DownloadPopUp : PopUp
    {
        #region properties
        /// <summary>
        /// Set when the download is cancelled for its size, so that the cancel ends as Error.
        /// </summary>
        private bool m_tooLarge = false;
        #endregion

        #region constructor
        public DownloadPopUp(Controller.ServerClient controller)
                : base(controller)
        {
            InitializeComponent();
            Title = DranoNia.AutoUpdate.Resources.PopUps.DownloadPopUp.txtTitle;
            tbDescription.Text = DranoNia.AutoUpdate.Resources.PopUps.DownloadPopUp.txtDescription;
            btnAbort.Content = DranoNia.AutoUpdate.Resources.PopUps.DownloadPopUp.txtAbort;
        }
        #endregion

        #region enum
        public enum DownloadPopUpResult
        {
            Abort = 0,
            Error = 1,
            Success = 2
        }
        #endregion

        #region methods
        public void UpdateDownloadProgress(DownloadProgressChangedEventArgs e)
        {
            try
            {
                // TotalBytesToReceive is -1 when the server sends no length, so such a download is
                // never cancelled for its size here.
                if (e.TotalBytesToReceive > Controller.MaximumFileSize)
                {
                    m_tooLarge = true;
                    Controller.CancelDownloading();
                }
                else
                    pbProgress.Value = e.ProgressPercentage;
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }

        public void DownloadFinished(AsyncCompletedEventArgs e)
        {
            // The user's abort and the size check both arrive as Cancelled; m_tooLarge is what
            // turns the size check into Error.
            if (e.Cancelled)
                Result = (int)(m_tooLarge ? DownloadPopUpResult.Error : DownloadPopUpResult.Abort);
            else if (e.Error != null)
                Result = (int)DownloadPopUpResult.Error;
            else
                Result = (int)DownloadPopUpResult.Success;

            Done();
        }
        #endregion

        #region UI handlers
        /// <summary>
        /// The cancelled download ends the pop-up through DownloadFinished.
        /// </summary>
        private void BtnAbort_Click(object sender, RoutedEventArgs e)
        {
            Controller.CancelDownloading();
        }
        #endregion

    }
}
