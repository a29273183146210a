/*
 * Base window of the update pop-ups. It sizes and centres the window, sets three theme brushes
 * from the product's Office application and merges the shared styles. When a window handle is
 * given, it makes the host window its owner. Derived windows record a choice in Result and call
 * Done to close; Result stays -1 when no choice was made.
 */
namespace DranoNia.AutoUpdate.View
{
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media;
    using static DranoNia.AutoUpdate.Controller.ServerClient;

    /// <summary>
    /// The window that every pop-up and dialog derives from.
    /// </summary>
    public class PopUp : Window
    {
        #region properties
        private Controller.ServerClient m_controller = null;
        /// <summary>
        /// Stays -1 until a choice ends the pop-up; the dialogs read -1 as closed without a choice.
        /// </summary>
        private int m_result = -1;

        public Controller.ServerClient Controller
        {
            get
            {
                return m_controller;
            }
        }

        public int Result
        {
            get
            {
                return m_result;
            }
            set
            {
                m_result = value;
            }
        }
        #endregion

        #region constructor
        public PopUp(Controller.ServerClient controller)
        {
            m_controller = controller;
            // The width is fixed at 360 and the height follows the content, so longer texts make
            // the window grow only downwards.
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            try
            {
                // The theme colours are in place before the derived class's InitializeComponent,
                // in the colour of the product's Office application; the buttons' style reads them.
                Color lMainThemeColor = GetThemeColor(controller.ProductOfficeApplication);
                Resources["MainThemeColor"] = new SolidColorBrush(lMainThemeColor);
                // The hover and pressed colours are the main colour scaled down; for example,
                // Excel's 0x21,0x73,0x46 at 0.85 becomes 0x1C,0x61,0x3B.
                Resources["MouseOverThemeColor"] = new SolidColorBrush(Darken(lMainThemeColor, 0.85));
                Resources["PressedThemeColor"] = new SolidColorBrush(Darken(lMainThemeColor, 0.7));
                Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri("/DranoNia.AutoUpdate;component/View/PopUpStyles.xaml", UriKind.Relative)));

                // The host application's window owns the pop-up, where one is running.
                IntPtr lWindowHandle = controller.WindowHandle;
                // With no handle the window stays centred on the screen; with one it is centred on
                // its owner and kept above it.
                if (lWindowHandle != IntPtr.Zero)
                {
                    new WindowInteropHelper(this).Owner = lWindowHandle;
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
            catch (Exception lException)
            {
                // A failure here is only logged, so the pop-up still opens, possibly without its
                // styles or its owner.
                controller.Logger.Error(lException);
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// Ends the pop-up; ServerClient reads Result in its Closed handler.
        /// </summary>
        protected void Done()
        {
            try
            {
                // Each derived handler sets Result before calling Done, because Close raises
                // Closed while it runs.
                Close();
            }
            catch (Exception lException)
            {
                Controller.Logger.Error(lException);
            }
        }

        private static Color Darken(Color color, double factor)
        {
            // Each channel is multiplied by the factor and truncated by the byte cast; FromRgb
            // makes the result fully opaque.
            return Color.FromRgb((byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor));
        }

        private static Color GetThemeColor(OfficeApplicationNames officeApplication)
        {
            switch (officeApplication)
            {
                case OfficeApplicationNames.Access:
                    return Color.FromRgb(0xA4, 0x37, 0x3A);
                case OfficeApplicationNames.Excel:
                    return Color.FromRgb(0x21, 0x73, 0x46);
                case OfficeApplicationNames.Outlook:
                    return Color.FromRgb(0x00, 0x72, 0xC6);
                case OfficeApplicationNames.PowerPoint:
                    return Color.FromRgb(0xB7, 0x47, 0x2A);
                case OfficeApplicationNames.Word:
                    return Color.FromRgb(0x2B, 0x57, 0x9A);
                case OfficeApplicationNames.Office:
                    return Color.FromRgb(0xD8, 0x3B, 0x01);
                // Any value besides the named Office applications gets a neutral grey.
                default:
                    return Color.FromRgb(0x50, 0x50, 0x50);
            }
        }
        #endregion
    }
}
