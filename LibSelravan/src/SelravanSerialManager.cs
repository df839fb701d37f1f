/*
 * Drives a card encoder over a serial port. Public helpers wrap each request in a
 * SelravanSerialCommand and add it to pendingCommands. A background thread, started by start(),
 * then does one of two things each cycle: it runs the whole queue, or, when the queue is empty, it
 * polls card presence. Each internal command frames its bytes with buildCommand, exchanges them
 * through sendCommandAndWaitResponse or, for whole-card reads, through the multi-frame reader,
 * updates the cached _cardInfo, and usually reports through manageAndPropagateEvent.
 * setCardStructure decodes a 34-word SelravanRawMap into _cardInfo, while writeWholeCard and the
 * two card-writing routines encode fields back into words. The queue flag, the
 * stopPolling/pollstopped pair, online and lastWritten are shared between caller threads and the
 * polling thread, and internalCommandNewWriteCard only works while that thread is running to
 * answer its pause request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Ports;
using Fleck;

namespace LibSelravan
{
    /// <summary>
    /// Drives one serial card encoder. Callers queue commands and a polling thread sends them one
    /// at a time, watches card presence between commands, and reports every outcome through
    /// manageAndPropagateEvent.
    /// </summary>
    public class SelravanSerialManager
    {    
        //costanti di classe
        public const Int32 DEFAULT_BAUDRATE = 115200;
        /// <summary>
        /// These defaults describe an 8-N-1 frame at 115200 baud. The constructor takes explicit
        /// values, so these constants only give the passed* fields below their starting values
        /// until setSerialPortSettings overwrites them.
        /// </summary>
        public const Int32 DEFAULT_DATABITS = 8;
        public const char DEFAULT_PARITY = 'N';
        public const Int32 DEFAULT_STOPBITS = 1;
        //variabili di classe
        public Int32 passedBaudRate = DEFAULT_BAUDRATE;
        /// <summary>
        /// setSerialPortSettings copies its arguments into the passed* fields after it has
        /// configured the port. Assigning to these fields directly does not change the settings of
        /// comport.
        /// </summary>
        public Int32 passedDataBits = DEFAULT_DATABITS;
        public char passedParity = DEFAULT_PARITY;
        public Int32 passedStopBits = DEFAULT_STOPBITS;
        /// <summary>
        /// setSerialPortSettings replaces this object rather than reconfiguring it. start, stop,
        /// the polling loop and every send method use whichever instance is current when they run.
        /// </summary>
        public SerialPort comport;
        /// <summary>
        /// This flag guards pendingCommands. Callers and the polling thread check it and set it
        /// while they hold the lock on pendingCommands, so only one of them has the list at a time.
        /// </summary>
        public Boolean bCommandsQueueLocked = false;
        /// <summary>
        /// Raised by pauseOrResumeThread and by internalCommandNewWriteCard. While it is true, the
        /// polling loop sends no queued command and no presence query. start() always resets it to
        /// false.
        /// </summary>
        public Boolean stopPolling = false;
        /// <summary>
        /// Commands wait here until the polling thread's next cycle. The thread runs them in the
        /// order they were added and clears the whole list after one pass, so each command is tried
        /// at most once.
        /// </summary>
        public List<SelravanSerialCommand> pendingCommands = new List<SelravanSerialCommand>();
        /// <summary>
        /// The polling thread sets this to true while stopPolling is raised.
        /// internalCommandNewWriteCard waits on it before it uses the port directly.
        /// </summary>
        public Boolean pollstopped = false;
        /// <summary>
        /// The polling loop reopens the port whenever this is false. A failed serial exchange sets
        /// it to false so that the next cycle reconnects.
        /// </summary>
        public Boolean online = false;
        /// <summary>
        /// internalCommandWriteWord stores the number of the last word it wrote here.
        /// internalCommandWriteCard polls this value to tell when its queued writes have gone out.
        /// </summary>
        public Int32 lastWritten = 0;
        public Boolean writeComplete = false;
        /// <summary>
        /// The cached card. setCardStructure replaces this object as a whole, while the
        /// single-field read and write commands change its members in place.
        /// internalCommandWriteCard relies on the whole-object replacement to tell that a re-read
        /// has finished.
        /// </summary>
        public SelravanCardData _cardInfo = null;
        /// <summary>
        /// stop() sets this and start() clears it. The polling loop checks it at the top of each
        /// iteration and ends when it is true, and isStarted reports its negation.
        /// </summary>
        public Boolean isKilled = false;
        /// <summary>
        /// Counts consecutive "card present" polls. A card is reported only once this count has
        /// reached 2.
        /// </summary>
        private Int32 readcount = 0;
        /// <summary>
        /// Raw presence byte from the encoder. A value of 1 or any other non-zero value means no
        /// card, and 0 means a card is present. The initial value of 1 makes the first card seen
        /// count as a change.
        /// </summary>
        public Byte _cardPresence = 1;
        /// <summary>
        /// When true, the polling loop prints the name of each command it handles, and
        /// sendCommandAndWaitResponse prints every transmitted and received frame as hex bytes
        /// separated by bars.
        /// </summary>
        public Boolean bDebug = false;
        /// <summary>
        /// Holds the text built up while a memory dump runs. It is sent as a single CommandReadMap
        /// event when the last pending read finishes.
        /// </summary>
        public String strMemoryMapRepresentation = "";
        /// <summary>
        /// While this is true, most read commands update _cardInfo or the dump text without raising
        /// their own event.
        /// </summary>
        public Boolean bEventHandlerSuspended = false;
        /// <summary>
        /// The initial* counts keep the total number of reads in a dump. The others count down to
        /// zero, and on reaching zero the dump is complete and events are enabled again.
        /// </summary>
        public Int32 initialNumberOfPendingReadBytesRXBeforeEnablingEventHandler = 0;
        public Int32 initialNumberOfPendingReadWordsRXBeforeEnablingEventHandler = 0;
        public Int32 numberOfPendingReadBytesRXBeforeEnablingEventHandler = 0;
        public Int32 numberOfPendingReadWordsRXBeforeEnablingEventHandler = 0;
        /// <summary>
        /// Only defaultCommandResultEventHandler updates this flag, from the presence events. If
        /// bDefaultEventHandlerEnabled is turned off, isCardPresent keeps whatever value it had at
        /// that moment.
        /// </summary>
        public Boolean bIsCardPresent = false;

        //event management
        public delegate void CommandCompletedEventHandler(SelravanCommandType commandType, Object operationResult, Object dataResult, string message);
        /// <summary>
        /// Handlers are kept in registration order. manageAndPropagateEvent reads this list on
        /// whichever thread raises the event, usually the polling thread, and there is no lock
        /// around it.
        /// </summary>
        private List<CommandCompletedEventHandler> commandCompletedEventHandlers = new List<CommandCompletedEventHandler>();
        /// <summary>
        /// Turning this off stops the console report of every result. It also stops bIsCardPresent
        /// from being updated, because that update happens inside the default handler.
        /// </summary>
        public Boolean bDefaultEventHandlerEnabled = true;
        /// <summary>
        /// Starts at 0xFF, which is not a real presence value, so the very first presence reading
        /// always produces an event.
        /// </summary>
        public Int32 lastCardStatusCommunicated = 0xFF;

        //initialization
        public SelravanSerialManager(string portName, Int32 baudRate, Int32 dataBits, char parity, byte stopBits)
        {
            // Only configures the port object. Nothing is opened until start() is called.
            setSerialPortSettings(portName,baudRate,dataBits,parity,stopBits);
            // The cached card starts empty, so field commands that run before the first whole-card
            // read have a card to update.
            setCardStructure(rawMap);
        }

        /// <summary>
        /// This one map is reused by every internalCommandReadWholeCard. setCardStructure keeps a
        /// reference to it in _cardInfo, so each whole-card read overwrites the map that _cardInfo
        /// is holding.
        /// </summary>
        private SelravanRawMap rawMap = new SelravanRawMap();

        /// <summary>
        /// The values are the card-type codes stored on the card, starting at 1. The read and write
        /// code compares them against the raw card byte as integers.
        /// </summary>
        public enum cardType { GUEST=1, CHAMBERMAID, MAINTENNACE, SECURITY, SUPERGUEST, MASTER, SUBMASTER, ERASER };

        //version retrieval
        public static string getVersion()
        {
            // Reports the version of this library's assembly, not of the encoder. The encoder
            // firmware version comes from readSelravanFirmwareVersion, as an event.
            return typeof(SelravanSerialManager).Assembly.GetName().Version.ToString();
        }

        public void setDebug(Boolean bDebug)
        {
            this.bDebug = bDebug;
        }

        public bool getStatus()//ritornano l'stato della scheda pilotata
        {
            // online becomes true once the port opens. It goes false on stop() or after any
            // exception in a serial exchange, and stays false until the polling loop reopens the
            // port on a later cycle.
            return this.online;
        }

        public bool isStarted()  //mi ritornano se è run,False se è stoppato.
        {
            // Reports only whether stop() has been called since the last start(). start clears
            // isKilled before it tries to open the port, so this stays true even when the open
            // failed.
            return !this.isKilled;
        }

        /// <summary>
        /// Replaces the SerialPort object without closing the previous one. Call this while
        /// stopped.
        /// </summary>
        public void setSerialPortSettings(string portName, Int32 baudRate, Int32 dataBits, char parity, Int32 stopBits)
        {
            comport = new SerialPort(portName);
            // The values are applied without checks of their own. An unsupported value, such as a
            // baud rate of zero or a data-bit count outside 5 to 8, throws from the SerialPort
            // property setter here.
            comport.BaudRate = baudRate;
            comport.DataBits = dataBits;
            // Only 'O' and 'E' change the parity. Every other character, including lower case,
            // gives Parity.None.
            comport.Parity = (parity == 'N') ? Parity.None : ((parity == 'O') ? Parity.Odd : ((parity == 'E') ? Parity.Even : Parity.None));
            // Any value other than 2 gives one stop bit. 1.5 stop bits cannot be selected here.
            comport.StopBits = (stopBits == 2) ? StopBits.Two : StopBits.One;
            //le salvo come propiretà (per ricordarmele in caso di chiusura e successiva riapertura della porta seriale
            passedBaudRate = baudRate;
            // These fields are recorded only after every port setting has been applied. If a
            // setter above throws, they still hold the previous values.
            passedDataBits = dataBits;
            passedParity = parity;
            passedStopBits = stopBits;
        }

        //event management
        public void addEventHandler(CommandCompletedEventHandler commandCompletedEventHandler)
        {
            // Nothing checks for duplicates. A handler added twice is called twice for every event
            // until it is removed.
            this.commandCompletedEventHandlers.Add(commandCompletedEventHandler);
        }

        /// <summary>
        /// Handlers are matched by delegate equality, so the same method bound to the same target
        /// counts as a match.
        /// </summary>
        public void removeEventHandler(CommandCompletedEventHandler commandCompletedEventHandler)
        {
            Int32 i;
            for (i = 0; i < this.commandCompletedEventHandlers.Count; i++)
            {
                if (this.commandCompletedEventHandlers[i] == commandCompletedEventHandler)
                {
                    this.commandCompletedEventHandlers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The built-in console handler runs first, then the registered handlers in the order they
        /// were added. All of them run on the thread that raised the event, which is usually the
        /// polling thread.
        /// </summary>
        public void manageAndPropagateEvent(SelravanCommandType commandType, Object operationResult, Object dataResult, string message)
        {
            if (this.bDefaultEventHandlerEnabled)
            {
                defaultCommandResultEventHandler(commandType,operationResult,dataResult,message);
            }

            Int32 i;
            // An exception thrown by a handler propagates out to the method that raised the event,
            // and the handlers after it are not called for that event.
            for (i = 0; i < this.commandCompletedEventHandlers.Count; i++)
            {
                this.commandCompletedEventHandlers[i](commandType, operationResult, dataResult, message);
            }
        }

        /// <summary>
        /// Writes results to the console. Failures (result 0) appear in red and successes in cyan.
        /// The previous console colour is restored at the end.
        /// </summary>
        public void defaultCommandResultEventHandler(SelravanCommandType commandType, Object operationResult, Object dataResult, string message)
        {
            // operationResult is unboxed straight to Int32, so every event must carry a boxed int.
            // All raisers pass 0 for failure or 1 for success, and any other boxed type would
            // throw InvalidCastException here.
            Int32 resultOperation = ((Int32)operationResult);
            ConsoleColor oldColor = Console.ForegroundColor;
            if (resultOperation == 0)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
            }

            if (commandType == SelravanCommandType.EventCardPresent)
            {
                // This is the only place that keeps bIsCardPresent up to date. It follows the
                // EventCardPresent and EventCardRemoved events raised by updateCardPresenceValue.
                this.bIsCardPresent = true;
            }
            else if (commandType == SelravanCommandType.EventCardRemoved)
            {
                this.bIsCardPresent = false;
            }
            else if (commandType == SelravanCommandType.CommandReadWholeCard)
            {
                // A failed whole-card read also passes _cardInfo as dataResult. In that case the
                // printed details come from whatever is cached, which updateCardPresenceValue may
                // already have cleared.
                if (dataResult != null)
                {
                    string commonAreasStr = "";
                    string areasStr = "";
                    string subPlantsStr = "";
                    string floorsStr = "";

                    // The cast relies on dataResult being a SelravanCardData.
                    // internalCommandReadWholeCard always passes _cardInfo for this command type.
                    SelravanCardData cardProps = (SelravanCardData)dataResult;
                    // Prints the serial number with the most significant byte first. For example,
                    // 0x12345678 is shown as "12345678".
                    string hexCardSerialNumber = ((Byte)((cardProps.cardSerialNumber & 0xff000000) >> 24)).ToString("X2") + ((Byte)((cardProps.cardSerialNumber & 0x00ff0000) >> 16)).ToString("X2") + ((Byte)((cardProps.cardSerialNumber & 0x0000ff00) >> 8)).ToString("X2") + ((Byte)((cardProps.cardSerialNumber & 0x000000ff))).ToString("X2");
                    // Common areas apply only to guest, superguest and service cards. Master,
                    // submaster and eraser cards leave the string empty.
                    if ((cardProps.cardType == (Int16)SelravanSerialManager.cardType.GUEST) || (cardProps.cardType == (Int16)SelravanSerialManager.cardType.SUPERGUEST) || (cardProps.cardType == (Int16)SelravanSerialManager.cardType.CHAMBERMAID) || (cardProps.cardType == (Int16)SelravanSerialManager.cardType.SECURITY) || (cardProps.cardType == (Int16)SelravanSerialManager.cardType.MAINTENNACE))
                    {
                        if (cardProps.commonAreasAbilBitmap == 0)
                        {
                            commonAreasStr = "NONE";
                        }
                        else
                        {
                            Int32 i;
                            // Bit i of the 64-bit bitmap stands for common area i+1. For example,
                            // a value of 0x5 lists areas 1 and 3.
                            for (i = 0; i < 64; i++)
                            {
                                if (((cardProps.commonAreasAbilBitmap >> i) & 1) == 1)
                                {
                                    commonAreasStr += (i + 1).ToString()+ "  ";
                                }
                            }
                        }
                    }

                    // Subplant and floor lists are built only for the three service types:
                    // chambermaid, security and maintenance. For every other type both strings
                    // stay empty and are not printed.
                    if ((cardProps.cardType == (Int16)SelravanSerialManager.cardType.CHAMBERMAID) || (cardProps.cardType == (Int16)SelravanSerialManager.cardType.SECURITY) || (cardProps.cardType == (Int16)SelravanSerialManager.cardType.MAINTENNACE))
                    {
                        if (cardProps.serviceSubPlantsAbilBitmap == 0)
                        {
                            subPlantsStr = "NONE";
                        }
                        else
                        {
                            Int32 i;
                            // Numbering starts at 1, so bit 0 means subplant 1. Service floors use
                            // the same rule across 16 bits.
                            for (i = 0; i < 8; i++)
                            {
                                // Masking with 1<<i and shifting back by i isolates bit i. For
                                // example, a bitmap of 0x06 has bits 1 and 2 set, so the string
                                // becomes "2  3  ".
                                if (((cardProps.serviceSubPlantsAbilBitmap & (1 << i)) >> i) == 0x01)
                                {
                                    subPlantsStr += (i + 1).ToString()+ "  ";
                                }
                            }
                        }
                        
                        if (cardProps.serviceFloorsAbilBitmap == 0)
                        {
                            floorsStr = "NONE";
                        }
                        else
                        {
                            Int32 i;
                            // Floors span the full 16 bits. For example, a bitmap of 0x8001 has
                            // bits 0 and 15 set and lists floors 1 and 16.
                            for (i = 0; i < 16; i++)
                            {
                                if (((cardProps.serviceFloorsAbilBitmap & (1 << i)) >> i) == 0x01)
                                {
                                    floorsStr += (i + 1).ToString()+ "  ";
                                }
                            }
                        }
                    }

                    // Every line starts with the current local time, formatted by
                    // DateTime.ToString under the current culture, so the exact text depends on
                    // the machine's regional settings.
                    Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD NUMBER            : " + hexCardSerialNumber);
                    // The switch has a case only for types 1 to 8. A card whose type byte holds
                    // any other value prints no CARD TYPE line, and the other lines still follow.
                    switch(cardProps.cardType)
                    {
                        case (Int32)cardType.GUEST:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : GUEST");break;
                        case (Int32)cardType.SUPERGUEST:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : SUPERGUEST");break;
                        case (Int32)cardType.MAINTENNACE:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : MAINTENANCE");break;
                        case (Int32)cardType.CHAMBERMAID:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : CHAMBERMAID");break;
                        case (Int32)cardType.SECURITY:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : SECURITY");break;
                        case (Int32)cardType.MASTER:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : MASTER");break;
                        case (Int32)cardType.SUBMASTER:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : SUBMASTER");break;
                        case (Int32)cardType.ERASER:Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD TYPE              : ERASER");break;
                    }
                    // The plant code is printed as four upper-case hex digits. For example, a
                    // plant code of 291 is printed as 0123.
                    Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD PLANT CODE        : " + cardProps.plantCode.ToString("X4"));
                    // The validity dates are only meaningful for types below MASTER. For MASTER
                    // and SUBMASTER, setCardStructure stores MinValue.
                    if (cardProps.cardType < (Int32)SelravanSerialManager.cardType.MASTER)
                    {
                        // A MinValue on either end means the card was stored with the 0xFFFFFFFF
                        // "no expiration" pattern.
                        if (cardProps.cardValidityFrom == System.DateTime.MinValue || cardProps.cardValidityTo == System.DateTime.MinValue)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         VALIDITY               : NO EXPIRATION");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         VALID FROM             : " + cardProps.cardValidityFrom.ToString());
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         VALID TO               : " + cardProps.cardValidityTo.ToString());
                        }
                    }
                    // GUEST and SUPERGUEST are the only types tied to one particular room.
                    if ((cardProps.cardType == (Int32)SelravanSerialManager.cardType.GUEST) || (cardProps.cardType == (Int32)SelravanSerialManager.cardType.SUPERGUEST))
                    {
                        // Subplant and floor are printed in hex, even though they were decoded
                        // counting from 1. Floor 16 therefore appears as 0010, and the room number
                        // on the next line is printed in decimal.
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD SUBPLANT CODE     : " + cardProps.subPlantCode.ToString("X4"));
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD FLOOR NUMBER      : " + cardProps.floorNumber.ToString("X4"));
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD ROOM NUMBER       : " + cardProps.roomNumber.ToString());
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD UNIQUE ROOM CODE  : " + cardProps.uniqueRoomCode.ToString("X4"));
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         CARD GUEST NUMBER      : " + cardProps.guestNumber.ToString("X4"));
                    }
                    if ((cardProps.cardType == (Int32)SelravanSerialManager.cardType.GUEST) || 
                        (cardProps.cardType == (Int32)SelravanSerialManager.cardType.SUPERGUEST) || 
                        (cardProps.cardType == (Int32)SelravanSerialManager.cardType.CHAMBERMAID) || 
                        (cardProps.cardType == (Int32)SelravanSerialManager.cardType.SECURITY) || 
                        (cardProps.cardType == (Int32)SelravanSerialManager.cardType.MAINTENNACE))
                    {
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         COMMON AREAS ENABLED   : " + commonAreasStr);
                        if ((cardProps.cardType == (Int32)SelravanSerialManager.cardType.CHAMBERMAID) || (cardProps.cardType == (Int32)SelravanSerialManager.cardType.SECURITY) || (cardProps.cardType == (Int32)SelravanSerialManager.cardType.MAINTENNACE))
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         SERVICE AREAS ENABLED  : " + areasStr);
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         SUBPLANTS ENABLED      : " + subPlantsStr);
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         FLOORS ENABLED         : " + floorsStr);
                        }
                        // A pay area that has zero credits is shown as disabled, whatever its
                        // stored date.
                        if (cardProps.payArea1Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 1 STATUS      : (CREDITS: " + cardProps.payArea1Credits + "  EXPIRATION: " + cardProps.payArea1ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 1 STATUS      : DISABLED");
                        }
                        if (cardProps.payArea2Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 2 STATUS      : (CREDITS: " + cardProps.payArea2Credits + "  EXPIRATION: " + cardProps.payArea2ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 2 STATUS      : DISABLED");
                        }
                        if (cardProps.payArea3Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 3 STATUS      : (CREDITS: " + cardProps.payArea3Credits + "  EXPIRATION: " + cardProps.payArea3ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 3 STATUS      : DISABLED");
                        }
                        if (cardProps.payArea4Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 4 STATUS      : (CREDITS: " + cardProps.payArea4Credits + "  EXPIRATION: " + cardProps.payArea4ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 4 STATUS      : DISABLED");
                        }
                        if (cardProps.payArea5Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 5 STATUS      : (CREDITS: " + cardProps.payArea5Credits + "  EXPIRATION: " + cardProps.payArea5ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 5 STATUS      : DISABLED");
                        }
                        if (cardProps.payArea6Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 6 STATUS      : (CREDITS: " + cardProps.payArea6Credits + "  EXPIRATION: " + cardProps.payArea6ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 6 STATUS      : DISABLED");
                        }
                        if (cardProps.payArea7Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 7 STATUS      : (CREDITS: " + cardProps.payArea7Credits + "  EXPIRATION: " + cardProps.payArea7ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 7 STATUS      : DISABLED");
                        }
                        if (cardProps.payArea8Credits > 0)
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 8 STATUS      : (CREDITS: " + cardProps.payArea8Credits + "  EXPIRATION: " + cardProps.payArea8ValidityTo.ToString() + ")");
                        }
                        else
                        {
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA 8 STATUS      : DISABLED");
                        }
                    }
                    // Master and submaster cards show only the configured common and pay areas.
                    // setCardStructure stores these counting from 1, so a stored byte of 0 is
                    // printed as 1.
                    if ((cardProps.cardType == (Int32)SelravanSerialManager.cardType.MASTER) || (cardProps.cardType == (Int32)SelravanSerialManager.cardType.SUBMASTER))
                    {
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         COMMON AREA CONFIGURED : " + cardProps.masterCommonAreaConfigured);
                        Console.WriteLine("[" + System.DateTime.Now.ToString() + "]         PAY AREA CONFIGURED    : " + cardProps.masterPayAreaConfigured);
                    }
                }
            }
            else if (commandType == SelravanCommandType.CommandReadMap)
            {
                // A memory dump is printed as it stands, with no timestamp prefix, because the
                // message already holds the formatted rows built by the byte or word reads.
                Console.WriteLine(message);
            }
            else
            {
                // Every other event, including presence, port and single-field results, prints its
                // message as one timestamped line in the colour chosen from the result above.
                Console.WriteLine("[" + System.DateTime.Now.ToString() + "] - [LibSelravan] " + message);
            }
            // The colour is restored even when the branch printed nothing, for example a
            // whole-card event with a null dataResult.
            Console.ForegroundColor = oldColor;
        }


        //public managing functions
        //apertura della porta seriale
        public void start()
        {
            // Both flags are reset so that a manager that was stopped earlier can be started
            // again.
            this.isKilled = false;
            // Both flags are reset before the port is opened, so even a failed open leaves the
            // manager counting as started and not paused.
            this.stopPolling = false;
            try
            {
                //Cerco di aprire la porta seriale
                this.comport.Open();
                // PORT OPENED is raised before online becomes true, so a handler that calls
                // getStatus inside that event still sees false.
                this.manageAndPropagateEvent(SelravanCommandType.EventPortOpened, 1, null, "PORT OPENED");
                //Se la porta seriale è stata aperta nel giusto modo allora lancio l'azione di polling in un 
                //thread a parte e segnalo che il sistema è online
                this.online = true;
            }
            catch (Exception)
            {
                //se il try non va a buon fine  , mi segna come non online la scheda . e esco dal metodo
                this.online = false;
                // Any exception from Open, such as a missing or busy port, is reported only
                // through this event. start() itself never throws for that reason.
                this.manageAndPropagateEvent(SelravanCommandType.EventPortClosed, 0, null, "PORT CLOSED");
            }
            // The polling thread is started only after the port has opened. If opening fails, the
            // only result is a PORT CLOSED event with result 0.
            if (this.online)
            {
                // A new thread is created on each call to start(). Calling start() again without
                // stop() would leave two threads polling the same port.
                Thread pollingThread = new Thread(new ThreadStart(this.pollingProcedure));
                // A new Thread is a foreground thread by default, so the process keeps running
                // until stop() sets isKilled and pollingProcedure returns.
                pollingThread.Start();
            }
        }

        //Stoppo i cicli di pollign
        public void stop()
        {
            // isKilled ends the polling loop at its next check. online is cleared at the same
            // moment, so getStatus reports false at once, before the port is closed.
            this.isKilled = true;
            this.online = false;
            // Gives the polling loop, which sleeps in steps of 50 to 200 ms, a chance to see
            // isKilled before the port is closed under it.
            Thread.Sleep(50);
            //Metto , del sottostante codice in trycatch cosi che non mi dia la minima eccezione .
            try
            {
                // Any error from Close is ignored so that THREAD STOPPED is always raised.
                this.comport.Close();
                // PORT CLOSED with result 1 is raised only when Close returns normally. If Close
                // throws, the only event raised here is THREAD STOPPED.
                this.manageAndPropagateEvent(SelravanCommandType.EventPortClosed, 1, null, "PORT CLOSED");
            }
            catch (Exception)
            {
            }
            this.manageAndPropagateEvent(SelravanCommandType.EventThreadStopped, 1, null, "THREAD STOPPED");
        }

        //Metodo che fa le veci di GetState() + , il  metodo lo si chiama per startre e stoppare il ciclo di polling
        public void pauseOrResumeThread()
        {
            // Toggles the state, so two calls cancel each other. While paused, the polling thread
            // only sets pollstopped and sleeps.
            this.stopPolling = !this.stopPolling;
        }
        

        //private command support functions
        private Byte[] buildCommand(Byte comando, Byte[] parameters)
        {
            // Escaping rule: whenever the command byte, a parameter or the CRC equals one of the
            // control values 0x02, 0x03 or 0x1B, an extra 0x1B is placed in front of it, so the
            // receiver never mistakes data for a frame boundary.
            List<byte> commandBuffer = new List<byte>();
            if ((comando == 0x02) || (comando == 0x03) || (comando == 0x1b))
            {
                commandBuffer.Add(0x1b);
            }
            commandBuffer.Add(comando);
           
            // A null parameters array produces a frame with only the command byte. The presence,
            // firmware and whole-card commands use this form.
            if (parameters != null)
            {
                Int32 i;
                for (i = 0; i < parameters.Length; i++)
                {
                    byte parameter=parameters[i];
                    if ((parameter == 0x02) || (parameter == 0x03) || (parameter == 0x1b))
                    {
                        commandBuffer.Add(0x1b);
                    }
                    commandBuffer.Add(parameter);
                    
                }
            }

            // The CRC is computed over the buffer after escaping and before the CRC and ETX are
            // added. The leading STX is not included.
            Byte dataCRC = SelravanCRCGenerator.CCITT8(commandBuffer);
            // The CRC is escaped in the same way as the data, but only after it has been computed
            // over the escaped bytes before it.
            if ((dataCRC == 0x02) || (dataCRC == 0x03) || (dataCRC == 0x1b))
            {
                commandBuffer.Add(0x1b);
            }
            commandBuffer.Add(dataCRC);

            // ETX is added unescaped and closes the frame. The receiver uses unescaped 0x03 bytes
            // to find where each frame ends.
            commandBuffer.Add(0x03);

            // The extra slot at index 0 holds the STX. For example, command 0x11 with parameter
            // 0x03 gives 02 11 1B 03 <crc> 03.
            Byte[] retVal = new byte[commandBuffer.Count + 1];
            retVal[0] = 0x02;
            commandBuffer.CopyTo(retVal, 1);
            return retVal;
        }

        public SelravanCardData getCardInfo()
        {
            // Returns the live cached object, not a copy. The caller sees later in-place updates
            // made by the polling thread, and after the next whole-card read this method returns a
            // different object.
            return _cardInfo;
        }

        public SelravanRawMap getLastCardStructure()
        {
            // Before the first whole-card read this is the empty map set up by the constructor.
            return _cardInfo.rawMap;
        }

        /// <summary>
        /// Decodes a 34-word raw map into a new SelravanCardData and puts it in _cardInfo. A null map
        /// leaves _cardInfo unchanged.
        /// </summary>
        public void setCardStructure(SelravanRawMap rawMap)
        {
            if(rawMap!=null)
            {
                SelravanCardData valuesSnapshot = new SelravanCardData();
                // getByteInside32BitWord takes a word index and a byte position from 1 to 4, where
                // position n is byte address word×4+n−1. The card type is at position 4 of word 4,
                // which is byte address 19.
                valuesSnapshot.cardType = rawMap.getByteInside32BitWord(4,4);
                // Word 32 holds the card serial number.
                valuesSnapshot.cardSerialNumber = (int)rawMap.words[32];
                // The guest number is the low 16 bits of word 4, which is byte addresses 0x10 and
                // 0x11.
                valuesSnapshot.guestNumber = rawMap.getUint16Converting32BitWordLowPart(4);
                // The plant code is the low 16 bits of word 3, which is byte addresses 0x0C and
                // 0x0D.
                valuesSnapshot.plantCode = rawMap.getUint16Converting32BitWordLowPart(3);
                // The high half of word 3 packs subplant into bits 12-14, floor into bits 8-11 and
                // room into bits 0-6, each stored as zero-based. For example, 0x2305 gives
                // subplant 3, floor 4 and room 6.
                valuesSnapshot.subPlantCode = (Byte)(((rawMap.getUint16Converting32BitWordHighPart(3) & (0x7000)) >> 12) + 1);
                // The unique room code is the entire high half of word 3. It therefore contains
                // the subplant, floor and room fields decoded around it, and the increment helpers
                // below edit those fields through this code.
                valuesSnapshot.uniqueRoomCode = (ushort)((rawMap.getUint16Converting32BitWordHighPart(3) & (0xffff)));
                valuesSnapshot.floorNumber = (Byte)(((rawMap.getUint16Converting32BitWordHighPart(3) & (0x0f00)) >> 8) + 1);
                // The room field is 7 bits wide, so stored values 0 to 127 decode to rooms 1 to
                // 128.
                valuesSnapshot.roomNumber = (Byte)(((rawMap.getUint16Converting32BitWordHighPart(3) & (0x007f)) >> 0) + 1);
                // Common-area access spans 64 bits, built from words 18 and 19.
                valuesSnapshot.commonAreasAbilBitmap = (UInt64)rawMap.getInt64MergingTwo32BitWords(18,19);
                // Master and submaster cards use word 5 for their configuration instead of a date,
                // so their validity dates are set to MinValue and no date is decoded.
                if ((valuesSnapshot.cardType == (Int32)SelravanSerialManager.cardType.MASTER) || (valuesSnapshot.cardType == (Int32)SelravanSerialManager.cardType.SUBMASTER))
                {
                    //CARD: MASTER O SUBMASTER
                    valuesSnapshot.masterCommonAreaConfigured = (Byte)(rawMap.getByteInside32BitWord(5, 1) + 1);
                    valuesSnapshot.masterPayAreaConfigured = (Byte)(rawMap.getByteInside32BitWord(5, 4) + 1);
                    valuesSnapshot.cardValidityFrom=DateTime.MinValue;
                    valuesSnapshot.cardValidityTo=DateTime.MinValue;
                }
                else
                {
                    //CARD: ALTRE TIPOLOGIE DI CARD   (Guest,chambermaind, Serv,Sicurezza,Super,Eraser)   
                    if (rawMap.words[5] == 0xffffffff || rawMap.words[6] == 0xffffffff)
                    {
                        valuesSnapshot.cardValidityFrom = DateTime.MinValue;
                        valuesSnapshot.cardValidityTo = DateTime.MinValue;
                        // Non-master cards have no configured areas, so both fields are set to 0
                        // in this branch and in the dated branch below.
                        valuesSnapshot.masterCommonAreaConfigured = 0;
                        valuesSnapshot.masterPayAreaConfigured = 0;
                    }
                    else
                    {
                        // Byte 4 of each word holds the most significant part of the date. The
                        // start date carries no hour, while the end date takes its hour from byte
                        // 1.
                        valuesSnapshot.cardValidityFrom = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(6,4), rawMap.getByteInside32BitWord(6,3), rawMap.getByteInside32BitWord(6,2), 0, 0, 0);
                        valuesSnapshot.cardValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(5,4), rawMap.getByteInside32BitWord(5,3), rawMap.getByteInside32BitWord(5,2), rawMap.getByteInside32BitWord(5,1), 0, 0);
                        valuesSnapshot.masterCommonAreaConfigured = 0;
                        valuesSnapshot.masterPayAreaConfigured = 0;
                    }
                    //CREDITI PAY AREA
                    if (rawMap.words[24] == 0)
                    {
                        // An all-zero word means pay area 1 is disabled. Its credits are set to 0
                        // and its expiry date to MinValue.
                        valuesSnapshot.payArea1ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea1Credits = 0;
                    }
                    else
                    {
                        // A non-zero pay-area word holds the credits in byte position 1 and the
                        // expiry date in positions 2 to 4, passed from most to least significant.
                        valuesSnapshot.payArea1ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(24,4), rawMap.getByteInside32BitWord(24,3), rawMap.getByteInside32BitWord(24,2),35, 0, 0);
                        // Credits take a single byte, so each pay area holds 0 to 255 credits.
                        valuesSnapshot.payArea1Credits = rawMap.getByteInside32BitWord(24, 1);
                    }
                    // Pay areas 2 to 8 repeat the same layout in words 25 to 31, one word per
                    // area.
                    if (rawMap.words[25] == 0)
                    {
                        valuesSnapshot.payArea2ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea2Credits = 0;
                    }
                    else
                    {
                        valuesSnapshot.payArea2ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(25,4), rawMap.getByteInside32BitWord(25,3), rawMap.getByteInside32BitWord(25,2),35, 0, 0);
                        valuesSnapshot.payArea2Credits = rawMap.getByteInside32BitWord(25, 1);
                    }
                    if (rawMap.words[26] == 0)
                    {
                        valuesSnapshot.payArea3ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea3Credits = 0;
                    }
                    else
                    {
                        valuesSnapshot.payArea3ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(26,4), rawMap.getByteInside32BitWord(26,3), rawMap.getByteInside32BitWord(26,2),35, 0, 0);
                        valuesSnapshot.payArea3Credits = rawMap.getByteInside32BitWord(26, 1);
                    }
                    if (rawMap.words[27] == 0)
                    {
                        valuesSnapshot.payArea4ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea4Credits = 0;
                    }
                    else
                    {
                        valuesSnapshot.payArea4ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(27,4), rawMap.getByteInside32BitWord(27,3), rawMap.getByteInside32BitWord(27,2),35, 0, 0);
                        valuesSnapshot.payArea4Credits = rawMap.getByteInside32BitWord(27, 1);
                    }
                    if (rawMap.words[28] == 0)
                    {
                        valuesSnapshot.payArea5ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea5Credits = 0;
                    }
                    else
                    {
                        valuesSnapshot.payArea5ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(28,4), rawMap.getByteInside32BitWord(28,3), rawMap.getByteInside32BitWord(28,2),35, 0, 0);
                        valuesSnapshot.payArea5Credits = rawMap.getByteInside32BitWord(28, 1);
                    }
                    if (rawMap.words[29] == 0)
                    {
                        valuesSnapshot.payArea6ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea6Credits = 0;
                    }
                    else
                    {
                        valuesSnapshot.payArea6ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(29,4), rawMap.getByteInside32BitWord(29,3), rawMap.getByteInside32BitWord(29,2),35, 0, 0);
                        valuesSnapshot.payArea6Credits = rawMap.getByteInside32BitWord(29, 1);
                    }
                    if (rawMap.words[30] == 0)
                    {
                        valuesSnapshot.payArea7ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea7Credits = 0;
                    }
                    else
                    {
                        valuesSnapshot.payArea7ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(30,4), rawMap.getByteInside32BitWord(30,3), rawMap.getByteInside32BitWord(30,2),35, 0, 0);
                        valuesSnapshot.payArea7Credits = rawMap.getByteInside32BitWord(30, 1);
                    }
                    if (rawMap.words[31] == 0)
                    {
                        valuesSnapshot.payArea8ValidityTo = DateTime.MinValue;
                        valuesSnapshot.payArea8Credits = 0;
                    }
                    else
                    {
                        valuesSnapshot.payArea8ValidityTo = SelravanRawMap.ParserDateTime(rawMap.getByteInside32BitWord(31,4), rawMap.getByteInside32BitWord(31,3), rawMap.getByteInside32BitWord(31,2),35, 0, 0);
                        valuesSnapshot.payArea8Credits = rawMap.getByteInside32BitWord(31, 1);
                    }
                }
                /////////////////////////////////////////////////////////////
                //SERVIZI   (CAMERIERI,SERVIZI GEN.)
                /////////////////////////////////////////////////////////////
                valuesSnapshot.serviceSubPlantsAbilBitmap = rawMap.getByteInside32BitWord(4,3);
                // The service floor bitmap is the low 16 bits of word 13, which is byte addresses
                // 0x34 and 0x35.
                valuesSnapshot.serviceFloorsAbilBitmap = rawMap.getUint16Converting32BitWordLowPart(13);
                // The map is kept by reference, not copied, so later changes to this map also show
                // up in _cardInfo.rawMap.
                valuesSnapshot.rawMap = rawMap;
                // _cardInfo is replaced as a whole here. internalCommandWriteCard detects the end
                // of its re-read by comparing object references, so this must stay a new object
                // each time.
                _cardInfo = valuesSnapshot;
            }
        }

        /// <summary>
        /// Called on every idle poll. Any non-zero value means no card: it clears the cached data
        /// at once and reports removal once per change. A value of 0 must be seen 3 polls in a row
        /// before the card is reported present.
        /// </summary>
        public void updateCardPresenceValue(Byte value)
        {
            // The console colour is saved here and restored at the end, because both the removal
            // and the presence messages change it.
            ConsoleColor oldColor = Console.ForegroundColor;
            if (value != 0)
            {
                // Resets the count, so a single absent reading restarts the 3-poll confirmation
                // for the next card.
                readcount = 0;
                // The identity fields are zeroed in place and the raw map is reset, so getCardInfo
                // and getLastCardStructure show an empty card while nothing is present.
                this.clearCardInfo();
                if (_cardInfo != null)
                {
                    _cardInfo.rawMap.reinitializeWords();
                }
                // _cardPresence keeps the raw non-zero value. The polling loop runs queued
                // commands only while this differs from 1.
                _cardPresence = value;
                // lastCardStatusCommunicated lets a removal be reported once per change. Starting
                // from 0xFF, the first poll that returns 1 raises CARD REMOVED, and further polls
                // returning 1 stay silent.
                if (value != lastCardStatusCommunicated)
                {
                    lastCardStatusCommunicated = value;
                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    Console.WriteLine("[" + System.DateTime.Now.ToString() + "] - [LibSelravan] CARD NOT PRESENT [value=" + value + "]");
                    this.manageAndPropagateEvent(SelravanCommandType.EventCardRemoved, 1, null, "CARD REMOVED");
                }
            }
            else
            {
                // _cardPresence still holds the last non-zero value until the card is confirmed.
                // This branch therefore runs on every zero reading of a newly inserted card, and
                // stops running once _cardPresence is set to 0 below.
                if (value != _cardPresence)
                {
                    // The first two zero readings are only counted. For example, polls returning
                    // 0, 0, 0 report the card on the third poll.
                    if (readcount < 2)
                    {
                        readcount++;
                    }
                    else
                    {
                        // After a removal, lastCardStatusCommunicated holds a non-zero value, so a
                        // card that is removed and inserted again raises CARD PRESENT again.
                        if (value != lastCardStatusCommunicated)
                        {
                            lastCardStatusCommunicated = value;
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "] - [LibSelravan] CARD PRESENT     [value=" + value + "]");
                            this.manageAndPropagateEvent(SelravanCommandType.EventCardPresent, 1, null, "CARD PRESENT");
                        }
                        // A whole-card read is queued every time presence is confirmed, so
                        // _cardInfo is filled again for each new card.
                        SelravanSerialCommand cmd = new SelravanSerialCommand(SelravanCommandType.CommandReadWholeCard, new Object[] { });
                        // This runs on the polling thread during a presence poll. The queued read
                        // is carried out on the next cycle, about 200 ms later.
                        this.addSingleCommandInQueue(cmd);
                        // Setting _cardPresence to 0 stops further confirmations, so one
                        // whole-card read is queued for each insertion. From this point on, queued
                        // commands are allowed to run.
                        _cardPresence = value;
                    }
                    
                }
            }
            Console.ForegroundColor = oldColor;
        }

        public bool isCardPresent()
        {
            return this.bIsCardPresent;
        }

        /// <summary>
        /// Waits up to 50 × 10 ms = 500 ms for the queue flag to clear. Returns false if the
        /// command could not be added in that time.
        /// </summary>
        public bool addSingleCommandInQueue(SelravanSerialCommand cmd)
        {
            // The first wait happens without the lock. It only gives the polling thread time to
            // finish a pass that holds the flag.
            Int32 tentativi = 0;
            while (this.bCommandsQueueLocked && tentativi < 50)
            {
                Thread.Sleep(10);
                tentativi++;
            }
            // The flag is checked again under the lock, because another thread may have taken it
            // between the wait loop and this point.
            lock (this.pendingCommands)
            {
                if (!this.bCommandsQueueLocked)
                {
                    this.bCommandsQueueLocked = true;
                    // For callers the flag is set and cleared inside the same lock, so it marks
                    // only the brief time the list is being changed. The polling thread holds the
                    // flag for its whole pass.
                    this.pendingCommands.Add(cmd);
                    this.bCommandsQueueLocked = false;
                    return true;
                }
            }
            // False means the command was not queued. Most public helpers ignore this result, so a
            // request can be lost without an event.
            return false;
        } 

        private void pollingProcedure()
        {
            // THREAD STARTED is raised on the new thread itself, before the first cycle.
            manageAndPropagateEvent(SelravanCommandType.EventThreadStarted, 1, null, "THREAD STARTED");
            // Each cycle does one of two things: either it runs every queued command, or it sends
            // one presence query. It then sleeps 200 ms.
            while (!this.isKilled)
            {
                if (!stopPolling)
                {
                    // readyForCommand becomes true only when reopening the port throws. A true
                    // value skips both the command pass and the presence poll for this cycle, and
                    // the 200 ms sleep still follows.
                    Boolean readyForCommand = false;
                    try
                    {
                        // When a serial error has set online to false, the port is closed and
                        // reopened here. If reopening throws, this cycle is skipped and it is
                        // tried again on the next cycle.
                        if (!online)
                        {
                            comport.Close();
                            comport.Open();
                            online = true;
                            // PORT OPENED is raised again on every successful reconnection, not
                            // only from start(), so handlers may see it many times.
                            manageAndPropagateEvent(SelravanCommandType.EventPortOpened, 1, null, "PORT OPENED");
                        }
                    }
                    catch (Exception)
                    {
                        readyForCommand = true;
                    }
                    if (!readyForCommand)
                    {
                        // pollstopped goes back to false whenever a cycle does work. A later
                        // internalCommandNewWriteCard therefore waits for a new pause instead of
                        // relying on an old one.
                        this.pollstopped = false;
                        //controlla se ci sono dei comandi da mandare
                        if (this.pendingCommands.Count > 0)
                        {
                            // The polling thread keeps the flag for the whole pass, so
                            // addSingleCommandInQueue from another thread may time out while a
                            // long batch runs.
                            while (this.bCommandsQueueLocked)
                            {
                                System.Threading.Thread.Sleep(10);
                            }
                            // The lock guards only the setting of the flag. The loop below runs
                            // outside the lock, and other threads are kept off the list by the
                            // flag alone.
                            lock (this.pendingCommands)
                            {
                                this.bCommandsQueueLocked = true;
                            }
                            // The list is iterated directly, so nothing may add to it during the
                            // pass. addSingleCommandInQueue stays out because the flag is held
                            // until the Clear below.
                            foreach (SelravanSerialCommand cmd in this.pendingCommands)
                            {
                                if (bDebug)
                                {
                                    ConsoleColor oldColor = Console.ForegroundColor;
                                    Console.ForegroundColor = ConsoleColor.Yellow;
                                    Console.WriteLine("[" + System.DateTime.Now.ToString() + "] MANAGING COMMAND \"" + cmd.cmdType + "\"");
                                    Console.ForegroundColor = oldColor;
                                }
                                // Commands are carried out only while a card is present. With no
                                // card, each queued command is dropped, and the Clear below
                                // removes it without any event being raised.
                                if (this._cardPresence != 1)
                                {
                                    switch (cmd.cmdType)
                                    {
                                        // Each case calls a method that builds and sends its own
                                        // frame and raises its own result event, unless events are
                                        // suspended for a dump or a read-modify-write helper.
                                        case SelravanCommandType.CommandReadSelravanFirmwareVersion: this.internalCommandReadSelravanFirmwareVersion(); break;
                                        case SelravanCommandType.CommandReadPlantCode: this.internalCommandReadPlantCode(); break;
                                        case SelravanCommandType.CommandReadSubPlantCode: this.internalCommandReadSubPlantCode(); break;
                                        case SelravanCommandType.CommandReadFloorNumber: this.internalCommandReadFloorNumber(); break;
                                        case SelravanCommandType.CommandReadUniqueRoomCode: this.internalCommandReadUniqueRoomCode(); break;
                                        case SelravanCommandType.CommandReadGuestNumber: this.internalCommandReadGuestNumber(); break;
                                        case SelravanCommandType.CommandReadCardType: this.internalCommandReadCardType(); break;
                                        case SelravanCommandType.CommandReadDSN: this.internalCommandReadDSN(); break;
                                        case SelravanCommandType.CommandReadValidityStart: this.internalCommandReadValidityStart(); break;
                                        case SelravanCommandType.CommandReadValidityEnd: this.internalCommandReadValidityEnd(); break;
                                        case SelravanCommandType.CommandReadMasterCommonArea: this.internalCommandReadMasterCommonArea(); break;
                                        case SelravanCommandType.CommandReadMasterPayArea: this.internalCommandReadMasterPayArea(); break;
                                        case SelravanCommandType.CommandReadServiceSubplantsAbilBitmap: this.internalCommandReadServiceSubplantsAllowed(); break;
                                        case SelravanCommandType.CommandReadServiceFloorsAbilBitmap: this.internalCommandReadServiceFloorsAbilBitmap(); break;
                                        case SelravanCommandType.CommandReadCommonAreasAbilBitmap: this.internalCommandReadCommonAreasAbilBitmap(); break;
                                        case SelravanCommandType.CommandReadWholeCard: this.internalCommandReadWholeCard(); break;

                                        // Commands that take arguments cast them directly. The
                                        // argument types put in by the public helpers must match
                                        // these casts, or the polling thread throws.
                                        case SelravanCommandType.CommandReadWord: this.internalCommandReadWord((Byte)cmd.args[0]); break;
                                        case SelravanCommandType.CommandReadByte: this.internalCommandReadByte((Byte)cmd.args[0]); break;
                                        case SelravanCommandType.CommandReadPayAreaData: this.internalCommandReadPayAreaData((ushort)cmd.args[0]); break;
                                        case SelravanCommandType.CommandWriteValidityStart: this.internalCommandWriteValidityStart((System.DateTime)cmd.args[0], (bool)cmd.args[1]); break;
                                        case SelravanCommandType.CommandWritePayAreaData: this.internalCommandWritePayAreaData((ushort)cmd.args[0], (bool)cmd.args[1], (System.DateTime)cmd.args[2], (ushort)cmd.args[3]); break;
                                        case SelravanCommandType.CommandWriteValidityEnd: this.internalCommandWriteValidityEnd((System.DateTime)cmd.args[0], (bool)cmd.args[1]); break;
                                        case SelravanCommandType.CommandWriteGuestNumber: this.internalCommandWriteGuestCode((ushort)cmd.args[0]); break;
                                        case SelravanCommandType.CommandWriteUniqueRoomCode: this.internalCommandWriteUniqueRoomCode((ushort)cmd.args[0]); break;
                                        case SelravanCommandType.CommandWriteCardType: this.internalCommandWriteCardType((ushort)cmd.args[0]); break;
                                        case SelravanCommandType.CommandWritePlantCode: this.internalCommandWritePlantCode((ushort)cmd.args[0]); break;
                                        // Convert.ToByte accepts the boxed ushort that the public
                                        // write helpers store, which a direct (Byte) unbox would
                                        // reject. It throws OverflowException for values above
                                        // 255.
                                        case SelravanCommandType.CommandWriteSubPlantCode: this.internalCommandWriteSubPlantCode(Convert.ToByte(cmd.args[0]), (ushort)cmd.args[1]); break;
                                        case SelravanCommandType.CommandWriteFloorNumber: this.internalCommandWriteFloorNumber(Convert.ToByte(cmd.args[0]), (ushort)cmd.args[1]); break;
                                        case SelravanCommandType.CommandWriteRoomNumber: this.internalCommandWriteRoomNumber(Convert.ToByte(cmd.args[0]), (ushort)cmd.args[1]); break;
                                        case SelravanCommandType.CommandWriteMasterCommonArea: this.internalCommandWriteMasterCommonArea(Convert.ToByte(cmd.args[0])); break;
                                        case SelravanCommandType.CommandWriteMasterPayArea: this.internalCommandWriteMasterPayArea(Convert.ToByte(cmd.args[0])); break;
                                        case SelravanCommandType.CommandWriteServiceSubplantsAbilBitmap: this.internalCommandWriteServiceSubplantsAbilBitmap(Convert.ToByte(cmd.args[0])); break;
                                        case SelravanCommandType.CommandWriteServiceFloorsAbilBitmap: this.internalCommandWriteServiceFloorsAbilBitmap((ushort)cmd.args[0]); break;
                                        // Convert.ToUInt64 accepts the bitmap boxed as any integer
                                        // type, including the ulong boxed by
                                        // writeCommonAreasAbilBitmap and
                                        // changeCommonAreasAbilBitmap.
                                        case SelravanCommandType.CommandWriteCommonAreasAbilBitmap: this.internalCommandWriteCommonAreasAbilBitmap(Convert.ToUInt64(cmd.args[0])); break;
                                        case SelravanCommandType.CommandWriteWholeCard: this.internalCommandWriteWholeCard((uint[])cmd.args[0]); break;
                                        // The word number is unboxed as Int32 and the value as
                                        // UInt32. These match the object[] { i,
                                        // ModifiedMap.words[i] } that internalCommandWriteCard
                                        // builds.
                                        case SelravanCommandType.CommandWriteWord: this.internalCommandWriteWord((Int32)cmd.args[0], (UInt32)cmd.args[1]); break;
                                        // A command type with no case here only prints METHOD NOT
                                        // FOUND. An example is the one queued by
                                        // readServiceServiceRoomAbilBitmap.
                                        default:
                                            ConsoleColor oldColor = Console.ForegroundColor;
                                            Console.ForegroundColor = ConsoleColor.Red;
                                            Console.WriteLine("[" + System.DateTime.Now.ToString() + "] METHOD NOT FOUND \"" + cmd.cmdType + "\"");
                                            Console.ForegroundColor = oldColor;
                                            break;
                                    }
                                    // Leaves a 50 ms gap between consecutive commands sent to the
                                    // encoder.
                                    Thread.Sleep(50);
                                }
                                else
                                {
                                    // A skipped command has returnVal set to null and raises no
                                    // event.
                                    cmd.returnVal = null;
                                }
                            }
                            // The queue is emptied as a whole after the pass, whether each command
                            // ran or was skipped.
                            this.pendingCommands.Clear();
                            // Releasing the flag lets waiting callers add commands. Those commands
                            // run on the next cycle, after the 200 ms sleep below.
                            this.bCommandsQueueLocked = false;
                        }
                        else
                        {
                            try
                            {
                                // checkCardPresence returns 1 when the encoder gives no valid
                                // reply, so a silent or disconnected encoder counts as "no card".
                                byte cardPresent = checkCardPresence();
                                // Each poll feeds the raw presence byte into the debounce in
                                // updateCardPresenceValue, which decides whether an event is
                                // raised.
                                this.updateCardPresenceValue(cardPresent);
                            }
                            catch (Exception ex)
                            {
                                ConsoleColor oldColor = Console.ForegroundColor;
                                Console.ForegroundColor = ConsoleColor.Red;
                                // An exception here is only printed. The loop continues, and the
                                // next cycle polls again.
                                Console.WriteLine("[" + System.DateTime.Now.ToString() + "] EXCEPTION \"" + ex);
                                Console.ForegroundColor = oldColor;
                            }
                        }
                    }
                    // The sleep follows both the command pass and the presence poll. With an empty
                    // queue, presence is sampled about every 200 ms plus the exchange time, so
                    // confirming a card takes at least three such cycles.
                    Thread.Sleep(200);
                }
                else
                {
                    // While paused, the loop wakes every 50 ms and still ends when isKilled is
                    // set.
                    this.pollstopped = true;
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Sends one framed command and returns the reply with escape bytes removed. nak is true
        /// when nothing arrives or when the second byte of the reply is 0x15. On an exception the
        /// port is marked offline and an empty array is returned.
        /// </summary>
        private Byte[] sendCommandAndWaitResponse(Byte[] serialCommand, out bool nak)
        {
            try
            {
                // nak starts false and is set to true below only on an empty reply or a 0x15 at
                // index 1.
                nak = false;
                Int32 i = 0;
                // Stale bytes are discarded first so that the reply read below belongs to this
                // command.
                comport.DiscardInBuffer();
                //stampo il comando che mando sulla seriale per successive verifiche dell'utente
                string tmpstr = "";
                Int32 j;
                for (j = 0; j < serialCommand.Length; j++)
                {
                    tmpstr += serialCommand[j].ToString("X2") + "|";
                }
                if (bDebug)
                {
                    ConsoleColor oldColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.DarkCyan;
                    Console.WriteLine("[" + System.DateTime.Now.ToString() + "] - [LibSelravan] TX Serial Command of " + serialCommand.Length.ToString("D2") + " bytes  : " + tmpstr);
                    Console.ForegroundColor = oldColor;
                }
                // Write sends the whole escaped frame, including the leading STX and the trailing
                // ETX added by buildCommand.
                comport.Write(serialCommand, 0, serialCommand.Length);
                // Waits up to 20 × 8 ms = 160 ms for the first byte, then 30 ms more so the rest
                // of the frame can arrive.
                while ((comport.BytesToRead == 0) && (i < 20))
                {
                    i++;
                    Thread.Sleep(8);
                }
                // The fixed 30 ms pause also applies after a timeout, so a silent encoder costs
                // about 190 ms per call.
                Thread.Sleep(30);
                // Whatever has arrived by now is taken as the whole reply. Bytes that arrive later
                // are dropped by the DiscardInBuffer at the start of the next call.
                Int32 bytesToRead = comport.BytesToRead;
                Byte[] buf = new Byte[bytesToRead];
                comport.Read(buf, 0, bytesToRead);

                tmpstr = "";
                Int32 k;
                for (k = 0; k < buf.Length; k++)
                {
                    tmpstr += buf[k].ToString("X2") + "|";
                }
                if (bDebug)
                {
                    ConsoleColor oldColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.DarkGreen;
                    Console.WriteLine("[" + System.DateTime.Now.ToString() + "] - [LibSelravan] RX Serial Message of " + buf.Length.ToString("D2") + " bytes  : " + tmpstr);
                    Console.ForegroundColor = oldColor;
                }

                List<byte> retList = new List<byte>();
                // Removes escaping: each 0x1B is dropped and the byte after it is kept as data.
                // For example, 1B 03 becomes 03.
                for (Int32 ib = 0; ib < buf.Length; ib++)
                {
                    if (buf[ib] == 0x1b)
                    {
                        retList.Add(buf[ib + 1]);
                        ib++;
                    }
                    else
                    {
                        retList.Add(buf[ib]);
                    }
                }

                Byte[] retVal = new byte[retList.Count];
                retList.CopyTo(retVal);

                // An empty reply, which is what a timeout produces, counts as a nak.
                if (retVal.Length == 0)
                {
                    nak = true;
                }
                else
                {
                    // Index 1 is the byte after STX. The data bytes that callers read start at
                    // index 2.
                    if (retVal[1] == 0x15)
                    {
                        nak = true;
                    }
                }


                // The returned array still holds STX at index 0 and the trailing bytes at its end.
                // Callers read the data from index 2.
                return retVal;
            }
            catch (Exception)
            {
                // Setting online to false makes the polling loop close and reopen the port on its
                // next cycle.
                online = false;
                // This PORT CLOSED event carries result 1, unlike the result 0 raised by a failed
                // start().
                this.manageAndPropagateEvent(SelravanCommandType.EventPortClosed, 1, null, "PORT CLOSED");
                nak = true;
                return new byte[]{};
            }
        }

        private Byte checkCardPresence()
        {
            bool nak;
            // Command 0x16 takes no parameters. Its first data byte is the presence value, and 0
            // means a card is in the field.
            Byte[] serialCmd = buildCommand(0x16, null);
            Byte[] rispo = sendCommandAndWaitResponse(serialCmd, out nak);
            if (nak == false)
            {
                // The reply byte at index 2 carries the presence value.
                return rispo[2];
            }
            // Any nak, including a timeout or a port failure, is reported as 1, the same value as
            // "no card".
            return 1;
        }

        private void internalCommandReadSelravanFirmwareVersion()
        {
            bool nak;
            // Command 0x0C takes no parameters. Only the first data byte of the reply is reported,
            // as two hex digits.
            Byte[] serialCmd = buildCommand(0xc, null);
            Byte[] rispo = sendCommandAndWaitResponse(serialCmd, out nak);
            if (nak == false)
            {
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadSelravanFirmwareVersion, 1, rispo[2], "SELRAVAN FIRMWARE VERSION: " + rispo[2].ToString("X2"));
                }
            }
            else
            {
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadSelravanFirmwareVersion, 0, 0, "SELRAVAN FIRMWARE VERSION ERROR");
                }
            }
        }

        private void internalCommandReadByte(Byte byteAddress)
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            parameter[0] = byteAddress;
            // Command 0x01 reads the single byte at byteAddress. The first data byte of the reply
            // is its value.
            Byte[] cmd = buildCommand(0x01, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadByte, 1, rispo[2], "BYTE " + byteAddress.ToString("X2") + ": " + rispo[2].ToString("X2"));
                }
                else
                {
                    // During a dump, each byte is appended to the text as "|XX" instead of raising
                    // its own event.
                    strMemoryMapRepresentation += "|" + rispo[2].ToString("X2");
                    // Adds a line break after every fourth byte of the dump. The count is taken
                    // from how many reads have finished, not from the address.
                    if (((initialNumberOfPendingReadBytesRXBeforeEnablingEventHandler-(numberOfPendingReadBytesRXBeforeEnablingEventHandler-1))%4)==0)
                    {
                        // For example, with 8 reads started, the first read gives 8−(8−1)=1 and
                        // the fourth gives 8−(5−1)=4. A line break therefore follows the 4th and
                        // the 8th byte.
                        strMemoryMapRepresentation += "\r\n";
                    }
                }
                
            }
            else
            {
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadByte, 0, 0, "BYTE " + byteAddress.ToString("X2") + " READ ERROR");
                }
            }

            // This countdown runs whether or not the read succeeded, so a failed read still moves
            // the dump toward completion.
            if ( numberOfPendingReadBytesRXBeforeEnablingEventHandler > 0 )
            {
                // The countdown only moves while it is above zero, so single byte reads outside a
                // dump leave it untouched.
                numberOfPendingReadBytesRXBeforeEnablingEventHandler--;
                if ( numberOfPendingReadBytesRXBeforeEnablingEventHandler == 0 )
                {
                    bEventHandlerSuspended = false;
                    // The finished dump is delivered with a null dataResult and the whole text as
                    // the message. defaultCommandResultEventHandler prints it unchanged.
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadMap, 1, null, strMemoryMapRepresentation);
                }
            }
        }

        private void internalCommandReadWord(Byte wordNumber)
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Word n starts at byte address n×4. The address is a single byte, so word numbers
            // above 63 wrap around.
            parameter[0] = (byte)(wordNumber*4);
            // Command 0x11 reads four bytes starting at the given byte address. Data bytes 2 to 5
            // of the reply are the word, lowest byte first.
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            Byte[] ret = null;
            if (nak == false)
            {
                // The four bytes are passed as dataResult in card order, lowest byte first,
                // without being combined into a number.
                ret = new Byte[]{rispo[2],rispo[3],rispo[4],rispo[5]};
                string wordString = rispo[2].ToString("X2") + "|" + rispo[3].ToString("X2") + "|" + rispo[4].ToString("X2") + "|" + rispo[5].ToString("X2");
                
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadWord, 1, ret, "WORD " + wordNumber.ToString("X2") + ": " + wordString);
                }
                else
                {
                    // A word dump adds one row per word, so it needs no counting for line breaks.
                    strMemoryMapRepresentation += wordString+"\r\n";
                }
            }
            else
            {
                ret = null;
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadByte, 0, ret, "WORD" + wordNumber.ToString("X2") + " READ ERROR");
            }

            // The word countdown is kept apart from the byte countdown, so a word dump ends only
            // through word reads.
            if ( numberOfPendingReadWordsRXBeforeEnablingEventHandler > 0 )
            {
                numberOfPendingReadWordsRXBeforeEnablingEventHandler--;
                if ( numberOfPendingReadWordsRXBeforeEnablingEventHandler == 0 )
                {
                    bEventHandlerSuspended = false;
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadMap, 1, null, strMemoryMapRepresentation);
                }
            }
        }

        private void internalCommandReadValidityStart()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte address 24 is word 6, the validity start. Its bytes 2 to 4 hold the date, which
            // carries no hour; if any of them is 0xFF, the card is treated as having no start date.
            parameter[0] = 24;
            // Command 0x11 reads the whole word, so the reply carries byte 1 of word 6 as well.
            // Only bytes 2 to 4 are used for the start date.
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // rispo[3] to rispo[5] are byte positions 2 to 4 of word 6. rispo[2], position 1,
                // is not checked.
                if ((rispo[3] == 0xFF) || (rispo[4] == 0xFF) || (rispo[5] == 0xFF))
                {
                    _cardInfo.cardValidityFrom = DateTime.MinValue;
                    if(!bEventHandlerSuspended)
                    {
                        this.manageAndPropagateEvent(SelravanCommandType.CommandReadValidityStart, 1, _cardInfo, "CARD WITH NO START EXPIRATION DATE");
                    }
                }
                else
                {
                    // The date bytes are passed from most to least significant, the same order
                    // setCardStructure uses for word 6.
                    _cardInfo.cardValidityFrom = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3], 0, 0, 0);
                    if(!bEventHandlerSuspended)
                    {
                        this.manageAndPropagateEvent(SelravanCommandType.CommandReadValidityStart, 1, _cardInfo, "CARD START VALIDITY: " + _cardInfo.cardValidityFrom.ToString());
                    }
                }
            }
            else
            {
                // A failed read also sets the start to MinValue, the value that means "no start
                // date". Handlers must use the result code to tell the two apart.
                _cardInfo.cardValidityFrom = DateTime.MinValue;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadValidityStart, 0, _cardInfo, "ERROR IN READING CARD START VALIDITY: " + _cardInfo.cardValidityFrom.ToString());
                }
            }
        }

        private void internalCommandReadValidityEnd()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte address 20 is word 5, the validity end.
            parameter[0] = 20;
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // All four bytes are checked here, because byte 1 of word 5 carries the hour of
                // the end date.
                if ((rispo[2] == 0xFF) || (rispo[3] == 0xFF) || (rispo[4] == 0xFF) || (rispo[5] == 0xFF))
                {
                    _cardInfo.cardValidityTo = DateTime.MinValue;
                    if(!bEventHandlerSuspended)
                    {
                        this.manageAndPropagateEvent(SelravanCommandType.CommandReadValidityEnd, 1, _cardInfo, "CARD WITH NO END   EXPIRATION DATE");
                    }
                }
                else
                {
                    // The hour comes from byte 1 (rispo[2]), which matches how setCardStructure
                    // decodes word 5.
                    _cardInfo.cardValidityTo = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3], rispo[2], 0, 0);
                    if(!bEventHandlerSuspended)
                    {
                        this.manageAndPropagateEvent(SelravanCommandType.CommandReadValidityEnd, 1, _cardInfo, "CARD END   VALIDITY: " + _cardInfo.cardValidityTo.ToString());
                    }
                }
            }
            else
            {
                _cardInfo.cardValidityTo = DateTime.MinValue;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadValidityEnd, 0, _cardInfo, "ERROR IN READING CARD END   VALIDITY: " + _cardInfo.cardValidityTo.ToString());
                }
            }
        }

        private void internalCommandReadPlantCode()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte address 12 is word 3. Its low half holds the plant code, stored low byte first.
            parameter[0] = 12;
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The low byte comes first on the card. For example, data bytes 0x23 0x01 give
                // plant code 0x0123.
                _cardInfo.plantCode = (ushort)((rispo[3]<<8) | (rispo[2]));
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadPlantCode, 1, _cardInfo, "CARD PLANT CODE   : " + rispo[3].ToString("X2") + rispo[2].ToString("X2"));
                }
            }
            else
            {
                // A failed read sets the cached plant code to 0, and the event carries result 0.
                _cardInfo.plantCode = 0;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadPlantCode, 0, _cardInfo, "CARD PLANT CODE: NAK");
                }
            }
        }

        private void internalCommandReadFloorNumber()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte address 12 is word 3 again. The floor is the low nibble of its top byte
            // (rispo[5]), stored counting from 0.
            parameter[0] = 12;
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // For example, a top byte of 0x23 gives floor (0x23 & 0x0F)+1 = 4.
                _cardInfo.floorNumber = (Byte)((rispo[5] & 0x0f) + 1);
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadFloorNumber, 1, _cardInfo, "CARD FLOOR NUMBER : " + ((rispo[5] & 0x0f) + 1).ToString("D4"));
                }
            }
            else
            {
                _cardInfo.floorNumber = 0;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadFloorNumber, 0, _cardInfo, "CARD FLOOR NUMBER: NAK");
                }
            }
        }

        private void internalCommandReadUniqueRoomCode()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            parameter[0] = 12;
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // Bytes 2-3 of word 3 form the unique room code, read as a little-endian value.
                _cardInfo.uniqueRoomCode = BitConverter.ToUInt16(new byte[] { rispo[4], rispo[5] }, 0);
                if(!bEventHandlerSuspended)
                {
                    // The message rebuilds the same value with the high byte first, so it matches
                    // the cached code.
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadUniqueRoomCode, 1, _cardInfo, "CARD UNIQUE ROOM CODE  : " + ((rispo[5] << 8) + rispo[4]).ToString("X4"));
                }
            }
            else
            {
                _cardInfo.uniqueRoomCode = 0;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadUniqueRoomCode, 0, _cardInfo, "CARD UNIQUE ROOM CODE  : NAK");
                }
            }
        }

        private void internalCommandReadSubPlantCode()
        {
            bool nak = false;
            Byte[] parameter = new Byte[1];
            // Byte 0x0F is the top byte of word 3. Its high nibble holds the zero-based subplant.
            parameter[0] = 0x0f;
            // Command 0x01 reads a single byte, so the first data byte of the reply is the whole
            // top byte of word 3.
            Byte[] cmd = buildCommand(0x01, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // For example, a top byte of 0x23 gives subplant (0x23 >> 4)+1 = 3.
                _cardInfo.subPlantCode = (Byte)((rispo[2] >> 4) + 1);
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadPlantCode, 1, _cardInfo, "CARD SUBPLANT CODE: " + ((rispo[2] >> 4) + 1).ToString("D4"));
                }
            }
            else
            {
                _cardInfo.subPlantCode = 0;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadPlantCode, 0, _cardInfo, "CARD SUBPLANT CODE ERROR");
                }
            }
        }

        private void internalCommandReadGuestNumber()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte address 16 is word 4. Its two low bytes, read lowest byte first, are the guest
            // number.
            parameter[0] = 16;
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // BitConverter.ToUInt16 uses the machine's byte order. On little-endian machines
                // rispo[2] becomes the low byte.
                _cardInfo.guestNumber = BitConverter.ToUInt16(new byte[] { rispo[2], rispo[3] }, 0);
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadPlantCode, 1, _cardInfo, "CARD GUEST NUMBER : " + _cardInfo.guestNumber.ToString("X4"));
                }
            }
            else
            {
                _cardInfo.guestNumber = 0;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadPlantCode, 0, _cardInfo, "GUEST NUMBER READ ERROR : " + _cardInfo.guestNumber.ToString("X4"));
                }
            }
        }

        private void internalCommandReadCardType()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte address 19 is the top byte of word 4, which holds the card type.
            parameter[0] = 19;
            string cardtypeString = "";
            Byte[] cmd = buildCommand(0x01, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                _cardInfo.cardType = rispo[2];
                // A value outside 1 to 8 leaves the type text empty, but the raw value is still
                // cached in cardType.
                switch(rispo[2])
                {
                    case (Int32)cardType.GUEST:cardtypeString+="GUEST";break;
                    case (Int32)cardType.SUPERGUEST:cardtypeString+="SUPERGUEST";break;
                    case (Int32)cardType.MAINTENNACE:cardtypeString+="MAINTENANCE";break;
                    case (Int32)cardType.CHAMBERMAID:cardtypeString+="CHAMBERMAID";break;
                    case (Int32)cardType.SECURITY:cardtypeString+="SECURITY";break;
                    case (Int32)cardType.MASTER:cardtypeString+="MASTER";break;
                    case (Int32)cardType.SUBMASTER:cardtypeString+="SUBMASTER";break;
                    case (Int32)cardType.ERASER:cardtypeString+="ERASER";break;
                }
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteCardType, 1, _cardInfo, "CARD TYPE         : " + cardtypeString);
                }
            }
            else
            {
                // If the read fails, the cached type falls back to GUEST.
                _cardInfo.cardType = (Int32)cardType.GUEST;
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteCardType, 0, _cardInfo, "CARD TYPE ERROR");
                }
            }
        }

        private void internalCommandReadDSN()
        {
            bool nak;
            // Byte address 0x80 is word 32, the card serial number, read little-endian.
            Byte[] parameter = new Byte[]{0x80};
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                Byte[] DSN = new Byte[4];
                DSN[0] = rispo[2];
                DSN[1] = rispo[3];
                DSN[2] = rispo[4];
                DSN[3] = rispo[5];
                // BitConverter.ToInt32 uses the machine's byte order, which is little-endian on
                // the usual platforms, so DSN[0] is the lowest byte of the number.
                _cardInfo.cardSerialNumber = BitConverter.ToInt32(DSN, 0);
                // The text prints DSN[3] first, so it reads most significant byte first, the same
                // way defaultCommandResultEventHandler prints the serial number.
                string cardnumberString = DSN[3].ToString("X2") + DSN[2].ToString("X2") + DSN[1].ToString("X2") + DSN[0].ToString("X2");
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadDSN, 1, _cardInfo, "CARD NUMBER       : " + cardnumberString);
                }
            }
            else
            {
                if(!bEventHandlerSuspended)
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadDSN, 0, _cardInfo, "CARD ERROR");
                }
                // The serial number is zeroed only after the event, so the failure event still
                // carries the previous number.
                _cardInfo.cardSerialNumber = 0;
            }
        }

        private void internalCommandReadMasterCommonArea()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte 0x14 is the low byte of word 5, which holds the configured common area on
            // master cards.
            parameter[0] = 0x14;
            Byte[] cmd = buildCommand(0x01, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The byte is cached exactly as read. setCardStructure adds 1 to the same field
                // when it decodes a whole card.
                _cardInfo.masterCommonAreaConfigured = rispo[2];
                // Unlike the identity reads, this read and the other master, service, common-area
                // and pay-area reads below raise their event even while bEventHandlerSuspended is
                // set.
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadMasterCommonArea, 1, _cardInfo, "MASTER COMMON AREA         : " + _cardInfo.masterCommonAreaConfigured.ToString());
            }
            else
            {
                _cardInfo.masterCommonAreaConfigured = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadMasterCommonArea, 0, _cardInfo, "CARD READ ERROR");
            }
        }

        private void internalCommandReadMasterPayArea()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte 0x17 is the top byte of word 5, which holds the configured pay area on master
            // cards.
            parameter[0] = 0x17;
            Byte[] cmd = buildCommand(0x01, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                _cardInfo.masterPayAreaConfigured = rispo[2];
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadMasterPayArea, 1, _cardInfo, "MASTER PAY AREA         : " + _cardInfo.masterPayAreaConfigured.ToString());
            }
            else
            {
                _cardInfo.masterPayAreaConfigured = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadMasterPayArea, 0, _cardInfo, "CARD READ ERROR");
            }
        }

        private void internalCommandReadServiceSubplantsAllowed()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte 0x12 is byte 2 of word 4, the service subplant bitmap.
            parameter[0] = 0x12;
            string serviceSubplantAbilitationString = "";
            Byte[] cmd = buildCommand(0x01, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The cached bitmap is the raw byte. The loop below turns it into a list of
                // subplant numbers for the message only.
                _cardInfo.serviceSubPlantsAbilBitmap = rispo[2];
                if (_cardInfo.serviceSubPlantsAbilBitmap == 0)
                {
                    serviceSubplantAbilitationString = "NONE";
                }
                else
                {
                    Int32 i;
                    // Bit i stands for subplant i+1. For example, a bitmap of 0x81 lists subplants
                    // 1 and 8.
                    for (i = 0; i < 8; i++)
                    {
                        if (((_cardInfo.serviceSubPlantsAbilBitmap & (1 << i)) >> i) == 0x01)
                        {
                            serviceSubplantAbilitationString += (i + 1).ToString() + "  ";
                        }
                    }
                }
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadServiceSubplantsAbilBitmap, 1, _cardInfo, "SERVICE CARD SUBPLANTS ENABLED : " + serviceSubplantAbilitationString);
            }
            else
            {
                _cardInfo.serviceSubPlantsAbilBitmap = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadServiceSubplantsAbilBitmap, 0, _cardInfo, "CARD READ ERROR");
            }
        }

        private void internalCommandReadServiceFloorsAbilBitmap()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Byte 0x34 is word 13. Its low half holds the service floor bitmap.
            parameter[0] = 0x34;
            string serviceFloorAbilitationString = "";
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The two low bytes of word 13 form the 16-bit service floor bitmap, read lowest
                // byte first.
                _cardInfo.serviceFloorsAbilBitmap = BitConverter.ToUInt16(new byte[] { rispo[2], rispo[3] }, 0);
                if (_cardInfo.serviceFloorsAbilBitmap == 0)
                {
                    serviceFloorAbilitationString = "NONE";
                }
                else
                {
                    Int32 i;
                    for (i = 0; i < 8; i++)
                    {
                        if (((_cardInfo.serviceFloorsAbilBitmap & (1 << i)) >> i) == 0x01)
                        {
                            serviceFloorAbilitationString += (i + 1).ToString()+ "  ";
                        }
                    }
                }
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteServiceFloorsAbilBitmap, 1, _cardInfo, "SERVICE CARD FLOORS ENABLED : " + serviceFloorAbilitationString);
            }
            else
            {
                _cardInfo.serviceFloorsAbilBitmap = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteServiceFloorsAbilBitmap, 0, _cardInfo, "CARD READ ERROR");
            }
        }

        private void internalCommandReadCommonAreasAbilBitmap()
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            // Words 18 (0x48) and 19 (0x4C) hold the low and high 32 bits of the common-area
            // bitmap. Both reads must succeed, or the cached bitmap is set to 0.
            parameter[0] = 0x48;
            string commonAreasString = "";
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The low 32 bits are cached first. The second read adds the high 32 bits on top
                // of them.
                _cardInfo.commonAreasAbilBitmap = BitConverter.ToUInt32(new byte[] { rispo[2], rispo[3], rispo[4], rispo[5] }, 0);
                parameter[0] = 0x4c;
                cmd = buildCommand(0x11, parameter);
                rispo = sendCommandAndWaitResponse(cmd, out nak);
                if (nak == false)
                {
                    UInt64 tmpHigh;
                    tmpHigh = BitConverter.ToUInt32(new byte[] { rispo[2], rispo[3], rispo[4], rispo[5] }, 0);
                    // For example, a low word of 0x5 and a high word of 0x1 give 0x100000005,
                    // which lists common areas 1, 3 and 33.
                    _cardInfo.commonAreasAbilBitmap = (tmpHigh << 32) + _cardInfo.commonAreasAbilBitmap;
                    if (_cardInfo.commonAreasAbilBitmap == 0)
                    {
                        commonAreasString = "NONE";
                    }
                    else
                    {
                        Int32 i;
                        for (i = 0; i < 64; i++)
                        {
                            if (((_cardInfo.commonAreasAbilBitmap >> i) & 1) == 1)
                            {
                                commonAreasString += (i + 1).ToString()+ "  ";
                            }
                        }
                    }
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadCommonAreasAbilBitmap, 1, _cardInfo, "NEW SERVICE CARD COMMON AREAS ENABLED : " + commonAreasString);
                }
                else
                {
                    _cardInfo.commonAreasAbilBitmap = 0;
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadCommonAreasAbilBitmap, 0, _cardInfo, "CARD READ ERROR");
                }
            }
            else
            {
                _cardInfo.commonAreasAbilBitmap = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadCommonAreasAbilBitmap, 0, _cardInfo, "CARD READ ERROR");
            }
        }

        private void internalCommandReadPayAreaData(ushort payAreaNumber)
        {
            bool nak;
            Byte[] parameter = new Byte[1];
            DateTime expDate = DateTime.Now;
            // Area n lives at byte 0x60 + (n−1)×4. For example, area 1 is at 0x60 (word 24) and
            // area 8 is at 0x7C (word 31). Area numbers outside 1 to 8 match no case below.
            parameter[0] = (byte)(0x60 + ((payAreaNumber - 1) * 4));
            Byte[] cmd = buildCommand(0x11, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // All four bytes zero means the area is disabled. Its cached credits and expiry
                // date are cleared.
                if ((rispo[5] == 0) && (rispo[4] == 0) && (rispo[3] == 0) && (rispo[2] == 0))
                {
                    switch (payAreaNumber)
                    {
                        case 1:
                            _cardInfo.payArea1Credits = 0;
                            _cardInfo.payArea1ValidityTo = DateTime.MinValue;
                            break;
                        case 2:
                            _cardInfo.payArea2Credits = 0;
                            _cardInfo.payArea2ValidityTo = DateTime.MinValue;
                            break;
                        case 3:
                            _cardInfo.payArea3Credits = 0;
                            _cardInfo.payArea3ValidityTo = DateTime.MinValue;
                            break;
                        case 4:
                            _cardInfo.payArea4Credits = 0;
                            _cardInfo.payArea4ValidityTo = DateTime.MinValue;
                            break;
                        case 5:
                            _cardInfo.payArea5Credits = 0;
                            _cardInfo.payArea5ValidityTo = DateTime.MinValue;
                            break;
                        case 6:
                            _cardInfo.payArea6Credits = 0;
                            _cardInfo.payArea6ValidityTo = DateTime.MinValue;
                            break;
                        case 7:
                            _cardInfo.payArea7Credits = 0;
                            _cardInfo.payArea7ValidityTo = DateTime.MinValue;
                            break;
                        case 8:
                            _cardInfo.payArea8Credits = 0;
                            _cardInfo.payArea8ValidityTo = DateTime.MinValue;
                            break;
                    }
                    this.manageAndPropagateEvent(SelravanCommandType.CommandReadPayAreaData, 1, _cardInfo, "PAY AREA " + payAreaNumber.ToString() + " DISABLE");
                }
                else
                {
					switch (payAreaNumber)
                    {
                        case 1:
                            // Credits come from byte 1 and the expiry date from bytes 2 to 4, most
                            // significant first, with no hour.
                            _cardInfo.payArea1Credits = rispo[2];
                            _cardInfo.payArea1ValidityTo = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea1ValidityTo;
                            break;
                        case 2:
                            _cardInfo.payArea2Credits = rispo[2];
                            _cardInfo.payArea2ValidityTo = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea2ValidityTo;
                            break;
                        case 3:
                            _cardInfo.payArea3Credits = rispo[2];
                            _cardInfo.payArea3ValidityTo = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea3ValidityTo;
                            break;
                        case 4:
                            _cardInfo.payArea4Credits = rispo[2];
                            _cardInfo.payArea4ValidityTo = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea4ValidityTo;
                            break;
                        case 5:
                            _cardInfo.payArea5Credits = rispo[2];
                            _cardInfo.payArea5ValidityTo = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea5ValidityTo;
                            break;
                        case 6:
                            _cardInfo.payArea6Credits = rispo[2];
                            _cardInfo.payArea6ValidityTo = SelravanRawMap.ParserDateTime(rispo[5],rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea6ValidityTo;
                            break;
                        case 7:
                            _cardInfo.payArea7Credits = rispo[2];
                            _cardInfo.payArea7ValidityTo = SelravanRawMap.ParserDateTime(rispo[5],rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea7ValidityTo;
                            break;
                        case 8:
                            _cardInfo.payArea8Credits = rispo[2];
                            _cardInfo.payArea8ValidityTo = SelravanRawMap.ParserDateTime(rispo[5], rispo[4], rispo[3],0, 0, 0);
                            expDate = _cardInfo.payArea8ValidityTo;
                            break;
                    }
					this.manageAndPropagateEvent(SelravanCommandType.CommandReadPayAreaData, 1, _cardInfo, "PAY AREA " + payAreaNumber.ToString() + " ENABLED WHIT EXPIRATION " + expDate.ToString()+ " AND CREDITS " + rispo[2].ToString());
                    
                }
            }
            else
            {
                _cardInfo.commonAreasAbilBitmap = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandReadPayAreaData, 0, _cardInfo, "CARD READ ERROR");
            }
        }

        /// <summary>
        /// Fills the shared rawMap with the card's 34 words from a single multi-frame read, decodes
        /// them into _cardInfo, and raises CommandReadWholeCard. Any exception is swallowed after
        /// the cached map has been reset.
        /// </summary>
        private void internalCommandReadWholeCard()
        {
            try
            {
                bool nak = true;
                // Command 0x14 takes no parameters. Its multi-frame reply is reassembled into 136
                // data bytes, or the call reports a nak.
                Byte[] rispo = sendCommandOnSerialPortAndWaitResponse(buildCommand(0x14, null), 4, out nak);
                Thread.Sleep(100);
                if (nak == false)
                {
                    // The reassembled reply holds 136 bytes, which is 34 words of 4 bytes each, in
                    // card order.
                    for (int wordcount = 0; wordcount < 34; wordcount++)
                    {
                        // Word n is taken from rispo[n×4] to rispo[n×4+3]. For example, word 3
                        // comes from rispo[12] to rispo[15].
                        rawMap.setBytesInside32BitWord(new Byte[] { rispo[wordcount * 4], rispo[wordcount * 4 + 1], rispo[wordcount * 4 + 2], rispo[wordcount * 4 + 3] }, wordcount);
                    }
                    this.setCardStructure(rawMap);
                    if (!bEventHandlerSuspended)
                    {
                        this.manageAndPropagateEvent(SelravanCommandType.CommandReadWholeCard, 1, _cardInfo, "CARD_INFO");
                    }
                }
                else
                {
                    // On a nak the cached map is reset, so getLastCardStructure does not keep
                    // returning the words of an earlier card.
                    if (this._cardInfo != null && this._cardInfo.rawMap != null)
                    {
                        this._cardInfo.rawMap.reinitializeWords();
                    }
                    if (!bEventHandlerSuspended)
                    {
                        this.manageAndPropagateEvent(SelravanCommandType.CommandReadWholeCard, 0, _cardInfo, "CARD_INFO");
                    }
                }
            }
            catch (Exception)
            {
                // An exception, such as a reply too short for 34 words, raises no event at all.
                // Callers waiting for CommandReadWholeCard get nothing.
                if (this._cardInfo != null && this._cardInfo.rawMap != null)
                {
                    this._cardInfo.rawMap.reinitializeWords();
                }
            }
        }

        /// <summary>
        /// Reads the whole card into a new map without touching _cardInfo. Returns null on failure.
        /// It uses the port directly, so it must not overlap with the polling thread.
        /// </summary>
        public SelravanRawMap newreadWholeCard()
        {
            try
            {
                bool nak = true;
                Byte[] rispo = sendCommandOnSerialPortAndWaitResponse(buildCommand(0x14, null), 4, out nak);
                // The fixed 1 s pause makes every call last at least a second. This adds up across
                // the retries in internalCommandNewWriteCard.
                System.Threading.Thread.Sleep(1000);
                if (nak == false)
                {
                    // A new map for each call leaves the shared rawMap and _cardInfo as they were,
                    // which is how the direct write path avoids disturbing the cache.
                    SelravanRawMap RMap = new SelravanRawMap();
                    for (int wordcount = 0; wordcount < 34; wordcount++)
                    {
                        RMap.setBytesInside32BitWord(new Byte[] { rispo[wordcount * 4], rispo[wordcount * 4 + 1], rispo[wordcount * 4 + 2], rispo[wordcount * 4 + 3] }, wordcount);
                    }
                    return RMap;
                }
                else return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the long reply to the whole-card command. That reply comes as several frames
        /// ending in ETX, and the first four are used. The command is sent up to 3 times until at
        /// least 152 bytes are waiting.
        /// </summary>
        private Byte[] sendCommandOnSerialPortAndWaitResponse(Byte[] cmd, Int32 numRisp, out bool nak)
        {
            List<Int32> cardDelimitersBeginningPosition = new List<Int32>(); 
            //try che mi raccoglie il nak se non si ricevono pacchetti
            try
            {
                nak = false;
                comport.DiscardInBuffer();
                Int32 errorCount = 0;
                // The input buffer is cleared only before the first try. If the first attempt sees
                // only 100 bytes, errorCount becomes 1 and the command is sent again, and the
                // bytes already received still count toward the 152.
                while (errorCount < 3)
                {
                    comport.Write(cmd, 0, cmd.Length);
                    Int32 backoff = 0;
                    
                    // Each attempt waits up to 500 × 5 ms = 2.5 s for the 152 bytes.
                    while (comport.BytesToRead < 152 && backoff < 500)
                    {
                        backoff++;
                        System.Threading.Thread.Sleep(5);
                    }
                    if (comport.BytesToRead < 152)
                    {
                        if (errorCount == 2)
                        {
                            // After the third short attempt the method gives up with nak set and a
                            // null result. Every caller checks nak before it uses the array.
                            nak = true;
                            return null;
                        }
                        else
                        {
                            errorCount++;
                        }
                    }
                    else
                    {
                        // Setting errorCount to 3 is how a successful attempt leaves the retry
                        // loop.
                        errorCount = 3;
                    }
                }
                System.Threading.Thread.Sleep(100);
                Int32 bytesToRead = comport.BytesToRead;
                Byte[] buf = new Byte[bytesToRead];
                // The whole buffer is read at once, including any frames beyond the four used
                // below.
                comport.Read(buf, 0, bytesToRead);


                //Calcolo, per ogni carattere, se questo sia off0 o 1B (il byte di off o end di carta- che può esser scritto anche come 1B1B). Per questi casi inseriamo posizione del carattere nella listCardDelimitersPosition. 
                //Per il LIB, più delimitatori abbiamo nel buffer più pacchetti abbiamo trovato (che idealmente potrebbero esser ottanta)
                for (int i = 0; i < buf.Length; i++)
                {
                    // A 0x03 marks the end of a frame only when it is preceded by an even number
                    // of 0x1B bytes. With an odd number, the 0x03 is escaped data. For example, 1B
                    // 03 is data, while 1B 1B 03 is an escaped 0x1B followed by a real ETX.
                    if (buf[i] == 0x03 && i > 0)
                    {
                        Byte count = 0;
                        for (Int32 j = (i - 1); j >= 0; j--)
                        {
                            if (buf[j] != 0x1b)
                            {
                                break;
                            }
                            else
                            {
                                count++;
                            }
                        }
                        if (count % 2 == 0)
                        {
                            cardDelimitersBeginningPosition.Add(i);
                        }
                    }
                }

                // A first ETX found before position 38 is treated as the tail of an unrelated
                // frame. The buffer is cut after it and the remaining delimiter positions are
                // shifted to match.
                if (cardDelimitersBeginningPosition.Count > 4 && cardDelimitersBeginningPosition[0] < 38)
                {
                    //Se un pacchetto inizia in posizione < 38 questo vuol dire che c'è uno sfasamento di dati (il frame che abbiamo letto non inzia come dovrebbe con i dati di versione raw) rispetto al comando inviato
                    //L'errore puo stare nella buildCommand o fuori nella sendCommandAndWaitResponse
                    //Ad ogni modo rimediamo creando un nuovo array di byte, ricevuti dal comando e senza gli altri byte che abbiamo in sovrannumero

                    Byte[] cardRowData = new byte[buf.Length - cardDelimitersBeginningPosition[0]];
                    // For example, with the first ETX at position 20, bytes from 21 onward move to
                    // index 0, and a later delimiter at 60 becomes 39.
                    for (int i = (cardDelimitersBeginningPosition[0] + 1); i < buf.Length; i++)
                    {
                        cardRowData[i - (cardDelimitersBeginningPosition[0]+1)] = buf[i];
                    }
                    buf = cardRowData;
                    //Nel nuovo scorcio di byte ci spostiamo tutte le posizioni del delimitatore di card letto precedentemente
                    for (int i = 1; i < cardDelimitersBeginningPosition.Count; i++)
                    {
                        cardDelimitersBeginningPosition[i] = cardDelimitersBeginningPosition[i] - (cardDelimitersBeginningPosition[0] + 1);
                    }
                    //Rimuoviamo l'off iniziale dalla lista delle posizioni
                    cardDelimitersBeginningPosition.RemoveAt(0);
                }


                //Creo 4 liste di byte nelle quali andrò ad inserire i riferimenti dei byte dei pacchetti 1, 2, 3 e 4  (tra loro vanno uguali per i sette blocchi).
                //Mi rivado ad aggiungere i byte corretti in ogni lista che da corrispondente è stata inizializzata. Le posizioni dei byte di delimitazione sono in cardDelimitersBeginningPosition
                List<byte> bytes = new List<byte>();
                // bytes, bytes1, bytes2 and bytes3 collect the first to fourth frames. After
                // un-escaping, each loses its first three and its last two bytes, leaving the data
                // bytes that are joined into rispo.
                List<byte> bytes1 = new List<byte>();
                List<byte> bytes2 = new List<byte>();
                List<byte> bytes3 = new List<byte>();
                // Each of the four frames is un-escaped separately, using the delimiter positions
                // found above. At least four delimiters must remain, or the indexing throws and
                // the catch reports a nak.
                for (int j = 0; j < cardDelimitersBeginningPosition[0] + 1; j++)
                {
                    // Escapes are removed in the same way as in sendCommandAndWaitResponse: the
                    // 0x1B is dropped and the byte after it is kept as data.
                    if (buf[j] == 0x1b)
                    {
                        bytes.Add(buf[j + 1]);
                        j++;
                    }
                    else
                    {
                        bytes.Add(buf[j]);
                    }
                }
                for (int j = cardDelimitersBeginningPosition[0]+1; j < cardDelimitersBeginningPosition[1] + 1; j++)
                {
                    if (buf[j] == 0x1b)
                    {
                        bytes1.Add(buf[j + 1]);
                        j++;
                    }
                    else
                    {
                        bytes1.Add(buf[j]);
                    }
                }
                for (int j = cardDelimitersBeginningPosition[1] + 1; j < cardDelimitersBeginningPosition[2] + 1; j++)
                {
                    if (buf[j] == 0x1b)
                    {
                        bytes2.Add(buf[j + 1]);
                        j++;
                    }
                    else
                    {
                        bytes2.Add(buf[j]);
                    }
                }
                for (int j = cardDelimitersBeginningPosition[2] + 1; j < cardDelimitersBeginningPosition[3] + 1; j++)
                {
                    if (buf[j] == 0x1b)
                    {
                        bytes3.Add(buf[j + 1]);
                        j++;
                    }
                    else
                    {
                        bytes3.Add(buf[j]);
                    }
                }


                //Rimuovo il delimitatore di inizio pacchetto scheda FFF (lunga tre possibile che possa esser anche FFFB)
                bytes.RemoveRange(0, 3);
                bytes1.RemoveRange(0, 3);
                bytes2.RemoveRange(0, 3);
                bytes3.RemoveRange(0, 3);


                //Rimuovo il delimitatore di fine pacchetto lasciando il checksum nel pacchetto
                bytes.RemoveRange(bytes.Count - 2, 2);
                bytes1.RemoveRange(bytes1.Count - 2, 2);
                bytes2.RemoveRange(bytes2.Count - 2, 2);
                bytes3.RemoveRange(bytes3.Count - 2, 2);


                //Preparo un array di byte grande esattamente la grandezza indicata nella lista, questo perchè ogni lista (ogni pacchetto) è di obli 34, per un totale di 136 byte. Questo è un pò uno step rafforzativo per la costruzione dell'array rispo
                Byte[] rispo = new Byte[bytes.Count * 4];
                //Riunisco i 4 pacchetti in uno solo
                bytes.CopyTo(rispo);
                // The frames are placed at fixed offsets of 34, 68 and 102. This assumes every
                // frame yields exactly 34 bytes.
                bytes1.CopyTo(rispo, 34);
                // With 34 data bytes per frame, the four frames fill offsets 0, 34, 68 and 102,
                // which gives the 136 bytes that the 34-word readers index.
                bytes2.CopyTo(rispo, 68);
                bytes3.CopyTo(rispo, 102);

                //rispo sono i byte di risposta al comando di lettura della card
                return rispo;
            }
            catch (Exception ex)
            {
                // This message goes to the console even when debug output is off. online is
                // cleared, so the polling loop will reopen the port.
                Console.WriteLine("Errore in sendComandoMulti " + ex.Message);
                online = false;
                nak = true;
                return new byte[] { };
            } 
        }

        /// <summary>
        /// Builds a target map from info, queues a word write for every word from 3 to 31 that
        /// differs from the cached card, then queues a whole-card re-read and compares the words.
        /// It requires _cardInfo and its rawMap to be present.
        /// </summary>
        public bool internalCommandWriteCard(SelravanCardData info)
        {

            // Every word not set below keeps the initial value from the SelravanRawMap
            // constructor. That value is what is compared with the card and written.
            SelravanRawMap ModifiedMap = new SelravanRawMap();
            ModifiedMap.setUint16LO(3, info.plantCode);
            ModifiedMap.setUint16LO(4, info.guestNumber);

            // Both dates must be set. If either one is MinValue, both words get the all-0xFF
            // no-expiration pattern.
            if (info.cardValidityFrom != DateTime.MinValue && info.cardValidityTo != DateTime.MinValue)
            {
                ModifiedMap.words[5] = SelravanRawMap.FormatDateTimeToUint(info.cardValidityTo);
                ModifiedMap.words[6] = SelravanRawMap.FormatDateTimeToUint(info.cardValidityFrom);
                // Byte 1 of word 6 is cleared after the start date has been formatted.
                ModifiedMap.setByteInside32BitWord(6, 1, 0);
            }
            else
            {
                ModifiedMap.words[5] = 0xffffffff;
                ModifiedMap.words[6] = 0xffffffff;
            }

            // Word 13 holds the zones bitmap in its low half and the referred-zone rooms in its
            // high half.
            ModifiedMap.setUint16LO(13, info.zonesBitmap);
            ModifiedMap.setInt64MergingTwo32BitWords(18, 19, info.casbmp);
            ModifiedMap.setUint16HI(13, info.referredZoneRooms);
            // Each indirect room fills one whole word. For example, 0x00120034 puts 0x0034 in the
            // low half and 0x0012 in the high half.
            ModifiedMap.setUint16LO(14, (ushort)(info.indirectRoom1 & 0xffff));
            ModifiedMap.setUint16HI(14, (ushort)((info.indirectRoom1 & 0xffff0000) >> 16));
            ModifiedMap.setUint16LO(15, (ushort)(info.indirectRoom2 & 0xffff));
            ModifiedMap.setUint16HI(15, (ushort)((info.indirectRoom2 & 0xffff0000) >> 16));
            ModifiedMap.setUint16LO(16, (ushort)(info.indirectRoom3 & 0xffff));
            ModifiedMap.setUint16HI(16, (ushort)((info.indirectRoom3 & 0xffff0000) >> 16));
            ModifiedMap.setUint16LO(17, (ushort)(info.indirectRoom4 & 0xffff));
            ModifiedMap.setUint16HI(17, (ushort)((info.indirectRoom4 & 0xffff0000) >> 16));



            // wordToWrite ends as the highest word that differs. That is the last word queued, and
            // lastWritten must reach it before verification starts.
            Int32 wordToWrite = -1;
            // Words 0-2 and 32-33 are never compared or written. Only words 3 to 31 count as
            // writable card content.
            for (Int32 i = 3; i < 32; i++)
            {
                // The comparison uses _cardInfo.rawMap, which holds the result of the last
                // whole-card read, not a fresh read of the card.
                if (_cardInfo.rawMap.words[i] != ModifiedMap.words[i])
                {
                    wordToWrite = i;
                    Int32 tentativi = 0;
                    // Each attempt to queue can itself wait up to 500 ms for the queue flag before
                    // it fails.
                    while (!this.addSingleCommandInQueue(new SelravanSerialCommand(SelravanCommandType.CommandWriteWord, new object[] { i, ModifiedMap.words[i] })) && tentativi < 3)

                    {
                        tentativi++;
                        Thread.Sleep(10);
                    }
                    if (tentativi == 3)
                    {
                        ConsoleColor old = Console.ForegroundColor;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("[ " + DateTime.Now.ToString() + " ] Unable to queue write command");
                        Console.ForegroundColor = old;

                        // Returning here does not remove words already queued. Those are still
                        // written on the next polling pass.
                        return false;
                    }
                }
            }
            if (wordToWrite != -1)
            {
                // Waits up to 200 × 10 ms = 2 s for the polling thread to record the last queued
                // word. Words are queued in ascending order, so reaching it means the earlier ones
                // have already been tried.
                for (Int32 j = 0; (this.lastWritten != wordToWrite) && (j < 200); j++)
                {
                    Thread.Sleep(10);
                }
            }
            else
            {
                // When no word differs there is nothing to write, and the method returns true
                // without re-reading the card.
                return true;
            }

            Int32 writeCheckWaiting = 0;
            if ((this.lastWritten == wordToWrite) || wordToWrite != -1)
            {
                Thread.Sleep(200);
                this._cardInfo.rawMap.reinitializeWords();
                // Each whole-card read puts a new snapshot in _cardInfo, which ends the wait below.
                SelravanCardData cardInfoBeforeReRead = this._cardInfo;
                Int32 tentativetrovoCarta = 0;
                // The re-read is queued three times in any case. After the first one replaces
                // _cardInfo, each later inner wait ends at once, while each wait can otherwise
                // last up to 500 × 10 ms = 5 s.
                while (tentativetrovoCarta < 3)
                {
                    tentativetrovoCarta++;
                    SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadWholeCard, new Object[] { });
                    this.addSingleCommandInQueue(cmd1);
                    writeCheckWaiting = 0;
                    while (this._cardInfo == cardInfoBeforeReRead && writeCheckWaiting < 500)
                    {
                        ++writeCheckWaiting;
                        Thread.Sleep(10);
                    }
                }
                if (this._cardInfo.rawMap == null)
                {
                    return false;
                }

                Boolean verifica = true;
                // Verification covers the same words, 3 to 31, that were compared before writing.
                for (Int32 i = 3; i < 32; i++)
                {
                    if (ModifiedMap.words[i] != this._cardInfo.rawMap.words[i])
                    {
                        verifica = false;
                    }
                }
                return verifica;
            }

            return false;
        }

        /// <summary>
        /// Writes a card while bypassing the queue. It stops polling, waits for the thread to
        /// confirm with pollstopped, writes each differing word in 3 to 31 with up to 5 tries, then
        /// re-reads the card to verify. Polling resumes on every return.
        /// </summary>
        public bool internalCommandNewWriteCard(SelravanCardData info)
        {
            // Raising stopPolling lets the loop finish its current cycle. pollstopped is set on
            // its next iteration, and this wait has no timeout, so it only ends once the polling
            // thread reaches that point.
            this.stopPolling = true;
            while (!this.pollstopped)
            {
                Thread.Sleep(20);
            }
            SelravanRawMap ModifiedMap = new SelravanRawMap();
            // Unlike internalCommandWriteCard, this also sets the unique room code half of word 3
            // and the access fields in words 6 to 8.
            ModifiedMap.setUint16HI(3, info.uniqueRoomCode);
            ModifiedMap.setUint16LO(3, info.plantCode);
            ModifiedMap.setUint16LO(4, info.guestNumber);

            if (info.cardValidityFrom != DateTime.MinValue && info.cardValidityTo != DateTime.MinValue)
            {
                ModifiedMap.words[5] = SelravanRawMap.FormatDateTimeToUint(info.cardValidityTo);
                ModifiedMap.words[6] = SelravanRawMap.FormatDateTimeToUint(info.cardValidityFrom);
                ModifiedMap.setByteInside32BitWord(6, 1, 0);
            }
            else
            {
                ModifiedMap.words[5] = 0xffffffff;
                ModifiedMap.words[6] = 0xffffffff;
            }
            // This writes byte 1 of word 6 after the clear above, so the day restriction is stored
            // even in the no-expiration case.
            ModifiedMap.setByteInside32BitWord(6, 1, info.dayRestriction);
            // Byte 2 of word 7 is always set to 3.
            ModifiedMap.setByteInside32BitWord(7, 2, 3);
            ModifiedMap.setByteInside32BitWord(7, 3, info.accesMode);
            // Word 8 takes timeRestriction as a whole 32-bit value.
            ModifiedMap.words[8] = info.timeRestriction;
            ModifiedMap.setUint16LO(13, info.zonesBitmap);
            // Anteroom bits are ORed into the same 64-bit field as the common areas, in words 18
            // and 19.
            ModifiedMap.setInt64MergingTwo32BitWords(18, 19, info.casbmp | info.anteRoomsBmp);
            ModifiedMap.setUint16HI(13, info.referredZoneRooms);
            ModifiedMap.setUint16LO(14, (ushort)(info.indirectRoom1 & 0xffff));
            ModifiedMap.setUint16HI(14, (ushort)((info.indirectRoom1 & 0xffff0000) >> 16));
            ModifiedMap.setUint16LO(15, (ushort)(info.indirectRoom2 & 0xffff));
            ModifiedMap.setUint16HI(15, (ushort)((info.indirectRoom2 & 0xffff0000) >> 16));
            ModifiedMap.setUint16LO(16, (ushort)(info.indirectRoom3 & 0xffff));
            ModifiedMap.setUint16HI(16, (ushort)((info.indirectRoom3 & 0xffff0000) >> 16));
            ModifiedMap.setUint16LO(17, (ushort)(info.indirectRoom4 & 0xffff));
            ModifiedMap.setUint16HI(17, (ushort)((info.indirectRoom4 & 0xffff0000) >> 16));

            List<Int32> wordsToWrite = new List<Int32>();


            SelravanRawMap currentCard;
            int t = 0;
            // The card is read again after each null result, 50 ms apart. Each read already
            // includes the 1 s pause inside newreadWholeCard.
            while ((currentCard = newreadWholeCard()) == null && t < 3)
            {
                System.Threading.Thread.Sleep(50);
                t++;
            }
            // Three failed reads give up before any write is attempted.
            if (t == 3) { this.stopPolling = false; return false; }

            for (Int32 i = 3; i < 32; i++)
            {

                //se la cella corrente di memoria non contiene gli stessi valori
                if (currentCard.words[i] != ModifiedMap.words[i])
                {
                    //inserisco nella lista delle celle di memoria da aggiornare
                    wordsToWrite.Add(i);

                    // Words are written directly with internalCommandWriteWord on the calling
                    // thread while the polling thread is paused. Each word gets its own retries,
                    // 20 ms apart.
                    Int32 tentativi = 0;
                    while (!this.internalCommandWriteWord(i, ModifiedMap.words[i]) && tentativi < 5)
                    {
                        tentativi++;
                        Thread.Sleep(20);
                    }
                    if (tentativi == 5)
                    {
                        this.stopPolling = false;
                        return false;
                    }
                }
            }

            //rileggo la carta
            t = 0;
            // The check reads the card itself rather than the cache, so it reflects what the
            // encoder returns after the writes.
            while ((currentCard = newreadWholeCard()) == null && t < 3)
            {
                System.Threading.Thread.Sleep(50);
                t++;
            }
            if (t == 3) { this.stopPolling = false; return false; }
            
            Boolean bCardWriteVerifyResult = true;
            for (Int32 i = 3; i < 32; i++)
            {
                if (ModifiedMap.words[i] != currentCard.words[i])
                {
                    bCardWriteVerifyResult = false;
                }
            }

           
            // Polling resumes before the method returns. Every return path in this method sets
            // stopPolling back to false.
            this.stopPolling = false;
            return bCardWriteVerifyResult;
        }

        /// <summary>
        /// Command 0x13 writes one 4-byte word. Its address is number×4 and the data is sent
        /// little-endian. On success lastWritten is updated, which internalCommandWriteCard
        /// watches.
        /// </summary>
        public bool internalCommandWriteWord(Int32 number, UInt32 val)
        {
            // BitConverter.GetBytes gives the machine's byte order. On little-endian machines a
            // value of 0x11223344 is sent as 44 33 22 11.
            System.Byte[] word_Byte = System.BitConverter.GetBytes(val);
            // Convert.ToByte throws for word numbers above 63, because the address would be more
            // than 255.
            System.Byte[] parameter = new System.Byte[] { System.Convert.ToByte(number * 4), word_Byte[0], word_Byte[1], word_Byte[2], word_Byte[3] };
            bool nak = false;
            // Command 0x13 carries the byte address followed by the four data bytes, each escaped
            // by buildCommand when needed.
            System.Byte[] cmd = this.buildCommand(0x13, parameter);
            //nel try viene inviato il comando alla scheda e si attende una risposta se non si riceve una risposta valida viene lanciato
            //un codice di errore nel catch.
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The event is raised before lastWritten changes, so a handler that reads
                // lastWritten still sees the previous word number.
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteWord, 1, _cardInfo, "WRITE WORD NUMBER" + number);
                this.lastWritten = number;
                return true;
            }
            else
            {
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteWord, 0, _cardInfo, "ERROR IN WRITE WORD NUMBER" + number);
                return false;
            }
        }

        private bool internalCommandWriteCardType(ushort cardType)
        {
            bool nak;
            // Command 3 writes one byte. Byte address 0x13 is the card-type byte in word 4.
            Byte[] parameter = new Byte[] {0x13,Convert.ToByte(cardType) };
            // Convert.ToByte above throws OverflowException for card types above 255, before any
            // frame is built.
            Byte[] cmd = this.buildCommand(3, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The cache is updated only after a successful reply, so a failed write leaves
                // nothing on the card but still changes the cache, as below.
                this._cardInfo.cardType = (Byte)cardType;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteCardType, 1, _cardInfo.cardType, "NEW CARD TYPE  : " + cardType.ToString());
                return true;
            }
            else
            {
                // A failed write sets the cached type to 0, which is not one of the values of the
                // cardType enum.
                this._cardInfo.cardType = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteCardType, 0, _cardInfo.cardType, "ERROR IN WRITING CARD TYPE  " + cardType.ToString());
                return false;
            }
        }

        private void internalCommandWriteSubPlantCode(Byte subPlantCode, ushort actUniqueRoomNumber)
        {
            bool nak;
            // The new subplant is already encoded in actUniqueRoomNumber. The subPlantCode
            // argument is used only for the cache and the message.
            Byte[] uniqueRoomCode_Byte = BitConverter.GetBytes(actUniqueRoomNumber);
            // Writes the two bytes of the room-code half of word 3 one at a time, low byte (0x0E)
            // first. Only the nak from the second write is checked.
            Byte[] parameter = new Byte[] { 0x0E, uniqueRoomCode_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            parameter[0] = 0x0F;
            parameter[1] = uniqueRoomCode_Byte[1];
            cmd = buildCommand(0x03, parameter);
            rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The cache stores subPlantCode+1, following the numbering from 1 used by the
                // readers. For example, passing 2 caches 3.
                this._cardInfo.subPlantCode = (Byte)(subPlantCode + 1);
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteSubPlantCode, 1, _cardInfo.subPlantCode, "NEW CARD SUBPLANT CODE  : " + (subPlantCode + 1).ToString("D1"));
            }
            else
            {
                this._cardInfo.subPlantCode = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteSubPlantCode, 0, _cardInfo.subPlantCode, "ERROR IN WRITING SUBPLANT CODE  " + (subPlantCode + 1).ToString("D1"));
            }
        }

        private void internalCommandWriteFloorNumber(Byte floorNumber, ushort actUniqueRoomNumber)
        {
            bool nak;
            // As with the subplant, the floor changes by rewriting the whole room-code half of
            // word 3 from actUniqueRoomNumber.
            Byte[] uniqueRoomCode_Byte = BitConverter.GetBytes(actUniqueRoomNumber);
            Byte[] parameter = new Byte[] { 0x0E, uniqueRoomCode_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            parameter[0] = 0x0F;
            parameter[1] = uniqueRoomCode_Byte[1];
            cmd = buildCommand(0x03, parameter);
            rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                this._cardInfo.floorNumber = (Byte)(floorNumber + 1);
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteFloorNumber, 1, _cardInfo.floorNumber, "NEW CARD FLOOR NUMBER  : " + (floorNumber + 1).ToString("D1"));
            }
            else
            {
                this._cardInfo.floorNumber = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteFloorNumber, 0, _cardInfo.floorNumber, "ERROR IN WRITING FLOOR NUMBER  " + (floorNumber + 1).ToString("D1"));
            }
        }

        private void internalCommandWriteRoomNumber(Byte roomNumber, ushort actUniqueRoomNumber)
        {
            bool nak;
            // The room is written through the same two byte writes to 0x0E and 0x0F. roomNumber
            // only sets the cache and the message.
            Byte[] uniqueRoomCode_Byte = BitConverter.GetBytes(actUniqueRoomNumber);
            Byte[] parameter = new Byte[] { 0x0E, uniqueRoomCode_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            parameter[0] = 0x0F;
            parameter[1] = uniqueRoomCode_Byte[1];
            cmd = buildCommand(0x03, parameter);
            rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The message shows the room with four digits after adding 1. For example, passing
                // 5 prints 0006.
                this._cardInfo.roomNumber = (Byte)(roomNumber + 1);
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteRoomNumber, 1, _cardInfo.roomNumber, "NEW CARD ROOM NUMBER  : " + (roomNumber + 1).ToString("D4"));
            }
            else
            {
                this._cardInfo.roomNumber = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteRoomNumber, 0, _cardInfo.roomNumber, "ERROR IN WRITING ROOM NUMBER  " + (roomNumber + 1).ToString("D4"));
            }
        }

        private void internalCommandWriteUniqueRoomCode(ushort roomCode)
        {
            bool nak;
            // For example, room code 0x2305 writes 0x05 to byte 0x0E and 0x23 to byte 0x0F.
            Byte[] uniqueRoomCode_Byte = BitConverter.GetBytes(roomCode);
            Byte[] parameter = new Byte[] { 0x0E, uniqueRoomCode_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            parameter[0] = 0x0F;
            parameter[1] = uniqueRoomCode_Byte[1];
            cmd = buildCommand(0x03, parameter);
            rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                this._cardInfo.uniqueRoomCode = roomCode;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteUniqueRoomCode, 1, _cardInfo.uniqueRoomCode, "NEW CARD UNIQUE ROOM CODE  : " + roomCode.ToString("X4"));
            }
            else
            {
                this._cardInfo.uniqueRoomCode = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteUniqueRoomCode, 0, _cardInfo.uniqueRoomCode, "ERROR IN WRITING UNIQUE ROOM CODE  " + roomCode.ToString("X4"));
            }
        }

        private void internalCommandWritePlantCode(ushort code)
        {
            bool nak;
            Byte[] plantCode_Byte = BitConverter.GetBytes(code);
            // The plant code is stored low byte first at byte addresses 0x0C and 0x0D.
            Byte[] parameter = new Byte[] { 0x0C, plantCode_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            parameter[0] = 0x0D;
            parameter[1] = plantCode_Byte[1];
            cmd = buildCommand(0x03, parameter);
            // As with the room code, only the reply to the high-byte write at 0x0D decides the
            // result.
            rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                this._cardInfo.plantCode = code;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWritePlantCode, 1, _cardInfo.plantCode, "NEW CARD PLANT CODE  : " + code.ToString("X4"));
            }
            else
            {
                this._cardInfo.plantCode = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWritePlantCode, 0, _cardInfo.plantCode, "ERROR IN WRITING PLANT CODE  " + code.ToString("X4"));
            }
        }

        /// <summary>
        /// This method is public, unlike the other field writers, so it can also be called directly
        /// from another thread outside the queue.
        /// </summary>
        public void internalCommandWriteGuestCode(ushort code)
        {
            bool nak;
            Byte[] guestCode_Byte = System.BitConverter.GetBytes(code);
            // The guest number is stored at 0x10 (low) and 0x11 (high). The high byte is written
            // first.
            Byte[] parameter = new Byte[] { 0x11, guestCode_Byte[1] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            parameter[0] = 0x10;
            parameter[1] = guestCode_Byte[0];
            cmd = buildCommand(0x03, parameter);
            // Here the low byte is written last, so the reply to the 0x10 write decides the
            // result.
            rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                this._cardInfo.guestNumber = code;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteGuestNumber, 1, _cardInfo.guestNumber, "NEW CARD GUEST NUMBER  : " + code.ToString("X4"));
            }
            else
            {
                this._cardInfo.guestNumber = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteGuestNumber, 0, _cardInfo.guestNumber, "ERROR IN WRITING GUEST NUMBER  " + code.ToString("X4"));
            }
        }

        private void internalCommandWriteMasterCommonArea(Byte commonAreaNumber)
        {
            bool nak;
            // Only the low byte of the value is sent to byte 0x14.
            Byte[] commonAreaNumber_Byte = BitConverter.GetBytes((short)commonAreaNumber);
            Byte[] parameter = new Byte[] { 0x14, commonAreaNumber_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                // The cache keeps the value as given, while the message adds 1 to it.
                this._cardInfo.masterCommonAreaConfigured = commonAreaNumber;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteMasterCommonArea, 1, _cardInfo.masterCommonAreaConfigured, "NEW CARD MASTER COMMON AREA  : " + (commonAreaNumber + 1).ToString("D1"));
            }
            else
            {
                this._cardInfo.masterCommonAreaConfigured = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteMasterCommonArea, 0, _cardInfo.masterCommonAreaConfigured, "ERROR IN WRITING MASTER COMMON AREA   " + (commonAreaNumber + 1).ToString("D1"));
            }
        }

        private void internalCommandWriteMasterPayArea(Byte payAreaNumber)
        {
            bool nak;
            // Byte 0x17 is the top byte of word 5. Only the low byte of the value is written
            // there.
            Byte[] payAreaNumber_Byte = System.BitConverter.GetBytes((short)payAreaNumber);
            Byte[] parameter = new Byte[] { 0x17, payAreaNumber_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                this._cardInfo.masterPayAreaConfigured = payAreaNumber;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteMasterPayArea, 1, _cardInfo.masterPayAreaConfigured, "NEW CARD MASTER PAY AREA  : " + (payAreaNumber + 1).ToString("D1"));
            }
            else
            {
                this._cardInfo.masterPayAreaConfigured = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteMasterPayArea, 0, _cardInfo.masterPayAreaConfigured, "ERROR IN WRITING MASTER PAY AREAE  " + (payAreaNumber + 1).ToString("D1"));
            }
        }

        private void internalCommandWriteValidityStart(DateTime dataVal, Boolean noexp)
        {
            bool nak;
            // data starts as all 0xFF. In the no-expiration case the cached date is parsed from
            // that pattern.
            Byte[] data = new Byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
            
            if (noexp)
            {
                // Four 0xFF bytes at word 6 (byte 0x18) mark "no start date". This matches the
                // pattern the readers check for.
                Byte[] parameter = new Byte[] { 0x18, 0xFF, 0xFF, 0xFF, 0xFF };
                Byte[] cmd = buildCommand(0x13, parameter);
                Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            }
            else
            {
                // FormatDateTime returns the date most significant byte first. The parameter
                // reverses that order, so the card receives the lowest byte first at address 0x18.
                data = SelravanRawMap.FormatDateTime(dataVal);
                // All four formatted bytes are written, including the lowest, although the
                // start-date reader ignores byte 1 of word 6.
                Byte[] parameter = new Byte[] { 0x18, data[3], data[2], data[1], data[0] };
                Byte[] cmd = buildCommand(0x13, parameter);
                Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            }
            if (nak == false)
            {
                if (noexp)
                {
                    this._cardInfo.cardValidityFrom = SelravanRawMap.ParserDateTime(data[0], data[1], data[2], data[3], 0, 0);
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteValidityStart, 1, _cardInfo.cardValidityFrom, "CARD WITH NO EXPIRATION");
                }
                else
                {
                    // The cache is parsed back from the formatted bytes, so it holds only what the
                    // card encoding can keep, not dataVal itself.
                    this._cardInfo.cardValidityFrom = SelravanRawMap.ParserDateTime(data[0], data[1], data[2], data[3], 0, 0);
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteValidityStart, 1, _cardInfo.cardValidityFrom, "NEW CARD VALIDITY START : " + _cardInfo.cardValidityFrom.ToString());
                }
            }
            else
            {
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteValidityStart, 0, _cardInfo.cardValidityFrom, "ERROR IN WRITING CARD VALIDITY START");
            }
        }

        private void internalCommandWritePayAreaData(ushort payAreaNumber, Boolean areaEnable, DateTime expaData, ushort credits)
        {
            bool nak;
            Byte[] data = new Byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
            // Pay area number 0 does nothing and raises no event.
            if (payAreaNumber > 0)
            {
                if (!areaEnable)
                {
                    // Disabling writes an all-zero word, the same pattern the readers treat as a
                    // disabled area.
                    Byte[] parameter = new Byte[] { (byte)(0x60 + ((payAreaNumber - 1) * 4)), 0x00, 0x00, 0x00, 0x00 };
                    Byte[] cmd = buildCommand(0x13, parameter);
                    Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
                }
                else if (expaData == DateTime.MinValue)
                {
                    // With no expiry date, the date bytes are set to 0xFF and the credits go in
                    // the low byte.
                    Byte[] parameter = new Byte[] { (byte)(0x60 + ((payAreaNumber - 1) * 4)), (byte)credits, 0xFF, 0xFF, 0xFF };
                    // (byte)credits keeps only the low 8 bits. For example, 300 credits would be
                    // stored as 44.
                    Byte[] cmd = buildCommand(0x13, parameter);
                    Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
                }
                else
                {
                    data = SelravanRawMap.FormatDateTime(expaData);
                    // For example, area 3 is written at byte 0x60+2×4 = 0x68, with the credits in
                    // the first data byte and the date bytes after it, least significant first.
                    Byte[] parameter = new Byte[] { (byte)(0x60 + ((payAreaNumber - 1) * 4)), (byte)credits, data[2], data[1], data[0] };
                    Byte[] cmd = buildCommand(0x13, parameter);
                    Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
                }

                if (nak == false)
                {
                    if (!areaEnable)
                    {
                        switch (payAreaNumber)
                        {
                            case 1:
                                _cardInfo.payArea1Credits = 0;
                                _cardInfo.payArea1ValidityTo = DateTime.MinValue;
                                break;
                            case 2:
                                _cardInfo.payArea2Credits = 0;
                                _cardInfo.payArea2ValidityTo = DateTime.MinValue;
                                break;
                            case 3:
                                _cardInfo.payArea3Credits = 0;
                                _cardInfo.payArea3ValidityTo = DateTime.MinValue;
                                break;
                            case 4:
                                _cardInfo.payArea4Credits = 0;
                                _cardInfo.payArea4ValidityTo = DateTime.MinValue;
                                break;
                            case 5:
                                _cardInfo.payArea5Credits = 0;
                                _cardInfo.payArea5ValidityTo = DateTime.MinValue;
                                break;
                            case 6:
                                _cardInfo.payArea6Credits = 0;
                                _cardInfo.payArea6ValidityTo = DateTime.MinValue;
                                break;
                            case 7:
                                _cardInfo.payArea7Credits = 0;
                                _cardInfo.payArea7ValidityTo = DateTime.MinValue;
                                break;
                            case 8:
                                _cardInfo.payArea8Credits = 0;
                                _cardInfo.payArea8ValidityTo = DateTime.MinValue;
                                break;
                        }
                        this.manageAndPropagateEvent(SelravanCommandType.CommandWritePayAreaData, 1, 0, "CARD PAY AREA " + payAreaNumber.ToString() + " DISABLED");
                    }
                    else
                    {
                        switch (payAreaNumber)
                        {
                            case 1:
                                // The cache keeps expaData as given, including any time of day.
                                // That part is not written to the card.
                                _cardInfo.payArea1Credits = (Byte)credits;
                                _cardInfo.payArea1ValidityTo = expaData;
                                break;
                            case 2:
                                _cardInfo.payArea2Credits = (Byte)credits;
                                _cardInfo.payArea2ValidityTo = expaData;
                                break;
                            case 3:
                                _cardInfo.payArea3Credits = (Byte)credits;
                                _cardInfo.payArea3ValidityTo = expaData;
                                break;
                            case 4:
                                _cardInfo.payArea4Credits = (Byte)credits;
                                _cardInfo.payArea4ValidityTo = expaData;
                                break;
                            case 5:
                                _cardInfo.payArea5Credits = (Byte)credits;
                                _cardInfo.payArea5ValidityTo = expaData;
                                break;
                            case 6:
                                _cardInfo.payArea6Credits = (Byte)credits;
                                _cardInfo.payArea6ValidityTo = expaData;
                                break;
                            case 7:
                                _cardInfo.payArea7Credits = (Byte)credits;
                                _cardInfo.payArea7ValidityTo = expaData;
                                break;
                            case 8:
                                _cardInfo.payArea8Credits = (Byte)credits;
                                _cardInfo.payArea8ValidityTo = expaData;
                                break;
                        }
                        this.manageAndPropagateEvent(SelravanCommandType.CommandWritePayAreaData, 1, 0, "CARD PAY AREA " + payAreaNumber.ToString() + " ENABLED WITH EXPIRATION " + expaData.ToString() + "AND CREDITS " + credits.ToString());
                    }
                }
                else
                {
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWritePayAreaData, 0, 0, "ERROR IN WRITING CARD PAY AREA " + payAreaNumber.ToString());
                }
            }
        }

        private void internalCommandWriteValidityEnd(DateTime dataVal, Boolean noexp)
        {
            bool nak;
            Byte[] data = new Byte[] { 0xFF, 0xFF, 0xFF, 0xFF };

            if (noexp)
            {
                // Byte address 0x14 is word 5, the validity end.
                Byte[] parameter = new Byte[] { 0x14, 0xFF, 0xFF, 0xFF, 0xFF };
                Byte[] cmd = buildCommand(0x13, parameter);
                Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            }
            else
            {
                data = SelravanRawMap.FormatDateTime(dataVal);
                // All four formatted bytes are sent, including the one that the end-date reader
                // takes as the hour.
                Byte[] parameter = new Byte[] { 0x14, data[3], data[2], data[1], data[0] };
                Byte[] cmd = buildCommand(0x13, parameter);
                Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            }
            if (nak == false)
            {
                if (noexp)
                {
                    // The cached end date is parsed from the same bytes just written, in the order
                    // in which they were formatted.
                    this._cardInfo.cardValidityTo = SelravanRawMap.ParserDateTime(data[0], data[1], data[2], data[3], 0, 0);
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteValidityEnd, 1, _cardInfo.cardValidityTo, "CARD WITH NO EXPIRATION");
                }
                else
                {
                    this._cardInfo.cardValidityTo = SelravanRawMap.ParserDateTime(data[0], data[1], data[2], data[3], 0, 0);
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteValidityEnd, 1, _cardInfo.cardValidityTo, "NEW CARD VALIDITY END : " + _cardInfo.cardValidityTo.ToString());
                }
            }
            else
            {
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteValidityEnd, 0, _cardInfo.cardValidityTo, "ERROR IN WRITING CARD VALIDITY END");
            }
        }

        private void internalCommandWriteServiceSubplantsAbilBitmap(Byte serviceSubplantsAbilBitmap)
        {
            bool nak;
            string serviceSubplantsAbilitationString = "";
            // Only the low byte of the short conversion is used, and that byte is the bitmap value
            // itself.
            Byte[] servicesubplantAbilitation_Byte = System.BitConverter.GetBytes((short)serviceSubplantsAbilBitmap);
            Byte[] parameter = new Byte[] { 0x12, servicesubplantAbilitation_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                this._cardInfo.serviceSubPlantsAbilBitmap = serviceSubplantsAbilBitmap;
                if (this._cardInfo.serviceSubPlantsAbilBitmap == 0)
                {
                    serviceSubplantsAbilitationString = "NONE";
                }
                else
                {
                    Int32 i;
                    for (i = 0; i < 8; i++)
                    {
                        if (((this._cardInfo.serviceSubPlantsAbilBitmap & (1 << i)) >> i) == 0x01)
                        {
                            serviceSubplantsAbilitationString += (i + 1).ToString()+ "  ";
                        }
                    }
                }
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteServiceSubplantsAbilBitmap, 1, _cardInfo.serviceSubPlantsAbilBitmap, "NEW CARD SERVICE SUBPLANT ENABLED : " + serviceSubplantsAbilitationString);
            }
            else
            {
                this._cardInfo.serviceSubPlantsAbilBitmap = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteServiceSubplantsAbilBitmap, 0, _cardInfo.serviceSubPlantsAbilBitmap, "ERROR IN WRITING SCARD SERVICE SUBPLANTS ENABLED ");
            }
        }

        private void internalCommandWriteServiceFloorsAbilBitmap(ushort serviceFloorsAbilBitmap)
        {
            bool nak;
            string serviceFloorsAbilitationString = "";
            Byte[] serviceFloorsAbilitation_Byte = System.BitConverter.GetBytes(serviceFloorsAbilBitmap);
            // The low byte goes to 0x34 and the high byte to 0x35. Only the reply to the second
            // write decides success.
            Byte[] parameter = new Byte[] { 0x34, serviceFloorsAbilitation_Byte[0] };
            Byte[] cmd = buildCommand(0x03, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            parameter[0] = 0x35;
            parameter[1] = serviceFloorsAbilitation_Byte[1];
            cmd = buildCommand(0x03, parameter);
            rispo = sendCommandAndWaitResponse(cmd, out nak);
            if (nak == false)
            {
                this._cardInfo.serviceFloorsAbilBitmap = serviceFloorsAbilBitmap;
                if (this._cardInfo.serviceFloorsAbilBitmap == 0)
                {
                    serviceFloorsAbilitationString = "NONE";
                }
                else
                {
                    Int32 i;
                    // For example, a bitmap of 0x0103 lists floors 1, 2 and 9.
                    for (i = 0; i < 16; i++)
                    {
                        if (((this._cardInfo.serviceFloorsAbilBitmap & (1 << i)) >> i) == 0x01)
                        {
                            serviceFloorsAbilitationString += (i + 1).ToString()+ "  ";
                        }
                    }
                }
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteServiceFloorsAbilBitmap, 1, _cardInfo.serviceFloorsAbilBitmap, "NEW CARD SERVICE FLOORS ENABLED : " + serviceFloorsAbilitationString);
            }
            else
            {
                this._cardInfo.serviceFloorsAbilBitmap = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteServiceFloorsAbilBitmap, 0, _cardInfo.serviceFloorsAbilBitmap, "ERROR IN WRITING SERVICE FLOORS ENABLED ");
            }
        }

        private void internalCommandWriteCommonAreasAbilBitmap(ulong serviceCommonAreasAbilBitmap)
        {
            // Low 32 bits to word 18 (0x48), high 32 bits to word 19 (0x4C), least significant byte
            // first, as the readers of the bitmap take them.
            uint lowWord = (uint)(serviceCommonAreasAbilBitmap & 0xffffffff);
            uint highWord = (uint)(serviceCommonAreasAbilBitmap >> 32);
            bool nak;
            string serviceCommonAreasAbilitationString = "";
            Byte[] serviceCommonAreasAbilitationValueLow_Byte = System.BitConverter.GetBytes(lowWord);
            Byte[] parameter = new Byte[] { 0x48, serviceCommonAreasAbilitationValueLow_Byte[0], serviceCommonAreasAbilitationValueLow_Byte[1], serviceCommonAreasAbilitationValueLow_Byte[2], serviceCommonAreasAbilitationValueLow_Byte[3] };
            Byte[] cmd = buildCommand(0x13, parameter);
            Byte[] rispo = sendCommandAndWaitResponse(cmd, out nak);
            // The high word is written only if the low word succeeded. A failure on the second
            // write can leave the low word changed and the high word not.
            if (nak == false)
            {
                Byte[] serviceCommonAreasAbilitationValueHigh_Byte = System.BitConverter.GetBytes(highWord);
                Byte[] parameter2 = new Byte[] { 0x4C, serviceCommonAreasAbilitationValueHigh_Byte[0], serviceCommonAreasAbilitationValueHigh_Byte[1], serviceCommonAreasAbilitationValueHigh_Byte[2], serviceCommonAreasAbilitationValueHigh_Byte[3] };
                Byte[] cmd2 = buildCommand(0x13, parameter2);
                Byte[] rispo2 = sendCommandAndWaitResponse(cmd2, out nak);
                if (nak == false)
                {
                    this._cardInfo.commonAreasAbilBitmap = serviceCommonAreasAbilBitmap;
                    if (this._cardInfo.commonAreasAbilBitmap == 0)
                    {
                        serviceCommonAreasAbilitationString = "NONE";
                    }
                    else
                    {
                        Int32 i;
                        for (i = 0; i < 64; i++)
                        {
                            if (((this._cardInfo.commonAreasAbilBitmap >> i) & 1) == 1)
                            {
                                serviceCommonAreasAbilitationString += (i + 1).ToString()+ "  ";
                            }
                        }
                    }
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteCommonAreasAbilBitmap, 1, _cardInfo.commonAreasAbilBitmap, "NEW SERVICE CARD COMMON AREAS ENABLED : " + serviceCommonAreasAbilitationString);
                }
                else
                {
                    this._cardInfo.commonAreasAbilBitmap = 0;
                    this.manageAndPropagateEvent(SelravanCommandType.CommandWriteCommonAreasAbilBitmap, 0, _cardInfo.commonAreasAbilBitmap, "ERROR IN WRITING SERVICE CARD COMMON AREAS ENABLED  ");
                }
            }
            else
            {
                this._cardInfo.commonAreasAbilBitmap = 0;
                this.manageAndPropagateEvent(SelravanCommandType.CommandWriteCommonAreasAbilBitmap, 0, _cardInfo.commonAreasAbilBitmap, "ERROR IN WRITING SERVICE CARD COMMON AREAS ENABLED  ");
            }
        }

        /// <summary>
        /// Writes words 3 to 31 in order and stops at the first one that fails. Words written
        /// before the failure stay on the card.
        /// </summary>
        private bool internalCommandWriteWholeCard(UInt32[] rawMapWords)
        {
            // rawMapWords must hold at least 32 entries. Words 0 to 2 are never written, whatever
            // the array holds.
            for (int i = 3; i <= 31; i++)
            {
                // Each word raises its own CommandWriteWord event before the final
                // CommandWriteWholeCard event.
                if (!internalCommandWriteWord(i, rawMapWords[i]))
                {
                    manageAndPropagateEvent(SelravanCommandType.CommandWriteWholeCard, 0, _cardInfo, "WRITE WORD WHOLE CARD ERROR");
                    return false;
                }
            }
            manageAndPropagateEvent(SelravanCommandType.CommandWriteWholeCard, 1, _cardInfo, "WRITE WORD WHOLE CARD EXECUTED");
            return true;
        }

        public void clearCardInfo()
        {
            // Only the identity fields are cleared. Dates, bitmaps and pay areas keep their
            // previous values until the next whole-card decode.
            if(this._cardInfo!=null)
            {
                _cardInfo.plantCode=0;
                _cardInfo.subPlantCode=0;
                _cardInfo.floorNumber=0;
                _cardInfo.uniqueRoomCode=0;
                _cardInfo.guestNumber=0;
                _cardInfo.cardType=0;
                _cardInfo.cardSerialNumber=0;
            }
        }

        public void readSelravanFirmwareVersion()
        {
            // The firmware command takes no arguments, so null is passed as its argument list.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadSelravanFirmwareVersion, null);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readCardPlantCode()
        {
            // The one-element arrays here carry nothing. The dispatcher reads no arguments for
            // these parameterless reads.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadPlantCode, new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readSubPlantCode()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadSubPlantCode,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readFloorNumber()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadFloorNumber, new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readRoomNumber()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readGuestNumber()
        {
            // The cached card is passed as an argument, but the guest-number read does not use it.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadGuestNumber,new Object[]{_cardInfo});
            this.addSingleCommandInQueue(mycmd);
        }

        public void readCardType()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadCardType,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readCardSerialNumber()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadDSN,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readUniqueRoomCode()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readServiceSubplantsAbilBitmap()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadServiceSubplantsAbilBitmap,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readServiceFloorsAbilBitmap()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadServiceFloorsAbilBitmap,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readCommonAreasAbilBitmap()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadCommonAreasAbilBitmap,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readServiceServiceRoomAbilBitmap()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadServiceServiceRoomsAbilBitmap,new Object[1]);
            // No dispatcher case handles this command type, so running it only prints METHOD NOT
            // FOUND.
            this.addSingleCommandInQueue(mycmd);
        }

        public void readMasterPayArea()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadMasterPayArea,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readMasterCommonArea()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadMasterCommonArea,new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void readPayAreaData(ushort payAreaNumber)
        {
            // payAreaNumber is boxed as ushort, which is exactly the type the dispatcher unboxes.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadPayAreaData,new Object[]{payAreaNumber});
            this.addSingleCommandInQueue(mycmd);
        }

        public void readCardValidity()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadValidityStart, new Object[1]);
            this.addSingleCommandInQueue(mycmd);
            // The two reads are queued 50 ms apart, but they can still run in the same polling
            // pass.
            Thread.Sleep(50);
            mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadValidityEnd, new Object[1]);
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeCardPlantCode(ushort newPlantCode)
        {
            // Values are boxed as ushort to match the dispatcher's direct (ushort) casts.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWritePlantCode, new Object[] { newPlantCode });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeSubPlantCode(ushort newSubPlantCode, ushort uniqueRoomCode)
        {
            // newSubPlantCode is boxed as ushort, and the dispatcher turns it into a byte with
            // Convert.ToByte.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteSubPlantCode, new Object[] { newSubPlantCode, uniqueRoomCode });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeFloorNumber(ushort newFloorNumber, ushort newUniqueRoomCode)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteFloorNumber, new Object[] { newFloorNumber, newUniqueRoomCode });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeRoomNumber(ushort newRoomNumber, ushort newUniqueRoomCode)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteRoomNumber, new Object[] { newRoomNumber, newUniqueRoomCode });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeGuestNumber(ushort newGuestNumber)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteGuestNumber,new Object[]{newGuestNumber});
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeCardType(ushort newCardType)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteCardType, new Object[] { newCardType });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeUniqueRoomCode(ushort newUniqueRoomCode)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteUniqueRoomCode, new Object[] { newUniqueRoomCode });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeServiceSubplantsAbilBitmap(ushort newServiceSubPlantsAbilBitmap)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteServiceSubplantsAbilBitmap, new Object[] { newServiceSubPlantsAbilBitmap });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeServiceFloorsAbilBitmap(ushort newServiceFloorsAbilBitmap)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteServiceFloorsAbilBitmap, new Object[] { newServiceFloorsAbilBitmap });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeCommonAreasAbilBitmap(ulong newCommonAreasAbilBitmap)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteCommonAreasAbilBitmap, new Object[] { newCommonAreasAbilBitmap });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeMasterPayArea(ushort newMasterPayArea)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteMasterPayArea, new Object[] { newMasterPayArea });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeMasterCommonArea(ushort newMasterCommonArea)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteMasterCommonArea, new Object[] { newMasterCommonArea });
            this.addSingleCommandInQueue(mycmd);
        }

        public void writeCardValidity(DateTime cardValidityFrom, DateTime cardValidityTo, Boolean noexp)
        {
            // Start and end are queued as two separate commands, each carrying the same noexp
            // flag.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteValidityStart, new Object[]{cardValidityFrom,noexp});
            this.addSingleCommandInQueue(mycmd);
            mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWriteValidityEnd, new Object[]{cardValidityTo,noexp});
            this.addSingleCommandInQueue(mycmd);
        }

        public void writePayAreaData(ushort payAreaNumber, Boolean areaEnable, DateTime cardValidityTo, ushort credits)
        {
            // The arguments are boxed as ushort, bool, DateTime and ushort, in the order the
            // dispatcher reads them.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandWritePayAreaData, new Object[] { payAreaNumber, areaEnable, cardValidityTo, credits });
            this.addSingleCommandInQueue(mycmd);
        }

        public void readEntireCard()
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadWholeCard, new Object[]{});
            this.addSingleCommandInQueue(mycmd);
        }

        public void readCardByte(Byte byteNumber)
        {
            // The address is boxed as Byte, the exact type the dispatcher unboxes for byte reads.
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadByte,new Object[]{byteNumber});
            this.addSingleCommandInQueue(mycmd);
        }

        public void readCardWord(Byte wordNumber)
        {
            SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadWord,new Object[]{wordNumber});
            this.addSingleCommandInQueue(mycmd);
        }

        /// <summary>
        /// Starts a byte-by-byte dump of an inclusive address range. Events stay suppressed until
        /// the last read finishes, and then the whole dump is raised as one CommandReadMap event.
        /// The 70 ms pause spaces out the queueing.
        /// </summary>
        public void readMemoryMapByBytes(Int32 startAddress, Int32 stopAddress)
        {
            // Events are suspended first, so the first read goes into the dump text rather than
            // raising its own event.
            this.bEventHandlerSuspended = true;
            strMemoryMapRepresentation = "";
            // For example, addresses 0 to 15 give 16 reads, and the dump event fires after the
            // sixteenth read.
            initialNumberOfPendingReadBytesRXBeforeEnablingEventHandler = ((stopAddress-startAddress)+1);
            numberOfPendingReadBytesRXBeforeEnablingEventHandler = initialNumberOfPendingReadBytesRXBeforeEnablingEventHandler;
            Int32 i;
            for (i = startAddress; i <= stopAddress; i++)
            {
                // Each address is cast to Byte, so a range going past 255 wraps to low addresses,
                // while the count above still uses the full range.
                SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadByte,new Object[]{(Byte)i});
                this.addSingleCommandInQueue(mycmd);
                System.Console.Write(".");
                Thread.Sleep(70);
            }
            System.Console.WriteLine();
        }

        public void readMemoryMapByWords(Int32 wordStartNumber, Int32 wordStopNumber)
        {
            this.bEventHandlerSuspended = true;
            strMemoryMapRepresentation = "";
            // For example, words 0 to 33 give 34 reads and a dump of 34 rows of four bytes.
            initialNumberOfPendingReadWordsRXBeforeEnablingEventHandler = ((wordStopNumber - wordStartNumber) + 1);
            numberOfPendingReadWordsRXBeforeEnablingEventHandler = initialNumberOfPendingReadWordsRXBeforeEnablingEventHandler;
            Int32 i;
            for (i = wordStartNumber; i <= wordStopNumber; i++)
            {
                // Each word number is boxed as Byte, the type the dispatcher unboxes for word
                // reads.
                SelravanSerialCommand mycmd = new SelravanSerialCommand(SelravanCommandType.CommandReadWord, new Object[] { (Byte)i });
                this.addSingleCommandInQueue(mycmd);
                System.Console.Write(".");
                Thread.Sleep(70);
            }
            System.Console.WriteLine();
        }

        /// <summary>
        /// The read-modify-write helpers below queue a read, wait a fixed 500 ms for _cardInfo to
        /// update, then queue the write. If the read has not finished within that time, the write
        /// is based on the old cached value.
        /// </summary>
        public void incrementGuestNumber()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadGuestNumber,new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            // The read runs with events suppressed, so the only event is the result of the write
            // queued below.
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // A guest number of 0xFFFF becomes 0x10000 here and wraps to 0 when cast to ushort.
            Int32 newGuestNumber = _cardInfo.guestNumber+1;
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteGuestNumber,new Object[]{(ushort)newGuestNumber});
            this.addSingleCommandInQueue(cmd2);
        }

        public void decrementGuestNumber()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadGuestNumber, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            Int32 newGuestNumber = _cardInfo.guestNumber - 1;
            // Negative results are clamped, so a guest number of 0 stays 0 instead of wrapping.
            if (newGuestNumber < 0)
            {
                newGuestNumber = 0;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteGuestNumber, new Object[] { (ushort)newGuestNumber });
            this.addSingleCommandInQueue(cmd2);
        }

        public void incrementUniqueRoomCode()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // As with the guest number, 0xFFFF steps to 0x10000, which the ushort cast turns into
            // 0.
            Int32 newuniqueRoomCode = _cardInfo.uniqueRoomCode+1;
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteUniqueRoomCode, new Object[] { (ushort)newuniqueRoomCode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void decrementUniqueRoomCode()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            Int32 newuniqueRoomCode = _cardInfo.uniqueRoomCode-1;
            // The room code stops at 0 instead of wrapping to 0xFFFF.
            if (newuniqueRoomCode < 0)
            {
                newuniqueRoomCode = 0;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteUniqueRoomCode, new Object[] { (ushort)newuniqueRoomCode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void incrementCardType()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadCardType, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            Int32 newCardType = _cardInfo.cardType + 1;
            // Card types cycle through 1 to 8, so 8 is followed by 1.
            if ( newCardType == 9 )
            {
                newCardType = 1;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteCardType, new Object[] { (ushort)newCardType });
            this.addSingleCommandInQueue(cmd2);
        }

        public void decrementCardType()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadCardType, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            Int32 newCardType = _cardInfo.cardType-1;
            // For example, GUEST (1) steps back to ERASER (8).
            if (newCardType == 0)
            {
                newCardType = 0x08;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteCardType, new Object[] { (ushort)newCardType });
            this.addSingleCommandInQueue(cmd2);
        }

        public void incrementPlantCode()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadPlantCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // A plant code of 0xFFFF wraps to 0 through the ushort cast.
            Int32 newPlantCode = _cardInfo.plantCode+1;
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWritePlantCode, new Object[] { (ushort)newPlantCode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void decrementPlantCode()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadPlantCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // This decrement has no clamp. A plant code of 0 becomes −1, which the ushort cast
            // turns into 0xFFFF.
            Int32 newPlantCode = _cardInfo.plantCode-1;
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWritePlantCode, new Object[] { (ushort)newPlantCode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void incrementSubPlantCode()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // The subplant lives inside the room code, so the room-code read is queued here rather
            // than the subplant read.
            int raw_uniqueroomcode = _cardInfo.uniqueRoomCode;
            // The subplant is the 3-bit field in bits 12-14 of the room code and wraps from 7 to
            // 0. Bit 15 is cleared because the code is masked with 0x0FFF.
            ushort actualValue = (ushort)((raw_uniqueroomcode & 0x7000) >> 12);
            // The cache is set to the current subplant before stepping. The queued write updates
            // it again if it succeeds.
            _cardInfo.subPlantCode = (byte)(((raw_uniqueroomcode & 0x7000) >> 12) + 1);
            Int32 newValue = actualValue + 1;
            if ( newValue == 8 )
            {
                newValue = 0;
            }
            // For example, 0x2305 has subplant field 2. Stepping gives 3, and (0x2305 & 0x0FFF) |
            // (3 << 12) = 0x3305.
            int newraw_uniqueroomcode = (raw_uniqueroomcode & 0x0fff) | ((newValue) << 12);
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteSubPlantCode, new Object[] { (ushort)newValue, (ushort)newraw_uniqueroomcode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void decrementSubPlantCode()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            int raw_uniqueroomcode = _cardInfo.uniqueRoomCode;
            ushort actualValue = (ushort)((raw_uniqueroomcode & 0x7000) >> 12);
            _cardInfo.subPlantCode = (byte)(((raw_uniqueroomcode & 0x7000) >> 12) + 1);
            Int32 newValue = actualValue - 1;
            // A subplant field of 0 steps back to 7.
            if (newValue == -1)
            {
                newValue = 7;
            }
            // For example, 0x0305 has subplant field 0, which becomes 7, so the new code is
            // 0x7305.
            int newraw_uniqueroomcode = (raw_uniqueroomcode & 0x0fff) | ((newValue) << 12);
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteSubPlantCode, new Object[] { (ushort)newValue, (ushort)newraw_uniqueroomcode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void incrementFloorNumber()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            int raw_uniqueroomcode = _cardInfo.uniqueRoomCode;
            // The floor is the 4-bit field in bits 8-11 and wraps from 15 to 0. Masking with
            // 0xF0FF keeps the other fields unchanged.
            ushort actualValue = (ushort)((raw_uniqueroomcode & 0x0f00) >> 8);
            _cardInfo.floorNumber = (byte)(((raw_uniqueroomcode & 0x0f00) >> 8) + 1);
            Int32 newValue = actualValue + 1;
            if (newValue == 16)
            {
                newValue = 0;
            }
            // For example, 0x2305 has floor field 3. Stepping gives 4, and (0x2305 & 0xF0FF) | (4
            // << 8) = 0x2405.
            int newraw_uniqueroomcode = (raw_uniqueroomcode & 0xf0ff) | ((newValue) << 8);
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteFloorNumber, new Object[] { (ushort)newValue, (ushort)newraw_uniqueroomcode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void decrementFloorNumber()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            int raw_uniqueroomcode = _cardInfo.uniqueRoomCode;
            ushort actualValue = (ushort)((raw_uniqueroomcode & 0x0f00) >> 8);
            _cardInfo.floorNumber = (byte)(((raw_uniqueroomcode & 0x0f00) >> 8) + 1);
            Int32 newValue = actualValue - 1;
            // A floor field of 0 steps back to 15.
            if (newValue == -1)
            {
                newValue = 15;
            }
            // For example, 0x2005 has floor field 0, which becomes 15, so the new code is 0x2F05.
            int newraw_uniqueroomcode = (raw_uniqueroomcode & 0xf0ff) | ((newValue) << 8);
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteFloorNumber, new Object[] { (ushort)newValue, (ushort)newraw_uniqueroomcode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void incrementRoomNumber()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            ushort raw_uniqueroomcode = _cardInfo.uniqueRoomCode;
            // The mask takes the whole low byte, so bit 7 is included in the value that is
            // stepped.
            ushort actualValue = (ushort)(raw_uniqueroomcode & 0x00ff);
            _cardInfo.roomNumber = (byte)((actualValue & 0x00ff) + 1);
            Int32 newValue = actualValue + 1;
            // The room is stepped within 0 to 127 and written into the low byte of the room code.
            if (newValue == 128)
            {
                newValue = 0;
            }
            // For example, 0x2305 becomes 0x2306, and a low byte of 0x7F wraps to give 0x2300.
            int newraw_uniqueroomcode = (raw_uniqueroomcode & 0xff00) | ((newValue));
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteRoomNumber, new Object[] { (ushort)newValue, (ushort)newraw_uniqueroomcode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void decrementRoomNumber()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadUniqueRoomCode, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            ushort raw_uniqueroomcode = _cardInfo.uniqueRoomCode;
            ushort actualValue = (ushort)(raw_uniqueroomcode & 0x00ff);
            _cardInfo.roomNumber = (byte)((actualValue & 0x00ff) + 1);
            Int32 newValue = actualValue - 1;
            // A room field of 0 wraps to 127. For example, 0x2300 becomes 0x237F.
            if (newValue == -1)
            {
                newValue = 127;
            }
            int newraw_uniqueroomcode = (raw_uniqueroomcode & 0xff00) | ((newValue));
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteRoomNumber, new Object[] { (ushort)newValue, (ushort)newraw_uniqueroomcode });
            this.addSingleCommandInQueue(cmd2);
        }

        public void changeMasterCommonArea()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadMasterCommonArea, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // The cached value is stepped through 0 to 7. For example, 7 becomes 0.
            Int32 newMasterCommonArea = _cardInfo.masterCommonAreaConfigured+1;
            if (newMasterCommonArea == 8)
            {
                newMasterCommonArea = 0;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteMasterCommonArea, new Object[] { (ushort)newMasterCommonArea });
            this.addSingleCommandInQueue(cmd2);
        }

        public void changeMasterPayArea()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadMasterPayArea, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // The configured pay area steps in the same way, and 7 wraps to 0.
            Int32 newMasterPayArea = _cardInfo.masterPayAreaConfigured+1;
            if (newMasterPayArea == 8)
            {
                newMasterPayArea = 0;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteMasterPayArea, new Object[] { (ushort)newMasterPayArea });
            this.addSingleCommandInQueue(cmd2);
        }

        public void changeServiceSubplantsAbilBitmap()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadServiceSubplantsAbilBitmap, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // The bitmap is stepped as a counter, so 0x03 becomes 0x04. 0xFE becomes 0, so 0xFF is
            // never produced.
            Int32 newServicesubplantsAbilBitmap = _cardInfo.serviceSubPlantsAbilBitmap+1;
            if (newServicesubplantsAbilBitmap == 0xff)
            {
                newServicesubplantsAbilBitmap = 0;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteServiceSubplantsAbilBitmap, new Object[] { (ushort)newServicesubplantsAbilBitmap });
            this.addSingleCommandInQueue(cmd2);
        }

        public void changeServiceFloorsAbilBitmap()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadServiceFloorsAbilBitmap, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // The floor bitmap steps the same way: 0xFE goes to 0, while a value already above
            // 0xFF keeps counting.
            Int32 newServiceFloorsAbilBitmap = _cardInfo.serviceFloorsAbilBitmap+1;
            if (newServiceFloorsAbilBitmap == 0xff)
            {
                newServiceFloorsAbilBitmap = 0;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteServiceFloorsAbilBitmap, new Object[] { (ushort)newServiceFloorsAbilBitmap });
            this.addSingleCommandInQueue(cmd2);
        }

        public void changeCommonAreasAbilBitmap()
        {
            this.bEventHandlerSuspended = true;
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadCommonAreasAbilBitmap, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            // The bitmap counts up by one and wraps from 0xFFFF to 0. A larger cached bitmap keeps
            // counting past that point.
            UInt64 newCommonAreasAbilBitmap = _cardInfo.commonAreasAbilBitmap + 1;
            if (newCommonAreasAbilBitmap == 0x10000)
            {
                newCommonAreasAbilBitmap = 0;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteCommonAreasAbilBitmap, new Object[] { newCommonAreasAbilBitmap });
            this.addSingleCommandInQueue(cmd2);
        }

        public void changeCardValidity()
        {
            this.bEventHandlerSuspended = true;
            // Both dates are read with events suppressed. Each read is given 500 ms before the
            // next step.
            SelravanSerialCommand cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadValidityStart, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            cmd1 = new SelravanSerialCommand(SelravanCommandType.CommandReadValidityEnd, new Object[1]);
            this.addSingleCommandInQueue(cmd1);
            Thread.Sleep(500);
            this.bEventHandlerSuspended = false;
            DateTime newCardValidityFrom;
            DateTime newCardValidityTo;
            Boolean noexp = false;
            // If either date is missing, the card is written back with no expiration. Otherwise
            // both dates move one day later.
            if (_cardInfo.cardValidityFrom == DateTime.MinValue || _cardInfo.cardValidityTo == DateTime.MinValue)
            {
                newCardValidityFrom = DateTime.MinValue;
                newCardValidityTo = DateTime.MinValue;
                noexp = true;
            }
            else
            {
                newCardValidityFrom = _cardInfo.cardValidityFrom.AddDays(1);
                newCardValidityTo = _cardInfo.cardValidityTo.AddDays(1);
                noexp = false;
            }
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteValidityStart, new Object[]{newCardValidityFrom,noexp});
            this.addSingleCommandInQueue(cmd2);
            cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteValidityEnd, new Object[]{newCardValidityTo,noexp});
            this.addSingleCommandInQueue(cmd2);
        }

        /// <summary>
        /// Builds a full map from cardData and queues it for writing. Room, floor and subplant are
        /// given starting at 1 and stored starting at 0. For example, room 6, floor 4 and subplant
        /// 3 give byte 2 = 0x05 and byte 3 = 0x23 in word 3.
        /// </summary>
        public Boolean writeWholeCard(SelravanCardData cardData)
        {
            SelravanRawMap localMap = new SelravanRawMap();
            // The map is reset before it is filled. Words not set below keep the reset value, so
            // words 9 to 12, 14 to 17 and 20 to 23 are written with it.
            localMap.reinitializeWords();
            Byte[] tmpWord = new Byte[] { 0x00, 0x00, 0x00, 0x00 };

            // Word 3 layout: bytes 0 and 1 hold the plant code, byte 2 the room, and byte 3 the
            // floor in its low nibble and the subplant in its high nibble.
            tmpWord[0] = (byte)(cardData.plantCode & 0x00ff);
            tmpWord[1] = (byte)(cardData.plantCode >> 8);
            if (cardData.roomNumber > 0)
            {
                // Room 0 is stored as 0, the same value as room 1.
                tmpWord[2] = (byte)(cardData.roomNumber - 1);
            }
            else
            {
                tmpWord[2] = 0x00;
            }
            // If floor or subplant is 0, the whole top byte is written as 0.
            if (cardData.floorNumber > 0 && cardData.subPlantCode > 0)
            {
                tmpWord[3] = (byte)(((cardData.floorNumber - 1) & 0x0f) + ((cardData.subPlantCode - 1) << 4));
            }
            else
            {
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 3);

            // Word 4 layout: the guest number in bytes 0 and 1, the service subplant bitmap in
            // byte 2 and the card type in byte 3.
            tmpWord[0] = (byte)(cardData.guestNumber & 0x00ff);
            tmpWord[1] = (byte)(cardData.guestNumber >> 8);
            tmpWord[2] = cardData.serviceSubPlantsAbilBitmap;
            tmpWord[3] = cardData.cardType;
            localMap.setBytesInside32BitWord(tmpWord, 4);

            // On master cards, word 5 holds the configured common area in byte 1 and the
            // configured pay area in byte 4, instead of a date.
            if ((cardData.cardType == (Int32)SelravanSerialManager.cardType.MASTER) || (cardData.cardType == (Int32)SelravanSerialManager.cardType.SUBMASTER))
            {
                tmpWord[0] = cardData.masterCommonAreaConfigured;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = cardData.masterPayAreaConfigured;
                localMap.setBytesInside32BitWord(tmpWord, 5);
            }
            else
            {
                // Non-master cards store the end date lowest byte first, and no expiration is
                // written as all 0xFF.
                if (!cardData.cardValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.cardValidityTo);
                    tmpWord[0] = data[3];
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[0] = 0xff;
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
                localMap.setBytesInside32BitWord(tmpWord, 5);
            }

            if ((cardData.cardType == (Int32)SelravanSerialManager.cardType.MASTER) || (cardData.cardType == (Int32)SelravanSerialManager.cardType.SUBMASTER))
            {
                // Master and submaster cards get an all-zero word 6.
                Array.Clear(tmpWord, 0, 4);
                localMap.setBytesInside32BitWord(tmpWord, 6);
            }
            else
            {
                if (!cardData.cardValidityFrom.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.cardValidityFrom);
                    // The lowest byte of the start-date word is always written as 0xFF.
                    tmpWord[0] = 0xff;
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[0] = 0xff;
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
                localMap.setBytesInside32BitWord(tmpWord, 6);
            }

            // Words 7 and 8 get fixed default values.
            tmpWord[0] = 0x00;
            tmpWord[1] = 0xff;
            tmpWord[2] = 0x00;
            tmpWord[3] = 0x00;
            localMap.setBytesInside32BitWord(tmpWord, 7);
            tmpWord[0] = 0xff;
            tmpWord[1] = 0xff;
            tmpWord[2] = 0xff;
            tmpWord[3] = 0xff;
            localMap.setBytesInside32BitWord(tmpWord, 8);
            // Word 13 gets the service floor bitmap in its low half and zeros in its high half.
            tmpWord[0] = (byte)(cardData.serviceFloorsAbilBitmap & 0x00ff);
            tmpWord[1] = (byte)(cardData.serviceFloorsAbilBitmap >> 8);
            tmpWord[2] = 0x00;
            tmpWord[3] = 0x00;
            localMap.setBytesInside32BitWord(tmpWord, 13);
            // The common-area bitmap is split with the low 32 bits in word 18 and the high 32 bits
            // in word 19, least significant byte first.
            tmpWord[0] = (byte)(cardData.commonAreasAbilBitmap & 0xff);
            tmpWord[1] = (byte)(cardData.commonAreasAbilBitmap >> 8);
            tmpWord[2] = (byte)(cardData.commonAreasAbilBitmap >> 16);
            tmpWord[3] = (byte)(cardData.commonAreasAbilBitmap >> 24);
            localMap.setBytesInside32BitWord(tmpWord, 18);
            // Shifts of 32 to 56 give bytes 4 to 7 of the 64-bit bitmap for word 19.
            tmpWord[0] = (byte)(cardData.commonAreasAbilBitmap >> 32);
            tmpWord[1] = (byte)(cardData.commonAreasAbilBitmap >> 40);
            tmpWord[2] = (byte)(cardData.commonAreasAbilBitmap >> 48);
            tmpWord[3] = (byte)(cardData.commonAreasAbilBitmap >> 56);
            localMap.setBytesInside32BitWord(tmpWord, 19);

            // A pay area with zero credits is written as an all-zero word, which the readers treat
            // as disabled.
            if (cardData.payArea1Credits > 0)
            {
                // Credits sit in byte 0 and the date in bytes 1 to 3. A missing expiry date is
                // stored as 0xFF in all three date bytes.
                tmpWord[0] = cardData.payArea1Credits;
                if (!cardData.payArea1ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea1ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 24);

            // Pay areas 2 to 8 follow the same layout in words 25 to 31.
            if (cardData.payArea2Credits > 0)
            {
                tmpWord[0] = cardData.payArea2Credits;
                if (!cardData.payArea2ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea2ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 25);

            if (cardData.payArea3Credits > 0)
            {
                tmpWord[0] = cardData.payArea3Credits;
                if (!cardData.payArea3ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea3ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 26);

            if (cardData.payArea4Credits > 0)
            {
                tmpWord[0] = cardData.payArea4Credits;
                if (!cardData.payArea4ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea4ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 27);

            if (cardData.payArea5Credits > 0)
            {
                tmpWord[0] = cardData.payArea5Credits;
                if (!cardData.payArea5ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea5ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 28);

            if (cardData.payArea6Credits > 0)
            {
                tmpWord[0] = cardData.payArea6Credits;
                if (!cardData.payArea6ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea6ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 29);

            if (cardData.payArea7Credits > 0)
            {
                tmpWord[0] = cardData.payArea7Credits;
                if (!cardData.payArea7ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea7ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 30);

            if (cardData.payArea8Credits > 0)
            {
                tmpWord[0] = cardData.payArea8Credits;
                if (!cardData.payArea8ValidityTo.Equals(DateTime.MinValue))
                {
                    Byte[] data = SelravanRawMap.FormatDateTime(cardData.payArea8ValidityTo);
                    tmpWord[1] = data[2];
                    tmpWord[2] = data[1];
                    tmpWord[3] = data[0];
                }
                else
                {
                    tmpWord[1] = 0xff;
                    tmpWord[2] = 0xff;
                    tmpWord[3] = 0xff;
                }
            }
            else
            {
                tmpWord[0] = 0x00;
                tmpWord[1] = 0x00;
                tmpWord[2] = 0x00;
                tmpWord[3] = 0x00;
            }
            localMap.setBytesInside32BitWord(tmpWord, 31);

            // The result only means the write was handed to the queue step. It does not mean the
            // card was written.
            return writeWholeCardRawMap(localMap);
        }

        /// <summary>
        /// Only queues the write and always returns true. The actual result arrives later as a
        /// CommandWriteWholeCard event.
        /// </summary>
        public Boolean writeWholeCardRawMap(SelravanRawMap rawMap)
        {
            // Events are suspended only while the command is queued and are enabled again before
            // it runs, so the write's events are raised as usual.
            this.bEventHandlerSuspended = true;
            // The map's words array is passed by reference. Changes to that map before the polling
            // thread runs change what is written.
            SelravanSerialCommand cmd2 = new SelravanSerialCommand(SelravanCommandType.CommandWriteWholeCard, new Object[]{rawMap.words});
            this.addSingleCommandInQueue(cmd2);
            this.bEventHandlerSuspended = false;
            return true;
        }
    }
}
