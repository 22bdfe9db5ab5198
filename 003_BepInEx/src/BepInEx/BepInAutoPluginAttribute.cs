using System;
using System.Diagnostics;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    [Conditional("CodeGeneration")]
    /// <summary>
    /// An attribute used to mark classes/assemblies for automatic plugin discovery and loading. AKA "Tell BepInEx to load this".
    /// 
    /// This attribute only has effect when placed on main/runner assemblies that are loaded by the preloader.
    /// When marking assemblies used in scope by plugins, use <see cref="T:BepInEx.Preloader.Core.Patching.PatcherAutoPluginAttribute" />.
    /// 
    /// <para />
    /// If no <paramref name="id" /> is provided, the main assembly name will be used by default.
    /// If no <paramref name="name" /> is provided, then id will be used by default.
    /// If no <paramref name="version" /> is provided, it defaults to 0.0.0.
    /// </summary>
    internal sealed class BepInAutoPluginAttribute : Attribute
    {
        public BepInAutoPluginAttribute(string id = null, string name = null, string version = null)
        {
        }
    }
}
