/*
 * Declares a sealed desk module that only passes its manifest to DeskModuleBase.
 */
using HamCommandCenter.Modules;

namespace HamCommandCenter.Core.Modules
{
    public sealed class WebDeskModule : DeskModuleBase
    {
        public WebDeskModule(ModuleManifest manifest) : base(manifest)
        {
        }
    }
}
