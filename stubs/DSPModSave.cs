// Stand-in for the DSPModSave save mod (crecheng.DSPModSave): the interface and attribute a
// plug-in uses; the host plays the save mod's part by calling Export / Import / IntoOtherSave.
using System;
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }

    public enum LoadOrder { Preload, Postload }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModSaveSettings : Attribute { public LoadOrder LoadOrder { get; set; } }
}
