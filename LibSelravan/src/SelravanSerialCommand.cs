/*
 * Defines the kinds of work a serial worker thread handles, the object that carries one request
 * with its arguments and I/O outcome, and a plain container for decoded card fields. A caller
 * builds a SelravanSerialCommand from a SelravanCommandType and an argument array; the same enum
 * type is what CommandCompletedEventHandler reports back, next to the operation result and any
 * data. SelravanCardData holds one value per card field together with a raw word map, and its
 * setters only assign.
 */
using System;
using System.Collections.Concurrent;

namespace LibSelravan
{
    /// <summary>
    /// Indica il tipo di funzione da invocare nel serial thread
    /// </summary>
    public enum SelravanCommandType
    {
        /// <summary>
        /// Only the first five members have explicit values; every later member counts on from 4,
        /// so EventCardRemoved is 5 and CommandReadPlantCode is 6. Inserting or reordering a member
        /// shifts the number of every member after it.
        /// </summary>
        EventPortOpened = 0,
        EventThreadStarted = 1,
        EventPortClosed = 2,
        EventThreadStopped = 3,
        EventCardPresent = 4,
        EventCardRemoved,

        CommandReadPlantCode,
        CommandReadSubPlantCode,
        CommandReadFloorNumber,
        CommandReadUniqueRoomCode,
        CommandReadGuestNumber,
        CommandReadCardType,
        CommandReadByte,
        CommandReadWord,
        CommandReadDSN,
        CommandReadValidityStart,
        CommandReadValidityEnd,
        CommandReadMasterCommonArea,
        CommandReadMasterPayArea,
        CommandReadServiceSubplantsAbilBitmap,
        CommandReadServiceFloorsAbilBitmap,
        CommandReadCommonAreasAbilBitmap,
        CommandReadServiceServiceRoomsAbilBitmap,
        CommandReadWholeCard,
        CommandReadPayAreaData,
        CommandReadSelravanFirmwareVersion,
        CommandReadMap,

        CommandWriteValidityStart,
        CommandWriteValidityEnd,
        CommandWriteCardType,
        CommandWriteGuestNumber,
        CommandWritePlantCode,
        CommandWriteSubPlantCode,
        CommandWriteUniqueRoomCode,
        CommandWriteFloorNumber,
        CommandWriteRoomNumber,
        CommandWriteWord,
        CommandWriteWholeCard,
        CommandWriteMasterCommonArea,
        CommandWriteMasterPayArea,
        CommandWriteServiceSubplantsAbilBitmap,
        CommandWriteServiceFloorsAbilBitmap,
        CommandWriteCommonAreasAbilBitmap,
        /// <summary>
        /// Members appended after this one take the next numbers and leave all earlier values
        /// unchanged, unlike an insertion in the middle.
        /// </summary>
        CommandWritePayAreaData

    }

    /// <summary>
    /// Rappresenta un comando che il serial thread deve eseguire
    /// </summary>
    public class SelravanSerialCommand
    {
        /// <summary>
        /// Tipo della funzione da eseguire
        /// </summary>
        public SelravanCommandType cmdType;

        /// <summary>
        /// Parametri che saranno passati alla funzione invocata
        /// </summary>
        public object[] args;

        /// <summary>
        /// Risultato ottenuto dall'invocazione del comando. VA INTESO COME RISULTATO DI OPERAZIONE DI I/O SUL LETTORE!! NON 
        /// CONFONDERE CON I RISULTATI DEI DATI!!!
        /// </summary>
        public object returnVal;

        /// <summary>
        /// Costruisce un nuovo comando da eseguire
        /// </summary>
        /// <param name="tipo">Tipo di comando da eseguire</param>
        /// <param name="parametro">Array di parametri</param>
        public SelravanSerialCommand(SelravanCommandType tipo, object[] parametro)
        {
            // Stores the caller's array reference itself, so later changes to that array are
            // visible through args; returnVal stays null until something assigns it.
            cmdType = tipo;
            args = parametro;
        }


    }

