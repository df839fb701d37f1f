using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LibSelravan;
using SelravanEncoder;
using Xunit;

namespace Selravan.Tests
{
    /// <summary>
    /// One event raised by the serial manager.
    /// </summary>
    public class ManagerEvent
    {
        public SelravanCommandType type;
        public int result;
        public object data;
        public string message;
    }

    /// <summary>
    /// The encoder stand-in holding the sample guest card, and a SelravanSerialManager started on
    /// its link, whose events are recorded.
    /// </summary>
    public class CardOnReader : IDisposable
    {
        public static readonly string sampleCardFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guest-card.txt");

        public readonly PseudoTerminalEncoder encoder;
        public readonly SelravanSerialManager manager;
        public readonly string link = Path.Combine(Path.GetTempPath(), "selravan-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<ManagerEvent> events = new List<ManagerEvent>();

        public CardOnReader(bool cardPresent = true)
        {
            encoder = new PseudoTerminalEncoder(link);
            encoder.setWords(PseudoTerminalEncoder.readCardFile(sampleCardFile));
            encoder.cardPresent = cardPresent;
            manager = new SelravanSerialManager(link, 115200, 8, 'N', 1);
            manager.addEventHandler(record);
            manager.start();
            Assert.True(manager.getStatus(), "the manager did not open " + link);
            if (cardPresent)
            {
                waitFor(e => e.type == SelravanCommandType.CommandReadWholeCard && e.result == 1);
            }
        }

        private void record(SelravanCommandType commandType, object operationResult, object dataResult, string message)
        {
            lock (events)
            {
                events.Add(new ManagerEvent { type = commandType, result = (int)operationResult, data = dataResult, message = message });
            }
        }

        /// <summary>
        /// Forgets the events recorded so far.
        /// </summary>
        public void clear()
        {
            lock (events)
            {
                events.Clear();
            }
        }

        /// <summary>
        /// The first recorded event that matches, waiting for it up to the timeout (null then).
        /// </summary>
        public ManagerEvent find(Func<ManagerEvent, bool> match, int timeoutMilliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            do
            {
                lock (events)
                {
                    ManagerEvent found = events.FirstOrDefault(match);
                    if (found != null)
                    {
                        return found;
                    }
                }
                Thread.Sleep(20);
            }
            while (DateTime.Now < end);
            return null;
        }

        public ManagerEvent waitFor(Func<ManagerEvent, bool> match)
        {
            ManagerEvent found = find(match, 8000);
            Assert.True(found != null, "expected event not raised");
            return found;
        }

        /// <summary>
        /// Waits until the stand-in's card word holds the value (the queued writes run on the
        /// manager's polling thread), then compares.
        /// </summary>
        public void assertWord(int number, uint expected)
        {
            DateTime end = DateTime.Now.AddSeconds(8);
            while (encoder.getWord(number) != expected && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            Assert.Equal(expected.ToString("X8"), encoder.getWord(number).ToString("X8"));
        }

        public void Dispose()
        {
            manager.stop();
            encoder.Dispose();
        }
    }
}
