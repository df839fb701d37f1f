using System;
using System.Linq;
using LibSelravan;
using Xunit;

namespace Selravan.Tests
{
    /// <summary>
    /// The serial jobs, each through a SelravanSerialManager started on the encoder stand-in that
    /// holds the sample guest card (stubs/SelravanEncoder/guest-card.txt).
    /// </summary>
    public class SerialManagerTests
    {
        [Fact]
        public void CardPutOnTheReaderIsSeenAndReadWhole()
        {
            // Starting with no card and waiting for the removal event puts the manager in the
            // no-card state before the card is put on.
            using (CardOnReader r = new CardOnReader(cardPresent: false))
            {
                r.waitFor(e => e.type == SelravanCommandType.EventCardRemoved);
                Assert.False(r.manager.isCardPresent());
                // A field read asked for as the card is seen runs before the first whole-card read.
                r.manager.addEventHandler((type, result, data, message) => { if (type == SelravanCommandType.EventCardPresent) r.manager.readCardPlantCode(); });

                r.encoder.cardPresent = true;

                r.waitFor(e => e.type == SelravanCommandType.EventCardPresent);
                r.waitFor(e => e.result == 1 && e.message == "CARD PLANT CODE   : 2A51");
                SelravanCardData card = (SelravanCardData)r.waitFor(e => e.type == SelravanCommandType.CommandReadWholeCard && e.result == 1).data;
                Assert.True(r.manager.isCardPresent());
                Assert.Equal(0x0012ABCD, card.cardSerialNumber);
                Assert.Equal((int)SelravanSerialManager.cardType.GUEST, card.cardType);
                Assert.Equal(0x2A51, card.plantCode);
                Assert.Equal(new[] { 1, 2, 5 }, new[] { card.subPlantCode, card.floorNumber, card.roomNumber }.Select(b => (int)b));
                Assert.Equal(0x0104, card.uniqueRoomCode);
                Assert.Equal(7, card.guestNumber);
                Assert.Equal(new DateTime(2026, 12, 14), card.cardValidityFrom);
                Assert.Equal(new DateTime(2026, 12, 31, 12, 0, 0), card.cardValidityTo);
                Assert.Equal(5UL, card.commonAreasAbilBitmap);
                Assert.Equal(10, card.payArea1Credits);
                Assert.Equal(new DateTime(2026, 12, 31, 23, 0, 0), card.payArea1ValidityTo);
                Assert.Equal(0, card.payArea2Credits);
            }
        }

        [Fact]
        public void ReadingFieldsGivesTheCardsValues()
        {
            using (CardOnReader r = new CardOnReader())
            {
                SelravanCardData info = r.manager.getCardInfo();
                // The reads fill the object getCardInfo hands back, so zeroing these fields first
                // shows each value came from a read.
                info.plantCode = 0;
                info.guestNumber = 0;
                info.floorNumber = 0;

                r.manager.readCardPlantCode();
                r.waitFor(e => e.result == 1 && e.message == "CARD PLANT CODE   : 2A51");
                r.manager.readGuestNumber();
                r.waitFor(e => e.result == 1 && e.message == "CARD GUEST NUMBER : 0007");
                r.manager.readCardType();
                r.waitFor(e => e.result == 1 && e.message == "CARD TYPE         : GUEST");
                r.manager.readCardSerialNumber();
                r.waitFor(e => e.type == SelravanCommandType.CommandReadDSN && e.message == "CARD NUMBER       : 0012ABCD");
                r.manager.readCardValidity();
                r.waitFor(e => e.type == SelravanCommandType.CommandReadValidityEnd && e.result == 1);
                r.manager.readFloorNumber();
                r.waitFor(e => e.type == SelravanCommandType.CommandReadFloorNumber && e.message == "CARD FLOOR NUMBER : 0002");

                Assert.Equal(0x2A51, info.plantCode);
                Assert.Equal(7, info.guestNumber);
                Assert.Equal(1, info.cardType);
                Assert.Equal(0x0012ABCD, info.cardSerialNumber);
                Assert.Equal(new DateTime(2026, 12, 14), info.cardValidityFrom);
                Assert.Equal(new DateTime(2026, 12, 31, 12, 0, 0), info.cardValidityTo);
                Assert.Equal(2, info.floorNumber);
            }
        }

