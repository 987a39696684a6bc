using System;
using System.Collections.Generic;
using UELib.Core;
using UELib.Types;

namespace ZALMERA.UEScript
{
    /// <summary>
    /// Values fixed by the native constructors rather than by script defaults or ini files.
    /// </summary>
    public static class UENativeClassDefaults {
        /// <summary>
        /// Class is the full "Package.Class" path. Source records where the value was established,
        /// and TryGet returns only Value.
        /// </summary>
        public readonly struct Entry {
            public readonly string Class;
            public readonly string Property;
            public readonly string Value;
            public readonly string Source;
            public Entry(string cls,string property,string value,string source)
            { Class=cls; Property=property; Value=value; Source=source; }
        }
        // Engine.dll.c:121814-121845: Details enum = {High,Medium,Low,UltraLow}; :121917-121924 byte TextureDetail@0x7c.
        // Neither UClient::UClient nor UWindowsClient::UWindowsClient writes 0x7c, the default object is zero-filled
        // past the superclass size, and the key is absent from the shipped ini files, so the value stays index 0 = High.
        public static IReadOnlyList<Entry> All { get { return Table; } }

        /// <summary>
        /// This is a linear scan and the first entry matching both class and property, ignoring
        /// case, wins. When nothing matches, value is null and the result is false.
        /// </summary>
        public static bool TryGet(string cls,string property,out string value) {
            foreach (var e in Table) if (string.Equals(e.Class,cls,StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Property,property,StringComparison.OrdinalIgnoreCase)) { value=e.Value; return true; }
            value=null; return false;
        }

        /// <summary>
        /// Values are enum labels as text, such as "High", not indices. They are in the form
        /// ImportText accepts for a byte property with an enum.
        /// </summary>
        static readonly Entry[] Table={
            new Entry("WinDrv.WindowsClient","TextureDetail","High",
                "Engine.dll.c:121814-121845 (enum Details: High,Medium,Low,UltraLow); Engine.dll.c:121917-121924 (UByteProperty TextureDetail @0x7c, Display, config); Core.dll.c:27436 UClass::Register -> :4576 InitClassDefaultObject -> :145 InitProperties(Defaults=NULL) zeroes the remainder past the superclass size; Engine.dll.c:123397 UClient::UClient and WinDrv.dll.c:2735 UWindowsClient::UWindowsClient do not write 0x7c; the key is absent from the shipped ini files; independently: SurrealEngine USubsystem.h:198 TextureDetail=\"High\""),
        };
    }
}
