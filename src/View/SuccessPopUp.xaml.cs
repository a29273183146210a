/*
 * Shows a success pop-up whose description depends on the controller's product and Office
 * application, and which closes itself after a countdown. The constructor prepares a one-second
 * timer and the description text. When the content is first rendered, the close button shows the
 * countdown and the timer starts. Each tick lowers the counter until it reaches zero, then sets
 * the Close result and calls Done. Moving the mouse over the pop-up stops the countdown, leaving
 * the user to close it with the button.
 */
namespace DranoNia.AutoUpdate.View
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using static DranoNia.AutoUpdate.Controller.ServerClient;

    /// <summary>
    /// Interaction logic for SuccessPopUp.xaml
    /// </summary>
    public partial class SuccessPopUp : PopUp
    {
        #region properties
        /// <summary>
        /// Created in the constructor but only started once content is rendered, so the countdown
        /// starts when the pop-up is visible.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_autoClose = null;
        /// <summary>
        /// Seconds left before the pop-up closes itself; shown in brackets on the close button.
        /// </summary>
        private int m_autoCloseCounter = 5;
        #endregion

        #region constructor
        public SuccessPopUp(Controller.ServerClient controller)
                : base(controller)
        {
            // we save the theme colors that are set before the component is loaded
            var lMainThemeColor = (SolidColorBrush)Resources["MainThemeColor"];
            var lMouseOverThemeColor = (SolidColorBrush)Resources["MouseOverThemeColor"];
            var lPressedThemeColor = (SolidColorBrush)Resources["PressedThemeColor"];
            InitializeComponent();
            // Writing the saved brushes back after InitializeComponent keeps the earlier colors in
            // place of any the XAML sets under the same keys.
            Resources["MainThemeColor"] = lMainThemeColor;
            Resources["MouseOverThemeColor"] = lMouseOverThemeColor;
            Resources["PressedThemeColor"] = lPressedThemeColor;

            m_autoClose = new System.Windows.Threading.DispatcherTimer();
            m_autoClose.Tick += AutoClose_Tick;
            // One tick per second, so each tick removes one second from the countdown.
            m_autoClose.Interval = new System.TimeSpan(0, 0, 1);


            // None inserts the product name, Office uses a text with no arguments, and any other
            // value inserts the enum member's name.
            if (Controller.ProductOfficeApplication == OfficeApplicationNames.None)
            {
                tbDescription.Text = string.Format(DranoNia.AutoUpdate.Resources.PopUps.SuccessPopUp.txtDescriptionNone, Controller.ProductName);
            }
            else if (Controller.ProductOfficeApplication == OfficeApplicationNames.Office)
            {
                tbDescription.Text = string.Format(DranoNia.AutoUpdate.Resources.PopUps.SuccessPopUp.txtDescriptionOffice);
            }
            else
            {
                tbDescription.Text = string.Format(DranoNia.AutoUpdate.Resources.PopUps.SuccessPopUp.txtDescription,
                    System.Enum.GetName(typeof(OfficeApplicationNames), Controller.ProductOfficeApplication));
            }

        }
        #endregion

        #region enum
        public enum SuccessPopUpResult
        {
            /// <summary>
            /// The pop-up's only outcome, whether closed by the button or by the countdown.
            /// </summary>
            Close = 0
        }
        #endregion


        #region UI handlers        
        private void AutoClose_Tick(object sender, System.EventArgs e)
        {
            try
            {
                // Stopping first means no further tick can fire while this one runs; the timer is
                // restarted only while time remains.
                m_autoClose.Stop();
                m_autoCloseCounter--;
                // From 5, the first tick shows "(4)" and the fifth reaches 0 and closes, about
                // five seconds after rendering.
                if (m_autoCloseCounter > 0)
                {
                    btnClose.Content = DranoNia.AutoUpdate.Resources.PopUps.SuccessPopUp.txtClose + " (" + m_autoCloseCounter.ToString() + ")";
                    m_autoClose.Start();
                }
                else
                {
                    Result = (int)SuccessPopUpResult.Close; // set by default close (do nothing)
                    Done();
                }
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // set by default close (do nothing)
                Result = (int)SuccessPopUpResult.Close;
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
            finally
            {
                // Placed in finally so the pop-up still closes if setting the result throws.
                Done();
            }
        }
        private void PopUp_ContentRendered(object sender, System.EventArgs e)
        {
            try
            {
                btnClose.Content = DranoNia.AutoUpdate.Resources.PopUps.SuccessPopUp.txtClose + " (" + m_autoCloseCounter.ToString() + ")";
                // The button shows the full count, 5, before the first tick lowers it.
                m_autoClose.Start();
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }
        private void PopUp_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // Removing the bracketed count shows the user that the pop-up will no longer close
                // by itself.
                m_autoClose.Stop();
                btnClose.Content = DranoNia.AutoUpdate.Resources.PopUps.SuccessPopUp.txtClose;
            }
            catch (System.Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }
        #endregion

    }
}
