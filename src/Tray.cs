/*
 * Parks a WPF window in the system tray by minimizing it and hiding its taskbar button, and shows
 * a tray icon only while the window is parked. Park saves the window state and the taskbar
 * setting, and Restore puts both back. The changing flag stops the StateChanged events that these
 * changes raise from calling Restore. Clicks on the tray icon and its menu reach Restore and Exit
 * through Dispatcher.BeginInvoke. Closing the window disposes the tray resources and blocks every
 * later call.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Media = System.Windows.Media;

namespace Aldalix {
	// 暂时把窗口收进托盘；托盘图标只在收起期间显示
	internal sealed class Tray {
		private readonly Window window;
		private readonly Func<bool> canPark;
		private NotifyIcon icon;
		private ContextMenuStrip menu;
		private Icon image;
		private WindowState previous;
		private bool taskbar;
		private bool closed;
		private bool changing;
		internal bool Parked { get; private set; }

		internal Tray(Window owner, System.Windows.Controls.Button button, Func<bool> allowed) { window = owner; canPark = allowed;
			button.Click += (sender, e) => Park();
			// When the user brings the minimized window back, parking ends; events raised by this
			// class's own changes are ignored.
			window.StateChanged += (sender, e) => { if (Parked && !changing && window.WindowState != WindowState.Minimized) Restore(); };
			window.Closed += (sender, e) => { closed = true; Parked = false; if (icon != null) icon.Dispose(); if (menu != null) menu.Dispose(); if (image != null) image.Dispose(); };
		}

		/// <summary>
		/// The icon is built once; later parks only show it again.
		/// </summary>
		private void ShowIcon() { if (icon != null) { icon.Visible = true; return; }
			// The shared system icon is cloned so that disposing it on close releases only this
			// copy.
			string program = Assembly.GetExecutingAssembly().Location; if (program.Length > 0) image = Icon.ExtractAssociatedIcon(program); if (image == null) image = (Icon)SystemIcons.Application.Clone();
			menu = new ContextMenuStrip(); menu.Items.Add("打开 ICHNAIA", null, (sender, e) => window.Dispatcher.BeginInvoke((Action)Restore)); menu.Items.Add("退出", null, (sender, e) => window.Dispatcher.BeginInvoke((Action)Exit));
			icon = new NotifyIcon { Icon = image, Text = "ICHNAIA · 扫码溯源", ContextMenuStrip = menu };
			icon.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) window.Dispatcher.BeginInvoke((Action)Restore); };
			icon.Visible = true; }
		/// <summary>
		/// Parking is refused if the window is already minimized or disabled, or if the caller's
		/// check says no.
		/// </summary>
		private void Park() { if (closed || Parked || changing || !window.IsVisible || !window.IsEnabled || window.WindowState == WindowState.Minimized || !canPark()) return;
			previous = window.WindowState; taskbar = window.ShowInTaskbar; changing = true;
			// Parked is set last, so a failure rolls back the state and hides the icon.
			try { ShowIcon(); window.WindowState = WindowState.Minimized; window.ShowInTaskbar = false; Parked = true; }
			catch (Exception) { window.ShowInTaskbar = taskbar; window.WindowState = previous; if (icon != null) icon.Visible = false; Program.Inform(window, "暂时无法收进托盘，请使用右上角的最小化按钮。"); }
			finally { changing = false; } }
		internal void Restore() { if (closed || !Parked || changing) return; changing = true;
			// Parked is true only after ShowIcon succeeds, so icon is not null here.
			try { window.ShowInTaskbar = taskbar; window.WindowState = previous; Parked = false; icon.Visible = false; if (window.ShowActivated) window.Activate(); }
			finally { changing = false; } }
		/// <summary>
		/// Restores the window first, so it closes in its normal state with the tray icon hidden.
		/// </summary>
		internal void Exit() { if (closed || !Parked || changing) return; Restore(); window.Close(); }
	}
}
