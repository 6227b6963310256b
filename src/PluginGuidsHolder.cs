/*
 * Holds the fixed identifiers used by this plugin's components, such as the copy handler's Id, as
 * static readonly GUIDs. They are parsed once, when the class is first used. Changing a value
 * changes the identity other code matches against.
 */
using System;

namespace Maps.Plugin.ChemiSem.Manager
{
    public static class PluginGuidsHolder
    {
        public static readonly Guid Guid = new Guid("{03b33d94-71ee-4d9d-b602-0d1a72961170}");

        public static readonly Guid EdsTileAcqusitionGuid = new Guid("753D0D3C-31F7-4E8F-9FC4-1A63D8CDAA9E");

        public static readonly Guid ChemiSemTileLayerCopyHandlerGuid = new Guid("4CE0E1B9-04AD-48BE-BF57-071A6F02B31B");

        public static readonly Guid ChemiSemTileTimeEstimationGuid = new Guid("EB8759DD-BA54-441D-9230-46ABE89D94E9");

        public static readonly Guid ChemiSemDiscSpaceEstimationGuid = new Guid("0C37673C-36F5-493B-BBB9-FE6F58EB7BFF");

        public static readonly Guid ChemiSemAcquisitionInfoGuid = new Guid("2D0ABF7B-9490-4E6A-A667-A6F2E1A74D47");
        
        public static readonly Guid SemPluginGuid = new Guid("bb3b6396-7dbc-41da-810a-32b583f4d214");

    }
}
