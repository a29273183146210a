/*
 * Shows the progress of the installation and the name of its current action. InstallationFinished
 * receives the worker's completion, sets Result to an InstallPopUpResult and closes the window.
 * The abort button records the abort locally and asks the controller to cancel, so the window
 * closes only when that completion arrives.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.ComponentModel;
    using System.Windows;

    /// <summary>
    /// Interaction logic for InstallPopUp.xaml
    /// </summary>
    public partial class InstallPopUp : PopUp
    {
        #region properties
        /// <summary>
        /// Set by the abort button; InstallationFinished checks it before e.Error, so a user abort
        /// counts as Abort even if the work also ends with an error.
        /// </summary>
        private bool m_aborted = false;
        #endregion

        #region constructor
        public InstallPopUp(Controller.ServerClient controller)
                : base(controller)
        {
            InitializeComponent();
            Title = DranoNia.AutoUpdate.Resources.PopUps.InstallPopUp.txtTitle;
            tbDescription.Text = DranoNia.AutoUpdate.Resources.PopUps.InstallPopUp.txtDescription;
            btnAbort.Content = DranoNia.AutoUpdate.Resources.PopUps.InstallPopUp.txtAbort;
        }
        #endregion

        #region enum
        public enum InstallPopUpResult
        {
            Abort = 0,
            Error = 1,
            Success = 2
        }
        #endregion

        #region methods
        /// <summary>
        /// A percentage of -1 carries only the name of the action that starts, in e.UserState.
        /// </summary>
        public void UpdateInstallProgress(ProgressChangedEventArgs e)
        {
            try
            {
                // A -1 percentage changes only the action text and leaves the bar at its last
                // value; a null UserState there throws and is logged.
                if (e.ProgressPercentage == -1)
                    tbAction.Text = e.UserState.ToString();
                else
                    pbProgress.Value = e.ProgressPercentage;
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }

        public void InstallationFinished(RunWorkerCompletedEventArgs e)
        {
            if (m_aborted)
                Result = (int)InstallPopUpResult.Abort;
            else if (e.Error != null)
                Result = (int)InstallPopUpResult.Error;
            else
                Result = (int)InstallPopUpResult.Success;

            Done();
        }
        #endregion

        #region UI handlers
        /// <summary>
        /// The installation ends the pop-up through InstallationFinished.
        /// </summary>
        private void BtnAbort_Click(object sender, RoutedEventArgs e)
        {
            m_aborted = true;
            // The flag is set before the cancel request, so it is already true when
            // InstallationFinished reads it.
            Controller.CancelInstallation();
        }
        #endregion

    }
}
