using System;

namespace Quest.LogReader.SqlServer.SLS
{
	#region Public Classes
	/// <summary>
	/// Обертка содержит информацию об очередном считываемом блоке
	/// </summary>
	public class SLSData
	{
		#region Members

		private byte[] m_data;
		private int m_blockCount;
		private long m_actualSize;
		private long m_originalSize;
		private int m_threadCount;
		private int m_fileIndex;
		private long m_fileOffset;
		private int m_completionCode;
		private int m_recordsetIndex;

		#endregion	// Members

		#region Constructors
		/// <summary>
		/// Copies the data and the fields of a block set read by SLSProcessorLibrary
		/// </summary>
		unsafe public SLSData( SetBlock* block, int recordsetIndex )
		{
			// Copies actualSize bytes, not originalSize, so Data holds the block as stored and
			// stays valid apart from the native buffer. The long size is cast to int for the span
			// length.
			m_data = new ReadOnlySpan<byte>( block->data, (int)block->actualSize ).ToArray();
			m_blockCount = block->blockCount;
			m_actualSize = block->actualSize;
			m_originalSize = block->originalSize;
			m_threadCount = block->threadCount;
			m_fileIndex = block->fileIndex;
			m_fileOffset = block->fileOffset;
			m_completionCode = block->completionCode;
			m_recordsetIndex = recordsetIndex;
		}
		#endregion	// Constructors

		#region Properties

		// Blocks data
		public byte[] Data
		{
			get { return m_data; }
		}

		// Count of blocks in set
		public int BlockCount
		{
			get { return m_blockCount; }
		}

		// Actual size of blocks in set
		public long ActualSize
		{
			get { return m_actualSize; }
		}

		// Non compressed size of blocks in set
		public long OriginalSize
		{
			get { return m_originalSize; }
		}

		// Order number of thread for set
		public int ThreadCount
		{
			get { return m_threadCount; }
		}

		// File index of source log file
		public int FileIndex
		{
			get { return m_fileIndex; }
		}

		// Offset from the begin of source log file in bytes
		public long FileOffset
		{
			get { return m_fileOffset; }
		}

		// MS SQL Server returns mode for reading
		public int CompletionCode
		{
			get { return m_completionCode; }
		}

		// Index for api
		public int RecordsetIndex
		{
			get { return m_recordsetIndex; }
		} 
		#endregion	// Properties
	}


	/// <summary>
	/// Provides access SLSReadEventArgs class
	/// </summary>
	public class SLSReadEventArgs : EventArgs
	{
		#region Members

		private SLSData m_data;
		private bool m_cancel;

		#endregion	// Members

		#region Constructors
		/// <summary>
		/// Класс аргументов для события чтения очередного блока
		/// </summary>
		public SLSReadEventArgs( SLSData data )
		{
			m_data = data;
			// Reading continues by default, so with no Read subscribers every block is accepted.
			m_cancel = false;
		}
		#endregion	// Constructors

		#region Properties

		// Accesses SLSData structure
		public SLSData Data
		{
			get { return m_data; }
		}

		// Stop reading process
		public bool Cancel
		{
			get { return m_cancel; }
			set { m_cancel = value; }
		}
		#endregion	// Properties
	}


	/// <summary>
	/// Provides access SLSFinishEventArgs class
	/// </summary>
	public class SLSFinishEventArgs : EventArgs
	{
		#region Members

		private string m_info;
		private int  m_retcode;

		#endregion	// Members

		#region Constructors
		/// <summary>
		/// Класс аргументов для события окончания обработки
		/// </summary>
		public SLSFinishEventArgs( string info, int retcode )
		{
			m_info = info;
			m_retcode = retcode;
		}
		#endregion	// Constructors

		#region Properties

		// Some info about SQL Server
		public string Info
		{
			get { return m_info; }
		}

		public int Retcode
		{
			get { return m_retcode; }
		}
		#endregion	// Properties
	}
	#endregion	// Public Classes

