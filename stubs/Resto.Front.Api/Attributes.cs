// Stand-in for the iikoFront SDK (Resto.Front.Api): the plugin's licence module id. Only iikoFront checks it; nothing here checks or grants it.
namespace Resto.Front.Api.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}
