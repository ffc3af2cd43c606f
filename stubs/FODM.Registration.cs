// Stand-in for the host program's (TorraNor.COM.FODM) registration interfaces: the host
// loads a plug-in by ProgID, reads its descriptions and creates its readers and publishers,
// whose members (IfoFODD, IfoPublisher, IfoSyncFODD) it then calls.
using System.Collections;
using TorraNor.COM.UOM;

namespace TorraNor.COM.FODM
{
	[System.Flags]
	public enum FODM_DataFilters
	{
		FODM_Boundaries = 1,
		FODM_Yields = 2,
		FODM_Applications = 4,
		FODM_SingleField = 8,
	}

	public interface IfoFODDDescription
	{
		string Key { get; set; }
		string Name { get; set; }
		string Description { get; set; }
		FODM_DataFilters DataFilter { get; set; }
		string ProgID { get; set; }
		string Context { get; set; }
		bool CanConfigure { get; set; }
	}

	public interface IfoFODDDescription2 : IfoFODDDescription
	{
		object IsFODD { get; set; }
		object IsPublisher { get; set; }
	}

	public interface IfoFODDDescriptions : IEnumerable
	{
		IfoFODDDescription this[object vKey] { get; }
		int Count { get; }
		IfoFODD InstantiateFODD(object vKey);
		IfoPublisher InstantiatePublisher(object vKey);
	}

	public interface IfoFODDDescriptions2 : IfoFODDDescriptions
	{
		new IfoFODDDescription2 this[object vKey] { get; }
	}

	public interface IfoFODD
	{
		string Name { get; }
		string Version { get; }
		string Language { get; set; }
		bool MultiSelect { get; }
		bool CanSelectProducts { get; }
		bool CanSetSensors { get; }
		bool CanAdvanced { get; }
		bool CanSummarize { get; }
		string Context { get; set; }
		string SyncName { get; }
		bool LoadDeviceProperties(IfoDeviceLoader loader);
		bool ValidateFolder(IfoDeviceLoader loader, string folder, IfoCallBack callback);
		bool ReadFiles(IfoSummaryLoader loader, IfoFiles files, IfoCallBack callback);
		bool ShowAdvanced();
		bool ShowSummary();
	}

	public interface IfoPublisher
	{
		string Language { get; set; }
		string Name { get; }
		string Version { get; }
		string Context { get; set; }
		IfoCallBack CallBack { get; set; }
		ImpsUOMValue GridSize { get; }
		IfoProperty FilenameTemplate { get; }
		IfoProperties Properties { get; }
		string OutputPath { get; set; }
		string ResultXML { get; }
		bool Publish(IfoSummary3 oSummary);
		bool Publish(IfoSummary3 oSummary, FODM_PublishMasks eMask);
		bool Publish(IfoSummary3 oSummary, FODM_PublishMasks eMask, FODM_PublishFlags eFlags);
		bool PublishResources(IfoSummary3 oResources);
		bool PublishResources(IfoSummary3 oResources, FODM_PublishFlags eFlags);
		bool PublishRxs(IfoSummary3 oResources);
		bool PublishRxs(IfoSummary3 oResources, FODM_PublishFlags eFlags);
		bool PreviewRxs(IfoSummary3 oResources);
		bool PreviewRxs(IfoSummary3 oResources, FODM_PublishFlags eFlags);
		string BuildRxFilename(IfoSummary3 oSummary, string sDomainKey, string sTaskKey, FODM_RxTypes eRxType, string sResourceKey);
		bool ValidateRxFilename(string sFileName);
	}

	/// <summary>A publisher that writes through the host's synchronisation factory.</summary>
	public interface IfoSyncFODD
	{
		IfoSyncFactory SyncFactory { get; set; }
		IfoProperty AvailableChannels { get; }
	}
}
