using System;
using System.Diagnostics;

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    [Conditional("CodeGeneration")]
    /// <summary>
    /// An attribute used to generate patcher entrypoints for automatic discovery by the preloader without needing to
    /// manually specify the type names.
    /// </summary>
    internal sealed class PatcherAutoPluginAttribute : Attribute
    {
        public PatcherAutoPluginAttribute(string id = null, string name = null, string version = null)
        {
        }
    }
}
