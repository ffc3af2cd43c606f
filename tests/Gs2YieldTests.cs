using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	/// <summary>
	/// The GS2 yield imports on the card tests/data/gs2yield: Grain1 (two blocks of one field, crop, variety and load),
	/// Grain2 (a combine type the scan does not know, its operation says grain; its Corn has a weight but no payable
	/// moisture), Cotton1 (its crop has a weight but no payable moisture), Forage1 (a forage block and a
	/// harvest block of another type) and App1 (seeding). Points are 5 s apart: with the default 14 s delays each yield
	/// and moisture value is the one logged three points later, and the last three points of a block have none.
	/// </summary>
	public class Gs2YieldTests
	{
		const string GrainSettings = @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\GrainImport";
		const string CottonSettings = @"Software\VB And VBA Program Settings\FODM\TorraNorGS2\CottonImport";

		static foSummary Read(string key, out foDeviceLoader device)
		{
			return (foSummary)TestHost.Read(key, TestHost.Card("gs2yield"), out device).Summary;
		}

		/// <summary>Lists CARD with the reader KEY, selects only the file NAME and gives what reading it returns.</summary>
		static bool ReadOne(string key, string card, string name, out foSummary summary)
		{
			bool? read = TestHost.ReadFiles(key, card, file => file.Name == name, out foSummaryLoader loader, out foDeviceLoader device);
			Assert.NotNull(read);
			Assert.Contains(name, Files(device).Split(' '));
			summary = (foSummary)loader.Summary;
			return read.Value;
		}

		static string Files(foDeviceLoader device)
		{
			return string.Join(" ", device.Device.Files.Cast<IfoFile>().Select(f => f.Name));
		}

		static foRegion[] Regions(foSummary summary)
		{
			return summary.Regions.Cast<foRegion>().ToArray();
		}

		static string Props(IfoProperties properties, params string[] keys)
		{
			return string.Join("|", keys.Select(k => properties[k].Value));
		}

		/// <summary>The site's value i (distance, swath width, elevation, ...) in the given unit.</summary>
		static double In(foSite site, int i, MPS_UOM_Units unit)
		{
			return Math.Round(foUnits.Of(site.Units[i], site.Values[i]).Convert(unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone), 3);
		}

		/// <summary>Sensor use i's value at each site, in the given unit.</summary>
		static double[] Sensor(foRegion region, int i, MPS_UOM_Units unit)
		{
			MPS_UOM_Units from = region.SensorUses[i + 1].Value.Unit;
			return region.Sites.Select(s => Math.Round(foUnits.Of(from, s.SensorValues[i]).Convert(unit, 1.0, MPS_UOM_Units.uomNone, MPS_UOM_Units.uomNone), 3)).ToArray();
		}

		[Fact]
		public void GrainYieldReadsTheGrainLogsIntoTheSummary()
		{
			foSummary summary = Read("GS2GrainYield", out foDeviceLoader device);

			Assert.Equal("Grain1.fdd Grain2.fdd", Files(device));
			IfoFile grain1 = device.Device.Files.Cast<IfoFile>().First();
			Assert.Equal("Dale Acres|Creek Farm|North Field|Harvest 2021|2021", Props(grain1.Properties, "Grower", "Farm", "Field", "Task", "Season"));

			foMachine combine = summary.Machines["GS2Combine"];
			Assert.Equal("Combine 1", combine.Name);
			Assert.Equal("/GrainTank", combine.AllContainers[1].Code);
			Assert.Equal(new[] { "/GrainFlow", "/GrainMoisture" }, combine.AllSensors.Select(s => s.Code));
			mpsCommodityUOM corn = (mpsCommodityUOM)summary.Products["com88888888-0000-0000-0000-000000000001"].AppUOM;
			Assert.Equal(56, corn.MassPerBulkUnit, 6);
			Assert.Equal(15.5, corn.PayableMoisture);
			Assert.Equal("22222222-0000-0000-0000-000000000001", summary.Domains["33333333-0000-0000-0000-000000000002"].ParentKey);
			// The last file read leaves its values; loads are ignored when no setting is saved, so no load number.
			Assert.Equal("CMB0002|Corn|V-202|99|100|Load 7||Bin 7|Grain2.fdd",
				Props(summary.DeviceProperties, "SerialNumber", "Commodity", "Variety", "GrainCalibration", "MoistureCalibration", "Load", "LoadNumber", "Destination", "Filename"));

			foRegion south = summary.Regions["aaaaaaaa-0000-0000-0000-000000000003"];
			Assert.Equal("Harvest 2021", south.Name);
			Assert.Equal("South Field", south.Field.Name);
			Assert.Equal(new double[] { 43, 44, 45, 0, 0, 0 }, Sensor(south, 0, MPS_UOM_Units.uomPoundPerSecond));
			Assert.Equal(new double[] { 17.5, 18, 18.5, 0, 0, 0 }, Sensor(south, 1, MPS_UOM_Units.uomPercent));
			foSite site = south.Sites[1];
			Assert.Equal(new DateTime(2021, 10, 5, 9, 0, 5), new DateTime(1970, 1, 1).AddSeconds(site.Time));
			Assert.Equal(-93.58994, site.X, 6);
			Assert.Equal(41.97, site.Y, 6);
			Assert.Equal(180, site.Heading);
			Assert.Equal(5.0, In(site, 1, MPS_UOM_Units.uomMeter));
			Assert.Equal(6000, In(site, 2, MPS_UOM_Units.uomMillimeter));
			Assert.Equal(299.1, In(site, 3, MPS_UOM_Units.uomMeter));
		}

		[Fact]
		public void CottonYieldReadsTheCottonLogWithItsTurnout()
		{
			foSummary summary = Read("GS2CottonYield", out foDeviceLoader device);

			Assert.Equal("Cotton1.fdd", Files(device));
			foMachine picker = summary.Machines["GS2Picker"];
			Assert.Equal("Picker 3", picker.Name);
			Assert.Equal("/Basket", picker.AllContainers[1].Code);
			Assert.Equal(new[] { "/CottonFlow", "/Turnout" }, picker.AllSensors.Select(s => s.Code));
			mpsCommodityUOM cotton = (mpsCommodityUOM)summary.Products["com88888888-0000-0000-0000-000000000003"].AppUOM;
			Assert.True(cotton.CalcAsTurnout);
			Assert.Equal(32, cotton.MassPerBulkUnit, 6);
			Assert.Equal("PCK0003|Cotton|C-303|103|38|MOD-17|Load 2|2|Gin 1",
				Props(summary.DeviceProperties, "SerialNumber", "Commodity", "Variety", "Calibration", "TurnOut", "Module", "Load", "LoadNumber", "Destination"));

			foRegion region = Regions(summary).Single();
			Assert.Equal("aaaaaaaa-0000-0000-0000-000000000004", region.Key);
			Assert.Equal("North Field", region.Field.Name);
			// The log names no task.
			Assert.Equal("Unknown Task", region.Name);
			Assert.Equal(new double[] { 2.5, 2.6, 2.7, 0, 2.9 }, Sensor(region, 0, MPS_UOM_Units.uomPoundPerSecond));
			Assert.Equal(new double[] { 38, 38, 38, 38, 38 }, Sensor(region, 1, MPS_UOM_Units.uomPercent));
			Assert.Equal(FODM_MappableStates.mpsNotAvailable, region.Sites[3].State);
			Assert.Equal(1016, In(region.Sites[1], 2, MPS_UOM_Units.uomMillimeter));
			// Point 3 logs section 1 only: it still counts, whichever section is the last.
			Assert.Equal(new[] { true, true, true, true, true }, region.Sites.Select(s => s.Recording));
			Assert.Equal(FODM_MappableStates.mpsMappable, region.Sites[2].State);
		}

		[Fact]
		public void AGrainCropWithAWeightButNoPayableMoistureGivesItsProduct()
		{
			// Read alone, Grain2 makes the Corn product itself.
			Assert.True(ReadOne("GS2GrainYield", TestHost.Card("gs2yield"), "Grain2.fdd", out foSummary summary));
			Assert.Equal(56, ((mpsCommodityUOM)summary.Products["com88888888-0000-0000-0000-000000000001"].AppUOM).MassPerBulkUnit, 6);
			Assert.Equal(6, summary.Regions["aaaaaaaa-0000-0000-0000-000000000003"].Sites.Count);
		}

		[Fact]
		public void AHarvestLogThatCannotBeReadFailsTheRead()
		{
			// The application card's harvest logs: Harvest, Picking and Chopping have a field without a farm,
			// so their block fails; each ...BadSection log has a meter over a section that no configuration declares.
			string card = TestHost.Card("gs2app");
			foreach (string[] log in new[]
			{
				new[] { "GS2GrainYield", "Harvest.fdd" }, new[] { "GS2GrainYield", "HarvestBadSection.fdd" },
				new[] { "GS2CottonYield", "Picking.fdd" }, new[] { "GS2CottonYield", "PickingBadSection.fdd" },
				new[] { "GS2ForageYield", "Chopping.fdd" }, new[] { "GS2ForageYield", "ChoppingBadSection.fdd" },
			})
				Assert.False(ReadOne(log[0], card, log[1], out foSummary summary), log[1]);
		}

		[Fact]
		public void ForageYieldReadsTheForageBlockWithItsFourValuesAndNotTheBlockOfAnotherType()
		{
			foSummary summary = Read("GS2ForageYield", out foDeviceLoader device);

			Assert.Equal("Forage1.fdd", Files(device));
			foMachine chopper = summary.Machines["GS2ForageHarvester"];
			Assert.Equal("Chopper 4", chopper.Name);
			Assert.Equal(new[] { "/MassFlow", "/Moisture", "/LengthOfCut", "/InoculantDosing" }, chopper.AllSensors.Select(s => s.Code));
			Assert.Equal(2000, ((mpsCommodityUOM)summary.Products["com88888888-0000-0000-0000-000000000004"].AppUOM).MassPerBulkUnit, 6);
			Assert.Equal("CHP0004|Silage|S-404|97|104|", Props(summary.DeviceProperties, "SerialNumber", "Commodity", "Variety", "GrainCalibration", "MoistureCalibration", "LoadNumber"));

			// The second block's harvest operation is of grain type: no region, no site of it.
			foRegion region = Regions(summary).Single();
			Assert.Equal("aaaaaaaa-0000-0000-0000-000000000005", region.Key);
			Assert.Equal(new double[] { 56, 58, 60, 0, 0, 0 }, Sensor(region, 0, MPS_UOM_Units.uomPoundPerSecond));
			Assert.Equal(new double[] { 67, 68, 69, 0, 0, 0 }, Sensor(region, 1, MPS_UOM_Units.uomPercent));
			Assert.Equal(new double[] { 19, 19, 20, 20, 21, 21 }, Sensor(region, 2, MPS_UOM_Units.uomMillimeter));
			Assert.Equal(new[] { 0.5, 0.6, 0.7, 0.8, 0, 1.0 }, region.Sites.Select(s => s.SensorValues[3]));
			Assert.Equal(new[] { FODM_MappableStates.mpsMappable, FODM_MappableStates.mpsMappable, FODM_MappableStates.mpsNotMappable },
				region.Sites.Take(3).Select(s => s.State).ToArray());
		}

		[Fact]
		public void EachKeyListsTheLogsOfItsTaskTypeAndACardWithoutRcdNothing()
		{
			string card = TestHost.Card("gs2yield");
			foreach (string[] expected in new[]
			{
				new[] { "GS2GrainYield", "Grain1.fdd Grain2.fdd" },
				new[] { "GS2CottonYield", "Cotton1.fdd" },
				new[] { "GS2ForageYield", "Forage1.fdd" },
				new[] { "GS2App", "App1.fdd" },
			})
			{
				TestHost.Read(expected[0], card, out foDeviceLoader device, false);
				Assert.Equal(expected[1], Files(device));
				TestHost.Read(expected[0], Path.GetDirectoryName(card), out device, false);
				Assert.Equal("", Files(device));
			}
		}

		[Fact]
		public void EachGrainPointGetsItsStateRecordingAndSwathWidthFromItsSectionsAndValues()
		{
			foRegion block = Read("GS2GrainYield", out foDeviceLoader device).Regions["aaaaaaaa-0000-0000-0000-000000000001"];
			foSite[] sites = block.Sites.Take(8).ToArray();

			// Points 1 and 2 log section 1 only, point 4 none; point 3's yield comes from point 6, which has none.
			Assert.Equal(new double[] { 6000, 3000, 3000, 6000, 0, 6000, 6000, 6000 }, sites.Select(s => In(s, 2, MPS_UOM_Units.uomMillimeter)));
			Assert.Equal(new[] { true, true, true, true, false, true, true, true }, sites.Select(s => s.Recording));
			Assert.Equal(new[] { 0, 0, 0, 1, 2, 1, 1, 1 }, sites.Select(s => (int)s.State));
			Assert.Equal(new double[] { 13, 14, 15, 0, 17, 0, 0, 0 }, sites.Select(s => s.SensorValues[0]));
		}

		/// <summary>Sets (null: removes) an importer setting as the settings dialog saves it.</summary>
		static void SetGrainSetting(string name, object value)
		{
			using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(GrainSettings))
			{
				if (value == null)
					settings.DeleteValue(name, false);
				else
					settings.SetValue(name, value);
			}
		}

		[Fact]
		public void MergeRegionsJoinsTheBlocksOfALogWithTheSameFieldCropVarietyAndLoad()
		{
			object saved;
			using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(GrainSettings))
				saved = settings.GetValue("MergeRegions");
			try
			{
				SetGrainSetting("MergeRegions", "True");
				foSummary merged = Read("GS2GrainYield", out foDeviceLoader device);
				Assert.Equal(new[] { "aaaaaaaa-0000-0000-0000-000000000001", "aaaaaaaa-0000-0000-0000-000000000003" }, Regions(merged).Select(r => r.Key));
				foRegion grain1 = merged.Regions["aaaaaaaa-0000-0000-0000-000000000001"];
				Assert.Equal(13, grain1.Sites.Count);
				Assert.Equal(new double[] { 33, 34, 0, 0, 0 }, grain1.Sites.Skip(8).Select(s => s.SensorValues[0]));

				SetGrainSetting("MergeRegions", "False");
				foSummary apart = Read("GS2GrainYield", out device);
				Assert.Equal(new[] { "aaaaaaaa-0000-0000-0000-000000000001", "aaaaaaaa-0000-0000-0000-000000000002", "aaaaaaaa-0000-0000-0000-000000000003" },
					Regions(apart).Select(r => r.Key));
				Assert.Equal(new[] { 8, 5, 6 }, Regions(apart).Select(r => r.Sites.Count));
			}
			finally
			{
				SetGrainSetting("MergeRegions", saved);
			}
		}

		[Fact]
		public void WithNoSavedSettingCottonDoesNotIgnoreLoads()
		{
			object saved;
			using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(CottonSettings))
			{
				saved = settings.GetValue("IgnoreLoads");
				settings.DeleteValue("IgnoreLoads", false);
			}
			try
			{
				IfoFODD reader = new eicDescriptions().InstantiateFODD("GS2CottonYield");
				object import = reader.GetType().GetField("_import", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(reader);
				Assert.Equal("false", ((System.Collections.Specialized.NameValueCollection)import.GetType().GetProperty("Parameters").GetValue(import, null))["IgnoreLoads"]);
			}
			finally
			{
				if (saved != null)
					using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(CottonSettings))
						settings.SetValue("IgnoreLoads", saved);
			}
		}
	}
}