    /// <summary>
    /// Plain field container: nothing in this class reads or writes rawMap, so the typed fields and
    /// the raw words are not kept in step automatically.
    /// </summary>
    public class SelravanCardData
    {
        /// <summary>
        /// Not created by this class, so it is null until a caller assigns it.
        /// </summary>
        public SelravanRawMap rawMap;
        public UInt16 plantCode;
        public byte subPlantCode;
        public byte floorNumber;
        public UInt16 uniqueRoomCode;
        public byte roomNumber;
        public UInt16 guestNumber;
        public byte cardType;
        /// <summary>
        /// Validity start and end default explicitly to DateTime.MinValue, the same value
        /// ParserDateTime returns for an absent or invalid date; the pay-area dates below get that
        /// value implicitly as the default of DateTime.
        /// </summary>
        public DateTime cardValidityFrom = DateTime.MinValue;
        public DateTime cardValidityTo = DateTime.MinValue;
        public Int32 cardSerialNumber;
        public byte serviceSubPlantsAbilBitmap;
        public UInt16 serviceFloorsAbilBitmap;
        public UInt64 commonAreasAbilBitmap;
        /// <summary>
        /// Eight pay areas follow, each a validity end plus a one-byte credit count, so credits
        /// range from 0 to 255.
        /// </summary>
        public DateTime payArea1ValidityTo;
        public byte payArea1Credits;
        public DateTime payArea2ValidityTo;
        public byte payArea2Credits;
        public DateTime payArea3ValidityTo;
        public byte payArea3Credits;
        public DateTime payArea4ValidityTo;
        public byte payArea4Credits;
        public DateTime payArea5ValidityTo;
        public byte payArea5Credits;
        public DateTime payArea6ValidityTo;
        public byte payArea6Credits;
        public DateTime payArea7ValidityTo;
        public byte payArea7Credits;
        public DateTime payArea8ValidityTo;
        public byte payArea8Credits;
        public byte masterCommonAreaConfigured;
        public byte masterPayAreaConfigured;
        public UInt16 zonesBitmap;
        public Int64 casbmp;
        public Int64 anteRoomsBmp;
        public UInt16 referredZoneRooms;
        public UInt32 indirectRoom1;
        public UInt32 indirectRoom2;
        public UInt32 indirectRoom3;
        public UInt32 indirectRoom4;
        public UInt64 gnFidelio;
        public UInt32 timeRestriction;
        public byte dayRestriction;
        public byte accesMode;