	public delegate void SLSReadEventHandler( object sender, SLSReadEventArgs e );
	public delegate void SLSFinishEventHandler( object sender, SLSFinishEventArgs e );

	#region Обертка для работы с SLSProcessorLibrary
	/// <summary>
	/// Provides wrapper around SLSProcessorLibrary that encapsulates
	/// opening and processing log file and dispose.
	/// </summary>
	public partial class SLSAPIWrapper : IDisposable
	{
		#region Members

		// Internal reference to data structures into SLSProcessorLibrary
		unsafe private CLSApi* m_api;
		// Internal reference to data structures into SLSProcessorLibrary
		unsafe private CLogReaderLSClient* m_LSClient;

		private int m_recordsetIndex;
		#endregion	// Members

		#region Constructors
		/// <summary>
		/// Class wrapper around SLSProcessorLibrary 
		/// </summary>
		unsafe public SLSAPIWrapper()
		{
			// Both native pointers start null, so the instance holds no native structures until
			// they are assigned.
			m_api = null;
			m_LSClient = null;
		}
		#endregion	// Constructors

		#region Events
		/// <summary>
		/// Read event
		/// </summary>
		public event SLSReadEventHandler Read;

		// wrapper for raising event Read
		protected void raise_Read( object sender, SLSReadEventArgs e )
		{
			// Takes a local copy so that a handler unsubscribing between the null check and the
			// call cannot cause a null invocation.
			SLSReadEventHandler myHandler = Read;
			if ( myHandler != null )
			{
				myHandler( sender, e );
			}
		}
		

		/// <summary>
		/// Finish event
		/// </summary>
		public event SLSFinishEventHandler Finish;

		// wrapper for raising event Finish
		protected void raise_Finish( object sender, SLSFinishEventArgs e )
		{
			// Same local-copy pattern as raise_Read, for the Finish event.
			SLSFinishEventHandler myHandler = Finish;
			if ( myHandler != null )
			{
				myHandler( sender, e );
			}
		}
		#endregion	// Events

		#region Methods
		/// <summary>
		/// Works as a destructor
		/// </summary>
		private void closeApiWrapper()
		{
			destroyApi();
		}

		/// <summary>
		/// Opens log file
		/// </summary>
		public int Open( string path, string pass )
		{
			return Open( path, pass, 0 );
		}

		/// <summary>
		/// Opens log file
		/// </summary>
		public int Open( string path )
		{
			return Open( path, String.Empty, 0 );
		}

		#endregion	// Methods

		#region Wrappers
		/// <summary>
		/// Executes Read Event
		/// </summary>
		unsafe public bool OnReadInternal( SetBlock* block )
		{
			// Builds a fresh snapshot per block, tagged with the recordset index current at
			// callback time. Later changes to m_recordsetIndex do not alter data already
			// delivered.
			SLSReadEventArgs myEventArgs = new SLSReadEventArgs( new SLSData( block, m_recordsetIndex ) );
			raise_Read( this, myEventArgs );
			// Inverted for the native side: true means keep reading. A handler that sets Cancel
			// makes this return false and stops the read.
			return !myEventArgs.Cancel;
		}

		/// <summary>
		/// Closes file without destructing SLSProcessorLibrary object
		/// </summary>
		public static void CloseFile( int fId )
		{
			// Static and keyed only by the file id, so it leaves this instance's native API
			// pointers untouched.
			_close( fId );
		}
		#endregion	// Wrappers


		#region IDisposable Members

		/// <summary>
		/// Both branches end in destroyApi. The disposing path goes through closeApiWrapper, the
		/// other calls it directly.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( disposing ) 
			{
				closeApiWrapper();
			}
			else 
			{
				destroyApi();
			}
		}

		public void Dispose()
		{
			Dispose( true );

			// ensure that finalizer is never called on this object
			GC.SuppressFinalize( this );
		}

		#endregion
	}
	#endregion	// Обертка для работы с SLSProcessorLibrary
}
