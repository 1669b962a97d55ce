/*
 * Identifies sensors attached through the native SMS_API library and prints one line per sensor
 * with its serial and firmware version. Main checks the arguments, then points DLL loading at the
 * executable's folder. It calls USB_OpenDevice again and again, treating each new handle as the
 * next slot, then opens a pipe and queries sensor information for the slot it wants. Results go to
 * stdout as RESULT lines, failures go through Fail to stderr with exit code 1, and the finally
 * block closes every handle that was collected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Apex.Pro.SmsSerialReader
{
    internal static class Program
    {
        /// <summary>
        /// Lets SMS_API.dll resolve from the executable's folder. DllImport loads the library on
        /// its first call, so this must succeed before any USB_ or HPK_ call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        [DllImport("SMS_API.dll")]
        private static extern IntPtr USB_OpenDevice(ushort productId);

        [DllImport("SMS_API.dll")]
        private static extern IntPtr USB_OpenPipe(IntPtr deviceHandle);

        [DllImport("SMS_API.dll")]
        private static extern void USB_CloseDevice(IntPtr deviceHandle);

        [DllImport("SMS_API.dll")]
        private static extern uint HPK_GetSensorInformation(IntPtr deviceHandle,
            ref UnitIntegrationParameter integParam, out UnitSensorInformation sensorInfo);

        private struct UnitIntegrationParameter
        {
            public ushort Xray_Incident_Threshold;
            public ushort Xray_Integration_End_Threshold;
            public double Integration_Time;
        }

        private struct UnitSensorInformation
        {
            public UnitIntegrationParameter IntegParam;
            public ushort Lot_Serial_No;
            public byte Sensor_Type;
            public byte Firmware_Version;
        }

        /// <summary>
        /// Counts both a zero handle and -1 as a failed open.
        /// </summary>
        private static bool Bad(IntPtr handle)
        {
            return handle == IntPtr.Zero || handle == new IntPtr(-1);
        }

        private static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4)
                return Fail("Usage: SmsSerialReader.exe <vid-hex> <pid-hex> "
                    + "<device-interface-guid> [slot-index]");

            ushort vid;
            ushort pid;
            if (!ushort.TryParse(args[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vid) ||
                !ushort.TryParse(args[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid))
                return Fail("VID or PID is not valid hexadecimal.");

            // With only three arguments, slot 0 is read.
            int slot = 0;
            bool scanAll = false;
            if (args.Length == 4)
            {
                // "all" enumerates every sensor SMS_API can see.
                if (string.Equals(args[3], "all", StringComparison.OrdinalIgnoreCase))
                    scanAll = true;
                else if (!int.TryParse(args[3], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out slot) || slot < 0 || slot > 7)
                    return Fail("Slot index must be 0..7, or \"all\".");
            }

            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (!SetDllDirectory(dir))
                return Fail("SetDllDirectory failed with Win32 error "
                    + Marshal.GetLastWin32Error() + ".");

            // Records every opened handle, including those skipped for lower slots, so the finally
            // block closes each one.
            List<IntPtr> opened = new List<IntPtr>();
            try
            {
                // Slots are reached by opening devices in sequence. For example, with slot 2 the
                // handles for s=0 and s=1 are added and skipped, and only s=2 is queried. With
                // "all", up to eight opens are tried.
                int probeTo = scanAll ? 7 : slot;
                int found = 0;
                for (int s = 0; s <= probeTo; s++)
                {
                    IntPtr dev = USB_OpenDevice(pid);
                    // A repeat of an already-seen handle means there was nothing new to open.
                    if (Bad(dev) || opened.Contains(dev))
                    {
                        // In scan mode the first missing or repeated handle ends the scan rather
                        // than failing.
                        if (scanAll)
                            break;
                        return Fail("No sensor present at slot " + slot + ".");
                    }
                    opened.Add(dev);

                    if (!scanAll && s < slot)
                        continue;

                    // A pipe is opened only for slots that are actually queried.
                    if (Bad(USB_OpenPipe(dev)))
                    {
                        if (scanAll)
                            continue;
                        return Fail("USB_OpenPipe failed for slot " + slot + ".");
                    }

                    // Fixed integration parameters are sent by ref with the information request.
                    UnitIntegrationParameter integ = new UnitIntegrationParameter();
                    integ.Xray_Incident_Threshold = 440;
                    integ.Xray_Integration_End_Threshold = 437;
                    integ.Integration_Time = 350.0;

                    UnitSensorInformation info;
                    uint ret = HPK_GetSensorInformation(dev, ref integ, out info);

                    // The serial is the sensor type as two hex digits followed by the lot serial
                    // as four. For example, type 0x1A with lot 0x00FF gives "1A00FF". An all-zero
                    // serial counts as no sensor.
                    string serial = info.Sensor_Type.ToString("X2") + info.Lot_Serial_No.ToString("X4");
                    if (ret != 0 || serial == "000000")
                    {
                        if (scanAll)
                            continue;
                        return Fail("HPK_GetSensorInformation returned 0x" + ret.ToString("X8")
                            + " with serial " + serial + ".");
                    }

                    // Fixed format: serial, then firmware version.
                    Console.Out.WriteLine("RESULT|" + serial + "|"
                        + info.Firmware_Version.ToString("X2"));
                    found++;
                }

                // Reached only when the loop finishes; in scan mode, a run in which every slot
                // failed is still an error.
                if (found == 0)
                    return Fail("No sensor could be identified.");
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(ex.GetType().FullName + ": " + ex.Message);
            }
            finally
            {
                foreach (IntPtr dev in opened)
                {
                    // Close errors are swallowed so the remaining handles still get closed.
                    try { USB_CloseDevice(dev); }
                    catch { }
                }
            }
        }

        private static int Fail(string message)
        {
            // Carriage returns and newlines become spaces, so each error stays on a single ERROR
            // line.
            Console.Error.WriteLine("ERROR|" + message.Replace('\r', ' ').Replace('\n', ' '));
            return 1;
        }
    }
}
