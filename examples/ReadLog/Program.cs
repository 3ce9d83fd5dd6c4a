using System;
using Quest.LogReader.SqlServer.SLS;

// ReadLog <log file> [password]: prints each set read and the Finish line, exits with the return code
if ( args.Length == 0 )
{
	Console.Error.WriteLine( "usage: ReadLog <log file> [password]" );
	return 2;
}

using ( SLSAPIWrapper api = new SLSAPIWrapper() )
{
	api.Read += ( sender, e ) => Console.WriteLine( "offset {0}: {1} blocks, {2} bytes, file {3}",
		e.Data.FileOffset, e.Data.BlockCount, e.Data.ActualSize, e.Data.FileIndex );
	api.Finish += ( sender, e ) => Console.WriteLine( "Finish {0}: {1}", e.Retcode, e.Info );
	// The return code of Open becomes the exit code. A missing password is passed as an empty
	// string.
	return api.Open( args[ 0 ], args.Length > 1 ? args[ 1 ] : String.Empty );
}
