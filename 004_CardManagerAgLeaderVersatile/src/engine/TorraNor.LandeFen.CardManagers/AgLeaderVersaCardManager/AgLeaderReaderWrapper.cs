/*
 * Opens a data file for reading (other readers may share it), hands the stream to an
 * AgLVFileReader and parses it at once inside the constructor, using a temporary directory under
 * the given path. Callers then work with the parsed reader through FileReader, and Dispose
 * releases the reader and then the stream.
 */
using System;
using System.IO;
using System.Threading;
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    public class AgLeaderReaderWrapper : IDisposable
    {
        /// <summary>
        /// A missing or locked file makes the FileStream constructor throw here; otherwise
        /// FileReader is already read when construction returns.
        /// </summary>
        public AgLeaderReaderWrapper(string agDataFile , string tempPath)
        {
            _fileStream = new FileStream(agDataFile, FileMode.Open, FileAccess.Read, FileShare.Read );
            _reader = new AgLVFileReader( _fileStream );
            Read(tempPath);
        }

        

        private void Read(string tempPath)
        {
            using ( CancellationTokenSource tokenSource = new CancellationTokenSource() )
            {
                CancellationToken token = tokenSource.Token;
                AgLVTemporaryDirectory tempDir = new AgLVTemporaryDirectory( true, tempPath );
                _reader.ReadFile( token, tempDir );
            }
            
            // A failed read only logs each error string from the reader's error list and throws
            // nothing, so callers must check ReadSuccessful themselves.
            if ( !_reader.ReadSuccessful )
            {
                foreach ( AgLVErrorItem item in _reader.ReadFileErrorList )
                {
                    _logger.Error( item.ErrorStr );
                }
            }
        }

        public AgLVFileReader FileReader
        {
            get
            {
                return _reader;
            }
        }
        #region // private members

        private FileStream _fileStream;
        private readonly AgLVFileReader _reader;
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

        #endregion // ~private members

        #region Dispose Pattern Implementation


        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected void Dispose( bool isDisposing )
        {
            if ( isDisposing )
            {             // Clean up managed Objects               
                _reader.Dispose();
            }

            // Nulling the field after disposal makes a repeated Dispose call skip the stream.
            if ( _fileStream != null )
            {
                _fileStream.Dispose();
                _fileStream = null;
            }
        }
        #endregion // ~Dispose Pattern
    }
}