        [Fact]
        public void SteppingFieldsChangesTheCardsMemory()
        {
            using (CardOnReader r = new CardOnReader())
            {
                r.manager.incrementGuestNumber();
                // The guest number steps from 7 to 8; the top byte of word 4 holds card type 1 and
                // is left alone.
                r.assertWord(4, 0x01000008);
                r.manager.decrementPlantCode();
                // Word 3 holds the room code in its high half and the plant code in its low half,
                // so 0x2A51 stepped down gives 0x2A50.
                r.assertWord(3, 0x01042A50);
                // Room code: room in bits 0-6, floor in bits 8-11, subplant in bits 12-14.
                r.manager.incrementRoomNumber();
                r.assertWord(3, 0x01052A50);
                r.manager.incrementFloorNumber();
                r.assertWord(3, 0x02052A50);
                r.manager.incrementSubPlantCode();
                r.assertWord(3, 0x12052A50);

                // Byte 19 is the top byte of word 4, the card type; stepping type 8 gives back 1,
                // so the type wraps.
                r.encoder.card[19] = 8;
                r.manager.incrementCardType();
                r.assertWord(4, 0x01000008);
                r.waitFor(e => e.type == SelravanCommandType.CommandWriteCardType && e.result == 1 && e.message == "NEW CARD TYPE  : 1");

                // Common areas: low 32 bits in word 18, high 32 bits in word 19.
                r.encoder.card[0x4A] = 0x01;
                r.manager.changeCommonAreasAbilBitmap();
                r.assertWord(18, 0x00010006);
                r.manager.writeCommonAreasAbilBitmap(0x0000000300000005UL);
                r.assertWord(19, 0x00000003);
                r.assertWord(18, 0x00000005);
                r.waitFor(e => e.type == SelravanCommandType.CommandWriteCommonAreasAbilBitmap && e.result == 1 && (ulong)e.data == 0x0000000300000005UL);

                // Pay area: credits in the lowest byte, then day, month and year.
                r.manager.writePayAreaData(2, true, new DateTime(2027, 1, 31), 4);
                // The date bytes read as decimal digits: day 31 is 0x31 and year 27 is 0x27.
                r.assertWord(25, 0x27013104);

                // The card leaves the reader between the two bytes of a guest-number write.
                r.encoder.frameLog = frame => { if (frame.StartsWith("02|1B|03|11")) r.encoder.cardPresent = false; };
                // Clearing the events first keeps the earlier successful write events from
                // matching.
                r.clear();
                r.manager.writeGuestNumber(9);
                // A write interrupted by the card leaving reports result 0.
                Assert.Equal(0, r.waitFor(e => e.type == SelravanCommandType.CommandWriteGuestNumber).result);
            }
        }

        [Fact]
        public void CardWrittenWordByWordIsVerifiedByAReRead()
        {
            using (CardOnReader r = new CardOnReader())
            {
                SelravanCardData info = r.manager.getCardInfo();
                info.guestNumber = 8;

                Assert.True(r.manager.internalCommandWriteCard(info));
                Assert.Equal(0x00000008u, r.encoder.getWord(4));
            }
        }

        [Fact]
        public void CardTakenOffDuringADirectWriteLetsPollingResume()
        {
            using (CardOnReader r = new CardOnReader())
            {
                SelravanCardData info = r.manager.getCardInfo();
                info.guestNumber = 8;
                // The card leaves the reader once it has been read, before any word is written.
                r.encoder.frameLog = frame => { if (frame.StartsWith("02|14")) r.encoder.cardPresent = false; };
                r.clear();

                // The direct write fails, and polling must start again so that the removal is
                // still reported.
                Assert.False(r.manager.internalCommandNewWriteCard(info));
                r.waitFor(e => e.type == SelravanCommandType.EventCardRemoved);
            }
        }

        [Fact]
        public void WholeCardReadRetriedAfterARefusalKeepsItsLastBytes()
        {
            using (CardOnReader r = new CardOnReader())
            {
                r.encoder.card[135] = 0x5A;
                // Polling is paused so the poll thread cannot take the replies meant for this
                // read.
                r.manager.pauseOrResumeThread();
                Servers.waitUntil(() => r.manager.pollstopped);
                // The first attempt is refused; its reply stays in front of the retry's four frames.
                r.encoder.cardPresent = false;
                r.encoder.frameLog = frame => { if (frame.StartsWith("02|14")) r.encoder.cardPresent = true; };

                SelravanRawMap map = r.manager.newreadWholeCard();
                // Word 32 holds the serial number, and word 33 carries the planted byte 135 in its
                // top byte.
                Assert.Equal(0x0012ABCDu, map.words[32]);
                Assert.Equal(0x5A000000u, map.words[33]);
            }
        }

        [Fact]
        public void MemoryDumpsGiveTheCardsBytes()
        {
            using (CardOnReader r = new CardOnReader())
            {
                // Bytes 0x0C to 0x13 are words 3 and 4. Byte dumps start each line with a bar, and
                // word dumps do not.
                r.manager.readMemoryMapByBytes(0x0C, 0x13);
                Assert.Equal("|51|2A|04|01\r\n|07|00|00|01\r\n", r.waitFor(e => e.type == SelravanCommandType.CommandReadMap).message);

                r.clear();
                r.manager.readMemoryMapByWords(3, 4);
                Assert.Equal("51|2A|04|01\r\n07|00|00|01\r\n", r.waitFor(e => e.type == SelravanCommandType.CommandReadMap).message);
            }
        }

