using System;
using System.Threading;

namespace PressureSleepCapture;

/// <summary>
/// One 61 exchange per query. The device keeps the amplification set with 31, so the set is
/// sent only before the first query and when the parameter changes; a new session sends it again.
/// </summary>
public sealed class FullFrameQuerySession
{
	private const byte SetCommand = 0x31;
	private const byte QueryCommand = 0x61;
	private const int FrameLength = 1024;
	private byte? _setParameter;

	public byte[] Query(
		byte parameter,
		Action<byte[]> write,
		Func<int, CancellationToken, byte[]> readExact,
		CancellationToken cancellationToken)
	{
		if (_setParameter != parameter)
		{
			write([SetCommand, parameter]);
			_setParameter = parameter;
		}
		cancellationToken.ThrowIfCancellationRequested();
		write([QueryCommand, parameter]);
		return readExact(FrameLength, cancellationToken);
	}
}
