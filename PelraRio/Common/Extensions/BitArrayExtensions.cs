using System.Collections;
using System.Text;

namespace PelraRio.Common.Extensions
{
    public static class BitArrayExtensions
    {
        /// <summary>
        /// One '1' or '0' per bit in index order, so bit 0 is the first (most significant)
        /// character when the text is read back with Convert.ToInt32(text, 2).
        /// </summary>
        public static string ToBinaryString(this BitArray self)
        {
            StringBuilder builder = new StringBuilder(self.Length);
            for (int index = 0; index < self.Length; index++)
            {
                builder.Append(self[index] ? '1' : '0');
            }
            return builder.ToString();
        }
    }
}
