/*
 * Wraps a StringBuilder as a character stream with a read position, a one-step unread and 20
 * numbered marks that reset jumps back to.
 */
using System.Text;

namespace obrenex
{
    public class Unistring
    {
        protected int[] iMark = new int[20];
        protected int iPos;
        protected StringBuilder sBuf;
        public Unistring()
        {
            sBuf = new StringBuilder();
        }
        public Unistring(int iLength)
        {
            sBuf = new StringBuilder(iLength);
        }
        public Unistring(string sBuffer)
        {
            sBuf = new StringBuilder(sBuffer);
        }
        public void append(char ch)
        {
            sBuf.Append(ch);
        }
        public void append(string str)
        {
            sBuf.Append(str);
        }
        public int read()
        {
            if (iPos >= sBuf.Length)
                return (-1);
            // Returns the character as an int and advances; -1 signals the end of the buffer.
            return sBuf[iPos++];
        }
        public void unread()
        {
            if (iPos > 0)
                iPos--;
        }
        /// <summary>
        /// iLevel must be 0 to 19; a level never marked resets to position 0.
        /// </summary>
        public void mark(int iLevel)
        {
            iMark[iLevel] = iPos;
        }
        public void reset(int iLevel)
        {
            iPos = iMark[iLevel];
        }

    }

}
