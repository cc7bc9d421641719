/*
 * Shows one raw ADC frame from the device in two side-by-side maps: the 12-bit readings and the
 * 8-bit values. The caller's query delegate does the I/O. ReadFrame runs it on a worker thread
 * with the form's closing token. Back on the UI thread it scales each reading to 0–255, fills both
 * maps and writes each map's maximum and pressed-point count. A read starts once the form is shown
 * and again on each click. With no query the form reports it is disconnected and never reads.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PressureSleepCapture;

/// <summary>
/// Shows one raw ADC frame: the 12-bit readings scaled to 0–255 beside the device's 8-bit values,
/// each with its maximum and count of pressed points. Reads run on a worker thread.
/// </summary>
public class RawAdcForm : Form
{
	/// <summary>
	/// Null means no device, and the constructor then disables reading.
	/// </summary>
	private readonly Func<CancellationToken, RawAdcFrame>? _query;
	private readonly CancellationTokenSource _closingCts = new();
	private readonly PressureMapControl _readingMap = CreateMap();
	private readonly PressureMapControl _valueMap = CreateMap();
	private readonly Label _readingLabel = CreateLabel("12位 ADC: --");
	private readonly Label _valueLabel = CreateLabel("8位数值: --");
	private readonly Label _statusLabel = CreateLabel("");
	private readonly Button _readButton = new() { Text = "读取", Width = 100, Height = 34 };

	public RawAdcForm(Func<CancellationToken, RawAdcFrame>? query)
	{
		_query = query;
		Text = "12位 ADC 对比";
		Font = new Font("Microsoft YaHei", 10.0f);
		ClientSize = new Size(900, 520);
		StartPosition = FormStartPosition.CenterParent;
		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(8) };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
		layout.Controls.Add(_readingLabel, 0, 0);
		layout.Controls.Add(_valueLabel, 1, 0);
		layout.Controls.Add(_readingMap, 0, 1);
		layout.Controls.Add(_valueMap, 1, 1);
		layout.Controls.Add(_readButton, 0, 2);
		layout.Controls.Add(_statusLabel, 1, 2);
		Controls.Add(layout);
		_readButton.Click += (_, _) => ReadFrame();
		if (query is null)
		{
			_readButton.Enabled = false;
			_statusLabel.Text = "未连接";
			return;
		}
		// The first read waits for Shown, so it starts only once the window is on screen.
		Shown += (_, _) => ReadFrame();
	}

	private static PressureMapControl CreateMap() => new() { Dock = DockStyle.Fill, ShowValues = false };

	private static Label CreateLabel(string text) => new() { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleLeft };

	private async void ReadFrame()
	{
		_readButton.Enabled = false;
		_statusLabel.Text = "读取中…";
		try
		{
			// _query is non-null here because the button is disabled and Shown is never wired when
			// it is null.
			var frame = await Task.Run(() => _query!(_closingCts.Token));
			// Closing during the read disposes the form, so its controls are left alone.
			if (IsDisposed)
			{
				return;
			}
			// Integer arithmetic truncates; with a maximum of 4095, 3520 × 255 / 4095 = 219, and a
			// full-scale reading maps to 255.
			var scaled = frame.Readings.Select(reading => (byte)(reading * 255 / RawAdcProtocol.MaxReading)).ToArray();
			_readingMap.SetData(scaled);
			_valueMap.SetData(frame.Values);
			// The pressed-point count uses the scaled bytes, so both maps are counted on the same
			// 0–255 scale.
			_readingLabel.Text = $"12位 ADC: 最大 {frame.Readings.Max()}  受压点 {SleepPostureClassifier.ActiveArea(scaled)}";
			_valueLabel.Text = $"8位数值: 最大 {frame.Values.Max()}  受压点 {SleepPostureClassifier.ActiveArea(frame.Values)}";
			_statusLabel.Text = $"读取完成 {DateTime.Now:HH:mm:ss}";
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			_statusLabel.Text = $"读取失败: {ex.Message}";
		}
		finally
		{
			if (!IsDisposed)
			{
				_readButton.Enabled = true;
			}
		}
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// Lets a pending query stop instead of running on after the form has gone.
		_closingCts.Cancel();
		base.OnFormClosing(e);
	}
}
