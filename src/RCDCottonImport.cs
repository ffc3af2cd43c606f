using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Specialized;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.ModelsImpl.Interpreters;
using JohnDeere.EIC.Models.RCD.Meta;
using System.Runtime.InteropServices;
using COM = TorraNor.COM;

namespace TorraNor.FODDs.eicFOD
{
  /// <summary>
  /// This class implements Cotton Import specific functions required by the shared 
  /// eicRCD implementation, via the IRCDHarvestImport.
  /// </summary>
  internal class RCDCottonImport : IRCDHarvestImport
  {
    #region Fields

    /// <summary>
    /// The parameters that may be configured.
    /// </summary>
    private NameValueCollection _parameters = null;

    /// <summary>
    /// The list of RCD streams extracted from the device, used by ValidateFolder and ReadFiles.
    /// </summary>
    private IList<IRcdStream> _streams = null;

    /// <summary>
    /// The name of the storage provider that should be used when accessing the device.
    /// </summary>
    private string _providerName = "GreenStar 2";

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the RCDCottonImport class.
    /// </summary>
    public RCDCottonImport()
    {
      try
      {
        /* Change the current directory to the out directory, since we load assemblies from the 
         * curentl directory, but COM clients such as ImEx & FODM need to load this out of other 
         * subdirectories.
         */
        var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Assemblies are resolved from the current directory, so it is switched to this assembly's
        // folder; COM hosts start from their own folders and would otherwise fail to find them.
        var currentDirectory = System.IO.Path.GetDirectoryName(currentAssembly.Location);
        if (System.IO.Directory.Exists(currentDirectory))
        {
          System.Environment.CurrentDirectory = currentDirectory;
        }

        // Defaults must exist before ReadParameters, since it calls Set on the existing
        // collection.
        this.CreateParameters();
        this.ReadParameters();
      }
      catch (Exception ex)
      {
        // Construction never throws; on failure the parameters may be missing or still hold their
        // defaults.
        System.Diagnostics.Debug.WriteLine(ex.Message);
      }
    }

    /// <summary>
    /// This is a temporary placeholder automation that should eventually be replaced with
    /// code that allows a COM WPF designer/user to select the appropriate provider.
    /// </summary>
    private void GetAvailableProviders()
    {
      string nm = "";
      NameValueCollection param = null;
    }

    #endregion

    #region IRCDHarvestImport Members

    /// <summary>
    /// Gets the parameters that may be configured for this implementation, this is
    /// allows a WPF or WinForms control to databind all the parameters via a GUI
    /// dynamically representing their types based upon a CLS compliant PropertyInfo.
    /// </summary>
    public NameValueCollection Parameters
    {
      get
      {
        return this._parameters;
      }
    }

    /// <summary>
    /// Initializes the parameters.
    /// </summary>
    private void CreateParameters()
    {
      this._parameters = new NameValueCollection();

      // these are some example parameters used by cotton
      this._parameters.Add("MergeRegions", "true");
      // ReadParameters falls back to this same default when nothing is saved, as it does for
      // MergeRegions.
      this._parameters.Add("IgnoreLoads", "false");
    }

    /// <summary>
    /// Reads the current configuration parameters from the cotton import registry key.
    /// </summary>
    public void ReadParameters()
    {
      // load the configuration parameters (most of these are just defaults)
      Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
        @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\CottonImport");

      // CreateSubKey makes the key on first use, so the key is never null; a missing value falls
      // back to the string default.
      this._parameters.Set("MergeRegions", key.GetValue("MergeRegions", "true").ToString());
      this._parameters.Set("IgnoreLoads", key.GetValue("IgnoreLoads", "false").ToString());

      key.Close();
    }

    /// <summary>
    /// Writes the current configuration parameters to the cotton import registry key.
    /// </summary>
    public void SaveParameters()
    {
      Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
        @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\CottonImport");

      // Values are written as strings; a parameter removed from the collection would give null
      // here and make SetValue throw.
      key.SetValue("MergeRegions", this._parameters.Get("MergeRegions"));
      key.SetValue("IgnoreLoads", this._parameters.Get("IgnoreLoads"));

      key.Close();
    }

    /// <summary>
    /// Extracts the RCD devices from the group in the given folder and populates 
    /// the file collection for FODM.
    /// </summary>
    /// <param name="loader">The loader.</param>
    /// <param name="folder">The folder.</param>
    /// <param name="callback">The callback.</param>
    public bool ValidateFolder(COM.FODM.IfoDeviceLoader loader, string folder, COM.FODM.IfoCallBack callback)
    {
      try
      {
        // get rcd assets
        GS2ModelFactory factory = GS2ModelFactory.Create(String.Format("{0}\\{1}", folder, "RCD"), RCDCottonImport._hostID);

        // get root object from the factory to support injection
        RcdModelFactory root = (RcdModelFactory)factory;

        // get complete list of harvest files as rcd streams
        var card = root.CreateCardModel();
        // Only harvest log streams are kept; other stream types on the card are never turned into
        // files.
        this._streams = card.GetStreams(TargetStreamType.Log);
        if (this._streams != null)
        {
          // The progress range is the stream count, and each stream advances the counter by one.
          if (callback != null) callback.StartProgress(COM.FODM.FODM_ProgressTypes.fodmPROGRESS_NORMAL, 0, this._streams.Count);
          double value = 0;
          // CP-11433 Add in some additional exception handling, if anything fails to parse, that
          // Succeeds in creating a file, log it for further investigation.
          foreach (ILogStream stream in this._streams)
          {
            ++value;
            // A false from Progress means the user cancelled; streams already added stay in the
            // device file list.
            if (callback != null && ! callback.Progress(value))
            {
              break;
            }

            // Each stream is parsed on its own so that one bad log does not stop the rest of the
            // card from loading.
            try
            {
              // try with normal parse option
              RCDCottonFile file = new RCDCottonFile(stream, this._parameters);
              // Files that parse but report themselves invalid are dropped without being logged.
              if (file.IsValid)
                loader.Device.Files.Add(file);
            }
            catch (Exception e)
            {
              System.Diagnostics.Debug.WriteLine("Failed File:  " + stream.Name + "  " + e.Message );
            }
          }
          if (callback != null) callback.EndProgress();
        }
      }
      catch (Exception ex)
      {
        System.Diagnostics.Debug.WriteLine(ex.Message);
        // this exception is too common on sloppy test data, so don't terminate the host
        return false;
      }

      // True when the card was scanned, also when no files were found; a failed scan gives false.
      return true;
    }

