using System;
using System.Collections.Generic;
using System.Linq;

namespace PressureSleepCapture;

/// <summary>
/// Local posture classifier for one 32 × 16 side: an int8 CNN computed the CMSIS-NN way (HWC
/// activations, int32 accumulators requantised by a Q31 multiplier and shift), followed by a short
/// per-side majority so that one odd frame does not flip the shown posture.
/// </summary>
public static class SleepPostureClassifier
{
	private const int Rows = 32;
	private const int Columns = 16;
	private const int FrameWidth = 32;
	/// <summary>
	/// Points at or below this value are sensor noise, and fewer active points than the empty-bed
	/// area mean nobody is lying on that side.
	/// </summary>
	private const int NoiseFloor = 8;
	private const int EmptyBedArea = 20;
	/// <summary>
	/// The two fc2 outputs must differ by at least this many logit units, else the answer is Other.
	/// </summary>
	private const float OtherMarginLogits = 1.0f;
	private const int HistoryLength = 5;
	private static readonly int OtherMargin = (int)Math.Ceiling(OtherMarginLogits / SleepCnnWeightsCmsis.fc2_output_scale);
	private static readonly Queue<SleepPosture>[] History = [new(), new()];
	private static readonly SleepPosture?[] Shown = new SleepPosture?[2];

	public static void ResetAll()
	{
		foreach (var history in History)
		{
			history.Clear();
		}
		Array.Clear(Shown, 0, Shown.Length);
	}

	public static void ExtractSide(byte[] frame, PressureSide side, byte[] buffer)
	{
		var xStart = side == PressureSide.Left ? 0 : Columns;
		for (var y = 0; y < Rows; y++)
		{
			Buffer.BlockCopy(frame, y * FrameWidth + xStart, buffer, y * Columns, Columns);
		}
	}

	public static SleepPosture ClassifySide(byte[] input, PressureSide side)
	{
		var posture = ActiveArea(input) < EmptyBedArea ? SleepPosture.None : RunNetwork(input);
		var history = History[(int)side];
		history.Enqueue(posture);
		if (history.Count > HistoryLength)
		{
			history.Dequeue();
		}
		// The shown posture changes only when another one is strictly more frequent in the window.
		var best = history.GroupBy(p => p).OrderByDescending(g => g.Count()).First();
		var shown = Shown[(int)side];
		if (shown is null || best.Count() > history.Count(p => p == shown))
		{
			Shown[(int)side] = best.Key;
		}
		return Shown[(int)side]!.Value;
	}

	public static string ToDisplayName(SleepPosture posture) => posture switch
	{
		SleepPosture.None => "无人",
		SleepPosture.Supine => "仰睡",
		SleepPosture.Side => "侧睡",
		_ => "其他"
	};

	public static int ActiveArea(byte[] side512) => side512.Count(value => value > NoiseFloor);

	private static SleepPosture RunNetwork(byte[] input)
	{
		var x = input.Select(value => (sbyte)(value - 128)).ToArray();
		// The input zero point is -128, so conv1 adds 128 back and padding stays at no pressure.
		var c1 = Conv3x3Relu(x, Rows, Columns, 1, SleepCnnWeightsCmsis.conv1_weights, SleepCnnWeightsCmsis.conv1_bias, SleepCnnWeightsCmsis.conv1_multiplier, SleepCnnWeightsCmsis.conv1_shift, 128);
		var p1 = MaxPool2x2(c1, Rows, Columns, SleepCnnWeightsCmsis.conv1_bias.Length);
		var c2 = Conv3x3Relu(p1, Rows / 2, Columns / 2, SleepCnnWeightsCmsis.conv1_bias.Length, SleepCnnWeightsCmsis.conv2_weights, SleepCnnWeightsCmsis.conv2_bias, SleepCnnWeightsCmsis.conv2_multiplier, SleepCnnWeightsCmsis.conv2_shift, 0);
		var p2 = MaxPool2x2(c2, Rows / 2, Columns / 2, SleepCnnWeightsCmsis.conv2_bias.Length);
		var c3 = Conv3x3Relu(p2, Rows / 4, Columns / 4, SleepCnnWeightsCmsis.conv2_bias.Length, SleepCnnWeightsCmsis.conv3_weights, SleepCnnWeightsCmsis.conv3_bias, SleepCnnWeightsCmsis.conv3_multiplier, SleepCnnWeightsCmsis.conv3_shift, 0);
		var p3 = MaxPool2x2(c3, Rows / 4, Columns / 4, SleepCnnWeightsCmsis.conv3_bias.Length);
		var f1 = FullyConnected(p3, SleepCnnWeightsCmsis.fc1_weights, SleepCnnWeightsCmsis.fc1_bias, SleepCnnWeightsCmsis.fc1_multiplier, SleepCnnWeightsCmsis.fc1_shift, 0);
		var logits = FullyConnected(f1, SleepCnnWeightsCmsis.fc2_weights, SleepCnnWeightsCmsis.fc2_bias, SleepCnnWeightsCmsis.fc2_multiplier, SleepCnnWeightsCmsis.fc2_shift, sbyte.MinValue);
		var margin = logits[0] - logits[1];
		if (Math.Abs(margin) < OtherMargin)
		{
			return SleepPosture.Other;
		}
		return margin > 0 ? SleepPosture.Supine : SleepPosture.Side;
	}

