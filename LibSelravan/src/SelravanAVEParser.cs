using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LibSelravan
{
/// <summary>
/// Parse messages from DOMINA-Plus and AVE3299ABM and send back the appropriate replies when needed.
/// </summary>
	public static class SelravanAVEParser 
	{
		private static string PREFIX="[LibSelravan] [      AVEParser      ]";

		private static byte[] STX=	{ 0x02 };					// STX (start of message)
		private static byte[] ETX= { 0x03 };					// ETX (end of message)
		private static byte[] EOT=	{ 0x04 };					// EOT (end of transmission)
		private static byte[] GS=		{ 0x1D };					// GS (group separator)
		private static byte[] RS=		{ 0x1E };					// RS (record separator)
		private static byte[] CRC=	new byte[2];			// CRC (cyclic redundancy check)
		private enum AVEBUS_MESSAGE_TYPE		// AVEBus message binary request/reply types
		{
			DIAGNOSTIC_REQUEST=				0x03,		// AVEBus message with diagnostic request
			/// <summary>
			/// Request and report share mode 3, so the reply carries the same mode as the request.
			/// </summary>
			DIAGNOSTIC_REPORT=				0x03,		// AVEBus message with diagnostic report
		};

		private static byte avebusType=						11;			// AVEBus type is lock HA
		private static byte avebusAddress=						1;			// AVEBus address
		private static byte virtualFirmwareVersion=				24;			// AVEBus virtual firmware version

		/// <summary>
		/// Static, so one lock state is shared by every caller of this class; it persists until an
		/// "UK" request or resetSessionLockedStatus.
		/// </summary>
		private static bool sessionLocked=					false;		// Session (on-line HA protocol) locked/unlocked

		/// <summary>
		/// Return session (on-line HA protocol) locked/unlocked status.
		/// </summary>
		/// <returns>True if locked, false if unlocked.</returns>
		public static bool getSessionLockedStatus()
		{
			return sessionLocked;
		}

		/// <summary>
		/// Reset session (on-line HA protocol) locked status.
		/// </summary>
		public static void resetSessionLockedStatus()
		{
			sessionLocked=false;
		}

		/// <summary>
		/// Parse received DOMINA-Plus (Hotel protocol) and AVEBusAscii (in a DOMINA-Plus message) messages
		/// from konnex communication gateway, asking SelravanSerialManager to read, write or lock ABM, again SelravanSerialManager
		/// will then callback to send command to lock, write or read.
		/// </summary>
		/// <param name="dominaplusMessage">Received DOMINA-Plus message as binary.</param>
		/// <param name="serialManager">SelravanSerialManager to communicate with ABM.</param>
		/// <returns>List of DOMINA-Plus messages as byte arrays to be sent to the konnex gateway as answer to the received message.</returns>
		public static List<byte[]> manageDominaPlusMessage(byte[] dominaplusMessage, SelravanSerialManager serialManager)
		{
			List<byte[]> ret=new List<byte[]>();
			ConsoleColor old=Console.ForegroundColor;
			Console.ForegroundColor=ConsoleColor.Magenta;

			DominaPlusMessage msg=extractDominaPlusMessageFromRawBytes(dominaplusMessage);		// Extract C# class DominaPlusMessage from binary received message
			if(msg!=null)
			{
				byte[] command=msg.getCommand().toByteArray();					// Get command of DOMINA-Plus message
				// "HTL" in uppercase marks a hotel request; the replies use lowercase "htl".
				if(command.Length>=3 && command[0]==0x48 && command[1]==0x54 && command[2]==0x4C)	// Check for Hotel command
				{
					List<DominaPlusParameter> parameters=msg.getParameters();
					// Requests with fewer than two parameters get no reply at all.
					if(parameters.Count>1)										// Hotel command has 2 parameters
					{
                        byte[] param1=parameters[0].toByteArray();
                        byte[] param2=parameters[1].toByteArray();
						// "RC" with "00" asks to read the card; the reply only confirms queuing,
						// and the card data arrives later through an ECR event.
						if(param1.Length>=2 && param2.Length>=2 && param1[0]==0x52 && param1[1]==0x43 && param2[0]==0x30 && param2[1]==0x30)	// Check HRC00 for read card
						{
							if (serialManager.isCardPresent())		// Check for card present inside ABM reader
							{
								// If card is inside the ABM reader we proceed requesting card data to the serial manager. The serial manager will callback us
								// with data read from the card later on (after serial communication has completed).
								serialManager.addSingleCommandInQueue(new SelravanSerialCommand(SelravanCommandType.CommandReadWholeCard, new object[0]));

								// Prepare HTL OK DOMINA-Plus message for OK read response
								List<DominaPlusRecord> newrecords=new List<DominaPlusRecord>();
								DominaPlusRecord newrecord=new DominaPlusRecord();
								newrecord.addField("OK");
								newrecords.Add(newrecord);
								DominaPlusMessage htlmessage=new DominaPlusMessage(new DominaPlusCommand("htl"), msg.getParameters(), newrecords);

								// Adding DOMINA-Plus readWholeCard response message (OK) to DOMINA-Plus messages to be sent.
								ret.Add(htlmessage.toByteArray());
							}
							else
							{
								// If card is not present we reply with a HTL BAD DOMINA-Plus message
								List<DominaPlusRecord> newrecords=new List<DominaPlusRecord>();
								DominaPlusRecord newrecord=new DominaPlusRecord();
								newrecord.addField("BAD");
								newrecord.addField("Card not present");
								newrecords.Add(newrecord);
								DominaPlusMessage htlmessage=new DominaPlusMessage(new DominaPlusCommand("htl"), msg.getParameters(), newrecords);

								// Adding DOMINA-Plus readWholeCard response message to DOMINA-Plus messages to be sent.
								ret.Add(htlmessage.toByteArray());
							}
						}
						else if(param1.Length>=2 && param2.Length>=2 && param1[0]==0x57 && param1[1]==0x43 && param2[0]==0x30 && param2[1]==0x30)	// Check HWC00 for write card
						{
							// Writes are only accepted while the session is locked through an "LK"
							// request; otherwise an ERROR reply is sent and nothing is written.
							if(sessionLocked)												// Check if trying to write without having locked first
							{
								if(serialManager.isCardPresent())							// Check if data has been sent and card is present
								{
									List<DominaPlusRecord> newrecords=msg.getRecords();		// Check for exactly one record
									if(newrecords.Count==1)
									{
										List<byte[]> binaryFields=newrecords[0].getFieldList();	// Check the card data fields related to the data table for HWC00
										// A write needs exactly the 27 fields that
										// prepareCardDataRecord produces minus the card serial, in
										// the same order.
										if(binaryFields.Count==27)
										{
											SelravanCardData newWholeCardData=new SelravanCardData();										// Prepare an object to hold received card data
											newWholeCardData.setPlantCode(convertHexDigitsToWord(binaryFields[0]));						// Assign newly received data field variables
											newWholeCardData.setSubPlantCode(convertAsciiDigitsToByte(binaryFields[1]));
											newWholeCardData.setFloorNumber(convertAsciiDigitsToByte(binaryFields[2]));
											newWholeCardData.setRoomNumber(convertAsciiDigitsToByte(binaryFields[3]));
											newWholeCardData.setGuestNumber(convertHexDigitsToWord(binaryFields[4]));
											newWholeCardData.setServiceSubPlantsAbilBitmap(convertHexDigitsToByte(binaryFields[5]));
											newWholeCardData.setCardType(convertAsciiDigitsToByte(binaryFields[6]));
											newWholeCardData.setCardValidityFrom(convertAsciiDateToDateTime(binaryFields[7]));
											newWholeCardData.setCardValidityTo(convertAsciiDateToDateTime(binaryFields[8]));
											newWholeCardData.setServiceFloorsAbilBitmap(convertHexDigitsToWord(binaryFields[9]));
											newWholeCardData.setCommonAreasAbilBitmap(convertHexDigitsToLong(binaryFields[10]));
											newWholeCardData.setPayArea1Credits(convertAsciiDigitsToByte(binaryFields[11]));
											newWholeCardData.setPayArea1ValidityTo(convertAsciiDateToDateTime(binaryFields[12]));
											newWholeCardData.setPayArea2Credits(convertAsciiDigitsToByte(binaryFields[13]));
											newWholeCardData.setPayArea2ValidityTo(convertAsciiDateToDateTime(binaryFields[14]));
											newWholeCardData.setPayArea3Credits(convertAsciiDigitsToByte(binaryFields[15]));
											newWholeCardData.setPayArea3ValidityTo(convertAsciiDateToDateTime(binaryFields[16]));
											newWholeCardData.setPayArea4Credits(convertAsciiDigitsToByte(binaryFields[17]));
											newWholeCardData.setPayArea4ValidityTo(convertAsciiDateToDateTime(binaryFields[18]));
											newWholeCardData.setPayArea5Credits(convertAsciiDigitsToByte(binaryFields[19]));
											newWholeCardData.setPayArea5ValidityTo(convertAsciiDateToDateTime(binaryFields[20]));
											newWholeCardData.setPayArea6Credits(convertAsciiDigitsToByte(binaryFields[21]));
											newWholeCardData.setPayArea6ValidityTo(convertAsciiDateToDateTime(binaryFields[22]));
											newWholeCardData.setPayArea7Credits(convertAsciiDigitsToByte(binaryFields[23]));
											newWholeCardData.setPayArea7ValidityTo(convertAsciiDateToDateTime(binaryFields[24]));
											newWholeCardData.setPayArea8Credits(convertAsciiDigitsToByte(binaryFields[25]));
											newWholeCardData.setPayArea8ValidityTo(convertAsciiDateToDateTime(binaryFields[26]));
											// The OK reply is sent as soon as the write is handed
											// over; the real outcome comes later through an ECW
											// event.
											serialManager.writeWholeCard(newWholeCardData);

											// Prepare HTL OK DOMINA-Plus message for OK write response
											List<DominaPlusRecord> oknewrecords=new List<DominaPlusRecord>();
											DominaPlusRecord oknewrecord=new DominaPlusRecord();
											oknewrecord.addField("OK");
											oknewrecords.Add(oknewrecord);
											DominaPlusMessage htlmessage=new DominaPlusMessage(new DominaPlusCommand("htl"), msg.getParameters(), oknewrecords);

											// Adding DOMINA-Plus writeWholeCard response message (OK) to DOMINA-Plus messages to be sent.
											ret.Add(htlmessage.toByteArray());
										}
										else
										{
											// If data fields received are not exactly 27 we reply with a HTL BAD DOMINA-Plus message
											List<DominaPlusRecord> newrecords2=new List<DominaPlusRecord>();
											DominaPlusRecord newrecord2=new DominaPlusRecord();
											newrecord2.addField("BAD");
											newrecord2.addField("Malformed request");
											newrecords2.Add(newrecord2);
											DominaPlusMessage htlmessage=new DominaPlusMessage(new DominaPlusCommand("htl"), msg.getParameters(), newrecords2);

											// Adding DOMINA-Plus writeWholeCard response message to DOMINA-Plus messages to be sent.
											ret.Add(htlmessage.toByteArray());
										}
									}
									else
									{
										// If received number of records is not one we reply with a HTL BAD DOMINA-Plus message
										List<DominaPlusRecord> newrecords2=new List<DominaPlusRecord>();
										DominaPlusRecord newrecord2=new DominaPlusRecord();
										newrecord2.addField("BAD");
										newrecord2.addField("Malformed request");
										newrecords2.Add(newrecord2);
										DominaPlusMessage htlmessage=new DominaPlusMessage(new DominaPlusCommand("htl"), msg.getParameters(), newrecords2);

										// Adding DOMINA-Plus writeWholeCard response message to DOMINA-Plus messages to be sent.
										ret.Add(htlmessage.toByteArray());
									}
								}
								else
								{
									// If card is not present we reply with a HTL BAD DOMINA-Plus message
									List<DominaPlusRecord> newrecords2=new List<DominaPlusRecord>();
									DominaPlusRecord newrecord2=new DominaPlusRecord();
									newrecord2.addField("BAD");
									newrecord2.addField("Card not present");
									newrecords2.Add(newrecord2);
									DominaPlusMessage htlmessage=new DominaPlusMessage(new DominaPlusCommand("htl"), msg.getParameters(), newrecords2);

									// Adding DOMINA-Plus writeWholeCard response message to DOMINA-Plus messages to be sent.
									ret.Add(htlmessage.toByteArray());
								}
							}
							else
							{
								// If session (on-line HA protocol) is not locked we reply with a HTL ERROR DOMINA-Plus message
								List<DominaPlusRecord> newrecords=new List<DominaPlusRecord>();
								DominaPlusRecord newrecord=new DominaPlusRecord();
								newrecord.addField("ERROR");
								newrecord.addField("Resource needs to be locked first");
								newrecords.Add(newrecord);
								DominaPlusMessage htlmessage=new DominaPlusMessage(new DominaPlusCommand("htl"), msg.getParameters(), newrecords);

								// Adding DOMINA-Plus writeWholeCard response message to DOMINA-Plus messages to be sent.
								ret.Add(htlmessage.toByteArray());
							}
						}
						else if(param1.Length>=2 && param2.Length>=2 && param1[0]==0x4C && param1[1]==0x4B && param2[0]==0x30 && param2[1]==0x30)	// Check HLK00 for lock lock
						{
							// A second lock while locked answers BUSY and keeps the existing lock.
							if(!sessionLocked)
							{
								sessionLocked=true;								// Locking session (on-line HA protocol)
	
								// Prepare HTL OK DOMINA-Plus message for OK read response
								DominaPlusCommand replyCommand=new DominaPlusCommand("htl");
								List<DominaPlusRecord> newrecords=new List<DominaPlusRecord>();
								DominaPlusRecord newrecord=new DominaPlusRecord();
								newrecord.addField("OK");
								newrecords.Add(newrecord);
								DominaPlusMessage htlmessage=new DominaPlusMessage(replyCommand, msg.getParameters(), newrecords);

								// Adding DOMINA-Plus lock response message (OK) to DOMINA-Plus messages to be sent.
								ret.Add(htlmessage.toByteArray());
							}
							else
							{
								// Prepare HTL BUSY DOMINA-Plus message for lock while already locked response
								DominaPlusCommand replyCommand=new DominaPlusCommand("htl");
								List<DominaPlusRecord> newrecords=new List<DominaPlusRecord>();
								DominaPlusRecord newrecord=new DominaPlusRecord();
								newrecord.addField("BUSY");
								newrecords.Add(newrecord);
								DominaPlusMessage htlmessage=new DominaPlusMessage(replyCommand, msg.getParameters(), newrecords);

								// Adding DOMINA-Plus lock response message (BUSY) to DOMINA-Plus messages to be sent.
								ret.Add(htlmessage.toByteArray());
							}
						}
						else if(param1.Length>=2 && param2.Length>=2 && param1[0]==0x55 && param1[1]==0x4B && param2[0]==0x30 && param2[1]==0x30)	// Check HUK00 for unlock lock
						{
							// Unlocking an unlocked session answers BAD and changes nothing.
							if(sessionLocked)
							{
								sessionLocked=false;							// Unlocking session (on-line HA protocol)
	
								// Prepare HTL OK DOMINA-Plus message for OK read response
								DominaPlusCommand replyCommand=new DominaPlusCommand("htl");
								List<DominaPlusRecord> newrecords=new List<DominaPlusRecord>();
								DominaPlusRecord newrecord=new DominaPlusRecord();
								newrecord.addField("OK");
								newrecords.Add(newrecord);
								DominaPlusMessage htlmessage=new DominaPlusMessage(replyCommand, msg.getParameters(), newrecords);

								// Adding DOMINA-Plus unlock response message (OK) to DOMINA-Plus messages to be sent.
								ret.Add(htlmessage.toByteArray());
							}
							else
							{
								// Prepare HTL BAD DOMINA-Plus message for unlock while already unlocked response
								DominaPlusCommand replyCommand=new DominaPlusCommand("htl");
								List<DominaPlusRecord> newrecords=new List<DominaPlusRecord>();
								DominaPlusRecord newrecord=new DominaPlusRecord();
								newrecord.addField("BAD");
								newrecords.Add(newrecord);
								DominaPlusMessage htlmessage=new DominaPlusMessage(replyCommand, msg.getParameters(), newrecords);

								// Adding DOMINA-Plus unlock response message (BAD) to DOMINA-Plus messages to be sent.
								ret.Add(htlmessage.toByteArray());
							}
						}
					}
				}
				else if(command.Length>=3 && command[0]==0x41 && command[1]==0x42 && command[2]==0x4D	// Check for AVEBusAscii message
					&& dominaplusMessage.Length>=STX.Length+3+GS.Length+ETX.Length+CRC.Length+EOT.Length)
				{
					Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Detected AVEBusAscii message");

					// Prepare a pseudo-echo DOMINA-Plus message containing the received binary message
					// literally translated in ASCII inside the DOMINA-Plus message itself.
					byte[] msg1=buildAVEBusAsciiPseudoEcho(dominaplusMessage);
					ret.Add(msg1);

					// Process the received AVEBusAscii message inside the included DOMINA-Plus message
					// and answer with another DOMINA-Plus message containing the response ASCII coded
					// AVEBus binary message if needed (as prepared by the called function,
					// otherwise omit the DOMINA-Plus reply).

					// Exctract received AVEBusAscii message from the DOMINA-Plus message and convert it to binary AVEBus
					byte[] toConvert=extractAVEBusAsciiFromDominaplusMessage(dominaplusMessage);
					byte[] received=convertAVEBusAsciiToAVEBusBinary(toConvert);

					// Prepare the AVEBus binary reply and convert it to its ASCII hexadecimal representation
					byte[] msg2=convertByteArrayToHexRepresentation(manageReceivedAVEBusBinaryMessage(received));

					// Insert the ASCII AVEBus binary message as response (or omit if no response is needed)
					// inside a new DOMINA-Plus message
					if(msg2!=null)
					{
						byte[] msg3=prepareDominaPlusMessage("abm", msg2);
						ret.Add(msg3);
					}
				}
				else
				{
					Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Unknown message of (" + dominaplusMessage.Length.ToString() + ") bytes:" + Encoding.ASCII.GetString(dominaplusMessage));
				}
			}

			Console.ForegroundColor=old;
			return ret;
		}

		/// <summary>
		/// Extract binary strings from DOMINA-Plus message (as byte array) placing them in C# DominaPlusMessage class as a unique caller-friendly structure
		/// that can be passed back to the konnex library to get the communication between the two completed. It can also extract AVEBus messages parsing the binary
		/// DOMINA-Plus message, the DominaPlusMessage class will contain the protocol-specific messages coded in ASCII as received by konnex gateway.
		/// </summary>
		/// <param name="dominaplusMessage">Received DOMINA-Plus mesage in binary format (byte array).</param>
		/// <returns>DominaPlusMessage class as value if DominaPlus message conform to the konnex standard (with ASCII strings), null otherwise.</returns>
		public static DominaPlusMessage extractDominaPlusMessageFromRawBytes(byte[] dominaplusMessage)
		{
			string message=Encoding.ASCII.GetString(dominaplusMessage, 0, dominaplusMessage.Length);

			ConsoleColor old=Console.ForegroundColor;
			Console.ForegroundColor=ConsoleColor.Magenta;

			// A frame must start with STX and end with EOT; anything else is logged and gives
			// null.
			if(dominaplusMessage.Length>0 && (dominaplusMessage[0] == STX[0]) && (dominaplusMessage[dominaplusMessage.Length - 1] == EOT[0]))
			{
			Console.WriteLine(
				"[" + DateTime.Now.ToString() + "] - " + PREFIX + 
				" Detected DominaPlus message of (" + dominaplusMessage.Length.ToString() + ") bytes");

				string cmd="";
				int i;
				// The command runs from after STX up to the first GS.
				for(i=1; i<message.Length && message[i]!=GS[0]; i++)				//extraction of command (3 bytes fixed - 'htl' usually)
				{
					cmd+=message[i].ToString();										// Command to be extracted from bytes as ASCII characters
				}
				// With an empty command the console colour is not restored and null is returned.
				if(cmd!="")
				{
					DominaPlusCommand headerCmd=new DominaPlusCommand(cmd);

					List<DominaPlusParameter> paramList=new List<DominaPlusParameter>();
					List<DominaPlusRecord> recordsList=new List<DominaPlusRecord>();

					i++;			// Skip GS
					string param="";
					// Parameters are GS-separated and end at the first RS or ETX; empty parameters
					// between consecutive GS are dropped.
					for(; i<message.Length && message[i]!=RS[0] && message[i]!=ETX[0]; i++)		//extraction of parameters (if any)
					{
						if(message[i]==GS[0])
						{
							if(param.Length>0)
							{
								paramList.Add(new DominaPlusParameter(param));
							}
							param="";
						}
						else
						{
							param+=message[i].ToString();
						}
					}
					if(param.Length>0)
					{
						paramList.Add(new DominaPlusParameter(param));
					}

					// Skips whichever terminator ended the parameters, RS or ETX.
					i++;			// Skip RS

					string field="";
					DominaPlusRecord rec=null;
					// Records are RS-separated and fields GS-separated; on RS the field text
					// collected so far ends the finished record, and the next one starts empty.
					for(; i<message.Length && message[i]!=ETX[0]; i++)			//extraction of fields (if any) and records (if any)
					{
						if(rec==null)
						{
							rec=new DominaPlusRecord();
						}
						if(message[i]==RS[0])
						{
							if(field.Length>0)
							{
								rec.addField(field);
							}
							field="";
							recordsList.Add(rec);
							rec=new DominaPlusRecord();
						}
						else if(message[i]==GS[0])
						{
							if(field.Length>0)
							{
							rec.addField(field);
							}
							field="";
						}
						else
						{
							field+=message[i].ToString();
						}
					}
					// A record is only added when at least one byte follows the parameters, so a
					// message with no record bytes yields an empty record list.
					if(rec!=null)
					{
						if(field.Length>0)
						{
							rec.addField(field);
						}
						recordsList.Add(rec);
					}

					// The colour is left magenta on this return; manageDominaPlusMessage restores
					// it afterwards.
					return new DominaPlusMessage(headerCmd, paramList, recordsList);

				}
			}
			else
			{
				Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Unknown message of (" + dominaplusMessage.Length.ToString() + ") bytes:" + message);
			}

			Console.ForegroundColor=old;

			return null;
		}

		/// <summary>
		/// Manage an AVEBus binary message received from the ABM device and, when it is a diagnostic request addressed to this lock,
		/// produce a diagnostic report reply in AVEBus binary format (as byte array) containing the virtual firmware version.
		/// </summary>
		/// <param name="avebusBinary">AVEBus received message in binary format as byte array.</param>
		/// <returns>AVEBus reply to be sent back to ABM, in binary format as byte array, or null if no reply is needed.</returns>
		public static byte[] manageReceivedAVEBusBinaryMessage(byte[] avebusBinary)
		{
			byte[] ret=null;

			// At least five bytes are needed to read mode, length, both addresses and the
			// type/control byte.
			if(avebusBinary.Length<5)
			{
				return ret;
			}

			// Mode sits in the upper five bits of byte 0 and the length in the lower five bits of
			// byte 1 plus one, so a value of 7 there means a length of 8.
			byte mode=(byte)(avebusBinary[0]>>3);									// Checking mode and length in bytes of received AVEBus binary message
			byte length=(byte)((avebusBinary[1]&0x1F)+1);
			byte lockAddress=avebusBinary[2];										// Receiving lock address
			byte masterAddress=avebusBinary[3];										// Receiving master (the ABM in this case) address
			byte messageType=(byte)(avebusBinary[4]>>4);							// Receiving message type
			byte controlBits=(byte)(avebusBinary[4]&0x0F);							// Receiving control bits
			if(mode==(int)AVEBUS_MESSAGE_TYPE.DIAGNOSTIC_REQUEST && length==8)
			{
				// Matches the exact lock address, or a group address whose high nibble is 0xF and
				// whose low nibble equals the high nibble of avebusAddress.
				if(lockAddress==avebusAddress || ((byte)(lockAddress>>4)==0x0F && (byte)(lockAddress&0x0F)==(byte)(avebusAddress>>4)))
				{
					if(messageType==avebusType)
					{
						// The 12-byte reply is five header bytes, five data bytes and a two-byte
						// CRC over the first ten bytes.
						ret=new byte[12];
						ret[0]=(byte)((byte)AVEBUS_MESSAGE_TYPE.DIAGNOSTIC_REPORT<<3);	// MODE 3 IN THE UPPER FIVE BITS
						ret[1]=(byte)(ret.Length-1);			// AVEBUS MESSAGE LENGTH EXCLUDING FIRST BYTE
						ret[2]=masterAddress;					// MASTER ADDRESS
						ret[3]=avebusAddress;					// LOCK ADDRESS
						// The received control bits go back in the upper nibble and the message
						// type in the lower nibble, the reverse of where the request carried them.
						ret[4]=(byte)((byte)(controlBits<<4)|messageType);	// CONTROL BITS (|VVV-|TTTT|) AND MESSAGE TYPE (IN THIS CASE EQUAL RECEIVED)
						Array.Copy(new byte[] { 0x01, 0x00, 0x00, 0x00, virtualFirmwareVersion }, // DATA (VERSION 24)
							0, ret, 5, 5);
						Array.Copy(buildCRCAveBusBinary(ret, ret.Length-2), 0, ret, ret.Length-2, 2); // BUILD CRC
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Build a pseudo-echo DOMINA-Plus message containing the ASCII version of the AVEBus binary message
		/// received from ABM.
		/// </summary>
		/// <param name="dominaplusMessage">DOMINA-Plus message (as byte array) received from konnex gateway.</param>
		/// <returns>DOMINA-Plus pseudo-echo message as byte array.</returns>
		public static byte[] buildAVEBusAsciiPseudoEcho(byte[] dominaplusMessage)
		{
			ASCIIEncoding ascii=new ASCIIEncoding();
			string receivedMessage=ascii.GetString(dominaplusMessage, 0, dominaplusMessage.Length);

			// Characters 1 to 3 follow STX and hold the command; they are only measured here,
			// since the echo always writes "abm".
			string receivedAVEBusAsciiMessageString=receivedMessage.Substring(1, 3);	// Extract 'abm' as string
			// The echo is two bytes longer than the input because GS, '1' are inserted after the
			// command while the rest of the body is copied across.
			byte[] ret=new byte[dominaplusMessage.Length + 2];
			ret[0]=STX[0];																// STX ($02)
			Array.Copy(ascii.GetBytes("abm"), 0, ret, 1,ascii.GetBytes("abm").Length);	// 'abm' (1-3 substituted with '[')
			ret[STX.Length+receivedAVEBusAsciiMessageString.Length]=GS[0];				// [
			ret[STX.Length+receivedAVEBusAsciiMessageString.Length+1]=(byte)'1';		// 1
			// Copies from the received GS up to the byte before the CRC, so the received GS and
			// ETX move to follow the inserted '1'; the received CRC and EOT are dropped and
			// rebuilt below.
			Array.Copy(dominaplusMessage, STX.Length+receivedAVEBusAsciiMessageString.Length, ret, STX.Length+3+2, 	// Copy rest of the message without ABM
				dominaplusMessage.Length-STX.Length-3-CRC.Length-EOT.Length);			// /GS (3-5 substituted with 1[)
			// The CRC covers everything before the CRC itself, ETX included.
			byte[] crc=buildCRCDominaPlus(ret, ret.Length-CRC.Length-1);				// Calculate CRC
			Array.Copy(crc, 0, ret, ret.Length-CRC.Length-1, crc.Length);				// Insert CRC just before EOT
			ret[ret.Length-1]=EOT[0];													// EOT ($04)

			return ret;
		}

		/// <summary>
		/// Extract an AVEBusAscii message contained into a DOMINA-Plus message. Converting AVEBusAscii into AVEBus uses ASCII digits
		/// left/right shift two digits multiplying by 16 (hexadecimal notation). /GS field and CRC together with STX, ETX and EOT are stripped off.
		/// </summary>
		/// <param name="dominaplusMessage">DOMINA-Plus message containing an AVEBusAscii message received from the konnex gateway.</param>
		/// <returns>AVEBusAscii message contained in the DOMINA-Plus message.</returns>
		public static byte[] extractAVEBusAsciiFromDominaplusMessage(byte[] dominaplusMessage)
		{
			ASCIIEncoding ascii=new ASCIIEncoding();
			string receivedMessage=ascii.GetString(dominaplusMessage, 0, dominaplusMessage.Length);

			string receivedAVEBusAsciiMessageString=receivedMessage.Substring(1, 3);	// Extract 'abm' as string
			// The payload is what lies between the GS after the three-character command and the
			// ETX, so its length is the message minus the nine framing and command bytes.
			byte[] ret=new byte[dominaplusMessage.Length - STX.Length - receivedAVEBusAsciiMessageString.Length
				- GS.Length - ETX.Length - CRC.Length - EOT.Length];
			// The start offset is STX, three command characters and GS.
			Array.Copy(dominaplusMessage, STX.Length+receivedAVEBusAsciiMessageString.Length+GS.Length, 
				ret, 0, dominaplusMessage.Length - STX.Length - 3 - GS.Length - ETX.Length - CRC.Length - EOT.Length);
			
			return ret;
		}

		/// <summary>
		/// Convert AVEBusAscii to binary AVEBus.
		/// </summary>
		/// <param name="avebusAsciiMessage">AVEBusAscii message extracted from the DOMINA-Plus containing the request/reply received from ABM.</param>
		/// <returns>AVEBus message ready to be processed by AVEBus processor.</returns>
		public static byte[] convertAVEBusAsciiToAVEBusBinary(byte[] avebusAsciiMessage)
		{
			// Two ASCII hex characters make one byte; an odd trailing character is dropped.
			byte[] ret=new byte[avebusAsciiMessage.Length/2];
			for(int i=0; i+1<avebusAsciiMessage.Length; i+=2)
			{
				byte[] currAvebusAsciiMessage=new byte[2];
				Array.Copy(avebusAsciiMessage, i, currAvebusAsciiMessage, 0, 2);
				ret[i/2]=convertHexDigitsToByte(currAvebusAsciiMessage);
			}

			return ret;
		}

		/// <summary>
		/// Build a valid DOMINA-Plus message (as byte array) from a command string and a raw binary message.
		/// </summary>
		/// <param name="strCmd">Command string inserted into the DOMINA-Plus message.</param>
		/// <param name="mes">Binary message inserted into the DOMINA-Plus message.</param>
		/// <returns>DOMINA-Plus message as byte array.</returns>
		public static byte[] prepareDominaPlusMessage(string strCmd, byte[] mes)
		{
			ASCIIEncoding ascii=new ASCIIEncoding();

			byte[] command=ascii.GetBytes(strCmd);
			// Frame layout is STX, command, GS, '1', GS, payload, ETX, two CRC characters, EOT.
			byte[] ret=new byte[STX.Length + command.Length + GS.Length + "1".Length + GS.Length + 
				mes.Length + ETX.Length + CRC.Length + EOT.Length];
			ret[0]=STX[0];											// STX
			Array.Copy(command, 0, ret, 1, command.Length);			// COMMAND
			ret[STX.Length+command.Length]=GS[0];					// GS
			ret[STX.Length+command.Length+1]=(byte)'1';				// 1
			ret[STX.Length+command.Length+1+1]=GS[0];				// GS
			Array.Copy(mes, 0, ret, STX.Length+command.Length+1+1+1,	// MESSAGE
				mes.Length);
			ret[STX.Length+command.Length+1+1+1+mes.Length]=ETX[0];	// ETX
			// The CRC covers all but its own two bytes and EOT. The shared static CRC field is
			// overwritten here, and its length is what the AVEBus length checks use.
			CRC=buildCRCDominaPlus(ret, ret.Length-3);				// CRC
			Array.Copy(CRC, 0, ret, ret.Length-CRC.Length-1, CRC.Length);
			ret[ret.Length-1]=EOT[0];								// EOT

			return ret;
		}

		/// <summary>
		/// Build a DOMINA-Plus record (commonly inside readWholeCard command) containing all information of an RFID card.
		/// </summary>
		/// <param name="cardData">A SelravanCardData object containing all card informations.</param>
		/// <returns>A DOMINA-Plus record contining all card informations.</returns>
		public static DominaPlusRecord prepareCardDataRecord(SelravanCardData	cardData)
		{
			DominaPlusRecord record=new DominaPlusRecord();
			string field;

			ASCIIEncoding ascii=new ASCIIEncoding();

			// The serial is sent as eight uppercase hex digits, most significant byte first, e.g.
			// 0x0012ABCD gives "0012ABCD".
			byte[] cardSerial=new byte[4];											// Prepare the field with card serial number
			cardSerial[0]=(byte)(cardData.cardSerialNumber>>24);
			cardSerial[1]=(byte)(cardData.cardSerialNumber>>16);
			cardSerial[2]=(byte)(cardData.cardSerialNumber>>8);
			cardSerial[3]=(byte)cardData.cardSerialNumber;
			field="";
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[0]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[0]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[1]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[1]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[2]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[2]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[3]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardSerial[3]&0x0F))).ToString();
			record.addField(ascii.GetBytes(field));

			byte[] plantCode=new byte[2];											// Prepare the field with the HA codex plant code
			plantCode[0]=(byte)(cardData.plantCode>>8);
			plantCode[1]=(byte)cardData.plantCode;
			field="";
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(plantCode[0]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(plantCode[0]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(plantCode[1]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(plantCode[1]&0x0F))).ToString();
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.subPlantCode.ToString();								// Prepare the field with the HA codex subplant code
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.floorNumber.ToString();									// Prepare the field with the floor number
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.roomNumber.ToString();									// Prepare the field with the room number
			record.addField(ascii.GetBytes(field));

			byte[] guestNumber=new byte[2];											// Prepare the field with guest number
			guestNumber[0]=(byte)(cardData.guestNumber>>8);
			guestNumber[1]=(byte)cardData.guestNumber;
			field="";
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(guestNumber[0]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(guestNumber[0]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(guestNumber[1]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(guestNumber[1]&0x0F))).ToString();
			record.addField(ascii.GetBytes(field));

			field="";
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardData.serviceSubPlantsAbilBitmap>>4))).ToString();	// Prepare the field with service subplants abilitation bitmap
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(cardData.serviceSubPlantsAbilBitmap&0x0F))).ToString();
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.cardType.ToString();									// Prepare the field with card type (base card, come and go handle)
			record.addField(ascii.GetBytes(field));

			field="";
			// DateTime.MinValue stands for no date and is sent as the text "null", matching what
			// convertAsciiDateToDateTime returns for bad input.
			if(cardData.cardValidityFrom!=DateTime.MinValue)
			{
				field+=cardData.cardValidityFrom.ToString("dd-MM-yyyy");			// Prepare the field card validity from date
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.cardValidityTo!=DateTime.MinValue)
			{
				// Only validity-to carries the hour, giving the 13-character form; the other dates
				// use the 10-character form.
				field+=cardData.cardValidityTo.ToString("HH dd-MM-yyyy");			// Prepare the field card validity to date
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			byte[] serviceFloorsAbilBitmap=new byte[2];								// Prepare the field with service floors abilitation bitmap)
			serviceFloorsAbilBitmap[0]=(byte)(cardData.serviceFloorsAbilBitmap>>8);
			serviceFloorsAbilBitmap[1]=(byte)cardData.serviceFloorsAbilBitmap;
			field="";
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(serviceFloorsAbilBitmap[0]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(serviceFloorsAbilBitmap[0]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(serviceFloorsAbilBitmap[1]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(serviceFloorsAbilBitmap[1]&0x0F))).ToString();
			record.addField(ascii.GetBytes(field));

			byte[] commonAreasAbilBitmap=new byte[8];								// Prepare the field with common areas abilitation bitmap
			commonAreasAbilBitmap[0]=(byte)(cardData.commonAreasAbilBitmap>>56);
			commonAreasAbilBitmap[1]=(byte)(cardData.commonAreasAbilBitmap>>48);
			commonAreasAbilBitmap[2]=(byte)(cardData.commonAreasAbilBitmap>>40);
			commonAreasAbilBitmap[3]=(byte)(cardData.commonAreasAbilBitmap>>32);
			commonAreasAbilBitmap[4]=(byte)(cardData.commonAreasAbilBitmap>>24);
			commonAreasAbilBitmap[5]=(byte)(cardData.commonAreasAbilBitmap>>16);
			commonAreasAbilBitmap[6]=(byte)(cardData.commonAreasAbilBitmap>>8);
			commonAreasAbilBitmap[7]=(byte)cardData.commonAreasAbilBitmap;
			field="";
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[0]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[0]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[1]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[1]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[2]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[2]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[3]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[3]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[4]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[4]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[5]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[5]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[6]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[6]&0x0F))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[7]>>4))).ToString();
			field+=Convert.ToChar(convertNibbleToHexDigit((byte)(commonAreasAbilBitmap[7]&0x0F))).ToString();
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea1Credits.ToString();							// Prepare the field with pay area 1 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea1ValidityTo!=DateTime.MinValue)						// Prepare the field with pay area 1 validity to date
			{
				field+=cardData.payArea1ValidityTo.ToString("dd-MM-yyyy");
			}
			else																	
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea2Credits.ToString();								// Prepare the field with pay area 2 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea2ValidityTo!=DateTime.MinValue)							// Prepare the field with pay area 2 validity to date
			{
				field+=cardData.payArea2ValidityTo.ToString("dd-MM-yyyy");
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea3Credits.ToString();								// Prepare the field with pay area 3 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea3ValidityTo!=DateTime.MinValue)							// Prepare the field with pay area 3 validity to date
			{
				field+=cardData.payArea3ValidityTo.ToString("dd-MM-yyyy");
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea4Credits.ToString();								// Prepare the field with pay area 4 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea4ValidityTo!=DateTime.MinValue)							// Prepare the field with pay area 4 validity to date
			{
				field+=cardData.payArea4ValidityTo.ToString("dd-MM-yyyy");
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea5Credits.ToString();								// Prepare the field with pay area 5 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea5ValidityTo!=DateTime.MinValue)							// Prepare the field with pay area 5 validity to date
			{
				field+=cardData.payArea5ValidityTo.ToString("dd-MM-yyyy");
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea6Credits.ToString();								// Prepare the field with pay area 6 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea6ValidityTo!=DateTime.MinValue)							// Prepare the field with pay area 6 validity to date
			{
				field+=cardData.payArea6ValidityTo.ToString("dd-MM-yyyy");
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea7Credits.ToString();								// Prepare the field with pay area 7 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea7ValidityTo!=DateTime.MinValue)							// Prepare the field with pay area 7 validity to date
			{
				field+=cardData.payArea7ValidityTo.ToString("dd-MM-yyyy");
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			field="";
			field+=cardData.payArea8Credits.ToString();								// Prepare the field with pay area 8 credits
			record.addField(ascii.GetBytes(field));

			field="";
			if(cardData.payArea8ValidityTo!=DateTime.MinValue)							// Prepare the field with pay area 8 validity to date
			{
				field+=cardData.payArea8ValidityTo.ToString("dd-MM-yyyy");
			}
			else
			{
				field="null";
			}
			record.addField(ascii.GetBytes(field));

			return record;
		}

		/// <summary>
		/// Generic DOMINA-Plus message from a DominaPlusMessage C# class
		/// (not ready for sending as RS485 could have packs bytes).
		/// </summary>
		/// <param name="dpMessage">C# class containing DOMINA-Plus message to be sent; the DOMINA-Plus binary message structure will be generated</param>
		/// <returns>DOMINA-Plus message ready to be sent to konnex gateway</returns>
		public static byte[] prepareDominaPlusMessage(DominaPlusMessage dpMessage)
		{
			return dpMessage.toByteArray();
		}


		/// <summary>
		/// Calculate CRC for DOMINA-Plus messages received from konnex gateway.
		/// </summary>
		/// <param name="buffer">Data buffer to be protected.</param>
		/// <param name="len">Length of data buffer to be protected (<i>buffer.Length</i> maximum, otherwise null is returned).</param>
		/// <returns>Calculated CRC to be inserted just before EOT at the end of the DOMINA-Plus message</returns>
		public static byte[] buildCRCDominaPlus(byte[] buffer, int len)
		{
		// Checksum is the XOR of the first len bytes, subtracted from 0xFF and sent as two
		// uppercase hex characters; e.g. an XOR of 0x5A gives 0xA5, sent as "A5".
		byte crc = 0;
		byte[] retcrc=new byte[2];

			// A length beyond the buffer returns null, which callers pass straight to Array.Copy.
			if (len > buffer.Length)
			{
				return null;
			}

			for ( int i = 0; i < len; ++i )
			{
				crc ^= buffer[i];
			}	
		
			crc = Convert.ToByte(0xFF - crc);

			retcrc[0]=convertNibbleToHexDigit((byte)(crc>>4));
			retcrc[1]=convertNibbleToHexDigit((byte)(crc&0x0F));

			return retcrc;
		}

		/// <summary>
		/// Calculate CRC for AVEBus messages receved from ABM, inserted inside DOMINA-Plus messages, parsed, converted into binary format.
		/// </summary>
		/// <param name="avebusMessageBinary">Data buffer to be protected, must be a binary AVEBus message.</param>
		/// <param name="len">Length of data buffer to be protected (<i>avebusMessageBinary.Length</i> maximum, otherwise null is returned).</param>
		/// <returns>Calculated AVEBus message CRC (2 bytes) as byte array.</returns>
		public static byte[] buildCRCAveBusBinary(byte[] avebusMessageBinary, int len)
		{
			byte[] crc=new byte[2];
			// The sum of 0xFF minus each byte is kept in a 16-bit signed value, so it wraps on
			// overflow; the casts keep the bits, and the two CRC bytes come out high byte first.
			short crc16=0;

			if (len > avebusMessageBinary.Length)
			{
				return null;
			}

			for ( int i = 0; i < len; ++i )
			{
				crc16+=(short)(0xFF-avebusMessageBinary[i]);
			}

			// The final CRC is 0xFFFF minus the running sum, split into high and low bytes.
			crc16=(short)(0xFFFF-crc16);
			crc[0]=(byte)(crc16>>8);
			crc[1]=(byte)(crc16&0xFF);

			return crc;
		}

		/// <summary>
		/// Convert a nibble (4 bits) value to an ASCII digit between 0 and 9 or A and F.
		/// </summary>
		/// <param name="nibble">4 bits data to be converted into an ASCII digit.</param>
		/// <returns>ASCII digit corresponding to the passed value (high nibble are ignored).</returns>
		public static byte convertNibbleToHexDigit(byte nibble)
		{
			byte ret=0x30;

			// Only the low nibble is used, so callers may pass a byte shifted right without
			// masking it.
			nibble&=0x0F;													// Ignore high nibble
			if (nibble >= 0 && nibble <= 9)
			{
				ret = (byte)(nibble + 0x30);								// If between 0 and 9 convert to ASCII '0'-'9'
			}
			else
			{
				// Values 10 to 15 map to uppercase 'A' to 'F', e.g. 0x0C gives 0x43 ('C').
				ret = (byte)(nibble - 0x0A + 0x41);							// If between 0x0A and 0x0F convert to ASCII 'A'-'F'
			}
			return ret;
		}

		/// <summary>
		/// Convert 2 hexadecimal digits (lower/upper case) into a byte. Only the first two bytes of the array will be used.
		/// If more than two bytes are passed (some data could be arranged much longer) the rest of the byte array artument after
		/// the second byte will be discarded.
		/// </summary>
		/// <param name="hexDigits">Hexadecimal data represented as coded ASCII characters (at least two bytes).</param>
		/// <returns>Evaluated byte value as result of data parsing.</returns>
		public static byte convertHexDigitsToByte(byte[] hexDigits)
		{
			byte ret=0;

			// Fewer than two digits gives 0; bytes past the second are ignored, e.g. "3F7" gives
			// 0x3F.
			if(hexDigits.Length<2)
			{
				ret=0;
			}
			else
			{
				for(int i=0; i<2; i++)
				{
					byte nibble=0;

					// A character that is not a hex digit contributes a 0 nibble.
					if(hexDigits[i]>=0x30 && hexDigits[i]<=0x39)				// ASCII digit from '0' to '9' (48 to 57 in decimal representation)
					{
						nibble=(byte)(hexDigits[i] - 0x30);
					}
					else if(hexDigits[i]>=0x41 && hexDigits[i]<=0x46)			// ASCII capital letter from 'A' to 'F' (65 to 70 in decimal representation)
					{
						nibble=(byte)(0x0A + (byte)(hexDigits[i] - 0x41));
					}
					else if (hexDigits[i]>=0x61 && hexDigits[i]<=0x66)			// ASCII lowercase letter from 'a' to 'f' (97 to 102 in decimal representation)
					{
						nibble=(byte)(0x0A + (byte)(hexDigits[i] - 0x61));
					}

					if(i==0)
					{
						ret|=(byte)(nibble<<4);									// Placing evaluated nibble in the right place in the resulting byte (upper)
					}
					else
					{
						ret|=nibble;											// Placing evaluated nibble in the right place in the resulting byte (lower)
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Convert up to 4 hexadecimal digits (lower/upper case) into a word, the first digit being the most significant one.
		/// If more than four bytes are passed the result is 0.
		/// </summary>
		/// <param name="hexDigits">Hexadecimal data represented as coded ASCII characters (at most four bytes).</param>
		/// <returns>Evaluated word value as result of data parsing.</returns>
		public static ushort convertHexDigitsToWord(byte[] hexDigits)
		{
			ushort ret=0;
			// More than four digits cannot fit a ushort, so the whole result is 0.
			if(hexDigits.Length>4)
			{
				ret=0;
			}
			else
			{
				for(int i=0; i<hexDigits.Length; i++)
				{
					ushort nibble=0;

					// A character that is not a hex digit leaves the nibble at 0 rather than
					// failing the conversion.
					if(hexDigits[i]>=0x30 && hexDigits[i]<=0x39)					// ASCII digit from '0' to '9' (48 to 57 in decimal representation)
					{
						nibble=(byte)(hexDigits[i] - 0x30);
					}
					else if(hexDigits[i]>=0x41 && hexDigits[i]<=0x46)				// ASCII capital letter from 'A' to 'F' (65 to 70 in decimal representation)
					{
						nibble=(byte)(0x0A + (byte)(hexDigits[i] - 0x41));
					}
					else if (hexDigits[i]>=0x61 && hexDigits[i]<=0x66)				// ASCII lowercase letter from 'a' to 'f' (97 to 102 in decimal representation)
					{
						nibble=(byte)(0x0A + (byte)(hexDigits[i] - 0x61));
					}

					// Digits are placed from the top nibble down, so a short field is
					// left-aligned: "12" gives 0x1200, not 0x0012. Four digits give the full
					// value, e.g. "1A2B" gives 0x1A2B.
					ret|=(ushort)(nibble<<(12 - i*4));
				}
			}

			return ret;
		}

		/// <summary>
		/// Convert up to 16 hexadecimal digits (lower/upper case) into a long word, the first digit being the most significant one.
		/// If more than 16 bytes are passed the result is 0.
		/// </summary>
		/// <param name="hexDigits">Hexadecimal data represented as coded ASCII characters (at most 16 bytes).</param>
		/// <returns>Evaluated long word value as result of data parsing.</returns>
		public static ulong convertHexDigitsToLong(byte[] hexDigits)
		{
			ulong ret=0;

			// More than 16 digits cannot fit a ulong, so the whole result is 0.
			if(hexDigits.Length>16)
			{
				ret=0;
			}
			else
			{
				for(int i=0; i<hexDigits.Length; i++)
				{
					ulong nibble=0;

					if(hexDigits[i]>=0x30 && hexDigits[i]<=0x39)					// ASCII digit from '0' to '9' (48 to 57 in decimal representation)
					{
						nibble=(byte)(hexDigits[i] - 0x30);
					}
					else if(hexDigits[i]>=0x41 && hexDigits[i]<=0x46)				// ASCII capital letter from 'A' to 'F' (65 to 70 in decimal representation)
					{
						nibble=(byte)(0x0A + (byte)(hexDigits[i] - 0x41));
					}
					else if (hexDigits[i]>=0x61 && hexDigits[i]<=0x66)				// ASCII lowercase letter from 'a' to 'f' (97 to 102 in decimal representation)
					{
						nibble=(byte)(0x0A + (byte)(hexDigits[i] - 0x61));
					}

					// As with the word conversion, digits fill from the top nibble down, so fewer
					// than 16 digits are left-aligned in the 64-bit value.
					ret|=(nibble<<(60-i*4));
				}
			}

			return ret;
		}

		/// <summary>
		/// Convert decimal (from 0 to 9) ASCII digits into byte, the first digit being the most significant one.
		/// </summary>
		/// <param name="asciiDigits">ASCII bytes to be converted into a decimal number.</param>
		/// <returns>Evaluated byte value as result of data parsing.</returns>
		public static byte convertAsciiDigitsToByte(byte[] asciiDigits)
		{
			byte ret=0;

			// Digits are read from the last to the first, each one multiplied by 10 raised to its
			// distance from the end, e.g. "123" gives 3*1 + 2*10 + 1*100 = 123. An empty array
			// gives 0.
			if(asciiDigits.Length>=1)											// Inserting right shifting multiplier by 10 for decimal notation
			{
				for(int i=asciiDigits.Length-1; i>=0; i--)
				{
					// Non-digit characters are not rejected; they give a wrapped symbol value that
					// is still added in.
					byte symbol=(byte)(asciiDigits[i]-0x30);

					int mult=1;
					for(int j=asciiDigits.Length-i-1; j>0; j--)
					{
						mult*=10;
					}

					// The sum is kept in a byte, so values above 255 wrap, e.g. "300" gives 44.
					ret+=(byte)(symbol*mult);
				}
			}

			return ret;
		}

		/// <summary>
		/// Convert ASCII representation of a date into DateTime.
		/// Date in format gg-mm-aaaa.
		/// Data and time in format hh gg-mm-aaaa.
		/// </summary>
		/// <param name="asciiDate">Date to be converted to DateTime.</param>
		/// <returns>Resulting DateTime or DateTime.MinValue in case of wrong date format.</returns>
		public static DateTime convertAsciiDateToDateTime(byte[] asciiDate)
		{
			DateTime ret;
			// Only two lengths are accepted: 10 for "dd-MM-yyyy" and 13 for "HH dd-MM-yyyy".
			// Separator characters at the fixed positions are never checked, and a non-digit turns
			// into a wrong number that buildAsciiDateTime usually rejects.
			if (asciiDate.Length!=10 && asciiDate.Length!=13)		// Checking for date or date+time formats (casually always sent by Selravan device)
			{
				ret=DateTime.MinValue;
			}
			else if(asciiDate.Length==13)
			{
				// Each digit is its ASCII code minus 0x30, e.g. "14 05-03-2021" gives hour 14, day
				// 5, month 3, year 2021.
				int hour=(asciiDate[0]-0x30)*10+(asciiDate[1]-0x30);
				int day=(asciiDate[3]-0x30)*10+(asciiDate[4]-0x30);
				int month=(asciiDate[6]-0x30)*10+(asciiDate[7]-0x30);
				int year=(asciiDate[9]-0x30)*1000+(asciiDate[10]-0x30)*100+(asciiDate[11]-0x30)*10+(asciiDate[12]-0x30);

				ret=buildAsciiDateTime(year, month, day, hour);
			}
			else
			{
				int day=(asciiDate[0]-0x30)*10+(asciiDate[1]-0x30);
				int month=(asciiDate[3]-0x30)*10+(asciiDate[4]-0x30);
				int year=(asciiDate[6]-0x30)*1000+(asciiDate[7]-0x30)*100+(asciiDate[8]-0x30)*10+(asciiDate[9]-0x30);

				ret=buildAsciiDateTime(year, month, day, 0);
			}

			return ret;
		}

		/// <summary>
		/// Builds a DateTime only from in-range parts; any out-of-range year, month, day or hour
		/// yields DateTime.MinValue instead of letting the DateTime constructor throw, so a
		/// malformed date in a write request cannot abort the whole message handling.
		/// </summary>
		private static DateTime buildAsciiDateTime(int year, int month, int day, int hour)
		{
			// The day bound depends on year and month, so year and month are checked first;
			// DaysInMonth itself throws for out-of-range values, and the short-circuit order keeps
			// it from being reached with them.
			if(year<1 || year>9999 || month<1 || month>12 || hour<0 || hour>23 || day<1 || day>DateTime.DaysInMonth(year, month))
			{
				return DateTime.MinValue;
			}
			return new DateTime(year, month, day, hour, 0, 0);
		}

		/// <summary>
		/// Convert a byte array from simple binary format to a representation of binary data with ASCII characters containing the coded hexadecimal number.
		/// For example the bytes 0x35 0x6C are returned as the ASCII characters '3' '5' '6' 'C'.
		/// </summary>
		/// <param name="binaryMsg">Raw binary data to be converted in hexadecimal representation by ASCII coded digits.</param>
		/// <returns>Converted binary data, or null if no data is passed.</returns>
		public static byte[] convertByteArrayToHexRepresentation(byte[] binaryMsg)
		{
			byte[] ret=null;
			if(binaryMsg!=null)
			{
				ASCIIEncoding ascii=new ASCIIEncoding();
				string field="";
				for(int i=0; i<binaryMsg.Length; i++)
				{
					field+=Convert.ToChar(convertNibbleToHexDigit((byte)(binaryMsg[i]>>4))).ToString();
					field+=Convert.ToChar(convertNibbleToHexDigit((byte)(binaryMsg[i]&0x0F))).ToString();
				}
				ret=ascii.GetBytes(field);

			}
			return ret;
		}

		/// <summary>
		/// Prepare an OnCardPresent event-message for laten sending to the konnex gateway through the DOMINA-Plus protocol.
		/// </summary>
		/// <returns>An event-message ready to be sent to the konnex gateway as producer of the event.</returns>
		public static byte[] prepareEventCardPresentMessage()
		{
				DominaPlusCommand htlCommand=new DominaPlusCommand("htl");
				List<DominaPlusParameter> parameters=new List<DominaPlusParameter>();
				parameters.Add(new DominaPlusParameter("ECP"));
				parameters.Add(new DominaPlusParameter("00"));	
				List<DominaPlusRecord> records=new List<DominaPlusRecord>();

			return prepareDominaPlusMessage(new DominaPlusMessage(htlCommand, parameters, records));
		}

		/// <summary>
		/// Prepare an OnCardRead event-message for laten sending to the konnex gateway through the DOMINA-Plus protocol.
		/// </summary>
		/// <param name="cardData">Data read from the RFID card</param>
		/// <returns>An event-message ready to be sent to the konnex gateway as producer of the event.</returns>
		public static byte[] prepareEventReadWholeCardMessage(SelravanCardData	cardData)
		{
			DominaPlusCommand htlCommand=new DominaPlusCommand("htl");
			List<DominaPlusParameter> parameters=new List<DominaPlusParameter>();
			parameters.Add(new DominaPlusParameter("ECR"));
			parameters.Add(new DominaPlusParameter("00"));
			List<DominaPlusRecord> records=new List<DominaPlusRecord>();
			DominaPlusRecord record=prepareCardDataRecord(cardData);
			records.Add(record);

			return prepareDominaPlusMessage(new DominaPlusMessage(htlCommand, parameters, records));
		}

		/// <summary>
		/// Prepare an OnCardRemoved event-message for laten sending to the konnex gateway through the DOMINA-Plus protocol.
		/// </summary>
		/// <returns>An event-message ready to be sent to the konnex gateway as producer of the event.</returns>
		public static byte[] prepareEventCardRemovedMessage()
		{
			DominaPlusCommand htlCommand=new DominaPlusCommand("htl");
			List<DominaPlusParameter> parameters=new List<DominaPlusParameter>();
			parameters.Add(new DominaPlusParameter("ERM"));
			parameters.Add(new DominaPlusParameter("00"));	
			List<DominaPlusRecord> records=new List<DominaPlusRecord>();

			return prepareDominaPlusMessage(new DominaPlusMessage(htlCommand, parameters, records));
		}

		/// <summary>
		/// Prepare an OnWholeCardWriteCompleted event-message for laten sending to the konnex gateway through the DOMINA-protocol.
		/// </summary>
		/// <param name="operationResult">Operation result passed back by SelravanSerialManager callback</param>
		/// <param name="message">Message passed back by SelravanSerialManager callback</param>
		/// <returns>An event-message ready to be sent to the konnex gateway as producer of the event.</returns>
		public static byte[] prepareEventWriteWholeCardMessage(object operationResult, string message)
		{
			DominaPlusCommand htlCommand=new DominaPlusCommand("htl");
			List<DominaPlusParameter> parameters=new List<DominaPlusParameter>();
			parameters.Add(new DominaPlusParameter("ECW"));
			parameters.Add(new DominaPlusParameter("00"));	
			List<DominaPlusRecord> records=new List<DominaPlusRecord>();
			DominaPlusRecord record=new DominaPlusRecord();
			// Without both a result and a message the event carries a single empty record.
			if(operationResult!=null && message!=null)
			{
				record.addField(operationResult.ToString());
				record.addField(message);
			}
			records.Add(record);	

			return prepareDominaPlusMessage(new DominaPlusMessage(htlCommand, parameters, records));
		}
	}
}
