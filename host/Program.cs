// The start: a console program that does the host program's part. It creates eicDescriptions,
// creates readers and publishers by key through it, hands them the stand-in host objects from
// stubs/ and prints what they give back.
using System;
using TorraNor.COM.FODM;
using TorraNor.FODDs.eicFOD;

namespace Host
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("usage: host.exe list [KEY]");
				return 2;
			}
			switch (args[0])
			{
				case "list": return List(args.Length > 1 ? args[1] : null);
			}
			Console.WriteLine("unknown command: " + args[0]);
			return 2;
		}

		static int List(string key)
		{
			eicDescriptions descriptions = new eicDescriptions();
			if (key != null && ((IfoFODDDescriptions)descriptions)[key] == null)
			{
				Console.WriteLine("no entry has the key " + key);
				return 1;
			}
			for (int i = 0; i < descriptions.Count; i++)
			{
				IfoFODDDescription2 d = ((IfoFODDDescriptions2)descriptions)[i];
				if (key != null && d.Key != key)
					continue;
				bool isPublisher = (bool)d.IsPublisher;
				Console.WriteLine(i + " " + d.Key + " | " + d.Name + " | " + d.ProgID + " | " + (isPublisher ? "publisher" : "reader")
					+ " | " + d.DataFilter + " | Context \"" + d.Context + "\"");
				object created = null;
				try
				{
					created = isPublisher ? (object)descriptions.InstantiatePublisher(d.Key) : descriptions.InstantiateFODD(d.Key);
				}
				catch (Exception e)
				{
					Console.WriteLine("    not created: " + e.GetType().Name + ": " + e.Message);
					continue;
				}
				Console.WriteLine("    " + (created == null ? "not created" : "created " + created.GetType().FullName));
			}
			return 0;
		}
	}
}
