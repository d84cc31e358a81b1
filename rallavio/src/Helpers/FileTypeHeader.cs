/*
 * Pairs a type name and a flag with a byte header, all three set through the constructor and still
 * settable afterwards.
 */
using System.Security.Cryptography;

namespace rallavio.Helpers
{
    public class FileTypeHeader
    {
        public FileTypeHeader(string typeName, bool stillSelect, byte[] header)
        {
            TypeName = typeName;
            StillSelect = stillSelect;
            Header = header;
        }

        public string TypeName { get; set; }
        public bool StillSelect { get; set; }
        public byte[] Header { get; set; }
    }
}
