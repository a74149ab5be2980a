/*
 * Keeps a dictionary of USB devices that match one fixed vendor and product id pair, keyed by each
 * device's symbolic name. It rescans at construction and whenever the device notifier fires. Each
 * scan reopens entries whose device is no longer alive, opens newly seen devices, and closes and
 * drops entries that are gone. cameraFound and cameraReady are raised only when a scan added at
 * least one device. Exceptions from a scan are logged and swallowed, and Get returns a snapshot of
 * the current entries.
 */
using System;
using Mars.Common.Logging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using Mars.Common.Interfaces;
using Mars.quariVia.Core;
using Mars.quariVia.Ps.Camera;

namespace Mars.quariVia.Ps
{
    public class CameraList : CameraListBase
    {
        private Dictionary<string, ICameraInfo> cameras = new Dictionary<string, ICameraInfo>();
        /// <summary>
        /// The notifier is opened when the object is created, so device events can arrive from then
        /// on.
        /// </summary>
        private readonly IDeviceNotifier deviceNotifier = DeviceNotifier.OpenDeviceNotifier();

        public CameraList()
        {
            UsbDevice.UsbErrorEvent += UsbDevice_UsbErrorEvent;
            deviceNotifier.OnDeviceNotify += deviceNotifier_OnDeviceNotify;

            Update();
        }

        void UsbDevice_UsbErrorEvent(object sender, UsbError e)
        {
            Log.ErrorFormat("Usb error: {0}, decription: {1}, error code: {2}, win32 error code: {3}", e, e.Description, e.ErrorCode, e.Win32ErrorNumber);
        }

        private void deviceNotifier_OnDeviceNotify(object sender, DeviceNotifyEventArgs e)
        {
            Update();
        }

        private void Update()
        {
            // A failed scan is logged and swallowed, which leaves the dictionary as far as that
            // scan got.
            try {
                DoUpdate();
            } catch (Exception ex) {
                Log.ErrorFormat("CameraList update exception: {0}, {1}", ex.Message, ex.StackTrace);
            }
        }

        public class CantOpenDeviceException : Exception
        {
            public CantOpenDeviceException() : base("Can't open USB device")
            {
            }
        }

        private UsbDevice OpenDevice(UsbRegistry r)
        {
            UsbDevice result;
            // Throws CantOpenDeviceException when the device can't be opened. This aborts the rest
            // of the scan, and Update then logs it.
            if (!r.Open(out result))
            {                
                throw new CantOpenDeviceException();
            }
            return result;
        }

        private void DoUpdate()
        {
            bool newCamera = false;

            // Starts with every known name. Names seen in this scan are removed, and those left
            // are closed and dropped.
            HashSet<string> toDisconnect = new HashSet<string>(cameras.Keys);

            var table = UsbDevice.AllDevices;
            
            for (int i = 0; i < table.Count; i++)
            {
                if (table[i].Vid == 0x04A9 && table[i].Pid == 0x3041)
                {
                    string name = table[i].DeviceProperties["SymbolicName"].ToString();

                    if (cameras.ContainsKey(name))
                    {
                        // A known entry whose device is no longer alive has its handle closed,
                        // with errors ignored, and is replaced by a freshly opened one.
                        if (!((CameraInfo) cameras[name]).usbDevice.UsbRegistryInfo.IsAlive)
                        {
                            try
                            {
                                ((CameraInfo) cameras[name]).usbDevice.Close();
                            }
                            catch
                            {
                                
                            }
                            cameras[name] = new CameraInfo(OpenDevice(table[i]), name);
                        }
                        toDisconnect.Remove(name);
                    }
                    else
                    {
                        newCamera = true;
                        cameras[name] = new CameraInfo(OpenDevice(table[i]), name);
                        Log.Info("New camera connected");
                        Log.InfoFormat("    {0}", cameras[name].DisplayName);
                    }
                }
            }

            foreach (var name in toDisconnect)
            {
                try
                {
                    ((CameraInfo)cameras[name]).usbDevice.Close();
                }
                catch
                {
                    
                }
                cameras.Remove(name);
            }

            // Removed or reopened devices raise no signal; only newly added ones do.
            if (newCamera)
            {
                cameraFound.OnNext(true);
                cameraReady.OnNext(Unit.Default);
            }
        }

        public override ReadOnlyCollection<ICameraInfo> Get()
        {
            // Returns a copy, so a later scan doesn't change a list already handed out.
            return new List<ICameraInfo>(cameras.Values).AsReadOnly();
        }
    }
}
