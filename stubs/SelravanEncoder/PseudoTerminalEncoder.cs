// Stand-in for the Selravan card encoder, a device that cannot be had here: it answers the
// encoder's serial protocol, as LibSelravan speaks it, on a pseudo-terminal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LibSelravan;

namespace SelravanEncoder
{
    /// <summary>
    /// A card encoder on a pseudo-terminal whose slave is linked at a given path, holding one card
    /// of 136 bytes (34 words, least significant byte first) and its presence on the reader.
    /// </summary>
    public class PseudoTerminalEncoder : IDisposable
    {
        public const int CARD_BYTES = 136;
        private const byte STX = 0x02, ETX = 0x03, ESC = 0x1B, ACK = 0x06, NAK = 0x15;

        public readonly byte[] card = new byte[CARD_BYTES];
        public volatile bool cardPresent = true;
        public byte firmwareVersion = 0x21;
        public readonly string slaveName;
        /// <summary>
        /// Told of each frame answered, as "request -> reply" in hex.
        /// </summary>
        public Action<string> frameLog = null;

        private readonly string linkPath;
        private readonly int masterFd;
        private readonly int slaveFd;
        private readonly Thread serveThread;
        private volatile bool stopped = false;

        public PseudoTerminalEncoder(string linkPath)
        {
            this.linkPath = linkPath;
            masterFd = posix_openpt(O_RDWR | O_NOCTTY);
            if (masterFd < 0 || grantpt(masterFd) != 0 || unlockpt(masterFd) != 0)
            {
                throw new IOException("Cannot open a pseudo-terminal (errno " + Marshal.GetLastWin32Error() + ")");
            }
            slaveName = Marshal.PtrToStringAnsi(ptsname(masterFd));
            // The slave stays open here too, so that the master reads nothing but data while no
            // program holds the port; raw, as a serial line.
            slaveFd = open(slaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slaveFd, termios);
            cfmakeraw(termios);
            tcsetattr(slaveFd, 0, termios);
            unlink(linkPath);
            if (symlink(slaveName, linkPath) != 0)
            {
                throw new IOException("Cannot link " + slaveName + " at " + linkPath + " (errno " + Marshal.GetLastWin32Error() + ")");
            }
            serveThread = new Thread(serve) { IsBackground = true };
            serveThread.Start();
        }

        /// <summary>
        /// Reads a card file: 34 lines of 8 hex digits, word 0 first.
        /// </summary>
        public static uint[] readCardFile(string path)
        {
            uint[] words = File.ReadAllLines(path).Where(l => l.Trim() != "").Select(l => Convert.ToUInt32(l.Trim(), 16)).ToArray();
            if (words.Length != CARD_BYTES / 4)
            {
                throw new InvalidDataException(path + " holds " + words.Length + " words, not " + CARD_BYTES / 4);
            }
            return words;
        }

        public uint getWord(int number)
        {
            lock (card)
            {
                return BitConverter.ToUInt32(card, number * 4);
            }
        }

        public void setWords(uint[] words)
        {
            lock (card)
            {
                for (int i = 0; i < words.Length; i++)
                {
                    Array.Copy(BitConverter.GetBytes(words[i]), 0, card, i * 4, 4);
                }
            }
        }

        public void Dispose()
        {
            stopped = true;
            serveThread.Join();
            unlink(linkPath);
            close(slaveFd);
            close(masterFd);
        }

        private void serve()
        {
            byte[] buffer = new byte[512];
            // The bytes of the frame being received, as sent: each token is one byte, or ESC and
            // the byte it escapes.
            List<byte[]> tokens = null;
            bool escaped = false;
            PollFd pollFd = new PollFd { fd = masterFd, events = POLLIN };
            while (!stopped)
            {
                if (poll(ref pollFd, 1, 100) <= 0)
                {
                    continue;
                }
                int count = (int)read(masterFd, buffer, (UIntPtr)buffer.Length);
                for (int i = 0; i < count; i++)
                {
                    byte b = buffer[i];
                    if (escaped)
                    {
                        escaped = false;
                        if (tokens != null)
                        {
                            tokens.Add(new byte[] { ESC, b });
                        }
                    }
                    else if (b == ESC)
                    {
                        escaped = true;
                    }
                    else if (b == STX)
                    {
                        tokens = new List<byte[]>();
                    }
                    else if (b == ETX && tokens != null)
                    {
                        answer(tokens);
                        tokens = null;
                    }
                    else if (tokens != null)
                    {
                        tokens.Add(new byte[] { b });
                    }
                }
            }
        }

