using System;
using System.Runtime.InteropServices;

namespace Quest.LogReader.SqlServer.SLS
{
	public partial class SLSAPIWrapper
	{
		#region Destructor
		~SLSAPIWrapper()
		{
			Dispose( false );
		}
		#endregion	// Destructor

		#region Methods
		/// <summary>
		/// Opens log file and reads it set by set, raising Read for each set and Finish at the end
		/// </summary>
		unsafe public int Open( string path, string pass, int recordsetIndex )
		{
			// Freeing the objects of an earlier Open first means a second Open on the same wrapper
			// closes the previous file instead of leaking it.
			destroyApi();
			m_recordsetIndex = recordsetIndex;

			m_LSClient = (CLogReaderLSClient*)NativeMemory.Alloc( (nuint)sizeof( CLogReaderLSClient ) );
			*m_LSClient = new CLogReaderLSClient( this );
			m_api = (CLSApi*)NativeMemory.Alloc( (nuint)sizeof( CLSApi ) );

			string info;
			// The file stays open after Read returns; only destroyApi closes it.
			int retcode = m_api->Read( path, pass, m_LSClient, out info );
			// Finish is raised whatever Read returned, so a failed open still gets exactly one
			// Finish.
			raise_Finish( this, new SLSFinishEventArgs( info, retcode ) );
			return retcode;
		}

		/// <summary>
		/// Frees SLSProcessorLibrary objects and the file they hold
		/// </summary>
		unsafe private void destroyApi()
		{
			if ( m_api != null )
			{
				m_api->Close();
				NativeMemory.Free( m_api );
				m_api = null;
			}
			if ( m_LSClient != null )
			{
				m_LSClient->m_wrapper.Free();
				NativeMemory.Free( m_LSClient );
				m_LSClient = null;
			}
		}

		// close() of the C runtime
		[ DllImport( "libc", EntryPoint = "close" ) ]
		private static extern int _close( int fd );
		#endregion	// Methods
	}
}
