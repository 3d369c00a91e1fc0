/*
 * Collects every line from a TextReader on a background thread that the constructor starts, so a
 * caller can drain a redirected process stream while it waits on the process. WaitForExit joins
 * that thread and then closes the reader. Read Output only after WaitForExit returns, because the
 * list is filled without locking.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DirectoryTransform
{
    class OutputReader : System.IDisposable
    {
        private Thread _thread;
        private TextReader _reader;
        private List<string> _lines = new List<string>();
        public string[] Output { get { return _lines.ToArray(); } }

        public OutputReader(TextReader textReader)
        {
            _reader = textReader;
            _thread = new Thread(new ThreadStart(ReadToEnd));
            _thread.Start();
        }

        public void WaitForExit()
        {
            _thread.Join();
            _reader.Close();
        }

        private void ReadToEnd()
        {
            string line;
            while ((line = _reader.ReadLine()) != null)
            {
                _lines.Add(line);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            _thread.Abort();
            WaitForExit();
        }

        #endregion
    }
}
