// Stand-in for EVAC Control, the host program that serves the "ControlCommPipe" pipe: it prints each alarm that FACP Connect begins or ends.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

class Program
{
    static void Main(string[] args)
    {
        var activeAlarms = new HashSet<string>();
        var buffer = new byte[4096];

        while (true)
        {
            using var pipeServer = new NamedPipeServerStream("ControlCommPipe", PipeDirection.In);
            Console.WriteLine("EVAC Control stand-in: waiting for FACP Connect. Press Ctrl+C to exit.");
            pipeServer.WaitForConnection();
            Console.WriteLine("FACP Connect connected.");

            var received = "";
            int read;
            while ((read = pipeServer.Read(buffer, 0, buffer.Length)) > 0)
            {
                received += Encoding.UTF8.GetString(buffer, 0, read);
                Match message;
                while ((message = Regex.Match(received, "^(.+?)(Begin|End)")).Success)
                {
                    received = received.Substring(message.Length);
                    var alarm = message.Groups[1].Value;
                    if (message.Groups[2].Value == "Begin" ? activeAlarms.Add(alarm) : activeAlarms.Remove(alarm)) Console.WriteLine(message.Value);
                }
            }

            Console.WriteLine("FACP Connect disconnected.");
        }
    }
}
