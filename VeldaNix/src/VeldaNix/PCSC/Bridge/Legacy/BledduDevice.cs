/*
 * Scans for Bluetooth Low Energy card readers through a platform adapter and reports the matching
 * ones as device records. BledduManager takes the shared Windows adapter when it is built. Start
 * raises the running flag and begins a scan through the base class helpers. Each scan response is
 * filtered, stored and passed to the OnDeviceData callback. Stop clears the flag before it ends
 * the scan, and Close releases the adapter, after which Start always throws. BledduDevice holds
 * the reader fields and the service UUID constants, and SecureConnectionParameters groups the
 * mode, key index and key bytes for a secured link.
 */
using VeldaNix.Bluetooth;
using VeldaNix.Bluetooth.BLE;
using VeldaNix.LibCs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VeldaNix.PCSC.Bridge.Legacy
{
    /// <summary>
    /// Filled from a single accepted scan response; the string fields come from the response's
    /// formatting helpers and are not parsed further.
    /// </summary>
    public class BledduDevice
    {
        public BluetoothAddress _bt_address;
        public string _bt_name;
        /// <summary>
        /// Holds only the first advertised primary service UUID; the other services in the response
        /// are dropped.
        /// </summary>
        public string _bt_uuid;
        public string _bt_rssi;
        public string _bt_status;

        public const string CcidUnbondedServiceUuid = "F91C914F-367C-4108-AC3E-3D30CFDD0A1A";
        public const string CcidUnbondedStatusCharacteristicUuid = "EAB75CAB-C7DC-4DB9-874C-4AD8EE0F180F";
        public const string CcidUnbondedPcToRdrCharacteristicUuid = "281EBED4-86C4-4253-84F1-57FB9AB2F72C";
        public const string CcidUnbondedRdrToPcCharacteristicUuid = "811DC7A6-A573-4E15-89CC-7EFACAE04E3C";

        public const string CcidBondedServiceUuid = "7F20CDC5-A9FC-4C70-9292-3ACF9DE71F73";
        public const string CcidBondedStatusCharacteristicUuid = "DC2AA4CA-76A9-43F9-9FE5-127652837EF5";
        public const string CcidBondedPcToRdrCharacteristicUuid = "CD5BCE75-65FC-4747-AB9A-FF82BFDFA7FB";
        public const string CcidBondedRdrToPcCharacteristicUuid = "94EDE62E-0808-46F8-91EC-AC0272D67796";

        /// <summary>
        /// SOFTWARE_REVISION_UUID 
        /// </summary>
        public const string SoftwareRevisionCharacteristicUuid = "00002A28-0000-1000-8000-00805F9B34FB";
    }

    public abstract class BledduListenner
    {
        public BledduListenner()
        {}

        ~BledduListenner()
        {Console.WriteLine("~BledduListenner");}

        /// <summary>
        /// Returns the adapter's StartScan result, and false when the adapter is null or StartScan
        /// throws, so a missing adapter and a failed start look the same to the caller.
        /// </summary>
        public bool BeginScan(Adapter bleAdapter, Adapter.ScanResponseCallback OnScanResponse)
        {
            Console.WriteLine("BeginScan");
            try
            {
                if (bleAdapter != null)
                {return bleAdapter.StartScan(OnScanResponse);}
            }
            catch { }
            
            return false;
        }

        public void EndScan(Adapter bleAdapter)
        {
            Console.WriteLine("EndScan");
            if (bleAdapter != null)
            {bleAdapter.StopScan();}
        }
    }

    public class BledduManager : BledduListenner
    {
        public delegate void OnDeviceDataCallback(BledduDevice device);
        public delegate void OnDeviceMessageCallback(BledduDevice device, int code, string text);
        public delegate void OnLookupCallback(string info);

        public OnDeviceDataCallback OnDeviceData;
        public OnDeviceMessageCallback OnDeviceMessage;
        public OnLookupCallback OnLookup;

        /// <summary>
        /// Written by Start and Stop and read by OnBleScanResponse on every response, so a change
        /// of state is seen without a lock.
        /// </summary>
        private volatile bool running;

        Adapter _bleAdapter;
        /// <summary>
        /// Keyed by the address text. A second response from the same reader replaces its entry and
        /// raises OnDeviceData again rather than being skipped.
        /// </summary>
        Dictionary<string, BledduDevice> FoundDevices = new Dictionary<string, BledduDevice>();

        public BledduManager()
            : base()
        {
            _bleAdapter = WindowsAdapter.Instance;
            // When Open fails the adapter is closed and set to null. From then on BeginScan
            // returns false, so Start throws, and Close does nothing.
            if (!_bleAdapter.Open())
            {
                _bleAdapter.Close();
                _bleAdapter = null;
            }
        }

        private void OnBleScanResponse(DeviceInfo deviceInfo)
        {
            // Drops responses that arrive while the manager is not running, such as those still
            // coming in after Stop.
            if (!running)
            {return;}

            try
            {
            Console.WriteLine("OnBleScanResponse " + deviceInfo.Address);

            string _device_address = deviceInfo.Address.ToString();

            // Matches only if the joined service list contains the unbonded reader service UUID
            // text (in upper case, as the constant is written; a Guid prints in lower case) and
            // the name holds one of two expected fragments; anything else is ignored.
            if (
                    deviceInfo.PrimaryServicesUuid != null && 
                    deviceInfo.PrimaryServicesUuid.Count > 0 && 
                    String.Join(" ", deviceInfo.PrimaryServicesUuid).ToUpperInvariant().Contains(BledduDevice.CcidUnbondedServiceUuid) 
                    && deviceInfo.Name!=null
                    && (deviceInfo.Name.Contains("AF Care")||deviceInfo.Name.Contains("VeldaNix"))
                )
            {
                BledduDevice d = new BledduDevice();
                d._bt_address = deviceInfo.Address;
                d._bt_name = deviceInfo.GetNameString();
                d._bt_rssi = deviceInfo.GetRssiString();
                d._bt_status = deviceInfo.GetStatusString();

                if (deviceInfo.PrimaryServicesUuid.Count > 0){
                    d._bt_uuid = deviceInfo.PrimaryServicesUuid.ElementAt(0).ToString();
                }
                
                // The record is stored before the callback runs, so a handler that throws still
                // leaves it in the table, and the outer catch swallows the exception.
                FoundDevices[_device_address] = d;

                if (OnDeviceData != null)
                {
                    OnDeviceData(d);
                }

            }


            }
            catch
            {}
        }

        /// <summary>
        /// Throws when the scan does not start, so the caller can tell the user.
        /// </summary>
        public void Start()
        {
            // Set before the scan starts so early responses are not dropped. It stays true even
            // when the start fails and the exception is thrown.
            running = true;
            if (!BeginScan(_bleAdapter, OnBleScanResponse))
                throw new InvalidOperationException("The BLE scan did not start");
        }

        public void Stop()
        {
            // Cleared before StopScan, so responses delivered while the scan winds down are
            // ignored.
            running = false;
            EndScan(_bleAdapter);
        }

        public void Close()
        {
            if (_bleAdapter != null)
            {
                _bleAdapter.Close();
                _bleAdapter = null;
            }
        }

    }

    /// <summary>Specialize the ccid.SecureConnectionParameters for Bluetooth special case</summary>
    public class SecureConnectionParameters
    {
        public enum CommunicationMode : int
        {
            Plain = 0,
            MACed = 1,
            Secure = 2
        }
        public enum AuthenticationKeyIndex : int
        {
            None = 0,
            User = 1,
            Admin = 2,
        };
        public enum AuthenticationMode : int
        {
            None = 0,
            Aes128 = 0x01,
        }


        public AuthenticationMode AuthMode;
        public AuthenticationKeyIndex KeyIndex;
        /// <summary>
        /// Stored as given; nothing in this class checks its length against AuthMode or KeyIndex.
        /// </summary>
        public byte[] KeyValue;
        public CommunicationMode CommMode;
    }
}
