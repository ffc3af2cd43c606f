// Stand-in for the host program's (TorraNor.COM.FODM) registration interfaces: the host
// loads a plug-in by ProgID, reads its descriptions and creates its readers and publishers.
using System.Collections;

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
		string Context { get; set; }
	}

	public interface IfoPublisher
	{
		string Context { get; set; }
	}
}
