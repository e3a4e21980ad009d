/*
 * Forwards presses and releases of the first six buttons on one attached DirectInput joystick or
 * gamepad to another local process, as text commands over a named pipe. Main first claims a
 * machine-wide named mutex so a second copy exits at once. It then connects the outbound pipe,
 * picks a device and polls it every 50 ms. Six booleans hold each button's last-seen state, so a
 * press sends one Begin message and a release one End message, not one per poll. A polling failure
 * closes the pipe and ends the program after a key press.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using SharpDX.DirectInput;

class Program
{
    /// <summary>
    /// The Global prefix puts the mutex in the machine-wide namespace, so instances in different
    /// sessions also see each other.
    /// </summary>
    private const string MutexName = "Global\\FACP_Connect_SingleInstance";

    static void Main(string[] args)
    {
        Console.Title = "FACP Connect";
        if (OperatingSystem.IsWindows())
        {
            // These console sizing calls are made only on Windows. Matching the buffer to the
            // window leaves no scrollback.
            Console.SetWindowSize(60, 30);
            Console.SetBufferSize(60, 30);
        }

        // The mutex is requested with initial ownership. createdNew is false when another process
        // already holds a mutex of this name, which is how a second instance is detected.
        using var mutex = new Mutex(true, MutexName, out bool createdNew);

        if (!createdNew)
        {
            Console.WriteLine("Running multiple instances of FACP Connect is disallowed.");
            return;
        }

        // The finally block releases the mutex on every exit path below, including the early
        // returns.
        try
        {
            // The "." server name means the local machine. The pipe is write-only because this
            // process only sends commands.
            var pipeClient = new NamedPipeClientStream(".", "ControlCommPipe", PipeDirection.Out);
            try
            {
                // The connect waits up to 1000 ms for the listening end. On a timeout the program
                // ends rather than polling with nowhere to send.
                pipeClient.Connect(1000);
            }
            catch (TimeoutException)
            {
                Console.WriteLine("ERROR: Could not connect to the EVAC Control application. Please make sure that EVAC control is installed and running, then restart this app and try again.");
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            // Last-seen down state for buttons 0 to 5. Messages are sent only when a button's
            // reading differs from its flag.
            bool isFirePressed = false, isCOPressed = false, isEmPressed = false, isWeaPressed = false, isLDPressed = false, isSecPressed = false;
            var directInput = new DirectInput();
            var joystickGuid = Guid.Empty;

            // Only the first attached joystick is taken. If there is none, the first gamepad is
            // tried, and Guid.Empty still means no device was found.
            foreach (var deviceInstance in directInput.GetDevices(DeviceType.Joystick, DeviceEnumerationFlags.AttachedOnly))
            {
                joystickGuid = deviceInstance.InstanceGuid;
                Console.WriteLine($"JOYSTICK CONNECTED: {deviceInstance.ProductName}");
                break;
            }

            if (joystickGuid == Guid.Empty)
            {
                foreach (var deviceInstance in directInput.GetDevices(DeviceType.Gamepad, DeviceEnumerationFlags.AttachedOnly))
                {
                    joystickGuid = deviceInstance.InstanceGuid;
                    Console.WriteLine($"GAMEPAD CONNECTED: {deviceInstance.ProductName}");
                    break;
                }
            }

            if (joystickGuid == Guid.Empty)
            {
                Console.WriteLine("No joystick found.");
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            var joystick = new Joystick(directInput, joystickGuid);
            joystick.Properties.BufferSize = 128;
            // The device must be acquired before Poll and GetCurrentState can read it.
            joystick.Acquire();

            Console.WriteLine("Polling joystick. Press Ctrl+C to exit.");

            while (true)
            {
                var state = new JoystickState();

                try
                {
                    joystick.Poll();
                    joystick.GetCurrentState(ref state);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ERROR: {ex}");
                    Console.WriteLine("Please make sure a USB-enabled joystick or gamepad board is connected to your computer and restart FACP Connect.");

                    pipeClient.Close();
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                    return;
                }

                // Each pass checks the same six indices. The first pass updates the flags, so
                // later passes within the same poll find no change and send nothing.
                for (int i = 0; i < state.Buttons.Length; i++)
                {
                    // 0 - FIRE
                    if (state.Buttons[0] && !isFirePressed) { Console.WriteLine($"Button 0 DOWN"); isFirePressed = true; byte[] data = Encoding.UTF8.GetBytes("FireAlarmBegin"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Active FIRE"); }
                    // Example: if button 0 is held across three polls, FireAlarmBegin is sent once
                    // on the first poll and FireAlarmEnd once on the first poll that reads it up.
                    // Messages are raw UTF-8 with no delimiter or length prefix, and each is
                    // flushed at once.
                    if (!state.Buttons[0]) { if (isFirePressed) { Console.WriteLine($"Button 0 UP"); isFirePressed = false; byte[] data = Encoding.UTF8.GetBytes("FireAlarmEnd"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Cleared FIRE"); } }

                    // 1 - CO
                    if (state.Buttons[1] && !isCOPressed) { Console.WriteLine($"Button 1 DOWN"); isCOPressed = true; byte[] data = Encoding.UTF8.GetBytes("COAlarmBegin"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Active CO"); }
                    if (!state.Buttons[1]) { if (isCOPressed) { Console.WriteLine($"Button 1 UP"); isCOPressed = false; byte[] data = Encoding.UTF8.GetBytes("COAlarmEnd"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Cleared CO"); } }

                    // 2 - EMERGENCY
                    if (state.Buttons[2] && !isEmPressed) { Console.WriteLine($"Button 2 DOWN"); isEmPressed = true; byte[] data = Encoding.UTF8.GetBytes("EmergAlarmBegin"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Active EMERGENCY"); }
                    if (!state.Buttons[2]) { if (isEmPressed) { Console.WriteLine($"Button 2 UP"); isEmPressed = false; byte[] data = Encoding.UTF8.GetBytes("EmergAlarmEnd"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Cleared EMERGENCY"); } }

                    // 3 - SEVERE WEATHER
                    if (state.Buttons[3] && !isWeaPressed) { Console.WriteLine($"Button 3 DOWN"); isWeaPressed = true; byte[] data = Encoding.UTF8.GetBytes("SevWrAlarmBegin"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Active SEVERE WEATHER"); }
                    if (!state.Buttons[3]) { if (isWeaPressed) { Console.WriteLine($"Button 3 UP"); isWeaPressed = false; byte[] data = Encoding.UTF8.GetBytes("SevWrAlarmEnd"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Cleared SEVERE WEATHER"); } }

                    // 4 - LOCKDOWN
                    if (state.Buttons[4] && !isLDPressed) { Console.WriteLine($"Button 4 DOWN"); isLDPressed = true; byte[] data = Encoding.UTF8.GetBytes("LckdwnAlarmBegin"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Active LOCKDOWN"); }
                    if (!state.Buttons[4]) { if (isLDPressed) { Console.WriteLine($"Button 4 UP"); isLDPressed = false; byte[] data = Encoding.UTF8.GetBytes("LckdwnAlarmEnd"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Cleared LOCKDOWN"); } }

                    // 5 - SECURITY
                    if (state.Buttons[5] && !isSecPressed) { Console.WriteLine($"Button 5 DOWN"); isSecPressed = true; byte[] data = Encoding.UTF8.GetBytes("SecurAlarmBegin"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Active SECURITY"); }
                    if (!state.Buttons[5]) { if (isSecPressed) { Console.WriteLine($"Button 5 UP"); isSecPressed = false; byte[] data = Encoding.UTF8.GetBytes("SecurAlarmEnd"); pipeClient.Write(data, 0, data.Length); pipeClient.Flush(); Console.WriteLine("Cleared SECURITY"); } }
                }

                // This gives about 20 polls per second. A press and release that both fall between
                // two polls is never seen.
                Thread.Sleep(50);
            }
        }
        finally
        {
            // ReleaseMutex succeeds here because this thread took ownership when it created the
            // mutex.
            mutex.ReleaseMutex();
        }
    }
}
