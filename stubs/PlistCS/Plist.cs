// Stand-in for the PlistCS library, which NuGet does not serve. The parsing is handed on to the
// NuGet package plist-cil; this class only turns its objects into the plain .NET types that the
// callers cast to.
using System;
using System.Collections.Generic;
using Claunia.PropertyList;

namespace PlistCS
{
    public static class Plist
    {
        public static object readPlist(string path)
        {
            return toObject(PropertyListParser.Parse(path));
        }

        public static object readPlist(byte[] data)
        {
            return toObject(PropertyListParser.Parse(data));
        }

        /// <summary>
        /// Dictionaries become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, integers int,
        /// and reals, booleans, strings, dates and data their plain types.
        /// </summary>
        private static object toObject(NSObject o)
        {
            if (o is NSDictionary)
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                foreach (KeyValuePair<string, NSObject> kv in (NSDictionary)o)
                {
                    d[kv.Key] = toObject(kv.Value);
                }
                return d;
            }
            if (o is NSArray)
            {
                List<object> l = new List<object>();
                foreach (NSObject item in (NSArray)o)
                {
                    l.Add(toObject(item));
                }
                return l;
            }
            if (o is NSNumber)
            {
                NSNumber n = (NSNumber)o;
                switch (n.GetNSNumberType())
                {
                    case NSNumber.INTEGER: return n.ToInt();
                    case NSNumber.BOOLEAN: return n.ToBool();
                    default: return n.ToDouble();
                }
            }
            if (o is NSString)
            {
                return ((NSString)o).Content;
            }
            if (o is NSDate)
            {
                return ((NSDate)o).Date;
            }
            if (o is NSData)
            {
                return ((NSData)o).Bytes;
            }
            return o == null ? null : o.ToString();
        }
    }
}
