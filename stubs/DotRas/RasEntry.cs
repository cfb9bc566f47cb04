// Stand-in for DotRas: a phone-book entry; its server, and on Update its options and DNS suffix, go into the file, credentials stay on the object.
using System;
using System.Collections.Generic;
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

        // The phone book's entries that this entry was added to or read from
        internal RasEntryCollection Owner;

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

        public bool Update()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "DnsSuffix", DnsSuffix },
                { "UseTypicalSettings", Options.UseTypicalSettings ? "1" : "0" },
                { "UseLogOnCredentials", Options.UseLogOnCredentials ? "1" : "0" },
                { "UsePreSharedKey", Options.UsePreSharedKey ? "1" : "0" }
            };

            // Keep the entry's other lines, and write these settings in place of any earlier ones
            StringBuilder body = new StringBuilder();
            foreach (string line in Body.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!settings.ContainsKey(line.Split('=')[0]))
                {
                    body.AppendLine(line);
                }
            }

            foreach (KeyValuePair<string, string> setting in settings)
            {
                body.AppendLine(setting.Key + "=" + setting.Value);
            }

            Body.Clear().Append(body);
            Owner.Save();
            return true;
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
