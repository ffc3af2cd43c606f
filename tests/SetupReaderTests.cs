/*
 * Reads the setupcard's setup.fds through the GS2 setup reader and checks the summary it builds:
 * domains with areas and boundaries, crops, products with their forms and units, tasks, operators
 * and machines. Deselected files, a folder that is not the card root, a missing file and a file
 * cut short must each give no data or a failed read. Boundary WKT must not depend on the current
 * culture.
 */
using System.IO;
using System.Linq;
using TorraNor.COM.FODM;
using TorraNor.COM.UOM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	public class SetupReaderTests
	{
		/// <summary>
		/// Folder names of three fields on the card, which also serve as their domain keys.
		/// </summary>
		const string NorthField = "6f1c2a40-0000-4c5d-9a3e-0000000000f1";
		const string SouthField = "6f1c2a40-0000-4c5d-9a3e-0000000000f2";
		const string RidgeField = "6f1c2a40-0000-4c5d-9a3e-0000000000f3";

		[Fact]
		public void SetupCardIsReadIntoTheSummary()
		{
			foDeviceLoader device;
			foSummary summary = (foSummary)TestHost.Read("GS2SetupReader", TestHost.Card("setupcard"), out device).Summary;

			// Listing the card finds exactly one setup file.
			Assert.Equal("setup.fds", device.Device.Files.Cast<IfoFile>().Single().Name);
			Assert.Equal(new[] { "Hansen", "Berg", "Home Farm", "Hill Farm", "Lake Farm", "North 40", "South", "Ridge", "Shore" },
				summary.Domains.Select(d => d.Name));
			// The reported area keeps the card's value and is in hectares.
			Assert.Equal(16.19, summary.Domains[NorthField].ReportedArea.Value);
			Assert.Equal(MPS_UOM_Units.uomHectare, summary.Domains[NorthField].ReportedArea.Unit);
			Assert.Equal(new[] { "Corn", "Soybeans", "Wheat" }, summary.Crops.Select(c => c.Name));
			Assert.Equal("Asgrow AG2433", summary.Products["0a5e1d3c-0000-4a2b-8c3d-0000000000e2"].Name);
			Assert.Equal(new[] { "Planting", "Spraying" }, summary.Tasks.Select(t => t.Name));
			Assert.Equal("Ole", summary.Operators.Single().Name);
			Assert.Equal(new[] { "8320R Tractor", "1770NT 16-row Planter", "R4038 Sprayer" }, summary.Machines.Select(m => m.Name + " " + m.SubType));
		}

		[Fact]
		public void DeselectedOrMissingSetupIsNotRead()
		{
			string card = TestHost.Card("setupcard");
			IfoFODD reader = new eicDescriptions().InstantiateFODD("GS2SetupReader");
			foDeviceLoader device = new foDeviceLoader();
			foSummaryLoader loader = new foSummaryLoader();
			Assert.True(reader.ValidateFolder(device, card, null));
			foreach (IfoFile file in device.Device.Files)
				file.Selected = false;
			Assert.False(reader.ReadFiles(loader, device.Device.Files, null));
			Assert.Equal(0, ((foSummary)loader.Summary).Domains.Count);
			Assert.Equal(0, ((foSummary)loader.Summary).Products.Count);

			string rcd = Path.Combine(card, "RCD");
			// The RCD folder itself is not accepted; the reader wants the card root that holds it.
			Assert.False(reader.ValidateFolder(new foDeviceLoader(), rcd, null));
			// A setup file that does not exist gives null instead of throwing.
			Assert.Null(((eicMachineReader)reader).ReadSetupFile(Path.Combine(rcd, "missing.fds")));
		}

		[Fact]
		public void ASetupFileCutShortFailsTheRead()
		{
			string card = TestHost.Card("setupcard");
			string setup = Path.Combine(card, "RCD", "setup.fds");
			// Keeping only the first 600 characters of the temporary copy leaves an unfinished
			// file, which makes ReadFiles give false.
			File.WriteAllText(setup, File.ReadAllText(setup).Substring(0, 600));
			IfoFODD reader = new eicDescriptions().InstantiateFODD("GS2SetupReader");
			foDeviceLoader device = new foDeviceLoader();
			Assert.True(reader.ValidateFolder(device, card, null));
			Assert.False(reader.ReadFiles(new foSummaryLoader(), device.Device.Files, null));
		}

		[Fact]
		public void BoundariesBecomeWktAndFertilizersAndChemicalsTakeTheirFormsUnits()
		{
			foSummary summary = (foSummary)new eicMachineReader().ReadSetupFile(Path.Combine(TestHost.Card("setupcard"), "RCD", "setup.fds"));

			// An outer ring and a hole give one POLYGON of two rings; a field without a catalog has no boundary.
			Assert.Equal("POLYGON((-93.611 41.514,-93.5995 41.514,-93.5995 41.525,-93.611 41.514),"
				+ "(-93.606 41.518,-93.604 41.518,-93.604 41.5195,-93.606 41.518))", summary.Domains[NorthField].BoundaryWKT);
			// A boundary of one ring repeats its first point to close it.
			Assert.Equal("POLYGON((-93.62 41.5,-93.61 41.5,-93.61 41.508,-93.62 41.5))", summary.Domains[SouthField].BoundaryWKT);
			Assert.Equal("", summary.Domains[RidgeField].BoundaryWKT);

			foProduct liquid = summary.Products["0a5e1d3c-0000-4a2b-8c3d-000000000051"];
			foProduct dry = summary.Products["0a5e1d3c-0000-4a2b-8c3d-000000000052"];
			// A liquid fertilizer gets gallons per acre and a dry one pounds per acre, compared
			// through mpsUOM's Unit.
			Assert.Equal(FODM_ProductForms.FODM_ProductForm_Liquid, liquid.ProductForm);
			Assert.Equal(new mpsUOM(MPS_UOM_Units.uomGallon, MPS_UOM_Units.uomAcre).Unit, liquid.AppUOM.Unit);
			Assert.Equal(FODM_ProductForms.FODM_ProductForm_Dry, dry.ProductForm);
			Assert.Equal(new mpsUOM(MPS_UOM_Units.uomPound, MPS_UOM_Units.uomAcre).Unit, dry.AppUOM.Unit);
			Assert.Equal("Potassium", dry.SubType);

			// Chemicals are the spray products, and each gets the unit of its form, so one is in
			// gallons per acre and the other in pounds per acre.
			foProduct[] chemicals = summary.Products.Where(p => p.ProductType == FODM_ProductTypes.mpsProductType_Spray).ToArray();
			Assert.Equal(new[] { "Roundup Herbicide uomGallonPerAcre", "Treflan 10G Herbicide uomPoundPerAcre" },
				chemicals.Select(c => c.Name + " " + c.SubType + " " + c.AppUOM.Unit));
		}

		[Fact]
		public void BoundaryWktUsesADecimalPointUnderADecimalCommaCulture()
		{
			string setup = Path.Combine(TestHost.Card("setupcard"), "RCD", "setup.fds");
			System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
			try
			{
				// de-DE writes decimals with a comma, yet the WKT must still use points.
				System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
				foSummary summary = (foSummary)new eicMachineReader().ReadSetupFile(setup);
				Assert.Equal("POLYGON((-93.62 41.5,-93.61 41.5,-93.61 41.508,-93.62 41.5))", summary.Domains[SouthField].BoundaryWKT);
			}
			finally
			{
				// Restored in finally, so a failed assertion does not leave later code running
				// under de-DE.
				System.Globalization.CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
