/*
 * The enumerations of the device models. The first value of each is the neutral one that a new
 * device holds.
 */
namespace SOLNOTEC.BaseClass
{
	public enum SOLNOTECSwitchCat { none }

	public enum SOLNOTECShowerMode { unknown, off, on }

	public enum SOLNOTECSnowMeltMode { unknown, idle, melting }

	public enum SOLNOTECMediaPlayerState { unknown, stopped, paused, playing, buffering }

	public enum SOLNOTECMediaKind { unknown }

	public enum SOLNOTECLockAccess { always }

	public enum SOLNOTECLockError { none, other }

	public enum SOLNOTECSensorKind { none, contactClosure, occupancy, water }
}
namespace SOLNOTEC.BaseClass
{
	/// <summary>How a sensor's state is reported as a level: not at all, or 0 to 100 percent in steps of 1.</summary>
	public enum SensorUnits { none, percent1 }
}
