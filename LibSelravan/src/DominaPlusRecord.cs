/*
 * Collects the fields of one message record as byte arrays, which DominaPlusMessage writes in list
 * order joined by GS.
 */
using System.Collections.Generic;
using System.Text;

namespace LibSelravan
{
    public class DominaPlusRecord
    {
        private List<byte[]> fieldList;

        public DominaPlusRecord()
        {
            this.fieldList = new List<byte[]>();
        }
        /// <summary>
        /// The given list is used directly, so fields added later through addField also land in the
        /// caller's list, and a null list makes addField throw.
        /// </summary>
        public DominaPlusRecord(List<byte[]> fieldList)
        {
            this.fieldList = fieldList;
        }

        public List<byte[]> getFieldList()
        {
            return this.fieldList;
        }

        public void addField(byte[] field)
        {
            fieldList.Add(field);
        }
        /// <summary>
        /// ASCIIEncoding replaces characters outside ASCII before the field is stored.
        /// </summary>
        public void addField(string field)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            this.fieldList.Add(encoding.GetBytes(field));
        }
    }
}
