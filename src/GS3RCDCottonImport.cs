/*
 * Imports GreenStar 3 cotton harvest logs from a data card folder into the host's file organizer.
 * The constructor sets the working directory, seeds default import options and then overwrites
 * them from a per-user registry key. ValidateFolder goes through every profile on the card, wraps
 * each log stream as a GS3RCDCottonFile and adds the valid ones to the device's file list. It
 * passes the same options collection to each file. LoadDeviceProperties declares the property
 * names and file-list columns. ReadFiles then reads the selected files in list order, giving each
 * its own 100-unit progress band and stopping at the first failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;

using TorraNor.COM.FODM;

using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.ModelsImpl;
using JohnDeere.EIC.ModelsImpl.Factories;

using JohnDeere.RepresentationSystem.Abstracts;
using JohnDeere.RepresentationSystem.Implementations;
using JohnDeere.RepresentationSystem.Interfaces;

using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.EIC.SpatialTools.Shapes;
using JohnDeere.UnitSystem.Core;
using JohnDeere.UnitSystem.Core.Shared;
using JohnDeere.UnitSystem.Core.Templates;
using JohnDeere.EIC.Models.RCD.Enums;

namespace TorraNor.FODDs.eicFOD
{
    class GS3RCDCottonImport : IRCDHarvestImport
    {
        /// <summary>
        /// Fixed host identifier passed to GS3ModelFactory.Create on every folder scan.
        /// </summary>
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
        /// <summary>
        /// Holds MergeRegions and IgnoreLoads as the strings "true" or "false"; this same
        /// collection object is handed to every GS3RCDCottonFile constructor.
        /// </summary>
        private NameValueCollection _parameters = null;
        /// <summary>
        /// Reassigned for each profile in ValidateFolder, so after a scan it holds only the streams
        /// of the last profile processed.
        /// </summary>
        private IList<IRcdStream> _streams = null;
        string _providerName = "GreenStar 3";

        /// <summary>
        /// Any exception is only written to debug output; if the registry read fails after
        /// CreateParameters, the seeded defaults stay in place.
        /// </summary>
        public GS3RCDCottonImport()
        {
            try
            {
                // Set the current directory to be where the shared libary for TorraNor is since this will get called from the
                // equipment field organizer which is in a different directory
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string asmFolder = System.IO.Path.GetDirectoryName(assembly.Location);
                // The directory is changed only when the assembly's folder exists.
                if (Directory.Exists(asmFolder))
                {
                    Environment.CurrentDirectory = asmFolder;
                }

                // CreateParameters must run first: ReadParameters calls Set on _parameters, which
                // is null until CreateParameters assigns it.
                CreateParameters();
                ReadParameters();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }
        private void GetAvailableProviders()
        {
            string val = "";
            System.Collections.Specialized.NameValueCollection  connectionParam = null;
        }
        /// <summary>
        /// Handles all the options for import
        /// </summary>
        public NameValueCollection Parameters 
        {
            get {
                return _parameters;
            }
        }
        /// <summary>
        /// Create the torranor settings paramaters that get stored in registry
        /// </summary>
        private void CreateParameters()
        {
            _parameters = new NameValueCollection();
            _parameters.Add("MergeRegions", "true");
            _parameters.Add("IgnoreLoads", "false");
        }
        /// <summary>
        /// Read in the paramaters to set back from the registry
        /// </summary>
        public void ReadParameters()
        {
            // CreateSubKey opens the key or creates it when absent, so on a first run the key is
            // empty and each GetValue returns its default.
            RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS3\CottonImport");
            _parameters.Set("MergeRegions", k.GetValue("MergeRegions", "true").ToString());
            // When no stored value exists, IgnoreLoads reads as "false", the value CreateParameters
            // seeds it with.
            _parameters.Set("IgnoreLoads", k.GetValue("IgnoreLoads", "false").ToString());
            k.Close();
        }
        /// <summary>
        /// Save the parameters to the registry
        /// </summary>
        public void SaveParameters()
        {
            // Writes the current option strings back to the same key that ReadParameters reads
            // from.
            RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\VB And VBA Program Settings\FODM\TorraNorGS3\CottonImport");
            k.SetValue("MergeRegions", _parameters.Get("MergeRegions"));
            k.SetValue("IgnoreLoads", _parameters.Get("IgnoreLoads"));
            k.Close();
        }
        /// <summary>
        /// ValidateFolder
        /// </summary>
        public bool ValidateFolder(TorraNor.COM.FODM.IfoDeviceLoader loader, string folder, TorraNor.COM.FODM.IfoCallBack callback)
        {
            try
            {
                // A new factory is built for each validation call, bound to the given folder.
                GS3ModelFactory factory = GS3ModelFactory.Create(folder, _hostID, true, false);
                foreach (string profileKey in factory.AvailableProfiles)
                {
                    // The card model is created after selecting the profile, so the streams
                    // returned belong to that profile.
                    factory.SelectProfile(profileKey);
                    RcdCardModel cardModel = factory.CreateCardModel();
                    _streams = cardModel.GetStreams(TargetStreamType.Log);
                    if (_streams != null && callback != null)
                        callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, _streams.Count);
                    double cnt = 0;
                    if (_streams != null)
                    foreach(ILogStream stream in _streams)
                    {
                        cnt++;
                        if (callback != null)
                        {
                            // A false return from Progress means the user cancelled; this ends the
                            // scan of every profile, keeping the files already listed.
                            if (callback.Progress(cnt)== false)
                            {
                                callback.EndProgress();
                                return true;
                            }
                        }
                        try
                        {
                            // The profile key travels with the file, and only files reporting
                            // IsValid are listed.
                            GS3RCDCottonFile file = new GS3RCDCottonFile(stream, _parameters, profileKey);
                            if (file.IsValid == true)
                                loader.Device.Files.Add(file);
                        }
                        finally
                        {
                        }
                    }
                    if (callback != null)
                        callback.EndProgress();             
                }
            }
            catch (Exception ex)
            {
                // On any exception the scan returns false, but files already added to
                // loader.Device.Files remain there.
                System.Diagnostics.Debug.WriteLine(ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// LoadDeviceProperties
        /// </summary>
        public bool LoadDeviceProperties(TorraNor.COM.FODM.IfoDeviceLoader loader)
        {
            // Registers the device-level property names before the file columns below.
            loader.AddDeviceProperty("SerialNumber", "SerialNumber", "");
            loader.AddDeviceProperty("Commodity", "Commodity", "");
            loader.AddDeviceProperty("Grower", "Grower", "");
            loader.AddDeviceProperty("Farm", "Farm", "");
            loader.AddDeviceProperty("Field", "Field", ""); 
            loader.AddDeviceProperty("Variety", "Variety", "");
            loader.AddDeviceProperty("Calibration", "Calibration", "");      
            loader.AddDeviceProperty("TurnOut", "TurnOut", "");
            loader.AddDeviceProperty("Load", "Load", "");
            loader.AddDeviceProperty("LoadNumber", "LoadNumber", "");
            loader.AddDeviceProperty("Module", "Module", "");
            loader.AddDeviceProperty("LoadVar", "LoadVar", "");
            loader.AddDeviceProperty("Destination", "Destination", "");
            loader.AddDeviceProperty("Profile", "Profile", "");

            // Columns are added with their pixel widths; Season and Profile are right-aligned, the
            // rest left-aligned.
            loader.AddFilesProperty("Grower", "Grower", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Farm", "Farm", 100, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Field", "Field", 120, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Task", "Task", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Date", "Date", 80, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Size", "Size", 70, FODM_ColumnAlignments.fodmALIGN_LEFT, true);
            loader.AddFilesProperty("Season", "Season", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);
            loader.AddFilesProperty("Profile", "Profile", 70, FODM_ColumnAlignments.fodmALIGN_RIGHT, true);
            return true;
       }
        /// <summary>
        /// ReadFiles
        /// </summary>
        public bool ReadFiles(TorraNor.COM.FODM.IfoSummaryLoader loader, TorraNor.COM.FODM.IfoFiles files, TorraNor.COM.FODM.IfoCallBack callback)
        {
            // A first pass counts selected files to size the progress range; 3 selected files give
            // a range of 0 to 300.
            int index = 0;
            int numSelected = 0;
            foreach (GS3RCDCottonFile file in files)
            {
                if (file.Selected)
                    numSelected++;
            }
            if (callback != null)
                callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, numSelected * 100);
            bool bnoerror = true;
            // One unit-of-measure factory is created through its COM name and shared by every file
            // read.
            TorraNor.COM.UOM.ImpsUOMFactory UOMFactory = (TorraNor.COM.UOM.ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
            foreach (GS3RCDCottonFile file in files)
            {
                if (file.Selected)
                {
                    // index * 100 is the progress offset of this file's band, so the second selected
                    // file reports from 100 upward.
                    bnoerror = file.Read(UOMFactory, (TorraNor.COM.FODM.IfoSummaryLoader3)loader, callback, index * 100);
                    // index counts only selected files, keeping bands contiguous when unselected
                    // files sit between them.
                    index++;
                }
                // bnoerror changes only on selected files, and a failure skips all files after it;
                // EndProgress still runs.
                if (!bnoerror)
                {
                    break;
                }
            }
            if (callback != null)
                callback.EndProgress();
            // Returns the last read's result, or true when no file was selected.
            return bnoerror;
        }
    }
}
