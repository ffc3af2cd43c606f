/*
 * A COM-visible publisher that exports a summary's data for a chosen GS2 firmware setting into an
 * RCD output folder. The constructor builds three choice properties and a grid size, each seeded
 * from values saved under the current user's registry key or from built-in defaults. Publish
 * writes those settings back to the same key and picks an exporter for the firmware. It then runs
 * either the grid-size prescription path or the resource path, according to the mask, and exports.
 * The exporter's response is kept in ResultXML. OutputPath is expected to be set before
 * publishing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Data;
using System.Globalization;

using Microsoft.Win32;

using log4net;
using log4net.Config;


using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using TorraNor.FODDs.RCDPublisherInterfaces;

namespace TorraNor.FODDs.eicFOD
{
    public interface _eicWriter
    {
    }

    [Serializable, Guid("A72D9C26-FF91-4c24-8CFB-29BCF86090BC"),
    ClassInterface(ClassInterfaceType.AutoDispatch),
    ProgId("eicFOD.eicWriter")]
    public class eicWriter : IfoPublisher, IfoSyncFODD, _eicWriter
    {
        /// <summary>
        /// A static log4net logger named after the declaring type and shared by all instances.
        /// </summary>
        protected static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Casting 0x7FFF sets the low fifteen bits of the mask. The one-argument Publish and
        /// PublishResources pass it, so they take the grid-size path only if that bit lies within
        /// those fifteen.
        /// </summary>
        private const FODM_PublishMasks ResourcePublishMasks = (FODM_PublishMasks)0x7FFF;
       
        private IfoCallBack m_oCallback;
        private string m_sLanguage = "";
        private string m_sName = "EIC FODD";
        private string m_sVersion = "4.3.0.0";
        private string m_sContext = "";

        private string m_sOutputPath = "";
        private string m_sResultXML = "";

        private IfoProperty m_oAvailableChannels = null;
        private IfoProperty m_oFilenameTemplate = null;

        private ImpsUOMValue m_oGridSize = null;
        private IfoProperties m_oProperties = null;

        private IfoSyncFactory m_oSyncFactory = null;

        public eicWriter()
        {
            m_oProperties = (IfoProperties)Common.CreateObject("FODM.foProperties");

            // The key is opened read-only; a missing key gives null, and every setting below then
            // falls back to its default.
            RegistryKey oKey = Registry.CurrentUser.OpenSubKey("Software\\VB And VBA Program Settings\\FODM\\TorraNorGS2\\RxExport");
            string sValue = "GS2 4.3 (2012 Summer Bundle)";
            if (oKey != null)
            {
                sValue = (string)oKey.GetValue("Firmware", "GS2 4.3 (2012 Summer Bundle)");
            }
            // Each property holds a name, a display label and the current value, and its Values
            // entries list the choices.
            IfoProperty prop = m_oProperties.Create("Firmware", "GS2 Firmware", sValue);

            // These labels must keep the "GS2 x.y" text, because Publish picks the exporter by
            // searching the firmware value for it.
            prop.Values.Add("GS2 4.3 (2012 Summer Bundle)");
            prop.Values.Add("GS2 3.3 (2011 Winter Bundle)");
            prop.Values.Add("GS2 3.3 (2010 Summer Bundle)");
            prop.Values.Add("GS2 3.1 (2009 Summer Bundle)");
            prop.Values.Add("GS2 2.0 (2008 Winter Bundle)");

            sValue = "True";
            if (oKey != null)
            {
                sValue = (string)oKey.GetValue("ExportBoundaries", "True");
            }
            prop = m_oProperties.Create("ExportBoundaries", "Export Boundaries", sValue);
            prop.Values.Add("True");
            prop.Values.Add("False");

            sValue = "True";
            if (oKey != null)
            {
                sValue = (string)oKey.GetValue("PreserveGuidance", "True");
            }
            prop = m_oProperties.Create("PreserveGuidance", "Preserve Guidance", sValue);
            prop.Values.Add("True");
            prop.Values.Add("False");


            ImpsUOMFactory oUOMFactory = (ImpsUOMFactory)Common.CreateObject("mpsUOMEngine.mpsUOMFactory");
            if (oKey == null)
            {
                // Without saved settings the grid size is 30 meters.
                m_oGridSize = oUOMFactory.GetUOMValueEx(MPS_UOM_Units.uomMeter, MPS_UOM_Units.uomNone, 30);
            }
            else
            {
                // The unit is stored as the enum's integer. GridSize is parsed with the invariant
                // culture to match how Publish writes it, so "2.5" reads the same under any
                // locale.
                m_oGridSize = oUOMFactory.GetUOMValueEx((MPS_UOM_Units)Convert.ToInt32(oKey.GetValue("GridSizeUnit", MPS_UOM_Units.uomMeter)),
                    MPS_UOM_Units.uomNone, Convert.ToDouble(oKey.GetValue("GridSize", "30"), NumberFormatInfo.InvariantInfo));
                oKey.Close();
            }


            // The test looks only at the number, so a stored 100 in any unit becomes 30 in that
            // same unit.
            if (m_oGridSize.Value == 100)
                m_oGridSize.Value = 30;
        }


        public IfoSyncFactory SyncFactory
        {
            get { return m_oSyncFactory; }
            set { m_oSyncFactory = value; }
        }

        public string Language
        {
            get { return m_sLanguage; }
            set { m_sLanguage = value; }
        }
        public string Name
        {
            get { return m_sName; }
        }
        public string Version
        {
            get { return m_sVersion; }
        }
        public string Context
        {
            get { return m_sContext; }
            set { m_sContext = value; }
        }

        public IfoCallBack CallBack
        {
            get { return m_oCallback; }
            set { m_oCallback = value; }
        }
        public ImpsUOMValue GridSize
        {
            get { return m_oGridSize; }
        }



        public IfoProperty FilenameTemplate
        {
            get { return m_oFilenameTemplate; }
        }
        public IfoProperties Properties
        {
            get { return m_oProperties; }
        }


        public string OutputPath
        {
            get { return m_sOutputPath; }
            set
            {
                // Check if folder already is "RCD" to avoid nested folders.
                string sOutputPath = value;
                // The folder's own name, the last segment: "C:\Card\RCD" (also "C:\Card\RCD\" or
                // "C:\Card\rcd") is kept unchanged, while "C:\Card" or "C:\XRCD" gets "RCD" appended.
                string sTargetDir = Path.GetFileName(sOutputPath.TrimEnd('\\', '/'));
                // The comparison ignores case, and a matching path is kept exactly as the caller
                // gave it.
                if (sTargetDir != null && sTargetDir.Equals("RCD", StringComparison.OrdinalIgnoreCase))
                    m_sOutputPath = value;
                else
                    m_sOutputPath = Path.Combine(sOutputPath, "RCD");
            }
        }

        public string ResultXML
        {
            get { return m_sResultXML; }
        }


        public bool Publish(IfoSummary3 oSummary)
        {
            return PublishResources(oSummary);
        }

        /// <summary>
        /// Publishes with the caller's mask and no flags; the overload above publishes with
        /// ResourcePublishMasks and no flags.
        /// </summary>
        public bool Publish(IfoSummary3 oSummary, FODM_PublishMasks eMask)
        {
            return Publish(oSummary, eMask, FODM_PublishFlags.FODM_NO_PUBLISH_FLAGS);
        }

        public bool Publish(IfoSummary3 oSummary, FODM_PublishMasks eMask, FODM_PublishFlags eFlags)
        {
            bool fRet = false;

            try
            {
                Callback oCallback = new Callback(m_oCallback);

                IfoProperty oFirmware = m_oProperties["Firmware"];
                IfoRegions regions = oSummary.Regions;

                // A factory is created on the first publish when none was supplied, then kept for
                // later calls.
                if (m_oSyncFactory == null)
                {
                    m_oSyncFactory = (IfoSyncFactory)Common.CreateObject("FODM.foSyncFactory");
                    m_oSyncFactory.AppName = "None";
                }

                // CreateSubKey opens the key for writing and creates it if absent, so the choices
                // used for this publish become the defaults the next eicWriter reads.
                RegistryKey oKey = Registry.CurrentUser.CreateSubKey("Software\\VB And VBA Program Settings\\FODM\\TorraNorGS2\\RxExport");
                oKey.SetValue("Firmware", m_oProperties["Firmware"].Value, RegistryValueKind.String);
                oKey.SetValue("ExportBoundaries", m_oProperties["ExportBoundaries"].Value, RegistryValueKind.String);
                oKey.SetValue("PreserveGuidance", m_oProperties["PreserveGuidance"].Value, RegistryValueKind.String);
                // Grid size is saved only when the mask requests the grid-size path; otherwise the
                // earlier saved values are left untouched.
                if ((eMask & FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE) == FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE)
                {
                    oKey.SetValue("GridSizeUnit", ((int)(m_oGridSize.Unit)).ToString(), RegistryValueKind.String);
                    oKey.SetValue("GridSize", m_oGridSize.Value.ToString(NumberFormatInfo.InvariantInfo), RegistryValueKind.String);
                }
                oKey.Close();

                IRCDPublisher oPublisher = null;

                // Matching is by substring of the upper-cased value, so "GS2 3.3 (2011 Winter
                // Bundle)" and "GS2 3.3 (2010 Summer Bundle)" both take the second branch. Every
                // recognized firmware builds the same exporter, and any other value throws, which
                // the catch below wraps.
                if (oFirmware.Value.ToUpper().Contains("GS2 4.3"))
                {
                    oPublisher = new RCDResourcesExport(m_sOutputPath);
                }
                else if (oFirmware.Value.ToUpper().Contains("GS2 3.3"))
                {
                    oPublisher = new RCDResourcesExport(m_sOutputPath);
                }
                else if (oFirmware.Value.ToUpper().Contains("GS2 3.1"))
                {
                    oPublisher = new RCDResourcesExport(m_sOutputPath);
                }
                else if (oFirmware.Value.ToUpper().Contains("GS2 2.0"))   
                {
                    oPublisher = new RCDResourcesExport(m_sOutputPath);
                }
                else
                {
                    throw new Exception("Firmware selection is not recognized: " + oFirmware.Value);
                }
                // Convert.ToBoolean accepts "True" or "False" in any case; other text throws a
                // FormatException that is wrapped like any other failure.
                oPublisher.ExportBoundaries = Convert.ToBoolean(m_oProperties["ExportBoundaries"].Value);
                oPublisher.PreserveGuidance = Convert.ToBoolean(m_oProperties["PreserveGuidance"].Value);
                // The grid-size bit chooses prescription publishing with the grid size; without
                // it, only resources are published.
                if ((eMask & FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE) == FODM_PublishMasks.FODM_PUBLISH_RX_GRIDSIZE)
                {
                    fRet = oPublisher.PublishRCDRxs(oSummary, eFlags, m_oSyncFactory, m_oGridSize, oCallback);
                }
                else
                {
                    fRet = oPublisher.PublishRCDResources(oSummary, eFlags, m_oSyncFactory, oCallback);
                }
                if (fRet)
                {
                    // Export runs only after a successful publish step, and its result becomes the
                    // return value.
                    fRet = oPublisher.Export(); 
                }
                // Response is kept whether publishing succeeded or not, but an exception thrown
                // before this point leaves the previous ResultXML in place.
                m_sResultXML = oPublisher.Response;
            }
            catch (Exception exp)
            {
                // Every failure, including an unrecognized firmware, reaches the caller as this
                // exception with the cause as its inner exception. Publish therefore returns false
                // only when a step reports failure.
                throw new Exception("Publish failed unexpectedly", exp);
            }


            return fRet;
        }

        public bool PublishResources(IfoSummary3 oResources)
        {
            return PublishResources(oResources, FODM_PublishFlags.FODM_NO_PUBLISH_FLAGS);
        }


        public bool PublishResources(IfoSummary3 oResources, FODM_PublishFlags eFlags)
        {
            return Publish(oResources, ResourcePublishMasks, eFlags);
        }

        public bool PublishRxs(IfoSummary3 oResources)
        {
            // Returns true without reading the summary; none of these four overloads publishes
            // anything.
            return true;
        }
        public bool PublishRxs(IfoSummary3 oResources, FODM_PublishFlags eFlags) 
        {
            return true;
        }
        public bool PreviewRxs(IfoSummary3 oResources)
        {
            return true;
        }
        public bool PreviewRxs(IfoSummary3 oResources, FODM_PublishFlags eFlags)
        {
            return true;
        }

        public string BuildRxFilename(IfoSummary3 oSummary, string sDomainKey, string sTaskKey, FODM_RxTypes eRxType, string sResourceKey)
        {
            // Always empty, and ValidateRxFilename below accepts any name.
            return "";
        }

        public bool ValidateRxFilename(string sFileName) 
        {
            return true;
        }

        public IfoProperty AvailableChannels
        {
            get { return m_oAvailableChannels; }
        }

    }
}
