/*
 * Stores a command string as ASCII bytes, encoded once when constructed and returned as that same
 * array each time.
 */
using System.Text;

namespace LibSelravan
{
    public class DominaPlusCommand
    {
        byte[] command;
        public DominaPlusCommand(string command)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            this.command = encoding.GetBytes(command);
        }
        public byte[] toByteArray()
        {
            return command;
        }
    }
}