	/// <summary>
	/// 3 × 3 convolution with zero padding, weights laid out [out][ky][kx][in], then ReLU through
	/// the int8 saturation.
	/// </summary>
	internal static sbyte[] Conv3x3Relu(sbyte[] input, int height, int width, int inChannels, sbyte[] weights, int[] bias, int multiplier, int shift, int inputOffset)
	{
		var outChannels = bias.Length;
		var output = new sbyte[height * width * outChannels];
		for (var y = 0; y < height; y++)
		{
			for (var x = 0; x < width; x++)
			{
				for (var o = 0; o < outChannels; o++)
				{
					var acc = bias[o];
					for (var ky = 0; ky < 3; ky++)
					{
						for (var kx = 0; kx < 3; kx++)
						{
							var iy = y + ky - 1;
							var ix = x + kx - 1;
							if (iy < 0 || iy >= height || ix < 0 || ix >= width)
							{
								continue;
							}
							for (var c = 0; c < inChannels; c++)
							{
								acc += (input[(iy * width + ix) * inChannels + c] + inputOffset) * weights[((o * 3 + ky) * 3 + kx) * inChannels + c];
							}
						}
					}
					output[(y * width + x) * outChannels + o] = Saturate(Requantize(acc, multiplier, shift), 0);
				}
			}
		}
		return output;
	}

	internal static sbyte[] MaxPool2x2(sbyte[] input, int height, int width, int channels)
	{
		var output = new sbyte[height / 2 * (width / 2) * channels];
		for (var y = 0; y < height / 2; y++)
		{
			for (var x = 0; x < width / 2; x++)
			{
				for (var c = 0; c < channels; c++)
				{
					int At(int dy, int dx) => input[((2 * y + dy) * width + 2 * x + dx) * channels + c];
					output[(y * (width / 2) + x) * channels + c] = (sbyte)Math.Max(Math.Max(At(0, 0), At(0, 1)), Math.Max(At(1, 0), At(1, 1)));
				}
			}
		}
		return output;
	}

	internal static sbyte[] FullyConnected(sbyte[] input, sbyte[] weights, int[] bias, int multiplier, int shift, int activationMin)
	{
		var output = new sbyte[bias.Length];
		for (var o = 0; o < bias.Length; o++)
		{
			var acc = bias[o];
			for (var i = 0; i < input.Length; i++)
			{
				acc += input[i] * weights[o * input.Length + i];
			}
			output[o] = Saturate(Requantize(acc, multiplier, shift), activationMin);
		}
		return output;
	}

	/// <summary>
	/// value × multiplier / 2^31 × 2^shift: a positive shift scales the value up before the Q31
	/// multiply, a negative one is a right shift after it. Both steps round half away from zero.
	/// </summary>
	internal static int Requantize(int value, int multiplier, int shift)
	{
		var product = ((long)value << Math.Max(shift, 0)) * multiplier;
		var high = (product + (product >= 0 ? 1L << 30 : -(1L << 30))) / (1L << 31);
		var rightShift = Math.Max(-shift, 0);
		var half = rightShift == 0 ? 0 : 1L << (rightShift - 1);
		return (int)((high + (high >= 0 ? half : -half)) / (1L << rightShift));
	}

	private static sbyte Saturate(int value, int activationMin) => (sbyte)Math.Min(sbyte.MaxValue, Math.Max(activationMin, value));
}
