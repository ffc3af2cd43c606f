/*
 * Reads the gs3app card with the GS3App reader and checks the result: the listed files with their
 * profiles, the grower properties, the field boundary, and two regions. For those regions it
 * checks the task and field names, the operator, the tank mix, down-force values and section
 * engagement. A second test puts a section width that is no number into one log and expects
 * ReadFiles to return false.
 */
using System.IO;
using System.Linq;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class Gs3AppTests
	{
		[Fact]
		public void ApplicationLogsOfEveryProfileAreReadWithMachineProductsBoundaryAndSites()
		{
			foDeviceLoader device;
			foSummary summary = (foSummary)TestHost.Read("GS3App", TestHost.Card("gs3app"), out device).Summary;

			// The grain log in Alpha is not listed.
			Assert.Equal(new[] { "Plant01.fdd Alpha", "Spread01.fdd Beta" },
				device.Device.Files.Cast<IfoFile>().Select(f => f.Name + " " + f.Properties["Profile"].Value));
			Assert.Equal("Berg Agro", summary.DeviceProperties["Grower"].Value);
			Assert.Null(summary.DeviceProperties["Business"]);
			Assert.Equal("POLYGON((-95.101 45.199,-95.098 45.199,-95.098 45.201,-95.101 45.199))",
				summary.Domains["3a1f0c55-0000-4000-8000-000000000021"].BoundaryWKT);

			// Seeding with two sections and a down-force meter, and a tank mix of water and herbicide.
			foRegion plant = summary.Regions["3a1f0c55-0000-4000-8000-0000000000a1"];
			Assert.Equal("Planting 2021", plant.Name);
			Assert.Equal("Kari Berg MN-778", plant.OperatorUses.Single().Operator.Name + " " + plant.OperatorUses.Single().Operator.Properties["LicenseID"].Value);
			foProduct mix = summary.Products.Single(p => p.ProductType == FODM_ProductTypes.mpsProductType_Mix);
			Assert.Equal(new[] { "Water 10", "Water 9.5", "Weedex 4L 0.5" }, mix.MixElements.Select(e => ((foProduct)e.Product).Name + " " + e.Quantity.Value));
			int df = plant.SensorUses.ToList().FindIndex(u => u.Sensor.Code == "DF_Margin2");
			// The expected values are 400 and 300 each multiplied by 0.2248, that is 89.92 and
			// 67.44, and 0 at the third site.
			Assert.Equal(new[] { 400 * 0.2248, 300 * 0.2248, 0 }, plant.Sites.Select(s => s.SensorValues[df]));
			// Section 1 is found by the end of its component-use key. Its index in ComponentUses
			// is then the index into each site's Engaged array.
			int section1 = plant.ComponentUses.ToList().FindIndex(u => u.Key.EndsWith("/dtiSeeding1/Sensor1"));
			Assert.Equal(new[] { true, false, false }, plant.Sites.Select(s => s.Engaged[section1]));

			// The log without a Task is read under "Unknown Task".
			foRegion spread = summary.Regions["3a1f0c55-0000-4000-8000-0000000000a2"];
			Assert.Equal("Unknown Task West 20", spread.Name + " " + spread.Field.Name);
			Assert.Equal("Potash", spread.ProductUses.Single().Product.Name);
			Assert.Equal(new[] { 150.0, 0 }, spread.Sites.Select(s => s.SensorValues[0]));
			Assert.Equal(new[] { true, false }, spread.Sites.Select(s => s.Engaged[0]));
		}

		[Fact]
		public void ALogWhoseImportFailsFailsTheRead()
		{
			string card = TestHost.Card("gs3app");
			string fdl = Path.Combine(card, "Profiles", "Beta", "RCD", "Spread01.fdl");
			// Replacing width 12000 with "wide" in the Beta spread log leaves a section width that
			// does not parse as a number.
			File.WriteAllText(fdl, File.ReadAllText(fdl).Replace("width=\"12000\"", "width=\"wide\""));
			// The filter selects every listed file, so the one failed log is enough to make
			// ReadFiles return false.
			Assert.Equal(false, TestHost.ReadFiles("GS3App", card, file => true, out foSummaryLoader loader, out foDeviceLoader device));
		}
	}
}
