/*
 * Offers the releases in Controller.PaidUpdates with a buy choice and stores the chosen
 * PaidUpdateDialogResult in Result before closing. The description takes the product name and the
 * formatted MaintenanceEnd date, and each release becomes one list line.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for PaidUpdateDialog.xaml
    /// </summary>
    public partial class PaidUpdateDialog : PopUp
    {
        #region constructor
        public PaidUpdateDialog(Controller.ServerClient controller)
                : base(controller)
        {
            InitializeComponent();
            Title = DranoNia.AutoUpdate.Resources.PopUps.PaidUpdateDialog.txtTitle;
            btnSkipThisVersion.Content = DranoNia.AutoUpdate.Resources.PopUps.PaidUpdateDialog.txtSkipThisVersion;
            btnBuyNow.Content = DranoNia.AutoUpdate.Resources.PopUps.PaidUpdateDialog.txtBuyNow;
            btnRemindMeLater.Content = DranoNia.AutoUpdate.Resources.PopUps.PaidUpdateDialog.txtRemindMeLater;

            // A failing format or date parse is logged; the description or any releases after the
            // failure stay unfilled, and the constructor still completes.
            try
            {
                tbDescription.Text = string.Format(DranoNia.AutoUpdate.Resources.PopUps.PaidUpdateDialog.txtDescription, Controller.ProductName, Controller.MaintenanceEnd.ToShortDateString());

                // CreationTime is parsed with DateTime.Parse under the current culture and shown
                // as a short date; VersionNumber is shown as sent.
                foreach (Model.Release lRelease in Controller.PaidUpdates)
                    lbReleases.Items.Add(string.Format(DranoNia.AutoUpdate.Resources.PopUps.PaidUpdateDialog.txtRelease, lRelease.VersionNumber, System.DateTime.Parse(lRelease.CreationTime).ToShortDateString()));
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }
        #endregion

        #region enum
        /// <summary>
        /// These numbers are what Result carries; BuyNow is 1, the same value as DownloadAndInstall
        /// in FreeUpdateDialogResult.
        /// </summary>
        public enum PaidUpdateDialogResult
        {
            SkipThisVersion = 0,
            BuyNow = 1,
            RemindMeLater = 2
        }
        #endregion

        #region UI handlers
        private void BtnSkipThisVersion_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)PaidUpdateDialogResult.SkipThisVersion;
            Done();
        }
        private void BtnBuyNow_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)PaidUpdateDialogResult.BuyNow;
            Done();
        }
        private void BtnRemindMeLater_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)PaidUpdateDialogResult.RemindMeLater;
            Done();
        }
        #endregion

    }
}
