/*
 * Shows a given message and title with one OK button; the button sets Result to Ok (0) and closes,
 * while closing the window any other way leaves Result at -1.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for ErrorPopUp.xaml
    /// </summary>
    public partial class ErrorPopUp : PopUp
    {
        #region constructor
        public ErrorPopUp(Controller.ServerClient controller, string message, string title)
                : base(controller)
        {
            InitializeComponent();
            Title = title;
            tbMessage.Text = message;
            btnOk.Content = DranoNia.AutoUpdate.Resources.PopUps.ErrorPopUp.txtOk;
        }
        #endregion

        #region enum
        public enum ErrorPopUpResult
        {
            Ok = 0
        }
        #endregion

        #region UI handlers
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = (int)ErrorPopUpResult.Ok;
            Done();
        }
        #endregion

    }
}
