/*
 * Tests the logic behind the forms without any UI or port. This covers the fixed-point arithmetic
 * and layers of SleepPostureClassifier and its per-side posture smoothing. It also covers the
 * framing and timing of RawAdcProtocol.Query and the failure cases of
 * K144BootloaderProtocol.Upgrade. Serve fakes serial input: it hands out scripted replies in order
 * and can throw TimeoutException between them, so partial reads and silences replay exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PressureSleepCapture.Tests;

public class RuleTests
{
	[Theory]
	[InlineData(1006, 1 << 30, -2, 126)]
	[InlineData(1004, 1 << 30, -2, 126)]
	[InlineData(-1004, 1 << 30, -2, -126)]
	[InlineData(-1002, 1 << 30, -2, -125)]
	[InlineData(1000, SleepCnnWeightsCmsis.fc1_multiplier, SleepCnnWeightsCmsis.fc1_shift, 2)]
	[InlineData(3, 1 << 30, 2, 6)]
	public void RequantiseRoundsHalfAwayFromZero(int value, int multiplier, int shift, int expected) =>
		Assert.Equal(expected, SleepPostureClassifier.Requantize(value, multiplier, shift));

	[Fact]
	public void LayersSaturatePoolAndSkipThePadding()
	{
		sbyte[] input = [100, 100];
		// 100 × 127 × 2 = 25 400, halved to 12 700, saturates to 127; the negative sum clamps to
		// -128, or to 0 when the last argument is 0.
		Assert.Equal([127], SleepPostureClassifier.FullyConnected(input, [127, 127], [0], 1 << 30, 0, -128));
		Assert.Equal([-128], SleepPostureClassifier.FullyConnected(input, [-127, -127], [0], 1 << 30, 0, -128));
		Assert.Equal([0], SleepPostureClassifier.FullyConnected(input, [-127, -127], [0], 1 << 30, 0, 0));

		sbyte[] map = [1, -5, 7, 2, 3, 4, -1, -9, -8, -7, 0, 0, -6, -2, 0, -3];
		// Each output is the maximum of one 2 × 2 block of the 4 × 4 map, e.g. 1, -5, 3, 4 gives 4
		// and -8, -7, -6, -2 gives -2.
		Assert.Equal([4, 7, -2, 0], SleepPostureClassifier.MaxPool2x2(map, 4, 4, 1));

		// Weights 1 with a centre of 2, multiplier × 2^1 = 1.0; each output sees the other three
		// points of the 2 × 2 input and twice its own, the padding adding nothing.
		sbyte[] weights = [1, 1, 1, 1, 2, 1, 1, 1, 1];
		// Output 0 is 1 + 2 + 3 + 4 plus the centre weight's extra 1, giving 11.
		Assert.Equal([11, 12, 13, 14], SleepPostureClassifier.Conv3x3Relu([1, 2, 3, 4], 2, 2, 1, weights, [0], 1 << 30, 1, 0));
		// The last argument 128 is added to each real input, so the -128 inputs become 0 and only
		// the bias 5 remains.
		Assert.Equal([5, 5, 5, 5], SleepPostureClassifier.Conv3x3Relu([-128, -128, -128, -128], 2, 2, 1, weights, [5], 1 << 30, 1, 128));
	}

	[Fact]
	public void PostureIsSmoothedPerSideUntilReset()
	{
		var frame = FormHarness.Frame;
		byte[] supine = new byte[512], side = new byte[512];
		SleepPostureClassifier.ExtractSide(frame, PressureSide.Left, supine);
		SleepPostureClassifier.ExtractSide(frame, PressureSide.Right, side);
		// ResetAll clears the smoothing windows, which persist across calls and tests.
		SleepPostureClassifier.ResetAll();
		Assert.Equal(SleepPosture.Supine, SleepPostureClassifier.ClassifySide(supine, PressureSide.Left));
		// Side data on the left still reads supine: one vote each is a tie, which keeps the shown
		// posture.
		Assert.Equal(SleepPosture.Supine, SleepPostureClassifier.ClassifySide(side, PressureSide.Left));
		// The right side has its own window, so its first vote decides.
		Assert.Equal(SleepPosture.Side, SleepPostureClassifier.ClassifySide(side, PressureSide.Right));
		// Left's window now holds supine, side, side, so side wins.
		Assert.Equal(SleepPosture.Side, SleepPostureClassifier.ClassifySide(side, PressureSide.Left));
		// A tie in the window keeps the shown posture.
		Assert.Equal(SleepPosture.Side, SleepPostureClassifier.ClassifySide(supine, PressureSide.Left));
		SleepPostureClassifier.ResetAll();
		Assert.Equal(SleepPosture.None, SleepPostureClassifier.ClassifySide(new byte[512], PressureSide.Left));
	}

	/// <summary>
	/// Each read copies up to count bytes from the current reply and takes the next only when that
	/// one is used up. A throwing reply raises at that read, and an exhausted queue makes Dequeue
	/// throw InvalidOperationException.
	/// </summary>
	private static Func<byte[], int, int, int> Serve(params Func<byte[]>[] replies)
	{
		var queue = new Queue<Func<byte[]>>(replies);
		byte[] pending = [];
		return (buffer, offset, count) =>
		{
			pending = pending.Length > 0 ? pending : queue.Dequeue()();
			var length = Math.Min(count, pending.Length);
			Array.Copy(pending, 0, buffer, offset, length);
			pending = pending.Skip(length).ToArray();
			return length;
		};
	}

	private static byte[] Timeout() => throw new TimeoutException();

	[Fact]
	public void AdcQuerySkipsStrayBytesAndWaitsThroughShortTimeouts()
	{
		// Five leading bytes come first, then 1024 big-endian readings equal to their index, then
		// 1024 values i / 4, so value 1023 is 255.
		var reply = new byte[] { 0x12, 0xFF, 0x00, 0xFF, 0xFF }.Concat(Enumerable.Range(0, 1024).SelectMany(i => new[] { (byte)(i >> 8), (byte)i }))
			.Concat(Enumerable.Range(0, 1024).Select(i => (byte)(i / 4))).ToArray();
		var written = new List<byte[]>();
		// The reply comes as 1000 bytes, a timeout, then the rest, so the query must ride out the
		// timeout within its 1000 ms budget.
		var frame = RawAdcProtocol.Query(written.Add, Serve(() => reply.Take(1000).ToArray(), Timeout, () => reply.Skip(1000).ToArray()), CancellationToken.None, 1000);
		Assert.Equal([0x71], written.Single());
		Assert.Equal(Enumerable.Range(0, 1024).Select(i => (ushort)i), frame.Readings);
		Assert.Equal(255, frame.Values[1023]);

		// Index 5 is the high byte of reading 0; 0x10 makes it 0x1000 = 4096, beyond 12 bits, and
		// the frame must be refused.
		reply[5] = 0x10;
		Assert.Throws<InvalidDataException>(() => RawAdcProtocol.Query(_ => { }, Serve(() => reply), CancellationToken.None, 1000));
	}

	[Fact]
	public void AdcQueryEndsOnItsBudgetOrOnCancellation()
	{
		// Every read waits 20 ms and then times out, so only the budget or the token can end the
		// query.
		Func<byte[], int, int, int> silent = (_, _, _) =>
		{
			Thread.Sleep(20);
			throw new TimeoutException();
		};
		Assert.Throws<TimeoutException>(() => RawAdcProtocol.Query(_ => { }, silent, CancellationToken.None, 200));
		using var cts = new CancellationTokenSource(100);
		// The token fires after 100 ms, well inside the 5000 ms budget, so cancellation ends the
		// query.
		Assert.Throws<OperationCanceledException>(() => RawAdcProtocol.Query(_ => { }, silent, cts.Token, 5000));
	}

	[Fact]
	public void UpgradeFailsWhenTheChecksumIsRefusedOrTheDeviceIsSilent()
	{
		var written = new List<byte[]>();
		var progress = new List<int>();
		// The first three replies are accepted and the fourth refused, which must surface as the
		// checksum failure message.
		byte[] Accept() => [0x06];
		var refusal = Assert.Throws<InvalidDataException>(() => K144BootloaderProtocol.Upgrade(
			new byte[300], written.Add, Serve(Accept, Accept, Accept, () => [0x15]), (done, _) => progress.Add(done), CancellationToken.None));
		Assert.Equal("设备校验失败", refusal.Message);
		// The start frame carries the length 300 as four big-endian bytes 00 00 01 2C.
		Assert.Equal([0xB0, 0, 0, 1, 0x2C], written[0]);
		Assert.Equal([0xB1, 0, 1], written[2].Take(3));
		// The second block holds the last 44 bytes (300 - 256) after its three-byte header, then
		// 0xFF; progress is reported once per block.
		Assert.Equal(0xFF, written[2][3 + 44]);
		Assert.Equal([1, 2], progress);

		var silence = Assert.Throws<TimeoutException>(() => K144BootloaderProtocol.Upgrade(
			new byte[300], _ => { }, Serve(Timeout), (_, _) => { }, CancellationToken.None));
		Assert.Equal("设备无响应", silence.Message);
	}
}
