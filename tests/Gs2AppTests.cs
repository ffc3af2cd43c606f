using System.IO;
using System.Linq;
using System.Xml;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;
using Xunit;

namespace eicFOD.Tests
{
	/// <summary>GS2 application import (key GS2App): card tests/data/gs2app holds the application
	/// log Spring (a seeding operation over sections 1 and 2 with a down-force meter, a sprayer
	/// over section 3 with a tank mix and a meter with no element), the harvest logs Harvest,
	/// Picking, Chopping and their ...BadSection twins (grain, cotton, forage; none can be read,
	/// see Gs2YieldTests) and the boundary of field Nedre.</summary>
	public class Gs2AppTests
	{
		const string Field = "3f2a1c00-0000-4000-8000-000000000003";
		const string Region = "3f2a1c00-0000-4000-8000-00000000000c";

		static foSummary ReadCard(out string card)
		{
			card = TestHost.Card("gs2app");
			foDeviceLoader device;
			foSummary summary = (foSummary)TestHost.Read("GS2App", card, out device).Summary;
			Assert.Equal(new[] { "Spring.fdd" }, device.Device.Files.Cast<IfoFile>().Select(f => f.Name));
			Assert.Equal("Berg", summary.DeviceProperties["Grower"].Value);
			Assert.Null(summary.DeviceProperties["Business"]);
			return summary;
		}

		[Fact]
		public void ReadsTheApplicationLogWithItsFieldBoundaryDownForceAndOperator()
		{
			string card;
			foSummary summary = ReadCard(out card);

			Assert.Equal("POLYGON((10.5 59.9,10.501 59.9,10.501 59.9005,10.5 59.9))", summary.Domains[Field].BoundaryWKT);
			foSensor downForce = summary.Sensors.Single(s => s.Code == "DF_Margin2");
			Assert.Equal("dtiSeeding1", downForce.Component.Code);
			Assert.Equal("LIC-42", summary.Operators["3f2a1c00-0000-4000-8000-000000000007"].Properties["LicenseID"].Value);

			foRegion region = summary.Regions[Region];
			Assert.Equal("sown and sprayed", region.Notes);
			Assert.Equal("BBCH00", region.UserProperties["GrowthStage"].Value);
			Assert.Equal("9 mph", region.UserProperties["WindSpeed"].Value);
			int df = region.SensorUses.ToList().FindIndex(u => u.Sensor == downForce);
			Assert.Equal(new[] { 22.48, 44.96, 89.92 }, region.Sites.Select(s => System.Math.Round(s.SensorValues[df], 6)));

			XmlDocument fdl = new XmlDocument();
			fdl.Load(Path.Combine(card, "RCD", "Spring.fdl"));
			Assert.Equal("{3f2a1c00-0000-4000-8000-0000000000ff}", ((XmlElement)fdl.GetElementsByTagName("rcdsetup:Brand")[0]).GetAttribute("sourceNode"));
		}

		[Fact]
		public void EachSectionComponentFollowsItsSectionAndTheOperationComponentsFollowTheirOwn()
		{
			string card;
			foRegion region = ReadCard(out card).Regions[Region];

			// recording per point: "1 2 3", "2 3", "1"
			string[] keys = region.ComponentUses.Select(u => u.Component.Code).ToArray();
			bool[] Engaged(string code) => region.Sites.Select(s => s.Engaged[System.Array.IndexOf(keys, code)]).ToArray();
			Assert.Equal(new[] { true, false, true }, Engaged("Sensor1"));
			Assert.Equal(new[] { true, true, false }, Engaged("Sensor2"));
			Assert.Equal(new[] { true, true, false }, Engaged("dtiSpraying2"));
			// The seeding component's own sensors (seed rate over two sections, down force) name no section.
			Assert.Equal(new[] { true, true, true }, Engaged("dtiSeeding1"));
		}

		[Fact]
		public void TheMixElementsAreLinkedToTheSprayerTankWithTheirShareOfTheSolutionRate()
		{
			string card;
			foSummary summary = ReadCard(out card);
			foRegion region = summary.Regions[Region];

			foProduct mix = summary.Products.Single(p => p.ProductType == FODM_ProductTypes.mpsProductType_Mix);
			Assert.Equal(20, mix.MixElements.MixQuantity.Value);
			Assert.Equal("3f2a1c00-0000-4000-8000-00000000000b", mix.MixElements.Carrier.Product.Key);
			Assert.Equal(18, mix.MixElements.Carrier.Quantity.Value);

			var links = region.ContainerProductUses.Where(l => l.ContainerUse.Container.Code == "Container2").ToList();
			Assert.Equal(new[] { 0.10001 }, links.Where(l => l.ProductUse.Product.Name == "Weedout").Select(l => System.Math.Round(l.Factor, 6)));
			Assert.Contains(0.90001, links.Where(l => l.ProductUse.Product.Name == "Water").Select(l => System.Math.Round(l.Factor, 6)));
		}

		[Fact]
		public void TheBrandTakesTheFieldSourceNodeOnlyWhereItHasNone()
		{
			string card = TestHost.Card("gs2app-fixup");
			string mixed = Path.Combine(card, "Mixed.fdl");
			string kept = Path.Combine(card, "Kept.fdl");
			byte[] keptBefore = File.ReadAllBytes(kept);

			Common.BrandSourceNodeFixUp(mixed);
			Common.BrandSourceNodeFixUp(kept);

			XmlDocument doc = new XmlDocument();
			doc.Load(mixed);
			string[] Nodes(string tag) => doc.GetElementsByTagName(tag).Cast<XmlElement>().Select(e => e.GetAttribute("sourceNode")).ToArray();
			// The third setup has a Brand without sourceNode and no Field: it stays as it is, and the others are mended.
			Assert.Equal(new[] { "{3f2a1c00-0000-4000-8000-0000000000f1}", "{3f2a1c00-0000-4000-8000-0000000000f3}", "" }, Nodes("rcdsetup:Brand"));
			Assert.Equal(new[] { "{3f2a1c00-0000-4000-8000-0000000000f1}", "{3f2a1c00-0000-4000-8000-0000000000f2}" }, Nodes("rcdsetup:Field"));
			// Nothing to mend: the file is not saved again.
			Assert.Equal(keptBefore, File.ReadAllBytes(kept));
		}
	}
}
