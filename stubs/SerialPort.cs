// Stand-in for System.IO.Ports.SerialPort, compiled only in the Stubs build
// (dotnet build -c Stubs). There is no USB host dongle here, and Mono's own
// SerialPort can't reach a stand-in on a serial line, so this class takes the
// framework's place (warning CS0436) and hands the bytes to the stand-in
// dongle (Dongle.cs). Only the members that the form calls are here.
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;
using Stubs;

namespace System.IO.Ports
{
    public class SerialPort : Component
    {
        // The port with the dongle on it, and one with nothing attached.
        public const string DonglePort = "COM3";
        public const string EmptyPort = "COM1";

        readonly Queue<byte> input = new Queue<byte>();
        readonly Queue<KeyValuePair<int, byte[]>> bursts = new Queue<KeyValuePair<int, byte[]>>();
        bool open;

        public Dongle Dongle { get; private set; }
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public bool RtsEnable { get; set; }

        public event SerialDataReceivedEventHandler DataReceived;

        // Constructing it is plugging the dongle in: its ports appear where
        // Windows lists serial ports, and the form's SearchCom reads them.
        public SerialPort(IContainer container)
        {
            container.Add(this);
            Dongle = new Dongle(Send);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
            {
                key.SetValue("\\Device\\StubSerial0", EmptyPort);
                key.SetValue("\\Device\\StubSerial1", DonglePort);
            }
            Thread thread = new Thread(Deliver);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Open()
        {
            if (PortName != DonglePort && PortName != EmptyPort)
            {
                throw new IOException("No port named " + PortName);
            }
            lock (bursts)
            {
                open = true;
            }
        }

        public void Close()
        {
            lock (bursts)
            {
                open = false;
                bursts.Clear();
            }
            DiscardInBuffer();
        }

        public void DiscardInBuffer()
        {
            lock (input)
            {
                input.Clear();
            }
        }

        public void DiscardOutBuffer()
        {
        }

        public int BytesToRead
        {
            get { lock (input) { return input.Count; } }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (input)
            {
                int n = Math.Min(count, input.Count);
                for (int i = 0; i < n; i++)
                {
                    buffer[offset + i] = input.Dequeue();
                }
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!open)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            if (PortName == DonglePort)
            {
                byte[] request = new byte[count];
                Array.Copy(buffer, offset, request, 0, count);
                Dongle.Request(request);
            }
        }

        // The dongle's answers: each burst arrives delay ms after the one
        // before it has been handled.
        void Send(int delay, byte[] burst)
        {
            lock (bursts)
            {
                if (open)
                {
                    bursts.Enqueue(new KeyValuePair<int, byte[]>(delay, burst));
                    Monitor.Pulse(bursts);
                }
            }
        }

        // Raises DataReceived once for each burst, one burst at a time.
        void Deliver()
        {
            while (true)
            {
                KeyValuePair<int, byte[]> burst;
                lock (bursts)
                {
                    while (bursts.Count == 0)
                    {
                        Monitor.Wait(bursts);
                    }
                    burst = bursts.Dequeue();
                }
                Thread.Sleep(burst.Key);
                lock (input)
                {
                    if (!open)
                    {
                        continue;
                    }
                    foreach (byte b in burst.Value)
                    {
                        input.Enqueue(b);
                    }
                }
                SerialDataReceivedEventHandler handler = DataReceived;
                if (handler != null)
                {
                    handler(this, null);
                }
            }
        }
    }
}
