/*
 * Runs a WinForms window that reads a 32×32 pressure mat over a serial port, shows the map, works
 * out a sleep posture for each 16-column half and can speak it aloud. Once connected, a one-second
 * timer runs one query on a worker thread under lock(_serialPort). The query uses either the
 * full-frame session (commands 61/31 plus a parameter) or the per-side A1/A2 commands, whose
 * replies already carry posture and area. Each result returns to the UI thread, where it is copied
 * into _latestFrame under _frameLock and displayed. Save, read-back, rename and navigation work on
 * hex text files in a captures folder. The ADC and firmware dialogs pause polling through
 * _rawDiagnosticOpen and wait for _isPolling to clear before they take over the port.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PressureSleepCapture;

public class Form1 : Form
{
	/// <summary>
	/// The frame is row-major, so point (x, y) sits at index y * 32 + x, for 1024 points in all.
	/// </summary>
	private const int GridSize = 32;
	private const int PointCount = 1024;
	/// <summary>
	/// Each half is 16 columns wide: the left half is columns 0–15 and the right half is 16–31,
	/// giving 512 points per side.
	/// </summary>
	private const int SideWidth = 16;
	private const int SidePointCount = 512;
	private const byte DefaultQueryParameter = 0x96;
	/// <summary>
	/// A device posture reply is a 5-byte header (FF FF, a posture code, then the active area as
	/// high and low bytes) followed by the 512 side bytes, so 517 bytes in total.
	/// </summary>
	private const int DevicePostureFrameHeaderLength = 5;
	private const int DevicePostureFrameLength = DevicePostureFrameHeaderLength + SidePointCount;
	/// <summary>
	/// A1 asks for the left half and A2 for the right half; each returns one 517-byte reply.
	/// </summary>
	private static readonly byte[] QueryLeftDevicePostureCommand = [0xA1];
	private static readonly byte[] QueryRightDevicePostureCommand = [0xA2];

	/// <summary>
	/// Worker-thread queries, the ADC diagnostic and the A1/A2 pair all take lock(_serialPort), so
	/// two exchanges can never interleave on the wire.
	/// </summary>
	private readonly SerialPort _serialPort = new();
	/// <summary>
	/// A WinForms timer raises Tick on the UI thread, so its handlers may touch controls directly.
	/// </summary>
	private readonly System.Windows.Forms.Timer _pollTimer = new();
	private readonly System.Windows.Forms.Timer _speechTimer = new();
	/// <summary>
	/// A new instance is created on every connect and after the ADC dialog closes, so each of those
	/// starts with a fresh session.
	/// </summary>
	private FullFrameQuerySession _fullFrameQuerySession = new();
	/// <summary>
	/// Holds the last applied frame. Writes happen on the UI thread and reads happen in
	/// SaveSideCapture, both under _frameLock.
	/// </summary>
	private readonly byte[] _latestFrame = new byte[PointCount];
	private readonly object _frameLock = new();
	/// <summary>
	/// These buffers are reused for the classifier input on every full-frame sample instead of
	/// allocating two new 512-byte arrays each time.
	/// </summary>
	private readonly byte[] _leftCnnInput = new byte[SidePointCount];
	private readonly byte[] _rightCnnInput = new byte[SidePointCount];

	private ComboBox _portComboBox = null!;
	private ComboBox _baudComboBox = null!;
	private NumericUpDown _queryParameterInput = null!;
	private Label _queryCommandLabel = null!;
	private ComboBox _readSideComboBox = null!;
	private ComboBox _displayModeComboBox = null!;
	private CheckBox _smoothContourCheckBox = null!;
	private TrackBar _smoothingStrengthSlider = null!;
	private TrackBar _gapFillStrengthSlider = null!;
	private Label _smoothingStrengthLabel = null!;
	private Label _gapFillStrengthLabel = null!;
	private Button _resetDisplayStrengthButton = null!;
	private Button _refreshPortsButton = null!;
	private Button _connectButton = null!;
	private Button _toggleValuesButton = null!;
	private Button _queryModeButton = null!;
	private Button _speechSideButton = null!;
	private Button _readFileButton = null!;
	private Label _statusLabel = null!;
	private Label _maxValueLabel = null!;
	private Label _lastReadLabel = null!;
	private Label _leftPostureLabel = null!;
	private Label _rightPostureLabel = null!;
	private PressureMapControl _pressureMap = null!;
	private Button _leftUpButton = null!;
	private Button _leftSideButton = null!;
	private Button _rightUpButton = null!;
	private Button _rightSideButton = null!;
	private Button _prevFileButton = null!;
	private Button _nextFileButton = null!;
	private Button _renameFileButton = null!;
	private string? _currentReadDirectory;
	private string? _currentReadFilePath;
	/// <summary>
	/// This is non-null only between a successful connect and a disconnect; PollTimer_Tick does
	/// nothing while it is null.
	/// </summary>
	private CancellationTokenSource? _pollCts;
	/// <summary>
	/// Holds a late-bound COM SAPI voice. It is created on first use and released on failure or on
	/// close.
	/// </summary>
	private object? _speechVoice;
	/// <summary>
	/// Once set, this stays true for the rest of the run, so the two-second speech timer stops
	/// retrying a voice that failed.
	/// </summary>
	private bool _speechVoiceUnavailable;
	/// <summary>
	/// Blocks overlapping polls. A query can outlast the 1000 ms tick, because each read may wait
	/// up to the 700 ms timeout and an A1/A2 cycle does at least two exchanges.
	/// </summary>
	private bool _isPolling;
	private bool _hasFrame;
	/// <summary>
	/// Stays true while the ADC or firmware dialog is open, so timer ticks skip polling even if the
	/// timer gets restarted.
	/// </summary>
	private bool _rawDiagnosticOpen;
	/// <summary>
	/// QueryRawAdc sets this on any failure other than cancellation; the port is then disconnected
	/// when the ADC dialog closes.
	/// </summary>
	private bool _rawSerialFaulted;
	private SleepPosture _latestLeftPosture;
	private SleepPosture _latestRightPosture;
	private QueryMode _queryMode;
	private System.ComponentModel.IContainer? components;

	private string[] _currentDirectoryFiles = [];
	/// <summary>
	/// A value of -1 means the current file is not in _currentDirectoryFiles, which disables
	/// previous/next and rename.
	/// </summary>
	private int _currentFileIndex = -1;
	private SpeechSideMode _speechSideMode = SpeechSideMode.Off;

	/// <summary>
	/// The order matters: BuildUi creates the controls that RefreshPorts and SetStatus write to.
	/// The poll timer is only wired up here and is started by ToggleConnection. The speech timer
	/// starts at once but stays silent until a frame has been applied.
	/// </summary>
	public Form1()
	{
		InitializeComponent();
		BuildUi();
		ConfigureSerialPort();
		RefreshPorts();

		_pollTimer.Interval = 1000;
		_pollTimer.Tick += PollTimer_Tick;

		_speechTimer.Interval = 2000;
		_speechTimer.Tick += SpeechTimer_Tick;
		_speechTimer.Start();
	}

	/// <summary>
	/// Builds a single row of five columns: connection controls (128 px), left save buttons (116
	/// px), the pressure map (taking the remaining width), right save buttons (116 px), and a 220
	/// px column stacking the status labels over the display controls.
	/// </summary>
	private void BuildUi()
	{
		SuspendLayout();
		Text = "压力垫展示_PS180";
		MinimumSize = new Size(1180, 720);
		StartPosition = FormStartPosition.CenterScreen;
		Font = new Font("Microsoft YaHei", 10.0f);
		BackColor = Color.FromArgb(244, 246, 248);

		var root = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 1,
			Padding = new Padding(12),
			BackColor = BackColor
		};
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

		var connectionPanel = CreateToolbarPanel();
		connectionPanel.Dock = DockStyle.Fill;
		connectionPanel.FlowDirection = FlowDirection.TopDown;
		connectionPanel.WrapContents = false;
		connectionPanel.Width = 128;
		connectionPanel.Padding = new Padding(4, 0, 4, 0);
		_portComboBox = new ComboBox { Width = 116, DropDownStyle = ComboBoxStyle.DropDownList };
		_baudComboBox = new ComboBox { Width = 116, DropDownStyle = ComboBoxStyle.DropDownList };
		_baudComboBox.Items.AddRange(["9600", "19200", "38400", "57600", "115200"]);
		_baudComboBox.SelectedItem = "115200";
		_queryParameterInput = new NumericUpDown
		{
			Width = 116,
			Minimum = 0,
			Maximum = 255,
			Value = DefaultQueryParameter,
			DecimalPlaces = 0
		};
		_queryCommandLabel = new Label { AutoSize = false, Width = 116, Height = 42, TextAlign = ContentAlignment.MiddleLeft };
		_queryParameterInput.ValueChanged += (_, _) => UpdateQueryParameterState();
		_refreshPortsButton = CreateSmallButton("刷新串口");
		_refreshPortsButton.Click += (_, _) => RefreshPorts();
		_refreshPortsButton.Width = 116;
		_connectButton = CreateSmallButton("连接");
		_connectButton.BackColor = Color.FromArgb(34, 102, 180);
		_connectButton.ForeColor = Color.White;
		_connectButton.Click += (_, _) => ToggleConnection();
		_connectButton.Width = 116;
		_statusLabel = new Label
		{
			AutoSize = false,
			Width = 116,
			Height = 34,
			TextAlign = ContentAlignment.MiddleLeft,
			Text = "未连接",
			ForeColor = Color.FromArgb(90, 96, 110),
			Margin = new Padding(0, 5, 0, 0)
		};
		connectionPanel.Controls.Add(CreateCaption("串口"));
		connectionPanel.Controls.Add(_portComboBox);
		connectionPanel.Controls.Add(CreateCaption("波特率"));
		connectionPanel.Controls.Add(_baudComboBox);
		connectionPanel.Controls.Add(_refreshPortsButton);
		connectionPanel.Controls.Add(_connectButton);
		connectionPanel.Controls.Add(CreateCaption("放大参数"));
		connectionPanel.Controls.Add(_queryParameterInput);
		connectionPanel.Controls.Add(_queryCommandLabel);
		connectionPanel.Controls.Add(_statusLabel);
		var diagnosticButton = CreateSmallButton("12位 ADC 对比");
		diagnosticButton.Width = 116;
		diagnosticButton.Height = 44;
		diagnosticButton.Click += (_, _) => OpenRawAdcDiagnostics();
		connectionPanel.Controls.Add(diagnosticButton);
		var firmwareButton = CreateSmallButton("K144 固件升级");
		firmwareButton.Width = 116;
		firmwareButton.Height = 44;
		firmwareButton.Click += (_, _) => OpenFirmwareUpgrade();
		connectionPanel.Controls.Add(firmwareButton);

		var statusPanel = CreateToolbarPanel();
		statusPanel.Dock = DockStyle.Fill;
		statusPanel.FlowDirection = FlowDirection.TopDown;
		statusPanel.WrapContents = false;
		statusPanel.Padding = new Padding(4, 0, 4, 0);

		var displayControlPanel = CreateToolbarPanel();
		displayControlPanel.Dock = DockStyle.Fill;
		displayControlPanel.FlowDirection = FlowDirection.TopDown;
		displayControlPanel.WrapContents = false;
		displayControlPanel.AutoScroll = true;
		displayControlPanel.Width = 128;
		displayControlPanel.Padding = new Padding(4, 0, 4, 0);

		var leftPanel = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 2,
			BackColor = BackColor
		};
		leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
		leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

		_toggleValuesButton = CreateSmallButton("隐藏数值");
		_toggleValuesButton.Width = 116;
		_toggleValuesButton.Click += (_, _) => ToggleValueLabels();
		_displayModeComboBox = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
		_displayModeComboBox.Items.AddRange(["轮廓增强（自动）", "原始色阶（0～255）"]);
		// This is set before the SelectedIndexChanged handler is attached; the handler uses
		// _pressureMap, which is not created until further down.
		_displayModeComboBox.SelectedIndex = 1;
		_displayModeComboBox.SelectedIndexChanged += (_, _) =>
		{
			_pressureMap.EnhanceContour = _displayModeComboBox.SelectedIndex == 0;
			UpdateDisplayStrengthState();
		};
		// The initial Checked value is set in the initializer, before CheckedChanged is wired, for
		// the same reason: _pressureMap is still null at this point.
		_smoothContourCheckBox = new CheckBox
		{
			Text = "平滑与小范围补点",
			AutoSize = true,
			Checked = true,
			Margin = new Padding(0, 6, 0, 2)
		};
		_smoothContourCheckBox.CheckedChanged += (_, _) =>
		{
			_pressureMap.SmoothContour = _smoothContourCheckBox.Checked;
			UpdateDisplayStrengthState();
		};
		_smoothingStrengthLabel = CreateDisplayStrengthLabel();
		_gapFillStrengthLabel = CreateDisplayStrengthLabel();
		_smoothingStrengthSlider = CreateDisplayStrengthSlider(60);
		_gapFillStrengthSlider = CreateDisplayStrengthSlider(75);
		_smoothingStrengthSlider.AccessibleName = "平滑强度（0～100%）";
		_gapFillStrengthSlider.AccessibleName = "补点强度（0～100%）";
		_smoothingStrengthSlider.ValueChanged += (_, _) => ApplyDisplayStrengths();
		_gapFillStrengthSlider.ValueChanged += (_, _) => ApplyDisplayStrengths();
		_resetDisplayStrengthButton = CreateSmallButton("恢复默认强度");
		_resetDisplayStrengthButton.Width = 160;
		_resetDisplayStrengthButton.Height = 30;
		// Setting the slider values raises ValueChanged, which runs ApplyDisplayStrengths, so the
		// map and labels update without a direct call.
		_resetDisplayStrengthButton.Click += (_, _) =>
		{
			_smoothingStrengthSlider.Value = 60;
			_gapFillStrengthSlider.Value = 75;
		};
		_queryModeButton = CreateSmallButton("");
		_queryModeButton.Width = 116;
		_queryModeButton.Click += (_, _) => ToggleQueryMode();
		// UpdateQueryModeButtonText also calls UpdateQueryParameterState, which writes to
		// _queryParameterInput and _queryCommandLabel; both must already exist at this point.
		UpdateQueryModeButtonText();
		_speechSideButton = CreateSmallButton("");
		_speechSideButton.Width = 116;
		_speechSideButton.Click += (_, _) => ToggleSpeechSideMode();
		UpdateSpeechSideButtonText();
		_readSideComboBox = new ComboBox { Width = 116, DropDownStyle = ComboBoxStyle.DropDownList };
		_readSideComboBox.Items.AddRange(["左侧", "右侧"]);
		_readSideComboBox.SelectedIndex = 0;
		_readFileButton = CreateSmallButton("回读文件");
		_readFileButton.Click += (_, _) => ReadCaptureFile();
		_readFileButton.Width = 116;

		_maxValueLabel = CreateInfoLabel("最大压力: --");
		_lastReadLabel = CreateInfoLabel("面积: --  时间: --");
		_leftPostureLabel = CreateInfoLabel("左睡姿: --");
		_maxValueLabel.Width = 196;
		_lastReadLabel.Width = 196;
		_leftPostureLabel.Width = 196;
		_leftPostureLabel.Height = 52;
		_leftPostureLabel.Font = new Font("Microsoft YaHei", 22.0f, FontStyle.Bold);
		_rightPostureLabel = CreateInfoLabel("右睡姿: --");
		_rightPostureLabel.Width = 196;
		_rightPostureLabel.Height = 52;
		_rightPostureLabel.Font = new Font("Microsoft YaHei", 22.0f, FontStyle.Bold);
		_prevFileButton = CreateSmallButton("上一张");
		_prevFileButton.Enabled = false;
		_prevFileButton.Width = 116;
		_prevFileButton.Click += (_, _) => NavigateFile(-1);
		_nextFileButton = CreateSmallButton("下一张");
		_nextFileButton.Enabled = false;
		_nextFileButton.Width = 116;
		_nextFileButton.Click += (_, _) => NavigateFile(1);
		_renameFileButton = CreateSmallButton("重命名");
		_renameFileButton.Enabled = false;
		_renameFileButton.Width = 116;
		_renameFileButton.Click += (_, _) => RenameCurrentFile();

		statusPanel.Controls.Add(_maxValueLabel);
		statusPanel.Controls.Add(_lastReadLabel);
		statusPanel.Controls.Add(_leftPostureLabel);
		statusPanel.Controls.Add(_rightPostureLabel);
		displayControlPanel.Controls.Add(CreateCaption("显示模式"));
		displayControlPanel.Controls.Add(_displayModeComboBox);
		displayControlPanel.Controls.Add(_smoothContourCheckBox);
		displayControlPanel.Controls.Add(_smoothingStrengthLabel);
		displayControlPanel.Controls.Add(_smoothingStrengthSlider);
		displayControlPanel.Controls.Add(_gapFillStrengthLabel);
		displayControlPanel.Controls.Add(_gapFillStrengthSlider);
		displayControlPanel.Controls.Add(_resetDisplayStrengthButton);
		displayControlPanel.Controls.Add(_queryModeButton);
		displayControlPanel.Controls.Add(_toggleValuesButton);
		displayControlPanel.Controls.Add(_speechSideButton);
		displayControlPanel.Controls.Add(CreateCaption("回读侧"));
		displayControlPanel.Controls.Add(_readSideComboBox);
		displayControlPanel.Controls.Add(_readFileButton);
		displayControlPanel.Controls.Add(_prevFileButton);
		displayControlPanel.Controls.Add(_nextFileButton);
		displayControlPanel.Controls.Add(_renameFileButton);

		leftPanel.Controls.Add(statusPanel, 0, 0);
		leftPanel.Controls.Add(displayControlPanel, 0, 1);
		_pressureMap = new PressureMapControl { Dock = DockStyle.Fill, Margin = new Padding(0) };
		// This is the first point where _pressureMap exists, so the starting slider values (60 and
		// 75) are pushed into the map and labels here.
		ApplyDisplayStrengths();
		UpdateDisplayStrengthState();

		var mainLayout = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 5,
			RowCount = 1,
			BackColor = BackColor
		};
		mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
		mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
		mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
		mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));

		var leftButtonsPanel = CreateSideButtonPanel();
		var rightButtonsPanel = CreateSideButtonPanel();
		_leftUpButton = CreateSaveButton("左仰睡");
		_leftSideButton = CreateSaveButton("左侧睡");
		_rightUpButton = CreateSaveButton("右仰睡");
		_rightSideButton = CreateSaveButton("右侧睡");
		_leftUpButton.Margin = new Padding(0, 0, 2, 1);
		_leftSideButton.Margin = new Padding(0, 1, 2, 0);
		_rightUpButton.Margin = new Padding(2, 0, 0, 1);
		_rightSideButton.Margin = new Padding(2, 1, 0, 0);
		// The save buttons stay disabled and grey until ApplyPressureSample or ApplyPressureFrame
		// applies a first frame.
		SetSaveButtonsEnabled(false);
		_leftUpButton.Click += (_, _) => SaveSideCapture(PressureSide.Left, SleepPose.Up);
		_leftSideButton.Click += (_, _) => SaveSideCapture(PressureSide.Left, SleepPose.Side);
		_rightUpButton.Click += (_, _) => SaveSideCapture(PressureSide.Right, SleepPose.Up);
		_rightSideButton.Click += (_, _) => SaveSideCapture(PressureSide.Right, SleepPose.Side);

		leftButtonsPanel.Controls.Add(_leftUpButton, 0, 0);
		leftButtonsPanel.Controls.Add(_leftSideButton, 0, 1);
		rightButtonsPanel.Controls.Add(_rightUpButton, 0, 0);
		rightButtonsPanel.Controls.Add(_rightSideButton, 0, 1);

		mainLayout.Controls.Add(connectionPanel, 0, 0);
		mainLayout.Controls.Add(leftButtonsPanel, 1, 0);
		mainLayout.Controls.Add(_pressureMap, 2, 0);
		mainLayout.Controls.Add(rightButtonsPanel, 3, 0);
		mainLayout.Controls.Add(leftPanel, 4, 0);
		root.Controls.Add(mainLayout, 0, 0);

		Controls.Add(root);
		ResumeLayout();
	}

	private static Label CreateDisplayStrengthLabel() => new()
	{
		Width = 196,
		Height = 24,
		Margin = new Padding(0, 4, 0, 0),
		TextAlign = ContentAlignment.MiddleLeft
	};

	private static TrackBar CreateDisplayStrengthSlider(int value) => new()
	{
		Minimum = 0,
		Maximum = 100,
		Value = value,
		SmallChange = 1,
		LargeChange = 10,
		AutoSize = false,
		Width = 196,
		Height = 26,
		TickStyle = TickStyle.None,
		Margin = new Padding(0)
	};

	/// <summary>
	/// The slider range is 0–100, and the value is passed on as a percentage; for example, a value
	/// of 60 sets SmoothingStrength to 60 and the label to "平滑强度: 60%".
	/// </summary>
	private void ApplyDisplayStrengths()
	{
		_pressureMap.SmoothingStrength = _smoothingStrengthSlider.Value;
		_pressureMap.GapFillStrength = _gapFillStrengthSlider.Value;
		_smoothingStrengthLabel.Text = $"平滑强度: {_smoothingStrengthSlider.Value}%";
		_gapFillStrengthLabel.Text = $"补点强度: {_gapFillStrengthSlider.Value}%";
	}

	/// <summary>
	/// The smoothing checkbox can only be used in contour-enhanced mode. The sliders, their labels
	/// and the reset button also need the checkbox ticked. With the raw scale selected (index 1),
	/// all of them are disabled whatever the checkbox shows.
	/// </summary>
	private void UpdateDisplayStrengthState()
	{
		_smoothContourCheckBox.Enabled = _pressureMap.EnhanceContour;
		var enabled = _pressureMap.EnhanceContour && _smoothContourCheckBox.Checked;
		_smoothingStrengthSlider.Enabled = enabled;
		_gapFillStrengthSlider.Enabled = enabled;
		_smoothingStrengthLabel.Enabled = enabled;
		_gapFillStrengthLabel.Enabled = enabled;
		_resetDisplayStrengthButton.Enabled = enabled;
	}

	private static TableLayoutPanel CreateSideButtonPanel() => new()
	{
		Dock = DockStyle.Fill,
		ColumnCount = 1,
		RowCount = 2,
		BackColor = Color.FromArgb(244, 246, 248),
		Padding = new Padding(0),
		RowStyles =
		{
			new RowStyle(SizeType.Percent, 50),
			new RowStyle(SizeType.Percent, 50)
		}
	};

	private static FlowLayoutPanel CreateToolbarPanel() => new()
	{
		Dock = DockStyle.Fill,
		FlowDirection = FlowDirection.LeftToRight,
		WrapContents = false,
		Padding = new Padding(0, 8, 0, 8),
		BackColor = Color.FromArgb(244, 246, 248)
	};

	private static Label CreateCaption(string text) => new()
	{
		AutoSize = false,
		Width = 116,
		Height = 34,
		Text = text,
		TextAlign = ContentAlignment.MiddleLeft,
		ForeColor = Color.FromArgb(47, 54, 67),
		Margin = new Padding(0, 4, 0, 0)
	};

	private static Label CreateInfoLabel(string text) => new()
	{
		AutoSize = false,
		Width = 150,
		Height = 34,
		Text = text,
		TextAlign = ContentAlignment.MiddleLeft,
		ForeColor = Color.FromArgb(47, 54, 67),
		Margin = new Padding(0, 4, 0, 0)
	};

	private static Button CreateSmallButton(string text) => new()
	{
		Width = 92,
		Height = 36,
		Text = text,
		FlatStyle = FlatStyle.Flat,
		BackColor = Color.White,
		ForeColor = Color.FromArgb(38, 44, 55),
		Margin = new Padding(0, 5, 0, 0)
	};

	private static Button CreateSaveButton(string text) => new()
	{
		Dock = DockStyle.Fill,
		Text = text,
		Font = new Font("Microsoft YaHei", 18.0f, FontStyle.Bold),
		FlatStyle = FlatStyle.Flat,
		BackColor = Color.FromArgb(30, 132, 73),
		ForeColor = Color.White,
		Margin = new Padding(2, 0, 2, 0)
	};

	/// <summary>
	/// The port uses 8 data bits, 1 stop bit and no parity. A 700 ms read timeout makes
	/// SerialPort.Read throw TimeoutException instead of blocking forever, which bounds each step
	/// of a query.
	/// </summary>
	private void ConfigureSerialPort()
	{
		_serialPort.ReadTimeout = 700;
		_serialPort.WriteTimeout = 700;
		_serialPort.DataBits = 8;
		_serialPort.StopBits = StopBits.One;
		_serialPort.Parity = Parity.None;
	}

	/// <summary>
	/// The previous selection is kept if that port is still listed; otherwise the first sorted name
	/// is chosen. The status line is always overwritten with the port-count message.
	/// </summary>
	private void RefreshPorts()
	{
		var previous = _portComboBox.SelectedItem?.ToString();
		_portComboBox.Items.Clear();
		_portComboBox.Items.AddRange(SerialPort.GetPortNames().OrderBy(port => port).ToArray());
		if (!string.IsNullOrWhiteSpace(previous) && _portComboBox.Items.Contains(previous))
		{
			_portComboBox.SelectedItem = previous;
		}
		else if (_portComboBox.Items.Count > 0)
		{
			_portComboBox.SelectedIndex = 0;
		}

		SetStatus(_portComboBox.Items.Count == 0 ? "未发现串口" : "请选择串口后连接", false);
	}

	/// <summary>
	/// Pressing the button again while the port is open disconnects. A connect only enables polling
	/// after Open succeeds. If Open throws, the catch only reports the error and the port, baud
	/// rate and refresh controls stay enabled.
	/// </summary>
	private void ToggleConnection()
	{
		if (_serialPort.IsOpen)
		{
			DisconnectSerialPort();
			return;
		}

		if (_portComboBox.SelectedItem is not string portName)
		{
			SetStatus("未选择串口", true);
			return;
		}

		if (!int.TryParse(_baudComboBox.SelectedItem?.ToString(), out var baudRate))
		{
			SetStatus("波特率无效", true);
			return;
		}

		try
		{
			_serialPort.PortName = portName;
			_serialPort.BaudRate = baudRate;
			_serialPort.Open();
			// Session and classifier state are reset before polling starts, so nothing from a
			// previous connection is used for the new one.
			_fullFrameQuerySession = new FullFrameQuerySession();
			SleepPostureClassifier.ResetAll();
			// The token source must exist before the timer starts, because PollTimer_Tick returns
			// early while _pollCts is null.
			_pollCts = new CancellationTokenSource();
			_pollTimer.Start();
			_connectButton.Text = "断开";
			_portComboBox.Enabled = false;
			_baudComboBox.Enabled = false;
			_refreshPortsButton.Enabled = false;
			SetStatus($"已连接 {portName}", false);
		}
		catch (Exception ex)
		{
			SetStatus($"连接失败: {ex.Message}", true);
		}
	}

	/// <summary>
	/// The timer is stopped first so no new tick begins. Cancelling the token then makes an
	/// in-flight query stop at its next cancellation check. The controls are re-enabled even if
	/// Close throws.
	/// </summary>
	private void DisconnectSerialPort()
	{
		_pollTimer.Stop();
		_pollCts?.Cancel();
		_pollCts?.Dispose();
		_pollCts = null;
		try
		{
			if (_serialPort.IsOpen)
			{
				_serialPort.Close();
			}
		}
		catch (Exception ex)
		{
			SetStatus($"断开异常: {ex.Message}", true);
		}
		_connectButton.Text = "连接";
		_portComboBox.Enabled = true;
		_baudComboBox.Enabled = true;
		_refreshPortsButton.Enabled = true;
		SetStatus("已断开", false);
	}

	/// <summary>
	/// This is async void on the UI thread. Mode, parameter and token are read here before
	/// Task.Run, because the worker thread must not read controls. After the await, execution
	/// resumes on the UI thread, so ApplyPressureSample can update controls. Cancellation from a
	/// disconnect is swallowed quietly.
	/// </summary>
	private async void PollTimer_Tick(object? sender, EventArgs e)
	{
		if (_rawDiagnosticOpen || _isPolling || !_serialPort.IsOpen || _pollCts is null)
		{
			return;
		}
		_isPolling = true;
		try
		{
			var mode = _queryMode;
			var parameter = (byte)_queryParameterInput.Value;
			var token = _pollCts.Token;
			// If the token is already cancelled, Task.Run does not start the query and the await
			// throws OperationCanceledException.
			var sample = await Task.Run(() => QueryPressureSample(mode, parameter, token), token);
			// The status text names the command used; for example, parameter 0x96 gives "采集正常 61
			// 96".
			var status = mode == QueryMode.DevicePostureA1A2
				? "采集正常 A1/A2"
				: $"采集正常 61 {parameter:X2}";
			ApplyPressureSample(sample, status);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			SetStatus($"采集失败: {ex.Message}", true);
		}
		finally
		{
			// Clearing this in finally lets the next tick poll, and it also releases the waiting
			// loops in the ADC and firmware dialog openers.
			_isPolling = false;
		}
	}

	/// <summary>
	/// Runs every 2000 ms. It stays silent until a frame exists and while speech is switched off,
	/// and each call speaks the latest posture names.
	/// </summary>
	private void SpeechTimer_Tick(object? sender, EventArgs e)
	{
		if (!_hasFrame || _speechSideMode == SpeechSideMode.Off)
		{
			return;
		}

		var text = CreateSpeechText();
		SpeakPosture(text);
	}

	/// <summary>
	/// Left or Right speaks one name. Both, and any other value, speaks "左侧X，右侧Y". Off never gets
	/// here because the tick returns first.
	/// </summary>
	private string CreateSpeechText() => _speechSideMode switch
	{
		SpeechSideMode.Left => SleepPostureClassifier.ToDisplayName(_latestLeftPosture),
		SpeechSideMode.Right => SleepPostureClassifier.ToDisplayName(_latestRightPosture),
		_ => $"左侧{SleepPostureClassifier.ToDisplayName(_latestLeftPosture)}，右侧{SleepPostureClassifier.ToDisplayName(_latestRightPosture)}"
	};

	/// <summary>
	/// Works only through reflection on the SAPI.SpVoice ProgID, with no compiled speech reference.
	/// The first call creates the voice, selects the first voice that GetVoices returns for
	/// "Language=804" and releases the temporary COM objects in finally blocks. Any failure in
	/// creation, selection or Speak disables speech for good and reports the error.
	/// </summary>
	private void SpeakPosture(string text)
	{
		if (_speechVoiceUnavailable)
		{
			return;
		}

		try
		{
			var voice = _speechVoice;
			if (voice is null)
			{
				var voiceType = Type.GetTypeFromProgID("SAPI.SpVoice") ?? throw new InvalidOperationException("SAPI.SpVoice unavailable");
				voice = Activator.CreateInstance(voiceType) ?? throw new InvalidOperationException("SAPI.SpVoice unavailable");
				// The voice is stored before voice selection, so if a later step throws, the catch
				// can still release it.
				_speechVoice = voice;
				// Voices are filtered by the Language attribute 804; the error messages below tie
				// this to a Simplified Chinese voice.
				var voices = voice.GetType().InvokeMember(
					"GetVoices",
					System.Reflection.BindingFlags.InvokeMethod,
					null,
					voice,
					["Language=804", ""]) ?? throw new InvalidOperationException("无法枚举 Windows 语音。");
				try
				{
					var count = (int)voices.GetType().InvokeMember(
						"Count",
						System.Reflection.BindingFlags.GetProperty,
						null,
						voices,
						null)!;
					// With no matching voice, this throw lands in the catch below, which disables
					// speech and tells the user to install a Chinese voice.
					if (count == 0)
					{
						throw new InvalidOperationException("未找到简体中文语音，请安装 Windows 中文语音后重启程序。");
					}
					var voiceToken = voices.GetType().InvokeMember(
						"Item",
						System.Reflection.BindingFlags.InvokeMethod,
						null,
						voices,
						[0]);
					try
					{
						voice.GetType().InvokeMember(
							"Voice",
							System.Reflection.BindingFlags.SetProperty,
							null,
							voice,
							[voiceToken]);
					}
					finally
					{
						if (voiceToken is not null && System.Runtime.InteropServices.Marshal.IsComObject(voiceToken))
						{
							System.Runtime.InteropServices.Marshal.ReleaseComObject(voiceToken);
						}
					}
				}
				finally
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(voices))
					{
						System.Runtime.InteropServices.Marshal.ReleaseComObject(voices);
					}
				}
			}
			voice.GetType().InvokeMember(
				"Speak",
				System.Reflection.BindingFlags.InvokeMethod,
				null,
				voice,
				[text, 1 | 2]);
		}
		catch (Exception ex)
		{
			_speechVoiceUnavailable = true;
			if (_speechVoice is not null)
			{
				System.Runtime.InteropServices.Marshal.ReleaseComObject(_speechVoice);
				_speechVoice = null;
			}
			SetStatus($"语音播报不可用：{ex.GetBaseException().Message}", true);
		}
	}

	/// <summary>
	/// Runs on a thread-pool thread. In the 61 mode, postures are None, areas are null and
	/// UsesDevicePosture is false, so the UI side classifies locally. In the A1/A2 mode, the lock
	/// is held across both side queries, and each 512-byte half is placed into a fresh 1024-byte
	/// frame.
	/// </summary>
	private PressureSample QueryPressureSample(
		QueryMode mode,
		byte parameter,
		CancellationToken cancellationToken)
	{
		if (mode == QueryMode.FullFrame61)
		{
			return new PressureSample(
				QueryPressureFrame(parameter, cancellationToken),
				SleepPosture.None,
				SleepPosture.None,
				null,
				null,
				false);
		}

		lock (_serialPort)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Stale bytes from an earlier timed-out or cancelled exchange are thrown away, so they
			// cannot be read as part of this reply.
			_serialPort.DiscardInBuffer();
			var left = QueryDeviceSideNoLock(QueryLeftDevicePostureCommand, cancellationToken);
			var right = QueryDeviceSideNoLock(QueryRightDevicePostureCommand, cancellationToken);
			var frame = new byte[PointCount];
			FillSide(frame, left.Data, PressureSide.Left);
			FillSide(frame, right.Data, PressureSide.Right);
			return new PressureSample(
				frame,
				left.Posture,
				right.Posture,
				left.ActiveArea,
				right.ActiveArea,
				true);
		}
	}

	/// <summary>
	/// The caller must already hold lock(_serialPort). Byte 2 of the reply is the posture code, and
	/// bytes 3–4 are the big-endian active area; for example, 0x01 0x2C gives 256 + 44 = 300. Bytes
	/// 5–516 are the side data.
	/// </summary>
	private DeviceSideSample QueryDeviceSideNoLock(
		byte[] command,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		_serialPort.Write(command, 0, command.Length);
		var response = ReadFrameWithHeader(
			DevicePostureFrameLength,
			FindDevicePostureHeader,
			cancellationToken);
		var data = new byte[SidePointCount];
		var posture = DeviceCodeToPosture(response[2]);
		var activeArea = (response[3] << 8) | response[4];
		Buffer.BlockCopy(
			response,
			DevicePostureFrameHeaderLength,
			data,
			0,
			SidePointCount);
		return new DeviceSideSample(data, posture, activeArea);
	}

	/// <summary>
	/// The session runs its own command/reply sequence. The write and ReadExact delegates let it
	/// use this port while the lock is held.
	/// </summary>
	private byte[] QueryPressureFrame(byte parameter, CancellationToken cancellationToken)
	{
		lock (_serialPort)
		{
			cancellationToken.ThrowIfCancellationRequested();
			_serialPort.DiscardInBuffer();
			return _fullFrameQuerySession.Query(
				parameter,
				command => _serialPort.Write(command, 0, command.Length),
				ReadExact,
				cancellationToken);
		}
	}

	/// <summary>
	/// The buffer leaves room for up to 16 bytes of leading noise. After each read, the received
	/// prefix is searched for the header, and the frame is returned once a whole frame fits after
	/// it. For a 517-byte frame, the buffer is 533 bytes; a header at offset 3 needs at least 520
	/// bytes received. If the buffer fills without a complete frame, InvalidDataException is
	/// thrown.
	/// </summary>
	private byte[] ReadFrameWithHeader(
		int frameLength,
		Func<byte[], int> findHeader,
		CancellationToken cancellationToken)
	{
		var buffer = new byte[frameLength + 16];
		var offset = 0;
		while (offset < buffer.Length)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var count = _serialPort.Read(buffer, offset, buffer.Length - offset);
			if (count <= 0)
			{
				throw new TimeoutException("串口读取超时");
			}
			offset += count;
			var received = new byte[offset];
			Buffer.BlockCopy(buffer, 0, received, 0, offset);
			var start = findHeader(received);
			if (start >= 0 && start + frameLength <= offset)
			{
				var frame = new byte[frameLength];
				Buffer.BlockCopy(received, start, frame, 0, frameLength);
				return frame;
			}
		}
		throw new InvalidDataException("未收到完整返回帧");
	}

	/// <summary>
	/// Keeps reading until exactly length bytes have arrived, because a single SerialPort.Read can
	/// return fewer bytes than requested.
	/// </summary>
	private byte[] ReadExact(int length, CancellationToken cancellationToken)
	{
		var data = new byte[length];
		var offset = 0;
		while (offset < length)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var count = _serialPort.Read(data, offset, length - offset);
			if (count <= 0)
			{
				throw new TimeoutException("串口读取超时");
			}
			offset += count;
		}
		return data;
	}

	/// <summary>
	/// Returns the index of the first pair of consecutive 0xFF bytes, or -1 when there is none or
	/// the input is shorter than two bytes.
	/// </summary>
	private static int FindDevicePostureHeader(byte[] response)
	{
		for (var index = 0; index <= response.Length - 2; index++)
		{
			if (response[index] == 0xFF && response[index + 1] == 0xFF)
			{
				return index;
			}
		}
		return -1;
	}

	/// <summary>
	/// The device sends its posture as an ASCII digit. '3' and every unrecognised byte both map to
	/// Other.
	/// </summary>
	private static SleepPosture DeviceCodeToPosture(byte code) => code switch
	{
		(byte)'0' => SleepPosture.None,
		(byte)'1' => SleepPosture.Supine,
		(byte)'2' => SleepPosture.Side,
		(byte)'3' => SleepPosture.Other,
		_ => SleepPosture.Other
	};

	/// <summary>
	/// Device samples use the posture sent by the device and skip the local classifier. The
	/// reported areas are used when present; otherwise the area is counted from the frame.
	/// Full-frame samples go to ApplyPressureFrame instead.
	/// </summary>
	private void ApplyPressureSample(PressureSample sample, string status)
	{
		if (!sample.UsesDevicePosture)
		{
			ApplyPressureFrame(sample.Frame, status);
			return;
		}

		lock (_frameLock)
		{
			Buffer.BlockCopy(sample.Frame, 0, _latestFrame, 0, PointCount);
		}

		_latestLeftPosture = sample.LeftPosture;
		_latestRightPosture = sample.RightPosture;
		var leftArea = sample.LeftActiveArea ?? GetActiveArea(ExtractSide(sample.Frame, PressureSide.Left));
		var rightArea = sample.RightActiveArea ?? GetActiveArea(ExtractSide(sample.Frame, PressureSide.Right));
		_hasFrame = true;
		SetSaveButtonsEnabled(true);
		_pressureMap.SetData(sample.Frame);
		_maxValueLabel.Text = $"最大压力: {sample.Frame.Max()}";
		_lastReadLabel.Text = $"面积: 左 {leftArea} / 右 {rightArea}  {DateTime.Now:HH:mm:ss}";
		_leftPostureLabel.Text = "左睡姿: " + SleepPostureClassifier.ToDisplayName(sample.LeftPosture);
		_rightPostureLabel.Text = "右睡姿: " + SleepPostureClassifier.ToDisplayName(sample.RightPosture);
		SetStatus(status, false);
	}

	/// <summary>
	/// Serves both live 61-mode frames and file read-back. Each half is extracted into a reusable
	/// buffer and classified for its side. The frame is then stored, drawn and summarised, with the
	/// maximum taken over all 1024 points.
	/// </summary>
	private void ApplyPressureFrame(byte[] frame, string status)
	{
		lock (_frameLock)
		{
			Buffer.BlockCopy(frame, 0, _latestFrame, 0, PointCount);
		}

		SleepPostureClassifier.ExtractSide(frame, PressureSide.Left, _leftCnnInput);
		SleepPostureClassifier.ExtractSide(frame, PressureSide.Right, _rightCnnInput);
		var leftPosture = SleepPostureClassifier.ClassifySide(_leftCnnInput, PressureSide.Left);
		var rightPosture = SleepPostureClassifier.ClassifySide(_rightCnnInput, PressureSide.Right);
		_latestLeftPosture = leftPosture;
		_latestRightPosture = rightPosture;
		_hasFrame = true;
		SetSaveButtonsEnabled(true);
		_pressureMap.SetData(frame);
		_maxValueLabel.Text = $"最大压力: {frame.Max()}";
		_lastReadLabel.Text = $"面积: 左 {GetActiveArea(ExtractSide(frame, PressureSide.Left))} / 右 {GetActiveArea(ExtractSide(frame, PressureSide.Right))}  {DateTime.Now:HH:mm:ss}";
		_leftPostureLabel.Text = "左睡姿: " + SleepPostureClassifier.ToDisplayName(leftPosture);
		_rightPostureLabel.Text = "右睡姿: " + SleepPostureClassifier.ToDisplayName(rightPosture);
		SetStatus(status, false);
	}

	/// <summary>
	/// Saves only one 16-column half of the latest frame, copied under the frame lock. The file
	/// name holds the pose prefix (U or S), the time to the second and the side (L or R), so
	/// both sides saved within one second keep their own files. The side must still be chosen
	/// again when reading it back.
	/// </summary>
	private void SaveSideCapture(PressureSide side, SleepPose pose)
	{
		if (!_hasFrame)
		{
			SetStatus("尚未采集到有效数据", true);
			return;
		}

		var data = new byte[PointCount];
		lock (_frameLock)
		{
			Buffer.BlockCopy(_latestFrame, 0, data, 0, PointCount);
		}
		// Only the chosen half is kept, as 512 bytes taken row by row, 16 per row.
		var sideData = ExtractSide(data, side);

		var directory = Path.Combine(AppContext.BaseDirectory, "captures");
		var posePrefix = pose == SleepPose.Up ? "U" : "S";
		// The timestamp has ten digits (MMddHHmmss), so a left upright capture is named like
		// U_<ten digits>_L.txt.
		var fileName = $"{posePrefix}_{DateTime.Now:MMddHHmmss}_{(side == PressureSide.Left ? "L" : "R")}.txt";
		try
		{
			Directory.CreateDirectory(directory);
			// The file holds 512 two-digit uppercase hex values separated by single spaces, which
			// ParseHexFile reads back as 512 bytes.
			File.WriteAllText(Path.Combine(directory, fileName), ToSpacedHex(sideData));
		}
		catch (Exception ex)
		{
			SetStatus($"保存失败: {ex.Message}", true);
			return;
		}
		SetStatus($"已保存 {side.GetDisplayName()} {pose.GetDisplayName()}: {fileName}", false);
	}

	/// <summary>
	/// The dialog opens in the captures folder when it exists. Choosing a file sets the current
	/// path and folder, rebuilds the sorted file list so previous/next work, then loads the file.
	/// </summary>
	private void ReadCaptureFile()
	{
		using var dialog = new OpenFileDialog
		{
			Title = "回读压力数据文件",
			Filter = "压力数据 (*.txt)|*.txt|所有文件 (*.*)|*.*"
		};
		dialog.InitialDirectory = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "captures"))
			? Path.Combine(AppContext.BaseDirectory, "captures")
			: AppContext.BaseDirectory;
		if (dialog.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		_currentReadFilePath = dialog.FileName;
		_currentReadDirectory = Path.GetDirectoryName(dialog.FileName);
		RefreshDirectoryFiles();
		LoadFile(_currentReadFilePath);
	}

	/// <summary>
	/// The file list is the folder's .txt files, sorted case-insensitively, and the current file is
	/// looked up the same way. A chosen file that is not a .txt file gets index -1, which disables
	/// navigation.
	/// </summary>
	private void RefreshDirectoryFiles()
	{
		if (_currentReadDirectory is null)
		{
			_currentDirectoryFiles = [];
			_currentFileIndex = -1;
			UpdateNavigationButtons();
			return;
		}
		_currentDirectoryFiles = Directory.GetFiles(_currentReadDirectory, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
		_currentFileIndex = Array.FindIndex(_currentDirectoryFiles, f => string.Equals(f, _currentReadFilePath, StringComparison.OrdinalIgnoreCase));
		UpdateNavigationButtons();
	}

	/// <summary>
	/// Previous needs an index above 0, next needs an index before the last entry, and rename needs
	/// any valid index.
	/// </summary>
	private void UpdateNavigationButtons()
	{
		var hasFiles = _currentDirectoryFiles.Length > 0;
		var hasValidIndex = _currentFileIndex >= 0 && _currentFileIndex < _currentDirectoryFiles.Length;
		_prevFileButton.Enabled = hasFiles && _currentFileIndex > 0;
		_nextFileButton.Enabled = hasFiles && _currentFileIndex >= 0 && _currentFileIndex < _currentDirectoryFiles.Length - 1;
		_renameFileButton.Enabled = hasValidIndex;
	}

	/// <summary>
	/// A direction of -1 or +1 moves through the cached list, and moves past either end are
	/// ignored. The list is not re-read, so files added since the last refresh do not show up.
	/// </summary>
	private void NavigateFile(int direction)
	{
		var newIndex = _currentFileIndex + direction;
		if (newIndex < 0 || newIndex >= _currentDirectoryFiles.Length)
		{
			return;
		}
		_currentFileIndex = newIndex;
		_currentReadFilePath = _currentDirectoryFiles[_currentFileIndex];
		LoadFile(_currentReadFilePath);
		UpdateNavigationButtons();
	}

	/// <summary>
	/// Asks for a new name in a small modal dialog, with the name part selected and the extension
	/// left out. Empty names, invalid characters and an existing target are refused. A name equal
	/// to the current one, ignoring case, does nothing.
	/// </summary>
	private void RenameCurrentFile()
	{
		if (_currentReadFilePath is null || !File.Exists(_currentReadFilePath))
		{
			SetStatus("没有可重命名的文件", true);
			return;
		}
		var currentName = Path.GetFileName(_currentReadFilePath);
		var directory = Path.GetDirectoryName(_currentReadFilePath)!;
		using var form = new Form
		{
			Text = "重命名文件",
			Width = 400,
			Height = 160,
			StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false
		};
		var label = new Label { Text = "新文件名:", Left = 20, Top = 20, Width = 80, Height = 28 };
		var textBox = new TextBox { Text = currentName, Left = 110, Top = 18, Width = 250, Height = 28 };
		textBox.Select(0, textBox.Text.Length - Path.GetExtension(currentName).Length);
		var okButton = new Button { Text = "确定", Left = 110, Top = 70, Width = 90, Height = 36, DialogResult = DialogResult.OK };
		var cancelButton = new Button { Text = "取消", Left = 220, Top = 70, Width = 90, Height = 36, DialogResult = DialogResult.Cancel };
		form.Controls.Add(label);
		form.Controls.Add(textBox);
		form.Controls.Add(okButton);
		form.Controls.Add(cancelButton);
		form.AcceptButton = okButton;
		form.CancelButton = cancelButton;
		if (form.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		var newName = textBox.Text.Trim();
		if (string.IsNullOrWhiteSpace(newName))
		{
			SetStatus("文件名不能为空", true);
			return;
		}
		if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
		{
			SetStatus("文件名包含非法字符", true);
			return;
		}
		var newPath = Path.Combine(directory, newName);
		if (string.Equals(newPath, _currentReadFilePath, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		if (File.Exists(newPath))
		{
			SetStatus("目标文件已存在", true);
			return;
		}
		try
		{
			File.Move(_currentReadFilePath, newPath);
			_currentReadFilePath = newPath;
			// The list is rebuilt after the move, so the index follows the new name; if the new
			// name has no .txt extension, it leaves the list and the index becomes -1.
			RefreshDirectoryFiles();
			SetStatus($"已重命名为 {newName}", false);
		}
		catch (Exception ex)
		{
			SetStatus($"重命名失败: {ex.Message}", true);
		}
	}

	/// <summary>
	/// ResetAll runs before every load, so each file is classified after a reset. A 1024-byte file
	/// is taken as a whole frame. A 512-byte file is placed on the side currently chosen in the
	/// read-side box, with the other half left at zero. Any parse or size error is shown in the
	/// status line.
	/// </summary>
	private void LoadFile(string filePath)
	{
		try
		{
			SleepPostureClassifier.ResetAll();
			var data = ParseHexFile(File.ReadAllText(filePath));
			var side = _readSideComboBox.SelectedIndex == 1 ? PressureSide.Right : PressureSide.Left;
			var frame = new byte[PointCount];
			if (data.Length == PointCount)
			{
				Buffer.BlockCopy(data, 0, frame, 0, PointCount);
			}
			else if (data.Length == SidePointCount)
			{
				FillSide(frame, data, side);
			}
			else
			{
				throw new InvalidDataException($"文件包含 {data.Length} 字节，应为 512 或 1024 字节");
			}
			ApplyPressureFrame(frame, $"已回读 {Path.GetFileName(filePath)}");
		}
		catch (Exception ex)
		{
			SetStatus($"回读失败: {ex.Message}", true);
		}
	}

	/// <summary>
	/// The tick reads _queryMode at its start, so a switch takes effect from the next poll; a poll
	/// already running finishes in the old mode.
	/// </summary>
	private void ToggleQueryMode()
	{
		_queryMode = _queryMode == QueryMode.FullFrame61
			? QueryMode.DevicePostureA1A2
			: QueryMode.FullFrame61;
		UpdateQueryModeButtonText();
	}

	private void UpdateQueryModeButtonText()
	{
		_queryModeButton.Text = _queryMode == QueryMode.DevicePostureA1A2
			? "指令: A1A2"
			: "指令: 61";
		UpdateQueryParameterState();
	}

	/// <summary>
	/// The parameter is only editable in the 61 mode. The label shows the set and query commands;
	/// for example, 150 gives "设置: 31 96" and "查询: 61 96".
	/// </summary>
	private void UpdateQueryParameterState()
	{
		var legacyMode = _queryMode == QueryMode.FullFrame61;
		_queryParameterInput.Enabled = legacyMode;
		_queryCommandLabel.Text = legacyMode
			? $"设置: 31 {(byte)_queryParameterInput.Value:X2}\n查询: 61 {(byte)_queryParameterInput.Value:X2}"
			: "A1/A2 无参数";
	}

	private void ToggleValueLabels()
	{
		_pressureMap.ShowValues = !_pressureMap.ShowValues;
		_toggleValuesButton.Text = _pressureMap.ShowValues ? "隐藏数值" : "显示数值";
	}

	/// <summary>
	/// The mode cycles Both → Left → Right → Off → Both, and the starting mode is Off.
	/// </summary>
	private void ToggleSpeechSideMode()
	{
		_speechSideMode = _speechSideMode switch
		{
			SpeechSideMode.Both => SpeechSideMode.Left,
			SpeechSideMode.Left => SpeechSideMode.Right,
			SpeechSideMode.Right => SpeechSideMode.Off,
			_ => SpeechSideMode.Both
		};
		UpdateSpeechSideButtonText();
	}

	private void UpdateSpeechSideButtonText()
	{
		_speechSideButton.Text = _speechSideMode switch
		{
			SpeechSideMode.Left => "播报：左侧",
			SpeechSideMode.Right => "播报：右侧",
			SpeechSideMode.Off => "播报：关闭",
			_ => "播报：双侧"
		};
	}

	/// <summary>
	/// Green marks the buttons as enabled and grey as disabled, for all four save buttons together.
	/// </summary>
	private void SetSaveButtonsEnabled(bool enabled)
	{
		foreach (var button in new[] { _leftUpButton, _leftSideButton, _rightUpButton, _rightSideButton })
		{
			button.Enabled = enabled;
			button.BackColor = enabled ? Color.FromArgb(30, 132, 73) : Color.FromArgb(142, 154, 168);
		}
	}

	/// <summary>
	/// Copies 16 bytes from each of the 32 rows. For example, with the right side, row 2 starts at
	/// frame index 2 * 32 + 16 = 80 and lands at data index 32.
	/// </summary>
	private static byte[] ExtractSide(byte[] frame, PressureSide side)
	{
		var xStart = side == PressureSide.Left ? 0 : SideWidth;
		var data = new byte[SidePointCount];
		var target = 0;
		for (var y = 0; y < GridSize; y++)
		{
			Buffer.BlockCopy(frame, y * GridSize + xStart, data, target, SideWidth);
			target += SideWidth;
		}
		return data;
	}

	private static int GetActiveArea(byte[] sideData)
	{
		return SleepPostureClassifier.ActiveArea(sideData);
	}

	/// <summary>
	/// Does the reverse of ExtractSide and writes only the chosen half, so the other 16 columns of
	/// each row keep their contents.
	/// </summary>
	private static void FillSide(byte[] frame, byte[] sideData, PressureSide side)
	{
		var xStart = side == PressureSide.Left ? 0 : SideWidth;
		var source = 0;
		for (var y = 0; y < GridSize; y++)
		{
			Buffer.BlockCopy(sideData, source, frame, y * GridSize + xStart, SideWidth);
			source += SideWidth;
		}
	}

	private static string ToSpacedHex(byte[] data) => string.Join(" ", data.Select(value => value.ToString("X2")));

	/// <summary>
	/// Splits on whitespace. A single token longer than two characters is read as packed hex pairs;
	/// for example, "0A1B" gives 0x0A, 0x1B. Otherwise each token becomes one byte, so "A 1B" gives
	/// the same two bytes. A token that is not valid hex, or is above FF, makes byte.Parse throw,
	/// and LoadFile reports it.
	/// </summary>
	private static byte[] ParseHexFile(string text)
	{
		var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
		if (tokens.Length == 0)
		{
			throw new InvalidDataException("文件为空");
		}
		if (tokens.Length == 1 && tokens[0].Length > 2)
		{
			var compact = tokens[0].Trim();
			if (compact.Length % 2 != 0)
			{
				throw new InvalidDataException("连续 hex 字符长度不是偶数");
			}
			var bytes = new byte[compact.Length / 2];
			for (var i = 0; i < bytes.Length; i++)
			{
				bytes[i] = byte.Parse(compact.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}
			return bytes;
		}
		var result = new byte[tokens.Length];
		for (var i = 0; i < tokens.Length; i++)
		{
			result[i] = byte.Parse(tokens[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}
		return result;
	}

	/// <summary>
	/// Error messages are shown in red and all others in green, in the single status label.
	/// </summary>
	private void SetStatus(string message, bool isError)
	{
		_statusLabel.Text = message;
		_statusLabel.ForeColor = isError ? Color.FromArgb(190, 49, 68) : Color.FromArgb(47, 88, 70);
	}

	/// <summary>
	/// Stops speech first, then disconnects, which cancels polling before the port is closed. It
	/// then releases the COM voice and disposes the port.
	/// </summary>
	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		_speechTimer.Stop();
		DisconnectSerialPort();
		if (_speechVoice is not null)
		{
			System.Runtime.InteropServices.Marshal.ReleaseComObject(_speechVoice);
			_speechVoice = null;
		}
		_serialPort.Dispose();
		base.OnFormClosing(e);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components is not null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// The title and size set here are overwritten by BuildUi, which runs straight after.
	/// </summary>
	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new Size(800, 450);
		Text = "Form1";
	}

	/// <summary>
	/// Sets the dialog flag and stops both timers, then waits in 50 ms steps for any in-flight poll
	/// to finish. It disconnects and passes the selected port name to the upgrade dialog.
	/// Afterwards only the speech timer is restarted, so the user has to reconnect before polling
	/// resumes.
	/// </summary>
	private async void OpenFirmwareUpgrade()
	{
		if (_rawDiagnosticOpen)
		{
			return;
		}

		_rawDiagnosticOpen = true;
		_pollTimer.Stop();
		_speechTimer.Stop();
		try
		{
			while (_isPolling && !IsDisposed)
			{
				await Task.Delay(50);
			}
			if (IsDisposed || Disposing)
			{
				return;
			}

			var selectedPort = _portComboBox.SelectedItem as string;
			DisconnectSerialPort();
			using var form = new FirmwareUpgradeForm(selectedPort);
			form.ShowDialog(this);
		}
		finally
		{
			_rawDiagnosticOpen = false;
			if (!IsDisposed && !Disposing)
			{
				SetStatus("升级窗口已关闭，请重新连接", false);
				_speechTimer.Start();
			}
		}
	}

	/// <summary>
	/// Pauses polling the same way, then gives the dialog QueryRawAdc only while the port is open,
	/// or null otherwise. When the dialog closes, a faulted port is disconnected and the full-frame
	/// session is replaced. Polling resumes only if the port is still open with a live token.
	/// </summary>
	private async void OpenRawAdcDiagnostics()
	{
		if (_rawDiagnosticOpen) return;
		_rawDiagnosticOpen = true;
		_pollTimer.Stop();
		_speechTimer.Stop();
		try
		{
			while (_isPolling && !IsDisposed)
			{
				await Task.Delay(50);
			}
			if (IsDisposed || Disposing) return;
			_rawSerialFaulted = false;
			using var form = new RawAdcForm(
				_serialPort.IsOpen ? QueryRawAdc : null);
			form.ShowDialog(this);
		}
		finally
		{
			_rawDiagnosticOpen = false;
			if (!IsDisposed && !Disposing)
			{
				if (_rawSerialFaulted) DisconnectSerialPort();
				_fullFrameQuerySession = new FullFrameQuerySession();
				if (_serialPort.IsOpen && _pollCts is not null) _pollTimer.Start();
				_speechTimer.Start();
				SetStatus(_rawSerialFaulted ? "ADC 通信异常，请重新连接" : _serialPort.IsOpen ? "已恢复常规采集" : "未连接", _rawSerialFaulted);
			}
		}
	}

	/// <summary>
	/// Runs under the port lock, so it cannot interleave with a poll. The read timeout is set to
	/// 100 ms for this exchange and restored in finally. Any failure other than cancellation marks
	/// the port as faulted for OpenRawAdcDiagnostics to handle.
	/// </summary>
	private RawAdcFrame QueryRawAdc(CancellationToken token)
	{
		lock (_serialPort)
		{
			token.ThrowIfCancellationRequested();
			var previousTimeout = _serialPort.ReadTimeout;
			try
			{
				_serialPort.ReadTimeout = 100;
				_serialPort.DiscardInBuffer();
				return RawAdcProtocol.Query(
					request => _serialPort.Write(request, 0, request.Length),
					_serialPort.Read,
					token,
					5000);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch
			{
				_rawSerialFaulted = true;
				throw;
			}
			finally
			{
				_serialPort.ReadTimeout = previousTimeout;
			}
		}
	}

	/// <summary>
	/// The area fields are null in the 61 mode, and UsesDevicePosture decides whether
	/// ApplyPressureSample trusts the postures carried here.
	/// </summary>
	private readonly record struct PressureSample(
		byte[] Frame,
		SleepPosture LeftPosture,
		SleepPosture RightPosture,
		int? LeftActiveArea,
		int? RightActiveArea,
		bool UsesDevicePosture);

	/// <summary>
	/// Data holds the 512 side bytes copied out of a device reply, and ActiveArea is the big-endian
	/// value from reply bytes 3–4.
	/// </summary>
	private readonly record struct DeviceSideSample(
		byte[] Data,
		SleepPosture Posture,
		int ActiveArea);
}
