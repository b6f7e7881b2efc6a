using System.Collections;

namespace UtilAPI
{
	/// <summary>
	/// Represents a set of strings to choose one.
	/// </summary>
	public class StringSet
	{
		/// <summary>
		/// Duplicates are kept, since Append never checks for existing entries.
		/// </summary>
		ArrayList m_Set = new ArrayList();

		//--Set-- The set of possible strings are available here (read-only).
		public string[] Set
		{ get { return StringUtil.ToArray( m_Set ); } }
		
		//-Selected-- This is the selected value.
		public string Selected
		{
			get{ return m_Selected; }
			set{ Select( value ); }
		}
		/// <summary>
		/// An empty string means nothing is selected.
		/// </summary>
		string m_Selected = "";
	
		/// <summary>
		/// Add a new selectable value.
		/// </summary>
		public void Append( string New )
		{
			m_Set.Add( New );
		}

		public void Append( string[] New )
		{
			foreach( string s in New ) m_Set.Add( s );
		}
		
		/// <summary>
		/// Select the specified item in the list.
		/// </summary>
		public bool Select( string Sel )
		{
			// Null clears the selection and always succeeds.
			if( Sel == null )
			{
				m_Selected = "";
				return true;
			}
				
			foreach( string s in m_Set )
			if( Sel == s )
			{
				m_Selected = s;
				return true;
			}
			
			return false;
		}
				
		/// <summary>
		/// Selects the first matching value in the provided set.
		/// </summary>
		public bool SelectFirstMatch( string[] Possible, bool bPossibleFirst )
		{
			IEnumerable a, b;
			
			// The flag picks whose order decides the winner: true makes the earliest Possible
			// entry win, false the earliest set entry.
			if( bPossibleFirst )
			{
				a = Possible;
				b = m_Set;
			}
			else
			{
				a = m_Set;
				b = Possible;
			}

			foreach( string j in a )
			foreach( string i in b )
			if( j==i )
			{
				m_Selected = i;
				return true;
			}
			
			// On no match the selection is left unchanged.
			return false;
		}
	}
}
