using System;
using System.Threading;


namespace LibSelravan
{
    /// <summary>
    /// Console front end for the card reader: one background thread reads single keys and maps each
    /// to a call on the shared SelravanSerialManager, which must be supplied by the constructor.
    /// </summary>
    public class SelravanKeyboardManager
    {
        SelravanSerialManager selravanSerialManager;
        /// <summary>
        /// Written by stop() on the caller's thread and read by the key loop; it is a plain field,
        /// so the loop may see the change late, and it is checked only after a key arrives.
        /// </summary>
        private bool bKillThread =false;
        Thread t;
        public SelravanKeyboardManager(SelravanSerialManager selravanSerialManager)
        {
            this.selravanSerialManager = selravanSerialManager;
        }

        /// <summary>
        /// Each call makes a new thread and clears the stop flag; calling it twice leaves two loops
        /// reading the same console and calling the same manager.
        /// </summary>
        public void start()
        {
            this.t = new Thread(keyboardManagerProcedure);
            this.bKillThread=false;
            this.t.Start();
        }

        /// <summary>
        /// Only raises the flag: the loop is blocked in Console.ReadKey, so it exits only after one
        /// more key is pressed, and that key is still handled before the check.
        /// </summary>
        public void stop()
        {
            this.bKillThread=true;
        }

