/*
 * Handles the desk window's actions: showing evidence, pasting code lists as a batch, opening the
 * details page, switching the page, changing or finishing inbound receipts, and working through
 * queued scans. Receipt changes go from FromArchive to ChangeReceipt, which disables the window
 * while the server call runs. It retries uncertain failures with the same receipt when the user
 * agrees. It then returns to the scan page in "in" mode and installs the opened order. Drain works
 * through the scan queue one item at a time, and its running flag turns away overlapping calls.
 */
using System;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Aldalix
{
    internal sealed partial class Desk : View
    {
        async void ShowEvidence()
        {
            if (displayed == null || Busy()) return;
            await Evidence(displayed);
        }

        async void FinishReceipt()
        {
            if (!CanChangeCustomer() || Receipt == null) return;
            await ChangeReceipt(Receipt.CustomerId, Receipt.ReceiptId, Receipt.ReceiptTime, true);
        }

        async void OpenGun()
        {
            if (Busy()) return;
            await OpenBatch(null, "gun", null);
        }

        /// <summary>
        /// A paste that Split cuts into fewer than two pieces goes into the text box as usual. Two
        /// or more pieces cancel the paste and open as a batch, after clearing gun. Pastes are
        /// refused while a customer is needed or a receipt change or batch is in progress.
        /// </summary>
        async void Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (NeedsCustomer || SelectingCustomer || processingBatch)
            {
                e.CancelCommand();
                if (NeedsCustomer) RequireCustomer();
                return;
            }
            string text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (text == null || Split(text).Length < 2) return;
            e.CancelCommand();
            if (Busy()) return;
            gun.Clear();
            await OpenBatch(Split(text), "gun", null);
        }

        async void PageClick(object sender, MouseButtonEventArgs e)
        {
            Entry row = grid.SelectedItem as Entry;
            // Details open only for a single entry row: clicks on batch rows, on buttons or their
            // children, or outside any DataGridRow are ignored.
            if (row == null || row.IsBatch || e.OriginalSource is Button
                || TraceParent<Button>(e.OriginalSource as DependencyObject) != null
                || TraceParent<DataGridRow>(e.OriginalSource as DependencyObject) == null) return;
            await Details();
        }

        async void OpenDetails()
        {
            await Details();
        }

        /// <summary>
        /// Opens the customer archive. Resuming an open receipt continues it; choosing a customer
        /// starts a new receipt for them.
        /// </summary>
        void ShowCustomers()
        {
            var archive = new Customers(api, W);
            if (archive.W.ShowDialog() != true) { Arm(); return; }
            if (archive.Continue != null) ContinueReceipt(archive.Selected.Id, archive.Selected.Name, archive.Continue.Id, archive.Continue.Time);
            else if (archive.Selected != null) NewReceipt(archive.Selected.Id, archive.Selected.Name);
        }

        async void NewReceipt(string id, string name)
        {
            await FromArchive(id, name, InboundOrder.NewId(), "");
        }

        async void ContinueReceipt(string id, string name, string receiptId, string receiptTime)
        {
            // Both values are required because an empty receiptTime would make FromArchive and
            // ChangeReceipt treat the call as a new receipt.
            if (string.IsNullOrWhiteSpace(receiptId) || string.IsNullOrWhiteSpace(receiptTime)) return;
            await FromArchive(id, name, receiptId, receiptTime);
        }

        async Task FromArchive(string id, string name, string receiptId, string receiptTime)
        {
            if (!ready || Busy() || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) return;
            // Unsubmitted text in the scan box blocks the switch, so that text is not scanned
            // against the wrong receipt.
            if (gun.Text.Length > 0)
            {
                Notice("扫码框中还有未提交的内容，请先提交或清空。");
                Arm();
                return;
            }
            string action = receiptTime.Length == 0 ? "新建入库单" : "继续入库";
            // Confirmation is asked only when a different receipt is active. Reopening the same
            // receiptId switches without asking, and the dialog defaults to No.
            if (Receipt != null && Receipt.ReceiptId != receiptId)
            {
                string question = "当前「" + Receipt.CustomerName + "」的入库单会保留，可在入库档案继续。\n现在为「" + name + "」" + action + "？";
                if (MessageBox.Show(W, question, "切换入库单", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            }
            await ChangeReceipt(id, receiptId, receiptTime, false);
        }

        async Task ChangeReceipt(string customerId, string receiptId, string receiptTime, bool finish)
        {
            // While this flag is set, Pasting cancels pastes. The finally block clears it and
            // re-enables the window on every exit path, including the early returns.
            SelectingCustomer = true;
            W.IsEnabled = false;
            T("ServerState").Text = finish ? "正在结束本单…" : receiptTime.Length > 0 ? "正在核对入库单…" : "正在保存入库单…";
            InboundOrder order = null;
            try
            {
                // Each retry repeats the same call with the same receiptId. Only a Failure marked
                // Uncertain asks the user. Any other exception goes to the outer catch and ends
                // the change.
                while (true)
                {
                    try
                    {
                        // When finishing, order stays null, so SetReceipt is later called with
                        // null.
                        if (finish) await Receipt.Finish(api);
                        else order = await InboundOrder.Open(api, customerId, receiptId, receiptTime);
                        break;
                    }
                    catch (Failure failure)
                    {
                        if (!failure.Uncertain) throw;
                        if (MessageBox.Show(W, "未收到服务器确认，是否重试？重试会使用同一张入库单。\n" + failure.Message, "核对入库单", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                        {
                            T("ServerState").Text = "请在入库档案核对";
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                T("ServerState").Text = "入库单操作未完成";
                Notice(ex is Failure ? ex.Message : "请在入库档案核对后重试。");
                return;
            }
            finally
            {
                W.IsEnabled = true;
                SelectingCustomer = false;
                Arm();
            }
            // The window may have stopped being ready or started leaving during the await, so the
            // page is left untouched in that case.
            if (!ready || leaving) return;
            if (tab != 0) Navigate(0);
            if (mode != "in") Mode("in");
            SetReceipt(order);
        }

        async Task Navigate(int index)
        {
            if (Busy()) return;
            // Each navigation takes a new revision number and passes it to Load.
            int current = ++revision;
            tab = index;
            Show("ScanPane", tab == 0);
            Show("LedgerPane", tab != 0);
            T("Page").Text = (string)B(pages[tab]).Content;
            for (int i = 0; i < pages.Length; i++)
            {
                B(pages[i]).Background = i == tab ? Tone("Mint") : Brushes.Transparent;
                B(pages[i]).Foreground = i == tab ? Brushes.White : Color("#C2D3E3");
            }
            if (tab == 0)
            {
                Arm();
                return;
            }
            await Load(current);
        }

        async void Drain()
        {
            if (running) return;
            running = true;
            try
            {
                // The item stays at the head of the queue during Execute, so a failed call can
                // still build its placeholder outcome from it. It is dequeued exactly once either
                // way.
                while (queue.Count > 0)
                {
                    T("ServerState").Text = "正在核对…";
                    Outcome outcome;
                    try
                    {
                        outcome = await scan.Execute(queue.Peek());
                    }
                    catch (Exception)
                    {
                        outcome = new Outcome
                        {
                            Raw = queue.Peek().Raw,
                            Order = queue.Peek().Order,
                            Result = "待核对，请查流水",
                            Mode = J.Dir(queue.Peek().Mode),
                            Time = "—"
                        };
                    }
                    queue.Dequeue();
                    CountOutcome(outcome);
                    // Any outcome that is not Clear, including the placeholder built after an
                    // exception, sounds the warning.
                    if (!outcome.Clear) SystemSounds.Exclamation.Play();
                    Count();
                    Present(outcome);
                    // Focus returns to the scan box only if the Order field is not being typed in.
                    if (!F("Order").IsKeyboardFocused) Arm();
                }
            }
            finally
            {
                running = false;
            }
        }
    }
}
