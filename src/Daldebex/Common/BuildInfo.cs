using System;
using System.Reflection;

namespace Daldebex.Common
{
    /// <summary>
    /// Product name and version, read from the attributes of the program's assembly.
    /// </summary>
    public static class BuildInfo
    {
        private const int PRODUCT_ID = 14;

        private static Assembly assembly = typeof(BuildInfo).Assembly;

        public static string getProductName()
        {
            return ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
        }

        public static Version getVersionInfo()
        {
            return assembly.GetName().Version;
        }

        /// <summary>
        /// All four parts, for example 1.0.0.0.
        /// </summary>
        public static string getFullVersionString()
        {
            return getVersionInfo().ToString();
        }

        /// <summary>
        /// Major and minor only, for example 1.0.
        /// </summary>
        public static string getShortVersionString()
        {
            return getVersionInfo().ToString(2);
        }

        public static int GetProductId()
        {
            return PRODUCT_ID;
        }

        public static string OSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }
    }
}
