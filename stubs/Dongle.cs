// Stand-in for the USB host dongle and the SubGiga I/O base boards that it
// reaches by radio, compiled only in the Stubs build. It models one desk in
// memory: the dongle and three boards, two on channel 4 and one on channel 9.
// Its frames and commands are worked out from the form's own code
// (SerialPort_DataSend, SerialPort_DataReceived and their callers); every
// answer is computed from this state and the requests.
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs
{
    public class Board
    {
        public byte[] Mac;
        public byte Mode;          // 2 relay, 3 end device
        public byte Channel;
        public byte[] ParentMac;
        public byte[] Name;        // 32 bytes, Shift-JIS, zero-padded
        public byte Major, Minor;  // firmware version
        public bool Joined;
        public bool Registered;
        public List<byte> Image;   // the firmware image being received
        public int ImageSize;
        public int ImageSum;

        public Board(string mac, byte mode, byte channel, byte[] parentMac, string name, byte major, byte minor)
        {
            Mac = Dongle.ParseMac(mac);
            Mode = mode;
            Channel = channel;
            ParentMac = parentMac;
            Name = new byte[32];
            byte[] text = Encoding.GetEncoding("Shift-JIS").GetBytes(name);
            Array.Copy(text, Name, Math.Min(text.Length, 32));
            Major = major;
            Minor = minor;
        }
    }

    public class Dongle
    {
        const uint RequestCode = 0xD0EA83FC;
        static readonly byte[] AnswerCode = { 0xD0, 0xF9, 0xEE, 0x5D };
        const int AnswerDelay = 5;
        const int NoticeDelay = 200;

        readonly Action<int, byte[]> send;

        public byte[] Mac = ParseMac("00:11:22:33:44:55:66:01");
        public byte Mode;
        public byte Sleep;
        public byte Channel = 255;
        public byte Power;
        public List<Board> Boards = new List<Board>();

        public Dongle(Action<int, byte[]> send)
        {
            this.send = send;
            byte[] none = ParseMac("FF:FF:FF:FF:FF:FF:FF:FF");
            Boards.Add(new Board("00:11:22:33:44:55:66:A1", 2, 4, Mac, "中継器1", 1, 0x02));
            Boards.Add(new Board("00:11:22:33:44:55:66:B2", 3, 4, none, "END-2", 1, 0x05));
            Boards.Add(new Board("00:11:22:33:44:55:66:C3", 3, 9, none, "END-3", 2, 0x10));
        }

        public static byte[] ParseMac(string mac)
        {
            byte[] bytes = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                bytes[i] = Convert.ToByte(mac.Substring(i * 3, 2), 16);
            }
            return bytes;
        }

        static int Sum(byte[] bytes, int offset, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += bytes[offset + i];
            }
            return sum & 0xFFFF;
        }

        static byte[] Frame(int command, params byte[][] parts)
        {
            List<byte> data = new List<byte>();
            foreach (byte[] part in parts)
            {
                data.AddRange(part);
            }
            int length = 4 + data.Count;
            byte[] frame = new byte[12 + data.Count];
            AnswerCode.CopyTo(frame, 0);
            frame[4] = (byte)(command >> 8);
            frame[5] = (byte)command;
            frame[6] = (byte)(length >> 8);
            frame[7] = (byte)length;
            data.CopyTo(frame, 12);
            int headerSum = Sum(frame, 0, 8);
            int dataSum = Sum(frame, 12, data.Count);
            frame[8] = (byte)(headerSum >> 8);
            frame[9] = (byte)headerSum;
            frame[10] = (byte)(dataSum >> 8);
            frame[11] = (byte)dataSum;
            return frame;
        }

        // The board whose MAC the first 8 bytes hold.
        Board Find(byte[] bytes)
        {
            foreach (Board board in Boards)
            {
                bool same = true;
                for (int i = 0; i < 8; i++)
                {
                    same &= board.Mac[i] == bytes[i];
                }
                if (same)
                {
                    return board;
                }
            }
            return null;
        }

        List<Board> OnChannel()
        {
            return Boards.FindAll(b => b.Channel == Channel);
        }

        // One request, as the form writes it: answers go back through send.
        public void Request(byte[] frame)
        {
            lock (this)
            {
                if (frame.Length < 12)
                {
                    return;
                }
                uint code = (uint)(frame[0] << 24 | frame[1] << 16 | frame[2] << 8 | frame[3]);
                int command = frame[4] << 8 | frame[5];
                int length = (frame[6] << 8 | frame[7]) - 4;
                if (code != RequestCode || length != frame.Length - 12
                    || Sum(frame, 0, 8) != (frame[8] << 8 | frame[9])
                    || Sum(frame, 12, length) != (frame[10] << 8 | frame[11]))
                {
                    return;
                }
                byte[] data = new byte[length];
                Array.Copy(frame, 12, data, 0, length);
                Answer(command, data);
            }
        }

        void Answer(int command, byte[] data)
        {
            byte[] ok = { 1 };
            switch (command)
            {
                case 0x000E:
                    send(AnswerDelay, Frame(0x200E, ok, Mac));
                    break;
                case 0x0107:
                    send(AnswerDelay, Frame(0x2107, ok, new byte[] { Mode, Sleep, Channel, Power }));
                    break;
                case 0x005F:
                    // Settings out of range are refused: the form shows them in its lists.
                    if (data[1] > 1 || data[2] < 4 || data[2] > 17 || data[3] > 2)
                    {
                        send(AnswerDelay, Frame(0x205F, new byte[] { 0 }));
                        break;
                    }
                    Mode = data[0];
                    Sleep = data[1];
                    Channel = data[2];
                    Power = data[3];
                    send(AnswerDelay, Frame(0x205F, ok));
                    break;
                case 0x0025:
                    send(AnswerDelay, Frame(0x2025, ok));
                    List<byte> notices = new List<byte>();
                    foreach (Board board in OnChannel())
                    {
                        board.Joined = true;
                        notices.AddRange(Frame(0x601A, board.Mac));
                    }
                    if (notices.Count > 0)
                    {
                        send(NoticeDelay, notices.ToArray());
                    }
                    break;
                case 0x0011:
                    List<Board> joined = OnChannel().FindAll(b => b.Joined);
                    List<byte[]> list = new List<byte[]> { new byte[] { 1, 0, (byte)joined.Count } };
                    foreach (Board board in joined)
                    {
                        list.Add(board.Mac);
                        list.Add(new byte[5]);
                    }
                    send(AnswerDelay, Frame(0x2011, list.ToArray()));
                    break;
                case 0x002C:
                case 0x006A:
                    Board found = Find(data);
                    if (found != null)
                    {
                        found.Registered = command == 0x002C;
                    }
                    send(AnswerDelay, Frame(command | 0x2000, ok));
                    break;
                case 0x0008:
                    ToBoard(data);
                    break;
                case 0x002D:
                case 0x000A:
                case 0x003A:
                case 0x0005:
                case 0x0006:
                case 0x003B:
                case 0x000B:
                case 0x0058:
                case 0x00D9:
                    send(AnswerDelay, Frame(command | 0x2000, ok));
                    break;
                default:
                    send(AnswerDelay, Frame(command | 0x2000, new byte[] { 0 }));
                    break;
            }
        }

        // 0x0008: data 0-15 the board's address (FE80:: and its MAC with bit
        // 0x02 of the first byte flipped), 20-21 the payload's length, the
        // payload from 22.
        void ToBoard(byte[] data)
        {
            byte[] mac = new byte[8];
            Array.Copy(data, 8, mac, 0, 8);
            mac[0] ^= 0x02;
            Board board = Find(mac);
            bool reached = board != null && board.Joined && board.Channel == Channel;
            int payloadLength = data[20] << 8 | data[21];
            bool receiving = reached && board.Image != null && board.Image.Count < board.ImageSize;
            bool isCommand = !receiving && payloadLength > 5 && data[22] == 0xAA;
            byte[] answer = { (byte)(reached ? 1 : 0), 0, 0, 0, (byte)(isCommand ? data[27] : 0) };
            send(AnswerDelay, Frame(0x2008, answer));
            if (!reached)
            {
                return;
            }
            if (receiving)
            {
                for (int i = 0; i < payloadLength; i++)
                {
                    board.Image.Add(data[22 + i]);
                }
                if (board.Image.Count >= board.ImageSize)
                {
                    byte[] image = board.Image.ToArray();
                    Console.Error.WriteLine("stub board {0}: firmware image of {1} bytes, sum {2}",
                        BitConverter.ToString(board.Mac), image.Length,
                        Sum(image, 0, image.Length) == board.ImageSum ? "matched" : "did not match");
                }
                return;
            }
            if (isCommand)
            {
                byte[] body = BoardCommand(board, data);
                byte[] address = new byte[16];
                Array.Copy(data, 0, address, 0, 16);
                int replyLength = 12 + body.Length;
                byte[] header = {
                    0, 1, 0, 1, (byte)(replyLength >> 8), (byte)replyLength,
                    0xAA, (byte)((replyLength - 3) >> 8), (byte)(replyLength - 3), data[25], data[26],
                    0, 0, 0, 0, 0 };
                send(NoticeDelay, Frame(0x6018, address, header, new byte[] { data[27], 0 }, body));
            }
        }

        // A board's answer to one 0xAA payload: the bytes after its command
        // and status bytes.
        byte[] BoardCommand(Board board, byte[] data)
        {
            switch (data[27])
            {
                case 0x21:
                    List<byte> settings = new List<byte> { board.Mode, board.Channel };
                    settings.AddRange(board.ParentMac);
                    settings.AddRange(board.Name);
                    return settings.ToArray();
                case 0x22:
                    return new byte[] { board.Major, board.Minor };
                case 0x20:
                    board.Mode = data[29];
                    board.Channel = data[30];
                    board.ParentMac = new byte[8];
                    Array.Copy(data, 31, board.ParentMac, 0, 8);
                    board.Name = new byte[32];
                    Array.Copy(data, 39, board.Name, 0, Math.Min(32, data.Length - 39));
                    board.Joined = board.Channel == Channel;
                    return new byte[0];
                case 0x26:
                    board.ImageSum = data[29] << 8 | data[30];
                    board.ImageSize = data[31] << 24 | data[32] << 16 | data[33] << 8 | data[34];
                    board.Image = new List<byte>();
                    return new byte[0];
                default:
                    return new byte[0];
            }
        }
    }
}
