/*
 * Keeps a table of open connections keyed by device type, interface and IP, and guards every read
 * or write of the table with a lock on it. addComm first closes any connection registered under
 * the same key, so each key holds at most one connection. closeDevice removes the entry, closes it
 * and raises DISCONNECT through IDT_Device; closeAllDevices repeats this for each entry. Further
 * helpers format a display name and pause or resume listening on connections.
 */
using System.Collections.Generic;
using System.Linq;

namespace IDTechSDK
{
    /// <summary>The open connections, by device type, interface and IP address.</summary>
    public static class Profile
    {
        static readonly Dictionary<string, IDTechComm> comms = new Dictionary<string, IDTechComm>();

        /// <summary>
        /// Enum names joined by "|": KIOSKIII on USB with a null or empty IP both give
        /// "IDT_DEVICE_KIOSKIII|INTERFACE_USB|".
        /// </summary>
        static string key(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip)
        {
            return type + "|" + connection + "|" + (ip ?? "");
        }

        public static IDTechComm getComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip)
        {
            IDTechComm comm;
            lock (comms)
                return comms.TryGetValue(key(type, connection, ip), out comm) ? comm : null;
        }

        internal static void addComm(IDTechComm comm)
        {
            // Replacing a connection closes the old one and raises DISCONNECT for it before the
            // new one is stored.
            closeDevice(comm.getDeviceType(), comm.getDeviceConnection(), comm.getIP());
            lock (comms)
                comms[key(comm.getDeviceType(), comm.getDeviceConnection(), comm.getIP())] = comm;
        }

        public static bool deviceIsInitialized(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip)
        {
            return getComm(type, connection, ip) != null;
        }

        /// <summary>Closes the connection, if open, and reports DISCONNECT.</summary>
        public static void closeDevice(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip)
        {
            // The lookup and the removal each take the lock separately. close() and the DISCONNECT
            // event run outside it, so callback code never runs while the table is locked.
            IDTechComm comm = getComm(type, connection, ip);
            if (comm == null)
                return;
            lock (comms)
                comms.Remove(key(type, connection, ip));
            comm.close();
            IDT_Device.raise(type, DeviceState.DISCONNECT, null, null, RETURN_CODE.RETURN_CODE_SUCCESS);
        }

        public static void closeAllDevices()
        {
            List<IDTechComm> all;
            // The values are copied under the lock because closeDevice removes entries.
            // Enumerating the dictionary while removing from it would throw
            // InvalidOperationException.
            lock (comms)
                all = comms.Values.ToList();
            foreach (IDTechComm comm in all)
                closeDevice(comm.getDeviceType(), comm.getDeviceConnection(), comm.getIP());
        }

        public static string IDT_DEVICE_String(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip)
        {
            // For example, KIOSKIII with INTERFACE_SERIAL and an empty IP gives "KIOSK III
            // (Serial)". INTERFACE_USB gives "KIOSK III (USB)". INTERFACE_NONE gives only "KIOSK
            // III".
            string name = type == IDT_DEVICE_Types.IDT_DEVICE_KIOSKIII ? "KIOSK III"
                : type == IDT_DEVICE_Types.IDT_DEVICE_NONE ? "NONE" : type.ToString().Replace("IDT_DEVICE_", "");
            if (connection == DEVICE_INTERFACE_Types.INTERFACE_NONE)
                return name;
            string link = connection == DEVICE_INTERFACE_Types.INTERFACE_SERIAL ? "Serial" : connection.ToString().Replace("INTERFACE_", "");
            return name + " (" + link + (string.IsNullOrEmpty(ip) ? "" : " " + ip) + ")";
        }

        public static void pauseListen(IDTechComm comm)
        {
            comm.pauseListen(true);
        }

        public static void resumeListen(IDTechComm comm)
        {
            comm.pauseListen(false);
        }

        /// <summary>Pauses (or resumes) listening on the given connection, or on all when null.</summary>
        public static void disableBackroundListen(bool disable, IDTechComm comm)
        {
            List<IDTechComm> all;
            lock (comms)
                all = comm != null ? new List<IDTechComm> { comm } : comms.Values.ToList();
            foreach (IDTechComm c in all)
                c.pauseListen(disable);
        }

        /// <summary>Looks for a USB reader now instead of at the next monitoring pass.</summary>
        public static void discoverDevice()
        {
            IDT_Device.checkUSB();
        }
    }
}
