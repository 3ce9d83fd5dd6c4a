/*
 * Runs the log wrapper against a temporary file of random bytes and reads descriptor state through
 * /proc/self/fd, so the tests need Linux. They check how the file is split into sets and where
 * each set starts, that setting Cancel in a Read handler stops reading, and what code is reported
 * for a file that can't be opened. They also check that CloseFile, Dispose and the finalizer each
 * close the file, which Open leaves open after it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace Quest.LogReader.SqlServer.SLS.Tests
{
	public class SLSAPIWrapperTests
	{
		// Two whole sets of 16 blocks and a short block
		private static string writeLog()
		{
			// 2*16*512+100 = 16484 bytes, and the fixed seed makes the content the same on every
			// run.
			byte[] bytes = new byte[ 2 * 16 * 512 + 100 ];
			new Random( 1 ).NextBytes( bytes );
			string path = Path.GetTempFileName();
			File.WriteAllBytes( path, bytes );
			return path;
		}

		// What descriptor fd points at, null when it is closed
		private static string target( int fd )
		{
			return new FileInfo( "/proc/self/fd/" + fd ).LinkTarget;
		}

		[ Fact ]
		public void OpenReadsTheFileSetBySetThenFinishes()
		{
			string path = writeLog();
			List<SLSData> sets = new List<SLSData>();
			SLSFinishEventArgs finish = null;
			using ( SLSAPIWrapper api = new SLSAPIWrapper() )
			{
				api.Read += ( sender, e ) => sets.Add( e.Data );
				api.Finish += ( sender, e ) => finish = e;
				Assert.Equal( 0, api.Open( path, "secret", 3 ) );
			}
			// Sets of 8192 bytes start at 0 and 8192; the last 100 bytes start at 16384 and round
			// up to one block.
			Assert.Equal( new long[] { 0, 8192, 16384 }, sets.Select( s => s.FileOffset ) );
			Assert.Equal( new[] { 16, 16, 1 }, sets.Select( s => s.BlockCount ) );
			Assert.All( sets, s => Assert.Equal( 3, s.RecordsetIndex ) );
			// Joined in order, the data of all sets must equal the whole file.
			Assert.Equal( File.ReadAllBytes( path ), sets.SelectMany( s => s.Data ) );
			Assert.Equal( 0, finish.Retcode );
		}

		[ Fact ]
		public void CancelStopsAfterTheSet()
		{
			string path = writeLog();
			int reads = 0;
			using ( SLSAPIWrapper api = new SLSAPIWrapper() )
			{
				api.Read += ( sender, e ) => { reads++; e.Cancel = true; };
				Assert.Equal( 0, api.Open( path ) );
			}
			Assert.Equal( 1, reads );
		}

		[ Fact ]
		public void FileThatCannotBeOpenedFinishesWithItsCode()
		{
			int reads = 0;
			SLSFinishEventArgs finish = null;
			using ( SLSAPIWrapper api = new SLSAPIWrapper() )
			{
				api.Read += ( sender, e ) => reads++;
				api.Finish += ( sender, e ) => finish = e;
				// An empty path can't be opened, so its errno comes back both as the return code
				// and in Finish.
				int retcode = api.Open( String.Empty );
				Assert.NotEqual( 0, retcode );
				Assert.Equal( retcode, finish.Retcode );
			}
			Assert.NotEmpty( finish.Info );
			Assert.Equal( 0, reads );
		}

		[ Fact ]
		public void CloseFileAndDisposeCloseTheDescriptor()
		{
			string path = writeLog();
			int fd = -1;
			SLSAPIWrapper api = new SLSAPIWrapper();
			api.Read += ( sender, e ) => fd = e.Data.FileIndex;

			api.Open( path );
			Assert.Equal( path, target( fd ) );
			SLSAPIWrapper.CloseFile( fd );
			Assert.NotEqual( path, target( fd ) );

			// The reopened file gets the same descriptor number, because the lowest free one is
			// reused after the close above.
			Assert.Equal( 0, api.Open( path ) );
			Assert.Equal( path, target( fd ) );
			api.Dispose();
			// A second Dispose must not throw.
			api.Dispose();
			Assert.NotEqual( path, target( fd ) );
		}

		// Opens the file with a wrapper that is left to the finalizer
		[ MethodImpl( MethodImplOptions.NoInlining ) ]
		private static int openAndLeave( string path )
		{
			int fd = -1;
			// Kept in a method that isn't inlined, so the caller's frame holds no live reference
			// to the wrapper and the collector can finalize it.
			SLSAPIWrapper api = new SLSAPIWrapper();
			api.Read += ( sender, e ) => fd = e.Data.FileIndex;
			api.Open( path );
			return fd;
		}

		[ Fact ]
		public void FinalizerClosesTheFile()
		{
			string path = writeLog();
			int fd = openAndLeave( path );
			Assert.Equal( path, target( fd ) );
			GC.Collect();
			// Waiting makes sure the finalizer has run before the descriptor is checked.
			GC.WaitForPendingFinalizers();
			Assert.NotEqual( path, target( fd ) );
		}
	}
}
