/*
 * Checks that eicDescriptions holds eleven entries and finds one by position and one by key
 * through its two description interfaces. An unknown key gives null both on lookup and on
 * creation, and eicDescriptions itself can be created by name through Common.CreateObject.
 */
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class RegistrationTests
	{
		[Fact]
		public void DescriptionsAreFoundByKeyAndPositionAndCreateTheirObjects()
		{
			eicDescriptions descriptions = new eicDescriptions();
			Assert.Equal(11, descriptions.Count);
			Assert.Equal("GS2SetupReader", ((IfoFODDDescriptions)descriptions)[5].Key);
			Assert.Equal("Cotton", ((IfoFODDDescriptions2)descriptions)["GS2CottonYield"].Context);
			Assert.Null(((IfoFODDDescriptions)descriptions)["NoSuchKey"]);
			Assert.Null(descriptions.InstantiateFODD("NoSuchKey"));
			Assert.IsType<eicDescriptions>(Common.CreateObject("eicFOD.eicDescriptions"));
		}
	}
}
