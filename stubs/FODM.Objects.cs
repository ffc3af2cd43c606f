// Stand-in for the host program's (TorraNor.COM.FODM) plain objects: its collections, the
// property lists (ProgID FODM.foProperties), the synchronisation factory (FODM.foSyncFactory),
// the callback, and the device loader the host hands a reader with the device's file list.
// They record what they are handed and give it back; they hold no farm logic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TorraNor.COM.FODM
{
	/// <summary>Items in the order added, found by 1-based position (an integer) or by key.</summary>
	public class foItems<T> : IfoItems<T> where T : class
	{
		private readonly List<T> _items = new List<T>();
		private readonly List<string> _keys = new List<string>();
		private readonly Dictionary<string, T> _byKey = new Dictionary<string, T>(StringComparer.Ordinal);

		public T this[object vKey]
		{
			get
			{
				if (vKey == null)
					return null;
				if (vKey is int || vKey is short || vKey is long || vKey is byte)
				{
					long nIndex = Convert.ToInt64(vKey);
					return nIndex >= 1 && nIndex <= _items.Count ? _items[(int)nIndex - 1] : null;
				}
				T oItem;
				return _byKey.TryGetValue(Convert.ToString(vKey, CultureInfo.InvariantCulture), out oItem) ? oItem : null;
			}
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public bool Contains(string sKey)
		{
			return sKey != null && _byKey.ContainsKey(sKey);
		}

		/// <summary>Adds the item under the key; a key already present adds nothing and gives null.</summary>
		public T Add(string sKey, T oItem)
		{
			if (sKey != null && _byKey.ContainsKey(sKey))
				return null;
			_items.Add(oItem);
			_keys.Add(sKey);
			if (sKey != null)
				_byKey.Add(sKey, oItem);
			return oItem;
		}

		public string KeyAt(int nIndex)
		{
			return _keys[nIndex - 1];
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _items.GetEnumerator();
		}
	}

	public class foValues : IfoValues, IEnumerable<string>
	{
		private readonly List<string> _values = new List<string>();

		public void Add(string sValue)
		{
			_values.Add(sValue);
		}

		public IEnumerator<string> GetEnumerator()
		{
			return _values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _values.GetEnumerator();
		}
	}

	public class foProperty : IfoProperty
	{
		private readonly foValues _values = new foValues();

		public foProperty(string sKey, string sName, string sValue)
		{
			Key = sKey;
			Name = sName;
			Value = sValue;
		}

		public string Key { get; private set; }
		public string Name { get; private set; }
		public string Value { get; set; }

		public IfoValues Values
		{
			get { return _values; }
		}

		/// <summary>For file-list columns: width and alignment; -1 when the property is not a column.</summary>
		public int Width { get; set; } = -1;
		public FODM_ColumnAlignments Alignment { get; set; }
		public bool Visible { get; set; } = true;
	}

	/// <summary>A property list, in the order created; a key is held once.</summary>
	[ProgId("FODM.foProperties")]
	public class foProperties : IfoProperties
	{
		private readonly foItems<foProperty> _items = new foItems<foProperty>();

		public IfoProperty this[object vKey]
		{
			get { return _items[vKey]; }
		}

		public int Count
		{
			get { return _items.Count; }
		}

		/// <summary>Creates the property; an existing key keeps its entry and takes the new value.</summary>
		public IfoProperty Create(string sKey, string sName, string sValue)
		{
			foProperty oProperty = _items[sKey];
			if (oProperty != null)
			{
				oProperty.Value = sValue;
				return oProperty;
			}
			return _items.Add(sKey, new foProperty(sKey, sName, sValue));
		}

		/// <summary>Adds a property of this list's own with the given one's key, name and value (so
		/// each list keeps its own value); an existing key keeps its entry.</summary>
		public IfoProperty Add(IfoProperty oProperty)
		{
			foProperty oExisting = _items[oProperty.Key];
			if (oExisting != null)
				return oExisting;
			return _items.Add(oProperty.Key, new foProperty(oProperty.Key, oProperty.Name, oProperty.Value));
		}

		public IEnumerator GetEnumerator()
		{
			return ((IEnumerable)_items).GetEnumerator();
		}
	}

	[ProgId("FODM.foSyncFactory")]
	public class foSyncFactory : IfoSyncFactory
	{
		public string AppName { get; set; }
	}

	/// <summary>The host's callback: prints progress to the console and never cancels.</summary>
	public class foCallBack : IfoCallBack
	{
		private double _max;
		private int _lastPercent = -1;

		public bool Quiet { get; set; }

		public void StartProgress(FODM_ProgressTypes eType, double dMin, double dMax)
		{
			_max = dMax;
			_lastPercent = -1;
			if (!Quiet)
				Console.WriteLine("progress start: type " + (int)eType + ", " + dMin.ToString(CultureInfo.InvariantCulture) + " to " + dMax.ToString(CultureInfo.InvariantCulture));
		}

		public bool Progress(double dValue)
		{
			int nPercent = _max > 0 ? (int)Math.Min(100, Math.Max(0, dValue * 100 / _max)) : 0;
			if (!Quiet && nPercent / 10 != _lastPercent / 10)
				Console.WriteLine("progress " + nPercent + "%");
			_lastPercent = nPercent;
			return true;
		}

		public void EndProgress()
		{
			if (!Quiet)
				Console.WriteLine("progress end");
		}
	}

	/// <summary>A file the host lists itself (made by IfoFiles.Create).</summary>
	public class foFile : IfoFile
	{
		private readonly foProperties _properties = new foProperties();

		public foFile(string sKey, string sFullPath, bool bSelected, bool bCartesian, string sProjectionCode)
		{
			Key = sKey;
			FullPath = sFullPath;
			Selected = bSelected;
			Cartesian = bCartesian;
			ProjectionCode = sProjectionCode;
			string sPath = (sFullPath ?? "").Replace('\\', '/');
			int nSlash = sPath.LastIndexOf('/');
			Folder = nSlash >= 0 ? sFullPath.Substring(0, nSlash) : "";
			Name = nSlash >= 0 ? sFullPath.Substring(nSlash + 1) : sFullPath;
			int nDot = Name.LastIndexOf('.');
			Extension = nDot >= 0 ? Name.Substring(nDot) : "";
		}

		public string Key { get; private set; }
		public string FullPath { get; private set; }
		public string Folder { get; private set; }
		public string Name { get; private set; }
		public string Extension { get; private set; }
		public bool Cartesian { get; private set; }
		public string ProjectionCode { get; private set; }

		public IfoProperties Properties
		{
			get { return _properties; }
		}

		public bool Selected { get; set; }
		public object Tag { get; set; }
	}

	/// <summary>The device's file list, in the order added.</summary>
	public class foFiles : IfoFiles
	{
		private readonly List<IfoFile> _files = new List<IfoFile>();

		public int Count
		{
			get { return _files.Count; }
		}

		public IfoFile Add(IfoFile oFile)
		{
			_files.Add(oFile);
			return oFile;
		}

		public IfoFile Create(string sKey, string sFullPath, bool bSelected, bool bCartesian, string sProjectionCode)
		{
			return Add(new foFile(sKey, sFullPath, bSelected, bCartesian, sProjectionCode));
		}

		public IEnumerator GetEnumerator()
		{
			return _files.GetEnumerator();
		}
	}

	public class foDevice : IfoDevice
	{
		private readonly foFiles _files = new foFiles();
		private readonly foProperties _properties = new foProperties();
		private readonly foProperties _filesProperties = new foProperties();

		public IfoFiles Files
		{
			get { return _files; }
		}

		/// <summary>The device properties, with their values.</summary>
		public foProperties Properties
		{
			get { return _properties; }
		}

		/// <summary>The columns of the file list (each file's properties under these keys).</summary>
		public foProperties FilesProperties
		{
			get { return _filesProperties; }
		}
	}

	/// <summary>What the host hands a reader to list a device: its properties and its files.</summary>
	public class foDeviceLoader : IfoDeviceLoader
	{
		private readonly foDevice _device = new foDevice();

		public IfoDevice Device
		{
			get { return _device; }
		}

		public IfoProperty AddDeviceProperty(string sKey, string sName, string sValue)
		{
			return _device.Properties.Create(sKey, sName, sValue);
		}

		public IfoProperty AddFilesProperty(string sKey, string sCaption, int nWidth, FODM_ColumnAlignments eAlignment, bool bVisible)
		{
			foProperty oProperty = (foProperty)_device.FilesProperties.Create(sKey, sCaption, "");
			oProperty.Width = nWidth;
			oProperty.Alignment = eAlignment;
			oProperty.Visible = bVisible;
			return oProperty;
		}

		/// <summary>Sets a device property's value; a key not registered is added with the key as its name.</summary>
		public void UpdateDeviceProperty(string sKey, string sValue)
		{
			IfoProperty oProperty = _device.Properties[sKey];
			if (oProperty == null)
				_device.Properties.Create(sKey, sKey, sValue);
			else
				oProperty.Value = sValue;
		}
	}
}
