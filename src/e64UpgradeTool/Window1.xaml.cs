/*
 * Main window and shared state of the upgrade tool. The window lists the upgrade packages bundled
 * in the executable, builds the six-step sequence, and starts it when the button is clicked. A
 * DispatcherTimer polls the sequence for progress, step text and errors. It also answers the two
 * prompts that the worker thread blocks on. e64Context implements every step's context interface,
 * so one object carries the address, paths, parsed version and manufacturer. It also carries the
 * flags and AutoResetEvent through which the worker and UI threads hand over the user's decisions.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Reflection;

using Bratazo.Tools;

namespace e64UpgradeTool
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// A single context instance is shared by all steps and by the timer handler. Its fields
        /// are written from both the worker thread and the UI thread.
        /// </summary>
        e64Context context;
        Sequence sequence;
        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        public Window1()
        {
            InitializeComponent();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // The TimeSpan(Int64) constructor counts 100-ns ticks, so this interval is 0.5 ms and
            // the timer fires about as often as the dispatcher can run it.
            dispatcherTimer.Interval = new TimeSpan(5000);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            context = new e64Context();
            String[] upgrades = context.Upgrades;
            // Turns on the manufacturer query, which e64Context leaves off by default. Without it,
            // manufacturerValid stays false and the check prompt below asks whether to upgrade
            // anyway.
            context.manufacturerCheckEnabled = true;
            // Upgrades gives the file names without ".zip". Only names containing both filter
            // substrings are listed, with underscores shown as spaces.
            foreach (String upgrade in upgrades)
                if (upgrade.Contains("NCI") && upgrade.Contains("BRATAZO"))
                    comboBox1.Items.Add(upgrade.Replace('_', ' '));
            // With no matching package, the list stays empty and button1_Click returns at once.
            if (comboBox1.Items.Count > 0)
                comboBox1.SelectedItem = comboBox1.Items[0];
            textBox1.Text = context.Address;
            sequence = new Sequence();
            // The order matters: the version check must pass before anything is extracted or
            // uploaded, and the reset, wait and verify steps run only after a successful upload.
            sequence.Add(new HttpCheckFirmware(context));
            sequence.Add(new ExtractUpgradeFile(context));
            sequence.Add(new UploadFiles(context));
            sequence.Add(new HttpReset(context));
            sequence.Add(new WaitRestart(context));
            sequence.Add(new HttpVerifyFirmwareVersion(context));
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Deletes both temp folders. The finalizer calls Clear again, and the null checks
            // there stop a second deletion.
            context.Clear();
        }

        private void textBox1_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Window2 edit = new Window2();
            edit.deviceAddress = context.address;
            edit.defaultDeviceAddress = context.address;
            edit.ShowDialog();
            // The address left in edit.deviceAddress after the dialog closes replaces the
            // context's address, so every step of the next run uses it.
            context.address = edit.deviceAddress;
            textBox1.Text = context.address;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (comboBox1.SelectedItem == null) return;
            // The display text becomes a file name again by turning spaces back into underscores,
            // so this round trip works only for package names without spaces.
            String selectedUpdate = comboBox1.SelectedItem.ToString().Replace(' ', '_');
            try
            {
                progressBar1.Value = 0;
                label1.Content = "";
                // upgradeFile must be set before Start because ExtractUpgradeFile reads it. The
                // folder is the one the context constructor unpacked the bundled packages into.
                context.upgradeFile = context.upgradePath + "\\" + selectedUpdate + ".zip";
                sequence.Start();
                dispatcherTimer.Start();
                // The button stays disabled until the timer handler sees that the run has ended.
                button1.IsEnabled = false;
            }
            catch
            {
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            String error = null;
            Boolean ok = true;
            String versionText;

            // Progress is a percentage. When a step has failed, it is reset to 0 just below.
            progressBar1.Value = sequence.GetProgress(); 

            // GetCurrentError returns true only after a step has failed. The label then shows that
            // step's error text instead of its action text.
            if (sequence.GetCurrentError(ref error))
            {
                label1.Content = error;
                progressBar1.Value = 0;
                ok = false;
            }
            else label1.Content = sequence.GetCurrentAction();
            
            // When the run has ended, the timer stops and the button is enabled again. After
            // success, the bar and label are cleared. After a failure, the error text stays
            // visible.
            if (!sequence.IsActive())
            {
                dispatcherTimer.Stop();
                BitmapImage bitmapImage = new BitmapImage();
                if (ok)
                {
                    bitmapImage.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                                                    ".e64UpgradeTools.Bitmap1.bmp");
                    progressBar1.Value = 0;
                    label1.Content = "";
                }
                else
                {
                    image1.UpdateLayout();
                }
                button1.IsEnabled = true;
            }
            else
            {
                // checkVersion is raised by the worker thread in CheckVersion, which then blocks
                // on the event. Every path below ends with VersionChecked, which releases the
                // worker. Passing false makes the first step fail.
                if (context.checkVersion)
                {
                    MessageBoxResult result;

                    // Cleared before any prompt, so that ticks inside the prompt's modal loop do not
                    // open it again.
                    context.checkVersion = false;

                    // A missing or unreadable version reply always ends the run here. The user can
                    // only acknowledge the message.
                    if (!context.versionValid)
                    {
                        result = MessageBox.Show(
                            "Version not available\nPlease, check ETS Settings",
                            "Current Firmware Version",
                            MessageBoxButton.OK,
                            MessageBoxImage.Question);
                        context.VersionChecked(false);
                        return;
                    }
                    Byte[] version = context.Version;

                    // Without a manufacturer reply the user may still continue. Answering Yes
                    // returns before the first-byte and manufacturer checks below, so those checks
                    // are skipped.
                    if (!context.manufacturerValid)
                    {
                        result = MessageBox.Show(
                            "Manufacturer not available\nUpgrade Anyway?",
                            "Current Firmware Version",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        context.VersionChecked(result == MessageBoxResult.Yes);
                        return;
                    }
                    Byte[] manufacturer = context.Manufacturer;
                    // The two manufacturer bytes form a 16-bit id. For example, reply "00EF" gives
                    // bytes 0x00 and 0xEF, so manuId is 0x00EF and matches case 0xEF.
                    Int32 manuId = manufacturer[0] << 8 | manufacturer[1];

                    // Any first version byte other than 0x04 is rejected. A six-digit version
                    // reply sets that byte to 0x08, so such replies always stop here.
                    if (version[0] != 0x04)
                    {
                        result = MessageBox.Show(
                            "No NCI Gateway\nUpgrade not applicable",
                            "Current Firmware Version",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
                        context.VersionChecked(false);
                        return;
                    }
                    // Only the three listed ids pass. Any other id ends the run after the message.
                    switch (manuId)
                    {
                        case 0xEF: // BRATAZO
                        case 0x01:
                        case 0xCE: // BELROVO
                            break;
                        default: 
                            result = MessageBox.Show(
                                "Manufacturer not supported\nUpgrade not applicable",
                                "Current Firmware Version",
                                MessageBoxButton.OK,
                                MessageBoxImage.Exclamation);
                            context.VersionChecked(false);
                            return;
                    }
                    // The label prefix depends on the manufacturer id. Version bytes 2 and 3 are
                    // printed in decimal, so bytes 0x02 and 0x0A read as "V 2.10".
                    switch (manuId)
                    {
                        case 0xEF:
                            versionText = "BRATAZO NCI V " + version[2].ToString() + "." + version[3].ToString();
                            break;
                        case 0xCE:
                            versionText = "BELROVO Interface V " + version[2].ToString() + "." + version[3].ToString();
                            break;
                        default:
                            versionText = "NCI V " + version[2].ToString() + "." + version[3].ToString();
                            break;
                    }
                    result = MessageBox.Show("Found " + versionText + "\nUpgrade Device?", "Current Firmware",
                                            MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                    context.VersionChecked(result == MessageBoxResult.Yes);
                }

                // verifyVersion is raised by VerifyVersion in the last step, which blocks on the
                // same event until VersionVerified is called.
                if (context.verifyVersion)
                {
                    Byte[] version = context.Version;
                    MessageBoxResult result;

                    context.verifyVersion = false;

                    if (!context.versionValid)
                    {
                        // With no readable version after the restart, the message depends on
                        // whether the package's file name contains "partial". Both cases make the
                        // last step fail.
                        if (!context.UpgradeFile.Contains("partial"))
                        {
                            result = MessageBox.Show(
                                "Device has been set to default. Please, reprogram with ETS",
                                "Verify Firmware Version",
                                MessageBoxButton.OK,
                                MessageBoxImage.Exclamation);
                            context.VersionVerified(false);
                            return;
                        }

                        result = MessageBox.Show(
                            "Version not available\nPlease check device",
                            "Verify Firmware Version",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
                        context.VersionVerified(false);
                        return;
                    }
                    // The same first-byte rule applies as before the upgrade, so a six-digit reply
                    // also fails here.
                    if (version[0] != 0x04)
                    {
                        result = MessageBox.Show(
                            "No Gateway\nPlease check device",
                            "Verify Firmware Version",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
                        context.VersionVerified(false);
                        return;
                    }
                    versionText = "V " + version[2].ToString() + "." + version[3].ToString();
                    result = MessageBox.Show("Found " + versionText,
                                                "Verify Firmware Version",
                                                MessageBoxButton.OK, 
                                                MessageBoxImage.Exclamation);
                    // Acknowledging the found version with OK makes the last step, and so the run,
                    // succeed.
                    context.VersionVerified(result == MessageBoxResult.OK);
                }
            }
        }
    }

    /// <summary>
    /// Implements all of the steps' context interfaces over one set of public fields, which Window1
    /// also reads and writes directly.
    /// </summary>
    class e64Context : 
        Bratazo.Tools.IExtractUpgradeFileContext,
        Bratazo.Tools.IUploadFilesContext,
        Bratazo.Tools.IHttpVerifyFirmwareVersionContext,
        Bratazo.Tools.IHttpCheckFirmwareContext,
        Bratazo.Tools.IHttpResetContext,
        Bratazo.Tools.IWaitRestartContext
    {
        public String[] upgradeFiles;
        public String upgradeFile;
        public String upgradePath, uploadPath;
        /// <summary>
        /// Default device address. textBox1 shows it, and the address dialog can replace it.
        /// </summary>
        public String address = "192.168.10.134";
        public String password = "PASSWORD_PLACEHOLDER";
        
        /// <summary>
        /// The version query is on by default. The manufacturer query is off until Window_Loaded
        /// turns it on.
        /// </summary>
        public Boolean versionCheckEnabled = true;
        public Boolean versionValid = false;
        /// <summary>
        /// Holds the four bytes set by VersionFromString. The bytes are meaningful only while
        /// versionValid is true, since a failed parse can leave the array partly overwritten.
        /// </summary>
        public Byte[] version = new Byte[4];

        public Boolean manufacturerCheckEnabled = false;
        public Boolean manufacturerValid = false;
        public Byte[] manufacturer = new Byte[2];

        /// <summary>
        /// checkVersion and verifyVersion are request flags that the worker thread sets and the UI
        /// clears. checkVersionOk and verifyVersionOk carry the user's answer back.
        /// </summary>
        public Boolean checkVersion = false;
        public Boolean checkVersionOk = false;
        public Boolean verifyVersion = false;
        public Boolean verifyVersionOk = false;
        /// <summary>
        /// Pause in milliseconds used by WaitRestart. 8000 gives the device 8 s to restart.
        /// </summary>
        public Int32 waitTime = 8000;
        /// <summary>
        /// Starts unset. Each Set from VersionChecked or VersionVerified releases one WaitOne and
        /// then resets on its own.
        /// </summary>
        AutoResetEvent ev = new AutoResetEvent(false);

        public e64Context()
        {
            // Both working folders sit under the TEMP directory, and Clear deletes both again.
            upgradePath = Tools.GetTempPath() + "ups";
            uploadPath = Tools.GetTempPath() + "upl";
            DirectoryInfo di = new DirectoryInfo(upgradePath);
            if (!di.Exists)
                di.Create();

            // The bundled packages are copied out first and the folder is listed afterwards, so
            // packages left from an earlier start are listed too.
            UpdateUpgradeFiles();
            CollectUpgradeFiles();
        }

        ~e64Context()
        {
            Clear();
        }

        public void Clear()
        {
            DirectoryInfo di;
            // Each path is set to null once deleted, so a later Clear, for example from the
            // finalizer after Window_Unloaded, does nothing.
            if (upgradePath != null)
            {
                di = new DirectoryInfo(upgradePath);
                if (di.Exists)
                    di.Delete(true);
                upgradePath = null;
            }
            if (uploadPath != null)
            {
                di = new DirectoryInfo(uploadPath);
                if (di.Exists)
                    di.Delete(true);
                uploadPath = null;
            }
        }

        /// <summary>
        /// Log messages from the steps are discarded.
        /// </summary>
        public void Log(String logMessage)
        {
        }

        public String[] Upgrades
        {
            get
            {
                String[] names = new String[upgradeFiles.Length];
                Int32 ix;
                for (Int32 i = 0; i < upgradeFiles.Length; i++)
                {
                    // Cuts at the last '.', so "A_B.zip" gives "A_B".
                    ix = upgradeFiles[i].LastIndexOf('.');
                    names[i] = upgradeFiles[i].Substring(0, ix);
                }
                return names;
            }
        }

        public String UpgradeFile
        {
            get
            {
                return upgradeFile;
            }
        }

        public String UpgradePath
        {
            get
            {
                return upgradePath;
            }
        }

        public String UploadPath
        {
            get
            {
                return uploadPath;
            }
        }

        public String Address
        {
            get
            {
                return address;
            }
        }

        public String Password
        {
            get
            {
                return password;
            }
        }

        public Boolean VersionCheckEnabled
        {
            get
            {
                return versionCheckEnabled;
            }
        }

        public void VersionFromString(String versionString)
        {
            if (versionString == null)
            {
                versionValid = false;
                return;
            }

            // Keeps only the text before the last line break, so "04010203\n" becomes "04010203".
            // A break at index 0 is left in place.
            Int32 ix = versionString.LastIndexOf('\n');
            if (ix > 0) 
                versionString = versionString.Substring(0,ix);
            
            try
            {
                String vs;
                // Eight hex digits give four bytes. For example, "04010203" gives 0x04, 0x01,
                // 0x02, 0x03.
                if (versionString.Length == 8)
                {
                    vs = versionString.Substring(0, 2);
                    version[0] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                    vs = versionString.Substring(2, 2);
                    version[1] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                    vs = versionString.Substring(4, 2);
                    version[2] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                    vs = versionString.Substring(6, 2);
                    version[3] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else if (versionString.Length == 6)
                {
                    // Six hex digits fill bytes 1 to 3, and byte 0 is forced to 0x08. For example,
                    // "010203" gives 0x08, 0x01, 0x02, 0x03.
                    version[0] = 0x08;
                    vs = versionString.Substring(0, 2);
                    version[1] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                    vs = versionString.Substring(2, 2);
                    version[2] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                    vs = versionString.Substring(4, 2);
                    version[3] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    // Any other length, or non-hex text caught below, marks the version invalid
                    // and leaves versionValid false.
                    versionValid = false;
                    return;
                }
            }
            catch
            {
                versionValid = false;
                return;
            }

            // versionValid becomes true only after every byte has parsed.
            versionValid = true;
        }

        public Byte[] Version
        {
            get
            {
                // Returns the internal array itself, or null when the last parse failed.
                return versionValid ? version : null;
            }
        }

        public Boolean ManufacturerCheckEnabled
        {
            get
            {
                return manufacturerCheckEnabled;
            }
        }

        public void ManufacturerFromString(String manufacturerString)
        {
            if (manufacturerString == null)
            {
                manufacturerValid = false;
                return;
            }

            // Uses the same trimming rule as VersionFromString. Exactly four hex digits then give
            // two bytes, so "00EF" gives 0x00 and 0xEF.
            Int32 ix = manufacturerString.LastIndexOf('\n');
            if (ix > 0)
                manufacturerString = manufacturerString.Substring(0, ix);

            try
            {
                String vs;
                if (manufacturerString.Length == 4)
                {
                    vs = manufacturerString.Substring(0, 2);
                    manufacturer[0] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                    vs = manufacturerString.Substring(2, 2);
                    manufacturer[1] = Byte.Parse(vs, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    manufacturerValid = false;
                    return;
                }
            }
            catch
            {
                manufacturerValid = false;
                return;
            }

            manufacturerValid = true;
        }

        public Byte[] Manufacturer
        {
            get
            {
                return manufacturerValid ? manufacturer : null;
            }
        }

        public String ManufacturerName
        {
            get
            {
                // Maps the two-byte id to a display name. Ids not in the list give "Unknown", and
                // an invalid reply gives null.
                if (!manufacturerValid) return null;
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0x64)
                {
                    return "Schneider";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0xEF)
                {
                    return "BRATAZO";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0x0C)
                {
                    return "Merten";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0x83)
                {
                    return "MDT";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0xC8)
                {
                    return "BEG";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0x19)
                {
                    return "Gewiss";
                }
                else if (manufacturer[0] == 0x01 && manufacturer[1] == 0x62)
                {
                    return "Meanwell";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0xE8)
                {
                    return "ThebenHTS";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0x48)
                {
                    return "Theben";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0x80)
                {
                    return "ESYLUX";
                }
                else if (manufacturer[0] == 0x00 && manufacturer[1] == 0xCE)
                {
                    return "BELROVO";
                }
                else
                {
                    return "Unknown";
                }
            }
        }

        public Int32 WaitTime
        {
            get
            {
                return waitTime;
            }
        }

        void UpdateUpgradeFiles()
        {
            Assembly assembly;
            String[] names;
            String outputFileName;
            Byte[] buffer = new Byte[4096];

            assembly = Assembly.GetExecutingAssembly();
            names = assembly.GetManifestResourceNames();
            for (Int32 i = 0; i < names.Length; i++)
            {
                // Only embedded resources whose names end in ".zip" are copied out.
                if (names[i].EndsWith(".zip"))
                {
                    Stream inStream = null;
                    FileStream outFileStream = null;
                    try
                    {
                        Int32 count;
                        inStream = assembly.GetManifestResourceStream(names[i]);
                        // The file name is the text after the second-to-last '.'. For example,
                        // resource "X.Resources.Pkg_A.zip" is written as "Pkg_A.zip", and
                        // "X.Pkg.A.zip" becomes "A.zip".
                        Int32 ix = names[i].LastIndexOf('.');
                        ix = names[i].LastIndexOf('.', ix - 1);
                        outputFileName = upgradePath + "\\" + names[i].Substring(ix + 1);
                        // CreateNew throws if the file already exists, so a package already in the
                        // folder is left as it is and the catch moves on to the next resource.
                        outFileStream = File.Open(outputFileName, FileMode.CreateNew);
                        while ((count = inStream.Read(buffer, 0, 4096)) > 0)
                            outFileStream.Write(buffer, 0, count);
                        outFileStream.Close();
                        inStream.Close();
                    }
                    catch 
                    {
                        // if file already exists exception is thrown
                    }
                    finally
                    {
                        if (outFileStream != null) outFileStream.Close();
                        if (inStream != null) inStream.Close();
                    }
                }
            }
        }

        void CollectUpgradeFiles()
        {
            DirectoryInfo di = new DirectoryInfo(upgradePath);
            Int32 count = 0;
            // The first pass counts the .zip files to size the array. The second pass fills it in
            // the same order.
            foreach (FileInfo fi in di.GetFiles())
            {
                if (fi.Name.EndsWith(".zip"))
                    count++;
            }
            upgradeFiles = new String[count];
            count = 0;
            foreach (FileInfo fi in di.GetFiles())
            {
                if (fi.Name.EndsWith(".zip"))
                    upgradeFiles[count++] = fi.Name;
            }
        }

        public Boolean CheckVersion()
        {
            // Called on the worker thread. It raises the flag that the timer handler polls, then
            // blocks until VersionChecked sets the event.
            checkVersion = true;
            ev.WaitOne();
            return checkVersionOk;
        }

        public void VersionChecked(Boolean ok)
        {
            // The answer is stored before the flag is cleared and the event is set, so the worker
            // reads the new value when it wakes.
            checkVersionOk = ok;
            checkVersion = false;
            ev.Set();
        }

        public Boolean VerifyVersion()
        {
            // Uses the same handshake for the final verification, answered by VersionVerified.
            verifyVersion = true;
            ev.WaitOne();
            return verifyVersionOk;
        }

        public void VersionVerified(Boolean ok)
        {
            verifyVersionOk = ok;
            verifyVersion = false;
            ev.Set();
        }
    }
}
