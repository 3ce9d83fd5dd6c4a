// Stand-in for the native SLSProcessorLibrary, which can't be had here. It reads the log file
// as it stands, in sets of up to 16 blocks of 512 bytes, with one reading thread; it does not
// decompress or decrypt, so the password is taken and not used.
using System.Runtime.InteropServices;
using Quest.LogReader.SqlServer.SLS;

/// <summary>
/// Set of blocks handed to the client
/// </summary>
public unsafe struct SetBlock
{
	public byte* data;
	public int blockCount;
	public long actualSize;
	public long originalSize;
	public int threadCount;
	public int fileIndex;
	public long fileOffset;
	public int completionCode;
}

/// <summary>
/// Client that hands each set to the wrapper
/// </summary>
public unsafe struct CLogReaderLSClient
{
	// Weak, so that the wrapper's finalizer can still run
	public GCHandle m_wrapper;

	public CLogReaderLSClient( SLSAPIWrapper wrapper )
	{
		m_wrapper = GCHandle.Alloc( wrapper, GCHandleType.Weak );
	}

	// Returns false to stop reading
	public bool OnRead( SetBlock* block )
	{
		SLSAPIWrapper wrapper = (SLSAPIWrapper)m_wrapper.Target;
		return wrapper != null && wrapper.OnReadInternal( block );
	}
}

/// <summary>
/// Reader of a log file, which keeps its descriptor until it is closed
/// </summary>
public unsafe struct CLSApi
{
	private const int BlockSize = 512;
	private const int SetSize = 16 * BlockSize;

	private int m_fd;

	// Returns 0, or the errno of a failed open or read; info is the system's message for it
	public int Read( string path, string pass, CLogReaderLSClient* client, out string info )
	{
		m_fd = open( path, 0 );	// O_RDONLY
		if ( m_fd < 0 )
			return fail( out info );

		byte* buffer = stackalloc byte[ SetSize ];
		long offset = 0;
		for ( ;; )
		{
			nint count = read( m_fd, buffer, SetSize );
			if ( count < 0 )
				return fail( out info );
			if ( count == 0 )
				break;

			SetBlock block = new SetBlock
			{
				data = buffer,
				blockCount = (int)( ( count + BlockSize - 1 ) / BlockSize ),
				actualSize = count,
				originalSize = count,
				fileIndex = m_fd,
				fileOffset = offset
			};
			offset += count;
			if ( !client->OnRead( &block ) )
				break;
		}
		info = path + ": " + offset + " bytes read";
		return 0;
	}

	public void Close()
	{
		if ( m_fd >= 0 )
			close( m_fd );
		m_fd = -1;
	}

	private static int fail( out string info )
	{
		int errno = Marshal.GetLastPInvokeError();
		info = Marshal.GetPInvokeErrorMessage( errno );
		return errno;
	}

	[ DllImport( "libc", SetLastError = true ) ]
	private static extern int open( string path, int flags );
	[ DllImport( "libc", SetLastError = true ) ]
	private static extern nint read( int fd, byte* buffer, nint count );
	[ DllImport( "libc" ) ]
	private static extern int close( int fd );
}
