/*
 * Path helpers for SFTP. One method flags paths that carry dot segments or leading or trailing
 * dots. SplitPath and JoinPath turn a slash-separated path into a list of segments and back,
 * keeping a leading "/" as its own segment so absolute paths stay absolute after a round trip.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SSHServerAPI.SFTP {
    internal sealed class Utils {
        /// <summary>
        /// Returns true when the path starts or ends with a dot, or holds a "/./" or "/../"
        /// segment; "a/./b" and "a/.." give true, "a/b" gives false.
        /// </summary>
        internal static bool PathContainsDotOrDotDot( string strPath ) {
            if( strPath.StartsWith( "." ) || strPath.StartsWith( ".." ) )
                return true;
            if( strPath.EndsWith( "." ) || strPath.EndsWith( ".." ) )
                return true;
            if( strPath.IndexOf( "/./" ) >= 0 )
                return true;
            if( strPath.IndexOf( "/../" ) >= 0 )
                return true;

            return false;
        }

        /// <summary>
        /// Null or empty input gives an empty list; "/a//b/" gives "/", "a", "b", since the empty
        /// pieces from doubled or trailing slashes are dropped.
        /// </summary>
        internal static LinkedList<string> SplitPath( string strPath ) {
            LinkedList<string> DirSegs = new LinkedList<string>();

            if( !String.IsNullOrEmpty( strPath ) ) {
                if( strPath.StartsWith( "/" ) ) {
                    DirSegs.AddLast( new LinkedListNode<string>( "/" ) );
                }

                string[] strSegs = strPath.Split( '/' );
                foreach( string Seg in strSegs ) {
                    if( !String.IsNullOrEmpty( Seg ) ) {
                        DirSegs.AddLast( new LinkedListNode<string>( Seg ) );
                    }
                }
            }

            return DirSegs;
        }


        /// <summary>
        /// DirSegs must hold at least one segment, because First is read before the loop.
        /// </summary>
        internal static string JoinPath( ref LinkedList<string> DirSegs ) {
            StringBuilder strPath = new StringBuilder();
            // A leading "/" segment is written once here and skipped in the loop, so "/", "a", "b"
            // joins to "/a/b" and "a", "b" to "a/b".
            if( DirSegs.First.Value == "/" )
                strPath.Append( DirSegs.First.Value );

            bool bAppend = true;
            foreach( string Seg in DirSegs ) {
                if( Seg != "/" ) {
                    // The first non-root segment gets no separator and every later one is prefixed
                    // with "/".
                    if( bAppend ) {
                        bAppend = false;
                    } else {
                        strPath.Append( "/" );
                    }

                    strPath.Append( Seg );
                }
            }

            return strPath.ToString();
        }
    }
}
