namespace UtilAPI
{
	/// <summary>
	/// Sizes in bytes for the algorithm names the transport negotiates; an unknown name gives 0.
	/// </summary>
	public class Utils
	{
		// Digest size of the hash a kex name ends with, e.g. diffie-hellman-group14-sha1.
		public static int GetHashSize(string strKexAlgo)
		{
			if(strKexAlgo.EndsWith("sha1"))
				return 20;
			return strKexAlgo.EndsWith("md5") ? 16 : 0;
		}

		public static int GetCipherBlockSize(string strAlgo)
		{
			switch(strAlgo)
			{
				case "aes256-cbc":
				case "aes128-cbc":
					return 16;
				case "3des-cbc":
				case "blowfish-cbc":
				case "cast128-cbc":
					return 8;
				default:
					return 0;
			}
		}

		// A CBC cipher's IV is one block.
		public static int GetCipherIVLength(string strAlgo)
		{
			return GetCipherBlockSize(strAlgo);
		}

		public static int GetCipherKeyLength(string strAlgo)
		{
			switch(strAlgo)
			{
				case "aes256-cbc":
					return 32;
				case "3des-cbc":
					return 24;
				case "aes128-cbc":
				case "blowfish-cbc":
				case "cast128-cbc":
					return 16;
				default:
					return 0;
			}
		}

		public static int GetHMACSize(string strAlgo)
		{
			switch(strAlgo)
			{
				case "hmac-sha1":
					return 20;
				case "hmac-md5":
					return 16;
				default:
					return 0;
			}
		}

		// The HMAC key is as long as its output.
		public static int GetHMACKeyLength(string strAlgo)
		{
			return GetHMACSize(strAlgo);
		}
	}
}
