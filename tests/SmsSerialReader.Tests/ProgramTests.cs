/*
 * Runs each built edition of SmsSerialReader (Connect and Pro) as a separate dotnet process and
 * checks its exit code, standard output and standard error. Each test sets the attached sensors
 * through SMS_API_SENSORS and points LD_LIBRARY_PATH at stubs/bin, where the program's native
 * library is loaded from. Run collects the three results. AssertResults then expects exit 0, empty
 * stderr and one "RESULT|" line per sensor. AssertError expects exit 1, empty stdout and exactly
 * one "ERROR|" line.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Apex.SmsSerialReader.Tests;

public class ProgramTests
{
    private const string Vid = "0547";
    private const string Pid = "2000";
    private const string Guid = "{00000000-0000-0000-0000-000000000000}";
    /// <summary>
    /// Climbs five levels from the test output folder to the repository root, which assumes the
    /// usual bin/&lt;configuration&gt;/&lt;framework&gt; layout.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    // Starts a built program as a user would, with the stand-ins in stubs/bin and the given sensors attached.
    private static (int Code, string Out, string Err) Run(string edition, string sensors, params string[] args)
    {
        // Reusing this relative output path under the edition's project runs the program from the
        // same configuration and framework as the tests.
        var output = Path.GetRelativePath(Path.Combine(Root, "tests", "SmsSerialReader.Tests"), AppContext.BaseDirectory);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "src", edition, "SmsSerialReader", output, "SmsSerialReader.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "bin");
        start.Environment["SMS_API_SENSORS"] = sensors;
        using var process = Process.Start(start)!;
        // Reading stdout asynchronously while stderr is drained keeps either pipe from filling and
        // blocking the child, which could deadlock two synchronous reads.
        var standardOutput = process.StandardOutput.ReadToEndAsync();
        var standardError = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, standardOutput.Result, standardError);
    }

    private static void AssertResults((int Code, string Out, string Err) run, params string[] lines)
    {
        Assert.Equal((0, ""), (run.Code, run.Err));
        // Output is compared as one string, so line order, count and each trailing newline all
        // matter.
        Assert.Equal(string.Concat(Array.ConvertAll(lines, line => "RESULT|" + line + Environment.NewLine)), run.Out);
    }

    private static void AssertError((int Code, string Out, string Err) run, string message)
    {
        Assert.Equal((1, "", "ERROR|" + message + Environment.NewLine), run);
    }

    [Theory]
    [InlineData("Connect", "Usage: SmsSerialReader.exe <vid-hex> <pid-hex> <device-interface-guid>")]
    [InlineData("Pro", "Usage: SmsSerialReader.exe <vid-hex> <pid-hex> <device-interface-guid> [slot-index]", Vid, Pid, Guid, "0", "1")]
    [InlineData("Connect", "VID or PID is not valid hexadecimal.", "0x0547", Pid, Guid)]
    [InlineData("Pro", "VID or PID is not valid hexadecimal.", Vid, "10000", Guid)]
    [InlineData("Pro", "Slot index must be 0..7, or \"all\".", Vid, Pid, Guid, "8")]
    public void BadArgumentsAreRejectedBeforeAnySensorCall(string edition, string message, params string[] args)
    {
        // The sensor list is readable for these VID and PID values, so only argument checks can
        // produce the error.
        AssertError(Run(edition, "2000:1A:02F3:05", args), message);
    }

    [Fact]
    public void ConnectReadsTheAttachedSensor()
    {
        AssertResults(Run("Connect", "2000:1A:02F3:05", Vid, Pid, Guid), "1A02F3|05");
    }

    [Theory]
    [InlineData("2001:1A:02F3:05", "USB_OpenDevice did not return a valid handle.")]
    [InlineData("2000:1A:02F3:05!", "USB_OpenPipe failed.")]
    [InlineData("2000:00:0000:05", "HPK_GetSensorInformation returned 0x00000000 with serial 000000.")]
    public void ConnectFailuresGiveOneErrorLine(string sensors, string message)
    {
        AssertError(Run("Connect", sensors, Vid, Pid, Guid), message);
    }

    [Fact]
    public void ProReadsTheSensorAtTheSlot()
    {
        // With the slot omitted, Pro reads slot 0. Slot 2 is past the two listed sensors.
        const string sensors = "2000:1A:02F3:05,2000:1B:0100:07";
        AssertResults(Run("Pro", sensors, Vid, Pid, Guid, "1"), "1B0100|07");
        AssertResults(Run("Pro", sensors, Vid, Pid, Guid), "1A02F3|05");
        AssertError(Run("Pro", sensors, Vid, Pid, Guid, "2"), "No sensor present at slot 2.");
    }

    [Fact]
    public void ProAllReadsEveryReadableSensor()
    {
        // The sensor marked "!" is skipped and the rest are reported in list order. "ALL" below
        // shows the keyword is matched without regard to case.
        AssertResults(Run("Pro", "2000:1A:02F3:05,2000:1C:0003:01!,2000:1B:0100:07", Vid, Pid, Guid, "all"),
            "1A02F3|05", "1B0100|07");
        AssertError(Run("Pro", "2000:1A:02F3:05!", Vid, Pid, Guid, "ALL"), "No sensor could be identified.");
    }
}
