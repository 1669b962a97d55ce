using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Apex.Connect.SmsSerialReader;

internal static class Program
{
    /// <summary>
    /// Passed by reference to the native call. Field order and types set the layout the native side
    /// reads, so reordering or retyping fields changes what it receives.
    /// </summary>
    private struct UnitIntegrationParameter
    {
        public ushort Xray_Incident_Threshold;
        public ushort Xray_Integration_End_Threshold;
        public double Integration_Time;
    }

    /// <summary>
    /// Filled by the native call as an out parameter. It holds the integration parameters first,
    /// then the lot serial, sensor type and firmware version.
    /// </summary>
    private struct UnitSensorInformation
    {
        public UnitIntegrationParameter IntegParam;
        public ushort Lot_Serial_No;
        public byte Sensor_Type;
        public byte Firmware_Version;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string path);

    [DllImport("SMS_API.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr USB_OpenDevice(ushort productId);

    [DllImport("SMS_API.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr USB_OpenPipe(IntPtr deviceHandle);

    [DllImport("SMS_API.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint HPK_GetSensorInformation(
        IntPtr deviceHandle,
        ref UnitIntegrationParameter integParam,
        out UnitSensorInformation sensorInfo);

    [DllImport("SMS_API.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void USB_CloseDevice(IntPtr deviceHandle);

    /// <summary>
    /// Either prints one RESULT line to stdout and returns 0, or writes one ERROR line to stderr
    /// and returns 1.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            return Fail("Usage: SmsSerialReader.exe <vid-hex> <pid-hex> <device-interface-guid>");
        }

        // Digits are parsed without a prefix, so "0A5F" parses but "0x0A5F" fails, and values
        // above FFFF fail.
        if (!ushort.TryParse(args[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var vendorId) ||
            !ushort.TryParse(args[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var productId))
        {
            return Fail("VID or PID is not valid hexadecimal.");
        }

        // A trailing separator is removed, so "C:\app\" becomes "C:\app".
        var directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        // This must run before the first SMS_API call, because P/Invoke loads the library on first
        // use.
        if (!SetDllDirectory(directory))
        {
            return Fail("SetDllDirectory failed with Win32 error " + Marshal.GetLastWin32Error() + ".");
        }

        // Starts at -1 so the finally block skips closing if opening never succeeded.
        var deviceHandle = new IntPtr(-1);
        try
        {
            deviceHandle = USB_OpenDevice(productId);
            if (deviceHandle == IntPtr.Zero || deviceHandle == new IntPtr(-1))
            {
                return Fail("USB_OpenDevice did not return a valid handle.");
            }

            var pipeHandle = USB_OpenPipe(deviceHandle);
            if (pipeHandle == IntPtr.Zero || pipeHandle == new IntPtr(-1))
            {
                return Fail("USB_OpenPipe failed.");
            }

            var integrationParameter = new UnitIntegrationParameter
            {
                Xray_Incident_Threshold = 440,
                Xray_Integration_End_Threshold = 437,
                Integration_Time = 350.0
            };

            var result = HPK_GetSensorInformation(deviceHandle, ref integrationParameter, out var sensorInfo);
            // Sensor type as two hex digits followed by lot number as four, e.g. type 0x12 and lot
            // 0x0034 give "120034".
            var serial = sensorInfo.Sensor_Type.ToString("X2") + sensorInfo.Lot_Serial_No.ToString("X4");
            // A nonzero status and an all-zero serial both count as failure.
            if (result != 0 || serial == "000000")
            {
                return Fail("HPK_GetSensorInformation returned 0x" + result.ToString("X8") + " with serial " + serial + ".");
            }

            Console.Out.WriteLine("RESULT|" + serial + "|" + sensorInfo.Firmware_Version.ToString("X2"));
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing DLL or entry point, becomes an ERROR line with
            // exit code 1.
            return Fail(ex.GetType().FullName + ": " + ex.Message);
        }
        finally
        {
            // Runs on every exit after the device opened, including failure returns. Exceptions
            // from closing are swallowed so they cannot replace the exit code.
            if (deviceHandle != IntPtr.Zero && deviceHandle != new IntPtr(-1))
            {
                try
                {
                    USB_CloseDevice(deviceHandle);
                }
                catch
                {
                }
            }
        }
    }

    private static int Fail(string message)
    {
        // Line breaks become spaces so each message stays on one line.
        Console.Error.WriteLine("ERROR|" + message.Replace('\r', ' ').Replace('\n', ' '));
        return 1;
    }
}
