using System;

namespace StreamingClient
{
    /// <summary>
    /// Reads the comma-separated fields of a config line in order, each with its spaces trimmed.
    /// The text after the last comma counts as a field only when it is not blank, so the trailing
    /// comma that CurrentSettingSaveToFile writes adds no field. A number that does not parse leaves
    /// the value as it was.
    /// </summary>
    public class CommaBlockString
    {
        private string[] fields = new string[0];
        private int nCount = 0;
        private int nPos = 0;

        public void Set(string buf)
        {
            fields = buf.Split(',');
            nCount = fields.Length;
            if (fields[nCount - 1].Trim().Length == 0)
                nCount--;
            nPos = 0;
        }
        public bool IsEOS()
        {
            return nPos >= nCount;
        }
        private string getNextField()
        {
            if (IsEOS())
                return null;
            return fields[nPos++].Trim();
        }
        public void GetBYTE(ref byte value)
        {
            byte number;
            if (byte.TryParse(getNextField(), out number))
                value = number;
        }
        public void GetWORD(ref UInt16 value)
        {
            UInt16 number;
            if (UInt16.TryParse(getNextField(), out number))
                value = number;
        }
        public void GetString(ref string value)
        {
            string field = getNextField();
            if (field != null)
                value = field;
        }
    }
}