        /// <summary>
        /// Every setter in this class assigns its argument without any range check and returns
        /// false in all cases, so the return value carries no success information.
        /// </summary>
        public bool setPlantCode(UInt16 plantCode)
        {
            this.plantCode = plantCode;
            return false;
        }
        public bool setSubPlantCode(byte subPlantCode)
        {
            this.subPlantCode = subPlantCode;
            return false;
        }
        public bool setFloorNumber(byte floorNumber)
        {
            this.floorNumber = floorNumber;
            return false;
        }
        public bool setRoomNumber(byte roomNumber)
        {
            this.roomNumber = roomNumber;
            return false;
        }
        public bool setGuestNumber(UInt16 guestNumber)
        {
            this.guestNumber = guestNumber;
            return false;
        }
        public bool setCardType(byte cardType)
        {
            this.cardType = cardType;
            return false;
        }
        public bool setServiceSubPlantsAbilBitmap(byte serviceSubPlantsAbilBitmap)
        {
            this.serviceSubPlantsAbilBitmap = serviceSubPlantsAbilBitmap;
            return false;
        }
        public bool setServiceFloorsAbilBitmap(UInt16 serviceFloorsAbilBitmap)
        {
            this.serviceFloorsAbilBitmap = serviceFloorsAbilBitmap;
            return false;
        }
        public bool setCommonAreasAbilBitmap(UInt64 commonAreasAbilBitmap)
        {
            this.commonAreasAbilBitmap = commonAreasAbilBitmap;
            return false;
        }
        /// <summary>
        /// Stores the DateTime as given, without BCD conversion, so the field can hold dates that
        /// toBCD cannot represent in two digits, such as years outside 2000 to 2099.
        /// </summary>
        public bool setCardValidityFrom(DateTime cardValidityFrom)
        {
            this.cardValidityFrom = cardValidityFrom;
            return false;
        }
        public bool setCardValidityTo(DateTime cardValidityTo)
        {
            this.cardValidityTo = cardValidityTo;
            return false;
        }
        /// <summary>
        /// Pay-area setters come in pairs per area, one for the validity end and one for credits;
        /// areas 1 to 8 map one-to-one onto the payAreaN fields.
        /// </summary>
        public bool setPayArea1ValidityTo(DateTime payArea1ValidityTo)
        {
            this.payArea1ValidityTo = payArea1ValidityTo;
            return false;
        }
        public bool setPayArea1Credits(byte payArea1Credits)
        {
            this.payArea1Credits = payArea1Credits;
            return false;
        }
        public bool setPayArea2ValidityTo(DateTime payArea2ValidityTo)
        {
            this.payArea2ValidityTo = payArea2ValidityTo;
            return false;
        }
        public bool setPayArea2Credits(byte payArea2Credits)
        {
            this.payArea2Credits = payArea2Credits;
            return false;
        }
        public bool setPayArea3ValidityTo(DateTime payArea3ValidityTo)
        {
            this.payArea3ValidityTo = payArea3ValidityTo;
            return false;
        }
        public bool setPayArea3Credits(byte payArea3Credits)
        {
            this.payArea3Credits = payArea3Credits;
            return false;
        }
        public bool setPayArea4ValidityTo(DateTime payArea4ValidityTo)
        {
            this.payArea4ValidityTo = payArea4ValidityTo;
            return false;
        }
        public bool setPayArea4Credits(byte payArea4Credits)
        {
            this.payArea4Credits = payArea4Credits;
            return false;
        }
        public bool setPayArea5ValidityTo(DateTime payArea5ValidityTo)
        {
            this.payArea5ValidityTo = payArea5ValidityTo;
            return false;
        }
        public bool setPayArea5Credits(byte payArea5Credits)
        {
            this.payArea5Credits = payArea5Credits;
            return false;
        }
        public bool setPayArea6ValidityTo(DateTime payArea6ValidityTo)
        {
            this.payArea6ValidityTo = payArea6ValidityTo;
            return false;
        }
        public bool setPayArea6Credits(byte payArea6Credits)
        {
            this.payArea6Credits = payArea6Credits;
            return false;
        }
        public bool setPayArea7ValidityTo(DateTime payArea7ValidityTo)
        {
            this.payArea7ValidityTo = payArea7ValidityTo;
            return false;
        }
        public bool setPayArea7Credits(byte payArea7Credits)
        {
            this.payArea7Credits = payArea7Credits;
            return false;
        }
        public bool setPayArea8ValidityTo(DateTime payArea8ValidityTo)
        {
            this.payArea8ValidityTo = payArea8ValidityTo;
            return false;
        }
        public bool setPayArea8Credits(byte payArea8Credits)
        {
            this.payArea8Credits = payArea8Credits;
            return false;
        }
        /// <summary>
        /// Stored unchanged; any byte value from 0 to 255 is accepted, as for
        /// masterPayAreaConfigured below.
        /// </summary>
        public bool setMasterCommonAreaConfigured(byte masterCommonAreaConfigured)
        {
            this.masterCommonAreaConfigured = masterCommonAreaConfigured;
            return false;
        }
        public bool setMasterPayAreaConfigured(byte masterPayAreaConfigured)
        {
            this.masterPayAreaConfigured = masterPayAreaConfigured;
            return false;
        }
    }   
}
