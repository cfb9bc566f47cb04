/*
 * Runs a small dialog that creates a Windows VPN phone-book entry from form fields, optionally
 * dials it, and can save or preload those fields as an XML settings file. The constructor first
 * hooks assembly resolution so DotRas can load from embedded resources. It then prefills the form
 * from settings.xml when that file parses. The create handler validates, writes the entry to the
 * current user's phone book, and shuts the application down after a successful dial or a declined
 * connect prompt. The save handler writes the same fields into the XML layout that the constructor
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using DotRas;
using Microsoft.Win32;
using System.Xml;

namespace CreateVPNDialog
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The resolve handler is attached before InitializeComponent and before any DotRas type is
        /// touched, so any later load of the library can be served from the embedded copy.
        /// </summary>
        public MainWindow()
        {
            // We're using the DotRas library and since we're only distributing the .exe file without the .dll file we need this
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // Example: a request for "DotRas, Version=…, Culture=neutral" yields the simple
                // name "DotRas", so the resource looked up is "CreateVPNDialog.DotRas.dll".
                string resourceName = "CreateVPNDialog." + new System.Reflection.AssemblyName(args.Name).Name + ".dll";

                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Returning null lets the runtime continue its normal failure path for
                    // assemblies that are not embedded here.
                    if (stream == null)
                    {
                        return null; // Not one of our embedded assemblies.
                    }

                    // The buffer is sized from the resource stream's full length, and the bytes
                    // are loaded as an in-memory assembly.
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return System.Reflection.Assembly.Load(assemblyData);
                }
            };

            InitializeComponent();

            // Attempt to load settings:
            // Fill out the dialog with any settings from our settings.xml file.
            if (System.IO.File.Exists("settings.xml") == false)
            {
                // The relative name is resolved against the current working directory, so a
                // settings file elsewhere is not seen and the form stays empty.
                return; // Settings file does not exist.
            }

            XmlDocument xml = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the file are not fetched
            // while loading.
            xml.XmlResolver = null;
            
            try
            {
                // On a parse error the exception is swallowed, leaving DocumentElement null, which
                // the check below turns into an early return.
                xml.Load("settings.xml");
            }
            catch(Exception ex)
            {
                // This exception just means that the .xml file is not a valid xml file, so
                // we'll ignore it and just be dumb instead.
            }

            if (xml.DocumentElement == null)
            {
                return; // Nothing usable was loaded.
            }

            // Let's start loading each settings value into our dialog.
            XmlNode type             = xml.DocumentElement.SelectSingleNode("/settings/type");
            // These absolute paths only match when the root element is named settings;
            // SelectSingleNode takes the first match, and absent elements give null and leave
            // their field untouched.
            XmlNode server           = xml.DocumentElement.SelectSingleNode("/settings/server");
            XmlNode username         = xml.DocumentElement.SelectSingleNode("/settings/username");
            XmlNode password         = xml.DocumentElement.SelectSingleNode("/settings/password");
            XmlNode ipsec_psk        = xml.DocumentElement.SelectSingleNode("/settings/ipsec_psk");
            XmlNode dns_suffix       = xml.DocumentElement.SelectSingleNode("/settings/dns_suffix");
            XmlNode name             = xml.DocumentElement.SelectSingleNode("/settings/name");
            XmlNode default_gateway  = xml.DocumentElement.SelectSingleNode("/settings/default_gateway");

            if (type != null)
            {
                // Matching ignores case, and the indexes assume the combo box order AUTO, PPTP,
                // SSTP, L2TP; any other text leaves the selection unchanged.
                switch(type.InnerText.ToUpper())
                {
                    case "AUTO":
                        this.VPNTypeInput.SelectedIndex = 0;
                    break;

                    case "PPTP":
                        this.VPNTypeInput.SelectedIndex = 1;
                    break;

                    case "SSTP":
                        this.VPNTypeInput.SelectedIndex = 2;
                    break;

                    case "L2TP":
                        this.VPNTypeInput.SelectedIndex = 3;
                    break;
                }
            }

            if (server != null)
            {
                this.VPNServerInput.Text = server.InnerText;
            }

            if (username != null)
            {
                this.VPNUsernameInput.Text = username.InnerText;
            }

            if (password != null)
            {
                try
                {
                    // Passwords are stored as Base64 of their UTF-8 bytes, the inverse of what the
                    // save handler writes; text that is not valid Base64 throws, and the field is
                    // then left empty.
                    this.VPNPasswordInput.Password = Encoding.UTF8.GetString(Convert.FromBase64String(password.InnerText));
                }
                catch(Exception ex)
                {
                    // Probably a FormatException, but let's consider ourselves dumb and ignore the stuff.
                }
                
            }

            if (ipsec_psk != null)
            {
                try
                {
                    this.VPNIPsecPSKInput.Password = Encoding.UTF8.GetString(Convert.FromBase64String(ipsec_psk.InnerText));
                }
                catch (Exception ex) { } // Let's be dumb
            }

            if (dns_suffix != null)
            {
                this.VPNDNSSuffixInput.Text = dns_suffix.InnerText;
            }

            if (name != null)
            {
                this.VPNNameInput.Text = name.InnerText;
            }

            if (default_gateway != null)
            {
                bool defaultGatewayState = false;
                // TryParse ignores case, so "True" written by the save handler reads back as
                // checked; unparsable or empty text leaves the value false.
                bool.TryParse(default_gateway.InnerText, out defaultGatewayState);

                this.VPNDefaultGatewayInput.IsChecked = defaultGatewayState;
            }
        }

        /// <summary>
        /// Validates, creates the entry, stores options and credentials, then offers to dial, which
        /// is the only point where the new entry is taken out again.
        /// </summary>
        private void VPNCreateButton_Click(object sender, RoutedEventArgs e)
        {
            // Check client-side form fields
            List<String> invalidFields = new List<String>();

            // Validation trims only for the emptiness test; the untrimmed text is what becomes the
            // entry name.
            if (VPNNameInput == null || VPNNameInput.Text.Trim() == "")
            {
                invalidFields.Add("Navn");
            }

            if (VPNServerInput == null || VPNServerInput.Text.Trim() == "")
            {
                invalidFields.Add("Server");
            }

            if (invalidFields.Count > 0)
            {
                // Both fields empty gives the list "Navn, Server" in one message.
                MessageBox.Show("Du må fylle inn følgende felt: " + String.Join(", ", invalidFields.ToArray()), "Feil", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Create VPN entry
            var phoneBook = new DotRas.RasPhoneBook();
            // The per-user phone book is used, and this same path is handed to the dialer later so
            // it finds the new entry.
            string path = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
            phoneBook.Open(path);

            // Check if entry with this name already exists
            foreach (RasEntry currentEntry in phoneBook.Entries)
            {
                // The comparison is ordinal and case-sensitive, so names differing only in case
                // pass this check.
                if (currentEntry.Name == VPNNameInput.Text)
                {
                    MessageBox.Show("En VPN-tilkobling med dette navnet eksisterer allerede.", "Feil", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    phoneBook.Dispose();
                    return;
                }
            }

            // Lookup type model
            RasVpnStrategy typeModel = RasVpnStrategy.Default;

            // The combo box text decides the strategy; "AUTO" or any unmatched text keeps
            // RasVpnStrategy.Default.
            switch(VPNTypeInput.Text.ToUpper())
            {
                case "PPTP":
                    typeModel = RasVpnStrategy.PptpOnly;
                break;
                
                case "SSTP":
                    typeModel = RasVpnStrategy.SstpOnly;
                break;

                case "L2TP":
                    typeModel = RasVpnStrategy.L2tpOnly;
                break;
            }

            // Create device
            RasDevice device = RasDevice.Create(VPNNameInput.Text, RasDeviceType.Vpn);


            // Create entry
            var entry = RasEntry.CreateVpnEntry(VPNNameInput.Text, VPNServerInput.Text, typeModel, device, (bool)VPNDefaultGatewayInput.IsChecked);
            // The entry joins the phone book before options and credentials are set, so those
            // later changes apply to a stored entry and are persisted by the Update call below.
            phoneBook.Entries.Add(entry);

            // Set "use typical settings"
            entry.Options.UseTypicalSettings = true;
            
            // Set credentials
            if (VPNUsernameInput != null && VPNUsernameInput.Text != "" && VPNPasswordInput != null && VPNPasswordInput.Password != "")
            {
                // A username and password are stored only when both are non-empty; otherwise the
                // entry is set to use the Windows logon credentials.
                entry.Options.UseLogOnCredentials = false;
                var credentials = new System.Net.NetworkCredential { UserName = VPNUsernameInput.Text, Password = VPNPasswordInput.Password };
                entry.UpdateCredentials(credentials);
            }
            else
            {
                // An empty username with a typed password also lands here, and the password is
                // then not stored.
                entry.Options.UseLogOnCredentials = true;
            }

            // Set DNS suffix
            entry.DnsSuffix = VPNDNSSuffixInput.Text;

            // Set IPsec PSK (L2TP only)
            if (typeModel == RasVpnStrategy.L2tpOnly && VPNIPsecPSKInput.Password != null && VPNIPsecPSKInput.Password != "")
            {
                // The pre-shared key is stored only for the L2TP strategy, matching the field
                // being enabled only for that type.
                entry.Options.UsePreSharedKey = true;
                entry.UpdateCredentials(RasPreSharedKey.Client, VPNIPsecPSKInput.Password);
            }

            // Save the options and DNS suffix set after the entry was added
            entry.Update();

            // Ask user whether or not they would like to connect to the VPN now.
            if(MessageBox.Show("Opprettet VPN-tilkobling, koble til nå?", "Tilkobling opprettet", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var dialer = new DotRas.RasDialer();
                // Stored credentials are allowed so the dial uses the username, password or key
                // just saved rather than prompting.
                dialer.AllowUseStoredCredentials = true;
                dialer.PhoneBookPath = path;
                dialer.EntryName = VPNNameInput.Text;

                try
                {
                    // A successful dial shows a confirmation and ends the application, leaving the
                    // new entry in the phone book.
                    dialer.Dial();
                    MessageBox.Show("Koblet til VPN uten feil.", "Tilkoblet", MessageBoxButton.OK, MessageBoxImage.Information);
                    Application.Current.Shutdown();
                }
                catch (DotRas.RasException ex)
                {
                    MessageBox.Show(ex.Message + " (" + ex.ErrorCode + ")", "Feil", MessageBoxButton.OK, MessageBoxImage.Hand);
                    // On a dial failure the entry just created is removed again, so a retry with
                    // the same name passes the duplicate check.
                    phoneBook.Entries.Remove(entry);
                    dialer.Dispose();
                    phoneBook.Dispose();
                    return;
                }
            }
            else
            {
                // Close dialog
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Writes the form into an XML file with the element names the constructor reads, so a
        /// saved file renamed to settings.xml prefills the dialog on the next start.
        /// </summary>
        private void VPNCreateSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Check client-side form fields
            List<String> invalidFields = new List<String>();

            if (VPNNameInput == null || VPNNameInput.Text.Trim() == "")
            {
                invalidFields.Add("Navn");
            }

            if (VPNServerInput == null || VPNServerInput.Text.Trim() == "")
            {
                invalidFields.Add("Server");
            }

            if (invalidFields.Count > 0)
            {
                MessageBox.Show("Du må fylle inn følgende felt: " + String.Join(", ", invalidFields.ToArray()), "Feil", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var dialog = new SaveFileDialog();
            dialog.FileName = "settings";
            dialog.DefaultExt = ".xml";
            dialog.Filter = "XML-fil (.xml)|*.xml";

            // ShowDialog returns a nullable bool; anything but true, including a cancelled dialog,
            // writes nothing.
            bool? result = dialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            XmlDocument xml = new XmlDocument();

            // Create settings XMLElement
            XmlNode settings = xml.CreateElement("settings");

            // Add new nodes to settings element

            XmlNode type = xml.CreateElement("type");
            // The type and server elements are always written, and the type text round-trips
            // through the constructor's case-insensitive switch.
            type.AppendChild(xml.CreateTextNode(this.VPNTypeInput.Text));
            settings.AppendChild(type);

            XmlNode server = xml.CreateElement("server");
            server.AppendChild(xml.CreateTextNode(this.VPNServerInput.Text));
            settings.AppendChild(server);

            if (VPNUsernameInput != null && VPNUsernameInput.Text != "")
            {
                XmlNode username = xml.CreateElement("username");
                username.AppendChild(xml.CreateTextNode(this.VPNUsernameInput.Text));
                settings.AppendChild(username);
            }

            if (VPNPasswordInput != null && VPNPasswordInput.Password != "")
            {
                XmlNode password = xml.CreateElement("password");
                // The secret is written as Base64 of its UTF-8 bytes, the form the constructor
                // decodes; an empty field writes no element.
                password.AppendChild(xml.CreateTextNode(Convert.ToBase64String(Encoding.UTF8.GetBytes(this.VPNPasswordInput.Password))));
                settings.AppendChild(password);
            }

            if (VPNIPsecPSKInput != null && VPNIPsecPSKInput.Password != "")
            {
                XmlNode ipsec_psk = xml.CreateElement("ipsec_psk");
                ipsec_psk.AppendChild(xml.CreateTextNode(Convert.ToBase64String(Encoding.UTF8.GetBytes(this.VPNIPsecPSKInput.Password))));
                settings.AppendChild(ipsec_psk);
            }

            if (VPNDNSSuffixInput != null && VPNDNSSuffixInput.Text != "")
            {
                XmlNode dns_suffix = xml.CreateElement("dns_suffix");
                dns_suffix.AppendChild(xml.CreateTextNode(this.VPNDNSSuffixInput.Text));
                settings.AppendChild(dns_suffix);
            }

            if (VPNNameInput != null && VPNNameInput.Text != "")
            {
                XmlNode name = xml.CreateElement("name");
                name.AppendChild(xml.CreateTextNode(this.VPNNameInput.Text));
                settings.AppendChild(name);
            }

            if (VPNDefaultGatewayInput != null)
            {
                XmlNode default_gateway = xml.CreateElement("default_gateway");
                // IsChecked is a nullable bool, so this writes "True" or "False", or empty text
                // when indeterminate, which reads back as false.
                default_gateway.AppendChild(xml.CreateTextNode(this.VPNDefaultGatewayInput.IsChecked.ToString()));
                settings.AppendChild(default_gateway);
            }

            // Add settings node to xml document
            xml.AppendChild(settings);

            // Save and overwrite exisisting xml document
            xml.Save(dialog.FileName);
        }

        /// <summary>
        /// Keeps the pre-shared key field usable only when the L2TP entry is selected.
        /// </summary>
        private void VPNTypeInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This event will also be triggered upon initial load, so let's check that the form has loaded before doing stuff.
            if (VPNTypeInput == null || VPNIPsecPSKInput == null)
            {
                // During InitializeComponent the event can fire before these controls exist, so
                // the toggle waits until both are assigned.
                return;
            }

            // Let's check and lookup the current index to see what we should do with the IPSec PSK field
            if (VPNTypeInput.SelectedIndex == 3)
            {
                // L2tpOnly index
                this.VPNIPsecPSKInput.IsEnabled = true;
                // Index 3 is the L2TP position, the same index the constructor assigns for "L2TP".
                this.VPNIPsecPSKInput.Opacity = 1;
            }
            else
            {
                // Any other type index
                this.VPNIPsecPSKInput.IsEnabled = false;
                // Besides being disabled, the field is dimmed to half opacity, while any text
                // already typed stays in place and is still saved by the save handler.
                this.VPNIPsecPSKInput.Opacity = 0.5d;
            }

            return;
        }
    }
}
