/*
 * Waits while another installation runs, with an abort button. WaitingFinished maps the completion
 * of the wait to a WaitingPopUpResult and closes the window. The abort button only asks the
 * controller to cancel, so the window closes when WaitingFinished is called.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.ComponentModel;
    using System.Windows;

    /// <summary>
    /// Interaction logic for WaitingPopUp.xaml
    /// </summary>
    public partial class WaitingPopUp : PopUp
    {
        #region constructor
        public WaitingPopUp(Controller.ServerClient controller)
                : base(controller)
        {
            InitializeComponent();
            Title = DranoNia.AutoUpdate.Resources.PopUps.WaitingPopUp.txtTitle;
            tbDescription.Text = DranoNia.AutoUpdate.Resources.PopUps.WaitingPopUp.txtDescription;
            btnAbort.Content = DranoNia.AutoUpdate.Resources.PopUps.WaitingPopUp.txtAbort;
        }
        #endregion

        #region enum
        /// <summary>
        /// Close marks the normal end of the wait; a window closed without a choice still leaves
        /// Result at -1.
        /// </summary>
        public enum WaitingPopUpResult
        {
            Abort = 0,
            Error = 1,
            Close = 2
        }
        #endregion

        #region methods
        /// <summary>
        /// Close lets ServerClient install once the other installation has ended.
        /// </summary>
        public void WaitingFinished(RunWorkerCompletedEventArgs e)
        {
            // Cancellation is checked first, so a cancelled wait is Abort even if an error is also
            // set; only a clean finish gives Close.
            if (e.Cancelled)
                Result = (int)WaitingPopUpResult.Abort;
            else if (e.Error != null)
                Result = (int)WaitingPopUpResult.Error;
            else
                Result = (int)WaitingPopUpResult.Close;

            Done();
        }
        #endregion

        #region UI handlers
        /// <summary>
        /// The cancelled wait ends the pop-up through WaitingFinished.
        /// </summary>
        private void BtnAbort_Click(object sender, RoutedEventArgs e)
        {
            Controller.CancelWaiting();
        }
        #endregion

    }
}
