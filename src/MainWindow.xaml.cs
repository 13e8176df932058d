/*
 * Runs a WPF window that removes a product from the machine. Start launches a worker thread that
 * finds the product's installations through WMI and uninstalls them, and falls back to silent
 * uninstaller executables found on disk. It then deletes leftover folders, files and registry
 * keys. Stop, or closing the window, sets a shared abort flag that every loop and recursive walk
 * polls. Progress goes into an observable log bound to the window, with worker-thread calls
 * marshalled to the dispatcher. Shared counters and the error flag are cleared by Reset before
 * each run and printed by ReportStats at the end.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Management;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace Uninstaller
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Running; ButtonName reads it directly to choose the button label.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Cooperative cancel flag: set from the UI thread and polled by the worker between steps
        /// and inside each enumeration, so stopping takes effect only at the next check.
        /// </summary>
        private bool _abort;
        /// <summary>
        /// Set by any caught failure; it decides whether the run ends as "failed with errors"
        /// rather than "completed", but does not stop the run.
        /// </summary>
        private bool _error;
        private int _installationsCleaned;
        private int _foldersDeleted;
        private int _filesDeleted;
        private ulong _bytesDeleted;
        private Thread _runner;
        /// <summary>
        /// Result of the most recent CountInstalls call; Clean relies on it being refreshed by each
        /// recount to decide which later phases run.
        /// </summary>
        private int _lastCount;

        /// <summary>
        /// Bound through DataContext; it must only be changed on the UI thread, which is why
        /// AddToLog marshals worker calls.
        /// </summary>
        private ObservableCollection<string> _log = new ObservableCollection<string>();
        public MainWindow()
        {
            InitializeComponent();
            // The window binds to its own properties, such as ButtonName and Log.
            this.DataContext = this;
        }

        /// <summary>
        /// While a run is active the close is cancelled and an abort is requested instead; the
        /// window closes only on a later close attempt made after the worker has finished.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if(Running)
            {
                _abort = true;
                e.Cancel = true;
                Abort();
            }
        }

        /// <summary>
        /// Always true, so messages logged as verbose-only are shown as well.
        /// </summary>
        private bool Verbose
        {
            get
            {
                return true;
            }
        }

        public string ButtonName
        {
            // Reads the field rather than Running; the Running setter raises the change
            // notification for this property.
            get { return (!_running ? "Start" : "Stop"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public ObservableCollection<string> Log
        {
            get { return _log; }
        }

        private void Reset()
        {
             _installationsCleaned = 0;
            _foldersDeleted = 0;
            _filesDeleted = 0;
            _bytesDeleted = 0;
            _error = false;
            _abort = false;
            _log.Clear();
        }

        /// <summary>
        /// Matches AddToLog's signature so the dispatcher can invoke it with the text and flag as
        /// arguments.
        /// </summary>
        public delegate void LogAdder(string text, bool verboseOnly);
        private void AddToLog(string text, bool verboseOnly = false)
        {
            // Compares the calling thread with the worker. If it is the worker, the call is
            // re-issued synchronously on the application dispatcher, where this test fails and the
            // else branch adds the line.
            if (_runner != null && Dispatcher.CurrentDispatcher.Thread == _runner)
            {
                // We are in the _runner thread, so we must jump thread to access the observable collection
                Application.Current.Dispatcher.Invoke(new LogAdder(AddToLog), text, verboseOnly);
            }
            else
            {
                // Verbose-only lines are dropped unless Verbose is true.
                if (!verboseOnly || this.Verbose)
                {
                    _log.Add(text);
                }
            }

        }

        private bool Running
        {
            get
            {
                return this._running;
            }

            set
            {
                this._running = value;
                // Notifies the binding so the button text switches between "Start" and "Stop"
                // whenever a run starts or ends.
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ButtonName"));
                }
            }
        }

        private void Abort()
        {
            // Only requests the stop; the worker finishes its current item, then logs the aborted
            // summary and clears Running itself.
            AddToLog("Stopping, please wait...");
            _abort = true;
        }

        /// <summary>
        /// Toggles between starting a worker and requesting an abort. Running is set before the
        /// thread exists, so a second click during start-up takes the abort path.
        /// </summary>
        private void button_Click_2(object sender, RoutedEventArgs e)
        {
            if (!Running)
            {
                Running = true;
                // Clears _abort and the counters before the new thread starts, so a stale abort
                // from the previous run cannot stop this one at once.
                Reset();
                _runner = new Thread(Clean);
                _runner.Start();
            }
            else
            {
                Abort();
            }
        }

        /// <summary>
        /// Worker entry point. It recounts installations between phases. Example: two installs
        /// found and both WMI uninstalls succeed, so the recount at the fallback test gives 0 and
        /// _lastCount becomes 0. The disk fallback is then skipped and file cleanup runs. If they
        /// fail, the recount gives 2 and the disk uninstallers run. The second recount then decides
        /// between the "could not uninstall" message and cleanup.
        /// </summary>
        private void Clean()
        {
            int installsCount = CountInstalls();
            if (installsCount > 0)
            {
                UninstallPrograms();
            }
            else
            {
                AddToLog("No installations found");
            }

            // Short-circuit order matters: when _lastCount is already 0, no recount happens and
            // _lastCount stays 0 for the test below.
            if (!_abort && _lastCount > 0 && CountInstalls() > 0)
            {
                // If the uninstalls all failed, it may be due to corrupted uninstall registries.
                // Fall back to an explicit uninstaller run. Don't do this if the uninstalls fully worked using the registered uninstaller
                CleanPrograms();
            }

            if (!_abort)
            {
                // This test uses _lastCount from the recount just above (or from the first count
                // if that recount was skipped), then counts yet again after the disk fallback.
                if (_lastCount > 0 && CountInstalls() > 0)
                {
                    AddToLog("Could not uninstall all instances. Will not clean other files");
                }
                else
                {
                    // Each cleanup phase is guarded separately so an abort during one phase skips
                    // all the later ones.
                    if (!_abort)
                    {
                        CleanProgramFolders();
                    }
                    if (!_abort)
                    {
                        CleanProgData();
                    }
                    if (!_abort)
                    {
                        CleanUserData();
                    }
                    if (!_abort)
                    {
                        CleanPresetFolders();
                    }
                    if (!_abort)
                    {
                        CleanRegistry();
                    }
                }
            }

            // Abort takes priority over errors in the summary line; the statistics are reported in
            // every case.
            if (_abort)
            {
                AddToLog("Uninstall aborted:-");
            }
            else if (_error)
            {
                AddToLog("Uninstall failed with errors:-");
            } else
            {
                AddToLog("Uninstall completed:-");
            }
     
            ReportStats();
            // Clearing the flag before Running is set to false leaves the window ready for a new
            // run.
            _abort = false;
            Running = false;
        }

        private void ReportStats()
        {
            AddToLog("Number of installation removed: " + _installationsCleaned);
            AddToLog("Additional folders removed: " + _foldersDeleted);
            AddToLog("Additional files removed: " + _filesDeleted);
            // Converts bytes to mebibytes. Example: 5,242,880 bytes / 1,048,576 = 5.0, formatted
            // as "5.00MB" using the current culture's decimal separator.
            double mb = _bytesDeleted / (1024.0 * 1024.0);
            String s = string.Format("{0:F2}MB", mb);
            AddToLog("Total bytes deleted: " + s);
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

  
        /// <summary>
        /// Queries every Win32_Product entry and counts those whose Name contains the product name;
        /// the match is case-sensitive. An abort stops the enumeration early with a partial count.
        /// A failed query leaves the count at 0 and sets _error.
        /// </summary>
        private int CountInstalls()
        {
            
            AddToLog("Searching for installations");
            int count = 0;
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection products = null;
            try
            {
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product");
                products = searcher.Get();
                foreach (ManagementObject queryObj in products)
                {
                    if (_abort)
                    {
                        break;
                    }
                    try {
                        // An entry without a Name throws here; it is skipped and only marks
                        // _error.
                        var name = queryObj["Name"].ToString();
                        if (name.Contains("Audio Architect"))
                        {
                            ++count;
                        }
                    } catch
                    {
                        _error = true;
                    }
                }
            } catch
            {
                _error = true;
            } finally
            {
                if (products != null)
                {
                    products.Dispose();
                }
                searcher.Dispose();
            }
            // Stored for Clean's phase decisions as well as returned.
            _lastCount = count;
            return count;
        }

        /// <summary>
        /// Calls the WMI Uninstall method on each matching product in turn and counts only those
        /// that report success.
        /// </summary>
        private void UninstallPrograms()
        {
            if (_abort)
            {
                return;
            }
            AddToLog("Attempting to uninstall from Control Panel");
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection products = null;
            try
            {
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product");
                products = searcher.Get();
                foreach (ManagementObject queryObj in products)
                {
                    if (_abort)
                    {
                        break;
                    }
                    try
                    {
                        string name = queryObj["Name"].ToString();
                        if (name.Contains("Audio Architect"))
                        {
                            var result = queryObj.InvokeMethod("Uninstall", null);
                            // The method's return value is cast to uint; 0 is treated as success
                            // and any other code is logged with the product name and counted as
                            // not removed.
                            if (((uint)result) != 0)
                            {
                                AddToLog("Failed to uninstall " + name + ", error " + result);
                            }
                            else
                            {
                                AddToLog("Successfully uninstalled " + name);
                                ++_installationsCleaned;
                            }
                        }
                    }
                    catch
                    {
                        // A per-product exception is not logged, only flagged, and the loop moves
                        // on to the next product.
                        _error = true;
                    }
                }
            }
            catch
            {
                AddToLog("Failed to gather list of installed applications");
                _error = true;
            }
            finally
            {
                if (products != null)
                {
                    products.Dispose();
                }
                if (searcher != null)
                {
                    searcher.Dispose();
                }
            }
        }

        /// <summary>
        /// Walks root and then subfolders down to depth levels, running the first matching
        /// executable found in a folder with "/s". Depth 1 means root plus its immediate children.
        /// The match tests the full path, so a folder name containing the text also matches every
        /// .exe inside it.
        /// </summary>
        private void FindAndUninstall(string root, string contains, int depth)
        {
            if (_abort)
            {
                return;
            }
            if (!Directory.Exists(root))
            {
                return;
            }
            try
            {
                var files = Directory.GetFiles(root);
                foreach (var f in files)
                {
                    if (f.Contains(contains) && f.EndsWith(".exe"))
                    {
                        // Runs the executable directly, not through the shell, and blocks the
                        // worker until it exits; the abort flag is not checked while waiting.
                        Process p = Process.Start(new ProcessStartInfo(f, "/s") { UseShellExecute = false });
                        if (p != null) {
                            p.WaitForExit();
                            // Only exit code 0 counts as an installation removed; other codes are
                            // not logged or flagged.
                            if (p.ExitCode == 0)
                            {
                                AddToLog("Successfully uninstalled from disk, " + Path.GetFileName(f));
                                ++_installationsCleaned;
                            }
                            p.Dispose();
                        }
                        // Returns after the first matching executable whatever its exit code, so
                        // its subfolders and further files in the same folder are not searched.
                        return;
                    }
                }
            }
            catch
            {

            }

            // Listing errors in either step are ignored silently and do not set _error.
            try
            {
                if (depth > 0)
                {
                    var dirs = Directory.GetDirectories(root);
                    foreach (var d in dirs)
                    {
                        if (_abort)
                        {
                            break;
                        }
                        FindAndUninstall(d, contains, depth - 1);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Same walk as FindAndUninstall, but a folder holding a matching executable is deleted
        /// whole by FindAndDelete instead of being run. Depth 1 covers root and its direct
        /// children.
        /// </summary>
        private void FindAndDeleteMatching(string root, string contains, int depth)
        {
            if (_abort)
            {
                return;
            }
            if (!Directory.Exists(root))
            {
                return;
            }
            try {
                var files = Directory.GetFiles(root);
                foreach (var f in files)
                {
                    if (f.Contains(contains) && f.EndsWith(".exe"))
                    {
                        // Deletes the containing folder rather than the file, then stops searching
                        // that branch since the folder is gone.
                        FindAndDelete(root);
                        return;
                    }
                }
            } catch
            {

            }

            try
            {
                if (depth > 0)
                {
                    var dirs = Directory.GetDirectories(root);
                    foreach (var d in dirs)
                    {
                        if (_abort)
                        {
                            break;
                        }
                        FindAndDeleteMatching(d, contains, depth - 1);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Searches the common application data folder and its immediate subfolders for an
        /// executable whose path contains the product name, and runs each one silently.
        /// </summary>
        private void CleanPrograms()
        {
            AddToLog("Attempting to uninstall from disk");
            FindAndUninstall(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AudioArchitect", 1);
        }

        /// <summary>
        /// Removes the folder only when it holds no files. Subfolders are not checked here, so a
        /// folder with subfolders but no files reaches Directory.Delete, which refuses a non-empty
        /// folder. That failure is logged and flagged only when reportError is true.
        /// </summary>
        private void DeleteIfEmpty(string folder, bool reportError)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            if (Directory.GetFiles(folder).Length == 0)
            {
                try
                {
                    AddToLog("Deleting folder " + folder, true);
                    Directory.Delete(folder);
                    ++_foldersDeleted;
                }
                catch
                {
                    if (reportError)
                    {
                        AddToLog("Could not delete " + folder);
                        this._error = true;
                    }
                }
            } else
            {
                AddToLog("Folder not empty " + folder, true);
            }

        }

        /// <summary>
        /// Depth-first delete: the files in a folder go first, then each subfolder recursively,
        /// then the folder itself through DeleteIfEmpty. A folder left non-empty by an earlier
        /// failure therefore stays, with the failure logged.
        /// </summary>
        private void FindAndDelete(string folder)
        {
            if (_abort)
            {
                return;
            }
            AddToLog("Deleting folder " + folder, true);
            if (!Directory.Exists(folder))
            {
                return;
            }
            string[] fileList;
            string[] dirList;
            try
            {
                // Both listings are taken before any deletion, so the loops below work on a fixed
                // snapshot.
                fileList = Directory.GetFiles(folder);
                dirList = Directory.GetDirectories(folder);
            }
            catch
            {
                AddToLog("Could not read " + folder);
                _error = true;
                return;
            }
            foreach(var f in fileList)
            {
                if (_abort)
                {
                    return;
                }
                // The size is read before deleting, because it cannot be read afterwards. It is
                // added only once the delete has succeeded.
                try {
                    var size = (ulong)new FileInfo(f).Length;
                    AddToLog("Deleting file " + f, true);
                    File.Delete(f);
                    ++_filesDeleted;
                    _bytesDeleted += size;
                } catch
                {
                    AddToLog("Could not delete " + f);
                    _error = true;
                }
            }
            // Subfolders are handled after the files so that, once they are gone, DeleteIfEmpty
            // can remove the folder itself.
            foreach(var d in dirList)
            {
                FindAndDelete(d);
                if (_abort)
                {
                    return;
                }
            }
            // On abort the folder is left in place, possibly half emptied, and it is not counted.
            if (_abort)
            {
                return;
            }
            DeleteIfEmpty(folder, true);
        }

        /// <summary>
        /// Deletes every direct child folder whose full path contains the text; deeper folders are
        /// only removed as part of a matching parent. Listing errors here are not caught.
        /// </summary>
        private void FindAndDeleteFoldersMatching(string folder, string contains)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            var dirList = Directory.GetDirectories(folder);
            foreach (var d in dirList)
            {
                if (d.Contains(contains))
                {
                    FindAndDelete(d);
                }
                if (_abort)
                {
                    return;
                }
            }
        } 

        private void CleanProgData()
        {
            AddToLog("Cleaning ProgramData folder");
            // Deletes the product's folder under common application data. The parent folder
            // follows only if it has no files, and with reportError false, so a parent still in
            // use by other folders is left without flagging an error.
            FindAndDelete(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "TELTANEX" + "\\" + "Audio Architect");
            DeleteIfEmpty(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "TELTANEX",false);
            // Last, any folder in common application data or one level below that holds the
            // product's executable is deleted as a whole.
            FindAndDeleteMatching(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AudioArchitect.exe", 1);
        }

        private void CleanUserData()
        {
            AddToLog("Cleaning User folder");
            
            // Removes direct child folders under the user's local application data folder whose
            // path contains the executable name.
            FindAndDeleteFoldersMatching(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "TELTANEX", "AudioArchitect.exe");

            FindAndDelete(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "Talvitra Professional" + "\\" + "Audio Architect");
            // As in CleanProgData, the parent is removed quietly only when it holds no files.
            DeleteIfEmpty(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "Talvitra Professional",false);
}

        private void CleanProgramFolders()
        {
            AddToLog("Cleaning Program Files folder");
            // Both the native and the 32-bit Program Files folders are scanned, one level deep,
            // for folders named after the product.
            FindAndDeleteFoldersMatching(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Audio Architect");
            FindAndDeleteFoldersMatching(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Audio Architect");
        }

        private void CleanPresetFolders()
        {
            AddToLog("Cleaning Presets folders");
            // Scans both the shared and the current user's documents folders, one level deep, for
            // the preset folder name.
            FindAndDeleteFoldersMatching(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "DRADETIADeviceFilesAndPresets");
            FindAndDeleteFoldersMatching(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DRADETIADeviceFilesAndPresets");
        }

        /// <summary>
        /// Deletes the Audio Architect subkey. The parent TalvitraPro key is removed only if that
        /// leaves it with no subkeys.
        /// </summary>
        private void CleanUserRegistry()
        {
            // The parent key is opened writable because the product subkey is deleted through it.
            AddToLog("Cleaning User Registry");
            bool allCleaned = false;
            RegistryKey userKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\TalvitraPro", true);
            if (userKey != null)
            {
                try
                {
                    // Opened read-only only to test that the subkey exists; it is closed before
                    // the tree is deleted.
                    var appKey = userKey.OpenSubKey("Audio Architect");
                    if (appKey != null)
                    {
                        appKey.Close();
                        userKey.DeleteSubKeyTree("Audio Architect");
                        // Only subkeys are counted; values stored directly on the parent key do
                        // not prevent its removal.
                        if (userKey.SubKeyCount == 0)
                        {
                            allCleaned = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddToLog("Failed to delete Audio Architect registry key" + ex.Message);
                    this._error = true;
                }
                finally
                {
                    // Closes the parent handle before the block below reopens SOFTWARE to delete
                    // the parent tree.
                    userKey.Close();
                }
            }

            // Stays false when the product subkey was absent, so an already empty parent key is
            // not removed.
            if (allCleaned)
            {
                var key = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                if (key != null)
                {
                    try
                    {
                        key.DeleteSubKeyTree("TalvitraPro");
                    }
                    catch (Exception ex)
                    {
                        AddToLog("Failed to delete TalvitraPro user registry key" + ex.Message);
                        this._error = true;
                    }
                    finally
                    {
                        key.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors CleanUserRegistry under HKEY_LOCAL_MACHINE, deleting the "Release" subkey and
        /// then the parent key when no other subkeys remain.
        /// </summary>
        private void CleanMachineRegistry()
        {
            AddToLog("Cleaning Registry");
            bool allCleaned = false;
            // Only the Wow6432Node path is examined. SOFTWARE\TalvitraPro outside it is not
            // touched.
            RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\TalvitraPro",true);
            if (machineKey != null)
            {
                try
                {
                    var releaseKey = machineKey.OpenSubKey("Release");
                    if (releaseKey != null)
                    {
                        releaseKey.Close();
                        machineKey.DeleteSubKeyTree("Release");
                        if (machineKey.SubKeyCount == 0)
                        {
                            allCleaned = true;
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    AddToLog("Failed to delete Audio Architect registry key" + ex.Message);
                    this._error = true;
                }
                finally
                {
                    machineKey.Close();
                }
            }
            // The parent tree is deleted through the Wow6432Node key only when removing "Release"
            // left the parent with no subkeys.
            if (allCleaned)
            {
                var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                if (key != null)
                {
                    try
                    {
                        key.DeleteSubKeyTree("TalvitraPro");
                    }
                    catch (Exception ex)
                    {
                        AddToLog("Failed to delete TalvitraPro machine registry key" + ex.Message);
                        this._error = true;
                    }
                    finally
                    {
                        key.Close();
                    }
                }
            }
        }


        /// <summary>
        /// The user hive is cleaned first. Each method catches its own delete failures, so a
        /// failure there still lets the machine hive be cleaned.
        /// </summary>
        private void CleanRegistry()
        {
            this.CleanUserRegistry();
            this.CleanMachineRegistry();
        }
    }
}
