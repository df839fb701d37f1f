/*
 * Holds one message parameter as raw bytes, taken directly or ASCII-encoded from a string, for
 * DominaPlusMessage to write between GS separators.
 */
using System.Text;

namespace LibSelravan
{
    public class DominaPlusParameter
    {
        byte[] parameter;
        
        /// <summary>
        /// The array is kept by reference, so later changes to it alter the serialized parameter.
        /// </summary>
        public DominaPlusParameter(byte[] parameter)
        {
            this.parameter = parameter;
        }
        public DominaPlusParameter(string parameter)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            this.parameter = encoding.GetBytes(parameter);
        }
        
        public byte[] toByteArray()
        {
            return this.parameter;
        }
    }
}
