/*
 * Collects a batch of codes, typed by a scanner gun, pasted one per line, or read from a
 * multi-code photo. BatchDialog shows a modal dialog and counts the masked input as it arrives. It
 * allows confirmation only for 1 to 100 different codes. On cancel it returns an empty array.
 * Otherwise it returns either the split text lines or, if the photo button was used, the texts of
 * the anchors read from the photo, which it also keeps in positions.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Aldalix
{
    sealed partial class Desk : View
    {
        async Task<string[]> SelectCodes()
        {
            var content = new StackPanel();
            var window = Dialog("批量扫码", content, 590);
            content.Children.Add(Label("批量" + J.Dir(mode), 22, true));
            content.Children.Add(Note(mode == "in" ? "送货客户   " + Receipt.CustomerName : "本机识别多码照片，核对每个码的位置和品规。", "#566D82", 14, false));
            var choose = ButtonOf("选择多码图片", true); choose.Height = 43;
            choose.Margin = new Thickness(0, 12, 0, 18); content.Children.Add(choose);
            var divider = new Border { Height = 1, Background = Color("#DFE7EF"), Margin = new Thickness(0, 0, 0, 14) };
            content.Children.Add(divider);
            content.Children.Add(Label("使用扫码枪连扫，或粘贴每行一个的原码", 15, true));
            var text = new TextBox
            {
                AcceptsReturn = true, AcceptsTab = true, Height = 105, MaxLength = 105000,
                TextWrapping = TextWrapping.NoWrap, VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden, Name = "GunGroup"
            };
            // Turns off the input method editor so scanner keystrokes reach the box unchanged.
            // MaskInput keeps the code values hidden.
            InputMethod.SetIsInputMethodEnabled(text, false);
            MaskInput(text);
            var input = new Grid(); input.Children.Add(text);
            var receivedText = Note("点这里开始连扫或粘贴，码值已隐藏", "#566D82", 14, false);
            // The status label lies over the text box. Turning off hit testing lets clicks reach
            // the box underneath.
            receivedText.Name = "Received"; receivedText.IsHitTestVisible = false;
            receivedText.Margin = new Thickness(16, 0, 102, 0); receivedText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            input.Children.Add(receivedText);
            var clear = ButtonOf("清空", false); clear.Margin = new Thickness(0, 0, 14, 0);
            clear.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            clear.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            clear.Visibility = Visibility.Collapsed;
            clear.Click += delegate { text.Clear(); text.Focus(); };
            input.Children.Add(clear);
            content.Children.Add(input);
            var info = Label("每组最多 100 个不同原码", 13, false); info.Foreground = Color("#566D82"); content.Children.Add(info);
            var fromText = ButtonOf("核对本组", true); fromText.Name = "GunPreview";
            fromText.IsEnabled = false;
            var cancel = ButtonOf("取消", false); cancel.IsCancel = true;
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            fromText.Margin = new Thickness(0, 10, 0, 0); fromText.MinWidth = 128;
            cancel.MinWidth = 90;
            panel.Children.Add(cancel); panel.Children.Add(fromText); content.Children.Add(panel);
            text.TextChanged += delegate
            {
                // Duplicates are counted by ordinal comparison. For example, 5 lines holding 3
                // different codes show 5 received and 3 distinct, with 2 repeats. Preview is
                // enabled only for 1 to 100 distinct codes.
                var codes = Split(text.Text); var unique = codes.Distinct(StringComparer.Ordinal).Count(); var empty = codes.Length == 0;
                clear.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
                receivedText.Text = empty ? "点这里开始连扫或粘贴，码值已隐藏" : "已接收 " + codes.Length + " 条    ·    " + unique + " 个不同码";
                receivedText.Foreground = Tone(empty ? "Muted" : unique > 100 ? "Bad" : "Mint");
                receivedText.FontSize = empty ? 14 : 17;
                info.Text = unique > 100 ? "已超出 100 个不同码，请分组扫码。" : codes.Length > unique ? "重复 " + (codes.Length - unique) + " 条，将按不同码去重。" : "每组最多 100 个不同码";
                info.Foreground = Tone(unique > 100 ? "Bad" : "Muted"); fromText.IsEnabled = unique > 0 && unique <= 100;
            };
            window.ContentRendered += delegate { text.Focus(); };
            var picture = false;
            // Setting DialogResult closes the modal dialog. The picture flag is set first, so the
            // code after ShowDialog knows which button was used.
            choose.Click += delegate { picture = true; window.DialogResult = true; };
            fromText.Click += delegate { window.DialogResult = true; };
            var confirmed = window.ShowDialog();
            if (confirmed != true) return new string[0];
            // The text box is cleared after reading, so the hidden codes do not stay in the
            // control.
            var scanned = Split(text.Text); text.Clear();
            // When the photo button was used, any typed codes are dropped and the photo's anchors
            // are returned instead.
            if (!picture) return scanned;
            chosenSource = "image";
            var requests = await BatchPhoto.ReadAnchors(W);
            // Keeps the anchors in positions, so their locations stay available after the dialog
            // returns their texts.
            positions = requests;
            return positions.Select(anchor => anchor.Text).ToArray();
        }
    }
}