        [Fact]
        public void WholeCardWritesLeaveWords3To31AsMapped()
        {
            using (CardOnReader r = new CardOnReader())
            {
                SelravanRawMap map = new SelravanRawMap();
                for (int i = 0; i < 34; i++)
                {
                    map.words[i] = 0x11110000u + (uint)i;
                }
                r.manager.writeWholeCardRawMap(map);
                r.waitFor(e => e.type == SelravanCommandType.CommandWriteWholeCard && e.result == 1);
                // Words 0 to 2 are never written and stay zero, and word 32 keeps the card's
                // serial number.
                Assert.Equal(new uint[] { 0, 0, 0 }, Enumerable.Range(0, 3).Select(r.encoder.getWord));
                Assert.Equal(map.words.Skip(3).Take(29), Enumerable.Range(3, 29).Select(r.encoder.getWord));
                Assert.Equal(0x0012ABCDu, r.encoder.getWord(32));

                r.clear();
                SelravanCardData card = new SelravanCardData();
                card.setPlantCode(0x1234);
                card.setRoomNumber(9);
                card.setFloorNumber(3);
                card.setSubPlantCode(2);
                card.setGuestNumber(0x0042);
                card.setCardType(1);
                card.setCardValidityFrom(new DateTime(2027, 1, 2));
                card.setCardValidityTo(new DateTime(2027, 1, 5, 10, 0, 0));
                card.setServiceFloorsAbilBitmap(0x0003);
                card.setCommonAreasAbilBitmap(0x0000000100000002UL);
                card.setPayArea1Credits(4);
                card.setPayArea1ValidityTo(new DateTime(2027, 1, 31));
                r.manager.writeWholeCard(card);
                r.waitFor(e => e.type == SelravanCommandType.CommandWriteWholeCard && e.result == 1);

                // Entry i stands for word i + 3, and entries left unset must be zero.
                uint[] expected = new uint[29];
                expected[0] = 0x12081234;
                expected[1] = 0x01000042;
                // Word 5 is the end date as year, month, day and hour, with hour 10 in the lowest
                // byte.
                expected[2] = 0x27010510;
                // Word 6 is the start date as year, month and day, with 0xFF below it.
                expected[3] = 0x270102FF;
                expected[4] = 0x0000FF00;
                expected[5] = 0xFFFFFFFF;
                expected[10] = 0x00000003;
                expected[15] = 0x00000002;
                expected[16] = 0x00000001;
                expected[21] = 0x27013104;
                Assert.Equal(expected.Select(w => w.ToString("X8")), Enumerable.Range(3, 29).Select(i => r.encoder.getWord(i).ToString("X8")));
            }
        }

        [Fact]
        public void ValidityStartIsReadAndMovedAfterAWholeCardWrite()
        {
            using (CardOnReader r = new CardOnReader())
            {
                // The whole-card write puts 0xFF below the start date, in the lowest byte of word 6.
                r.manager.writeWholeCard(r.manager.getCardInfo());
                r.waitFor(e => e.type == SelravanCommandType.CommandWriteWholeCard && e.result == 1);
                // Start date year 26, month 12, day 14, with the 0xFF byte below it.
                r.assertWord(6, 0x261214FF);

                r.clear();
                r.manager.readCardValidity();
                r.waitFor(e => e.type == SelravanCommandType.CommandReadValidityEnd && e.result == 1);
                // The 0xFF byte does not affect the start date that is read back.
                Assert.Equal(new DateTime(2026, 12, 14), r.manager.getCardInfo().cardValidityFrom);

                r.manager.changeCardValidity();
                // The change moves both dates one day on. The end rolls over into the next year
                // and month, the start goes from 14 to 15, and the 0xFF byte becomes 0x00.
                r.assertWord(5, 0x27010112);
                r.assertWord(6, 0x26121500);
            }
        }

        [Fact]
        public void CardTakenOffIsReportedAndCommandsAreThenDropped()
        {
            using (CardOnReader r = new CardOnReader())
            {
                r.encoder.cardPresent = false;

                r.waitFor(e => e.type == SelravanCommandType.EventCardRemoved && e.message == "CARD REMOVED");
                Assert.False(r.manager.isCardPresent());
                // Removing the card clears the card data.
                Assert.Equal(0, r.manager.getCardInfo().plantCode);

                r.clear();
                r.manager.readCardPlantCode();
                // With no card, the read is dropped and no reply comes within the 1500 wait.
                Assert.Null(r.find(e => e.type == SelravanCommandType.CommandReadPlantCode, 1500));
            }
        }
    }
}
