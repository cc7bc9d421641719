/*
 * Upgrades the K144 board's firmware from a chosen image file. A file path is set through the
 * open-file dialog or SelectFile, and StartUpgrade then reads the whole image. It hands the image
 * to a worker thread, which opens the port and drives K144BootloaderProtocol.Upgrade with write,
 * read and progress callbacks. Percentages come back to the UI thread through Progress<int>. The
 * outcome or error message ends in the status label. _closingCts ties the worker to the dialog's
 * lifetime, and the buttons stay disabled while one upgrade runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PressureSleepCapture;

/// <summary>
/// Upgrades the K144 board's firmware over its own SerialPort (115200 8N1), which is opened for
/// the upgrade and closed at its end. Closing the dialog cancels a running upgrade.
/// </summary>
public class FirmwareUpgradeForm : Form
{
	/// <summary>
	/// May be null; StartUpgrade then reports the missing port as a failure instead of opening
	/// anything.
	/// </summary>
	private readonly string? _portName;
	private readonly CancellationTokenSource _closingCts = new();
	private readonly Label _fileLabel = CreateLabel("未选择固件");
	private readonly Label _statusLabel = CreateLabel("");
	private readonly Button _chooseButton = CreateButton("选择固件");
	private readonly Button _startButton = CreateButton("开始升级");
	private readonly ProgressBar _progressBar = new() { Width = 420, Height = 24, Margin = new Padding(0, 8, 0, 0) };
	private string? _filePath;

	public FirmwareUpgradeForm(string? portName)
	{
		_portName = portName;
		Text = "K144 固件升级";
		Font = new Font("Microsoft YaHei", 10.0f);
		ClientSize = new Size(460, 290);
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
		panel.Controls.Add(CreateLabel($"串口: {portName ?? "未选择串口"}"));
		panel.Controls.Add(_chooseButton);
		panel.Controls.Add(_fileLabel);
		panel.Controls.Add(_startButton);
		panel.Controls.Add(_progressBar);
		panel.Controls.Add(_statusLabel);
		Controls.Add(panel);
		_chooseButton.Click += (_, _) => ChooseFile();
		_startButton.Click += (_, _) => StartUpgrade();
	}

	private static Label CreateLabel(string text) => new() { Text = text, Width = 420, Height = 30, TextAlign = ContentAlignment.MiddleLeft };

	private static Button CreateButton(string text) => new() { Text = text, Width = 120, Height = 34 };

	private void ChooseFile()
	{
		using var dialog = new OpenFileDialog { Title = "选择固件", Filter = "固件 (*.bin)|*.bin|所有文件 (*.*)|*.*" };
		if (dialog.ShowDialog(this) == DialogResult.OK)
		{
			SelectFile(dialog.FileName);
		}
	}

	/// <summary>
	/// Reachable from the tests without the open-file dialog; FileInfo.Length throws if the path
	/// does not exist.
	/// </summary>
	internal void SelectFile(string path)
	{
		_filePath = path;
		_fileLabel.Text = $"{Path.GetFileName(path)}  {new FileInfo(path).Length} 字节";
	}

	/// <summary>
	/// Runs from a Click handler, so every exception is caught and turned into status text; none
	/// reaches the message loop.
	/// </summary>
	private async void StartUpgrade()
	{
		_chooseButton.Enabled = false;
		_startButton.Enabled = false;
		_progressBar.Value = 0;
		_statusLabel.Text = "升级中…";
		try
		{
			// A missing port or file throws inside the try, so it appears as a failure message
			// like any device error.
			var portName = _portName ?? throw new InvalidOperationException("未选择串口");
			var image = File.ReadAllBytes(_filePath ?? throw new InvalidOperationException("未选择固件"));
			if (image.Length == 0)
			{
				throw new InvalidDataException("固件文件为空");
			}
			// Progress<T> reports back on the UI thread that created it.
			var progress = new Progress<int>(percent => _progressBar.Value = percent);
			await Task.Run(() => Upgrade(portName, image, progress, _closingCts.Token));
			_statusLabel.Text = "升级成功";
		}
		catch (Exception ex)
		{
			_statusLabel.Text = $"升级失败: {ex.Message}";
		}
		finally
		{
			// Closing the dialog mid-upgrade cancels and disposes it before this runs, and
			// touching disposed buttons would throw.
			if (!IsDisposed)
			{
				_chooseButton.Enabled = true;
				_startButton.Enabled = true;
			}
		}
	}

	private static void Upgrade(string portName, byte[] image, IProgress<int> progress, CancellationToken token)
	{
		// The 2000 ms timeouts make a silent device surface as TimeoutException from port.Read.
		using var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 2000, WriteTimeout = 2000 };
		port.Open();
		// Drops bytes that arrived before the upgrade, so the protocol reads only replies to its
		// own writes.
		port.DiscardInBuffer();
		// done * 100 / total gives an integer percent, e.g. block 1 of 2 is 50 and the last block
		// 100, within ProgressBar's default 0–100.
		K144BootloaderProtocol.Upgrade(
			image,
			data => port.Write(data, 0, data.Length),
			port.Read,
			(done, total) => progress.Report(done * 100 / total),
			token);
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// The worker sees this cancellation through its token; the port is closed by the using in
		// Upgrade once the protocol returns or throws.
		_closingCts.Cancel();
		base.OnFormClosing(e);
	}
}
