/*
 * Offers the releases in Controller.FreeUpdates with three choices and stores the chosen
 * FreeUpdateDialogResult in Result before closing. The constructor fills the description, the
 * maintenance line and one list entry per release. unlimitedMaintenance selects the unlimited text
 * in place of the formatted MaintenanceEnd date.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for FreeUpdateDialog.xaml
    /// </summary>
    public partial class FreeUpdateDialog : PopUp
    {
        #region constructor
        public FreeUpdateDialog(Controller.ServerClient controller, bool unlimitedMaintenance)
                : base(controller)
        {
            InitializeComponent();
            Title = DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtTitle;
            btnSkipThisVersion.Content = DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtSkipThisVersion;
            btnDownloadAndInstall.Content = DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtDownloadAndInstall;
            btnRemindMeLater.Content = DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtRemindMeLater;

            // Any failure while filling the texts, such as a CreationTime that DateTime.Parse
            // rejects, is logged and leaves the rest unfilled, and the constructor still
            // completes.
            try
            {
                tbDescription.Text = string.Format(DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtDescription, Controller.ProductName);
                tbMaintenance.Text = unlimitedMaintenance ? DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtMaintenanceUnlimited : string.Format(DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtMaintenanceEnd, Controller.MaintenanceEnd.ToShortDateString());

                // Each entry shows VersionNumber as sent and CreationTime parsed under the current
                // culture as a short date; releases after one that fails to parse are not listed.
                foreach (Model.Release lRelease in Controller.FreeUpdates)
                    lbReleases.Items.Add(string.Format(DranoNia.AutoUpdate.Resources.PopUps.FreeUpdateDialog.txtRelease, lRelease.VersionNumber, System.DateTime.Parse(lRelease.CreationTime).ToShortDateString()));
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }
        #endregion

        #region enum
        /// <summary>
        /// These numbers are what Result carries, so renumbering them changes what the closing
        /// handler reads.
        /// </summary>
        public enum FreeUpdateDialogResult
        {
            SkipThisVersion = 0,
            DownloadAndInstall = 1,
            RemindMeLater = 2
        }
        #endregion

        #region UI handlers
        private void BtnSkipThisVersion_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)FreeUpdateDialogResult.SkipThisVersion;
            Done();
        }
        private void BtnDownloadAndInstall_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)FreeUpdateDialogResult.DownloadAndInstall;
            Done();
        }
        private void BtnRemindMeLater_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)FreeUpdateDialogResult.RemindMeLater;
            Done();
        }
        #endregion

    }
}
