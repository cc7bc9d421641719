/*
 * Drives the main form through FormHarness to check the pressure map and the file-based features.
 * These are scaling, gap filling and smoothing of map levels, and reading hex files back into the
 * left or right half. They also cover saving one side into the captures folder, rejecting
 * malformed files, and browsing and renaming within the folder of the last file read. Each test
 * writes its files to a fresh temporary folder that Dispose deletes. SideHex derives its text from
 * FormHarness.Frame, so expected postures and levels come from the same reference frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static PressureSleepCapture.Tests.FormHarness;

namespace PressureSleepCapture.Tests;

public class DisplayAndFileJobTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own GUID-named folder and
	/// Dispose removes only that test's files.
	/// </summary>
	private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

	public void Dispose() => Directory.Delete(_folder, true);

	private string Write(string name, string text)
	{
		var path = Path.Combine(_folder, name);
		File.WriteAllText(path, text);
		return path;
	}

	/// <summary>
	/// Produces the 512 bytes of one side, half of the 1024-point frame, as space-separated
	/// upper-case hex such as "00 AB".
	/// </summary>
	private static string SideHex(PressureSide side)
	{
		var buffer = new byte[512];
		SleepPostureClassifier.ExtractSide(Frame, side, buffer);
		return string.Join(" ", buffer.Select(v => v.ToString("X2")));
	}

	[Fact]
	public void MapScalesFillsGapsAndSmoothsAsTheControlsSay() => Run(form =>
	{
		var map = Map(form);
		var data = new byte[1024];
		// A pressed 3 × 3 block of 100 with an unpressed centre at row 10, column 10.
		foreach (var i in new[] { 329, 330, 331, 361, 363, 393, 394, 395 })
		{
			data[i] = 100;
		}
		map.SetData(data);
		// With default settings a level is value / 255, so 100 gives about 0.392, while the
		// unpressed index 362 amid the eight set points stays 0.
		Assert.Equal(100 / 255.0, map.ComputeLevels()[329]);
		Assert.Equal(0, map.ComputeLevels()[362]);

		Find<ComboBox>(form, c => c.Items.Contains("轮廓增强（自动）")).SelectedIndex = 0;
		var smooth = Find<CheckBox>(form);
		Assert.True(smooth.Enabled);
		var sliders = All(form).OfType<TrackBar>().ToArray();
		// With both sliders at 0 the raw 100 is stretched to 1.0 but the gap stays empty, so
		// scaling is checked apart from smoothing.
		sliders[0].Value = 0;
		sliders[1].Value = 0;
		Assert.Equal(1.0, map.ComputeLevels()[329]);
		Assert.Equal(0, map.ComputeLevels()[362]);

		Click(form, "恢复默认强度");
		Assert.Equal("平滑强度: 60%", Label(form, "平滑强度"));
		var levels = map.ComputeLevels();
		// At the default 60% the empty centre takes most of its eight pressed neighbours' level,
		// and the block's edge spreads into the unpressed point at 328.
		Assert.True(levels[362] > 0.6, $"gap filled and smoothed: {levels[362]}");
		Assert.True(levels[329] < 1 && levels[328] > 0, "edges smoothed");

		smooth.Checked = false;
		Assert.False(sliders[0].Enabled);
		// Turning smoothing off disables the sliders and removes the fill again.
		Assert.Equal(0, map.ComputeLevels()[362]);

		Click(form, "隐藏数值");
		Assert.False(map.ShowValues);
		Click(form, "显示数值");
		Assert.True(map.ShowValues);
	});

	[Fact]
	public void DrawnMapsReadBackIntoEitherSideGiveTheirPostures() => Run(form =>
	{
		// With the side selector at its default, read-back data goes to the left half and the
		// right half shows no one.
		ReadBack(form, Write("supine.txt", SideHex(PressureSide.Left)));
		Assert.Equal("左睡姿: 仰睡", Label(form, "左睡姿"));
		Assert.Equal("右睡姿: 无人", Label(form, "右睡姿"));

		// Index 1 sends later read-backs to the right half and leaves the left empty; left-side
		// data then reads supine on the right.
		Find<ComboBox>(form, c => c.Items.Contains("右侧")).SelectedIndex = 1;
		ReadBack(form, Write("side.txt", SideHex(PressureSide.Right)));
		Assert.Equal("左睡姿: 无人", Label(form, "左睡姿"));
		Assert.Equal("右睡姿: 侧睡", Label(form, "右睡姿"));
		ReadBack(form, Write("supine2.txt", SideHex(PressureSide.Left)));
		Assert.Equal("右睡姿: 仰睡", Label(form, "右睡姿"));
	});

	[Fact]
	public void SavedSideReadsBackAsCompactOrSpacedHex() => Run(form =>
	{
		// Save buttons stay disabled until some data is shown.
		Assert.False(Find<Button>(form, b => b.Text == "左仰睡").Enabled);

		// Stripping the spaces checks that compact hex reads the same as spaced hex.
		ReadBack(form, Write("whole.txt", File.ReadAllText(FramePath).Replace(" ", "")));
		Assert.Equal("已回读 whole.txt", Status(form));
		var captures = Path.Combine(AppContext.BaseDirectory, "captures");
		// Existing files are recorded first so the new save can be found by difference; Single
		// also asserts exactly one file appeared.
		var before = Directory.Exists(captures) ? Directory.GetFiles(captures) : [];
		Click(form, "右侧睡");
		Assert.StartsWith("已保存 右侧 侧睡: S_", Status(form));
		var saved = Directory.GetFiles(captures).Except(before).Single();
		Assert.Equal(SideHex(PressureSide.Right), File.ReadAllText(saved));

		ReadBack(form, saved);
		File.Delete(saved);
		// A 512-byte file fills the left half: each 16-byte row of the side lands at the start of
		// a 32-wide frame row, and the right half stays 0.
		var expected = new byte[1024];
		var right = new byte[512];
		SleepPostureClassifier.ExtractSide(Frame, PressureSide.Right, right);
		for (var y = 0; y < 32; y++)
		{
			Array.Copy(right, y * 16, expected, y * 32, 16);
		}
		Assert.Equal(expected.Select(v => v / 255.0), Map(form).ComputeLevels());

		// A folder the program cannot write to gives a status line, not an unhandled exception.
		Directory.Move(captures, captures + ".kept");
		File.WriteAllText(captures, "");
		try
		{
			Click(form, "左仰睡");
			Assert.StartsWith("保存失败: ", Status(form));
		}
		finally
		{
			File.Delete(captures);
			Directory.Move(captures + ".kept", captures);
		}
	});

	[Theory]
	[InlineData(" \n", "回读失败: 文件为空")]
	[InlineData("0A1", "回读失败: 连续 hex 字符长度不是偶数")]
	[InlineData("0A 1B", "回读失败: 文件包含 2 字节，应为 512 或 1024 字节")]
	[InlineData("0A ZZ", "回读失败: ")]
	public void ReadBackRejectsBadFiles(string text, string status) => Run(form =>
	{
		ReadBack(form, Write("bad.txt", text));
		Assert.StartsWith(status, Status(form));
		// Each bad file leaves the display unchanged, shown by the max-pressure label still
		// reading "--".
		Assert.Equal("最大压力: --", Label(form, "最大压力"));
	});

	[Fact]
	public void BrowseAndRenameInTheFilesFolder() => Run(form =>
	{
		var first = Write("a.txt", SideHex(PressureSide.Left));
		Write("b.txt", "ZZ");
		Write("c.txt", SideHex(PressureSide.Right));
		// Browsing follows file-name order; the bad b.txt still becomes current, so the next click
		// moves on to c.txt.
		ReadBack(form, first);
		Assert.False(Find<Button>(form, b => b.Text == "上一张").Enabled);
		Click(form, "下一张");
		Assert.StartsWith("回读失败: ", Status(form));
		Click(form, "下一张");
		Assert.Equal("已回读 c.txt", Status(form));
		Assert.False(Find<Button>(form, b => b.Text == "下一张").Enabled);

		// Renaming onto an existing name is refused; c.txt renamed to 0.txt stays current and now
		// sorts first, so the next file is a.txt.
		Rename(form, "a.txt");
		Assert.Equal("目标文件已存在", Status(form));
		Rename(form, "0.txt");
		Assert.Equal("已重命名为 0.txt", Status(form));
		Assert.True(File.Exists(Path.Combine(_folder, "0.txt")));
		Assert.False(File.Exists(Path.Combine(_folder, "c.txt")));
		// 0.txt now sorts first.
		Click(form, "下一张");
		Assert.Equal("已回读 a.txt", Status(form));
	});

	/// <summary>
	/// Clicking rename opens a modal dialog, and WithDialog fills in the name and confirms while it
	/// is open.
	/// </summary>
	private static void Rename(Form1 form, string name) => WithDialog<Form>(() => Click(form, "重命名"), dialog =>
	{
		Find<TextBox>(dialog).Text = name;
		Click(dialog, "确定");
	});
}
