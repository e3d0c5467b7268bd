/*
 * Holds one file's bytes as a serializable value; the array is stored and returned as given, not
 * copied.
 */
using System;

namespace BrariVan.Core.FileStorage
{
    /// <summary>
    /// The bytes of one file.
    /// </summary>
    [Serializable]
    public class FileContent
    {
        private readonly byte[] _rawBytes;

        public FileContent(byte[] rawBytes)
        {
            _rawBytes = rawBytes;
        }

        public byte[] RawBytes
        {
            get { return _rawBytes; }
        }
    }
}
