// Stand-in for SharpDX.DirectInput and a joystick: DIRECTINPUT_JOYSTICK or DIRECTINPUT_GAMEPAD names a text file of the held buttons' numbers; deleting it unplugs the device.
using System;
using System.Collections.Generic;
using System.IO;

namespace SharpDX.DirectInput
{
    public enum DeviceType { Joystick, Gamepad }

    public enum DeviceEnumerationFlags { AttachedOnly }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string ProductName { get; set; }
    }

    public class DirectInput
    {
        internal readonly Dictionary<Guid, string> Files = new Dictionary<Guid, string>();

        public IList<DeviceInstance> GetDevices(DeviceType type, DeviceEnumerationFlags flags)
        {
            var devices = new List<DeviceInstance>();
            var file = Environment.GetEnvironmentVariable(type == DeviceType.Joystick ? "DIRECTINPUT_JOYSTICK" : "DIRECTINPUT_GAMEPAD");
            if (File.Exists(file))
            {
                var guid = Guid.NewGuid();
                Files[guid] = file;
                devices.Add(new DeviceInstance { InstanceGuid = guid, ProductName = Path.GetFileName(file) });
            }
            return devices;
        }
    }

    public class JoystickProperties
    {
        public int BufferSize { get; set; }
    }

    public class JoystickState
    {
        public bool[] Buttons { get; } = new bool[128];
    }

    public class Joystick
    {
        private readonly string file;
        private string[] heldButtons;

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            file = directInput.Files[instanceGuid];
        }

        public JoystickProperties Properties { get; } = new JoystickProperties();

        /// <summary>
        /// Acquire does nothing in this stub, while SharpDX acquires the device for input.
        /// </summary>
        public void Acquire() { }

        public void Poll()
        {
            try { heldButtons = File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries); }
            catch (IOException) { throw new IOException($"The joystick {file} is no longer connected."); }
        }

        public void GetCurrentState(ref JoystickState state)
        {
            // Only sets the held buttons to true and never clears any, unlike SharpDX, which fills
            // the state from the device.
            foreach (var button in heldButtons) state.Buttons[int.Parse(button)] = true;
        }
    }
}
