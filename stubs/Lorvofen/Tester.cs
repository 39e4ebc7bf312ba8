// Stand-in for the LORVOFEN point-load tester: the BLE device with its MLDP serial characteristic. Its factors
// live in its own memory, a file named after it in HOME that the app never reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BluetoothLE;

namespace Lorvofen
{
    public class Tester : IDevice, IAdvertiser
    {
        static readonly Guid Service = new Guid("00035B03-58E6-07DD-021A-08123A000300");
        static readonly Guid Mldp = new Guid("00035B03-58E6-07DD-021A-08123A000301");

        readonly Subject<ConnectionStatus> status = new Subject<ConnectionStatus>();
        readonly Subject<CharacteristicGattResult> notes = new Subject<CharacteristicGattResult>();
        readonly Characteristic chara;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly string memory;
        Timer stream;
        StringBuilder line;
        bool poweredOn = true;

        public Tester(string name = "LORVOFEN-0001")
        {
            Name = name;
            chara = new Characteristic(this);
            memory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), name + ".factors");
            if (File.Exists(memory))
                foreach (var f in File.ReadAllLines(memory))
                    Store(f);
        }

        public string Name { get; }
        public ConnectionStatus Status { get; private set; }
        public int Load { get; set; }
        public int Gap { get; set; }
        public int Ultrasonic { get; set; }
        // A BLE peripheral with one link stops advertising.
        public IEnumerable<Guid> AdvertisedServices => Status == ConnectionStatus.Connected ? new Guid[0] : new[] { Service };

        public Dictionary<string, double> Factors { get; } = new Dictionary<string, double>
        {
            ["L0"] = 0, ["L1"] = 10, ["L2"] = 0, ["L3"] = 0,
            ["D0"] = 0, ["D1"] = 10, ["D2"] = 0, ["D3"] = 0,
            ["O0"] = -12.3875, ["O1"] = 24.975, ["O2"] = 6.97,
        };

        public bool PoweredOn
        {
            get => poweredOn;
            set
            {
                poweredOn = value;
                if (!value && Status == ConnectionStatus.Connected)
                    SetStatus(ConnectionStatus.Disconnected);
            }
        }

        public IObservable<ConnectionStatus> WhenStatusChanged() => status.ObserveOn(TaskPoolScheduler.Default);

        public Task ConnectWait()
        {
            // A link to a tester that is powered off or out of range cannot be made: the attempt fails.
            if (!poweredOn)
                return Task.FromException(new TimeoutException("Could not connect to " + Name));
            SetStatus(ConnectionStatus.Connecting);
            SetStatus(ConnectionStatus.Connected);
            return Task.CompletedTask;
        }

        public void CancelConnection()
        {
            SetStatus(ConnectionStatus.Disconnecting);
            SetStatus(ConnectionStatus.Disconnected);
        }

        public IObservable<IGattCharacteristic> GetKnownCharacteristics(Guid serviceUuid, params Guid[] characteristicIds) =>
            (serviceUuid == Service && characteristicIds.Contains(Mldp) ? new IGattCharacteristic[] { chara } : new IGattCharacteristic[0]).ToObservable();

        public Task WriteCharacteristic(Guid serviceUuid, Guid characteristicUuid, byte[] data)
        {
            Receive(data);
            return Task.CompletedTask;
        }

        public void SendEvent(char e) => Send((byte)'F', (byte)'F', (byte)e);

        void SetStatus(ConnectionStatus s)
        {
            lock (this)
            {
                Status = s;
                if (s == ConnectionStatus.Disconnected)
                    Streaming(false);
                status.OnNext(s);
            }
        }

        void Send(params byte[] data)
        {
            lock (this)
                if (Status == ConnectionStatus.Connected)
                    notes.OnNext(new CharacteristicGattResult(chara, data));
        }

        void Streaming(bool on)
        {
            stream?.Dispose();
            stream = on ? new Timer(_ => SendFrame(), null, 100, 100) : null;
        }

        void SendFrame()
        {
            var t = clock.Elapsed;
            int sec = (int)t.TotalSeconds;
            Send((byte)'F', (byte)'F',
                (byte)'l', (byte)(Load >> 8), (byte)Load,
                (byte)'d', (byte)(Gap >> 8), (byte)Gap,
                (byte)'r', (byte)(Ultrasonic >> 8), (byte)Ultrasonic,
                (byte)'t', (byte)(sec >> 8), (byte)sec, (byte)(t.Milliseconds / 10));
        }

        void Receive(byte[] data)
        {
            lock (this)
            {
                if (Status != ConnectionStatus.Connected)
                    throw new InvalidOperationException("Not connected");
                foreach (char c in Encoding.ASCII.GetString(data))
                {
                    if (line != null)
                    {
                        if (c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        Store(line.ToString().Trim());
                        line = null;
                        File.WriteAllLines(memory, Factors.Select(f => f.Key + f.Value.ToString(CultureInfo.InvariantCulture)));
                    }
                    else if (c == 'S') Streaming(stream == null);
                    else if (c == 'R') clock.Restart();
                    else if (c == 'Q' || c == 'P') { if (stream == null) Streaming(true); }
                    else if (c == 'T') line = new StringBuilder();
                    else if (c == 'F')
                    {
                        foreach (var f in Factors)
                            Send(Encoding.ASCII.GetBytes("ZZ" + f.Key + f.Value.ToString(CultureInfo.InvariantCulture) + "\n"));
                        Send(Encoding.ASCII.GetBytes("ZZU1\n"));
                    }
                }
            }
        }

        /// <summary>Stores a factor line, its id and its value: "L112.5"; a line it cannot read is not stored.</summary>
        void Store(string s)
        {
            if (s.Length > 2 && double.TryParse(s.Substring(2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
                Factors[s.Substring(0, 2)] = value;
        }

        class Characteristic : IGattCharacteristic
        {
            readonly Tester tester;
            public Characteristic(Tester tester) { this.tester = tester; }
            public Guid Uuid => Mldp;

            public IObservable<CharacteristicGattResult> Write(byte[] value) => Observable.Defer(() =>
            {
                tester.Receive(value);
                return Observable.Return(new CharacteristicGattResult(this, value));
            });

            /// <summary>
            /// The useIndicationsIfAvailable argument is ignored here and results arrive the same
            /// way either way, where Plugin.BluetoothLE uses indications instead of notifications
            /// when the flag is set and the characteristic allows them.
            /// </summary>
            public IObservable<CharacteristicGattResult> RegisterAndNotify(bool useIndicationsIfAvailable = false) =>
                tester.notes.ObserveOn(TaskPoolScheduler.Default);
        }
    }
}
