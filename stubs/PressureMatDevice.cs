// Stand-in for the bed mat's K144 controller board, not the real firmware: speaks its serial
// protocol on stdin/stdout, and stubs/run-with-device.sh joins it to a pseudo-terminal with socat.
// Usage: PressureMatDevice [--image FILE] frame.txt [frame.txt ...]
// Frames are hex text files of 1024 values, served in turn: one per 61 query or A1/A2 pair.
// 31 PP sets the amplification that scales the 61 values (96 gives the file's values); A1/A2
// carry a posture code and area from this stand-in's own rule; 71 sends 12-bit readings behind
// the current frame; B0/B1/B2 take a firmware image, written to --image FILE when accepted.
using System.IO.Hashing;

const int DefaultAmplification = 0x96;
const int PressedValue = 20;
const int BlockSize = 256;
var framePaths = new List<string>();
string? imagePath = null;
for (var i = 0; i < args.Length; i++)
{
	if (args[i] == "--image" && i + 1 < args.Length)
	{
		imagePath = args[++i];
	}
	else
	{
		framePaths.Add(args[i]);
	}
}
if (framePaths.Count == 0)
{
	Console.Error.WriteLine("usage: PressureMatDevice [--image FILE] frame.txt [frame.txt ...]");
	return 2;
}
var frames = framePaths.Select(path => File.ReadAllText(path).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
	.SelectMany(token => token.Chunk(2)).Select(pair => Convert.ToByte(new string(pair), 16)).ToArray()).ToList();
if (frames.FirstOrDefault(frame => frame.Length != 1024) is { } wrong)
{
	Console.Error.WriteLine($"a frame file holds {wrong.Length} values, not 1024");
	return 2;
}
var input = Console.OpenStandardInput();
var output = Console.OpenStandardOutput();
var amplification = DefaultAmplification;
var served = 0;
var current = frames[0];
byte[]? image = null;
var nextBlock = 0;
try
{
	while (true)
	{
		switch (ReadByte())
		{
			case 0x31:
				amplification = ReadByte();
				break;
			case 0x61:
				ReadByte();
				current = NextFrame();
				Send(current.Select(value => Scale(value * 16)).ToArray());
				break;
			case 0xA1:
				current = NextFrame();
				Send(SideReply(0));
				break;
			case 0xA2:
				Send(SideReply(16));
				break;
			case 0x71:
				Send([0xFF, 0xFF, .. current.SelectMany(value => new[] { (byte)(value * 16 >> 8), (byte)(value * 16) }), .. current.Select(value => Scale(value * 16))]);
				break;
			case 0xB0:
				var length = (int)ReadUInt32();
				image = length is > 0 and <= 1 << 20 ? new byte[length] : null;
				nextBlock = 0;
				Reply(image is not null);
				break;
			case 0xB1:
				var index = ReadByte() << 8 | ReadByte();
				var block = Enumerable.Range(0, BlockSize).Select(_ => (byte)ReadByte()).ToArray();
				var sum = ReadByte();
				var accepted = image is not null && index == nextBlock && index * BlockSize < image.Length && (byte)block.Sum(b => b) == sum;
				if (accepted)
				{
					Array.Copy(block, 0, image!, index * BlockSize, Math.Min(BlockSize, image!.Length - index * BlockSize));
					nextBlock++;
				}
				Reply(accepted);
				break;
			case 0xB2:
				var crc = ReadUInt32();
				var complete = image is not null && nextBlock * BlockSize >= image.Length && Crc32.HashToUInt32(image) == crc;
				if (complete && imagePath is not null)
				{
					File.WriteAllBytes(imagePath, image!);
				}
				image = null;
				Reply(complete);
				break;
		}
	}
}
catch (EndOfStreamException)
{
	return 0;
}

int ReadByte() => input.ReadByte() is var value and >= 0 ? value : throw new EndOfStreamException();

uint ReadUInt32() => (uint)(ReadByte() << 24 | ReadByte() << 16 | ReadByte() << 8 | ReadByte());

byte[] NextFrame() => frames[served++ % frames.Count];

// The 12-bit reading behind a file value v is 16 v; 31 96 maps it back to v.
byte Scale(int reading) => (byte)Math.Min(255, reading * amplification / (16 * DefaultAmplification));

// The posture rule: nobody below 20 pressed points, else the mean pressed width of the pressed rows
// tells a broad supine body from a narrow side one, with Other between them.
byte[] SideReply(int xStart)
{
	var side = Enumerable.Range(0, 32).SelectMany(y => current.Skip(y * 32 + xStart).Take(16)).ToArray();
	var area = side.Count(value => value > PressedValue);
	var rows = Enumerable.Range(0, 32).Count(y => side.Skip(y * 16).Take(16).Any(value => value > PressedValue));
	var width = area / (double)Math.Max(rows, 1);
	var code = area < 20 ? '0' : width >= 5.5 ? '1' : width <= 4 ? '2' : '3';
	return [0xFF, 0xFF, (byte)code, (byte)(area >> 8), (byte)area, .. side];
}

void Send(byte[] data)
{
	output.Write(data);
	output.Flush();
}

void Reply(bool accepted) => Send([accepted ? (byte)0x06 : (byte)0x15]);
