using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PressureSleepCapture;

/// <summary>
/// Readings are the 1024 12-bit ADC values; Values are the 8-bit points that the device derives
/// from them at its current amplification.
/// </summary>
public sealed record RawAdcFrame(ushort[] Readings, byte[] Values);

/// <summary>
/// Request: the single byte 71. Reply: FF FF, 1024 readings of 2 bytes (high byte first), then the
/// 1024 8-bit values.
/// </summary>
public static class RawAdcProtocol
{
	public const byte RequestCommand = 0x71;
	private const int PointCount = 1024;
	public const int MaxReading = 4095;
	private const int ReplyLength = 2 + PointCount * 3;

	public static RawAdcFrame Query(
		Action<byte[]> write,
		Func<byte[], int, int, int> read,
		CancellationToken token,
		int timeoutMs)
	{
		write([RequestCommand]);
		var stopwatch = Stopwatch.StartNew();
		var reply = new byte[ReplyLength];
		var count = 0;
		while (true)
		{
			token.ThrowIfCancellationRequested();
			if (stopwatch.ElapsedMilliseconds > timeoutMs)
			{
				throw new TimeoutException("ADC 返回超时");
			}
			try
			{
				count += read(reply, count, ReplyLength - count);
			}
			catch (TimeoutException)
			{
				// One short read timing out only means that the rest has not arrived yet.
				continue;
			}
			// Bytes before the FF FF header are dropped; a last lone FF may still begin it.
			var start = 0;
			while (start < count && (reply[start] != 0xFF || (start + 1 < count && reply[start + 1] != 0xFF)))
			{
				start++;
			}
			Buffer.BlockCopy(reply, start, reply, 0, count - start);
			count -= start;
			if (count == ReplyLength)
			{
				return Parse(reply);
			}
		}
	}

	private static RawAdcFrame Parse(byte[] reply)
	{
		var readings = new ushort[PointCount];
		for (var i = 0; i < PointCount; i++)
		{
			var reading = (reply[2 + 2 * i] << 8) | reply[3 + 2 * i];
			if (reading > MaxReading)
			{
				throw new InvalidDataException($"第 {i} 点 ADC 读数 {reading} 超过 12 位");
			}
			readings[i] = (ushort)reading;
		}
		var values = new byte[PointCount];
		Buffer.BlockCopy(reply, 2 + 2 * PointCount, values, 0, PointCount);
		return new RawAdcFrame(readings, values);
	}
}
