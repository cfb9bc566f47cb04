// Stand-in for DotRas: the user's phone book, kept as a file in the phone books' INI form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DotRas
{
    public enum RasPhoneBookType
    {
        User
    }

    public class RasPhoneBook : IDisposable
    {
        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        public void Open(string phoneBookPath)
        {
            Entries = new RasEntryCollection(phoneBookPath);

            // A file that does not exist yet is an empty phone book
            if (!File.Exists(phoneBookPath))
            {
                return;
            }

            RasEntry entry = null;
            foreach (string line in File.ReadAllLines(phoneBookPath))
            {
                if (line.StartsWith("[") && line.TrimEnd().EndsWith("]"))
                {
                    entry = new RasEntry { Name = line.Trim().Trim('[', ']'), Owner = Entries };
                    Entries.Items.Add(entry);
                }
                else if (entry != null && line.Trim() != "")
                {
                    // Keep the entry's own lines as they stand when the book is written back
                    entry.Body.AppendLine(line);
                }
            }
        }

        public void Dispose()
        {
            // The file is read and written whole, so nothing is held open
        }
    }

    public class RasEntryCollection : IEnumerable<RasEntry>
    {
        private readonly string path;
        internal readonly List<RasEntry> Items = new List<RasEntry>();

        internal RasEntryCollection(string path)
        {
            this.path = path;
        }

        public void Add(RasEntry item)
        {
            item.Owner = this;
            Items.Add(item);
            Save();
        }

        public bool Remove(RasEntry item)
        {
            bool removed = Items.Remove(item);
            Save();
            return removed;
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (RasEntry entry in Items)
            {
                text.AppendLine("[" + entry.Name + "]").Append(entry.Body).AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        public IEnumerator<RasEntry> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
