using System;

namespace TorraNor.FODDs.eicFOD
{
    /// <summary>
    /// Crop record holding the display name, tag and GS2ID.
    /// </summary>
    public class gsCrop
    {
        private string _key;
        private string _name;
        private int _tag;
        private int _gs2ID;

        public gsCrop(string name, int tag, int gs2ID)
        {
            _name = name;
            _tag = tag;
            _gs2ID = gs2ID;
            // The key is derived once here; later changes go only through the Key setter, which
            // can make it differ from Name.
            _key = NameToKey(name);
        }

        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public int Tag
        {
            get
            {
                return _tag;
            }
        }

        public int GS2ID
        {
            get
            {
                return _gs2ID;
            }
        }

        private string NameToKey(string name)
        {
            string key = name;
            // Remove the bracketed part of the name so that, for example,
            // Wheat (Winter) and Wheat (Spring) share the same key
            //If there is Parentheses in the string
            int intStartPara = key.IndexOf('(');
            // Only the first '(' counts: everything after it is dropped, so "Wheat (Winter)" and
            // "Wheat (Spring)" both give "Wheat". A name without '(' is returned untrimmed.
            if (intStartPara >= 0)
            {
                key = key.Substring(0, intStartPara);
                key = key.Trim(); ;
            }
            return key;
        }
    }
}
