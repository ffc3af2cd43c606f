/*
 * Scans a data folder for application log streams and adds each valid one as a file on the device
 * loader. The constructor moves the process working directory to the assembly's folder.
 * ValidateFolder then walks the profiles the model factory reports and reads each profile's log
 * streams, reporting progress per profile through the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using TorraNor.COM.UOM;
using TorraNor.COM.FODM;
using Microsoft.Win32;

using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;

using JohnDeere.EIC.ModelsImpl.Factories;


namespace TorraNor.FODDs.eicFOD
{
    class GS3RCDAppImport
    {
        private NameValueCollection _parameters = null;
        /// <summary>
        /// Holds the log streams of the profile scanned last; each profile in ValidateFolder
        /// overwrites it.
        /// </summary>
        private IList<IRcdStream> _streams = null;

        /// <summary>
        /// Fixed host identifier passed to GS3ModelFactory.Create on every folder scan.
        /// </summary>
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

        private string _providerName = "GreenStar 3";

        public GS3RCDAppImport()
        {
            try
            {
                System.Reflection.Assembly thisExe;
                thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                string root = System.IO.Path.GetDirectoryName(thisExe.Location);
                if (System.IO.Directory.Exists(root))
                {
                    // Environment.CurrentDirectory is process-wide, so relative paths resolved
                    // later anywhere in the process start from the assembly's folder.
                    Environment.CurrentDirectory = root;
                }
            }
            catch (Exception ex)
            {
                // A failure here is only written to debug output; construction still succeeds and
                // the working directory stays as it was.
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Exposes the same collection that ValidateFolder passes to each GS3RCDAppFile.
        /// </summary>
        public NameValueCollection Parameters
        { get { return _parameters; } }

        public void ReadParameters()
        {
            // CreateSubKey opens the key under the current user's hive and creates it when absent,
            // so the key exists after this call even on a first run.
            RegistryKey k = Registry.CurrentUser.CreateSubKey(
                 @"Software\VB And VBA Program Settings\FODM\TorraNorGS3\AppImport");

            k.Close();
        }

        public void SaveParameters()
        {
            RegistryKey k = Registry.CurrentUser.CreateSubKey(
                 @"Software\VB And VBA Program Settings\FODM\TorraNorGS3\AppImport");
            k.Close();
        }


        /// <summary>
        /// Returns false when the factory or a stream throws; the failure reaches the debug
        /// output.
        /// </summary>
        public bool ValidateFolder(IfoDeviceLoader loader, string folder, IfoCallBack callback)
        {
            // searches for files by profile
            try
            {
                // Each call builds a new factory for the given folder, so nothing from an earlier
                // scan is reused.
                GS3ModelFactory modelFactory = GS3ModelFactory.Create(folder, _hostID, true, false);
                foreach (string profile in modelFactory.AvailableProfiles)
                {
                    modelFactory.SelectProfile(profile);

                    RcdCardModel cardModel = modelFactory.CreateCardModel();
                    // Only log-type streams are requested; when the result is null, the profile
                    // adds no files, but EndProgress below is still called.
                    _streams = cardModel.GetStreams(TargetStreamType.Log);
                    if (_streams != null)
                    {
                        // The range runs from 0 to the stream count, and n is raised before each
                        // report, so three streams report 1, 2 and 3 and finish at the maximum.
                        if (callback != null) callback.StartProgress(FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, _streams.Count);

                        int n = 0;

                        // The foreach casts each IRcdStream to ILogStream; an element of another
                        // type throws InvalidCastException, which the outer catch turns into a
                        // false return.
                        foreach (ILogStream stream in _streams)
                        {
                            n++;
                            if (callback != null)
                            {
                                // A false return from the callback cancels the rest of the scan,
                                // later profiles included.
                                if (!callback.Progress(n))
                                {
                                    callback.EndProgress();
                                    // Cancelling still counts as success, and files already added
                                    // to loader.Device.Files stay there.
                                    return true;
                                }
                            }
                            try
                            {
                                GS3RCDAppFile item = new GS3RCDAppFile(
                                    stream, _parameters, profile);

                                // Invalid streams are dropped without notice; an exception from
                                // the constructor or from Add ends the whole scan with false.
                                if (item.IsValid)
                                    loader.Device.Files.Add(item);
                            }
                            finally
                            {
                            }
                        }
                    }
                    // Progress is opened and closed once per profile, so the callback sees a
                    // separate run for each profile.
                    if (callback != null) callback.EndProgress();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
                return false;
            }
            return true;
        }
    }
}