    /// <summary>
    /// Gets the commodity, farm, field and collection date of the device
    /// in the given folder and populates the DeviceNode of FODM.
    /// </summary>
    /// <param name="loader">The loader.</param>
    /// <returns>true if the device properties were loaded</returns>
    public bool LoadDeviceProperties(COM.FODM.IfoDeviceLoader loader)
    {
      // these are some example device properties
      loader.AddDeviceProperty("SerialNumber",
        "SerialNumber", "");
      loader.AddDeviceProperty("Commodity",
        "Commodity", "");
      loader.AddDeviceProperty("Farm",
        "Farm", "");
      loader.AddDeviceProperty("Field",
        "Field", "");
      loader.AddDeviceProperty("Variety",
        "Variety", "");
      loader.AddDeviceProperty("Calibration",
        "Calibration", "");
      loader.AddDeviceProperty("TurnOut",
        "TurnOut", "");
      loader.AddDeviceProperty("Load",
        "Load", "");
      loader.AddDeviceProperty("LoadNumber",
        "LoadNumber", "");
      loader.AddDeviceProperty("Module",
        "Module", "");
      loader.AddDeviceProperty("LoadVar",
        "LoadVar", "");
      loader.AddDeviceProperty("Destination",
        "Destination", "");

      // these are column headers for the Device Content grid which are associated with
      // the information contained in IfoFile derived class.
      loader.AddFilesProperty("Grower",
        "Grower",
        120, COM.FODM.FODM_ColumnAlignments.fodmALIGN_LEFT, true);
      loader.AddFilesProperty("Farm",
        "Farm",
        100, COM.FODM.FODM_ColumnAlignments.fodmALIGN_LEFT, true);
      loader.AddFilesProperty("Field",
        "Field",
        120, COM.FODM.FODM_ColumnAlignments.fodmALIGN_LEFT, true);
      loader.AddFilesProperty("Task",
        "Task",
        70, COM.FODM.FODM_ColumnAlignments.fodmALIGN_LEFT, true);
      loader.AddFilesProperty("Date",
        "Date",
        80, COM.FODM.FODM_ColumnAlignments.fodmALIGN_LEFT, true);
      loader.AddFilesProperty("Size",
        "Size",
        70, COM.FODM.FODM_ColumnAlignments.fodmALIGN_LEFT, true);
      loader.AddFilesProperty("Season",
        "Season",
        70, COM.FODM.FODM_ColumnAlignments.fodmALIGN_RIGHT, true);
      return true;
    }

    /// <summary>
    /// Reads the specified files.
    /// </summary>
    /// <param name="loader">The loader.</param>
    /// <param name="files">The files.</param>
    /// <param name="callback">The callback.</param>
    public bool ReadFiles(
                COM.FODM.IfoSummaryLoader loader,
                COM.FODM.IfoFiles files,
                COM.FODM.IfoCallBack callback)
    {
      int workItem = 0;
      /* The CottonFile.Read signature is different on Cotton, it uses an explicit 
      * argument to pass the SummaryLoader, which is appended to the IfoCallBack
      * interface by the IfoSummaryLoader3.
      */
      int selectedcount = 0;
      // Selected files are counted first so the progress range is known; each file gets a band of
      // 100 units.
      foreach (RCDCottonFile file in files)
      {
        if (file.Selected)
          ++selectedcount;
      }
      // For example, three selected files give a range of 0 to 300.
      if (callback != null) callback.StartProgress(COM.FODM.FODM_ProgressTypes.fodmPROGRESS_PERCENT, 0, selectedcount * 100);
      bool cont = true;
      COM.UOM.ImpsUOMFactory factory = (COM.UOM.ImpsUOMFactory)
        Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
      foreach (RCDCottonFile file in files)
      {
        if (file.Selected)
        {
          // Each file reports progress from workItem*100, so the second selected file starts at
          // 100; the loader has to support IfoSummaryLoader3 or the cast throws.
          cont = file.Read(factory, (COM.FODM.IfoSummaryLoader3)loader, callback, workItem*100);
          ++workItem;
        }
        // Checked for every file, but cont only changes on selected ones; a false return from Read
        // stops the remaining files and is returned.
        if (!cont)
        {
          break;
        }
      }
      if (callback != null) callback.EndProgress();
      return cont;
    }

    #endregion

    #region Static Properties

    /// <summary>
    /// A unique identifier for this device
    /// </summary>
    private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

    #endregion
  }
}
