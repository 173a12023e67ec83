/*
 * Starts the desktop client: it sets TLS 1.2 and turns off Expect: 100-continue for web requests,
 * installs the shared resource palette, then loops between the login window and the main desk
 * window, both shown modally. Each pass of the loop creates a fresh Api and disposes it when the
 * pass ends. After a restart launched with an update ticket, the login window signals readiness
 * once it first renders. Any exception that escapes ends the run with a single error message box.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace Aldalix
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                Application app = new Application();
                // With the default mode, closing the login window, the only open window, would
                // shut the application down before the desk could open.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Theme();
                bool again;
                do
                {
                    again = false;
                    using (Api api = new Api())
                    {
                        Login login = new Login(api);
                        app.MainWindow = login.W;
                        // A launch of the form --updated <ticket> is handled once; args is
                        // replaced with an empty array so later passes of the loop skip the
                        // handshake.
                        if (args.Length == 2 && args[0] == "--updated")
                        {
                            string ticket = args[1];
                            args = new string[0];
                            EventHandler ready = null;
                            // The handler unsubscribes itself so it runs only on the first render.
                            // If signalling fails, the login window closes, ShowDialog returns
                            // non-true and the loop breaks into shutdown.
                            ready = delegate
                            {
                                login.W.ContentRendered -= ready;
                                if (!WindowsUpdate.SignalReady(ticket))
                                    login.W.Close();
                                else
                                    login.T("Guide").Text = "已更新至 " + WindowsUpdate.Current + "，请重新登录。";
                            };
                            login.W.ContentRendered += ready;
                        }
                        login.W.ContentRendered += delegate { WindowsUpdate.AdoptInstalledLinks(); };
                        // Cancelling or closing the login window leaves the loop; the using block
                        // still disposes the Api.
                        if (login.W.ShowDialog() != true) break;
                        Desk desk = new Desk(api, login.User);
                        app.MainWindow = desk.W;
                        desk.W.ShowDialog();
                        // The desk decides whether another login pass follows.
                        again = desk.Again;
                    }
                }
                while (again);
                app.Shutdown();
            }
            catch (Exception)
            {
                MessageBox.Show("「ICHNAIA」无法继续运行。请重新打开，若有未确认的扫码请先查看流水。",
                    "ICHNAIA · 扫码溯源", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        internal static object Load(string name)
        {
            // The name gets .xaml appended before lookup, so Load("Palette") reads the manifest
            // resource named Palette.xaml.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".xaml"))
                return XamlReader.Load(s);
        }

        private static BitmapImage Embedded(string resource)
        {
            BitmapImage image = new BitmapImage();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, which lets the stream be disposed
                // right after. Freeze makes the image immutable, so it can be shared.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = s;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        internal static void Theme()
        {
            // Theme must run before any Window call, because Window reads the Logo resource from
            // Application.Current.Resources.
            ResourceDictionary palette = (ResourceDictionary)Load("Palette");
            palette.Add("ScanHero", Embedded("Aldalix.scan.png"));
            palette.Add("Logo", Embedded("Ichnaia.icon.png"));
            palette.Add("BrandMark", Embedded("Ichnaia.mark.png"));
            Application.Current.Resources = palette;
        }

        internal static Window Window(string name)
        {
            Window w = (Window)Load(name);
            // Limits are clamped to the work area. A window with MinWidth 1200 on a
            // 1024-pixel-wide work area gets MinWidth 1024 and MaxWidth 1024.
            w.MinWidth = Math.Min(w.MinWidth, SystemParameters.WorkArea.Width);
            w.MinHeight = Math.Min(w.MinHeight, SystemParameters.WorkArea.Height);
            w.MaxWidth = SystemParameters.WorkArea.Width;
            w.MaxHeight = SystemParameters.WorkArea.Height;
            w.Icon = (ImageSource)Application.Current.FindResource("Logo");
            return w;
        }

        /// <summary>
        /// Shows a notice to the user as an informational message box owned by the given window.
        /// </summary>
        internal static void Inform(Window w, string message)
        {
            MessageBox.Show(w, message, "ICHNAIA · 扫码溯源", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
