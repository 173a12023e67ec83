/*
 * Shows a modal update dialog that runs one update check once its content is rendered, shows
 * progress through Report, and ends with a success, failure or up-to-date state. Run allows only
 * one dialog at a time through a static flag. While Check runs, active makes the Closing handler
 * refuse to close and cancel the shared stop token instead, unless installing has begun. Check
 * clears active before finishing, so the dialog can then be closed.
 */
namespace Aldalix
{
    using System;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 检测更新窗口。打开就查一次；发现新版直接下载并自动重启到新程序，
    /// 同版本或服务器不可达时给出明确说明。
    /// </summary>
    internal sealed class UpdateWindow : View
    {
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        private static bool open;

        private UpdateWindow(Window owner)
            : base(null, "UpdateWindow")
        {
            W.Owner = owner;
            T("Version").Text = "当前版本  " + WindowsUpdate.Current;

            // While a check runs, every close attempt is refused; before installing, it also
            // disables the button and cancels stop, and Check closes the dialog once the awaited
            // run returns.
            W.Closing += (s, e) =>
            {
                if (!active) return;
                e.Cancel = true;
                if (!installing)
                {
                    B("Dismiss").IsEnabled = false;
                    T("Heading").Text = "正在取消";
                    stop.Cancel();
                }
            };
            B("Dismiss").Click += (s, e) => W.Close();
            W.ContentRendered += async (s, e) => await Check();
        }

        /// <summary>同一时刻只允许一个检测更新窗口，避免重复点击叠出多个。</summary>
        internal static bool Run(Window owner)
        {
            // The flag is cleared in finally, so an exception from the dialog does not block later
            // dialogs; only a dialog result of true returns true.
            if (open) return false;
            open = true;
            try
            {
                var view = new UpdateWindow(owner);
                try
                {
                    return view.W.ShowDialog() == true;
                }
                finally { view.stop.Dispose(); }
            }
            finally { open = false; }
        }

        /// <summary>是否正在检测或下载；Esc 和关闭按钮不能绕过这个状态退出。</summary>
        private bool active;

        /// <summary>下载和替换都不能取消，否则客户机可能保留半个程序。</summary>
        private bool installing;

        private void Report(string label, int percent)
        {
            // Percent -2 marks the install phase, which cannot be cancelled, and hides the button;
            // any negative percent shows an indeterminate bar.
            installing = percent == -2;
            var bar = V<ProgressBar>("Progress");
            bar.IsIndeterminate = percent < 0;
            if (percent >= 0) bar.Value = percent;
            // The number shows only from 1 to 99, so label "x" with 42 reads "x   42%", while 0 or
            // 100 show the label alone.
            T("Heading").Text = label + (percent > 0 && percent < 100 ? "   " + percent + "%" : "");
            T("Hint").Text = installing ? "新版启动成功后会自动关闭当前窗口。" : "正在从本店服务器更新，完成后请重新登录。";
            if (installing) Show("Dismiss", false);
        }

        private async Task Check()
        {
            if (active) return;
            active = true;
            string failure = null;
            var done = false;
            // Cancelled either by the user through stop or after 100 seconds; a timeout leaves
            // stop uncancelled, so it ends as a failure message rather than a silent close.
            var limit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            try
            {
                limit.CancelAfter(TimeSpan.FromSeconds(100));
                using (var http = WindowsUpdate.Client())
                    done = await new WindowsUpdate(Report).Run(http, limit.Token);
            }
            catch (Failure e) { failure = e.Message; }
            catch (Exception) { failure = installing ? "未能启动新版，请稍后重试。当前窗口仍可使用。" : "更新未完成，请检查网络和本机可用空间后重试。"; }
            finally { active = false; limit.Dispose(); }

            if (done)
            {
                // 新版已在运行，当前程序没有理由继续占住登录本机。
                W.DialogResult = true;
                return;
            }
            if (stop.IsCancellationRequested)
            {
                // 用户在网络返回前放弃，返回后关闭窗口。
                W.Close();
                return;
            }

            Show("Dismiss", true);
            B("Dismiss").Content = "关闭";
            var bar = V<ProgressBar>("Progress");
            bar.IsIndeterminate = false;
            bar.Value = 100;
            if (failure != null)
            {
                bar.Foreground = Desk.Tone("Bad");
                T("Heading").Text = "更新未完成";
                T("Hint").Text = failure;
            }
            else
            {
                bar.Foreground = Desk.Tone("Good");
                T("Heading").Text = "已是最新版本";
                T("Hint").Text = "无需更新，可以继续使用。";
                // The user may close the dialog during this pause because active is already false,
                // hence the visibility check.
                await Task.Delay(1500);
                if (W.IsVisible) W.Close();
            }
        }
    }
}
