namespace PelraRio.Common.Extensions
{
    public static class IntExtensions
    {
        /// <summary>
        /// Base-2 text of the value without leading zeros, most significant bit first: 5 gives "101".
        /// </summary>
        public static string ToBinaryString(this int self)
        {
            return Convert.ToString(self, 2);
        }
    }
}
