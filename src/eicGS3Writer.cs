using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TorraNor.FODDs.eicFOD
{
  public interface _eicGS3Writer
  {
  }

  /// <summary>
  /// This FODD implements the FODM interface required to export in the GreenStar 3 format.
  /// </summary>
  [Guid("B513E9D7-4686-4d21-814C-7B80F3F34B7C")]
  [ProgId("eicFOD.eicGS3Writer")]
  [ClassInterface(ClassInterfaceType.AutoDispatch)]
  [Serializable]
  public class eicGS3Writer : COM.FODM.IfoPublisher, COM.FODM.IfoSyncFODD, _eicGS3Writer
  {
    #region Private Class Properties
    private COM.FODM.IfoCallBack m_oCallback = null;
    private String m_sLanguage = "";
    private String m_sName = "EIC FODD";
    private String m_sVersion = "4.3.0.0";
    private String m_sContext = "";
    private String m_sOutputPath = "";
    private String m_sResultXML = "";
    private COM.FODM.IfoProperty m_oAvailableChannels = null;
    private COM.FODM.IfoProperty m_oFilenameTemplate = null;
    private COM.UOM.ImpsUOMValue m_oGridSize = null;
    private COM.FODM.IfoProperties m_oProperties = null;
    private COM.FODM.IfoSyncFactory m_oSyncFactory = null;
    #endregion

    #region Public Class Properties
    public COM.FODM.IfoSyncFactory SyncFactory
    {
      get
      {
        return m_oSyncFactory;
      }
      set
      {
        m_oSyncFactory = value;
      }
    }

    /// <summary>
    /// The primary language the FODD was built for.  Possible values:
    /// “ENU”, “FRA”, “DEU”, “ITA”, “ESM”, “PTG”, “RUS”, “JPN”, "NLD"
    /// </summary>
    public string Language
    {
      get
      {
        return m_sLanguage;
      }
      set
      {
        m_sLanguage = value;
      }
    }

    /// <summary>
    /// Name of this FODD
    /// </summary>
    public string Name
    {
      get
      {
        return m_sName;
      }
    }

    /// <summary>
    /// The version of this FODD being used
    /// </summary>
    public string Version
    {
      get
      {
        return m_sVersion;
      }
    }

    /// <summary>
    /// Internal use only.  The current processing context
    /// </summary>
    /// <remarks>
    /// Values include:
    /// 
    /// "LOAD":  Used when loading summaries. 
    /// "TASSIGN":  Not Used. 
    /// "CHASSIGN":  Used when loading device profiles. 
    /// "VALIDATE":  Used when loading files.
    /// </remarks>
    public string Context
    {
      get
      {
        return m_sContext;
      }
      set
      {
        m_sContext = value;
      }
    }

    /// <summary>
    /// Provides the callback interface of the FODM to this FODD, used to
    /// report progress while publishing.
    /// </summary>
    public COM.FODM.IfoCallBack CallBack
    {
      get
      {
        return m_oCallback;
      }
      set
      {
        m_oCallback = value;
      }
    }


    public COM.UOM.ImpsUOMValue GridSize
    {
      get { return m_oGridSize; }
    }

    /// <summary>
    /// If a value is specified, the filenames will be built using information
    /// only available after processing the summaries. (For example, if they have 
    /// different commodities within the farm.) Otherwise existing naming logic is
    /// used.
    /// </summary>
    public COM.FODM.IfoProperty FilenameTemplate
    {
      get { return m_oFilenameTemplate; }
    }

    /// <summary>
    /// The custom properties of the FODM
    /// </summary>
    public COM.FODM.IfoProperties Properties
    {
      get
      {
        return m_oProperties;
      }
    }

    /// <summary>
    /// The folder information
    /// </summary>
    public string OutputPath
    {
      get
      {
        return m_sOutputPath;
      }
      set
      {
        m_sOutputPath = value;
      }
    }


    public string ResultXML
    {
      get { return m_sResultXML; }
    }

    #endregion

    #region Constructor
    public eicGS3Writer()
    {
      // Load properties from registry
      m_oProperties = (COM.FODM.IfoProperties)Common.CreateObject("FODM.foProperties");

      // The key is only opened, never created here, so a first run with no saved settings leaves
      // oKey null and every setting falls back to its built-in default.
      RegistryKey oKey = Registry.CurrentUser.OpenSubKey(@"Software\VB And VBA Program Settings\FODM\" +
                                                         @"TorraNorGS3\RxExport");

      string sProfile = "GS3 4.3 (2012 Summer Bundle)";
      if (oKey != null)
      {
          // The saved firmware string is restored even if it is not in the Values list; Publish
          // later accepts any firmware containing "GS3" and throws for anything else.
          sProfile = (string)oKey.GetValue("Firmware", "GS3 4.3 (2012 Summer Bundle)");
      }

      COM.FODM.IfoProperty oProp = m_oProperties.Create("Firmware", "GS3 Firmware", sProfile);
      oProp.Values.Add("GS3 4.3 (2012 Summer Bundle)");

      sProfile = "Default";
      if (oKey != null)
      {
        // Profile has no Values list, so any saved string is accepted and handed unchanged to the
        // GS3 exporter in Publish.
        sProfile = (string)oKey.GetValue("Profile", "Default");
      }
      oProp = m_oProperties.Create("Profile", "GS3 Profile", sProfile);

      string sExport = "True";
      if (oKey != null)
      {
        // Kept as the text "True" or "False" because Publish converts it with Convert.ToBoolean,
        // which throws on any other text.
        sExport = (string)oKey.GetValue("ExportBoundaries", "True");
      }
      oProp = m_oProperties.Create("ExportBoundaries", "Export Boundaries", sExport);
      oProp.Values.Add("True");
      oProp.Values.Add("False");

      COM.UOM.ImpsUOMFactory factory = (COM.UOM.ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
      // With no saved key the grid size defaults to 30 m.
      if (oKey == null)
      {
        m_oGridSize = factory.GetUOMValueEx(COM.UOM.MPS_UOM_Units.uomMeter, COM.UOM.MPS_UOM_Units.uomNone, 30.0);
      }
      else
      {
        // The unit is stored as the integer value of the unit enum in a string, and the size as
        // invariant-culture text, so "30.5" reads back the same whatever the regional settings;
        // this mirrors how Publish writes them.
        m_oGridSize = factory.GetUOMValueEx(
          (COM.UOM.MPS_UOM_Units) (Convert.ToInt32(oKey.GetValue("GridSizeUnit", COM.UOM.MPS_UOM_Units.uomMeter))),
          COM.UOM.MPS_UOM_Units.uomNone,
          Convert.ToDouble(oKey.GetValue("GridSize", "30"), 
          System.Globalization.NumberFormatInfo.InvariantInfo));
        oKey.Close();
      }

      // A stored value of exactly 100, in whatever unit, is replaced by 30 while the unit is kept,
      // so a saved 100 mm comes back as 30 mm.
      if (m_oGridSize.Value == 100) m_oGridSize.Value = 30.0;

    }
    #endregion

    #region FODM Implementation

    /// <summary>
    /// Performs the publish function
    /// </summary>
    /// <param name="oSummary">Work item to publish</param>
    /// <returns>True of publish, false otherwise</returns>
    public bool Publish(COM.FODM.IfoSummary3 oSummary)
    {
      // Goes through PublishResources, which publishes with the full mask and no flags; the
      // overload below publishes with the caller's mask and no flags.
      return PublishResources(oSummary);
    }

    /// <summary>
    /// Performs publish with a specific mask to select what to publish
    /// </summary>
    /// <param name="oSummary">Work item to publish</param>
    /// <param name="eMask">Mask to select what to publish</param>
    /// <returns>True of publish, false otherwise</returns>
    public bool Publish(COM.FODM.IfoSummary3 oSummary,
                        COM.FODM.FODM_PublishMasks eMask)
    {
      return Publish(oSummary, eMask, COM.FODM.FODM_PublishFlags.FODM_NO_PUBLISH_FLAGS);
    }

    /// <summary>
    /// Performs publish with a specific mask to select what to publish and
    /// with a set of flags to change the behavior of publish.
    /// </summary>
    /// <param name="oSummary">Work item to publish</param>
    /// <param name="eMask">Mask to select what to publish</param>
    /// <param name="eFlags">Publish flags to modify the behavior of publish</param>
    /// <returns>True of publish, false otherwise</returns> 
    public bool Publish(COM.FODM.IfoSummary3 oSummary, 
                        COM.FODM.FODM_PublishMasks eMask,
                        COM.FODM.FODM_PublishFlags eFlags)
    {
      // Any failure below, including an unrecognised firmware, is rethrown wrapped as "Publish
      // failed unexpectedly", so callers see an exception and not a false return.
      bool bSuccess = false;
      try
      {
        Callback oEICCallback = new Callback(m_oCallback);

        COM.FODM.IfoProperty oFirmware = m_oProperties["Firmware"];
        COM.FODM.IfoProperty oProfile = m_oProperties["Profile"];

        COM.FODM.IfoRegions oRegions = oSummary.Regions;

        // Sync Factory is created by FODM now
        if (m_oSyncFactory == null)
        {
          m_oSyncFactory = (COM.FODM.IfoSyncFactory)Common.CreateObject("FODM.foSyncFactory");
          m_oSyncFactory.AppName = "None";
        }

        // Settings are saved before the export runs, so the choices are kept even if the export
        // then fails.
        RegistryKey oKey = Registry.CurrentUser.CreateSubKey(
          @"Software\VB And VBA Program Settings\FODM\TorraNorGS3\RxExport");
        oKey.SetValue("Firmware",
                      m_oProperties["Firmware"].Value, RegistryValueKind.String);
        oKey.SetValue("Profile",
                        m_oProperties["Profile"].Value, RegistryValueKind.String);
        oKey.SetValue("ExportBoundaries",
                        m_oProperties["ExportBoundaries"].Value, RegistryValueKind.String);
        // Grid size is only persisted for the RX grid-size mask, the same case that passes it to the
        // exporter, so a full publish never overwrites the saved resolution.
        if ((eMask & COM.FODM.FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE) ==
          COM.FODM.FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE)
        {
          oKey.SetValue("GridSizeUnit",
                        ((int)m_oGridSize.Unit).ToString(), RegistryValueKind.String);
          oKey.SetValue("GridSize",
                        m_oGridSize.Value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo), RegistryValueKind.String);

        }
        oKey.Close();

        // Create RCD GS3 Publisher
        RCDPublisherInterfaces.IRCDPublisher oRCDPublisher = null;
        // The firmware match ignores case and only needs "GS3" somewhere in the name, so any GS3
        // firmware label selects this exporter.
        if (oFirmware.Value.ToUpper().Contains("GS3"))
        {
          oRCDPublisher = new GS3RCDResourcesExport(m_sOutputPath, oProfile.Value);
        }
        else
        {
            throw new Exception("Firmware selection is not recognized: " + oFirmware.Value);
        }

        // Throws FormatException if the property holds anything other than a boolean string, which
        // ends up wrapped by the catch below.
        oRCDPublisher.ExportBoundaries = Convert.ToBoolean(m_oProperties["ExportBoundaries"].Value);

        // Publish RCDs
        if ((eMask & COM.FODM.FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE) ==
          COM.FODM.FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE)
        {
          // Rx Resolution passed in from UI
          bSuccess = oRCDPublisher.PublishRCDRxs(oSummary, eFlags,
                                                 m_oSyncFactory, m_oGridSize, oEICCallback);
        }
        else
        {
          // default Rx resolution is used
          bSuccess = oRCDPublisher.PublishRCDResources(oSummary, eFlags,
                                         m_oSyncFactory, oEICCallback);
        }

        // Commit settings file
        if(bSuccess)
        {
          // Export is only attempted after a successful publish; a failed publish returns false
          // without writing the settings file.
          bSuccess = oRCDPublisher.Export();
        }

        // Response is read on both success and failure, so ResultXML reflects the last attempt.
        m_sResultXML = oRCDPublisher.Response;
      }
      catch (Exception e)
      {
        throw new Exception("Publish failed unexpectedly", e);
      }
      return bSuccess;
    }

    public bool PublishResources(COM.FODM.IfoSummary3 oResources)
    {
      return PublishResources(oResources, COM.FODM.FODM_PublishFlags.FODM_NO_PUBLISH_FLAGS);
    }
    public bool PublishResources(COM.FODM.IfoSummary3 oResources, COM.FODM.FODM_PublishFlags eFlags)
    {
      // Full mask, so this path never takes the RX grid-size branch.
      return Publish(oResources, COM.FODM.FODM_PublishMasks.fodPublishMaskAll, eFlags);
    }

    public bool PublishRxs(COM.FODM.IfoSummary3 oResources)
    {
      return true;
    }

    public bool PublishRxs(COM.FODM.IfoSummary3 oResources, COM.FODM.FODM_PublishFlags eFlags)
    {
      return true;
    }

    public bool PreviewRxs(COM.FODM.IfoSummary3 oResources)
    {
      return true;
    }

    public bool PreviewRxs(COM.FODM.IfoSummary3 oResources, COM.FODM.FODM_PublishFlags eFlags)
    {
      return true;
    }

    public string BuildRxFilename(COM.FODM.IfoSummary3 oSummary, string sDomainKey, string sTaskKey, COM.FODM.FODM_RxTypes eRxType, string sResourceKey)
    {
      return "";
    }

    public bool ValidateRxFilename(string sFileName)
    {
      return true;
    }
    #endregion

    #region IfoSyncFODM Implementation
    public COM.FODM.IfoProperty AvailableChannels
    {
      get
      {
        return m_oAvailableChannels;
      }
    }
    #endregion
  }
}
