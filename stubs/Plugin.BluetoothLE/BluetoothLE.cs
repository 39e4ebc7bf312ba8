// Stand-in for the Plugin.BluetoothLE package: the phone's BLE adapter with the devices in range.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus { Unknown, PoweredOff, PoweredOn }
    public enum ConnectionStatus { Disconnected, Disconnecting, Connected, Connecting }
    public enum BleScanType { Balanced }

    public class ScanConfig
    {
        public BleScanType ScanType { get; set; }
        public List<Guid> ServiceUuids { get; set; }
    }

    public interface IScanResult { IDevice Device { get; } }

    class ScanResult : IScanResult
    {
        public ScanResult(IDevice device) { Device = device; }
        public IDevice Device { get; }
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(IGattCharacteristic characteristic, byte[] data)
        {
            Characteristic = characteristic;
            Data = data;
        }
        public IGattCharacteristic Characteristic { get; }
        public byte[] Data { get; }
    }

    public interface IGattCharacteristic
    {
        Guid Uuid { get; }
        IObservable<CharacteristicGattResult> Write(byte[] value);
        IObservable<CharacteristicGattResult> RegisterAndNotify(bool useIndicationsIfAvailable = false);
    }

    public interface IDevice
    {
        string Name { get; }
        ConnectionStatus Status { get; }
        IObservable<ConnectionStatus> WhenStatusChanged();
        Task ConnectWait();
        void CancelConnection();
        IObservable<IGattCharacteristic> GetKnownCharacteristics(Guid serviceUuid, params Guid[] characteristicIds);
        Task WriteCharacteristic(Guid serviceUuid, Guid characteristicUuid, byte[] data);
    }

    // What a device shows to a scan.
    public interface IAdvertiser
    {
        IEnumerable<Guid> AdvertisedServices { get; }
        bool PoweredOn { get; }
    }

    public interface IAdapter
    {
        AdapterStatus Status { get; }
        bool CanOpenSettings();
        void OpenSettings();
        IObservable<IScanResult> Scan(ScanConfig config);
        IEnumerable<IDevice> GetConnectedDevices();
    }

    public class Adapter : IAdapter
    {
        AdapterStatus status = AdapterStatus.PoweredOn;

        public List<IDevice> DevicesInRange { get; } = new List<IDevice>();

        // Turning Bluetooth off drops every link.
        public AdapterStatus Status
        {
            get => status;
            set
            {
                status = value;
                if (value != AdapterStatus.PoweredOn)
                    foreach (var d in GetConnectedDevices().ToList())
                        d.CancelConnection();
            }
        }

        // The phone's Bluetooth settings are not part of this stand-in: opening them does nothing.
        public bool CanOpenSettings() => true;
        public void OpenSettings() { }

        /// <summary>
        /// This scan lists each device in range once and then completes, where Plugin.BluetoothLE
        /// keeps scanning until the subscription is disposed; an empty ServiceUuids list finds
        /// nothing here and a null one fails the scan, where the plugin applies no service filter.
        /// </summary>
        public IObservable<IScanResult> Scan(ScanConfig config) =>
            DevicesInRange.Where(d => status == AdapterStatus.PoweredOn && d is IAdvertiser a && a.PoweredOn
                    && a.AdvertisedServices.Any(config.ServiceUuids.Contains))
                .Select(d => (IScanResult)new ScanResult(d))
                .ToObservable(TaskPoolScheduler.Default);

        public IEnumerable<IDevice> GetConnectedDevices() =>
            DevicesInRange.Where(d => d.Status == ConnectionStatus.Connected);
    }

    public class AdapterScanner
    {
        public bool IsSupported => false;
        public Task<IAdapter> FindAdapters() => Task.FromResult(CrossBleAdapter.Current);
    }

    public static class CrossBleAdapter
    {
        public static AdapterScanner AdapterScanner { get; } = new AdapterScanner();
        public static IAdapter Current { get; set; } = new Adapter();
    }
}
