// Stand-in for DotRas: a phone-book entry; settings and credentials stay on the object, only its name and server go into the file.
using System.Net;
using System.Text;

namespace DotRas
{
    public enum RasVpnStrategy
    {
        Default,
        PptpOnly,
        SstpOnly,
        L2tpOnly
    }

    public enum RasPreSharedKey
    {
        Client
    }

    public class RasEntryOptions
    {
        public bool UseTypicalSettings { get; set; }
        public bool UseLogOnCredentials { get; set; }
        public bool UsePreSharedKey { get; set; }
    }

    public class RasEntry
    {
        private RasVpnStrategy vpnStrategy;
        private RasDevice device;
        private bool useRemoteDefaultGateway;
        private NetworkCredential credentials;
        private string preSharedKey;

        // The entry's lines in the phone-book file, after its [name] line
        internal readonly StringBuilder Body = new StringBuilder();

        public string Name { get; set; }
        public string DnsSuffix { get; set; }
        public RasEntryOptions Options { get; private set; }

        internal RasEntry()
        {
            Options = new RasEntryOptions();
        }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device, bool useRemoteDefaultGateway)
        {
            RasEntry entry = new RasEntry { Name = name, vpnStrategy = strategy, device = device, useRemoteDefaultGateway = useRemoteDefaultGateway };
            entry.Body.AppendLine("PhoneNumber=" + serverAddress);
            return entry;
        }

        public bool UpdateCredentials(NetworkCredential value)
        {
            credentials = value;
            return true;
        }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            preSharedKey = value;
            return true;
        }
    }
}
