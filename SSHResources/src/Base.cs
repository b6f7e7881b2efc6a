/*
 * Declares an empty public class whose only constructor takes no arguments and sets no state.
 */
using System.Resources;

namespace SSHResources
{
	public class Base
	{
		public Base()
		{
		}
	}
}
