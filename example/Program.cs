using System;
using caltatra.UwpDevTools.Communication;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Converter;

namespace caltatra.UwpDevTools.Example
{
    /// <summary>
    /// Uses the library as an app does: builds a v4 "read reader ID" command for a reader on the CAN bus, checks a
    /// reader answer given on the command line, and saves then reloads a connection profile.
    /// Usage: Example.exe [answer as hex, e.g. "01 00 02 AA BB 5C 3A"]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] _args)
        {
            var settings = new ReaderConnectionSettings { IsPCanReader = true, RemotePCanAddr = 0x01100200, ProfileName = "example" };
            byte[] command = ProtocolCommands.getPCanCommand(settings.RemotePCanAddr, settings.LocalPCanAddr, Communication.Protocols.iIDv4.CMDs.Reader_ReadReaderID());
            Console.WriteLine("Read reader ID for {0:X8}: {1}", settings.RemotePCanAddr, HEXString.FromByteArray(command, " "));

            if (_args.Length > 0)
            {
                byte[] answer = ProtocolCheck.GetAnswer(HEXString.ToByteArray(string.Join(" ", _args)), true, false);
                if (answer == null)
                {
                    Console.WriteLine("Answer: not a valid frame");
                }
                else
                {
                    byte[] data = ProtocolCheck.GetDataInAnswer(answer, false);
                    Console.WriteLine("Answer: result {0:X2}, data {1}", ProtocolCheck.GetResultInAnswer(answer), data == null ? "none" : HEXString.FromByteArray(data, " "));
                }
            }

            Console.WriteLine("Profile saved: {0}", settings.SaveAsProfile(settings.ProfileName));
            ReaderConnectionSettings loaded = ReaderConnectionSettings.LoadProfile(settings.ProfileName);
            Console.WriteLine("Profile reloaded equal: {0}", ReaderConnectionSettings.Equal(settings, loaded));
            return 0;
        }
    }
}
