namespace PressureSleepCapture;

public enum PressureSide { Left, Right }

public enum SleepPose { Up, Side }

/// <summary>
/// The order follows the device's posture codes '0'–'3'.
/// </summary>
public enum SleepPosture { None, Supine, Side, Other }

/// <summary>
/// FullFrame61 comes first so that it is the default.
/// </summary>
public enum QueryMode { FullFrame61, DevicePostureA1A2 }

public enum SpeechSideMode { Off, Both, Left, Right }

public static class SleepTypeExtensions
{
	public static string GetDisplayName(this PressureSide side) => side == PressureSide.Left ? "左侧" : "右侧";

	public static string GetDisplayName(this SleepPose pose) => pose == SleepPose.Up ? "仰睡" : "侧睡";
}
