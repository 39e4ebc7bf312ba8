/*
 * Keeps one shared Bluetooth LE link to a device, with its list of found devices and its
 * connection status, and turns the bytes the device sends into text events. DeviceStatusChanged
 * drives the flow. On Connected it sets connStatus and calls StartNotifyingAsync, which subscribes
 * Characteristic_ValueUpdated to the characteristic and can write "F" to it. On Disconnected it
 * disposes the subscriptions and clears the parser state. Characteristic_ValueUpdated is a
 * byte-level state machine whose counters and buffers live in fields, so one frame may arrive
 * split over several notifications. It raises GotMessage for frame fields and GotFactor for text
 * lines that end in a newline, while SendString writes only when connStatus is "connected".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Linq;

using Plugin.BluetoothLE;
using Acr.UserDialogs;
using System.Reactive.Linq;

namespace AlviVik
{
    /// <summary>
    /// The private constructor and Instance make every caller share the same connection, counters
    /// and buffers.
    /// </summary>
    public class ConnSingleton
    {
        /// <summary>
        /// Signature of GotFactor, which is raised with one factor line without its trailing
        /// newline.
        /// </summary>
        public delegate void factorReceived(string factor);
        /// <summary>
        /// Signature of GotMessage, which carries a decoded frame field, a lone 'm' or 'e', or "0"
        /// and "1" for disconnect and connect.
        /// </summary>
        public delegate void messageReceived(string message);

        /// <summary>
        /// StartNotifyingAsync looks up this service and characteristic, and it also matches the
        /// characteristic GUID against each returned Uuid.
        /// </summary>
        public Guid mldp_service_guid = new Guid("00035B03-58E6-07DD-021A-08123A000300");
        public Guid mldp_char_guid = new Guid("00035B03-58E6-07DD-021A-08123A000301");

        public int BITS = 16;

        /// <summary>
        /// Header counters: two 'F' bytes switch the parser to frames and two 'Z' or 'z' bytes
        /// switch it to factor text. Any other byte resets both while neither has reached 2, but a
        /// mix such as F, Z leaves each at 1.
        /// </summary>
        public int CounterF;
        public int CounterZ;
        /// <summary>
        /// Position inside a frame after the FF header, from 0 to 12; only byte 12 or a disconnect
        /// sets it back to 0.
        /// </summary>
        public int byteNo;
        public int specCounter;
        public int matchingServices;

        /// <summary>
        /// Keeps a repeated StartNotifyingAsync from subscribing twice; a disconnect clears it.
        /// </summary>
        public bool setToNotify;

        /// <summary>
        /// 16-bit value built high byte first from two bytes, which may come in separate
        /// notifications.
        /// </summary>
        private ushort tempValue;

        /// <summary>
        /// Shared buffer that collects factor text in Z mode and briefly holds the joined frame
        /// text before GotMessage.
        /// </summary>
        private string mldpData;

        /// <summary>
        /// Parts of the current frame field: a one-character label followed by decimal value
        /// strings.
        /// </summary>
        public List<string> mldpArray = new List<string>();

        private static ConnSingleton instance;

        public IDevice ConnectedDevice;

        /// <summary>
        /// SendString writes through this; StartNotifyingAsync sets it and a disconnect clears it.
        /// </summary>
        public IGattCharacteristic mldpChara;
        public string mldpMessage;
        public string lastPage;
        public string connStatus;

        // Connection Requirements
        public ObservableCollection<IDevice> DiscoveredDevices { get; private set; }
        public IDisposable connection;
        public string currentProject;
        public event messageReceived GotMessage;
        public event factorReceived GotFactor;
        /// <summary>
        /// Disposed on disconnect together with statusSub.
        /// </summary>
        private IDisposable charSub;
        public IDisposable statusSub;
        public CharacteristicGattResult charRes;

        //singleton 
        private ConnSingleton(){
            this.DiscoveredDevices = new ObservableCollection<IDevice>();
            lastPage = "main";
        }

        /// <summary>
        /// Creates the instance on first access and returns that same object afterwards.
        /// </summary>
        public static ConnSingleton Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ConnSingleton();
                }
                return instance;
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 and writes it to mldpChara after a 100 ms pause. It returns
        /// false without writing unless connStatus is "connected", and also returns false if the
        /// write throws.
        /// </summary>
        public async Task<bool> SendString(string stringToSend)
        {
            try
            {
                if (this.connStatus == "connected"){

                    byte[] req = Encoding.UTF8.GetBytes(stringToSend);
                    try
                    {
                        await Task.Delay(100);
                        await mldpChara.Write(req);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Records the device name as the serial number. On the first call it stores the
        /// characteristic for writes and subscribes the parser to it. With getFactors it sends "F"
        /// behind a loading dialog and leaves 3 s for the replies to arrive through the handler. It
        /// returns true whether or not the characteristic was found.
        /// </summary>
        public async Task<bool> StartNotifyingAsync(bool getFactors)
        {
            var chars = await this.ConnectedDevice.GetKnownCharacteristics(this.mldp_service_guid, this.mldp_char_guid).ToList();
            
            foreach (var characteristic in chars)
            {
                if (characteristic.Uuid == this.mldp_char_guid)
                {
                    if(this.ConnectedDevice!=null)
                        Helpers.Settings.SerialNumber = this.ConnectedDevice.Name;

                    if (!this.setToNotify)
                    {
                        // Must be stored before SendString("F") below, which writes through it.
                        this.mldpChara = characteristic;
                        var subscribeLock = new object();

                        lock (subscribeLock)
                        {
                            charSub = characteristic.RegisterAndNotify(false).Subscribe(Characteristic_ValueUpdated);
                            // Blocks the calling thread for one second after subscribing, before
                            // anything is written.
                            Task.Delay(TimeSpan.FromSeconds(1.00)).Wait();
                        }
                        this.setToNotify = true;

                        if (getFactors)
                        {
                            UserDialogs.Instance.ShowLoading("Loading Factors...");
                            await Task.Delay(500);
                            await SendString("F");
                            await Task.Delay(3000);


                            UserDialogs.Instance.HideLoading();
                        }
                    }
                    // Only the first matching characteristic is used.
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns early on a null result. Each byte is read as one character, so multi-byte text
        /// is not decoded.
        /// </summary>
        public void Characteristic_ValueUpdated(CharacteristicGattResult result)
        {
            if (result == null)
                return;

            byte[] dataArray = result.Data;

            for (int arrayCount = 0; arrayCount<dataArray.Length; arrayCount++ )
            {
                Byte b = dataArray[arrayCount];
                Char value = Convert.ToChar(b);

                String stringval;

                String text = value.ToString();
                // Header search: the state stays here until one counter reaches 2.
                if (CounterF < 2 && CounterZ < 2)//State == 0
                {
                    if (value == 'F')
                    {
                        this.CounterF++;
                    }
                    else if ((value == 'Z') || (value == 'z'))
                    {
                        this.CounterZ++;
                    }
                    else
                    {
                        this.CounterF = 0;
                        this.CounterZ = 0;
                    }

                }
                else
                {
                    if (CounterF >= 2)//state == 2
                    {
                        switch (this.byteNo)
                        { 
                            case 0:
                                // An 'm' or 'e' as the first byte ends the frame at once.
                                // GotMessage gets that letter, CounterF returns the parser to
                                // header search and byteNo stays 0.
                                if ((value == 'm') || (value == 'e'))
                                {
                                    this.CounterF = 0;
                                    this.mldpData = text;
                                    GotMessage?.Invoke(mldpData);
                                    mldpData = "";
                                }
                                else
                                {
                                    this.byteNo++;
                                    mldpArray.Add(text);
                                }
                                break;
                            // First, high byte of a big-endian value; tempValue is overwritten
                            // here, so nothing from the previous field carries over.
                            case 1:
                            case 4:
                            case 7:
                            case 10:
                                this.byteNo++;
                                this.tempValue = 0;
                                tempValue = (ushort)(((dataArray[arrayCount] & 0xFF) << 8));
                                break;
                            // The low byte completes the value. For example, 'A', 0x01, 0x2C gives
                            // 0x0100 | 0x2C = 300, and GotMessage is raised with "A300" before the
                            // parts are cleared.
                            case 2:
                            case 5:
                            case 8:
                                this.byteNo++;
                                this.tempValue |= (byte)(dataArray[arrayCount] & 0xFF);
                                stringval = this.tempValue.ToString();

                                this.mldpArray.Add(stringval);
                                this.mldpData = string.Join("", mldpArray);
                                GotMessage?.Invoke(mldpData);
                                this.mldpData = "";
                                this.mldpArray.Clear();
                                break;
                            // Label character of the next field.
                            case 3:
                            case 6:
                            case 9:
                                this.byteNo++;
                                mldpArray.Add(text);
                                break;
                            // Completes the fourth value, but it is not raised yet; byte 12 is
                            // appended to the same field first.
                            case 11:
                                this.byteNo++;
                                this.tempValue |= dataArray[arrayCount];
                                stringval = this.tempValue.ToString();

                                this.mldpArray.Add(stringval);
                                break;
                            // The final byte is appended as its decimal number, not as a
                            // character. For example, 'D', 0x00, 0x0A, 0x05 gives "D105". Then
                            // byteNo and CounterF reset, and the next byte is taken as a header.
                            case 12:
                                this.byteNo = 0;
                                this.CounterF = 0;
                                stringval = dataArray[arrayCount].ToString();

                                this.mldpArray.Add(stringval);
                                this.mldpData = string.Join("", mldpArray);
                                GotMessage?.Invoke(mldpData);
                                this.mldpData = "";
                                this.mldpArray.Clear();
                                break;

                            default:
                                break;

                        }
                    }
                    else if (this.CounterZ >= 2)//State == 1
                    {
                        // Factor text builds up byte by byte, even across notifications, until a
                        // newline. The newline is left out of the text and resets CounterZ, so the
                        // next bytes are read as a header.
                        if (text == "\n")
                        {
                            if (result.Data != null)
                            {
                                GotFactor?.Invoke(mldpData);
                                mldpData = "";
                                CounterZ = 0;
                            }
                        }
                        else if (!string.IsNullOrEmpty(mldpData))
                        {
                            mldpData = mldpData + text;
                        }
                        else
                        {
                            mldpData = text;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a scan result unless a device with the same Name is already listed, so repeated
        /// advertisements show once. Two different devices that share a name, or that both have no
        /// name, also show once, as the first one seen.
        /// </summary>
        public void DeviceDiscovered(IScanResult result)
        {
            bool alreadyExists = false;
            if (this.DiscoveredDevices.Count() > 0)
            {
                alreadyExists = this.DiscoveredDevices.Any(dev => dev.Name == result.Device.Name);
            }

            if (!alreadyExists)
            {
                this.DiscoveredDevices.Add(result.Device);
            }
        }

        public async void DeviceStatusChanged(ConnectionStatus connStat)
        {
            switch (connStat)
            {
                case ConnectionStatus.Connecting:
                case ConnectionStatus.Disconnecting:
                    // matchingServices is reset at the start of each connect or disconnect.
                    this.matchingServices = 0;
                    break;
                case ConnectionStatus.Disconnected:
                    // The characteristic is cleared, both subscriptions are disposed and
                    // setToNotify is reset, so a reconnect subscribes again. A frame cut off by the
                    // drop is forgotten, so the parser starts the next link at a header.
                    this.mldpChara = null;
                    this.setToNotify = false;
                    this.byteNo = 0;
                    this.CounterF = 0;
                    this.CounterZ = 0;
                    this.mldpArray.Clear();
                    this.mldpData = "";
                    if (this.charSub != null)
                        this.charSub.Dispose();
                    if (this.statusSub != null)
                        this.statusSub.Dispose();

                    this.connStatus = "disconnected";
                    if (this.GotMessage != null)
                        this.GotMessage("0");
                    break;
                case ConnectionStatus.Connected:
                    if (ConnectedDevice == null)
                        ConnectedDevice = CrossBleAdapter.Current.GetConnectedDevices().Last();
                    // Must be set before StartNotifyingAsync, because its SendString("F") writes
                    // only when connStatus is "connected".
                    this.connStatus = "connected";

                    await StartNotifyingAsync(true);

                    UserDialogs.Instance.HideLoading();
                    var toastConfig = new ToastConfig("Connected to " + this.ConnectedDevice.Name);
                    toastConfig.SetDuration(1000);
                    toastConfig.SetBackgroundColor(System.Drawing.Color.White);
                    toastConfig.SetMessageTextColor(System.Drawing.Color.Green);
                    // Runs the toast on the main thread, whatever thread raised the status change.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { UserDialogs.Instance.Toast(toastConfig); });
                    await Task.Delay(1500);
                    if (this.GotMessage != null)
                        this.GotMessage("1");

                    break;
                default:
                    break;
            }

         }


    }
}
