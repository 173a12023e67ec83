/*
 * Runs a WPF dialog that reads, saves, replaces or removes the store's AI key and can submit one
 * review request, all through the injected call delegate. Each button funnels into Send, which
 * sets the busy and changing flags, awaits the delegate, and hands the response to State for key
 * actions or to Result for reviews. Render and Buttons turn the shared flags into visibility and
 * enabled states. A finished review or a closed window makes every later Send return without
 * calling out.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Aldalix
{
    internal sealed class AiDialog : View
    {
        /// <summary>
        /// Takes an action name and a payload and returns the response. Failures are expected to
        /// surface as thrown exceptions, which Send sorts into Failure or other exceptions.
        /// </summary>
        private readonly Func<string, object, Task<object>> call;
        /// <summary>
        /// Builds the review payload. When it is null the dialog only manages the key, and the
        /// Instructions panel replaces the notice card and Submit button.
        /// </summary>
        private readonly Func<object> request;
        private readonly PasswordBox key;
        private readonly CheckBox consent;
        /// <summary>
        /// known means a status response has been read. changing is set only while a save or remove
        /// is in flight, and it blocks closing. finished, once set by a review, is never cleared.
        /// </summary>
        private bool known, configured, editing, removing, busy, finished, changing, closed;

        /// <summary>
        /// The payload is built fresh each time the delegate is invoked. It always carries consent
        /// = true because Submit only fires once the consent box is checked.
        /// </summary>
        internal static Func<object> ReturnRequest(string raw, string order)
        {
            return () => new { kind = "return", raw, order, consent = true };
        }

        internal AiDialog(Window owner, Func<string, object, Task<object>> send, string kind = "", Func<object> review = null)
            : base(null, "AiDialog")
        {
            W.Owner = owner;
            call = send;
            request = review;
            bool erp = kind == "erp", batch = kind == "batch";
            // Without a review request, the dialog is given a fixed height of its own.
            if (review == null) W.Height = 692;
            T("Title").Text = "DeepSeek  ·  " + (review == null ? "本店 AI 复核" : erp ? "对接模板复核" : batch ? "复核本批" : "退货复核");
            T("Scope").Text = batch
                ? "本店服务器只将业务类别、异常类型及数量发送给 DeepSeek。不会发送品名，也不会自动登记或改变本批状态。建议中的编号对应清单里的不同码。"
                : erp
                ? "本店服务器只将软件类别、入库或出库方向、示例字段对应和清单勾选发送给 DeepSeek。不会连接进销存软件。"
                : "本店服务器通过本次原码和订单号查账。仅将风险类别、次数、数量、是否填写订单号及匹配情况等脱敏摘要发送给 DeepSeek。";
            key = V<PasswordBox>("Key");
            consent = V<CheckBox>("Consent");
            key.PasswordChanged += (s, e) => Buttons();
            consent.Checked += (s, e) => Buttons();
            consent.Unchecked += (s, e) => Buttons();
            B("Replace").Click += (s, e) => { if (!busy && configured) { Mode(true, false); key.Focus(); } };
            B("Remove").Click += (s, e) => { if (!busy && configured) Mode(false, true); };
            B("CancelReplace").Click += (s, e) => Mode(false, false);
            B("CancelRemove").Click += (s, e) => Mode(false, false);
            B("Save").Click += async (s, e) => { if (editing && B("Save").IsEnabled) await Send("save"); };
            B("ConfirmRemove").Click += async (s, e) => { if (removing && configured) await Send("remove"); };
            B("Refresh").Click += async (s, e) => await Send("status");
            B("Submit").Click += async (s, e) => { if (request != null && consent.IsChecked == true && B("Submit").IsEnabled) await Send("review"); };
            // Reads the key status on load. Until that status arrives, known stays false, so Save,
            // Submit and consent stay disabled.
            W.Loaded += async (s, e) => await Send("status");
            // Cancels closing while a save or remove is pending, so its outcome is not lost.
            W.Closing += (s, e) => { if (changing) { e.Cancel = true; Feedback("请等待本次密钥操作完成。", "Muted"); } };
            // closed makes any in-flight Send skip the UI updates after its await.
            W.Closed += (s, e) => { closed = true; key.Clear(); consent.IsChecked = false; };
            Render();
        }

        private void Feedback(string message, string tone = "Muted")
        {
            T("Feedback").Text = message;
            T("Feedback").Foreground = Desk.Tone(tone);
        }

        private void Mode(bool edit, bool remove)
        {
            // Every mode switch empties the key box and unchecks consent, so nothing typed or
            // agreed to carries over into another mode.
            key.Clear();
            consent.IsChecked = false;
            editing = edit;
            removing = remove;
            Feedback(remove ? "请确认是否停用本店的 AI 复核。" : edit ? "验证通过后才会替换原密钥。" : "未更改本店设置。", "Muted");
            Render();
        }

        private void Buttons()
        {
            // The SecurePassword copy is disposed right after its length is read. Save needs a
            // non-empty entry.
            using (var secret = key.SecurePassword) B("Save").IsEnabled = known && editing && !busy && secret.Length > 0;
            B("Submit").IsEnabled = !busy && !finished && known && configured && !editing && !removing && consent.IsChecked == true;
        }

        private void Render()
        {
            var ready = known && configured && !editing && !removing;
            Show("Entry", editing);
            Show("CancelReplace", configured);
            Show("Replace", ready);
            Show("Remove", ready);
            Show("Removal", removing);
            // Refresh is hidden while removing, and while replacing an existing key, where editing
            // and configured are both true.
            Show("Refresh", !removing && (!editing || !configured));
            Show("Connection", !finished);
            Show("ResultCard", finished);
            Show("Instructions", request == null);
            Show("NoticeCard", request != null && !finished && !removing && !editing);
            Show("Submit", request != null && !finished && ready);
            B("Close").IsEnabled = !changing;
            V<Border>("Connection").IsEnabled = !busy;
            consent.IsEnabled = ready && !busy && !finished;
            B("Save").Content = configured ? "验证并更换" : "验证并保存";
            Buttons();
        }

        private void State(object response)
        {
            // A missing or non-boolean "configured" value throws, so Send's catch handles it
            // instead of guessing the state.
            if (!(J.Get(response, "configured") is bool)) throw new Failure("未能读取密钥状态，请刷新。");
            configured = J.Flag(response, "configured");
            known = true;
            // An unconfigured store opens straight into key entry.
            editing = !configured;
            removing = false;
            T("State").Text = configured ? "已配置本店密钥" : "尚未配置本店密钥";
            T("State").Foreground = Desk.Tone(configured ? "Good" : "Ink");
            T("Model").Text = J.Text(response, "model");
            Feedback(configured ? request == null ? "已就绪。仅按需发起复核。" : "请先核对发送范围。" : "请先输入本店官方 API 密钥并验证保存。", "Muted");
        }

        private Task<object> ValidateKey()
        {
            // The box is cleared before the format check, so the key is gone from the UI even when
            // the check throws.
            var value = key.Password.Trim();
            key.Clear();
            // The whole string must be "sk-" followed by 16 to 240 letters, digits, underscores or
            // hyphens. For example, "sk-" followed by 15 characters fails and throws with status
            // 400.
            if (!Regex.IsMatch(value, @"\Ask-[a-zA-Z0-9_-]{16,240}\z")) throw new Failure("密钥格式不正确。", 400);
            return call("aikey", new { key = value });
        }

        private void Result(object response)
        {
            var summary = J.Text(response, "summary");
            // Non-string and blank check entries are dropped before numbering, so the list reads
            // 1, 2, 3 with no gaps.
            var rows = J.Rows(J.Get(response, "checks")).OfType<string>().Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            if (string.IsNullOrWhiteSpace(summary)) throw new Failure("没有可用的复核建议。");
            T("Summary").Text = summary;
            var panel = V<StackPanel>("Checks");
            panel.Children.Clear();
            for (int i = 0; i < rows.Length; i++)
                panel.Children.Add(new Border { Background = Desk.Tone("FieldBg"), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(13, 9, 13, 9), Margin = new Thickness(0, 0, 0, 6),
                    Child = new TextBlock { Text = (i + 1) + "  " + rows[i], TextWrapping = TextWrapping.Wrap, LineHeight = 22 } });
            T("Attribution").Text = J.Or(J.Text(response, "model"), "DeepSeek") + "   ·   请结合原始记录人工核对。";
            // Setting finished shows the result card and makes Send ignore every later action.
            finished = true;
            Feedback("复核完成，未修改库存、批次或对接设置。", "Good");
            V<ScrollViewer>("Body").ScrollToHome();
        }

        private async Task Send(string action)
        {
            // Rejects re-entry and any call after close or after a finished review. This is the
            // only guard against overlapping requests.
            if (busy || closed || finished) return;
            bool review = action == "review", save = action == "save";
            busy = true;
            changing = save || action == "remove";
            // Consent is withdrawn before each request, so a further review needs a fresh tick.
            consent.IsChecked = false;
            Render();
            Feedback(review ? "正在请求 DeepSeek，请勿重复提交…" : save ? "正在验证本店密钥…" : changing ? "正在移除本店密钥…" : "正在读取本店配置…");
            try
            {
                Task<object> task;
                if (save) task = ValidateKey();
                else if (changing) task = call("aikey", new { remove = true });
                else if (review) task = call("aireview", request());
                else
                {
                    // A status refresh discards any partly typed key.
                    key.Clear();
                    task = call("aistatus", null);
                }
                object response = await task;
                // When the window closed during the await, the response is dropped without
                // touching the controls.
                if (closed) return;
                if (review) Result(response);
                else
                {
                    State(response);
                    if (save && configured) Feedback("密钥已验证并保存。", "Good");
                    else if (changing && !save && !configured) Feedback("本店密钥已移除。", "Good");
                }
            }
            catch (Exception ex)
            {
                if (closed) return;
                var fail = ex as Failure;
                // A non-Failure exception, or a Failure marked Uncertain whose Status is not 502,
                // counts as uncertain. For example, an Uncertain Failure with Status 502 is not
                // uncertain, so the known state survives a failed save.
                bool uncertain = fail == null || (fail.Uncertain && fail.Status != 502);
                // A failed status read, or a key change with an unknown outcome, resets to the
                // unknown state. Buttons then stay disabled until Refresh succeeds.
                if (action == "status" || (changing && uncertain))
                {
                    known = configured = editing = removing = false;
                    T("State").Text = "密钥状态待确认";
                    T("State").Foreground = Desk.Tone("Muted");
                    T("Model").Text = "";
                }
                // The save branch reads fail.Status only when the error is not uncertain, so fail
                // is non-null there. A review with an unknown outcome warns that it may already be
                // billed and is not retried.
                var tip = save ? uncertain ? "未能确认保存结果，请刷新状态。" : fail.Status == 400 ? "请使用以 sk- 开头的 DeepSeek 官方 API 密钥。" :
                    fail.Status == 429 ? "验证过于频繁，请稍后再试。" : "验证失败，请检查密钥、模型权限和服务状态。"
                    : review && uncertain ? "未收到复核结果，可能已计费。请先检查网络，系统不会自动重试。" : (fail == null ? "请求失败，请检查网络后重试。" : fail.Message);
                Feedback(tip, "Bad");
            }
            finally
            {
                // Runs even after close, so the flags never stay set, but Render is skipped once
                // the window is closed.
                changing = busy = false;
                if (!closed) Render();
            }
        }
    }
}