        /// <summary>
        /// Loop body of the keyboard thread. It ends on Escape or on the stop flag, and then stops
        /// the serial manager, so leaving this loop also shuts down serial handling.
        /// </summary>
        public void keyboardManagerProcedure()
        {
            ConsoleKeyInfo charKey;
            // The first key is read before the loop test, so a key pressed before start() is still
            // handled, and Escape as the first key exits without dispatching anything.
            charKey = Console.ReadKey(true);
            // Letters are matched in both cases on KeyChar, while Escape is matched on Key,
            // because Escape has no printable character to compare.
            while (!bKillThread && charKey.Key!= ConsoleKey.Escape)
            {
                switch (charKey.KeyChar)
                {
                    case 'H':
                    case 'h':
                        // The help text lists the commands by hand; a new case below needs its own
                        // line here, since nothing builds this list from the switch.
                        Console.Clear();
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "********************************");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "*      SELRAVAN MANAGER HELP      *");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "********************************");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "01.  'h' - This Help ");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "02.  'f' - Read Selravan Firmware version ");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "03.  'p' - Read Card Plant Code Field ");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "04.  'v' - Read Card Validity");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "05.  's' - Read Card SubPlant Code Field (Make sense only for Guest and Supeguest cards) ");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "06.  'z' - Read Card Floor Number (Make sense only for Guest and Supeguest cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "07.  'r' - Read Card Room Number (Make sense only for Guest and Supeguest cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "08.  'g' - Read Card Guest Number (Make sense only for Guest and Supeguest cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "09.  't' - Read Card Type ");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "10.  'n' - Read Card Number");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "11.  'e' - Read Entire Card ");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "12.  'b' - Read Memory Map Reading Single Bytes");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "13.  'm' - Read Memory Map Reading Words");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "14.  'i' - Increment Unique Room Code");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "15.  'l' - Decrement Unique Room Code");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "16.  '+' - Increment Card Guest Number");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "17.  '-' - Decrement Card Guest Number");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "18.  'x' - Increment Card Type");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "19.  'y' - Decrement Card Type");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "20.  '(' - Increment Plant Code");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "21.  ')' - Decrement Plant Code");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "22.  '!' - Increment Sub Plant Code");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "23.  '£' - Decrement Sub Plant Code");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "24.  '%' - Increment Floor Number");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "25.  '&' - Decrement Floor Number");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "26.  '/' - Increment Room Number");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "27.  '?' - Decrement Room Number");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "28.  'j' - Chang Service SubPlants Allowed (Make sense only for Service cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "29.  'o' - Change Service Floors Allowed (Make sense only for Service cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "30.  'w' - Change Service Common Areas Allowed (Make sense only for Service cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "31.  'q' - Change Service Areas Allowed (Make sense only for Service cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "32.  'a' - Change Master card Common Area (Make sense only for Master cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "33.  'k' - Change Master card Pay Area (Make sense only for Master cards)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "34.  'u' - Change Validity (Read dates + 1 day)");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "35.  'd' - Debug Enable/Disable ");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "36.  'c' - Force data");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "37.   *  - Write Forced Pay Area 1 Data");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "38.   #  - Read Pay Area 1 Data");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "38.   ^  - Write Whole Card");
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "********************************");
                        // DateTime.MinValue is printed as a reference for date fields that read
                        // back as unset.
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "         MIN DATE             : "+DateTime.MinValue.ToString());
                        break;
                        
                    // Most cases follow one pattern: log the command, check that a card is on the
                    // reader, and only then call the manager, so no card operation runs without
                    // isCardPresent() returning true.
                    case 'A':
                    case 'a':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CHANGE MASTER COMMON AREA");
                        // This and some other cases call the manager without the null test used
                        // elsewhere; both forms rely on the constructor having received a manager.
                        if (selravanSerialManager.isCardPresent())
                        {
                            
                            selravanSerialManager.changeMasterCommonArea();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case 'C':
                    case 'c':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CHANGE DATA");
                        if (selravanSerialManager.isCardPresent())
                        {
                            // Writes fixed validity bounds, one month apart, to the card in place;
                            // the last argument is passed through to writeCardValidity unchanged.
                            selravanSerialManager.writeCardValidity(new DateTime(2007, 5, 28, 7, 1, 2), new DateTime(2007, 6, 28, 7, 1, 2), false);
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case 'K':
                    case 'k':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CHANGE MASTER PAY AREA");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.changeMasterPayArea();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case 'F':
                    case 'f':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ SELRAVAN FIRMWARE VERSION");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readSelravanFirmwareVersion();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'P':
                    case 'p':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ CARD PLANTCODE");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readCardPlantCode();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'J':
                    case 'j':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CHANGE SERVICE SUBPLANTS ALLOWED");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.changeServiceSubplantsAbilBitmap();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case 'O':
                    case 'o':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CHANGE SERVICE FLOORS ALLOWED");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.changeServiceFloorsAbilBitmap();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case 'U':
                    case 'u':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CHANGE CARD VALIDITY");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.changeCardValidity();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;
                    
                    case 'W':
                    case 'w':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CHANGE SERVICE COMMON AREAS ALLOWED");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.changeCommonAreasAbilBitmap();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case 'Q':
                    case 'q':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ  COMMOND AREA BITMAP");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.readCommonAreasAbilBitmap();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;



                    case 'S':
                    case 's':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ ZONE SUBPLANT CODE");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readSubPlantCode();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'Z':
                    case 'z':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ CARD FLOOR NUMBER");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readFloorNumber();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                    break;

                    case 'R':
                    case 'r':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ CARD ROOM NUMBER");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readRoomNumber();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'G':
                    case 'g':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ GUEST NUMBER ");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readGuestNumber();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'T':
                    case 't':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ CARD TYPE");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readCardType();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'N':
                    case 'n':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ CARD NUMBER");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readCardSerialNumber();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'E':
                    case 'e':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ ENTIRE CARD ");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readEntireCard();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'B':
                    case 'b':
                        // Byte range 0x0C..0x23 inclusive gives 0x23 - 0x0C + 1 = 24 bytes, the
                        // count printed in the log line.
                        int bFrom = 0x0C;
                        int bTo = 0x23;
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ MEM OF "+(bTo - bFrom + 1)+" BYTES FROM 0x"+bFrom.ToString("X2")+" TO 0x"+bTo.ToString("X2"));
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readMemoryMapByBytes(bFrom, bTo);
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'M':
                    case 'm':
                        // Word range 0x03..0x08 inclusive gives 6 words; both bounds are handed to
                        // readMemoryMapByWords as they are.
                        int MmFrom = 0x03;
                        int MmTo = 0x08;
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ MEM OF " + (MmTo - MmFrom + 1) + " WORDS FROM 0x" + MmFrom.ToString("X2") + " TO 0x" + MmTo.ToString("X2"));
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readMemoryMapByWords(MmFrom, MmTo);
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case '+':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "INCREMENT GUEST NUMBER ");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.incrementGuestNumber();
                              }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                    break;

                    case '*':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "FORCE PAY AREA 1 DATA AND CREDIT");
                        if (selravanSerialManager.isCardPresent())
                        {
                            // Pay area index 1 is both the target here and the area read back by
                            // '#', so the two keys act on the same data.
                            selravanSerialManager.writePayAreaData(1, false, DateTime.Now, 0xff);
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '#':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ PAY AREA 1 DATA AND CREDIT");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.readPayAreaData(1);
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '^':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "WRITE WHOLE CARD");
                        if (selravanSerialManager.isCardPresent())
                        {
                            // Builds a full raw map of 32 words, indexes 0x00 to 0x1F as the
                            // trailing comments show, and writes it in one call; each string is
                            // parsed as base 16 into a UInt32.
                            SelravanRawMap c= new SelravanRawMap();
	                        c.words[0]      = Convert.ToUInt32("00000000", 16);    //x00
                            c.words[1]      = Convert.ToUInt32("00000000", 16);    //x01
                            c.words[2]      = Convert.ToUInt32("00000000", 16);    //x02
                            c.words[3]      = Convert.ToUInt32("12541454", 16);    //x03
                            c.words[4]      = Convert.ToUInt32("01001111", 16);    //x04
                            c.words[5]      = Convert.ToUInt32("24072114", 16);    //x05
                            c.words[6]      = Convert.ToUInt32("24073100", 16);    //x06
                            c.words[7]      = Convert.ToUInt32("00000300", 16);    //x07
                            c.words[8]      = Convert.ToUInt32("00000000", 16);    //x08
                            c.words[9]      = Convert.ToUInt32("00000000", 16);    //x09
                            c.words[10]      = Convert.ToUInt32("00000000", 16);    //x0a
                            c.words[11]      = Convert.ToUInt32("00000000", 16);    //x0b
                            c.words[12]      = Convert.ToUInt32("00000000", 16);    //x0c
                            c.words[13]      = Convert.ToUInt32("00000000", 16);    //x0d
                            c.words[14]      = Convert.ToUInt32("00000000", 16);    //x0e
                            c.words[15]      = Convert.ToUInt32("00000000", 16);    //x0f
                            c.words[16]      = Convert.ToUInt32("00000000", 16);    //x10
                            c.words[17]      = Convert.ToUInt32("00000000", 16);    //x11
                            // These two strings have seven digits, not eight; base 16 parsing
                            // takes them as they are, so the high nibble of the word is zero.
                            c.words[18]      = Convert.ToUInt32("0100800", 16);    //x12
                            c.words[19]      = Convert.ToUInt32("1000800", 16);    //x13
                            c.words[20]      = Convert.ToUInt32("00000000", 16);    //x14
                            c.words[21]      = Convert.ToUInt32("00000000", 16);    //x15
                            c.words[22]      = Convert.ToUInt32("00000000", 16);    //x16
                            c.words[23]      = Convert.ToUInt32("00000000", 16);    //x17
                            c.words[24]      = Convert.ToUInt32("240731ff", 16);    //x18
                            c.words[25]      = Convert.ToUInt32("240731ff", 16);    //x19
                            c.words[26]      = Convert.ToUInt32("240731ff", 16);    //x1a
                            c.words[27]      = Convert.ToUInt32("240731ff", 16);    //x1b
                            c.words[28]      = Convert.ToUInt32("240731ff", 16);    //x1c
                            c.words[29]      = Convert.ToUInt32("240731ff", 16);    //x1d
                            c.words[30]      = Convert.ToUInt32("240731ff", 16);    //x1e
                            c.words[31]      = Convert.ToUInt32("240731ff", 16);    //x1f
                            // Writes every word of the map to the card, replacing whatever the
                            // card held before.
                            selravanSerialManager.writeWholeCardRawMap(c);
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '-':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "DECREMENT GUEST NUMBER ");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.decrementGuestNumber();
                              }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case '(':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "INCREMENT PLANT CODE ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.incrementPlantCode();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                    break;
                    
                    case ')':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "DECREMENT PLANT CODE  ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.decrementPlantCode();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                    break;

                    case '%':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "INCREMENT FLOOR NUMBER ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.incrementFloorNumber();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '&':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "DECREMENT FLOOR NUMBER  ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.decrementFloorNumber();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '/':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "INCREMENT ROOM NUMBER ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.incrementRoomNumber();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '?':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "DECREMENT ROOM NUMBER  ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.decrementRoomNumber();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '!':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "INCREMENT SUBPLANT CODE ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.incrementSubPlantCode();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    case '£':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "DECREMENT SUBPLANT CODE  ");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.decrementSubPlantCode();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;                       
                    

                    case 'I':
                    case 'i':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "INCREMENT UNIQUE ROOM CODE");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.incrementUniqueRoomCode();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                    break;

                    case 'L':
                    case 'l':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "DECREMENT UNIQUE ROOM CODE");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.decrementUniqueRoomCode();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'D':
                    case 'd':
                        // Flips debug output from the manager's current bDebug value, so the
                        // console message matches the new state rather than the old one.
                        if (selravanSerialManager != null)
                        {
                            if (!selravanSerialManager.bDebug)
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "- [SelravanMgr] ENABLING DEBUG");
                                selravanSerialManager.setDebug(true);
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "- [SelravanMgr] DISABLING DEBUG");
                                selravanSerialManager.setDebug(false);
                            }
                        }
                        break;

                    case 'V':
                    case 'v':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ CARD VALIDITY");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readCardValidity();
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    case 'X':
                    case 'x':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "INCREMENT CARD TYPE");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.incrementCardType();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                    break;

                    case 'Y':
                    case 'y':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "DECREMENT CARD TYPE");
                        if (selravanSerialManager.isCardPresent())
                        {
                            selravanSerialManager.decrementCardType();
                        }
                        else
                        {
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                        }
                        break;

                    // Digits 1..8 read one card word each; subtracting '0' turns the character
                    // into its number, so '3' gives 3 and Convert.ToByte never overflows in this
                    // range.
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "READ WORD " + charKey.KeyChar.ToString());
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.readCardWord(Convert.ToByte(charKey.KeyChar - '0'));
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                    // Writes back the manager's cached _cardInfo, so the card gets whatever was
                    // last read or held there, not a fresh read of the card now on the reader.
                    case '@':
                       Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "WRITE THE SAME CARD ");
                        if (selravanSerialManager != null)
                        {
                            if (selravanSerialManager.isCardPresent())
                            {
                                selravanSerialManager.writeWholeCard(selravanSerialManager._cardInfo);
                            }
                            else
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] " + "CARD NOT PRESENT");
                            }
                        }
                        break;

                }
                // Blocking read; no card command runs until another key arrives.
                charKey = Console.ReadKey(true);
            }
            //stop serial port thread
            this.selravanSerialManager.stop();
            // Logged after the serial manager has been asked to stop.
            Console.WriteLine("\n[ " + DateTime.Now.ToString() + " ] Exit SelravanKeyboardManager");
            // Short pause after the exit message before the thread ends.
            Thread.Sleep(500);
        }
    }
}
