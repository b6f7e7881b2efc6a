/*
 * Exposes any data source or sink as a Stream by forwarding each operation to a delegate the
 * caller assigns through the properties. Each capability flag reports only whether its own
 * delegate is set. When a delegate is missing, Read, Seek, Length and Position return 0, while
 * Write, Flush, SetLength and setting Position do nothing, so the stream never throws for an
 * unsupported operation. Delegates can be replaced at any time, and each call uses whichever
 * delegate is set at that moment.
 */
using System;
using System.IO;

namespace UtilAPI
{
	public class DynStream : System.IO.Stream
	{
		// Write delegate.
		public delegate void WriteDelegate( byte[] buffer, int offset, int count );
		// Read delegate.
		public delegate int ReadDelegate( byte[] buffer, int offset, int count );
		// Seek delegate.
		public delegate long SeekDelegate( long offset, System.IO.SeekOrigin origin );
		// Get length delegate.
		public delegate long GetLengthDelegate();
		// Set length delegate.
		public delegate void SetLengthDelegate( long nLen );							
		// Get stream position.
		public delegate long GetPositionDelegate();
		// Set stream position.
		public delegate void SetPositionDelegate( long nPos );
		// Flush stream.
		public delegate void FlushDelegate();
	
		// --m_WriteCB-- //
		private WriteDelegate m_WriteCB;
		
		public WriteDelegate WriteCB
		{
			get { return m_WriteCB; }
			set { m_WriteCB = value; }
		}
		
		// --m_ReadCB-- //
		private ReadDelegate m_ReadCB;
		
		public ReadDelegate ReadCB
		{
			get { return m_ReadCB; }
			set { m_ReadCB = value; }
		}
		
		// --m_SeekCB-- //
		private SeekDelegate m_SeekCB;
		
		public SeekDelegate SeekCB
		{
			get { return m_SeekCB; }
			set { m_SeekCB = value; }
		}
		
		// --m_GetLengthCB-- //
		private GetLengthDelegate m_GetLengthCB;
		
		public GetLengthDelegate GetLengthCB
		{
			get { return m_GetLengthCB; }
			set { m_GetLengthCB = value; }
		}
		
		// --m_SetLengthCB-- //
		private SetLengthDelegate m_SetLengthCB;
		
		public SetLengthDelegate SetLengthCB
		{
			get { return m_SetLengthCB; }
			set { m_SetLengthCB = value; }
		}
		
		// --m_GetPosCB-- //
		private GetPositionDelegate m_GetPosCB;
		
		public GetPositionDelegate GetPositionCB
		{
			get { return m_GetPosCB; }
			set { m_GetPosCB = value; }
		}		
		
		// --m_SetPosCB-- //
		private SetPositionDelegate m_SetPosCB;
		
		public SetPositionDelegate SetPositionCB
		{
			get { return m_SetPosCB; }
			set { m_SetPosCB = value; }
		}
		
		// --m_FlushCB-- //
		private FlushDelegate m_FlushCB;
		
		public FlushDelegate FlushCB
		{
			get { return m_FlushCB; }
			set { m_FlushCB = value; }
		}


		public override bool CanWrite
		{
			get { return WriteCB != null; }
		}

		public override bool CanRead
		{
			get { return ReadCB != null; }
		}

		public override bool CanSeek
		{
			// CanSeek looks only at SeekCB, so Position and SetLength can still work through their
			// own delegates while this reports false.
			get { return SeekCB != null; }
		}

		public override System.Int64 Length
		{
			get { return GetLengthCB != null? GetLengthCB() : 0; }
		}

		public override System.Int64 Position
		{
			// With no delegate the stream reports being at position 0 instead of throwing
			// NotSupportedException.
			get { return GetPositionCB != null? GetPositionCB() : 0; }
			// Setting Position with no delegate does nothing.
			set { if( SetPositionCB != null ) SetPositionCB( value ); }
		}

		public override void Flush()
		{
			if( FlushCB != null ) FlushCB();
		}

		public override System.Int64 Seek( System.Int64 offset, System.IO.SeekOrigin origin )
		{
			// With no SeekCB the result is 0 whatever is asked, e.g. Seek(10, SeekOrigin.Begin)
			// returns 0 and nothing moves.
			return SeekCB != null? SeekCB( offset, origin ) : 0;
		}

		public override void Write( byte[] buffer, int offset, int count )
		{
			// A count of zero or less never reaches WriteCB, so the delegate only sees writes of
			// at least one byte.
			if( WriteCB != null && count>0 ) WriteCB( buffer, offset, count );
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			// Returning 0 without a ReadCB looks like end of stream to callers, so a read loop
			// stops at once rather than failing.
			return ReadCB != null? ReadCB( buffer, offset, count ) : 0;
		}

		public override void SetLength( System.Int64 value )
		{
			if( SetLengthCB != null ) SetLengthCB( value );
		}
	}
}
