using System.IO;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Writes the host's summary into one profile of a GS3 card: the files RCDResourcesExport
    /// writes into a GS2 card's RCD folder go into &lt;card&gt;\Profiles\&lt;profile&gt;\RCD.
    /// </summary>
    public class GS3RCDResourcesExport : RCDPublisherInterfaces.RCDResourcesExport
    {
        public GS3RCDResourcesExport(string outputPath, string profile)
            : base(Path.Combine(outputPath, "Profiles", profile, "RCD"))
        {
        }
    }
}
