/*
 * Announces the latest free update with three choices and stores the chosen UpdatePopUpResult in
 * Result before closing. The description names the product and the version of
 * Controller.LatestFreeUpdate.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for UpdatePopUp.xaml
    /// </summary>
    public partial class UpdatePopUp : PopUp
    {
        #region constructor
        public UpdatePopUp(Controller.ServerClient controller)
                : base(controller)
        {
            InitializeComponent();
            Title = DranoNia.AutoUpdate.Resources.PopUps.UpdatePopUp.txtTitle;
            btnDownloadAndInstall.Content = DranoNia.AutoUpdate.Resources.PopUps.UpdatePopUp.txtDownloadAndInstall;
            btnRemindMeLater.Content = DranoNia.AutoUpdate.Resources.PopUps.UpdatePopUp.txtRemindMeLater;
            btnShowMore.Content = DranoNia.AutoUpdate.Resources.PopUps.UpdatePopUp.txtShowMore;

            // If LatestFreeUpdate is null or the format fails, the error is logged and the
            // description stays empty; the buttons keep the texts they were given above.
            try
            {
                tbDescription.Text = string.Format(DranoNia.AutoUpdate.Resources.PopUps.UpdatePopUp.txtDescription, Controller.ProductName, Controller.LatestFreeUpdate.VersionNumber);
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }
        #endregion

        #region enum
        /// <summary>
        /// The numbering differs from the other dialogs: DownloadAndInstall is 0 here but 1 in
        /// FreeUpdateDialogResult, so Result has to be read against this enum.
        /// </summary>
        public enum UpdatePopUpResult
        {
            DownloadAndInstall = 0,
            RemindMeLater = 1,
            ShowMore = 2
        }
        #endregion

        #region UI handlers
        private void BtnDownloadAndInstall_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)UpdatePopUpResult.DownloadAndInstall;
            Done();
        }
        private void BtnRemindMeLater_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)UpdatePopUpResult.RemindMeLater;
            Done();
        }
        private void BtnShowMore_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)UpdatePopUpResult.ShowMore;
            Done();
        }
        #endregion

    }
}
