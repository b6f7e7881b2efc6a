// Stand-in for the product's licence check, which is not part of this code. It always refuses:
// no key, setting, date or class makes UtilAPI.Core.IsOKToRun pass.
namespace UtilAPI
{
	internal class Licence
	{
		// Whether the product may run: never.
		internal static bool IsValid()
		{
			return false;
		}
	}
}
