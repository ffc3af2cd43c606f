using System;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;

namespace TorraNor.FODDs.RCDPublisherInterfaces
{
    /// <summary>
    /// An exporter that writes the host's summary to a card's RCD folder. The publish calls only
    /// gather what is to be written; Export writes it, and Response then tells what was written.
    /// </summary>
    public interface IRCDPublisher
    {
        /// <summary>Write each field's boundary into its ImportExport.SpatialCatalog.</summary>
        bool ExportBoundaries { set; }

        /// <summary>Keep the AB and curved track lines of a field catalog already on the card.</summary>
        bool PreserveGuidance { set; }

        /// <summary>The summary's resources (setup and, with ExportBoundaries, boundaries).</summary>
        bool PublishRCDResources(IfoSummary3 oSummary, FODM_PublishFlags eFlags, IfoSyncFactory oSyncFactory, IfoCallBack oCallback);

        /// <summary>The resources and, per region, a prescription layer gridded at oGridSize.</summary>
        bool PublishRCDRxs(IfoSummary3 oSummary, FODM_PublishFlags eFlags, IfoSyncFactory oSyncFactory, ImpsUOMValue oGridSize, IfoCallBack oCallback);

        /// <summary>Writes the files gathered by the last publish call.</summary>
        bool Export();

        /// <summary>A short XML text of the files written (or to be written, before Export).</summary>
        string Response { get; }
    }
}
