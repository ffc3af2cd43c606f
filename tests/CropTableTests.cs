/*
 * Checks that gsCrops.TextToGS2ID gives each of three crop names its own number: 92, 151 and 157.
 */
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class CropTableTests
	{
		[Fact]
		public void CropsThatSharedADisplayIdGetTheirOwn()
		{
			gsCrops crops = new gsCrops();
			Assert.Equal(92, crops.TextToGS2ID("Italian rye-grass"));
			Assert.Equal(151, crops.TextToGS2ID("Crocus"));
			Assert.Equal(157, crops.TextToGS2ID("Peaches"));
		}
	}
}
