/*
 * Builds a window showing MainPage, titled with the app name, each time the platform calls
 * CreateWindow.
 */
namespace TalbeZa
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new MainPage()) { Title = "TalbeZa" };
        }
    }
}
