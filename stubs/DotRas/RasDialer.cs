// Stand-in for DotRas: the device, the dialer and its exception. Dialling needs Windows' RAS and a VPN server and is not rebuilt.
using System;
using System.Linq;

namespace DotRas
{
    public enum RasDeviceType
    {
        Vpn
    }

    public class RasDevice
    {
        private string name;
        private RasDeviceType deviceType;

        public static RasDevice Create(string name, RasDeviceType deviceType)
        {
            return new RasDevice { name = name, deviceType = deviceType };
        }
    }

    public class RasException : Exception
    {
        public int ErrorCode { get; private set; }

        public RasException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    public class RasDialer : IDisposable
    {
        public bool AllowUseStoredCredentials { get; set; }
        public string PhoneBookPath { get; set; }
        public string EntryName { get; set; }

        public void Dial()
        {
            RasPhoneBook phoneBook = new RasPhoneBook();
            phoneBook.Open(PhoneBookPath);

            // 623: RAS's code for an entry that cannot be found
            if (!phoneBook.Entries.Any(entry => entry.Name == EntryName))
            {
                throw new RasException(623, "The system could not find the phone book entry for this connection.");
            }

            // The entry is there: the stand-in takes it as a dial that connected
        }

        public void Dispose()
        {
            // No connection or handle is held by the stand-in
        }
    }
}
