/*
 * Runs one scan batch from code collection to the recorded result, and stops the whole group on
 * any failure. It collects the codes, removes duplicates and checks the count and length limits.
 * It then calls the server's "batch" operation in a loop: first a check pass, then, once the
 * summary is accepted, a confirm pass. The running and processingBatch flags block a second batch
 * from starting. The finally block always re-enables the scan pane, restores or updates the status
 * text and calls Arm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Aldalix {
	// 出入库扫码：一次接收一到一百个码
	internal sealed partial class Desk : View {
		private async Task OpenBatch(string[] input, string source, BatchPhoto.Anchor[] anchors) { // 一次成功一组；失败整组停下
			// Returns silently, with no notice, when a batch is already running, the queue is not
			// empty, or the customer requirement fails.
			if (running || queue.Count != 0 || tab != 0 || !ready || leaving || SelectingCustomer || !RequireCustomer()) return;
			// The receipt is read once, before any await, so every request in this batch attaches
			// the same one.
			var batchReceipt = mode == "in" ? Receipt : null;
			running = processingBatch = true;
			string order = mode == "in" ? "" : F("Order").Text.Trim();
			// Kept so that finally can restore the previous status unless the loop replaces it.
			string serverState = T("ServerState").Text;
			bool tipped = false;
			try {
				try {
					V<FrameworkElement>("ScanPane").IsEnabled = false;
					chosenSource = source;
					positions = anchors;
					T("ServerState").Text = "正在读取本组…";
					// A null input means the codes are chosen through SelectCodes instead.
					string[] codes = input ?? await SelectCodes();
					if (codes.Length == 0) return;
					// Duplicates are removed before the limit check, so 150 scans of 100 distinct
					// codes still pass; Ordinal comparison keeps codes that differ only in case as
					// separate codes.
					codes = codes.Distinct(StringComparer.Ordinal).ToArray();
					if (codes.Length > 100 || codes.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 1024)) {
						Notice("请每组读取 1 至 100 个不同的商品码。过长的码请改为单独读取。");
						return;
					}
					string id = Guid.NewGuid().ToString("N");
					Dictionary<string, object> req = new Dictionary<string, object> { { "id", id }, { "codes", codes }, { "source", chosenSource }, { "mode", mode }, { "order", order }, { "place", "" } };
					if (batchReceipt != null) batchReceipt.Attach(req);
					bool confirm = false;
					int labelCount = 0; string firstBlank = null;
					// The id is reused when the batch is confirmed, and replaced only after a
					// label choice.
					while (ready) {
						object raw;
						try {
							T("ServerState").Text = confirm ? "正在提交本组…" : "正在核对 " + codes.Length + " 个不同码…";
							// tipped is true only while a confirm request is in flight, because
							// that result on the server is then unknown.
							tipped = confirm;
							req["confirm"] = confirm;
							raw = await api.Call("batch", req);
						} catch (Failure f) {
							// Uncertain failures may be retried with the same request; any other
							// failure ends the batch.
							if (f.Uncertain && Retry(f.Message, confirm)) continue;
							if (!f.Uncertain) Notice(f.Status == 404 ? "请先升级「ICHNAIA」服务器，再进行批量扫码。" : f.Message);
							if (tipped) serverState = "请先核对流水";
							return;
						}
						object[] rows = J.Rows(J.Get(raw, "items"));
						// tipped is still set at this point, so a failed confirm here tells the
						// user to check the log.
						if (rows.Length != codes.Length) throw new InvalidOperationException("本组回执不完整，请核对库存。");
						tipped = false;
						string[] statuses = BatchStatuses(rows, codes, order);
						// Check mode records after the first reply; the other modes need a confirm
						// pass.
						bool done = confirm || mode == "check";
						if (done) { RecordBatch(rows, codes, statuses, order); serverState = "已核对本组"; }
						string selection = null;
						// Unassigned codes are counted once; after a label pass, firstBlank
						// freezes labelCount (for example, 3 of 10).
						if (!done && mode == "in" && firstBlank == null) {
							labelCount = statuses.Count(s => s == "unassigned");
							if (labelCount > 0) firstBlank = codes[Array.IndexOf(statuses, "unassigned")];
						}
						if (!BatchSummary(rows, codes, statuses, order, confirm, labelCount, async w => {
								string picked = await SelectLabels(w);
								if (picked != null) selection = picked;
								// A chosen product closes the summary, so the loop checks the batch again with it.
								if (picked != null) w.DialogResult = true;
								return picked != null;
							})) { break; }
						if (done) break;
						// Choosing a label repeats the check with a new id; otherwise the next
						// pass confirms the batch.
						if (selection != null) { req["id"] = Guid.NewGuid().ToString("N"); req["labelName"] = selection; }
						else confirm = true;
					}
					// The blank labels of this batch take one product, chosen on the first blank
					// code; its name goes back to the server as labelName.
					async Task<string> SelectLabels(Window owner) {
						Choice choice = await Ask(new Ticket(firstBlank, mode, order, false, batchReceipt), null, "", false, labelCount, owner);
						return choice == null ? null : choice.Name;
					}
				} catch (Exception e) {
					if (ready) Notice(tipped ? "结果待核对，请先查看出入库流水。" : e.Message);
				}
			} finally {
				positions = null;
				running = processingBatch = false;
				V<FrameworkElement>("ScanPane").IsEnabled = true;
				T("ServerState").Text = serverState;
				Arm();
			}
		}
		/// <summary>
		/// One status a code, read from the reply row at the same position: a row for another code
		/// reads "changed", and in check mode a match without an order reads "noorder", as Scan
		/// judges a single code.
		/// </summary>
		private string[] BatchStatuses(object[] rows, string[] codes, string order) {
			return rows.Select((row, i) => {
				string status = J.Text(row, "raw") != codes[i] ? "changed" : J.Text(row, "status");
				return mode == "check" && status == "matched" && order.Length == 0 ? "noorder" : status;
			}).ToArray();
		}
		/// <summary>
		/// Each code of a finished batch becomes an Outcome that is counted, listed and shown, as
		/// Drain does for one scan.
		/// </summary>
		private void RecordBatch(object[] rows, string[] codes, string[] statuses, string order) {
			for (int i = 0; i < codes.Length; i++) {
				object row = rows[i], previous = J.Get(row, "previousScan");
				var outcome = new Outcome {
					Raw = codes[i], Order = order, SaleOrder = order, Mode = J.Dir(mode), Name = J.Text(row, "name"),
					OK = Good(statuses[i]) || statuses[i] == "noorder", Risk = statuses[i] == "noorder" ? "noorder" : "",
					Quantity = statuses[i] == "recorded" ? 1 : 0, Result = GroupStatus(statuses[i]),
					Stock = J.Get(row, "stock") == null ? -1 : J.Num(row, "stock"),
					Time = J.Text(row, "time").Length == 0 ? "—" : J.Time(J.Text(row, "time")),
					Previous = previous == null ? "尚无上次扫码" : J.Time(J.Text(previous, "time")),
					Place = previous == null ? "—" : J.Place(previous)
				};
				CountOutcome(outcome);
				Present(outcome);
			}
			Count();
		}
	}
}
