/*
 * Shows a given message and title with one OK button; the button sets Result to Ok (0) and closes,
 * while closing the window any other way leaves Result at -1.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for InfoPopUp.xaml
    /// </summary>
    public partial class InfoPopUp : PopUp
    {
        #region constructor
        public InfoPopUp(Controller.ServerClient controller, string message, string title)
                : base(controller)
        {
            InitializeComponent();
            Title = title;
            tbMessage.Text = message;
            btnOk.Content = DranoNia.AutoUpdate.Resources.PopUps.InfoPopUp.txtOk;
        }
        #endregion

        #region enum
        public enum InfoPopUpResult
        {
            Ok = 0
        }
        #endregion

        #region UI handlers
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)InfoPopUpResult.Ok;
            Done();
        }
        #endregion

    }
}
