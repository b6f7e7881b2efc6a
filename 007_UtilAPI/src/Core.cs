using System;
using System.Resources;

namespace UtilAPI
{
	/// <summary>
	/// Server-wide services: message strings, settings, the log and the shared counts.
	/// </summary>
	public class Core
	{
		// The strings resource held by SSHResources.
		private static ResourceManager s_Strings = new ResourceManager("SSHResources.Strings", typeof(SSHResources.Base).Assembly);

		/// <summary>
		/// The text of a message id; an id the resource does not hold comes back unchanged, since
		/// some callers pass a format string instead of an id.
		/// </summary>
		public static string GetString(string strID)
		{
			if(strID == null || strID.Length == 0)
				return strID;

			string strText = null;
			try
			{
				strText = s_Strings.GetString(strID);
			}
			catch(MissingManifestResourceException)
			{
			}

			return strText != null ? strText : strID;
		}

		/// <summary>
		/// Fills {0}, {1}… with the arguments; text whose placeholders the arguments do not cover
		/// comes back as it is.
		/// </summary>
		public static string FormatString(string strFormat, params object[] args)
		{
			if(strFormat == null || args == null || args.Length == 0)
				return strFormat;

			try
			{
				return String.Format(strFormat, args);
			}
			catch(FormatException)
			{
				return strFormat;
			}
		}
	}
}
