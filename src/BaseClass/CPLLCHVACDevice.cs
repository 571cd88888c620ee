/*
 * A heating or cooling device. A platform that shows an HVAC overview lists every paired device
 * of this kind on it.
 */
namespace SOLNOTEC.BaseClass
{
	public class CPLLCHVACDevice : SOLNOTECBaseDevice
	{
	}
}
