// Stand-in for BeOpen's MIFARE bracelet reader driver: the serial port is a file on this machine,
// and each line appended to it is one read, handed to the handler as the reader hands it.
namespace BeOpen.iiko.Front.HT
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    public delegate void KeyFoundHandler(string key);

    public class MFReader
    {
        private static readonly Dictionary<string, MFReader> OpenPorts = new Dictionary<string, MFReader>();

        private readonly string _path;
        private readonly KeyFoundHandler _handler;
        private volatile bool _closed;

        /// <summary>
        /// Opens the port (the path of a file, created when missing) and follows it on a background thread.
        /// A port holds one reader: a new reader on the same port takes it over from the previous one.
        /// </summary>
        public MFReader(string port, KeyFoundHandler handler)
        {
            _path = Path.GetFullPath(port);
            _handler = handler;

            lock (OpenPorts)
            {
                if (OpenPorts.TryGetValue(_path, out var previous))
                {
                    previous._closed = true;
                }

                OpenPorts[_path] = this;
            }

            var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(0, SeekOrigin.End);
            new Thread(() => Follow(stream)) { IsBackground = true, Name = "MFReader " + port }.Start();
        }

        private void Follow(FileStream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                var line = string.Empty;
                while (!_closed)
                {
                    var next = reader.Read();
                    if (next < 0)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    if (next != '\n')
                    {
                        line += (char)next;
                        continue;
                    }

                    _handler(line);
                    line = string.Empty;
                }
            }
        }
    }
}