        private void answer(List<byte[]> tokens)
        {
            byte[] reply;
            List<byte> escapedBody = tokens.Take(tokens.Count - 1).SelectMany(t => t).ToList();
            if (tokens.Count < 2 || SelravanCRCGenerator.CCITT8(escapedBody) != tokens[tokens.Count - 1].Last())
            {
                reply = frame(NAK, null);
            }
            else
            {
                byte[] values = tokens.Take(tokens.Count - 1).Select(t => t.Last()).ToArray();
                reply = execute(values[0], values.Skip(1).ToArray());
            }
            write(masterFd, reply, (UIntPtr)reply.Length);
            if (frameLog != null)
            {
                frameLog(hex(new[] { new byte[] { STX } }.Concat(tokens).SelectMany(t => t).Concat(new[] { ETX })) + " -> " + hex(reply));
            }
        }

        /// <summary>
        /// The reply to one command: presence and firmware version always, the card's memory only
        /// while a card is on the reader, NAK for anything else.
        /// </summary>
        private byte[] execute(byte command, byte[] parameters)
        {
            if (command == 0x16 && parameters.Length == 0)
            {
                return frame(ACK, new byte[] { (byte)(cardPresent ? 0x00 : 0x01) });
            }
            if (command == 0x0C && parameters.Length == 0)
            {
                return frame(ACK, new byte[] { firmwareVersion });
            }
            if (!cardPresent)
            {
                return frame(NAK, null);
            }
            lock (card)
            {
                int address = parameters.Length > 0 ? parameters[0] : 0;
                switch (command)
                {
                    case 0x01:
                        if (parameters.Length == 1 && address < CARD_BYTES)
                        {
                            return frame(ACK, new byte[] { card[address] });
                        }
                        break;
                    case 0x03:
                        if (parameters.Length == 2 && address < CARD_BYTES)
                        {
                            card[address] = parameters[1];
                            return frame(ACK, new byte[0]);
                        }
                        break;
                    case 0x11:
                        if (parameters.Length == 1 && address + 4 <= CARD_BYTES)
                        {
                            return frame(ACK, card.Skip(address).Take(4).ToArray());
                        }
                        break;
                    case 0x13:
                        if (parameters.Length == 5 && address + 4 <= CARD_BYTES)
                        {
                            Array.Copy(parameters, 1, card, address, 4);
                            return frame(ACK, new byte[0]);
                        }
                        break;
                    case 0x14:
                        if (parameters.Length == 0)
                        {
                            // Four frames, each numbered and holding a quarter of the card.
                            List<byte> frames = new List<byte>();
                            for (int n = 0; n < 4; n++)
                            {
                                frames.AddRange(frame(ACK, new[] { (byte)(n + 1) }.Concat(card.Skip(n * 34).Take(34)).ToArray()));
                            }
                            return frames.ToArray();
                        }
                        break;
                }
            }
            return frame(NAK, null);
        }

        /// <summary>
        /// STX, the escaped ACK/NAK and data, their escaped CCITT8, ETX.
        /// </summary>
        private static byte[] frame(byte ackOrNak, byte[] data)
        {
            List<byte> body = escape(new[] { ackOrNak }.Concat(data ?? new byte[0]));
            List<byte> reply = new List<byte> { STX };
            reply.AddRange(body);
            reply.AddRange(escape(new[] { SelravanCRCGenerator.CCITT8(body) }));
            reply.Add(ETX);
            return reply.ToArray();
        }

        private static List<byte> escape(IEnumerable<byte> bytes)
        {
            List<byte> escaped = new List<byte>();
            foreach (byte b in bytes)
            {
                if (b == STX || b == ETX || b == ESC)
                {
                    escaped.Add(ESC);
                }
                escaped.Add(b);
            }
            return escaped;
        }

        private static string hex(IEnumerable<byte> bytes)
        {
            return string.Join("|", bytes.Select(b => b.ToString("X2")));
        }

        private const int O_RDWR = 0x0002, O_NOCTTY = 0x0100;
        private const short POLLIN = 0x0001;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string linkPath);
        [DllImport("libc")] private static extern int unlink(string path);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);
    }
}
