using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	/// <summary>
	/// The GS3 yield readers (eicGS3Yield, by Context) on the card gs3yield: profile Anna holds a
	/// cotton and an application log, profile Bert a grain and a forage log, whose crops have a
	/// weight but no payable moisture; points 5 s apart.
	/// </summary>
	public class Gs3YieldTests
	{
		static foRegion OnlyRegion(foSummaryLoader loader)
		{
			foSummary summary = (foSummary)loader.Summary;
			Assert.Equal(1, summary.Regions.Count);
			return summary.Regions[1];
		}

		static IfoFile OnlyFile(foDeviceLoader device, string name, string profile)
		{
			IfoFile file = Assert.Single(device.Device.Files.Cast<IfoFile>());
			Assert.Equal(name, file.Name);
			Assert.Equal(profile, file.Properties["Profile"].Value);
			return file;
		}

		/// <summary>Reads a copy of gs3yield with KEY's reader, after replacing FROM (a pattern) with TO
		/// in FILE (under Profiles/), and gives what ReadFiles gave.</summary>
		static bool ReadChanged(string key, string file, string from, string to)
		{
			string card = TestHost.Card("gs3yield");
			string path = Path.Combine(card, "Profiles", file);
			File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), from, to));
			bool? read = TestHost.ReadFiles(key, card, listed => true, out foSummaryLoader loader, out foDeviceLoader device);
			Assert.NotNull(read);
			return read.Value;
		}

		[Fact]
		public void GrainLogOfTheSecondProfileIsReadWithTheYieldDelay()
		{
			string card = TestHost.Card("gs3yield");
			foSummaryLoader loader = TestHost.Read("GS3GrainYield", card, out foDeviceLoader device);

			OnlyFile(device, "Grain01.fdd", "Bert");
			foSummary summary = (foSummary)loader.Summary;
			Assert.Equal("Combine B", summary.Machines["GS3Combine"].Name);
			Assert.Equal("Wheat", summary.Products.Single().Name);
			Assert.Equal("Berg", summary.DeviceProperties["Grower"].Value);
			foRegion region = OnlyRegion(loader);
			Assert.Equal("Top Field", region.Field.Name);
			Assert.Equal(-93.5, region.Sites[0].X, 6);
			Assert.Equal(42.1, region.Sites[0].Y, 6);
			// Distance and elevation are logged in feet (6.5 ft, 300 ft).
			foSite site = region.Sites[0];
			Assert.Equal(new[] { 78.0, 300 }, new[] { 1, 3 }.Select(i => System.Math.Round(site.Values[i], 6)));
			Assert.Equal(new[] { MPS_UOM_Units.uomInch, MPS_UOM_Units.uomFoot }, new[] { site.Units[1], site.Units[3] });
			// Each point takes the flow and moisture logged 14 s or more later (15 s here); the
			// last three have none and are errors.
			Assert.Equal(new double[] { 7, 8, 9, 0, 0, 0 }, region.Sites.Select(s => s.SensorValues[0]));
			Assert.Equal(new double[] { 17, 16, 15, 0, 0, 0 }, region.Sites.Select(s => s.SensorValues[1]));
			Assert.Equal(3, region.Sites.Count(s => s.State == FODM_MappableStates.mpsNotAvailable));

			// A folder without Profiles/ lists nothing, even with logs in its RCD/.
			TestHost.Read("GS3GrainYield", Path.Combine(card, "Profiles", "Bert"), out foDeviceLoader plain);
			Assert.Empty(plain.Device.Files.Cast<IfoFile>());
		}

		[Fact]
		public void CottonLogOfTheFirstProfileIsReadWithItsTurnout()
		{
			foSummaryLoader loader = TestHost.Read("GS3CottonYield", TestHost.Card("gs3yield"), out foDeviceLoader device);

			OnlyFile(device, "Cotton01.fdd", "Anna");
			foSummary summary = (foSummary)loader.Summary;
			Assert.Equal("Picker A", summary.Machines["GS2Picker"].Name);
			Assert.Equal("Cotton", summary.Products.Single().Name);
			Assert.Equal("38", summary.DeviceProperties["TurnOut"].Value);
			foRegion region = OnlyRegion(loader);
			Assert.Equal("Low Field", region.Field.Name);
			// The log names no task.
			Assert.Equal("Unknown Task", region.Name);
			// Cotton flow is not delayed; the turnout is the meter's, at every point.
			Assert.Equal(new double[] { 1.5, 2, 2.5, 3, 3.5, 4 }, region.Sites.Select(s => s.SensorValues[0]));
			Assert.All(region.Sites, s => Assert.Equal(38, s.SensorValues[1]));
		}

		[Fact]
		public void ForageLogIsReadWithItsFourValues()
		{
			foSummaryLoader loader = TestHost.Read("GS3ForageYield", TestHost.Card("gs3yield"), out foDeviceLoader device);

			OnlyFile(device, "Forage01.fdd", "Bert");
			foSummary summary = (foSummary)loader.Summary;
			Assert.Equal("Chopper B", summary.Machines["GS3ForageHarvester"].Name);
			Assert.Equal("Corn Silage", summary.Products.Single().Name);
			foRegion region = OnlyRegion(loader);
			Assert.Equal("Meadow", region.Field.Name);
			// Mass flow and moisture are delayed; length of cut (mm, held in inches) and the
			// inoculant dose are not.
			Assert.Equal(new double[] { 36, 38, 40, 0, 0, 0 }, region.Sites.Select(s => s.SensorValues[0]));
			Assert.Equal(new double[] { 67, 66, 65, 0, 0, 0 }, region.Sites.Select(s => s.SensorValues[1]));
			Assert.Equal(new[] { 19, 19, 19, 21, 21, 21 }.Select(mm => mm / 25.4), region.Sites.Select(s => s.SensorValues[2]), new Near());
			Assert.Equal(new double[] { 0.5, 0.5, 0.5, 0.6, 0.6, 0.6 }, region.Sites.Select(s => s.SensorValues[3]));
		}

		[Theory]
		[InlineData("GS3GrainYield", "Bert/RCD/Grain01")]
		[InlineData("GS3CottonYield", "Anna/RCD/Cotton01")]
		[InlineData("GS3ForageYield", "Bert/RCD/Forage01")]
		public void ALogThatCannotBeReadFailsTheRead(string key, string log)
		{
			// A section width that is no number fails the log's import; logged values that are no
			// numbers fail its block at the first point read.
			Assert.False(ReadChanged(key, log + ".fdl", "<Section id=\"1\" width=\"\\d+\"", "<Section id=\"1\" width=\"wide\""));
			Assert.False(ReadChanged(key, log + ".fdd", "value=\"[^\"]*\"", "value=\"x\""));
		}

		class Near : System.Collections.Generic.IEqualityComparer<double>
		{
			public bool Equals(double a, double b) { return System.Math.Abs(a - b) < 1e-9; }
			public int GetHashCode(double d) { return 0; }
		}
	}
}
