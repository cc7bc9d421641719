/*
 * Drives the main form against the device at DevicePort through FormHarness. It covers connecting
 * with no port, the A1/A2 and full-frame capture modes, and the parameter that scales captured
 * values. It also covers the raw ADC dialog and the firmware upgrade dialog. Expected numbers come
 * from FormHarness.Frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static PressureSleepCapture.Tests.FormHarness;

namespace PressureSleepCapture.Tests;

public class SerialJobTests
{
	[Fact]
	public void ConnectWithNoPortSelectedSaysSo() => Run(form =>
	{
		// Index -1 clears the port choice, so connect must only report it and leave the button
		// unchanged.
		Find<ComboBox>(form, c => c.Items.Contains(DevicePort)).SelectedIndex = -1;
		Click(form, "连接");
		Assert.Equal("未选择串口", Status(form));
		Assert.Equal("连接", Find<Button>(form, b => b.Text is "连接" or "断开").Text);
	});

	[Fact]
	public void A1A2CaptureShowsTheDevicesPosturesAndAreas() => Run(form =>
	{
		// This button switches capture to A1/A2, which takes no parameter.
		Click(form, "指令: 61");
		Assert.Equal("A1/A2 无参数", Label(form, "A1/A2"));
		Connect(form);
		Assert.Equal("采集正常 A1/A2", Status(form));
		Assert.Equal("左睡姿: 仰睡", Label(form, "左睡姿"));
		Assert.Equal("右睡姿: 侧睡", Label(form, "右睡姿"));
		Assert.StartsWith("面积: 左 180 / 右 92", Label(form, "面积"));
		Click(form, "断开");
		Assert.Equal("已断开", Status(form));
	});

	[Fact]
	public void FullFrameCaptureShowsTheFrameScaledByTheParameter() => Run(form =>
	{
		Connect(form);
		var frame = Frame;
		Assert.Equal("采集正常 61 96", Status(form));
		Assert.Equal(frame.Select(v => v / 255.0), Map(form).ComputeLevels());
		Assert.Equal("最大压力: 220", Label(form, "最大压力"));
		Assert.Equal("左睡姿: 仰睡", Label(form, "左睡姿"));
		Assert.Equal("右睡姿: 侧睡", Label(form, "右睡姿"));

		Find<NumericUpDown>(form).Value = 0xC8;
		Assert.Equal("设置: 31 C8\n查询: 61 C8", Label(form, "设置"));
		WaitFor(() => Status(form) == "采集正常 61 C8", "a capture with C8");
		// Values scale by the parameter over 0x96 and clip at 255: the peak 220 × 200 / 150 = 293
		// shows as 255.
		Assert.Equal(frame.Select(v => Math.Min(255, v * 0xC8 / 0x96) / 255.0), Map(form).ComputeLevels());
		Assert.Equal("最大压力: 255", Label(form, "最大压力"));
	});

	[Fact]
	public void AdcDialogComparesTheReadingsWithTheValuesAndCaptureResumes() => Run(form =>
	{
		Connect(form);
		string readings = "", values = "";
		WithDialog<RawAdcForm>(() => Click(form, "12位 ADC 对比"), dialog =>
		{
			WaitFor(() => Label(dialog, "8位数值").Contains("最大"), "the ADC frame");
			readings = Label(dialog, "12位 ADC");
			values = Label(dialog, "8位数值");
			// Each reading is expected as value × 16, e.g. 220 × 16 = 3520 as the label's maximum,
			// and 3520 × 255 / 4095 = 219 on the map.
			Assert.Equal(Frame.Select(v => v * 16 * 255 / 4095 / 255.0), Map(dialog).ComputeLevels());
		});
		Assert.Equal("12位 ADC: 最大 3520  受压点 272", readings);
		Assert.Equal("8位数值: 最大 220  受压点 272", values);
		// Closing the dialog puts the main form back on regular capture, and a normal capture
		// follows.
		Assert.Equal("已恢复常规采集", Status(form));
		WaitFor(() => Status(form).StartsWith("采集正常"), "capture to resume");
	});

	[Fact]
	public void AdcDialogWhileDisconnectedReadsNothing() => Run(form =>
	{
		WithDialog<RawAdcForm>(() => Click(form, "12位 ADC 对比"), dialog =>
		{
			Assert.NotNull(Find<Label>(dialog, l => l.Text == "未连接"));
			Assert.False(Find<Button>(dialog, b => b.Text == "读取").Enabled);
		});
		Assert.Equal("未连接", Status(form));
	});

	[Fact]
	public void FirmwareUpgradeWritesTheImageToTheDevice() => Run(form =>
	{
		// A varying 1000-byte pattern, so a misplaced or dropped block changes the received file.
		var image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
		var imagePath = Path.Combine(Path.GetTempPath(), "k144-test.bin");
		File.WriteAllBytes(imagePath, image);
		// K144_IMAGE names the file that should receive the uploaded image; deleting it first
		// ensures the comparison reads this run's upload.
		var written = Environment.GetEnvironmentVariable("K144_IMAGE")!;
		File.Delete(written);
		Connect(form);
		WithDialog<FirmwareUpgradeForm>(() => Click(form, "K144 固件升级"), dialog =>
		{
			Assert.Equal($"串口: {DevicePort}", Label(dialog, "串口"));
			dialog.SelectFile(imagePath);
			Click(dialog, "开始升级");
			WaitFor(() => Label(dialog, "升级").StartsWith("升级成功") || Label(dialog, "升级").StartsWith("升级失败"), "the upgrade");
			Assert.Equal("升级成功", Label(dialog, "升级"));
			Assert.Equal(100, Find<ProgressBar>(dialog).Value);
		});
		// The upgrade used the port itself, so once the dialog closes the main form asks for a
		// reconnect.
		Assert.Equal("升级窗口已关闭，请重新连接", Status(form));
		Assert.Equal(image, File.ReadAllBytes(written));
	});
}
