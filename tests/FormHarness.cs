using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PressureSleepCapture.Tests;

/// <summary>
/// Runs Form1 as Program does and drives it through its controls, pumping its messages so that
/// its timers and awaits go on. The stand-in device is on /dev/ttyUSB0 (stubs/run-with-device.sh).
/// </summary>
internal static class FormHarness
{
	public const string DevicePort = "/dev/ttyUSB0";

	/// <summary>
	/// tests/data/frame.txt: a supine person drawn on the left side, a side sleeper on the right.
	/// </summary>
	public static readonly string FramePath = Path.Combine(AppContext.BaseDirectory, "data", "frame.txt");

	public static byte[] Frame => File.ReadAllText(FramePath).Split(' ').Select(value => Convert.ToByte(value, 16)).ToArray();

	public static void Run(Action<Form1> test)
	{
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		var form = new Form1();
		form.Show();
		try
		{
			test(form);
		}
		finally
		{
			form.Close();
			form.Dispose();
		}
	}

	public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

	public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control => All(root).OfType<T>().First(c => match?.Invoke(c) ?? true);

	public static void Click(Control root, string text) => Find<Button>(root, b => b.Text == text).PerformClick();

	public static string Label(Control root, string prefix) => Find<Label>(root, l => l.Text.StartsWith(prefix)).Text;

	/// <summary>
	/// Form1's status line is the label just above the 12位 ADC 对比 button.
	/// </summary>
	public static string Status(Form1 form)
	{
		var adcButton = Find<Button>(form, b => b.Text == "12位 ADC 对比");
		return adcButton.Parent.Controls[adcButton.Parent.Controls.GetChildIndex(adcButton) - 1].Text;
	}

	public static PressureMapControl Map(Control root) => Find<PressureMapControl>(root);

	public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 10000)
	{
		var stopwatch = Stopwatch.StartNew();
		while (!condition())
		{
			Assert.True(stopwatch.ElapsedMilliseconds < timeoutMs, $"timed out waiting for {what}");
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	public static void Connect(Form1 form)
	{
		Find<ComboBox>(form, c => c.Items.Contains(DevicePort)).SelectedItem = DevicePort;
		Click(form, "连接");
		WaitFor(() => Status(form).StartsWith("采集正常"), "a capture");
	}

	/// <summary>
	/// Opens a modal dialog through the click and runs the handler inside its loop.
	/// </summary>
	public static void WithDialog<T>(Action open, Action<T> handle) where T : Form
	{
		using var timer = new System.Windows.Forms.Timer { Interval = 50 };
		timer.Tick += (_, _) =>
		{
			if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Modal) is { } dialog)
			{
				timer.Stop();
				try
				{
					handle(dialog);
				}
				finally
				{
					if (dialog.DialogResult == DialogResult.None)
					{
						dialog.Close();
					}
				}
			}
		};
		timer.Start();
		open();
		Assert.False(timer.Enabled, $"{typeof(T).Name} did not open");
	}

	/// <summary>
	/// What ReadCaptureFile does once its modal file dialog returns the chosen file.
	/// </summary>
	public static void ReadBack(Form1 form, string path)
	{
		SetField(form, "_currentReadFilePath", path);
		SetField(form, "_currentReadDirectory", Path.GetDirectoryName(path));
		Call(form, "RefreshDirectoryFiles");
		Call(form, "LoadFile", path);
	}

	private static void SetField(Form1 form, string name, object? value) =>
		typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, value);

	private static void Call(Form1 form, string name, params object[] args) =>
		typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);
}
