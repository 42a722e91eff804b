using System.Collections.Generic;
using System.Linq;

namespace GarreTra.Tools
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Joins the arrays, in order, into one new array.
        /// </summary>
        public static byte[] GetFlatBuffer(this IEnumerable<byte[]> buffers)
        {
            return buffers.SelectMany(buffer => buffer).ToArray();
        }
    }
}
