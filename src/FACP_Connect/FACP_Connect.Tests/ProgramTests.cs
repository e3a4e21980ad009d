/*
 * Runs the built FACP_Connect.dll as a child process and checks what it prints and what it sends
 * over the "ControlCommPipe" named pipe. A file whose path goes in DIRECTINPUT_JOYSTICK or
 * DIRECTINPUT_GAMEPAD plays the device: its whitespace-separated numbers are the held buttons.
 * Each test starts the pipe server, if it wants one, before Start, so the pipe exists when the
 * program looks for it. WaitFor then polls the shared output and received buffers, and Dispose
 * kills every started process before closing the pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ProgramTests : IDisposable
{
    /// <summary>
    /// The six alarm names the pipe must see, each followed by "Begin" or "End"; holding buttons 0
    /// to 5 is expected to raise all six.
    /// </summary>
    private static readonly string[] Alarms = { "FireAlarm", "COAlarm", "EmergAlarm", "SevWrAlarm", "LckdwnAlarm", "SecurAlarm" };
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder and
    /// panel file.
    /// </summary>
    private readonly string panel = Path.Combine(Directory.CreateTempSubdirectory().FullName, "panel");
    private readonly List<Process> processes = new List<Process>();
    /// <summary>
    /// A set, because only whether a line was printed matters; Printed matches by prefix.
    /// </summary>
    private readonly HashSet<string> output = new HashSet<string>();
    private readonly StringBuilder received = new StringBuilder();
    private NamedPipeServerStream pipeServer;

    [Fact]
    public void RelaysHeldAndReleasedButtonsAndRefusesASecondInstance()
    {
        ServeEvacControl();
        // The panel file must exist before Start, because a device is found only when its file
        // exists.
        SetPanel("");
        Start("DIRECTINPUT_JOYSTICK");
        WaitFor(() => Printed("JOYSTICK CONNECTED: panel"));

        SetPanel("0 1 2\n3 4 5");
        WaitFor(() => Alarms.All(alarm => Received().Contains(alarm + "Begin")));
        // Runs with no device variable while the first instance still runs, and is expected to
        // refuse.
        Start(null);
        WaitFor(() => Printed("Running multiple instances of FACP Connect is disallowed."));

        SetPanel("");
        WaitFor(() => Alarms.All(alarm => Received().Contains(alarm + "End")));
        WaitFor(() => new[] { "FIRE", "CO", "EMERGENCY", "SEVERE WEATHER", "LOCKDOWN", "SECURITY" }.All(name => Printed("Cleared " + name)));
        // Splitting on a text that occurs once gives two pieces, so each alarm began exactly once
        // despite repeated polls.
        Assert.All(Alarms, alarm => Assert.Equal(2, Received().Split(alarm + "Begin").Length));
    }

    [Theory]
    [InlineData("DIRECTINPUT_JOYSTICK", false, "ERROR: Could not connect to the EVAC Control application")]
    [InlineData(null, true, "No joystick found.")]
    [InlineData("DIRECTINPUT_GAMEPAD", true, "GAMEPAD CONNECTED: panel")]
    public void ReportsWhatItFindsAtStart(string variable, bool evacControlRuns, string message)
    {
        // With no pipe server, the program is expected to report that it cannot reach EVAC
        // Control.
        if (evacControlRuns) ServeEvacControl();
        SetPanel("");
        Start(variable);
        WaitFor(() => Printed(message));
    }

    [Fact]
    public void ReportsALostDeviceAndClosesThePipe()
    {
        // The serving task ends only when Read returns 0, which happens when the program closes
        // its end of the pipe.
        var serving = ServeEvacControl();
        SetPanel("");
        Start("DIRECTINPUT_JOYSTICK");
        WaitFor(() => Printed("Polling joystick."));

        // Poll then fails with an IOException, which stands for an unplugged device.
        File.Delete(panel);
        WaitFor(() => Printed("ERROR: System.IO.IOException") && Printed("Please make sure a USB-enabled joystick or gamepad board is connected"));
        WaitFor(() => serving.IsCompleted);
    }

    public void Dispose()
    {
        foreach (var process in processes)
        {
            // WaitForExit makes sure the process is gone before the pipe is disposed.
            process.Kill();
            process.WaitForExit();
        }
        pipeServer?.Dispose();
    }

    private Task ServeEvacControl()
    {
        pipeServer = new NamedPipeServerStream("ControlCommPipe", PipeDirection.In);
        return Task.Run(() =>
        {
            pipeServer.WaitForConnection();
            var buffer = new byte[4096];
            int read;
            // Read returns 0 once the client disconnects; the lock is needed because the test
            // thread reads the buffer at the same time.
            while ((read = pipeServer.Read(buffer, 0, buffer.Length)) > 0)
                lock (received) received.Append(Encoding.UTF8.GetString(buffer, 0, read));
        });
    }

    private void SetPanel(string heldButtons)
    {
        // Writing a side file and then moving it over the panel file replaces it in one step, so a
        // poll does not catch it half written.
        File.WriteAllText(panel + ".new", heldButtons);
        File.Move(panel + ".new", panel, true);
    }

    private void Start(string variable)
    {
        var startInfo = new ProcessStartInfo("dotnet", "FACP_Connect.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Inherited values are removed so that only the variable this test names can point to a
        // device; null leaves neither set.
        startInfo.Environment.Remove("DIRECTINPUT_JOYSTICK");
        startInfo.Environment.Remove("DIRECTINPUT_GAMEPAD");
        if (variable != null) startInfo.Environment[variable] = panel;
        var process = Process.Start(startInfo);
        processes.Add(process);
        // Data is null at the end of the stream and is stored as an empty line; stderr is drained
        // but not kept.
        process.OutputDataReceived += (sender, line) => { lock (output) output.Add(line.Data ?? ""); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    private bool Printed(string start)
    {
        lock (output) return output.Any(line => line.StartsWith(start));
    }

    private string Received()
    {
        lock (received) return received.ToString();
    }

    private static void WaitFor(Func<bool> condition)
    {
        // The condition is retried every 50 ms and fails with "timed out" once 30 seconds have
        // passed.
        var deadline = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.Now < deadline, "timed out");
            Thread.Sleep(50);
        }
    }
}
