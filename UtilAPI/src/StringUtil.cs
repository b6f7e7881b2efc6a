/*
 * Copies an ArrayList into a string array and joins strings with a delimiter.
 */
using System;
using System.Collections;
using System.Text;


namespace UtilAPI
{
	public class StringUtil
	{
		static public string[] ToArray( ArrayList al )
		{
			string[] sa = new String[al.Count];
			al.CopyTo( 0, sa, 0, al.Count );

			return sa;
		}

		static public string Tokenize( string[] Items, string Delim )
		{
			StringBuilder sb = new StringBuilder();

			for( int i=0; i<Items.Length; ++i )
			{
				// The delimiter goes only between items: {"a","b"} with "," gives "a,b"; an empty
				// array gives "".
				if( i > 0 ) sb.Append( Delim );
				sb.Append( Items[i] );
			}

			return sb.ToString();
		}
	}
}
