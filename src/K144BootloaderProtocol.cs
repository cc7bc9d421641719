using System;
using System.IO;
using System.IO.Hashing;
using System.Threading;

namespace PressureSleepCapture;

/// <summary>
/// The K144 bootloader exchange; each request is answered by one byte, 06 to accept, 15 to refuse.
/// Start: B0 and the image length (4 bytes, high first). Block: B1, the block index (2 bytes, high
/// first), 256 image bytes (the last block padded with FF) and their sum modulo 256. End: B2 and
/// the CRC-32 of the image (4 bytes, high first).
/// </summary>
public static class K144BootloaderProtocol
{
	public const int BlockSize = 256;
	private const byte StartCommand = 0xB0;
	private const byte BlockCommand = 0xB1;
	private const byte EndCommand = 0xB2;
	private const byte Accept = 0x06;

	public static void Upgrade(
		byte[] image,
		Action<byte[]> write,
		Func<byte[], int, int, int> read,
		Action<int, int> progress,
		CancellationToken token)
	{
		Exchange(write, read, [StartCommand, .. BigEndian((uint)image.Length)], "设备拒绝开始升级");
		var blockCount = (image.Length + BlockSize - 1) / BlockSize;
		for (var index = 0; index < blockCount; index++)
		{
			token.ThrowIfCancellationRequested();
			var request = new byte[BlockSize + 4];
			request[0] = BlockCommand;
			request[1] = (byte)(index >> 8);
			request[2] = (byte)index;
			var length = Math.Min(BlockSize, image.Length - index * BlockSize);
			for (var i = 0; i < BlockSize; i++)
			{
				request[3 + i] = i < length ? image[index * BlockSize + i] : (byte)0xFF;
				request[BlockSize + 3] += request[3 + i];
			}
			Exchange(write, read, request, $"设备拒绝第 {index + 1} 块");
			progress(index + 1, blockCount);
		}
		token.ThrowIfCancellationRequested();
		Exchange(write, read, [EndCommand, .. BigEndian(Crc32.HashToUInt32(image))], "设备校验失败");
	}

	private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

	private static void Exchange(Action<byte[]> write, Func<byte[], int, int, int> read, byte[] request, string refusal)
	{
		write(request);
		var reply = new byte[1];
		try
		{
			read(reply, 0, 1);
		}
		catch (TimeoutException)
		{
			throw new TimeoutException("设备无响应");
		}
		if (reply[0] != Accept)
		{
			throw new InvalidDataException(refusal);
		}
	}
}
