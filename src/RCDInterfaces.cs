/*
 * Defines integer-backed task categories and the contract an import class offers: parameter access
 * and persistence, device property loading, folder validation and file reading.
 */
namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Values are explicit, so casts from stored integers map predictably; zero, the default, means
    /// None.
    /// </summary>
    public enum MajorTaskType : int
    {
        None =  0,
        Application=1,
        GrainHarvest = 2,
        ForageHarvest = 3,
        CottonHarvest = 4,
    }

#region foo

    internal interface IRCDHarvestImport
    {
        System.Collections.Specialized.NameValueCollection Parameters { get; }

        void ReadParameters();
        void SaveParameters();

        bool LoadDeviceProperties(TorraNor.COM.FODM.IfoDeviceLoader loader);
        bool ValidateFolder(TorraNor.COM.FODM.IfoDeviceLoader loader, string folder,
            TorraNor.COM.FODM.IfoCallBack callback);
        bool ReadFiles(TorraNor.COM.FODM.IfoSummaryLoader loader,
            TorraNor.COM.FODM.IfoFiles files, TorraNor.COM.FODM.IfoCallBack callback);
    }

#endregion
}
