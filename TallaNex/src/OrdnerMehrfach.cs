using System.Runtime.InteropServices;

namespace TallaNex;

/// <summary>
/// Der Ordnerdialog von Windows für mehrere Ordner auf einmal (IFileOpenDialog mit
/// FOS_PICKFOLDERS und FOS_ALLOWMULTISELECT); FolderBrowserDialog kann nur einen.
/// </summary>
internal static class OrdnerMehrfach
{
    private const uint FOS_PICKFOLDERS = 0x20, FOS_FORCEFILESYSTEM = 0x40, FOS_ALLOWMULTISELECT = 0x200, FOS_PATHMUSTEXIST = 0x800;
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog { }

    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(nint besitzer);
        void SetFileTypes(uint anzahl, nint typen);
        void SetFileTypeIndex(uint i);
        void GetFileTypeIndex(out uint i);
        void Advise(nint senke, out uint nr);
        void Unadvise(uint nr);
        void SetOptions(uint fos);
        void GetOptions(out uint fos);
        void SetDefaultFolder(IShellItem ordner);
        void SetFolder(IShellItem ordner);
        void GetFolder(out IShellItem ordner);
        void GetCurrentSelection(out IShellItem wahl);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string titel);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetResult(out IShellItem ergebnis);
        void AddPlace(IShellItem ort, int wo);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string endung);
        void Close(int hr);
        void SetClientGuid(ref Guid g);
        void ClearClientData();
        void SetFilter(nint filter);
        void GetResults(out IShellItemArray ergebnisse);
        void GetSelectedItems(out IShellItemArray auswahl);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bc, ref Guid bhid, ref Guid riid, out nint ziel);
        void GetParent(out IShellItem eltern);
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint maske, out uint werte);
        void Compare(IShellItem anderes, uint hinweis, out int ordnung);
    }

    [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler(nint bc, ref Guid bhid, ref Guid riid, out nint ziel);
        void GetPropertyStore(int flags, ref Guid riid, out nint ziel);
        void GetPropertyDescriptionList(nint art, ref Guid riid, out nint ziel);
        void GetAttributes(int art, uint maske, out uint werte);
        void GetCount(out uint anzahl);
        void GetItemAt(uint i, out IShellItem eintrag);
        void EnumItems(out nint aufzaehlung);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string pfad, nint bc, ref Guid riid, out IShellItem eintrag);

    /// <summary>Die gewählten Ordner; null, wenn der Dialog abgebrochen wurde.</summary>
    public static string[]? Waehlen(nint besitzer, string titel, string vorschlag)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.SetOptions(FOS_PICKFOLDERS | FOS_ALLOWMULTISELECT | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
            dialog.SetTitle(titel);
            if (vorschlag != "" && Directory.Exists(vorschlag))
            {
                // ein Vorschlag, der sich nicht öffnen lässt, ändert nur den Startordner nicht
                try
                {
                    var iid = typeof(IShellItem).GUID;
                    SHCreateItemFromParsingName(vorschlag, 0, ref iid, out var ordner);
                    dialog.SetFolder(ordner);
                }
                catch { }
            }
            var hr = dialog.Show(besitzer);
            if (hr == ERROR_CANCELLED) return null;
            Marshal.ThrowExceptionForHR(hr);
            dialog.GetResults(out var ergebnisse);
            ergebnisse.GetCount(out var anzahl);
            var pfade = new List<string>();
            for (uint i = 0; i < anzahl; i++)
            {
                ergebnisse.GetItemAt(i, out var eintrag);
                eintrag.GetDisplayName(SIGDN_FILESYSPATH, out var pfad);
                pfade.Add(pfad);
            }
            return pfade.ToArray();
        }
        finally { Marshal.ReleaseComObject(dialog); }
    }
}
