/*
 * Holds a key and object-name pair, and builds a companion object from a type name. The domain is
 * appended to the platform namespace. The type is looked up with Type.GetType and then in each
 * loaded assembly. An instance is created with the arguments owner, device and testing. The method
 * returns null when no type matches.
 */
using System;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class PlatformPair
    {
        private string _key;
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }
        private string _object;
        public string Object
        {
            get { return _object; }
            set { _object = value; }
        }

        public PlatformPair(string key, string objectName)
        {
            Key    = key;
            Object = objectName;
        }
        public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
        {
            string type = $"SOLNOTEC.SDK.Platform.{domain}";

            // Try to instantiate a companion extension object
            Type objType = Type.GetType(type);
            if(objType == null)
            {
                // try this to search all avaiable assemblies
                foreach(var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    objType = a.GetType(type);
                    if(objType != null) break;
                }
            }

            // The matched type needs a public constructor taking (owner, device, bool) in that
            // order, or Activator throws.
            return (objType == null) ? null : Activator.CreateInstance(objType, new object[] { owner, device, testing });
        }
    }
}
