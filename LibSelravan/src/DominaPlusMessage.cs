/*
 * Builds one framed Domina+ message as bytes: STX, the command, GS, the parameters joined by GS,
 * RS, the records joined by RS with their fields joined by GS, ETX, a two-byte checksum slot, and
 * EOT. toByteArray first asks getLength for the exact size, allocates that array, and fills it in
 * the same order. It then passes the bytes from STX through ETX to
 * SelravanAVEParser.buildCRCDominaPlus and writes the result before EOT. Because the array is
 * sized up front and filled by a running index, both methods must walk the parts identically.
 */
using System;
using System.Collections.Generic;

namespace LibSelravan
{
    /// <summary>
    /// Serialization Object that represents an IP-View Domina+ message.
    /// </summary>
    public class DominaPlusMessage
    {
        private DominaPlusCommand command;
        private List<DominaPlusParameter> parameters;
        private List<DominaPlusRecord> records;
        /// <summary>
        /// These are the framing control bytes; GS separates parameters and fields, and RS ends the
        /// parameter block and separates records.
        /// </summary>
        private byte STX = 0x02;
        private byte ETX = 0x03;
        private byte EOT = 0x04;
        private byte GS = 0x1d;
        private byte RS = 0x1e;

        /// <summary>
        /// Constructor for the IP-View DominaPlus message.
        /// </summary>
        /// <param name="command">The Domina+ command to pass to the server.</param>
        public DominaPlusMessage(string command)
        {
            // The string is ASCII-encoded by DominaPlusCommand; parameters and records start empty
            // and can be filled through the lists that the getters return.
            this.command = new DominaPlusCommand(command);
            this.parameters = new List<DominaPlusParameter>();
            this.records = new List<DominaPlusRecord>();   
        }

        public DominaPlusMessage(DominaPlusCommand command)
        {
            this.command = command;
            this.parameters = new List<DominaPlusParameter>();
            this.records = new List<DominaPlusRecord>();
        }
        /// <summary>
        /// The lists are stored as given, not copied, so later changes to them show up in the next
        /// serialization; a null list makes its getter, and so serialization, throw
        /// NullReferenceException.
        /// </summary>
        public DominaPlusMessage(DominaPlusCommand command, List<DominaPlusParameter> parameters, List<DominaPlusRecord> records)
        {
            this.command = command;
            this.parameters = parameters;
            this.records = records;
        }

        /// <summary>
        /// Gets the Domina+ command of the message.
        /// </summary>
        /// <returns></returns>
        public DominaPlusCommand getCommand()
        {
            if (this.command != null)
            {
                return this.command;
            }
            else
            {
                throw new NullReferenceException();
            }
        }

        /// <summary>
        /// Gets all the parameters of the message.
        /// </summary>
        /// <returns></returns>
        public List<DominaPlusParameter> getParameters()
        {
            if (this.parameters != null)
            {
                return this.parameters;
            }
            else
            {
                throw new NullReferenceException();
            }
        }

        /// <summary>
        /// Gets all the records of the message.
        /// </summary>
        /// <returns></returns>
        public List<DominaPlusRecord> getRecords()
        {
            if (this.records != null)
            {
                return this.records;
            }
            else
            {
                throw new NullReferenceException();
            }
        }

        /// <summary>
        /// Calculates the length of the entire serialized message.
        /// </summary>
        /// <returns>The length of the message in bytes.</returns>
        private int getLength()
        {
            // This must count exactly one byte per byte that toByteArray writes; e.g. command
            // "AB", one parameter "X" and no records give 1+2+1+1+1+1+2+1 = 10.
            int length = 0;

            length = length + 1; //STX

            length = length + this.getCommand().toByteArray().Length; //Command

            length = length + 1; //GS

            //Paramaters
            for (int i = 0; i < this.getParameters().Count; i++)
            {
                byte[] p = this.getParameters()[i].toByteArray();
                length = length + p.Length;
                // Separators go only between parameters, so n parameters add n-1 GS bytes.
                if (i < getParameters().Count - 1)
                {
                    length = length + 1;
                }
            }

            length = length + 1; //RS

            //Records
            for (int i = 0; i < this.getRecords().Count; i++)
            {
                List<byte[]> fields = this.getRecords()[i].getFieldList();
                for (int j = 0; j < fields.Count; j++)
                {
                    byte[] f = fields[j];
                    length = length + f.Length;
                    if (j < fields.Count - 1) 
                    {
                        length = length + 1;
                    }
                }
                // Records likewise add one RS between each pair; an empty record adds no bytes but
                // still counts when placing separators.
                if (i < this.getRecords().Count - 1)
                {
                    length = length + 1;
                }
            }
            
            length = length + 1; //ETX
            //CRC
            length = length + 2; //2 bytes for the CRC
            length = length + 1; //EOT
            
            return length;
        }

        /// <summary>
        /// Serializes the message to bytes.
        /// </summary>
        /// <returns>the serialized message.</returns>
        public byte[] toByteArray()
        {
            int index = 0;
            // The size comes from getLength, so any layout change below has to be mirrored there,
            // or index runs past the end or leaves trailing zero bytes.
            byte[] messageBytes = new byte[getLength()];
            messageBytes[index++] = this.STX;//Serialize STX

            byte[] commandBytes = this.getCommand().toByteArray(); //Serialize command

            for (int i = 0; i < commandBytes.Length; i++)
            {
                messageBytes[index++] = commandBytes[i];
            }

            // GS after the command is written even with no parameters, so an empty list yields GS
            // directly followed by RS.
            messageBytes[index++] = this.GS;//Serialize GS

            //Serialize parameters

            for (int i = 0; i < this.getParameters().Count; i++)
            {
                byte[] p = this.getParameters()[i].toByteArray();
                for (int j = 0; j < p.Length; j++)
                {
                    messageBytes[index++] = p[j];
                }

                if (i < this.getParameters().Count - 1)
                {
                    messageBytes[index++] = this.GS;
                }
            }

            // RS is always written, so a message without records has RS immediately followed by
            // ETX.
            messageBytes[index++] = this.RS;//Serialize RS

            //Serialize Records
            for (int i = 0; i < this.getRecords().Count; i++)
            {
                DominaPlusRecord r = this.getRecords()[i];
                for (int j = 0; j < r.getFieldList().Count; j++)
                {
                    byte[] f = r.getFieldList()[j];
                    for (int k = 0; k < f.Length; k++)
                    {
                        messageBytes[index++] = f[k];
                    }
                    if (j < r.getFieldList().Count - 1) 
                    {
                        messageBytes[index++] = this.GS;
                    }
                }
                if (i < this.getRecords().Count - 1)
                {
                    messageBytes[index++] = this.RS;
                }
            }

            messageBytes[index++] = this.ETX; //ETX

            // The last three bytes (two checksum slots and EOT) are excluded, so the count covers
            // STX through ETX; in the 10-byte example that is the first 7 bytes.
            byte[] crc = SelravanAVEParser.buildCRCDominaPlus(messageBytes, messageBytes.Length - 3);
            // The result is placed so it ends just before the final byte; a two-byte result fills
            // exactly the slots getLength reserved.
            Array.Copy(crc, 0, messageBytes, messageBytes.Length - crc.Length - 1, crc.Length);//CRC as byte[2]
            // EOT closes the frame in the last byte.
            messageBytes[messageBytes.Length - 1] = this.EOT;

            return messageBytes;
        }
    }
}
