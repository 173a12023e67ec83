/*
 * Drives the sign-in window through three modes that share one form: 0 signs in, 1 registers a new
 * shop with an invite code, and 2 forces a password change after a login reply sets mustChange.
 * Send validates the input for the current mode and calls the Api. It then either stores User and
 * closes the dialog with a true result, or switches mode and shows a message. A waiting flag
 * blocks re-entry while a request is outstanding and is also reported to the tray control. The
 * peek button shows the password in plain text only while pressed.
 */
using System;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Aldalix
{
    internal sealed class Login : View
    {
        /// <summary>
        /// Holds the login reply once authentication succeeds; Program passes it on to Desk.
        /// </summary>
        internal object User;
        internal readonly Tray TrayControl;
        /// <summary>
        /// 0 login, 1 invite registration, 2 forced password change. Only SetMode assigns it.
        /// </summary>
        private int mode;
        private bool waiting;

        internal Login(Api api) : base(api, "Login")
        {
            T("Version").Text = "Windows  " + WindowsUpdate.Current;
            // The tray control gets a callback that reports whether no request is pending.
            TrayControl = new Tray(W, B("ToTray"), delegate { return !waiting; });
            PasswordBox entry = V<PasswordBox>("Pass");
            Button peek = B("Peek");
            Action hide = delegate
            {
                Show("PassReveal", false);
                T("ClearPreview").Text = "";
            };
            Action caps = delegate { Show("Caps", System.Windows.Input.Keyboard.IsKeyToggled(System.Windows.Input.Key.Capital)); };
            entry.PasswordChanged += delegate
            {
                hide();
                // Only the SecureString's length is read, to toggle the placeholder hint, and it
                // is disposed right after.
                using (SecureString typed = entry.SecurePassword)
                    Show("PassHint", typed.Length == 0);
            };
            peek.PreviewMouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                // Capturing the mouse keeps the release event on this button even if the pointer
                // drags off. If capture fails, the password is not revealed.
                if (waiting || !entry.IsEnabled || !peek.CaptureMouse()) return;
                T("ClearPreview").Text = entry.Password;
                Show("PassReveal", true);
                args.Handled = true;
            };
            // Every way a press can end clears the revealed text: release, lost capture, leaving
            // the button, the window deactivating or closing.
            peek.PreviewMouseLeftButtonUp += delegate { hide(); peek.ReleaseMouseCapture(); };
            peek.LostMouseCapture += delegate { hide(); };
            peek.MouseLeave += delegate { hide(); peek.ReleaseMouseCapture(); };
            W.Deactivated += delegate { hide(); peek.ReleaseMouseCapture(); };
            W.Closed += delegate { hide(); };
            W.Activated += delegate { caps(); };
            W.PreviewKeyUp += delegate { caps(); };
            W.ContentRendered += delegate
            {
                F("Account").Focus();
                caps();
            };
            // When UpdateWindow.Run returns true, the window closes without a dialog result, so
            // Program leaves its loop.
            B("Release").Click += delegate { if (!waiting && UpdateWindow.Run(W)) W.Close(); };
            B("Submit").Click += async delegate { await Send(); };
            B("Toggle").Click += async delegate
            {
                if (waiting) return;
                // Leaving the forced-change mode first asks the server to log out. A failed logout
                // is ignored, so the user can still return to the form.
                if (mode == 2)
                {
                    waiting = true;
                    try { await api.Call("logout", new { }); }
                    catch (Exception) { }
                    finally { waiting = false; }
                }
                // The window may have closed during the await; in that case the switch is skipped.
                // From mode 2 the toggle returns to mode 0.
                if (W.IsVisible) SetMode(mode == 0 ? 1 : 0);
            };
        }

        /// <summary>
        /// Resets labels, visibility and button text for the new mode. It clears the invite and all
        /// three password boxes, so no password carries over between modes. The account is cleared
        /// only when entering registration, and in mode 2 it stays read-only with the account that
        /// just logged in.
        /// </summary>
        private void SetMode(int next)
        {
            mode = next;
            Show("Release", mode == 0);
            T("Error").Text = "";
            T("Error").Foreground = (Brush)Application.Current.FindResource("Bad");
            T("Headline").Text = mode == 0 ? "账号登录" : mode == 1 ? "邀请码注册" : "首次登录请改密";
            T("Headline").FontSize = mode == 0 ? 27 : 22;
            T("Guide").Text = mode == 0 ? "管理员直接登录，员工输入「管理员账号/子账号」"
                              : mode == 1 ? "新店拥有独立库存。店员请联系本店管理员创建子账号。"
                              : "请设置 10 至 128 位新密码，再重新登录。";
            T("Guide").Margin = new Thickness(0, 9, 0, mode == 1 ? 12 : 28);
            T("PassLabel").Text = mode == 2 ? "当前密码" : "密码";
            T("PassHint").Text = mode == 1 ? "10 至 128 个字符" : "请输入密码";
            F("Account").IsReadOnly = mode == 2;
            Show("InviteGroup", mode == 1);
            F("Invite").Clear();
            T("AccountLabel").Text = mode == 1 ? "新管理员账号" : "账号";
            if (mode == 1) F("Account").Clear();
            foreach (string box in new[] { "Pass", "NewPass", "Confirm" })
                V<PasswordBox>(box).Clear();
            Show("NewPassGroup", mode == 2);
            // Confirm appears in modes 1 and 2. In mode 1 it repeats Pass; in mode 2 it repeats
            // NewPass.
            Show("ConfirmGroup", mode != 0);
            B("Submit").Content = mode == 0 ? "登录" : mode == 1 ? "注册独立账号" : "确认改密";
            B("Toggle").Content = mode == 0 ? "邀请码注册" : "返回登录";
            if (mode == 2) V<PasswordBox>("Pass").Focus();
            else if (mode == 1) F("Invite").Focus();
            else F("Account").Focus();
        }
        internal async Task Send()
        {
            if (waiting) return;
            // Set only after a successful registration, so the finally block moves focus to the
            // password box.
            bool entered = false;
            waiting = true;
            // Ends any peek in progress. Every input stays disabled until the finally block
            // re-enables it, even on early returns.
            B("Peek").ReleaseMouseCapture();
            B("ToTray").IsEnabled = B("Release").IsEnabled = B("Submit").IsEnabled = B("Toggle").IsEnabled = false;
            F("Account").IsEnabled = F("Invite").IsEnabled = false;
            foreach (string box in new[] { "Pass", "NewPass", "Confirm" })
                V<PasswordBox>(box).IsEnabled = false;
            T("Error").Text = "";
            try
            {
                T("Error").Foreground = (Brush)Application.Current.FindResource("Bad");
                string account = F("Account").Text.Trim();
                string password = V<PasswordBox>("Pass").Password;
                string replacement = V<PasswordBox>("NewPass").Password;
                string confirmation = V<PasswordBox>("Confirm").Password;
                if (account.Length == 0 || password.Length == 0)
                    throw new Failure("请填写账号和密码。");
                // Mode 2 compares Confirm with NewPass and mode 1 compares it with Pass. An empty
                // Confirm fails in both modes.
                if (mode != 0 && (confirmation.Length == 0 || confirmation != (mode == 2 ? replacement : password)))
                    throw new Failure("两次输入的密码不一致。");
                if (mode == 1)
                {
                    // Spaces and hyphens are removed and letters are uppercased, so
                    // abcd-efgh-ijkl-mnop-qrst becomes ABCDEFGHIJKLMNOPQRST and passes the
                    // 20-character check.
                    string invite = Regex.Replace(F("Invite").Text, "[\\s-]", "").ToUpperInvariant();
                    if (!Regex.IsMatch(invite, "\\A[A-Z0-9]{20}\\z"))
                        throw new Failure("请填写完整的 20 位邀请码。");
                    if (account.Contains("/") || account.Contains("／"))
                        throw new Failure("请填写新管理员账号，无需添加其他账号前缀。");
                    // Counts Unicode code points, since UTF-32 uses four bytes each. A password of
                    // 12 UTF-16 units holding two surrogate pairs counts as 10.
                    int bytes = System.Text.Encoding.UTF32.GetByteCount(password) / 4;
                    if (bytes < 10 || bytes > 128 || string.IsNullOrWhiteSpace(password))
                        throw new Failure("密码须为 10 至 128 个字符，不能全为空白。");
                    // Registration is attempted only when the features reply has
                    // inviteRegistration set to a JSON true.
                    object features = await api.Call("features");
                    if (!J.Flag(features, "inviteRegistration"))
                        throw new Failure("请先更新服务器，再使用邀请码注册。");
                    object result = await api.Call("register", new { account, password, inviteCode = invite });
                    // The window may have closed during the awaits, so nothing further touches it.
                    if (!W.IsVisible) return;
                    // A reply without ok true or without a non-blank account is reported as an
                    // error that tells the user to check by signing in with the new account.
                    if (!J.Flag(result, "ok") || string.IsNullOrWhiteSpace(J.Text(result, "account")))
                        throw new Failure("请先尝试使用新账号登录，核实注册结果。");
                    entered = true;
                    // SetMode clears the form, so the returned account and the success colour and
                    // text are written after it.
                    SetMode(0);
                    F("Account").Text = J.Text(result, "account");
                    T("Error").Foreground = (Brush)Application.Current.FindResource("Good");
                    T("Error").Text = "注册成功，请输入密码登录新店。";
                    return;
                }
                // Mode 2 sends the current and the new password. No length check on the new
                // password happens here, unlike in registration. On success, the code below
                // returns to login mode with a success message.
                if (mode == 2)
                    await api.Call("password", new { currentPassword = password, newPassword = replacement });
                else
                {
                    object result = await api.Call("login", new { account, password });
                    if (!W.IsVisible) return;
                    if (!J.Flag(result, "authenticated")) throw new Failure("未登录成功。");
                    // A login that must change its password stays in this window in mode 2, with
                    // the account field locked.
                    if (J.Flag(result, "mustChange"))
                    {
                        SetMode(2);
                        return;
                    }
                    // The password box is cleared before setting DialogResult closes the window.
                    V<PasswordBox>("Pass").Clear();
                    User = result;
                    W.DialogResult = true;
                    return;
                }
                if (!W.IsVisible) return;
                SetMode(0);
                T("Error").Foreground = (Brush)Application.Current.FindResource("Good");
                T("Error").Text = "改密成功，请用新密码登录。";
            }
            catch (Failure failure)
            {
                T("Error").Foreground = (Brush)Application.Current.FindResource("Bad");
                // A 401 while changing the password drops back to login mode. The message is
                // written after SetMode, which would otherwise clear it.
                if (failure.Status == 401 && mode == 2) SetMode(0);
                T("Error").Text = failure.Message;
            }
            finally
            {
                waiting = false;
                F("Account").IsEnabled = F("Invite").IsEnabled = true;
                B("ToTray").IsEnabled = B("Release").IsEnabled = B("Submit").IsEnabled = B("Toggle").IsEnabled = true;
                foreach (string box in new[] { "Pass", "NewPass", "Confirm" })
                    V<PasswordBox>(box).IsEnabled = true;
                // Focus returns to the password box only while the window is open, and only in
                // mode 2 or after a registration.
                if (W.IsVisible && (mode == 2 || entered))
                    V<PasswordBox>("Pass").Focus();
            }
        }
    }
}
